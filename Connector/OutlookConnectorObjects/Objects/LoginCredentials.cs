namespace Zaltavex.OutlookConnectorObjects.Objects
{
    /// <summary>
    /// The account's IMAP login as ConnectorSettings.ConstructCredentials hands it on.
    /// </summary>
    public class LoginCredentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Hostname { get; set; }
        public int Port { get; set; }
        public bool UseSsl { get; set; }
    }
}
