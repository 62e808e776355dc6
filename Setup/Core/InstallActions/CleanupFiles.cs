/*
 * Deletes temporary and leftover files after installation. Commit first clears the temp folder
 * bottom-up through DeleteRecursively, which spares the log file, files named by configuration and
 * arguments, and the running executable. It then removes a fixed list of files from the
 * installation folder, the old logs folder and the Documentation folder. Errors during the temp
 * cleanup mark the installation as failed, while errors in the later steps are only logged.
 * Rollback does nothing.
 */
using System;
using System.Windows.Forms;
using System.IO;
using Setup.Core.InstallActions.Base;

namespace Setup.Core.InstallActions
{
    public class CleanupFiles : InstallAction
    {
        public CleanupFiles() : base(Localizer.Instance.GetText("CLEANUP_FILES"))
        {
        }

        public override void Commit()
        {
            Log.Instance.Write("Commiting cleanup files");
            DeleteRecursively(Installer.Instance.Config.TempPath);
            try
            {
                Tools.DeleteFile(Path.Combine(Installer.Instance.Config.SelectedFolder, "internalreleasenotes.txt"));
                Tools.DeleteFile(Path.Combine(Installer.Instance.Config.SelectedFolder, "ZaltaVex Outlook Sync.pdf"));

                Tools.DeleteFile(Path.Combine(Installer.Instance.Config.SelectedFolder, "Redemption.dll"));
                Tools.DeleteFile(Path.Combine(Installer.Instance.Config.SelectedFolder, "Redemption64.dll"));

                // The .dbg and .map files are kept only when InstallDebugVersion is set.
                if (!Installer.Instance.Config.InstallDebugVersion)
                {
                    Tools.DeleteFile(Path.Combine(Installer.Instance.Config.SelectedFolder, "Redemption64.dbg"));
                    Tools.DeleteFile(Path.Combine(Installer.Instance.Config.SelectedFolder, "Redemption64.map"));
                    Tools.DeleteFile(Path.Combine(Installer.Instance.Config.SelectedFolder, "Redemption.map"));
                }

                Tools.DeleteEmptyDirectory(Installer.Instance.Config.TempPath);

                // The parent of the old logs folder is considered for removal only when deleting
                // the old logs folder reports success.
                if (Zaltavex.OutlookConnectorStorage.Settings.LogsPaths.DeleteLogsDirectory(Zaltavex.OutlookConnectorStorage.Settings.LogsPaths.GetOldLogsDirectory()))
                {
                    Tools.DeleteEmptyDirectory(Zaltavex.OutlookConnectorStorage.Settings.LogsPaths.GetOldLogsParentDirectory());
                }

                string documentationDir = Path.Combine(Installer.Instance.Config.SelectedFolder, "Documentation");
                if (Directory.Exists(documentationDir))
                    Directory.Delete(documentationDir);
            }
            catch (Exception ex)
            {
                // Failures in this block are logged but do not call Installation.Fail, unlike
                // failures inside DeleteRecursively. Directory.Delete without a recursive flag
                // throws IOException on a non-empty folder, which also ends up here.
                Log.Instance.WriteException("Cleanup files failed", ex);
            }
            finally
            {
                Installer.Instance.FailUponRequest("CLEANUP_FILES", ref m_lastError);
            }
        }

        public override void Rollback()
        {
            Log.Instance.Write("Cleanup files cannot be rolled back");
        }

        /// <summary>
        /// Works depth-first: subfolders are cleaned first, then this folder's files, and the
        /// folder itself is removed only when nothing is left. A single kept file therefore keeps
        /// its folder and every ancestor up to path. An empty path sets LastError and fails the
        /// installation.
        /// </summary>
        private void DeleteRecursively(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                Log.Instance.Write("Cannot cleanup temp directory. Path not provided");
                Installer.Instance.Config.LastError = Localizer.Instance.GetText("CLEANUP_TEMP_FAILED");

                Installer.Instance.Installation.Fail();
                return;
            }

            foreach (string dir in Directory.GetDirectories(path))
                DeleteRecursively(dir);

            // Null entries are ignored by the check below. Matching is by prefix, so the first
            // entry keeps every file whose full path starts with the log's base name. For a log
            // named setup.log, both path\setup.log and path\setup_old.txt are kept.
            string[] exceptions = new string[]
            {
                Path.Combine(path, Path.GetFileNameWithoutExtension(Log.FileName)),
                Installer.Instance.Config.PrfFile,
                Installer.Instance.Arguments.ArgLogFile,
                Installer.Instance.Arguments.ArgPropertiesFileName,
                Application.ExecutablePath
            };

            foreach (string file in Directory.GetFiles(path))
            {
                // if the path under validation starts with one of the exceptions don't delete it ! ! !
                if (Array.Exists(exceptions, delegate (string current)
                {
                    return current != null && file.StartsWith(current);
                }))
                {
                    Log.Instance.Write(String.Format("File skipped: {0}", file));
                    continue;
                }

                try
                {
                    Log.Instance.Write(String.Format("Deleting temp file {0}", file));
                    // When path is absolute, file is already a full path, and Path.Combine returns
                    // a rooted second argument unchanged.
                    File.Delete(Path.Combine(path, file));
                }
                catch (Exception ex)
                {
                    Log.Instance.WriteException("Failed to delete temp file", ex);
                    // A failed file is logged and the installation is marked failed, but the loop
                    // continues with the remaining files.
                    Installer.Instance.Config.LastError = Localizer.Instance.GetText("CLEANUP_TEMP_FAILED");

                    Installer.Instance.Installation.Fail();
                }
            }

            try
            {
                var fileSystemEntries = Directory.GetFileSystemEntries(path);
                // Skipped or undeletable files, and subfolders kept by the recursion, leave the
                // folder non-empty. That case is only logged.
                if (fileSystemEntries != null && fileSystemEntries.Length > 0)
                {
                    Log.Instance.Write(String.Format("Cannot delete temp dir: {0}", path));
                    return;
                }
                Log.Instance.Write(String.Format("Deleting temp dir {0}", path));
                Directory.Delete(path);
            }
            catch (Exception ex)
            {
                Log.Instance.WriteException("Failed to delete temp dir", ex);
                Installer.Instance.Config.LastError = Localizer.Instance.GetText("CLEANUP_TEMP_FAILED");
                Installer.Instance.Installation.Fail();
            }
        }
    }
}
