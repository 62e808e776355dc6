/*
 * Turns a server certificate, its chain and its SSL policy errors into display fields. These are
 * the hostname, the validity dates, owner and issuer details read from the distinguished names by
 * regex, a hostname-mismatch flag, and the union of all chain status flags. All values are set
 * once in the constructor, since the setters are private.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Zaltavex.OutlookConnectorDefs.Objects
{
    public class CertificateInfo
    {
        private X509Certificate2 m_certificate;
        private X509Chain m_chain;
        private X509ChainStatusFlags m_chainStatus;

        public string CertificateHostname { get; private set; }
        public string TargetSiteHostname { get; private set; }
        public DateTime NotValidBefore { get; private set; }
        public DateTime NotValidAfter { get; private set; }

        public AuthorityDetails Owner { get; private set; }
        public AuthorityDetails Issuer { get; private set; }

        public bool HostnameMismatch { get; private set; }
        public bool NoCertificate { get; private set; }

        public X509ChainStatusFlags ChainStatus
        {
            get { return m_chainStatus; }
        }

        public X509Certificate2 Certificate
        {
            get { return m_certificate; }
        }

        private AuthorityDetails m_owner = new AuthorityDetails();
        private AuthorityDetails m_issuer = new AuthorityDetails();

        private Dictionary<string, Regex> m_rgxPool = new Dictionary<string, Regex>();

        public CertificateInfo(X509Certificate2 certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors, string targetHostname)
        {
            HostnameMismatch = (sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.RemoteCertificateNameMismatch;
            // The assignments inside the call store the certificate and chain in the fields before
            // Parse reads them. A null certificate or chain throws inside Parse.
            Parse(m_certificate = certificate, m_chain = chain);
            TargetSiteHostname = targetHostname;
        }

        private void Parse(X509Certificate2 certificate, X509Chain chain)
        {
            // A SubjectName of "CN=mail.example.com, O=Example, C=GB" gives "mail.example.com".
            CertificateHostname = GetAttribute("CN", certificate.SubjectName.Name);
            NotValidBefore = certificate.NotBefore;
            NotValidAfter = certificate.NotAfter;
            Issuer = GetAuthorityDetails(certificate.Issuer);
            Owner = GetAuthorityDetails(certificate.Subject);

            // A null or empty status array leaves ChainStatus at NoError, and the viewer form then
            // skips its problems section.
            var chainStatus = chain.ChainStatus;
            if (chainStatus != null && chainStatus.Length > 0)
            {
                foreach (var chainStatusInformation in chainStatus)
                {
                    AddChainStatus(chainStatusInformation.Status);
                }
            }
        }

        private void AddChainStatus(X509ChainStatusFlags status)
        {
            // Merging UntrustedRoot and then PartialChain sets both bits; adding UntrustedRoot
            // again changes nothing.
            if ((m_chainStatus & status) != status)
            {
                m_chainStatus |= status;
            }
        }

        /// <summary>
        /// Each field is null when its attribute is absent from the name.
        /// </summary>
        private AuthorityDetails GetAuthorityDetails(string inputData)
        {
            var authorityDetails = new AuthorityDetails()
            {
                CommonName = GetAttribute(Attributes.CN, inputData),
                Email = GetAttribute(Attributes.E, inputData),
                Locality = GetAttribute(Attributes.L, inputData),
                StateOfResidence = GetAttribute(Attributes.ST, inputData),
                Organization = GetAttribute(Attributes.O, inputData),
                OrganizationUnit = GetAttribute(Attributes.OU, inputData),
                Country = GetAttribute(Attributes.C, inputData),
                Street = GetAttribute(Attributes.STREET, inputData),
                CompleteDistinguishedName = GetAttribute(Attributes.ALL, inputData)
            };

            return authorityDetails;
        }

        private Regex GetRegex(string attribute)
        {
            Regex rgx;
            // One Regex per attribute name is built on first use and cached per instance, so
            // Issuer and Owner parsing share them.
            if (!m_rgxPool.TryGetValue(attribute, out rgx))
            {
                // The value stops at the first comma or space, so "O=Example Org" yields only
                // "Example". Matching ignores case and is not anchored to attribute boundaries.
                m_rgxPool.Add(attribute, rgx = new Regex(string.Format(@"{0}=(?<{0}>[^, ]+)", attribute), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
            }
            return rgx;
        }

        private string GetAttribute(string attribute, string input)
        {
            string result = null;
            var match = GetRegex(attribute).Match(input);
            if (match.Success)
            {
                // The capture group has the attribute's name. A missing attribute leaves null,
                // which the viewer's PrintToBox skips.
                result = match.Groups[attribute].Value;
            }
            return result;
        }

        public class AuthorityDetails
        {
            public string CommonName { get; set; }
            public string Email { get; set; }
            public string Locality { get; set; }
            public string StateOfResidence { get; set; }
            public string Organization { get; set; }
            public string OrganizationUnit { get; set; }
            public string Country { get; set; }
            public string Street { get; set; }
            public string CompleteDistinguishedName { get; set; }
        }

        /// <summary>
        /// Each constant is both the regex prefix and the capture group name.
        /// </summary>
        private struct Attributes
        {
            public const string CN = "CN";
            public const string E = "E";
            public const string L = "L";
            public const string ST = "ST";
            public const string O = "O";
            public const string OU = "OU";
            public const string C = "C";
            public const string STREET = "STREET";
            public const string ALL = "ALL";
        }
    }

    public class CertificateValidationResult
    {
        public bool IsTrusted { get; set; }
        public bool RememberChoice { get; set; }
    }
}
