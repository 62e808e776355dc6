namespace Zaltavex.OutlookConnectorAddIn.Tools
{
    /// <summary>
    /// MAPI property tags written through MAPIAccess: the property id in the high word, the value
    /// type in the low word (0x001E ANSI string, 0x001F Unicode string, 0x0003 int).
    /// </summary>
    public enum PropTags : uint
    {
        PR_ICON_INDEX = 0x10800003,
        PR_LAST_VERB_EXECUTED = 0x10810003,
        PR_RECEIVED_BY_EMAIL_ADDRESS_W = 0x0076001F,
        PR_SENDER_EMAIL_ADDRESS = 0x0C1F001E
    }
}
