using System;
using Zaltavex.GarviTra.Log;
using Zaltavex.OutlookConnectorStorage;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Zaltavex.OutlookConnectorAddIn.Sessions
{
    /// <summary>
    /// The hidden working folder under the account root where items are built before they are
    /// moved to their folder. Its EntryID is kept in the database, so a restart finds it again.
    /// </summary>
    public class TempFolderManagerOOM
    {
        public const string TempFolderName = "ConnectorTemp";
        private static readonly TempFolderManagerOOM m_instance = new TempFolderManagerOOM();
        private readonly object m_locker = new object();

        public static TempFolderManagerOOM Instance
        {
            get { return m_instance; }
        }

        /// <summary>
        /// Returns the temp folder, creating it when the stored id is missing or no longer opens.
        /// </summary>
        public Outlook.Folder GetTempOOMFolder()
        {
            lock (m_locker)
            {
                RootObjectsManagerOOM root = RootObjectsManagerOOM.Instance;
                string entryId = root.Database.GetTempFolderId();
                if (!string.IsNullOrEmpty(entryId))
                {
                    try
                    {
                        var folder = root.Session.GetFolderFromID(entryId, Type.Missing) as Outlook.Folder;
                        if (folder != null)
                        {
                            return folder;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.WriteLog(LogLevel.HighPriority, string.Format("Temp folder {0} is gone: {1}", entryId, e.Message));
                    }
                }
                Outlook.Folder created = root.FolderManagerOOM.CreateHiddenFolder(TempFolderName);
                if (created != null)
                {
                    root.Database.UpdateTempFolderId(created.EntryID);
                    ConnectorSettings.Instance.TempFolderCreated = true;
                }
                return created;
            }
        }
    }
}
