using System.Collections.Generic;
using Zaltavex.OutlookConnectorAddIn.Tools;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorDefs.Interfaces.Core;
using Zaltavex.OutlookConnectorStorage;
using Outlook = Microsoft.Office.Interop.Outlook;
using Account = ZaltaVex.OutlookConnectorTools.Interfaces.Account;

namespace Zaltavex.OutlookConnectorAddIn.Sessions
{
    /// <summary>
    /// The process-wide holder of the objects the add-in's start creates (Outlook application and
    /// session, loader, account, database, item and folder managers) and of the temp folder.
    /// </summary>
    public class RootObjectsManagerOOM
    {
        private static readonly RootObjectsManagerOOM m_instance = new RootObjectsManagerOOM();
        private readonly Dictionary<string, ServiceFolderObject> m_folderCollection = new Dictionary<string, ServiceFolderObject>();
        private Outlook.Application m_application;
        private Outlook.NameSpace m_session;
        private bool m_tempFolderSet;

        public static RootObjectsManagerOOM Instance
        {
            get { return m_instance; }
        }

        private RootObjectsManagerOOM()
        {
            DefaultFolderType = DefaultFolderType.None;
        }

        /// <summary>
        /// Setting the application also takes its session, unless one was set apart.
        /// </summary>
        public Outlook.Application Application
        {
            get { return m_application; }
            set
            {
                m_application = value;
                if (m_session == null && value != null)
                {
                    m_session = value.Session;
                }
            }
        }

        public Outlook.NameSpace Session
        {
            get { return m_session; }
            set { m_session = value; }
        }

        public ILoader Loader { get; set; }

        public Account Account { get; set; }

        public Database Database { get; set; }

        public ItemManager ItemManager { get; set; }

        public FolderManagerOOM FolderManagerOOM { get; set; }

        /// <summary>
        /// A folder type chosen ahead for the next folder FolderSync creates; FolderSync resets it
        /// to None once used.
        /// </summary>
        public DefaultFolderType DefaultFolderType { get; set; }

        /// <summary>
        /// Set once the database is open: from then on the temp folder is created or found again
        /// through the id the database keeps.
        /// </summary>
        public bool TempFolderSet
        {
            get { return m_tempFolderSet; }
            set
            {
                m_tempFolderSet = value;
                if (value)
                {
                    TempFolderManagerOOM.Instance.GetTempOOMFolder();
                }
            }
        }

        public Outlook.Folder TempFolder
        {
            get { return m_tempFolderSet ? TempFolderManagerOOM.Instance.GetTempOOMFolder() : null; }
        }

        /// <summary>
        /// Every folder of the default store by EntryID, each held with its Folders and Items so
        /// their events and the ForceDelete mark live as long as the folder. Folders created since
        /// the last read are added; removed ones are dropped.
        /// </summary>
        public Dictionary<string, ServiceFolderObject> FolderCollection
        {
            get
            {
                lock (m_folderCollection)
                {
                    var seen = new HashSet<string>();
                    CollectFolders((Outlook.Folder)m_session.DefaultStore.GetRootFolder(), seen);
                    foreach (var gone in new List<string>(m_folderCollection.Keys))
                    {
                        if (!seen.Contains(gone))
                        {
                            m_folderCollection[gone].Dispose();
                            m_folderCollection.Remove(gone);
                        }
                    }
                    return m_folderCollection;
                }
            }
        }

        private void CollectFolders(Outlook.Folder folder, HashSet<string> seen)
        {
            seen.Add(folder.EntryID);
            if (!m_folderCollection.ContainsKey(folder.EntryID))
            {
                m_folderCollection.Add(folder.EntryID, new ServiceFolderObject(folder));
            }
            foreach (Outlook.Folder child in folder.Folders)
            {
                CollectFolders(child, seen);
            }
        }
    }
}
