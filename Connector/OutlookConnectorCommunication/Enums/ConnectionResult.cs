namespace Zaltavex.OutlookConnectorCommunication.Enums
{
    /// <summary>
    /// Outcome of opening the socket (and TLS at once when UseSsl is set).
    /// </summary>
    public enum ConnectionResult
    {
        NotConnected,
        Connected,
        CertificateNotTrusted
    }
}
