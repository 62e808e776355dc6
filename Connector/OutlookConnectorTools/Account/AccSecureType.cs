namespace Zaltavex.OutlookConnectorTools.Account
{
    /// <summary>
    /// Transport security of the SMTP connection, numbered as the profile stores it (the setup's
    /// PRF writes the same codes as SMTPSecureConnection).
    /// </summary>
    public enum AccSecureType
    {
        None = 0,
        SSL_TLS = 1,
        STARTTLS = 2
    }
}
