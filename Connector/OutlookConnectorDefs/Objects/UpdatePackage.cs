namespace Zaltavex.OutlookConnectorDefs.Objects
{
    /// <summary>
    /// An add-in update the server offers: its version and where to download it.
    /// </summary>
    public class UpdatePackage
    {
        public string Version { get; private set; }

        public string Url { get; private set; }

        /// <summary>
        /// The downloaded setup, once checked.
        /// </summary>
        public string SetupFile { get; set; }

        public UpdatePackage(string version, string url)
        {
            Version = version;
            Url = url;
        }
    }
}
