/*
 * Licensing exception that adds no members, passing its message and optional inner exception to
 * ZaltavexLicensingException.
 */
using System;

namespace OutlookConnectorLicense.Core
{
    public class SignatureVerificationException : ZaltavexLicensingException
    {
        public SignatureVerificationException(string message, Exception innerException = null) : base(message, innerException)
        {

        }
    }
}
