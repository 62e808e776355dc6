/*
 * Contract that takes a certificate's details and returns a CertificateValidationResult for
 * trusting it.
 */
using Zaltavex.OutlookConnectorDefs.Objects;

namespace Zaltavex.OutlookConnectorDefs.Interfaces.Certificates
{
    public interface ICertificateValidation
    {
        CertificateValidationResult TrustCertificate(CertificateInfo certificateInfo);
    }
}
