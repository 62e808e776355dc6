using System;
using System.IO;
using System.Net;
using Zaltavex.GarviTra.Log;

namespace Zaltavex.OutlookConnectorCommunication
{
    /// <summary>
    /// Fetches a document body that the server hands out as a web link (enc="webdav"), and the
    /// setup of an update.
    /// </summary>
    public static class WebDownloader
    {
        /// <summary>
        /// Downloads the URL with the user's credentials into a new temporary file and returns
        /// its path; null when the download fails. The percentage done goes to progress as it
        /// changes, where the server gives the length.
        /// </summary>
        public static string DownloadUrl(string url, string username, string password, Action<int> progress = null)
        {
            string fileName = Path.GetTempFileName();
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Credentials = new NetworkCredential(username, password);
                    using (Stream input = client.OpenRead(url))
                    using (Stream output = File.Create(fileName))
                    {
                        long length;
                        long.TryParse(client.ResponseHeaders[HttpResponseHeader.ContentLength], out length);
                        var buffer = new byte[81920];
                        long done = 0;
                        int read, percentage = -1;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            done += read;
                            if (progress != null && length > 0 && done * 100 / length != percentage)
                            {
                                percentage = (int)(done * 100 / length);
                                progress(percentage);
                            }
                        }
                        if (length > 0 && done != length)
                        {
                            throw new IOException(string.Format("{0} of {1} bytes received", done, length));
                        }
                    }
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
