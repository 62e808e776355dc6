/*
 * Removes this installer's registry entries under the configured registry location as one install
 * action. Errors are logged with their stack trace, and the untranslated message is stored in
 * m_lastError without marking the installation failed.
 */
using Setup.Core.InstallActions.Base;
using System;
using System.Windows.Forms;

namespace Setup.Core.InstallActions
{
    public class CleanupRegistry : InstallAction
    {
        public CleanupRegistry()
            : base(Localizer.Instance.GetText("CLEANUP_REGISTRY", false))
        {

        }
        public override void Commit()
        {
            try
            {
                // One try block covers all three calls, so an exception in one skips the ones
                // after it.
                RegistryOperations.DeregisterInstaller(Installer.Instance.Config.RegistryLocation);
                RegistryOperations.DeregisterInstallValues(Installer.Instance.Config.RegistryLocation);
                RegistryOperations.DeregisterConfigurationLocation(Installer.Instance.Config.RegistryLocation);
            }
            catch (Exception ex)
            {
                Log.Instance.Write(string.Format("{0} {1}", ex.Message, ex.StackTrace));
                m_lastError = ex.Message;
            }
        }
    }
}
