/*
 * Keeps remembered trust decisions for server certificates in a registry key with one value per
 * thumbprint. Each value is the trust flag, the base64 host name and the base64 raw certificate,
 * joined by "|". The validation callback checks the stored entries before asking the static
 * Validator, and it stores the answer when the user asks to remember it. Every read, write and
 * delete opens the key afresh, so the list reflects the registry at the moment of the call.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Zaltavex.OutlookConnectorCommunication.Utils;
using Zaltavex.OutlookConnectorDefs.Interfaces.Certificates;
using Zaltavex.OutlookConnectorDefs.Objects;

namespace ZaltaVex.OutlookConnectorCommunication.Certificates
{
    /// <summary>
    /// Decides whether a server certificate with errors is trusted. A certificate the user
    /// answered with "remember" is stored by thumbprint in the per-user registry and answers for
    /// itself later; any other is put to the Validator (the UI), and without one it is refused.
    /// </summary>
    public class CertificateManager : RegistryStorage, ICertificateManager
    {
        /// <summary>
        /// This is the subkey name handed to ConfigurationRegistry of RegistryStorage for every
        /// read, write and delete.
        /// </summary>
        private const string m_key = "Certificates";

        /// <summary>
        /// The static validation callback reads and stores through this shared instance.
        /// </summary>
        private static readonly CertificateManager m_instance = new CertificateManager();

        public static CertificateManager Instance
        {
            get { return m_instance; }
        }

        /// <summary>
        /// Asks the user about a certificate not stored yet.
        /// </summary>
        public static ICertificateValidation Validator { get; set; }

        public List<StoredCertificate> StoredCertificates
        {
            get
            {
                List<StoredCertificate> result = new List<StoredCertificate>();
                // When ConfigurationRegistry returns null, the getter yields an empty list.
                using (RegistryKey key = ConfigurationRegistry(m_key))
                {
                    if (key != null)
                    {
                        foreach (string name in key.GetValueNames())
                        {
                            // A value that fails to parse comes back null and is skipped, so one
                            // damaged entry does not hide the others.
                            StoredCertificate stored = Read(key, name);
                            if (stored != null)
                            {
                                result.Add(stored);
                            }
                        }
                    }
                }
                return result;
            }
        }

        public int CertificatesCount
        {
            // Opens the key, then reads and parses every value on each call.
            get { return StoredCertificates.Count; }
        }

        public bool RemoveCertificate(StoredCertificate storedCertificate)
        {
            using (RegistryKey key = ConfigurationRegistry(m_key))
            {
                // Returns false when the key or the value named by UniqueId is absent, so
                // DeleteValue runs only for a name that exists.
                if (key == null || key.GetValue(storedCertificate.UniqueId) == null)
                {
                    return false;
                }
                key.DeleteValue(storedCertificate.UniqueId);
                return true;
            }
        }

        /// <summary>
        /// RemoteCertificateValidationCallback of the IMAP client, the setup's IMAP test (the sender
        /// is the host name it connects to) and smart discover (the sender is the web request).
        /// </summary>
        public static bool CustomCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // With no policy errors the certificate is accepted without looking at stored entries
            // or the validator.
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }
            if (certificate == null)
            {
                return false;
            }
            // The certificate is converted to X509Certificate2 to get its Thumbprint, which is the
            // registry value name and UniqueId.
            X509Certificate2 certificate2 = new X509Certificate2(certificate);
            foreach (StoredCertificate stored in Instance.StoredCertificates)
            {
                if (stored.UniqueId == certificate2.Thumbprint)
                {
                    // A remembered refusal is returned here as well, so a distrusted certificate
                    // is refused without asking again.
                    return stored.IsTrusted;
                }
            }
            // The static property is read once into a local, so the null check and the call below
            // use the same validator.
            ICertificateValidation validator = Validator;
            if (validator == null)
            {
                return false;
            }
            // The host name comes from the sender. A string sender is used as it is, an
            // HttpWebRequest gives its RequestUri host, and any other sender gives null.
            CertificateInfo info = new CertificateInfo(certificate2, chain, sslPolicyErrors, sender as string ?? (sender as HttpWebRequest)?.RequestUri.Host);
            CertificateValidationResult result = validator.TrustCertificate(info);
            // A null answer counts as a refusal, and nothing is stored.
            if (result == null)
            {
                return false;
            }
            if (result.RememberChoice)
            {
                // The answer is stored under the thumbprint so that the lookup above finds it on
                // the next connection.
                Instance.Store(new StoredCertificate(certificate2.Thumbprint, result.IsTrusted, info.CertificateHostname, certificate2));
            }
            return result.IsTrusted;
        }

        private void Store(StoredCertificate stored)
        {
            using (RegistryKey key = ConfigurationRegistry(m_key))
            {
                if (key != null)
                {
                    // A null host name is written through ToBase64 as an empty string; the
                    // certificate is stored as the base64 of its RawData.
                    key.SetValue(stored.UniqueId, string.Join("|", stored.IsTrusted ? "1" : "0", ToBase64(stored.Hostname ?? string.Empty),
                        Convert.ToBase64String(stored.Certificate.RawData)));
                }
            }
        }

        private StoredCertificate Read(RegistryKey key, string name)
        {
            try
            {
                // Any failure, such as a non-string value, fewer than three parts, bad base64 or
                // unreadable certificate bytes, falls to the catch and yields null.
                string[] parts = ((string)key.GetValue(name)).Split('|');
                return new StoredCertificate(name, parts[0] == "1", FromBase64(parts[1]), new X509Certificate2(Convert.FromBase64String(parts[2])));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
