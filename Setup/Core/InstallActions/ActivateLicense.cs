using System;
using OutlookConnectorLicense.Core;
using Setup.Core.InstallActions.Base;

namespace Setup.Core.InstallActions
{
    /// <summary>
    /// Activates the licence key that smart discover gave. A refused activation leaves the
    /// licence core's trial in force and does not fail the installation.
    /// </summary>
    public class ActivateLicense : InstallAction
    {
        public ActivateLicense() : base(Localizer.Instance.GetText("ACTIVATE_LICENSE", false))
        {
        }

        public override void Commit()
        {
            bool activated = false;
            try
            {
                activated = new LicensePlugin().Activate(Installer.Instance.Config.LicenseKey);
            }
            catch (Exception ex)
            {
                Log.Instance.WriteException("License activation failed", ex);
            }
            finally
            {
                Log.Instance.Write(string.Format("License activated: {0}", activated));
                Installer.Instance.FailUponRequest("ACTIVATE_LICENSE", ref m_lastError);
            }
        }
    }
}
