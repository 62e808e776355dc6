/*
 * Sets up the mail profile as an install action. It adjusts two mail settings, fills the POP
 * fields of the shared installer configuration when needed, creates a Prf file and writes profile
 * info. Both file steps receive the same fsManip by reference, and Rollback undoes changes through
 * that object. Each exception type maps to a localized message and marks the installation failed,
 * and the finally block always passes m_lastError to FailUponRequest.
 */
using Zaltavex.GarviTra.Other;
using Setup.Core.InstallActions.Base;
using System;
using System.IO;

namespace Setup.Core.InstallActions
{
    public class OutlookProfile : InstallAction
    {
        private string m_targetFile;

        private FsManip fsManip = new FsManip();

        public OutlookProfile()
            : base(Localizer.Instance.GetText("OUTLOOK_PROFILE", false))
        {

        }
        public override void Commit()
        {
            try
            {
                // The HTML-format and TNEF steps each have their own try block, so a failure there
                // is only logged and profile creation still goes on.
                try
                {
                    RegistryOperations.ChangeMailFormatToHTML();
                }
                catch (Exception ex)
                {
                    Log.Instance.Write(ex.Message + " " + ex.StackTrace);
                }


                try
                {
                    if (!RegistryOperations.TnefIsDisabled())
                    {
                        RegistryOperations.EvaluateTnef(true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance.Write(ex.Message + " " + ex.StackTrace);
                }

                // When the profile is not groupware-only, the POP fields on the shared
                // configuration get a loopback host and fixed credentials. They are set before
                // CreatePrfFile runs.
                if (!Installer.Instance.Config.GroupwareOnlyProfile)
                {
                    Installer.Instance.Config.PopHostname = "127.0.0.1";
                    Installer.Instance.Config.PopUsername = "Connector";
                    Installer.Instance.Config.PopPassword = "AnyPassword";
                }

                Log.Instance.Write("Going to create Prf file");
                Installer.Instance.CreatePrfFile(ref fsManip);

                Log.Instance.Write("Going to write profile info");
                m_targetFile = Profile.WriteProfileInfo(ref fsManip);
            }
            catch (DirectoryNotFoundException ex)
            {
                // This handler must come before the IOException one, because
                // DirectoryNotFoundException derives from IOException. The handler that matches
                // decides which localized message key is stored.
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
                Installer.Instance.FailUponRequest("OUTLOOK_PROFILE", ref m_lastError);
            }
        }

        /// <summary>
        /// Undoes only the file-system changes that fsManip recorded. The registry settings changed
        /// at the start of Commit are not reverted here.
        /// </summary>
        public override void Rollback()
        {
            fsManip.Rollback();
        }
    }
}
