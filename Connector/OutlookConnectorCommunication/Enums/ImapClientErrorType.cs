/*
 * Error kinds carried by ImapErrorEventArgs; only a general kind is defined.
 */
namespace Zaltavex.OutlookConnectorCommunication.Enums
{
    public enum ImapClientErrorType
    {
        GenericError
    }
}
