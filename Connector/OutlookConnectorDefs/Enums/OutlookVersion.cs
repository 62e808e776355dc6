/*
 * Outlook releases in ascending order, with Unsupported at zero and Future last.
 */
namespace Zaltavex.OutlookConnectorDefs.Enums
{
    public enum OutlookVersion
    {
        Unsupported,
        Outlook2007,
		Outlook2010,
        Outlook2013,
        Outlook2016,
        Future
    }
}
