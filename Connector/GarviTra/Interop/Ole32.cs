/*
 * Declares ole32's CoMarshalInterThreadInterfaceInStream, which marshals a COM interface pointer
 * into a stream so another thread can unmarshal it, returning an HRESULT.
 */
using System.Runtime.InteropServices;
using _syscomtype = System.Runtime.InteropServices.ComTypes;
using System;

namespace Zaltavex.GarviTra.Interop
{
    public class Ole32
    {
        [DllImport("ole32.dll", EntryPoint = "CoMarshalInterThreadInterfaceInStream")]
        public static extern int CoMarshalInterThreadInterfaceInStream([In] ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] object pUnk, out _syscomtype.IStream ppStm);
    }
}
