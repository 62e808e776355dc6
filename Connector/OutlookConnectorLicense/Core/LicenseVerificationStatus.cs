/*
 * Three verification outcomes, numbered explicitly from 0 to 2.
 */
namespace OutlookConnectorLicense.Core
{
    public enum LicenseVerificationStatus
    {
        Verified = 0,
        Invalid = 1,
        CouldNotVerify = 2
    }
}
