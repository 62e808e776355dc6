using System;

namespace Zaltavex.OutlookConnectorAddIn.Tools
{
    /// <summary>
    /// The MAPI32 entry points MAPIAccess calls, one implementation per Outlook bitness.
    /// </summary>
    public interface IMapi
    {
        void HrGetOnePropMapi(IntPtr pmp, uint ulPropTag, out IntPtr ppProp);

        int HrSetOnePropMapi(IntPtr pmp, IntPtr pprop);

        int MAPIInitializeMapi(IntPtr lpMapiInit);

        void MAPIUninitializeMapi();
    }
}
