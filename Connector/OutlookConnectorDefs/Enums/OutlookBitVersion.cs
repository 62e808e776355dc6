/*
 * Outlook bitness as x86 or x64, with x86 being zero.
 */
namespace Zaltavex.OutlookConnectorDefs.Enums
{
    public enum OutlookBitVersion
    {
        x86,
        x64
    }
}
