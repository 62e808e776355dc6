using System;
using System.IO;
using System.Net;
using Zaltavex.GarviTra.Log;

namespace Zaltavex.OutlookConnectorCommunication
{
    /// <summary>
    /// Fetches a document body that the server hands out as a web link (enc="webdav").
    /// </summary>
    public static class WebDownloader
    {
        /// <summary>
        /// Downloads the URL with the user's credentials into a new temporary file and returns
        /// its path; null when the download fails.
        /// </summary>
        public static string DownloadUrl(string url, string username, string password)
        {
            string fileName = Path.GetTempFileName();
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Credentials = new NetworkCredential(username, password);
                    client.DownloadFile(url, fileName);
                }
                return fileName;
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteException("Web download failed", ex);
                File.Delete(fileName);
                return null;
            }
        }
    }
}
