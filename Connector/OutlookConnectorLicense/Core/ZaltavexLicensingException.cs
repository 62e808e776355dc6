/*
 * Base exception of the licensing code; it passes the message on and takes an optional inner
 * exception that defaults to null.
 */
using System;

namespace OutlookConnectorLicense.Core
{
    public class ZaltavexLicensingException : Exception
    {
        public ZaltavexLicensingException(string message, Exception innerException = null) : base(message, innerException)
        {

        }
    }
}
