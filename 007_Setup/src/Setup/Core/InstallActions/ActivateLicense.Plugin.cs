using OutlookConnectorLicense.Core;

namespace Setup.Core.InstallActions
{
    public partial class ActivateLicense
    {
        partial void Activate(string licenseKey, ref bool activated)
        {
            activated = new LicensePlugin().Activate(licenseKey);
        }
    }
}
