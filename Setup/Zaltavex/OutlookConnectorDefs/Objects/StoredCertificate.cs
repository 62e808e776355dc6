/*
 * A record of a certificate stored for a hostname under an id, together with its trust decision.
 * Values are set only in the constructor. IsPermanent mirrors IsTrusted, so only trusted entries
 * count as permanent.
 */
using System.Security.Cryptography.X509Certificates;

namespace Zaltavex.OutlookConnectorDefs.Objects
{
    public class StoredCertificate
    {
        public string Hostname { get; private set; }
        public string UniqueId { get; private set; }
        public bool IsTrusted { get; private set; }
        public bool IsPermanent
        {
            get { return IsTrusted; }
        }

        public X509Certificate2 Certificate { get; private set; }

        public StoredCertificate(string uniqueId, bool isTrusted, string hostname, X509Certificate2 certificate)
        {
            UniqueId = uniqueId;
            IsTrusted = isTrusted;
            Hostname = hostname;
            Certificate = certificate;
        }
    }
}
