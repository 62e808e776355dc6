/*
 * Releases a COM object when the argument is one, then nulls the caller's variable in every case.
 */
using System.Runtime.InteropServices;

namespace Zaltavex.GarviTra.Interop
{
    public static class InteropOps
    {
        public static void ComRelease(ref object comObject)
        {
            if (comObject != null && Marshal.IsComObject(comObject))
                Marshal.ReleaseComObject(comObject);

            comObject = null;
        }
    }
}
