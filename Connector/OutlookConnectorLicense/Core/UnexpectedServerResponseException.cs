/*
 * A licensing exception that carries only a message, with no inner exception.
 */
namespace OutlookConnectorLicense.Core
{
    public class UnexpectedServerResponseException : ZaltavexLicensingException
    {
        public UnexpectedServerResponseException(string message) : base(message)
        {

        }
    }
}
