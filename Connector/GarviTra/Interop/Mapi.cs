/*
 * Declares MAPI32.DLL's MAPIInitialize for platform invoke, returning its HRESULT as an int.
 */
using System;
using System.Runtime.InteropServices;

namespace Zaltavex.GarviTra.Interop
{
    public class Mapi
    {
        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi, EntryPoint = "MAPIInitialize")]
        public static extern int MAPIInitialize(IntPtr lpMapiInit);
    }
}
