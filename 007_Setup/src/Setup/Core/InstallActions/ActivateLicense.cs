using System;
using Setup.Core.InstallActions.Base;

namespace Setup.Core.InstallActions
{
    /// <summary>
    /// Activates the licence key that smart discover gave. A refused activation leaves the
    /// licence core's trial in force and does not fail the installation.
    /// </summary>
    public partial class ActivateLicense : InstallAction
    {
        public ActivateLicense() : base(Localizer.Instance.GetText("ACTIVATE_LICENSE", false))
        {
        }

        public override void Commit()
        {
            bool activated = false;
            try
            {
                Activate(Installer.Instance.Config.LicenseKey, ref activated);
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

        /// <summary>
        /// Calls the licence core (ActivateLicense.Plugin.cs); while the licence core is not in the
        /// build this call is left out and nothing is activated.
        /// </summary>
        partial void Activate(string licenseKey, ref bool activated);
    }
}
