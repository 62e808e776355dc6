using Zaltavex.GarviTra;
using Zaltavex.OutlookConnectorStorage;
using Zaltavex.GarviTra.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Zaltavex.OutlookConnectorCore.Core
{
    class SignatureSync
    {
        private string m_signaturePath;
        private string m_hostname;
        private string m_email;
        private string m_password;
        private string m_prefix;
        private List<XElement> m_signatures = new List<XElement>();

        public enum SignatureName
        {
            Default
        }

        public SignatureSync()
        {
            // Constructing the object runs the whole sync immediately, and the return value of
            // Start is discarded.
            Initialize();
            Start();
        }

        /// <summary>
        /// Initialize variables
        /// </summary>
        private void Initialize()
        {
            m_hostname = ConnectorSettings.Instance.Hostname;
            m_email = ConnectorSettings.Instance.Email;
            m_password = ConnectorSettings.Instance.Password;
            
            // The result always ends with a separator, so file names can be appended directly.
            m_signaturePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Microsoft\\Signatures\\";
            // The email is part of every file name, so each account's files are kept apart from
            // other files in the folder.
            m_prefix = "ZaltaVex - " + m_email;
        }

        /// <summary>
        /// Set up connection web URL
        /// </summary>
        private string GetUrl()
        {
            string m_httpsPort = ConnectorSettings.Instance.HttpsPort;
            string url = string.Format("https://{0}{1}/webmail/server/signature.php?email={2}", m_hostname, (string.IsNullOrEmpty(m_httpsPort) ? "" : ":" + m_httpsPort), m_email);
            return url;
        }

        /// <summary>
        /// Parsing XML data
        /// </summary>
        private void ParseXml(string xml)
        {
            try
            {
                XElement doc = XElement.Parse(xml);
                // Only direct child elements named "signature" are taken. Nested ones are ignored.
                m_signatures = doc.Elements("signature").ToList();
            }
            catch (Exception e)
            {
                Logger.Instance.WriteLog(LogLevel.Error, string.Format("Do not exists any signature: {0}", e.Message));
            }
        }

        /// <summary>
        /// Get current signature data
        /// </summary>
        private Dictionary<string, string> GetSignaturesData(XElement signature)
        {
            Dictionary<string, string> sig = new Dictionary<string, string>();
            sig["name"] = signature.Attribute("name").Value;
            sig["text"] = AssignValue(signature.Value);
            return sig;
        }

        /// <summary>
        /// Create signature HTML file
        /// </summary>
        private void CreateHTMFile(string name, string value)
        {
            // Remove file if exists
            string path = SetFullPath(name);
            if (path == null)
            {
                Logger.Instance.WriteLog(LogLevel.Error, string.Format("Invalid signature name: {0}", name));
                return;
            }
            if (File.Exists(path)) File.Delete(path);

            // Write a file signature content
            byte[] b = Encoding.Default.GetBytes(value);
            value = Encoding.UTF8.GetString(b);

            // FileMode.Create truncates any existing file. Encoding.Unicode writes UTF-16 with a
            // byte order mark.
            using (StreamWriter file = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.ReadWrite), Encoding.Unicode))
            {
                file.WriteLine(value);
            }
        }

        /// <summary>
        /// Setting a full path for signature
        /// </summary>
        private string SetFullPath(string name)
        {
            // Create the name of file
            string path = m_signaturePath;
            // The name "Default" maps to the bare prefix file. Every other name is appended after
            // " - ".
            if (name.Equals(SignatureName.Default.ToString()))
            {
                path += m_prefix + ".htm";
            }
            else
            {
                path += m_prefix + " - " + name + ".htm";
            }

            // The file must be placed directly in the signatures folder
            string fullPath = Path.GetFullPath(path);
            // Comparing the parent folder rejects any name whose separators or ".." would move the
            // file out of the signatures folder or into a subfolder. For example, the name "a\b"
            // gives the parent "...\Signatures\ZaltaVex - x - a", which does not match. Windows
            // paths ignore case, so the comparison does too.
            string baseDir = Path.GetFullPath(m_signaturePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(Path.GetDirectoryName(fullPath), baseDir, StringComparison.OrdinalIgnoreCase))
            {
                // Callers treat null as an invalid name and skip writing that signature.
                return null;
            }

            return fullPath;
        }

        /// <summary>
        /// Assign member data
        /// </summary>
        private string AssignValue(string text)
        {
            // Find string <img src="data:F;base64 and change base64 image string
            Regex rx = new Regex("src=\\\"data:F;base64,", RegexOptions.Compiled);
            // Every occurrence in the text is replaced. Only the exact "data:F;base64," marker
            // matches.
            return rx.Replace(text, match =>
            {
                return "src=\"data:image/jpg;base64,";
            });
        }

        /// <summary>
        /// Validity checker
        /// </summary>
        private bool ValidityCheck()
        {
            if (!ConnectorSettings.Instance.SyncSignatures)
            {
                Logger.Instance.WriteLog("Signature sync is disabled in settings.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Remove oldest signatures
        /// </summary>
        private void RemoveOldestSignatures() {

            if (!Directory.Exists(m_signaturePath))
            {
                Directory.CreateDirectory(m_signaturePath);
            }

            DirectoryInfo info = new DirectoryInfo(m_signaturePath);
            // This pattern matches both file name forms from SetFullPath: the default "prefix.htm"
            // and the named "prefix - name.htm".
            FileInfo[] files = info.GetFiles(m_prefix + "*.htm");
            foreach (FileInfo file in files)
            {
                file.Delete();
            }
        }


        /// <summary>
        /// Start sync signatures
        /// </summary>
        public bool Start()
        {
            if (!ValidityCheck())
            {
                return false;
            }

            // Create URL
            string url = GetUrl();
            string xml = string.Empty;

            // Credential data
            NetworkCredential credential;

            // No credentials if email and password are empty
            if (m_email == string.Empty && m_password == string.Empty)
            {
                credential = null;
            }
            else
            {
                credential = new NetworkCredential(m_email, m_password);
            }

            // Get Signature XML file from server
            using (WebClient client = new WebClient())
            {
                // Set credentials
                client.Credentials = credential;

                // Use the default cache policy
                client.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.Default);

                // Download data
                try
                {
                    xml = client.DownloadString(url);
                }
                catch (Exception e)
                {
                    Logger.Instance.WriteLog(LogLevel.Error, string.Format("Signature XML file: {0}", e.Message));
                    return false;
                }
            }

            // Parse XML and get all signatures
            ParseXml(xml);
            // Remove old signatures
            RemoveOldestSignatures();

            // Create all signature files
            foreach (XElement signature in m_signatures)
            {
                // Create dictionary to store signatures data
                Dictionary<string, string> sig = GetSignaturesData(signature);
                if (sig.ContainsKey("name") && sig.ContainsKey("text"))
                {
                    CreateHTMFile(sig["name"], sig["text"]);
                }
            }

            Logger.Instance.WriteLog("Signatures Sync: Finished!");
            
            return true;
        }
    }
}
