namespace Zaltavex.OutlookConnectorStorage.Settings
{
    /// <summary>
    /// Defines outpath (contacts and calendar items temp) path
    /// </summary>
    public static class TempPaths
    {
        /// <summary>
        /// Return temp path string
        /// </summary>
        /// <returns>temnp path string</returns>
        public static string GetDirectory()
        {
            // Returns null when the install location is unknown, so callers must handle a null
            // path.
            string ret = null;
            string dir = ConnectorSettings.Instance.InstallLocation;
            if(dir != null)
            {
                ret = $@"{dir}\Temp";
            }
            return ret;
        }
    }
     
    /// <summary>
    /// Defines outpath (contacts and calendar items temp) path
    /// </summary>
    public static class LogsPaths
    {
        /// <summary>
        /// Gets Logs directory
        /// </summary>
        /// <returns>path to logs directory</returns>
        public static string GetOldLogsDirectory()
        {
            string ret = null;
            string dir = GetOldLogsParentDirectory();

            if (dir != null)
            {
                // The old log folder is "<LocalApplicationData>\ZaltaVex Ltd\Outlook Sync".
                ret = $@"{dir}\Outlook Sync";
            }
            return ret;            
        }

        /// <summary>
        /// Parent directory of ZaltaVex Outlook Sync logs directory
        /// </summary>
        /// <returns>directory pat or null if unknown</returns>
        public static string GetOldLogsParentDirectory()
        {
            string ret = null;
            // GetFolderPath returns an empty string rather than null when the folder cannot be
            // resolved. In that case the result becomes the relative path "\ZaltaVex Ltd".
            string dir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            if (dir != null)
            {
                ret = $@"{dir}\ZaltaVex Ltd";
            }

            return ret;
        }

        /// <summary>
        /// Gets new localisation of Outlook Sync logs directory
        /// </summary>
        /// <returns></returns>
        public static string GetNewLogsDirectory()
        {
            string ret = null;
            string dir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);

            if (dir != null)
            {
                // Current log location, kept apart from the old one so that the old folder can be
                // cleaned up on its own.
                ret = $@"{dir}\ZaltaVex Outlook Sync\Logs";
            }
            return ret;
        }

        /// <summary>
        /// Deletes logs directory
        /// It clears logs files only!
        /// </summary>
        /// <param name="logPath">Path to logs directory</param>        
        /// <returns>returns true if logs directory was successfully cleared</returns>
        public static bool DeleteLogsDirectory(string logPath)
        {
            // A missing folder counts as already cleared.
            if (System.IO.Directory.Exists(logPath) == false)
            {
                return true;
            }

            try
            {
                string[] files = System.IO.Directory.GetFiles(logPath);

                foreach (string file in files)
                {
                    // Only files whose names LogNamesRepository recognises are deleted; other
                    // files stay, and then the directory is not empty.
                    if (GarviTra.Log.LogNamesRepository.IsLogFileName(System.IO.Path.GetFileName(file)))
                    {
                        Setup.Core.Tools.DeleteFile(file);
                    }
                }

                // The result reflects the attempt to remove the directory after its log files are
                // deleted.
                return Setup.Core.Tools.DeleteEmptyDirectory(logPath);
            }
            catch (System.Exception ex)
            {
                GarviTra.Log.Logger.WriteEx("Failed to delete logs directory", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Synchronization slow sync driver
    /// </summary>
    public class SynchronizationDriver
    {
        /// <summary>
        /// Database instance
        /// </summary>
        private Database m_database;

        /// <summary>
        /// Locker
        /// </summary>
        private readonly object m_locker = new object();

        /// <summary>
        /// Nested class provide access singleton instance.
        /// </summary>
        private class Nested
        {
            /// <summary>
            /// Created in Nested's static constructor, so the singleton is built lazily and
            /// thread-safely on first access to Instance.
            /// </summary>
            internal static readonly SynchronizationDriver instance;

            static Nested()
            {
                instance = new SynchronizationDriver();
            }
        }

        /// <summary>
        /// Private constructor related to Singleton implementation
        /// </summary>
        private SynchronizationDriver()
        {
        }

        /// <summary>
        /// Singleton instance implementation
        /// </summary>
        public static SynchronizationDriver Instance { get { return Nested.instance; } }

        /// <summary>
        /// Locker getter
        /// </summary>
        protected object Locker
        {
            get
            {
                return m_locker;
            }
        }

        /// <summary>
        /// Establish slow sync plan next time a synchronization is run
        /// </summary>
        /// <param name="folder">Folder to establish slow sync for</param>
        public void EstablishSyncPlan(Zaltavex.OutlookConnectorObjects.Objects.Folder folder)
        {
            // Every database call goes through one lock, so slow-sync reads and writes from
            // different threads do not overlap.
            lock (Locker)
            {
                // Initialize must be called first; until then m_database is null.
                m_database.EstablishSlowSyncPlan(folder.OutlookId);
            }
        }

        /// <summary>
        /// Checks if slow sync is planned for the folder
        /// </summary>
        /// <param name="folder">Folder to check</param>
        /// <returns>True if is planned, false otherwise</returns>
        public bool IsSlowSyncPlanned(Zaltavex.OutlookConnectorObjects.Objects.Folder folder)
        {
            lock (Locker)
            {
               return m_database.SlowSyncIsPlanned(folder.OutlookId);   
            }
        }

        /// <summary>
        /// This flag is not guarded by Locker and is never written to the database.
        /// </summary>
        public bool NextSyncIsSlowSync { get; set; }

        /// <summary>
        /// Schedule slow sync after regular sync is done for the folder
        /// </summary>
        /// <param name="folder">Folder to schedule</param>
        public void ScheduleSlowSync(Zaltavex.OutlookConnectorObjects.Objects.Folder folder)
        {
            lock (Locker)
            {
                m_database.SlowSyncSchedule(folder.OutlookId);
            }
        }

        /// <summary>
        /// Dismiss slows sync even if it is planned for the folder
        /// </summary>
        /// <param name="folder">Folder to dismiss</param>
        public void DismissSlowSync(Zaltavex.OutlookConnectorObjects.Objects.Folder folder)
        {
            lock (Locker)
            {
                m_database.DismissSlowSync(folder.OutlookId);
            }
        }

        /// <summary>
        /// Returns date of last slow sync
        /// </summary>
        /// <param name="folder">Getter for the folder</param>
        /// <returns>Date and time of last date sync</returns>
        public System.DateTime GetLastSlowSyncDate(Zaltavex.OutlookConnectorObjects.Objects.Folder folder)
        {
            lock (Locker)
            {
                return m_database.SlowSyncLastDate(folder.OutlookId);
            }
        }

        /// <summary>
        /// Sets last slow sync date for the folder
        /// </summary>
        /// <param name="folder">Folder to set date</param>
        /// <param name="dateTime">Date and time</param>
        public void SetLastSlowSyncDate(Zaltavex.OutlookConnectorObjects.Objects.Folder folder, System.DateTime dateTime)
        {
            lock (Locker)
            {
                m_database.SlowSyncDateSet(folder.OutlookId, dateTime);
            }
        }

        /// <summary>
        /// Returns last slow sync global error
        /// </summary>
        /// <returns>Last slow sync global error</returns>
        public int LastSlowSyncError()
        {
            lock (Locker)
            {
                return m_database.SlowSyncLastError();
            }
        }

        /// <summary>
        /// Sets last obtained global synchronization error
        /// </summary>
        /// <param name="error">Error as integer</param>
        public void SetLastSlowSyncError(int error)
        {
            lock (Locker)
            {
                m_database.SlowSyncLastErrorSet(error);
            }
        }

        /// <summary>
        /// Initializes driver
        /// </summary>
        /// <param name="database">Database instance</param>
        public void Initialize(Database database)
        {
            lock(Locker)
            {
                // Taken under the lock so that an operation already running finishes against the
                // previous database.
                m_database = database;
            }
        }
    }
}
