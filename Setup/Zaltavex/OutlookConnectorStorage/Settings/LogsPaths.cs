/*
 * Computes the old and new per-user log folders under LocalApplicationData. It removes a log
 * folder by deleting only the files LogNamesRepository recognises as logs, then the folder if it
 * is left empty.
 */
using System;
using System.IO;
using Zaltavex.GarviTra.Log;
using Setup.Core;

namespace Zaltavex.OutlookConnectorStorage.Settings
{
    public static class LogsPaths
    {
        public static string GetOldLogsDirectory()
        {
            string path = null;
            var parentDir = GetOldLogsParentDirectory();
            if (parentDir != null)
            {
                // Adds a product subfolder to the folder from GetOldLogsParentDirectory; if that
                // parent is null, this returns null too.
                path = string.Format("{0}\\Outlook Sync", parentDir);
            }
            return path;
        }

        public static string GetOldLogsParentDirectory()
        {
            string path = null;
            var localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (localAppDataPath != null)
            {
                path = string.Format("{0}\\ZaltaVex Ltd", localAppDataPath);
            }

            return path;
        }

        public static string GetNewLogsDirectory()
        {
            string path = null;
            var localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (localAppDataPath != null)
            {
                path = string.Format("{0}\\ZaltaVex Outlook Sync\\Logs", localAppDataPath);
            }

            return path;
        }

        public static bool DeleteLogsDirectory(string logPath)
        {
            // A missing folder counts as already deleted.
            if (!Directory.Exists(logPath))
            {
                return true;
            }

            try
            {
                string[] array = Directory.GetFiles(logPath);
                foreach (string text in array)
                {
                    // Files not recognised as logs remain. The result is whatever
                    // Tools.DeleteEmptyDirectory reports for the folder.
                    if (LogNamesRepository.IsLogFileName(Path.GetFileName(text)))
                    {
                        Tools.DeleteFile(text);
                    }
                }
                return Tools.DeleteEmptyDirectory(logPath);
            }
            catch (Exception e)
            {
                // Errors are logged and returned as false instead of propagating.
                Logger.WriteEx("Failed to delete logs directory", e);
                return false;
            }
        }
    }
}
