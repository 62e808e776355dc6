/*
 * Re-enables the add-in in the registry and, when requested, registers free/busy support, as an
 * install action. Commit maps each exception type to a localized message, marks the installation
 * failed and always finishes with FailUponRequest. Rollback removes the add-in and installer
 * registrations unless the installer runs as Repair.
 */
using Setup.Core.InstallActions.Base;
using System;
using System.IO;
using System.Windows.Forms;

namespace Setup.Core.InstallActions
{
    public class UpdateRegistry : InstallAction
    {
        public UpdateRegistry()
            : base(Localizer.Instance.GetText("UPDATE_REGISTRY", false))
        {
        }
        public override void Commit()
        {
            try
            {
                // ReenableOutlookAddIn runs first and unconditionally; if it throws, free/busy
                // registration is skipped.
                RegistryOperations.ReenableOutlookAddIn();

                // Free/busy registration needs both the ArgFreeBusy argument and
                // CreateOutlookProfile; if either is false, it is skipped.
                if (Installer.Instance.Arguments.ArgFreeBusy && Installer.Instance.Config.CreateOutlookProfile)
                {
                    RegistryOperations.RegisterFreeBusy();
                }


            }
            catch (IOException ex)
            {
                // There is no separate DirectoryNotFoundException handler here. Because that
                // exception is an IOException, this handler catches it and reports it with the I/O
                // message.
                Log.Instance.Write(string.Format("{0} {1}", ex.Message, ex.StackTrace));
                m_lastError = Localizer.Instance.GetText("EXCP_IOPROBLEM");
                Installer.Instance.Installation.Fail();
            }
            catch (NotSupportedException ex)
            {
                Log.Instance.Write(string.Format("{0} {1}", ex.Message, ex.StackTrace));
                m_lastError = Localizer.Instance.GetText("EXCP_NOTSUPPORTED");
                Installer.Instance.Installation.Fail();
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Instance.Write(string.Format("{0} {1}", ex.Message, ex.StackTrace));
                m_lastError = Localizer.Instance.GetText("EXCP_UNAUTHORIZED");
                Installer.Instance.Installation.Fail();
            }
            catch (Exception ex)
            {
                Log.Instance.Write(string.Format("{0} {1}", ex.Message, ex.StackTrace));
                m_lastError = Localizer.Instance.GetText("EXCP_GENERAL");
                Installer.Instance.Installation.Fail();
            }

            finally
            {
                Installer.Instance.FailUponRequest("UPDATE_REGISTRY", ref m_lastError);
            }
        }

        public override void Rollback()
        {
            if (Installer.Instance.Config.InitializeAs != InstallerConfig.Initialization.Repair)
            {
                // The two deregistrations have separate try blocks, so the installer entry is
                // still removed when removing the add-in fails. Errors are only logged.
                try
                {
                    RegistryOperations.DeregisterOutlookAddIn(Installer.Instance.Config.RegistryLocation);
                }
                catch (Exception ex)
                {
                    Log.Instance.Write(string.Format("{0} {1}", ex.Message, ex.StackTrace));
                }

                try
                {
                    RegistryOperations.DeregisterInstaller(Installer.Instance.Config.RegistryLocation);
                }
                catch (Exception ex)
                {
                    Log.Instance.Write(string.Format("{0} {1}", ex.Message, ex.StackTrace));
                }
            }

        }
    }
}
