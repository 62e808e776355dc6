/*
 * IMAP authentication mechanisms to choose from: GssApi, CramMd5 or Plain.
 */
namespace Zaltavex.OutlookConnectorDefs.Enums
{
    public enum ImapAuthentication
    {
        GssApi,
        CramMd5,
        Plain
    }
}
