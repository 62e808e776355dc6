/*
 * Removes the add-in registration under the configured registry location. Any exception is logged
 * with its stack trace and its raw message is stored in m_lastError; the installation is not
 * marked failed, and Rollback is not overridden.
 */
using Setup.Core.InstallActions.Base;
using System;
using System.Windows.Forms;

namespace Setup.Core.InstallActions
{
    public class DeregisterOutlook : InstallAction
    {
        public DeregisterOutlook()
            : base(Localizer.Instance.GetText("DEREGISTER_OUTLOOK", false))
        {

        }

        public override void Commit()
        {
            try
            {
                RegistryOperations.DeregisterOutlookAddIn(Installer.Instance.Config.RegistryLocation);
            }
            catch (Exception ex)
            {
                Log.Instance.Write(string.Format("{0} {1}", ex.Message, ex.StackTrace));
                m_lastError = ex.Message;
            }

        }
    }
}
