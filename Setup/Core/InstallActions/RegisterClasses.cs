/*
 * Registers a DLL from the selected install folder as an install action and deregisters it on
 * rollback, picking the DLL name by whether the mail client is 64-bit. Commit maps each exception
 * type to a localized message, marks the installation failed and always ends in FailUponRequest;
 * Rollback only logs its errors.
 */
using Zaltavex.GarviTra.Other;
using Setup.Core.InstallActions.Base;
using System;
using System.IO;
using System.Windows.Forms;

namespace Setup.Core.InstallActions
{
    public class RegisterClasses : InstallAction
    {
        public RegisterClasses()
            : base(Localizer.Instance.GetText("REGISTER_CLASSES", false))
        {

        }
        public override void Commit()
        {
            try
            {
                // The name gets the suffix 64 when OutlookIsX64 is true and an empty suffix
                // otherwise, so a folder C:\App gives either C:\App\Redemption64.dll or
                // C:\App\Redemption.dll.
                RegistryOperations.RegisterClass(System.IO.Path.Combine(Installer.Instance.Config.SelectedFolder, string.Format("Redemption{0}.dll", Installer.Instance.Config.OutlookIsX64 ? "64" : "")));
            }
            catch (DirectoryNotFoundException ex)
            {
                // The DirectoryNotFoundException handler has to precede the IOException one
                // because it is a subclass of it.
                Log.Instance.Write(string.Format("{0} {1}", ex.Message, ex.StackTrace));
                m_lastError = Localizer.Instance.GetText("EXCP_DIRNOTFOUND");
                Installer.Instance.Installation.Fail();
            }
            catch (IOException ex)
            {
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
                Installer.Instance.FailUponRequest("REGISTER_CLASSES", ref m_lastError);
            }
        }

        public override void Rollback()
        {
            try
            {
                // Deregistration is skipped when the installer is initialized as Repair. Otherwise
                // the same 64-bit check as in Commit picks which DLL to deregister.
                if (Installer.Instance.Config.InitializeAs != InstallerConfig.Initialization.Repair)
                {
                    if (Installer.Instance.Config.OutlookIsX64)
                    {
                        RegistryOperations.DeregisterClass(string.Format("{0}\\Redemption64.dll", Installer.Instance.Config.SelectedFolder));
                    }
                    else
                    {
                        RegistryOperations.DeregisterClass(string.Format("{0}\\Redemption.dll", Installer.Instance.Config.SelectedFolder));
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged, so this method does not throw for anything raised
                // inside the try block.
                Log.Instance.Write(string.Format("{0} {1}", ex.Message, ex.StackTrace));
            }
        }
    }
}
