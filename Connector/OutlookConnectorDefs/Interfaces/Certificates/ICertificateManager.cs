/*
 * Contract for a store of saved certificates that lists them, counts them and removes one,
 * returning a bool from the removal.
 */
using Zaltavex.OutlookConnectorDefs.Objects;
using System.Collections.Generic;

namespace Zaltavex.OutlookConnectorDefs.Interfaces.Certificates
{
    public interface ICertificateManager
    {
        List<StoredCertificate> StoredCertificates { get; }

        int CertificatesCount { get; }

        bool RemoveCertificate(StoredCertificate storedCertificate);
    }
}
