/*
 * Kinds of share, numbered in declaration order from Personal at zero.
 */
namespace Zaltavex.OutlookConnectorDefs.Enums
{
    public enum ShareType
    {
        Personal = 0,
        Public,
        Shared,
        Archive,
        Secondary,
        MailboxShare,
        ReadOnly,
        PublicReadOnly,
        Sent
    }
}
