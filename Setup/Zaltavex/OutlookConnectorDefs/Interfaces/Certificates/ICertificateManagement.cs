/*
 * Declares contracts for listing, counting and removing stored certificates and for deciding
 * whether to trust a described certificate.
 */
namespace Zaltavex.OutlookConnectorDefs.Interfaces.Certificates
{
	using System.Collections.Generic;

	using Zaltavex.OutlookConnectorDefs.Objects;

	public interface ICertificateManager
	{
		List<StoredCertificate> StoredCertificates { get; }
		int CertificatesCount { get; }

		bool RemoveCertificate(StoredCertificate storedCertificate);
	}

	public interface ICertificateValidation
	{
		CertificateValidationResult TrustCertificate(CertificateInfo certificateInfo);
	}
}
