namespace Zaltavex.OutlookConnectorTools.Account
{
    /// <summary>
    /// How the SMTP server is logged on to, numbered as the profile stores it: with the incoming
    /// server's credentials, or with the SMTP name and password in plain text.
    /// </summary>
    public enum AccAuthType
    {
        SameAsIncoming = 0,
        PlainText = 1
    }
}
