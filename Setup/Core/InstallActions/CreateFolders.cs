/*
 * Creates the selected installation folder through FsManip when it does not exist yet, and
 * Rollback delegates undo to that instance. An existing folder is left alone and nothing is
 * recorded for it. Exceptions map to localized messages and mark the installation as failed.
 */
using System;
using System.IO;
using Setup.Core.InstallActions.Base;

namespace Setup.Core.InstallActions
{
    public class CreateFolders : InstallAction
    {
        private FsManip fsManip = new FsManip();

        public CreateFolders() : base(Localizer.Instance.GetText("CREATE_FOLDERS"))
        {
        }

        public override void Commit()
        {
            // The early return happens before the try block. For an existing folder, neither the
            // handlers nor the FailUponRequest call in finally run.
            if (Directory.Exists(Installer.Instance.Config.SelectedFolder))
            {
                Log.Instance.Write(String.Format("Folder {0} already exists", Installer.Instance.Config.SelectedFolder));
                return;
            }

            // For C:\Program Files\App, the root is C:\ and the part passed to CreateDir is
            // Program Files\App.
            try
            {
                // Get then name of the root folder
                string rootFolder = Path.GetPathRoot(Installer.Instance.Config.SelectedFolder);
                // We cannot pass the complete folder path to fs manip. Create UNDER the root
                fsManip.CreateDir(rootFolder, Installer.Instance.Config.SelectedFolder.Remove(0, rootFolder.Length));

                Log.Instance.Write(String.Format("Folder {0} created", Installer.Instance.Config.SelectedFolder));
            }
            catch (DirectoryNotFoundException directoryNotFoundException)
            {
                // Handlers are checked most specific first. The first one that matches chooses the
                // message stored for FailUponRequest.
                Log.Instance.Write(String.Format("{0} {1}", directoryNotFoundException.Message, directoryNotFoundException.StackTrace));
                m_lastError = Localizer.Instance.GetText("EXCP_DIRNOTFOUND");
                Installer.Instance.Installation.Fail();
            }
            catch (IOException ioException)
            {
                Log.Instance.Write(String.Format("{0} {1}", ioException.Message, ioException.StackTrace));
                m_lastError = Localizer.Instance.GetText("EXCP_IOPROBLEM");
                Installer.Instance.Installation.Fail();
            }
            catch (NotSupportedException notSupportedException)
            {
                Log.Instance.Write(String.Format("{0} {1}", notSupportedException.Message, notSupportedException.StackTrace));
                m_lastError = Localizer.Instance.GetText("EXCP_NOTSUPPORTED");
                Installer.Instance.Installation.Fail();
            }
            catch (UnauthorizedAccessException unauthorizedException)
            {
                Log.Instance.Write(String.Format("{0} {1}", unauthorizedException.Message, unauthorizedException.StackTrace));
                m_lastError = Localizer.Instance.GetText("EXCP_UNAUTHORIZED");
                Installer.Instance.Installation.Fail();
            }
            catch (Exception ex)
            {
                Log.Instance.Write(String.Format("{0} {1}", ex.Message, ex.StackTrace));
                m_lastError = Localizer.Instance.GetText("EXCP_GENERAL");
                Installer.Instance.Installation.Fail();
            }
            finally
            {
                Installer.Instance.FailUponRequest("CREATE_FOLDERS", ref m_lastError);
            }
        }

        public override void Rollback()
        {
            // Undoes only what fsManip recorded, which is nothing when the folder already existed.
            fsManip.Rollback();
        }
    }
}
