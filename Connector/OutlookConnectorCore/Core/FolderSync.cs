/*
 * Keeps three views of the mail folder tree consistent: Outlook's folders, the server's IMAP
 * folders and the database record that pairs each server folder id with an Outlook entry id from
 * the last completed sync. A full run through Start(bool) loads the server tree, the stored pairs
 * and the Outlook tree into lowercase-path and id dictionaries, syncs default folders, then
 * deletions, additions and renames, and finally reapplies address-book, link, GAL, no-select,
 * naming and view settings. Every phase that changes a side reloads the affected snapshots before
 * the next phase reads them. Start(FolderSynchronization) applies one Outlook-side create, rename
 * or delete and falls back to a full run whenever that fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Zaltavex.GarviTra.Log;
using Zaltavex.OutlookConnectorStorage;
using Zaltavex.OutlookConnectorDefs.Interfaces;
using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.GarviTra.Parsers;
using Zaltavex.OutlookConnectorCommunication.Imap;
using Zaltavex.OutlookConnectorCore.Core.Colors;
using Zaltavex.OutlookConnectorCommunication.RequestResults;
using Zaltavex.OutlookConnectorDefs.Attributes;
using Zaltavex.OutlookConnectorAddIn;
using Zaltavex.OutlookConnectorAddIn.Sessions;
using Zaltavex.OutlookConnectorDefs.Services;

namespace Zaltavex.OutlookConnectorCore.Core
{
    public class FolderSync : IModule
    {
        /// <summary>
        /// Server-side operations; every call here treats a non-zero return as failure, and the
        /// single-folder handlers then fall back to a full sync.
        /// </summary>
        private ImapClient m_imap;

        /// <summary>
        /// Holds the pairs from the last completed sync; GetLastState reads them and every phase
        /// writes changes back here as soon as a side has been changed.
        /// </summary>
        private Database m_database;
        /// <summary>
        /// Recreated at the start of every full run, so the single-folder handlers reach Outlook
        /// through RootObjectsManagerOOM instead of this field.
        /// </summary>
        private FolderManagerOOM m_outlookOOM;

        /// <summary>
        /// Drives the sync icon, message boxes and the confirmation question shown before a server
        /// folder is deleted.
        /// </summary>
        private Zaltavex.OutlookConnectorDefs.Interfaces.Core.ILoader m_loader;

        /// <summary>
        /// Shares the same IMAP client and database and is started at the beginning of each full
        /// run.
        /// </summary>
        private ColorSync m_colorSync;

        /// <summary>
        /// Root returned by ImapClient.GetFolders; ReadSubFolders prunes duplicates and background
        /// folders from it, and UpdateServerVariables appends folders created during default-folder
        /// sync.
        /// </summary>
        Folder m_serverStateTree;
        /// <summary>
        /// Root of the Outlook tree from FolderManagerOOM.GetFolders, marked Personal so its direct
        /// children can copy that share type when added.
        /// </summary>
        Folder m_outlookStateTree;

        /// <summary>
        /// Both last-state maps hold the same Folder objects from the database, keyed by server
        /// FolderId here and by OutlookId in the next map; a folder found in neither is treated as
        /// new.
        /// </summary>
        Dictionary<string, Folder> m_lastStateServerHash;
        /// <summary>
        /// DeleteDBFolder(string, Client) removes entries from this map while SyncDeletedFolders
        /// walks the server-keyed map, which is how descendants of a deleted folder get skipped.
        /// </summary>
        Dictionary<string, Folder> m_lastStateOutlookHash;

        /// <summary>
        /// Current server folders by FolderId; the path map below is keyed by DisplayPath
        /// lowercased, so "Work/Reports" and "work/reports" count as the same folder.
        /// </summary>
        Dictionary<string, Folder> m_serverStateIdHash;
        Dictionary<string, Folder> m_serverStatePathHash;

        /// <summary>
        /// Current Outlook folders by entry id and by lowercased DisplayPath, rebuilt by
        /// GetOutlookState each time Outlook is reloaded.
        /// </summary>
        Dictionary<string, Folder> m_outlookStateIdHash;
        Dictionary<string, Folder> m_outlookStatePathHash;

        /// <summary>
        /// Default folder type to lowercased DisplayPath, taken from the last-state map; only the
        /// first folder met for a type is stored.
        /// </summary>
        Dictionary<DefaultFolderType, string> m_lastDefaultFolders;

        /// <summary>
        /// One folder per default type on each side; GetServerDefaultFolders and
        /// GetOutlookDefaultFolders keep the first met, and UpdateServerVariables adds folders
        /// created during default sync.
        /// </summary>
        Dictionary<DefaultFolderType, Folder> m_serverDefaultFolders;
        Dictionary<DefaultFolderType, Folder> m_outlookDefaultFolders;

        /// <summary>
        /// Filled through the out parameter of FolderManagerOOM.GetFolders; SyncServerAddedFolders
        /// checks a new server folder's lowercased OutlookDisplayPath against it and renames the
        /// server folder on a hit.
        /// </summary>
        Dictionary<string, Folder> m_hiddenFoldersPathHash;

        /// <summary>
        /// Server folders whose address-book, link, GAL or no-select property differs from the last
        /// state; CheckFolderProperties fills these before folder sync and the Update methods apply
        /// them after it.
        /// </summary>
        List<Folder> m_abFolders;
        List<Folder> m_linkFolders;
        List<Folder> m_galFolders;
        List<Folder> m_noSelectFolders;

        /// <summary>
        /// Set in the constructor and overwritten from ConnectorSettings on every full run; when
        /// true, server additions and renames are applied before client ones, otherwise after them.
        /// </summary>
        public bool m_serverWins;
        /// <summary>
        /// Display-name format for shared inboxes, name first then owner, so "Inbox" owned by
        /// "team" shows in Outlook as "Inbox (team)".
        /// </summary>
        public string m_folderNameFormat;

        /// <summary>
        /// Perform sync
        /// </summary>
        /// <param name="syncFolder">Folder synchronization request</param>
        /// <returns></returns>
        public bool Start(OutlookConnectorCore.Requests.FolderSynchronization syncFolder)
        {
            bool res = false;
            // Dispatches on the request kind; any kind other than Update, Create or Delete runs a
            // full non-initial sync through Start().
            switch (syncFolder.FolderSyncType)
            {
                case FolderOperationType.Update:
                    res = SyncClientUpdateFolder(syncFolder.EntryID);
                    break;
                case FolderOperationType.Create:
                    res = SyncClientCreateFolder(syncFolder.EntryID);
                    break;
                case FolderOperationType.Delete:
                    res = SyncClientDeleteFolder(syncFolder.EntryID);
                    break;
                default:
                    res = Start();
                    break;
            }

            return res;
        }

        /// <summary>
        /// Rename a folder
        /// </summary>
        /// <param name="entryId">Outlook folder entryid</param>
        /// <returns></returns>
        private bool SyncClientUpdateFolder(string entryId)
        {
            // Compares the Outlook folder's current FullPath with the database record for the same
            // entry id; only a difference triggers a server rename, any other case is handed back
            // to the loader.
            Microsoft.Office.Interop.Outlook.Folder outlookFolder = null;
            ///get changed folder
            Folder actualFolder = null;
            ///get folder from DB
            Folder dBfolder = null;
            try
            {
                outlookFolder = (Microsoft.Office.Interop.Outlook.Folder)RootObjectsManagerOOM.Instance.Session.GetFolderFromID(entryId);
                actualFolder = RootObjectsManagerOOM.Instance.FolderManagerOOM.GetFolder(outlookFolder);
                dBfolder = m_database.GetFolder(entryId);
                // Both objects must exist and differ in FullPath; a folder unknown to the database
                // or unchanged in path takes the else branch.
                if (dBfolder != null && actualFolder != null && dBfolder.FullPath != actualFolder.FullPath)
                {
                    // The icon is switched on only when a server rename is actually attempted.
                    m_loader.ChangeFolderSyncIcon(true);
                    ///get old parent folder
                    Folder parentFolder = m_database.GetFolder(((Microsoft.Office.Interop.Outlook.MAPIFolder)outlookFolder.Parent).EntryID);
                    // The server is renamed before the database so the record is only changed once
                    // the server has accepted the new path; a refusal is left to a full sync to
                    // reconcile.
                    if (m_imap.RenameFolder(dBfolder, actualFolder.FullPath) != 0)
                    {
                        return this.Start(false);
                    }
                    ///if ok, update folder in DB
                    if (!m_database.UpdateUndefaultFolder(actualFolder, parentFolder))
                    {
                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder Sync: Folder sync: Unable update default folder '" + dBfolder.DisplayPath + "' in DB!");
                        return false;
                    }
                }
                else
                {
                   // No rename to push: the loader decides what sync the entry id needs.
                   m_loader.ActionSynchronizationRequested(entryId);
                }
                m_loader.ChangeFolderSyncIcon(false);
            }
            catch
            {
                // Any exception, such as a failed cast of the COM object or a missing folder, is
                // answered with a full non-initial sync instead of a partial update.
                return this.Start(false);
            }
            finally
            {
                // Runs on every exit path, including the early returns, so the COM reference from
                // GetFolderFromID is always released.
                if (outlookFolder != null)
                {
                    if (System.Runtime.InteropServices.Marshal.IsComObject(outlookFolder)) System.Runtime.InteropServices.Marshal.ReleaseComObject(outlookFolder);
                    outlookFolder = null;
                }
            }

            return true;
        }

        /// <summary>
        /// Adds folder to ZaltaVex
        /// </summary>
        /// <param name="entryId"></param>
        /// <returns></returns>
        private bool SyncClientCreateFolder(string entryId)
        {
            // Pushes one newly created Outlook folder to the server and records the pairing; a
            // folder already in the database by this entry id is left alone and counts as success.
            Microsoft.Office.Interop.Outlook.Folder outlookFolder = null;
            ///get changed folder
            Folder actualFolder = null;

            // Check if folder exists in the DB with entryId like this.
            if (m_database.GetFolder(entryId) != null) {
                  return true;
            }
            
            try
            {
                outlookFolder = (Microsoft.Office.Interop.Outlook.Folder)RootObjectsManagerOOM.Instance.Session.GetFolderFromID(entryId);
                actualFolder = RootObjectsManagerOOM.Instance.FolderManagerOOM.GetFolder(outlookFolder);
                // SetDefaultFolderType consumes any pending type on RootObjectsManagerOOM, so it
                // must run once per created folder and before CreateFolder sends the type.
                actualFolder.DefaultFolderType = SetDefaultFolderType(actualFolder);
                m_loader.ChangeFolderSyncIcon(true);
                // Server creation comes first; the database gets the record only after the server
                // accepted the folder, and a refusal triggers a full sync instead.
                if (m_imap.CreateFolder(actualFolder) != 0)
                {
                    return this.Start(false);
                }
                ///if ok, Add folder in DB
                if (!m_database.AddFolder(actualFolder))
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder Sync: Folder sync: Unable add folder '" + actualFolder.DisplayPath + "' in DB!");
                    return false;
                }
                m_loader.ChangeFolderSyncIcon(false);
            }
            catch
            {
                // Exceptions from the Outlook lookup, the conversion or the server call all fall
                // back to a full non-initial sync.
                return this.Start(false);
            }
            finally
            {
                // The COM folder is released whether creation succeeded, failed or threw.
                if (outlookFolder != null)
                {
                    if (System.Runtime.InteropServices.Marshal.IsComObject(outlookFolder)) System.Runtime.InteropServices.Marshal.ReleaseComObject(outlookFolder);
                    outlookFolder = null;
                }
            }

            return true;

        }

        /// <summary>
        /// The deleted Outlook folder can only be found through its database record; the server
        /// folder is removed first and the record second, and a server refusal falls back to a full
        /// sync.
        /// </summary>
        private bool SyncClientDeleteFolder(string entryId)
        {
            ///get old folder from DB
            Folder actualFolder = null;
            try
            {
                actualFolder = m_database.GetFolder(entryId);
            }
            catch
            {
                return this.Start(false);
            }

            m_loader.ChangeFolderSyncIcon(true);
            if (m_imap.DeleteFolder(actualFolder) != 0)
            {
                return this.Start(false);
            }

            m_database.DeleteFolder(actualFolder);
            m_loader.ChangeFolderSyncIcon(false);

            return true;
        }


        /// <summary>
        /// Set when a full run starts and cleared on each returning path, so callers can tell
        /// whether a full run is in progress.
        /// </summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Only stores collaborators; Outlook access and all tree snapshots are created by
        /// Start(bool), so no sync helper may run before it.
        /// </summary>
        public FolderSync(Database database, ImapClient imap, Zaltavex.OutlookConnectorDefs.Interfaces.Core.ILoader loader, bool serverWins)
        {
            
            m_database = database;
            m_imap = imap;
            m_colorSync = new ColorSync(imap, database, serverWins);
            m_serverWins = serverWins;
            m_folderNameFormat = "{0} ({1})";
            m_loader = loader;
        }

    
        /// <summary>
        /// Compares the inbox entry id Outlook reports with the one stored in the database;
        /// example: "A" against "B" returns false, while an empty value on either side returns true
        /// because nothing can be compared.
        /// </summary>
        public bool DBValidityCheck()
        {
            string outlookInboxId = Zaltavex.OutlookConnectorAddIn.FolderManagerOOM.GetInboxEntryId();
            string dbInboxId = m_database.GetInboxId();
            if (!String.IsNullOrEmpty(outlookInboxId) && !String.IsNullOrEmpty(dbInboxId) &&
                                                                              outlookInboxId != dbInboxId)
            {
                return false;
            }
            return true;
        }

        public bool Start()
        {
          // The parameterless entry point never wipes Outlook or the database.
          return Start(false);
        }
        /// <summary>
        /// Full sync; with initSync true, Outlook is cleared and the database deleted first so
        /// every server folder is then added as new. The later phases must run in the shown order
        /// because each one reads the snapshots the previous one reloaded.
        /// </summary>
        public bool Start(bool initSync)
        {
            try
            {
                m_outlookOOM = new FolderManagerOOM();
                m_colorSync.Start();
                this.IsRunning = true;
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Starting foldersync");
                m_loader.ChangeFolderSyncIcon(true);

                m_serverWins = ConnectorSettings.Instance.ServerWins;
                if (initSync) {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("foldersync - initsync start");
                    ///Get Outlook state
                    if (!GetOutlookState())
                    {
                        this.IsRunning = false;
                        return false;
                    }
                    foreach (Folder subfolder in m_outlookStateTree.Subfolders())
                     {
                        // Default folders cannot be removed, so they are emptied; every other
                        // folder met is deleted by display path.
                        if (subfolder.IsDefault) {
                            m_outlookOOM.EmptyFolder(subfolder.DisplayPath, true);
                        }
                        else {
                            m_outlookOOM.DeleteFolder(subfolder.DisplayPath);
                        }
                    }
                    // With the database gone, GetLastState finds no pairs and every folder on both
                    // sides is new to the later phases.
                    m_database.DeleteDB();
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("foldersync - initsync end");
                }

                // Null when progress display is turned off; every progress call below is guarded
                // for that.
                var syncProgress = ConnectorSettings.Instance.DoNotShowProgress ? 
                                                null : 
                                                ServiceProvider.Instance.GuiProvider.AddProgress();



		if (syncProgress != null) {
                	syncProgress.ReportProgress(Setup.Core.Localizer.Instance.GetText("FLD_SYNC_REPORT"));
                	syncProgress.SetCaption(Setup.Core.Localizer.Instance.GetText("FLD_SYNC_GETSERVERSTATE"));
		}

                ///Get whole Server state
                if (!GetServerState("*"))
                {					
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Finished foldersync ERR- Unable to get server state");
                    if (syncProgress != null) {
                    	syncProgress.SetCaption(Setup.Core.Localizer.Instance.GetText("FLD_SYNC_UNABLE_REPORT"));
                    	syncProgress.SetStatus(ProgressStatus.Aborted);
                    }
                    this.m_loader.ChangeFolderSyncIcon(false);
                    this.IsRunning = false;
                    return false;
                }
                if (syncProgress != null) {
                syncProgress.SetCaption(Setup.Core.Localizer.Instance.GetText("FLD_SYNC_UPDATEACCESS"));
                }
                
                ///get last saved state
                GetLastState();

                ///update access rights to folders
                UpdateAccessRightsAndShareType();

                ///check all folder properties (Address book, Link folders)
                CheckFolderProperties();

                // An abort at this point is reported as success, not as an error.
                if (this.IsAborting)
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ABORT: Folder Sync!");
                    this.IsRunning = false;
                    return true;
                }

                if (syncProgress != null) {
                syncProgress.SetCaption(Setup.Core.Localizer.Instance.GetText("FLD_SYNC_DEFAULTFOLDERS"));
                }

                ///sync default folders
                if (!SyncDefaultFolders())
                {
                    /// Sync default folders unsuccessfull -> delete all folders in db that are not in outlook.
                    m_database.DeleteInvalidFolders();

                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder Sync: Finished with error: Unable to synchronize default folders");
		
		    if (syncProgress != null) {
                   	 syncProgress.SetCaption(Setup.Core.Localizer.Instance.GetText("FLD_SYNC_UNABLE_DEFAULTS_REPORT"));
                  	 syncProgress.SetStatus(ProgressStatus.Aborted);
                    }
		    this.m_loader.ChangeFolderSyncIcon(false);
                    this.IsRunning = false;
                    return false;
                }

                if (syncProgress != null) {
                syncProgress.SetCaption(Setup.Core.Localizer.Instance.GetText("FLD_SYNC_NONDEFAULTFOLDERS"));
                }

                ///sync nondefault folders
                if (!SyncNonDefaultFolders())
                {
                    // A false result caused by Stop is reported as success; only other failures
                    // mark the progress as aborted.
                    if (this.IsAborting)
                    {
                        this.IsRunning = false;
                        return true;
                    }
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder Sync: Finished with error: Unable to synchronize non default folders!");
		
		    if (syncProgress != null) {
                    	syncProgress.SetCaption(Setup.Core.Localizer.Instance.GetText("FLD_SYNC_UNABLE_NONDEFAULTS_REPORT"));
                    	syncProgress.SetStatus(ProgressStatus.Aborted);
                    }
		    this.m_loader.ChangeFolderSyncIcon(false);
                    this.IsRunning = false;
                    return false;
                }
                ///set as address book
                UpdateAddressBooks();
                UpdateLinkFolders();
                UpdateGALFolders();
                UpdateNoSelectFolders();
                // Errors in address-book naming are logged inside and never fail the run.
                IterateOutlookFoldersOOM();
                if (syncProgress != null) {
                syncProgress.SetCaption(Setup.Core.Localizer.Instance.GetText("FLD_SYNC_FINISHED_REPORT"));
                syncProgress.SetStatus(ProgressStatus.Completed);
                }

                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder Sync: Finished!");
                m_loader.ChangeFolderSyncIcon(false);
                // Runs after the icon is switched off; it only acts when the version journal asks
                // for saved views.
                SetFolderViews();
                // Logs the names of folders the database reports as automatically synchronized.
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(String.Join(",", m_database.GetFoldersNameAutoSync()));
                this.IsRunning = false;
                return true;
            }
            catch (Exception e)
            {
                // The exception is logged with its stack trace and rethrown, so callers still see
                // the failure.
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("FolderSync Exception " + e.Message + e.StackTrace);
                throw;
            }            
        }

        /// <summary>
        /// Runs only when the version journal holds "savefoldersviews" = "1" and removes that entry
        /// afterwards, so saved views are reapplied once. The first pass adds stored standard
        /// views, the second applies stored custom view XML and favorites.
        /// </summary>
        void SetFolderViews()
        {
            string shouldSaveViews = String.Empty;
            m_database.ValueFromVersiojournal("savefoldersviews", out shouldSaveViews);
            if(!String.IsNullOrEmpty(shouldSaveViews) && shouldSaveViews == "1") { 
                Dictionary<string, Zaltavex.OutlookConnectorAddIn.Tools.ServiceFolderObject> folders = RootObjectsManagerOOM.Instance.FolderCollection;
                List<Dictionary<string, string > > viewForFolders  = m_database.GetNonDefaultViews();
                List<string> favoritesFolders = m_database.GetFavoritesFolders();
                
                Microsoft.Office.Interop.Outlook.MailModule myMail = null;
                Microsoft.Office.Interop.Outlook.NavigationFolders myFolder  = null;
                try
                {
                    // The Favorites group of the mail navigation module is where the favorites
                    // pass below adds folders.
                    myMail = (Microsoft.Office.Interop.Outlook.MailModule)RootObjectsManagerOOM.Instance.Application.ActiveExplorer().NavigationPane.Modules.GetNavigationModule(Microsoft.Office.Interop.Outlook.OlNavigationModuleType.olModuleMail);
                    myFolder = myMail.NavigationGroups.GetDefaultNavigationGroup(Microsoft.Office.Interop.Outlook.OlGroupType.olFavoriteFolders).NavigationFolders;
                    //Settings for default views
                    foreach (Dictionary<string, string> view in viewForFolders)
                    {
                        // The item, view and save-option types are stored as enum names and parsed
                        // by name; Enum.Parse throws on an unknown name, which skips the journal
                        // removal at the end so the views are tried again next run.
                        Microsoft.Office.Interop.Outlook.OlItemType folderType = (Microsoft.Office.Interop.Outlook.OlItemType)Enum.Parse(typeof(Microsoft.Office.Interop.Outlook.OlItemType), view["item_type"]);
                        Microsoft.Office.Interop.Outlook.OlViewType viewType = (Microsoft.Office.Interop.Outlook.OlViewType)Enum.Parse(typeof(Microsoft.Office.Interop.Outlook.OlViewType), view["view_type"]);
                        Microsoft.Office.Interop.Outlook.OlViewSaveOption viewSaveOption = (Microsoft.Office.Interop.Outlook.OlViewSaveOption)Enum.Parse(typeof(Microsoft.Office.Interop.Outlook.OlViewSaveOption), view["save_option"]);

                        foreach (KeyValuePair<string, Zaltavex.OutlookConnectorAddIn.Tools.ServiceFolderObject> kvp in folders)
                        {
                            // Only folders whose default item type matches the stored view's item
                            // type are candidates.
                            if (kvp.Value.Folder.DefaultItemType == folderType)
                            {
                                try
                                {
                                    // A view saved for all folders of a type needs to be added to
                                    // just one such folder; otherwise it belongs to the folder
                                    // whose FullFolderPath matches the stored full_path.
                                    if ( viewSaveOption == Microsoft.Office.Interop.Outlook.OlViewSaveOption.olViewSaveOptionAllFoldersOfType || kvp.Value.Folder.FullFolderPath == view["full_path"])
                                    {
                                        kvp.Value.Folder.Views.Add(view["title"], viewType, viewSaveOption);
                                        // One Add per stored view; later folders of the same type
                                        // are not visited.
                                        break;
                                    }
                                }
                                catch
                                {
                                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(LogLevel.HighPriority, string.Format("Error View: Error receiving view {0} on folder {1} or the view does not exists.", view["title"], kvp.Value.EntryID));
                                    // A failed Add also ends the search for that view, so it is
                                    // not retried on another folder.
                                    break;
                                }
                            }
                        }
                    }



                    foreach (KeyValuePair<string, Zaltavex.OutlookConnectorAddIn.Tools.ServiceFolderObject> kvp in folders)
                    {
                        Microsoft.Office.Interop.Outlook.Folder folder = kvp.Value.Folder;
                        // An empty dictionary from GetFolderView means the folder has no stored
                        // custom view.
                        Dictionary<string, string> settings = m_database.GetFolderView(folder);
  
                        string folderPath = folder.FullFolderPath;

                        //Settings for custom views
                        if (settings.Count > 0)
                        {
                            foreach (Microsoft.Office.Interop.Outlook.View item in folder.Views)
                            {
                                try
                                {
                                    // The stored XML is applied to the existing view with the
                                    // stored title; no new view is created here.
                                    if (item.Name == settings["title"])
                                    {

										try
										{
											// XML is set, saved and then applied so the folder
											// shows the restored layout at once; a failure here is
											// logged and the loop still stops at this view.
											item.XML = settings["xml"];
											item.Save();
											item.Apply();
										}
										catch
										{
											Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(LogLevel.HighPriority, string.Format("Error View: Error setting XML on the folder {0}", folder.EntryID));
                                    	}
										break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(LogLevel.HighPriority, string.Format("Error View: Error setting view {0} on folder {1} or the view exists ({2}).", item.Name, kvp.Value.EntryID, ex.Message));
                                }

                            }
                        }

                        //Settings for favorites folder
                        if (favoritesFolders.Contains(folder.FullFolderPath))
                        {
                            myFolder.Add(folder);
                        }

                    }
                }
                finally {
                    // Both navigation COM objects are released even when a view step threw.
                    if (myMail != null) {
                        if (System.Runtime.InteropServices.Marshal.IsComObject(myMail)) System.Runtime.InteropServices.Marshal.ReleaseComObject(myMail);
                        myMail = null;
                    }
                    if (myFolder != null) {
                        if (System.Runtime.InteropServices.Marshal.IsComObject(myFolder)) System.Runtime.InteropServices.Marshal.ReleaseComObject(myFolder);
                        myFolder = null;
                    }
                }

                // Reached only when both passes completed without an escaping exception.
                m_database.RemoveRowFromVersionjournal("savefoldersviews");
            }
        }

        /// <summary>
        /// Returns the folder tree the database builds from its records.
        /// </summary>
        Folder GetDBFolders()
        {
            var folderTree = m_database.GetFoldersTree();
            return folderTree;
        }

        /// <summary>
        /// Rebuilds the two last-state maps from the database. Empty ids and duplicate Outlook ids
        /// stop it at once with false. A duplicate server id removes both clashing records from the
        /// database and keeps scanning, then returns false so the caller stops; example: records
        /// (F1,O1) and (F1,O2) are both deleted, and on the next run both folders look new.
        /// </summary>
        bool GetLastState()
        {
            List<Folder> last = m_database.GetFolders();

            m_lastStateServerHash = new Dictionary<string, Folder>(); ;
            m_lastStateOutlookHash = new Dictionary<string, Folder>(); ;
            Folder tmpExistingFolder;

            bool exitCode = false;

            foreach (Folder oFolder in last)
            {
                if (String.IsNullOrEmpty(oFolder.FolderId))
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Server folder with empty id detected in DB!");
                    return false;
                }
                if (String.IsNullOrEmpty(oFolder.OutlookId))
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Outlook folder with empty id detected in DB!");
                    return false;
                }
                // The earlier record stays in the map for the rest of the scan, but both records
                // are gone from the database.
                if (m_lastStateServerHash.TryGetValue(oFolder.FolderId, out tmpExistingFolder))
                {
                    
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(String.Format("ERROR: Folder sync: Server folder id ({0}) duplicity detected in DB!", oFolder.FolderId));
                    DeleteDBFolder(oFolder);
                    DeleteDBFolder(tmpExistingFolder);
                    exitCode = true;
                    continue;
                }
                if (m_lastStateOutlookHash.ContainsKey(oFolder.OutlookId))
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(String.Format("ERROR: Folder sync: Outlook folder id ({0}) duplicity detected in DB!", oFolder.OutlookId));
                    return false;
                }
                m_lastStateServerHash.Add(oFolder.FolderId, oFolder);
                m_lastStateOutlookHash.Add(oFolder.OutlookId, oFolder);
            }
            if (exitCode) {
                return false;
            }
            // Default folders are collected only when the whole scan succeeded.
            GetLastDefaultFolders();
            
            return true;
        }

        /// <summary>
        /// Stores the first last-state folder met for each default type, with its display path
        /// lowercased.
        /// </summary>
        void GetLastDefaultFolders()
        {
            m_lastDefaultFolders = new Dictionary<DefaultFolderType, string>();
            foreach (KeyValuePair<string, Folder> kvp in m_lastStateServerHash)
            {
                if (kvp.Value.IsDefault && !m_lastDefaultFolders.ContainsKey(kvp.Value.DefaultFolderType))
                {
                        m_lastDefaultFolders.Add(kvp.Value.DefaultFolderType, kvp.Value.DisplayPath.ToLower());
                }
            }
        }

        /// <summary>
        /// Replaces the server tree and both server maps; when ReadSubFolders fails the partial
        /// maps remain and false is returned.
        /// </summary>
        bool GetServerState(string folders = "*")
        {
            GetFoldersResult res = m_imap.GetFolders(folders);
            if (res == null)
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: GetServerState - Folder Sync: Unable to get server state !");
                return false;
            }

            // Writes the fetched tree to the log before it is pruned.
            res.RootFolder.Log("");

            m_serverStateTree = res.RootFolder;
            m_serverStateIdHash = new Dictionary<string, Folder>();
            m_serverStatePathHash = new Dictionary<string, Folder>();


            if (!ReadSubFolders(m_serverStateTree, Client.Zaltavex))
                return false;

            GetServerDefaultFolders();

            return true;
        }

        /// <summary>
        /// Keeps the first server folder met for each default type; which one that is depends on
        /// the enumeration order of the id map.
        /// </summary>
        void GetServerDefaultFolders()
        {
            m_serverDefaultFolders = new Dictionary<DefaultFolderType, Folder>();
            foreach (KeyValuePair<string, Folder> kvp in m_serverStateIdHash)
            {
                if (kvp.Value.IsDefault && !m_serverDefaultFolders.ContainsKey(kvp.Value.DefaultFolderType))
                {
                    m_serverDefaultFolders.Add(kvp.Value.DefaultFolderType, kvp.Value);
                }
            }
        }

        /// <summary>
        /// Reloads the Outlook tree, the hidden-folder map and the Outlook id and path maps; a tree
        /// without a Spam default folder is rejected, which stops default-folder sync.
        /// </summary>
        bool GetOutlookState()
        {
            m_outlookStateTree = m_outlookOOM.GetFolders(out m_hiddenFoldersPathHash);
            m_outlookStateTree.ShareType = ShareType.Personal;

            m_outlookStateIdHash = new Dictionary<string, Folder>();
            m_outlookStatePathHash = new Dictionary<string, Folder>();

            if (!ReadSubFolders(m_outlookStateTree, Client.Outlook))
                return false;

            GetOutlookDefaultFolders();

            if (!m_outlookDefaultFolders.ContainsKey(DefaultFolderType.Spam))
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Spam folder is not detected in Outlook!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps the first Outlook folder met for each default type in the id map.
        /// </summary>
        void GetOutlookDefaultFolders()
        {
            m_outlookDefaultFolders = new Dictionary<DefaultFolderType, Folder>();
            foreach (KeyValuePair<string, Folder> kvp in m_outlookStateIdHash)
            {
                if (kvp.Value.IsDefault && !m_outlookDefaultFolders.ContainsKey(kvp.Value.DefaultFolderType))
                {
                    m_outlookDefaultFolders.Add(kvp.Value.DefaultFolderType, kvp.Value);
                }
            }
        }


        /// <summary>
        /// Walks one level, checks each folder and indexes it in the maps for clientType, then
        /// recurses into the surviving children; the first failure stops the whole walk. Folders to
        /// drop are collected and removed only after the loop, so the loop over Subfolders() is not
        /// changed underneath it.
        /// </summary>
        bool ReadSubFolders(Folder folder, Client clientType)
        {
            List<Folder> deleteFolders = new List<Folder>();

            Folder tmpExistingFolder;
            foreach (Folder sFolder in folder.Subfolders())
            {
                // Don't hangle folder __@@BACKGROUNDS@@__ anyhow
                if (sFolder.DisplayName.StartsWith("__@@BACKGROUNDS@@__")) {
                        deleteFolders.Add(sFolder);
                        continue;
                }

                // Server folders need a server id, path and name, get an Outlook display name and
                // path, and go through shared-duplicate resolution; Outlook folders only need an
                // entry id and a path unique in both maps.
                switch (clientType)
                {
                    case Client.Zaltavex:
                        if (String.IsNullOrEmpty(sFolder.FolderId))
                        {

                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Server folder with empty id detected!");
                            return false;
                        }
                        if (String.IsNullOrEmpty(sFolder.DisplayPath))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(String.Format("ERROR: Folder sync: Server folder with empty path detected! Server folder fullpath ({0}) and id ({1})",
                                                                                            sFolder.FullPath, sFolder.FolderId));
                            return false;
                        }
                        if (String.IsNullOrEmpty(sFolder.DisplayName))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Server folder with empty name detected! Parent folder is " + sFolder.Parent.FullPath);
                            return false;
                        }
                        if (m_serverStateIdHash.ContainsKey(sFolder.FolderId))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(String.Format("ERROR: Folder sync: Server folder id ({0}) duplicity detected!", sFolder.FolderId));
                            return false;
                        }
                        /// ******* MAILBOX SHARE RESOLVING CODE STARTS HERE (DELETE IS MANDANTORY) **************

                        /// Because of this resolving, there is a need to skip adding shared folder in case matching folder already added (it is possible in case same folder may be accessed from both shared mailbox and single folder share
                        if (m_serverStatePathHash.TryGetValue(sFolder.DisplayPath.ToLower(), out tmpExistingFolder) ) { //both entires already exists
                            // Same path seen twice: a Personal folder already indexed loses to a
                            // Shared one, and a Shared one already indexed keeps its place against
                            // a later Personal one. Example: a personal "team/inbox" met first and
                            // a shared copy met later leaves only the shared copy in the maps and
                            // the tree.
                            if ( tmpExistingFolder.ShareType == ShareType.Personal && sFolder.ShareType == ShareType.Shared ) { // already inserted folder has been not shared, but this one is shared folder, some shares should be removed
							    m_serverStateIdHash.Remove(tmpExistingFolder.FolderId);	
							    m_serverStatePathHash.Remove(tmpExistingFolder.DisplayPath.ToLower());
							    deleteFolders.Add(tmpExistingFolder); //to be removed from tree (otherwise sync loop)
							} else if ( tmpExistingFolder.ShareType == ShareType.Shared && sFolder.ShareType == ShareType.Personal ) { // in this case, do not add another folder, already exists
							    deleteFolders.Add(sFolder); //to be removed from tree, as above
							    continue;
							} else { /// situation that both folders are shared or not shared -> this is really duplicity
                            	Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(String.Format("ERROR: Folder sync: Server folder path ({0}) duplicity detected!", sFolder.DisplayPath.ToLower()));
                            	return false;
							}
						}

                        /// ********** MAILBOX SHARE RESOLVING CODE ENDS ***************
                        
						if (m_serverStateIdHash.ContainsKey(sFolder.FolderId))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(String.Format("ERROR: Folder sync: Server folder id ({0}) duplicity detected!", sFolder.FolderId));
                            return false;
                        }
                        if (m_serverStatePathHash.ContainsKey(sFolder.DisplayPath.ToLower()))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(String.Format("ERROR: Folder sync: Server folder path ({0}) duplicity detected!", sFolder.DisplayPath.ToLower()));
                            return false;
                        }

                        // Only a shared or mailbox-shared inbox gets its owner appended; every
                        // other folder is shown under its own name.
                        if ((sFolder.ShareType == ShareType.Shared || sFolder.ShareType == ShareType.MailboxShare) &&
                                                                   sFolder.DefaultFolderType == DefaultFolderType.Inbox)
                        {
                            sFolder.OutlookDisplayName = String.Format(m_folderNameFormat, sFolder.DisplayName, sFolder.Owner);
                        }
                        else
                        {
                            sFolder.OutlookDisplayName = sFolder.DisplayName;
                        }

                        // The parent's OutlookDisplayPath is already set because children are read
                        // in the recursive pass after their parent's loop has finished.
                        if (sFolder.Parent != null)
                        {
                            sFolder.OutlookDisplayPath = sFolder.Parent.OutlookDisplayPath + "/" + sFolder.OutlookDisplayName;
                        }
                        else
                        {
                            sFolder.OutlookDisplayPath = sFolder.OutlookDisplayName;
                        }

                        m_serverStateIdHash.Add(sFolder.FolderId, sFolder);
                        m_serverStatePathHash.Add(sFolder.DisplayPath.ToLower(), sFolder);

                        break;
                    case Client.Outlook:
                        // Each Outlook folder is logged with its entry id and path before it is
                        // checked.
                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Outlook folder: id = '" + sFolder.OutlookId + "', path = '" + sFolder.DisplayPath + "'");

                        if (String.IsNullOrEmpty(sFolder.OutlookId))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Outlook folder with empty id detected!");
                            return false;
                        }
                        if (String.IsNullOrEmpty(sFolder.DisplayPath))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Outlook folder with empty path detected!");
                            return false;
                        }
                        if (m_outlookStateIdHash.ContainsKey(sFolder.OutlookId))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(String.Format("ERROR: Folder sync: Outlook folder id ({0}) duplicity detected!", sFolder.OutlookId));
                            return false;
                        }
                        if (m_outlookStatePathHash.ContainsKey(sFolder.DisplayPath.ToLower()))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(String.Format("ERROR: Folder sync: Outlook folder path ({0}) duplicity detected!", sFolder.DisplayPath.ToLower()));
                            return false;
                        }
                        m_outlookStateIdHash.Add(sFolder.OutlookId, sFolder);
                        m_outlookStatePathHash.Add(sFolder.DisplayPath.ToLower(), sFolder);
                        break;
                    default:
                        break;
                }
                
            }

            // Dropped folders leave the tree so later tree walks never see them.
            foreach (Folder deleteFolder in deleteFolders) {
                folder.DirectSubfolders.Remove(deleteFolder);
            }

            // Recursion runs only after the parent level is complete, which the display path
            // building above depends on.
            foreach (Folder sFolder in folder.Subfolders())
            {
                if (!ReadSubFolders(sFolder, clientType))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// For folders present both in the last state and on the server, copies changed access
        /// rights and share type into the stored record and database; server-only folders are
        /// skipped and get their values when added.
        /// </summary>
        void UpdateAccessRightsAndShareType()
        {
            Folder serverFolder;
            foreach (KeyValuePair<string, Folder> kvp in m_lastStateServerHash)
            {
                if (m_serverStateIdHash.TryGetValue(kvp.Key, out serverFolder))
                {
                    if (kvp.Value.FolderSessionRights != serverFolder.FolderSessionRights)
                    {
                        kvp.Value.FolderSessionRights = serverFolder.FolderSessionRights;
                        m_database.UpdateFolderAccessRights(kvp.Value);
                    }
                    if (kvp.Value.ShareType != serverFolder.ShareType)
                    {
                        kvp.Value.ShareType = serverFolder.ShareType;
                        m_database.UpdateFolderShareType(kvp.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Flags server folders whose address-book, link, GAL or no-select property changed since
        /// the last state; a folder with no last-state record counts as having had each property
        /// false.
        /// </summary>
        void CheckFolderProperties()
        {
            m_abFolders = new List<Folder>();
            m_linkFolders = new List<Folder>();
            m_galFolders = new List<Folder>();
            m_noSelectFolders = new List<Folder>();



            bool found;
            bool abChanged;

            Folder lastFolder;
            bool isLinkFolderLast;

            bool isGalFolderLast;

            bool isNoSelectFolderLast;

            foreach (KeyValuePair<string, Folder> kvp in m_serverStateIdHash)
            {
                found = m_lastStateServerHash.TryGetValue(kvp.Key, out lastFolder);

                // A folder acts as an address book when it is GAL or a shared contact folder;
                // example: a new shared contact folder is listed, and an existing GAL folder that
                // stays GAL is not.
                if ((!found && ( kvp.Value.IsGal || (kvp.Value.DefaultFolderType == DefaultFolderType.Contact && kvp.Value.ShareType == ShareType.Shared))) || 
                                        (found && (lastFolder.IsGal || (lastFolder.DefaultFolderType == DefaultFolderType.Contact && lastFolder.ShareType == ShareType.Shared)) !=
                                                            (kvp.Value.IsGal || (kvp.Value.DefaultFolderType == DefaultFolderType.Contact && kvp.Value.ShareType == ShareType.Shared))))
                {
                    m_abFolders.Add(kvp.Value);
                }

                // Without a record, the previous link value is taken as false, so a new link
                // folder is listed and a new plain folder is not.
                if (found && lastFolder.IsLinkFolder)
                {
                    isLinkFolderLast = true;
                }
                else
                {
                    isLinkFolderLast = false;
                }
                if (kvp.Value.IsLinkFolder != isLinkFolderLast)
                {
                    m_linkFolders.Add(kvp.Value);
                }


                if (found && lastFolder.IsGal)
                {
                    isGalFolderLast = true;
                }
                else
                {
                    isGalFolderLast = false;
                }
                if (kvp.Value.IsGal != isGalFolderLast)
                {
                    m_galFolders.Add(kvp.Value);
                }



                if (found && lastFolder.IsNoSelect)
                {
                    isNoSelectFolderLast = true;
                }
                else
                {
                    isNoSelectFolderLast = false;
                }
                if (kvp.Value.IsNoSelect != isNoSelectFolderLast)
                {
                    m_noSelectFolders.Add(kvp.Value);
                }
            }
        }

        /// <summary>
        /// Applies the address-book flag to the Outlook folder paired in the last state; flagged
        /// folders without a record there are skipped, and the extra out value is discarded.
        /// </summary>
        void UpdateAddressBooks()
        {
            Folder oldFolder;
            bool isAB;
            bool dummy = false;
            foreach (Folder folder in m_abFolders)
            {
                if (m_lastStateServerHash.TryGetValue(folder.FolderId, out oldFolder))
                {
                    isAB = folder.IsGal || (folder.DefaultFolderType == DefaultFolderType.Contact && folder.ShareType == ShareType.Shared);
                    m_outlookOOM.SetFolderShowAsAB(oldFolder.OutlookId, isAB, out dummy);
                }
            }
        }

        /// <summary>
        /// Hands the stored record, not the server folder, to the database property change; folders
        /// without a record are skipped.
        /// </summary>
        void UpdateLinkFolders()
        {
            Folder oldFolder;
            foreach (Folder folder in m_linkFolders)
            {
                if (m_lastStateServerHash.TryGetValue(folder.FolderId, out oldFolder))
                {
                    m_database.ChangeLinkFolderProperty(oldFolder); 
                }
            }

        }

        /// <summary>
        /// Same pattern as the link update, for the GAL property.
        /// </summary>
        void UpdateGALFolders()
        {
            Folder oldFolder;
            foreach (Folder folder in m_galFolders)
            {
                if (m_lastStateServerHash.TryGetValue(folder.FolderId, out oldFolder))
                {
                    m_database.ChangeGALFolderProperty(oldFolder);
                }
            }
        }


        /// <summary>
        /// Same pattern again, for the no-select property.
        /// </summary>
        void UpdateNoSelectFolders()
        {
            Folder oldFolder;
            foreach (Folder folder in m_noSelectFolders)
            {
                if (m_lastStateServerHash.TryGetValue(folder.FolderId, out oldFolder))
                {
                    m_database.ChangeNoSelectFolderProperty(oldFolder);
                }
            }
        }

        /// <summary>
        /// Changes the names of the address books within Outlook
        /// </summary>
        private void IterateOutlookFoldersOOM()
        {
            // Renames Outlook address books under the naming mode chosen in settings, using the
            // last-state Outlook map; any error is logged and never fails the sync, and the root
            // COM object is always released.
            Microsoft.Office.Interop.Outlook.Folder root = null;
     
            try
            {
                AddressBooksNamesOOM addressBooksNamesHandling = new AddressBooksNamesOOM(ConnectorSettings.Instance.SelectedAddressBooksNamesHandling);
                root = OutlookConnectorAddIn.FolderManagerOOM.GetRoot();
                addressBooksNamesHandling.SetAddressBooksNames(root, m_lastStateOutlookHash);
            }
            catch (System.Exception e)
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(String.Format("Unable to set address books names, because: {0}", e.Message));
            }
            finally
            {
                if (root != null)
                {
                    if (System.Runtime.InteropServices.Marshal.IsComObject(root)) System.Runtime.InteropServices.Marshal.ReleaseComObject(root);
                }
            }
        }

        /// <summary>
        /// Registers a folder just created on the server during default sync in the server tree and
        /// maps, so later passes of the default loop see it without reloading the server; the id
        /// must be non-empty, and id, path and default type must not be taken yet.
        /// </summary>
        bool UpdateServerVariables(Folder folder, DefaultFolderType folderType)
        {
            if (String.IsNullOrEmpty(folder.FolderId))
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Update server variables: Server created folder '" + folder.DisplayPath + "' with empty id!");
                return false;
            }

            m_serverStateTree.AddSubfolder(folder);

            if (m_serverStateIdHash.ContainsKey(folder.FolderId))
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Update server variables: Server created folder '" + folder.DisplayPath + 
                                                                                "' with already used id: duplicity detected!");
                return false;
            }
            m_serverStateIdHash.Add(folder.FolderId, folder);

            if (m_serverStatePathHash.ContainsKey(folder.DisplayPath.ToLower()))
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Update server variables: Server created folder '" + folder.DisplayPath + 
                                                                                        "' with already used full path: duplicity detected!");
                return false;
            }
            m_serverStatePathHash.Add(folder.DisplayPath.ToLower(), folder);

            // A folder is registered as default under the Outlook type it was created for; archive
            // kinds were set to non-default before creation and skip this.
            if (folder.IsDefault)
            {
                if (m_serverDefaultFolders.ContainsKey(folderType))
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Update server variables: Server created folder '" + folder.DisplayPath +
                                                                                                "' with already used default property: duplicity detected!");
                    return false;
                }
                m_serverDefaultFolders.Add(folderType, folder);
            }
            return true;
        }

        /// <summary>
        /// Pairs each Outlook default folder with its server counterpart until nothing moves. Steps
        /// that only write the database or the server continue with the next folder; steps that
        /// move or rename folders set changeOccurred and break, and the loop then reloads the last
        /// state and Outlook and starts over. The loop ends after a pass with no break.
        /// </summary>
        bool SyncDefaultFolders()
        {
            bool changeOccurred;
            Folder oFolder;
            Folder sFolder;
            Folder sColisionFolder;
            Folder cFolder;
            Folder oColisionFolder;
            bool canDefault;

            do
            {
                changeOccurred = false;
                
                // Both snapshots are reloaded on every pass because the previous pass may have
                // renamed, moved or deleted folders.
                if (!GetLastState() || !GetOutlookState())
                    return false;

                foreach (KeyValuePair<DefaultFolderType, Folder> kvp in m_outlookDefaultFolders)
                {
                    oFolder = kvp.Value;
                    ///default folder in root, must be moved to standard folder
                    if (oFolder.Parent != null)
                    {
                        // Default folders must sit at the top level; a top-level Outlook folder
                        // holding the same name is renamed aside first so the move cannot clash.
                        if (m_outlookStatePathHash.TryGetValue(oFolder.DisplayName.ToLower(), out oColisionFolder))
                        {
                            if (!RenameCollisionFolder(oColisionFolder, Client.Outlook, "", false))
                            {
                                return false;
                            }
                        }
                                               
                        if (!m_outlookOOM.MoveFolderFromId(oFolder.OutlookId, ""))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder Sync: Default folder sync: Unable move default folder '" + oFolder.DisplayPath + "' to root in Outlook!");
                            return false;
                        }
                        changeOccurred = true;
                        break;
                    }
                    ///new default folder
                    if (!m_lastStateOutlookHash.TryGetValue(oFolder.OutlookId, out cFolder))
                    {
                        ///new default folder -> add to db
                        if (!m_database.AddFolder(oFolder))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder Sync: Default folder sync: Unable add default folder '" + oFolder.DisplayPath + "' to DB!");
                            return false;
                        }

                    }

                    ///default folder sync
                    if (!m_serverDefaultFolders.TryGetValue(kvp.Key, out sFolder))
                    {
                        ///there was not similar folder in server tree with the same outlook id
                        if (cFolder == null || !m_serverStateIdHash.TryGetValue(cFolder.FolderId, out sFolder))
                        {
                            bool isArchive = false;
                            DefaultFolderType key = kvp.Key;
                            // Spam, Rss and UserDefined3 are not made server defaults: they skip
                            // SetDefault and are created on the server as plain mail folders.
                            if (key == DefaultFolderType.Spam || key == DefaultFolderType.Rss || key == DefaultFolderType.UserDefined3)
                            {
                                isArchive = true;
                            }
                            ///there is not corresponding server default folder, custom folder can be similar to some server folder, let's try it:
                            if (m_serverStatePathHash.TryGetValue(oFolder.DisplayName.ToLower(), out sFolder))
                            {
                                ///normally wrong place but should not happen for specyfic scenario only
                                bool isSimilarKind = false;
                                if (oFolder.DefaultFolderType == sFolder.DefaultFolderType)
                                {
                                    isSimilarKind = true;
                                }
                                else if (!sFolder.IsDefault)
                                {
                                    switch (oFolder.DefaultFolderType)
                                    {
                                        case DefaultFolderType.Sent:
                                        case DefaultFolderType.Trash:
                                        case DefaultFolderType.Drafts:
                                        case DefaultFolderType.Spam:
                                        case DefaultFolderType.Rss:
                                        case DefaultFolderType.UserDefined3:
                                            if (sFolder.DefaultFolderType == DefaultFolderType.Mail)
                                            {
                                                isSimilarKind = true;
                                            }
                                            break;
                                        default:
                                            break;                                            
                                    }
                                }
                                
                                // Adopting links the Outlook folder to that server folder's id;
                                // except for archive kinds, the server is also told to mark it as
                                // default.
                                if (isSimilarKind)
                                {
                                    if (!isArchive) 
                                    { 
                                        if (m_imap.SetDefault(oFolder) != 0)
                                        {
                                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Default folder sync: Unable set '" +
                                                                            oFolder.DisplayPath + "' as default folder in server!");
                                            return false;
                                        }
                                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Default folder sync: Set '" + oFolder.DisplayPath + "' as default folder in server!");
                                    }
                                    oFolder.FolderId = sFolder.FolderId;
                                    if (!m_database.UpdateDefaultFolder(oFolder))
                                    {
                                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Default folder sync: Unable update default folder '" + oFolder.DisplayPath + "' in DB! (1)");
                                        return false;
                                    }
                                    continue;
                                }
                                else
                                {
                                    // The name is taken by a server folder of another kind, so the
                                    // Outlook folder gets a " (n)" suffix; its DisplayPath and
                                    // DisplayName change in place, so the folder created below
                                    // carries the new name.
                                    if (!RenameCollisionFolder(oFolder, Client.Outlook, "update", true))
                                    {
                                        return false;
                                    }
                                }
                            }
                            // sColisionFolder is the same object as oFolder, so the type changes
                            // below also change the Outlook folder object.
                            sColisionFolder = oFolder;
                            if (isArchive)
                            {
                                sColisionFolder.DefaultFolderType = DefaultFolderType.Mail;
                                sColisionFolder.IsDefault = false;
                            }

                            // A pending type on RootObjectsManagerOOM still overrides the Mail
                            // type set just above for archive kinds.
                            sColisionFolder.DefaultFolderType = SetDefaultFolderType(sColisionFolder);

                            if (m_imap.CreateFolder(sColisionFolder) != 0)
                            {
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder Sync: Default folder sync: Unable add default folder '" + sColisionFolder.DisplayPath + "' to server!");
                                return false;
                            }
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder Sync: Default folder sync: Add Outlook default folder '" + sColisionFolder.DisplayPath + "' to server!");

							// Makes the new server folder visible to the rest of this pass without
							// fetching the server tree again.
							if (!UpdateServerVariables(sColisionFolder, kvp.Key))
							{
							    return false;
							}

							oFolder.FolderId = sColisionFolder.FolderId;
                            if (!m_database.UpdateDefaultFolder(oFolder))
                            {
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder Sync: Default folder sync: Unable update default folder '" + oFolder.DisplayPath + "' in DB! (2)");
                                return false;
                            }
                            continue;
                        }
                    }

                    ///server has default folder, remote counterpart of Outlook default folder found 

                    canDefault = false;
                    //initial sync ?
                    if (cFolder == null || sFolder.FolderId == cFolder.FolderId)
                    {
                        canDefault = true;
                        if (oFolder.DisplayPath == sFolder.DisplayPath)
                        {
                            ///Not initial sync, and unchanged outlook default folder
                            if (cFolder != null && cFolder.DisplayName == oFolder.DisplayName)
                            {
                                continue;
                            }
                            /// Initial sync or null default folder
                            oFolder.FolderId = sFolder.FolderId;
                            if (!m_database.UpdateDefaultFolder(oFolder))
                            {
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR:(3) Folder Sync: Default folder sync: Unable update folder '" + oFolder.DisplayPath + "' in DB!");
                                return false;
                            }
                            continue;
                        }
                        else
                        {
                            // First sync with different paths: the record added above for this
                            // folder and its subtree is removed again before the names are
                            // aligned.
                            if (cFolder == null)
                            {
                                DeleteDBFolder(oFolder);
                            }
                        }
                    
                    }
                    //check for different items first (some constant unchangeable ones), then it will fail in other scenarios, such trying to delete existing folder

                    if (sFolder.Parent != null)
                    {
                        if (m_serverStatePathHash.TryGetValue(sFolder.DisplayName.ToLower(), out oColisionFolder))
                        {
                            // The action text is followed by "ed" in the log message, so "updat"
                            // reads as "updated".
                            if (!RenameCollisionFolder(oColisionFolder, Client.Zaltavex, "updat", false))
                            {
                                return false;
                            }
                        }

                        ///move sFolder to root, will fail for default folders (Inbox, ...)
                        if ( m_imap.RenameFolder(sFolder, sFolder.Name) != 0)
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Default folder sync: Unable rename folder '" + sFolder.DisplayPath + "' to '" + sFolder.Name + "' in server!");
                            return false;
                        }
                        ///Try to set Default Folder again
                        DeleteDBFolder(oFolder);

                        // The server tree changed, so it is fetched again before the loop
                        // restarts.
                        if (!GetServerState("*"))
                            return false;
                        changeOccurred = true;
                        break;
                    }
                    // The Outlook default takes the server default's path, after any Outlook
                    // folder already holding that path is renamed aside.
                    if (canDefault)
                    {
                        if (m_outlookStatePathHash.TryGetValue(sFolder.DisplayPath.ToLower(), out oColisionFolder))
                        {
                            if (!RenameCollisionFolder(oColisionFolder, Client.Outlook, "", false))
                            {
                                return false;
                            }
                        }

                        if (!m_outlookOOM.RenameFolderFromId(oFolder.OutlookId, sFolder.DisplayPath))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Default folders sync: Rename default folder: '" + oFolder.DisplayPath +
                                                                                    "' to '" + sFolder.DisplayPath + "' in Outlook!");
                            return false;
                        }
                        changeOccurred = true;
                        break;
                    }

                    ///Solving collesion with remote folder -> set oDefaultFolder as empty
                    if (!m_lastStateServerHash.TryGetValue(sFolder.FolderId, out oColisionFolder))
                    {
                        ///check if there is need to rename existing outlook default folder (in case default is not in root!)
                        if (oFolder.DisplayPath != sFolder.DisplayPath)
                        {
                            if (m_outlookStatePathHash.TryGetValue(sFolder.DisplayPath.ToLower(), out oColisionFolder))
                            {
                                if (!RenameCollisionFolder(oColisionFolder, Client.Outlook, "", false))
                                {
                                    return false;
                                }
                            }

                            if (!m_outlookOOM.RenameFolderFromId(oFolder.OutlookId, sFolder.DisplayPath))
                            {
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Default folders sync: Rename default folder: '" + oFolder.DisplayPath +
                            "' to '" + sFolder.DisplayPath + "' in Outlook!");
                                return false;
                            }
                        }

                        if (!m_outlookOOM.EmptyFolderFromId(oFolder.OutlookId))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Default folders sync: Emptying default folder: '" + 
                                                                                            oFolder.DisplayPath + "' in Outlook!");
                            return false;
                        }

                        DeleteDBFolder(oFolder);
                        changeOccurred = true;
                        break;
                    }

                    ///New Outlook default Folder is not similar to new server default folder
                    ///
                    string oDefaultFolderNewPath = "_" + sFolder.DisplayName;
                    while (m_outlookStatePathHash.ContainsKey(oDefaultFolderNewPath.ToLower()))
                    {
                        oDefaultFolderNewPath = "_" + oDefaultFolderNewPath;
                    }
                    // Three renames: the paired folder moves to the temporary name, the default
                    // takes the server name, and the paired folder takes the default's old name.
                    if (!m_outlookOOM.RenameFolderFromId(oColisionFolder.OutlookId, oDefaultFolderNewPath))
                    {
                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Default folders sync: Rename default folder: '" + oColisionFolder.DisplayPath +
                                                                                                "' to '" + oDefaultFolderNewPath + "' in Outlook!");
                        return false;
                    }
                    if (!m_outlookOOM.RenameFolderFromId(oFolder.OutlookId, sFolder.DisplayName))
                    {
                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Default folders sync: Rename default folder: '" + oFolder.DisplayPath + 
                                                                                    "' to '" + sFolder.DisplayPath + "' in Outlook!");
                        return false;
                    }
                    if (!m_outlookOOM.RenameFolderFromId(oColisionFolder.OutlookId, oFolder.DisplayName))
                    {
                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Default folders sync: Rename default folder: '" + oDefaultFolderNewPath +
                                                                                                "' to '" + oFolder.DisplayPath + "' in Outlook!");
                        return false;
                    }

                    // Both folders are emptied and both records removed so the next pass can pair
                    // them from scratch.
                    if (!m_outlookOOM.EmptyFolderFromId(oFolder.OutlookId))
                    {
                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Default folders sync: Emptying default folder: '" +
                                                                                        oFolder.DisplayPath + "' in Outlook!");
                        return false;
                    }
                    if (!m_outlookOOM.EmptyFolderFromId(oColisionFolder.OutlookId))
                    {
                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Default folders sync: Emptying collision folder: '" + sFolder.DisplayPath +  "' in Outlook!");
                        return false;
                    }

                    DeleteDBFolder(oFolder);
                    DeleteDBFolder(oColisionFolder);
                    changeOccurred = true;
                    break;
                }
            }while (changeOccurred);
            return true;
        }
        
        /// <summary>
        /// Runs the non-default phases in a fixed order: deletions first, then additions and
        /// renames for the side that wins, then client additions and renames, then the other side's
        /// additions and renames when the client wins. The side handled earlier claims names first,
        /// and the later side finds those folders already paired. Each phase's change flags decide
        /// which snapshots are reloaded before the next phase.
        /// </summary>
        bool SyncNonDefaultFolders()
        {
            bool serverChange = false;
            bool outlookChange = false;
            bool treeCollision = false;

            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Non default folders sync started: " + (m_serverWins ? "Server" : "Client") + " wins!");

            if (!GetLastState() || !GetServerState("*") || !GetOutlookState())
                return false;

            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Deleted folders sync started!");
            serverChange = false;
            outlookChange = false;
            if (!SyncDeletedFolders(ref serverChange, ref outlookChange))
            {
                return false;
            }

            // Deletions remove records, so the last state is always reloaded after any change, and
            // only the side that changed is fetched again.
            if (serverChange || outlookChange)
            {
                if (!GetLastState())
                    return false;
                if (serverChange)
                {
                    if (!GetServerState("*"))
                        return false;
                }
                if (outlookChange)
                {
                    if (!GetOutlookState())
                        return false;
                }
            }

            if (m_serverWins)
            {

                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Server added folders sync started!");
                
                m_serverStateTree.Log("PAT folder: ");

                // Repeats while a new server folder clashed with a hidden Outlook folder and was
                // renamed on the server, which requires a fresh server tree.
                do
                {
                    serverChange = false;
                    treeCollision = false;
                    // serverChange is passed in the outlookChange position, so here it reports
                    // that Outlook folders were added.
                    if (!SyncServerAddedFolders(m_serverStateTree, false, ref serverChange, ref treeCollision))
                    {
                        return false;
                    }
                    if (serverChange)
                    {
                        if (!GetLastState() || !GetOutlookState())
                            return false;
                    }
                    if (treeCollision)
                    {
                        if (!GetServerState("*"))
                            return false;
                    }
                } while (treeCollision);

                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Server updated folders sync started!");
                serverChange = false;
                // Renames are handled after additions because they expect every server folder to
                // have a stored record.
                if (!SyncServerUpdatedFolders(m_serverStateTree, ref serverChange))
                {
                    return false;
                }
                if (serverChange)
                {
                    if (!GetLastState() || !GetOutlookState())
                        return false;
                }
            }

            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Client added folders sync started!");
            serverChange = false;
            outlookChange = false;
            // Client additions start from the Outlook root with the inherited auto-sync flag
            // false.
            if (!SyncClientAddedFolders(m_outlookStateTree, false, ref serverChange, ref outlookChange))
            {
                return false;
            }
            // New folders were created on the server, so the server tree and the last state are
            // reloaded before renames are checked.
            if (serverChange)
            {
                if (!GetServerState("*"))
                    return false;
                if (!GetLastState())
                    return false;
                serverChange = false;
            }
            if (outlookChange)
            {
                if (!GetOutlookState())
                    return false;
                outlookChange = false;
            }

            // Repeats while the client rename pass reports a tree collision, reloading the server
            // and the last state after any server change.
            do
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Client updated folders sync started!");
                treeCollision = false;
                if (!SyncClientUpdatedFolders(m_outlookStateTree, ref serverChange, ref outlookChange, ref treeCollision))
                {
                    return false;
                }
                if (treeCollision || serverChange)
                {
                    if (!GetServerState("*"))
                        return false;
                    if (!GetLastState())
                        return false;
                    serverChange = false;
                }
                if (outlookChange)
                {
                    if (!GetOutlookState())
                        return false;
                    outlookChange = false;
                }
            } while (treeCollision);



            // With the client winning, server additions and renames run last, so paths the client
            // already claimed make server folders get renamed aside in Outlook.
            if (!m_serverWins)
            {

                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Server added folders sync started!");
                do
                {
                    outlookChange = false;
                    treeCollision = false;
                    if (!SyncServerAddedFolders(m_serverStateTree, false, ref outlookChange, ref treeCollision))
                    {
                        return false;
                    }
                    if (outlookChange)
                    {
                        if (!GetLastState() || !GetOutlookState())
                            return false;
                    }
                    if (treeCollision)
                    {
                        if (!GetServerState("*"))
                            return false;
                    }
                } while (treeCollision);

                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Server updated folders sync started!");
                if (!SyncServerUpdatedFolders(m_serverStateTree, ref outlookChange))
                {
                    return false;
                }
            }
            // Folder groups left without folders after this sync are removed.
            ServiceProvider.Instance.GuiProvider.DeleteEmptyFolderGroups();
            return true;
        }


        /// <summary>
        /// Only folders with an owner are placed in a folder group.
        /// </summary>
        void AddFolderToGroup(Folder folder)
        {
            if (!String.IsNullOrEmpty(folder.Owner))
            {
                ServiceProvider.Instance.GuiProvider.AddFolderGroup(folder);
            }
        }

        /// <summary>
        /// Walks the server tree; folders with no stored record are new and are paired with or
        /// created in Outlook, and known folders only copy their Outlook id for use by their
        /// children. A clash with a hidden Outlook path renames the server folder, sets
        /// hiddenFolderCollision and returns at once, so the caller fetches the server tree again
        /// and restarts the walk.
        /// </summary>
        bool SyncServerAddedFolders(Folder folder, bool syncAllSubFolders, ref bool outlookChange, ref bool hiddenFolderCollision)
        {
            Folder oldFolder;
            Folder newFolder;
            string outlookDisplayPath;
            bool idMatch;
            bool subFolderSync;
            
            foreach (Folder sFolder in folder.Subfolders())
            {
                if (this.IsAborting)
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ABORT: Folder sync: Server added folders sync!");
                    return false;
                }
                if (!m_lastStateServerHash.TryGetValue(sFolder.FolderId, out oldFolder))
                {
                    if (m_hiddenFoldersPathHash.ContainsKey(sFolder.OutlookDisplayPath.ToLower()))
                    {
                        if (!RenameCollisionFolder(sFolder, Client.Zaltavex, "add", false))
                        {
                            return false;
                        }
                        hiddenFolderCollision = true;
                        return true;
                    }

                    // A new default folder can only appear through default-folder sync, except for
                    // Archive; meeting one here fails the phase.
                    if (sFolder.IsDefault && sFolder.DefaultFolderType != DefaultFolderType.Archive)
                    {
                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Server added folders sync: Collision detected: New default folder '" + sFolder.DisplayPath + "' detected in server!");
                        return false;
                    }
                    if (sFolder.Parent != null)
                    {
                        // The parent already has its Outlook id, either copied from its record or
                        // set when it was added earlier in this walk, because parents are handled
                        // before their children.
                        if (!m_outlookStateIdHash.TryGetValue(sFolder.Parent.OutlookId, out newFolder))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Server added folders sync: Collision detected: Can not find folder with id = " + sFolder.Parent.OutlookId + " in Outlook!");
                            return false;
                        }
                        outlookDisplayPath = newFolder.DisplayPath + "/" + sFolder.OutlookDisplayName;
                    }
                    else
                    {
                        outlookDisplayPath = sFolder.OutlookDisplayName;
                    }
                    idMatch = false;
                    if (m_outlookStatePathHash.TryGetValue(outlookDisplayPath.ToLower(), out newFolder))
                    {
                        // An Outlook folder already holding the target path that is paired with
                        // another folder, or is of another kind, is renamed aside with a " (n)"
                        // suffix and a new Outlook folder is created.
                        if (m_lastStateOutlookHash.ContainsKey(newFolder.OutlookId))
                        {
                            if (!RenameCollisionFolder(newFolder, Client.Outlook, "add", true))
                            {
                                return false;
                            }
                        }
                        else if ((newFolder.DefaultFolderType != sFolder.DefaultFolderType) && 
                                    !(newFolder.DefaultFolderType == DefaultFolderType.Mail && 
                                        (sFolder.DefaultFolderType == DefaultFolderType.Archive || sFolder.DefaultFolderType == DefaultFolderType.Rss)))
                        {
                            if (!RenameCollisionFolder(newFolder, Client.Outlook, "add", true))
                            {
                                return false;
                            }
                        }
                        else
                        {
                            // Matching kind: the unpaired Outlook folder is adopted, and renamed
                            // only when its name differs, such as a shared inbox that must show
                            // its owner.
                            if (sFolder.OutlookDisplayName != newFolder.DisplayName)
                            {
                                if (!m_outlookOOM.RenameFolderFromId(newFolder.OutlookId, sFolder.OutlookDisplayName))
                                {
                                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Server added folders sync: Unable rename folder '" + 
                                                                                            newFolder.DisplayPath + "' to '" + outlookDisplayPath + "' in Outlook!");
                                    return false;
                                }
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Server added folders sync: Rename folder '" + newFolder.DisplayPath + "' to '" + 
                                                                                            outlookDisplayPath + "' in Outlook.");
                            }
                            sFolder.OutlookId = newFolder.OutlookId;
                            idMatch = true;
                        }
                    }
                    if (!idMatch)
                    {
                        string outlookFolderId = String.Empty;
                        // A top-level server folder passes a null parent id; an empty returned id
                        // means Outlook refused the folder, which is reported and fails the phase.
                        outlookFolderId = m_outlookOOM.AddFolderFromId(sFolder.Parent?.OutlookId, sFolder.OutlookDisplayName, sFolder.DefaultFolderType);
                        if (String.IsNullOrEmpty(outlookFolderId))
                        {
                            m_loader.ShowMessageBox(Setup.Core.Localizer.Instance.GetText("READONLY_REVERT_WARNING_CAPTION"),
                                                    string.Format(Setup.Core.Localizer.Instance.GetText("SERVER_ADD_FOLDER_WARNING_EXTEND"), sFolder.OutlookDisplayPath, System.Environment.NewLine));
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Server added folders sync: Unable add folder '" + outlookDisplayPath + "' to Outlook!");
                            return false;
                        }
                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Server added folders sync: Add folder '" + outlookDisplayPath + "' to Outlook.");
                        sFolder.OutlookId = outlookFolderId;
                        // Only the id map learns the new Outlook folder; the Outlook snapshot is
                        // reloaded by the caller after this phase.
                        m_outlookStateIdHash.Add(outlookFolderId, sFolder);
                        AddFolderToGroup(sFolder);
                    }

                    // A new folder inherits auto-sync from an ancestor that synchronizes all
                    // subfolders.
                    subFolderSync = syncAllSubFolders;
                    if (subFolderSync)
                    {
                        sFolder.IsAutomaticallySynchronized = true;
                    }
                    if (!m_database.AddFolder(sFolder))
                    {
                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Server added folders sync: Unable add folder '" + sFolder.DisplayPath + "' to DB!");
                        return false;
                    }
                    outlookChange = true;
                }
                else
                {
                    sFolder.OutlookId = oldFolder.OutlookId;
                    // A known folder passes auto-sync down only when it is itself auto-synced and
                    // either syncs all subfolders or inherited that flag; example: an auto-synced
                    // folder without SyncAllSubFolders under a non-inheriting parent passes false.
                    subFolderSync = oldFolder.IsAutomaticallySynchronized && (oldFolder.SyncAllSubFolders || syncAllSubFolders);
                }
                if (!SyncServerAddedFolders(sFolder, subFolderSync, ref outlookChange, ref hiddenFolderCollision))
                {
                    return false;
                }
                // A hidden-path clash in a subtree ends this level too, so the restart happens at
                // the top.
                if (hiddenFolderCollision) {
                    return true;
                }
            }
            return true;
        }

        /// <summary>
        /// Walks the server tree and moves or renames the paired Outlook folder when a server
        /// folder's Outlook path differs from its stored one; each server folder must already have
        /// a stored record. Example: "Projects/Old" renamed to "Projects/New" on the server renames
        /// the Outlook folder "Old" to "New" under the Outlook "Projects" and updates stored paths.
        /// </summary>
        bool SyncServerUpdatedFolders(Folder folder, ref bool outlookChange)
        {
            Folder oldFolder;
            Folder newFolder;
            string outlookDisplayPath;
            string parentId;

            foreach (Folder sFolder in folder.Subfolders())
            {
                if (this.IsAborting)
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ABORT: Folder sync: Server updated folders sync!");
                    return false;
                }
                if (!m_lastStateServerHash.TryGetValue(sFolder.FolderId, out oldFolder))
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Server updated folders sync: Collision detected: New folder '" + sFolder.DisplayPath + "' detected in server!");
                    return false;
                }
                sFolder.OutlookId = oldFolder.OutlookId;
                // Default folders other than Archive are handled by default-folder sync and are
                // only recursed into here.
                if (!sFolder.IsDefault || sFolder.DefaultFolderType == DefaultFolderType.Archive)
                {
                    if (sFolder.OutlookDisplayPath != oldFolder.OutlookDisplayPath)
                    {
                        if (sFolder.Parent != null)
                        {
                            parentId = sFolder.Parent.OutlookId;
                            if (!m_outlookStateIdHash.TryGetValue(sFolder.Parent.OutlookId, out newFolder))
                            {

                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Server updated folders sync: Collision detected: Can not find Outlook parent folder with id = " + sFolder.Parent.OutlookId + " for folder '" + sFolder.DisplayPath + "' in server!");
                                return false;
                            }
                            outlookDisplayPath = newFolder.DisplayPath + "/" + sFolder.OutlookDisplayName;
                        }
                        else
                        {
                            parentId = null;
                            outlookDisplayPath = sFolder.OutlookDisplayName;
                        }
                        // Another Outlook folder already on the target path is renamed aside first
                        // so the move does not clash.
                        if (m_outlookStatePathHash.TryGetValue(outlookDisplayPath.ToLower(), out newFolder))
                        {
                            if (newFolder.OutlookId != oldFolder.OutlookId)
                            {
                                if (!RenameCollisionFolder(newFolder, Client.Outlook, "update", true))
                                {
                                    return false;
                                }
                            }
                        }
                        if (!m_outlookStateIdHash.TryGetValue(oldFolder.OutlookId, out newFolder))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Server updated folders sync: Collision detected: Unable rename folder !");
                            return false;
                        }
                        // The name is changed first and the folder then moved under the target
                        // parent, a null parent id meaning the top level.
                        if (sFolder.OutlookDisplayPath != newFolder.DisplayPath)
                        {
                            if (sFolder.OutlookDisplayName != newFolder.DisplayName)
                            {
                                if (!m_outlookOOM.RenameFolderFromId(newFolder.OutlookId, sFolder.OutlookDisplayName))
                                {
                                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Server updated folders sync: Unable rename folder '" + 
                                                newFolder.DisplayPath + "' to '.../" + sFolder.OutlookDisplayName + "' in Outlook!");
                                    return false;
                                }
                            }
                            if (!m_outlookOOM.MoveFolderFromId(newFolder.OutlookId, parentId))
                            {
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Server updated folders sync: Unable rename folder '" + newFolder.DisplayPath + "' to '" + outlookDisplayPath + "' in Outlook!");
                                return false;
                            }
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Server updated folders sync: Rename folder '" + newFolder.DisplayPath + "' to '" + 
                                                                                                        outlookDisplayPath + "' in Outlook.");
                            // Re-keys the moved folder and every descendant in the Outlook path
                            // map, so later folders in this walk see current paths.
                            UpdateFolders(newFolder.DisplayPath, outlookDisplayPath, Client.Outlook);
                        }
                        // The database record is updated even when Outlook already showed the
                        // target path.
                        if (!m_database.RenameFolder(sFolder, true))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Server updated folders sync: Unable rename folder '" + sFolder.DisplayPath + "' in DB!");
                            return false;
                        }
                        outlookChange = true;
                    }
                }
                if (!SyncServerUpdatedFolders(sFolder, ref outlookChange))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Handles one server folder the way one step of SyncServerUpdatedFolders does, without
        /// recursing; a failed last-state lookup is logged and returns false.
        /// </summary>
        bool SyncServerUpdatedFolder(Folder serverFolder, ref bool outlookChange)
        {
            if (this.IsAborting)
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ABORT: Folder sync: Server updated folders sync!");
                return false;
            }
            Folder oldFolder;
            
            if (!m_lastStateServerHash.TryGetValue(serverFolder.OutlookId, out oldFolder))
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Server updated folders sync: Collision detected: New folder '" +
                                                                                serverFolder.DisplayPath + "' detected in server!");
                return false;
            }
            if (!serverFolder.IsDefault || serverFolder.DefaultFolderType == DefaultFolderType.Archive)
            {
                if (serverFolder.OutlookDisplayPath != oldFolder.OutlookDisplayPath)
                {
                    string outlookDisplayPath;
					string parentId;
                    
                    Folder newFolder;
                    if (serverFolder.Parent != null)
                    {
                        parentId = serverFolder.Parent.OutlookId;
                        if (!m_outlookStateIdHash.TryGetValue(serverFolder.Parent.OutlookId, out newFolder))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Server updated folders sync: Collision detected: Can not find Outlook parent folder with id = " +
                                                                                                    serverFolder.Parent.OutlookId + " for folder '" + serverFolder.DisplayPath + "' in server!");
                            return false;
                        }
                        outlookDisplayPath = newFolder.DisplayPath + "/" + serverFolder.OutlookDisplayName;
                    }
                    else
                    {
                        parentId = null;
                        outlookDisplayPath = serverFolder.OutlookDisplayName;
                    }
                    if (m_outlookStatePathHash.TryGetValue(outlookDisplayPath.ToLower(), out newFolder))
                    {
                        if (newFolder.OutlookId != oldFolder.OutlookId)
                        {
                            if (!RenameCollisionFolder(newFolder, Client.Outlook, "update", true))
                            {
                                return false;
                            }
                        }
                    }
                    if (!m_outlookStateIdHash.TryGetValue(oldFolder.OutlookId, out newFolder))
                    {
                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Server updated folders sync: Collision detected: Unable rename folder !");
                        return false;
                    }
                    if (serverFolder.OutlookDisplayPath != newFolder.DisplayPath)
                    {
                        if (serverFolder.OutlookDisplayName != newFolder.DisplayName)
                        {
                            if (!m_outlookOOM.RenameFolderFromId(newFolder.OutlookId, serverFolder.OutlookDisplayName))
                            {
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Server updated folders sync: Unable rename folder '" +
                                        newFolder.DisplayPath + "' to '.../" + serverFolder.OutlookDisplayName + "' in Outlook!");
                                return false;
                            }
                        }
                        if (!m_outlookOOM.MoveFolderFromId(newFolder.OutlookId, parentId))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Server updated folders sync: Unable rename folder '" +
                                                                                            newFolder.DisplayPath + "' to '" + outlookDisplayPath + "' in Outlook!");
                            return false;
                        }

                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Server updated folders sync: Rename folder '" + newFolder.DisplayPath + "' to '" +
                                                                                                        outlookDisplayPath + "' in Outlook.");
                        
                        UpdateFolders(newFolder.DisplayPath, outlookDisplayPath, Client.Outlook);
                    }
                    if (!m_database.RenameFolder(serverFolder, true))
                    {
                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Server updated folders sync: Unable rename folder '" + serverFolder.DisplayPath + "' in DB!");
                        return false;
                    }
                    outlookChange = true;
                }
            }
            return true;
        }
 
        /// <summary>
        /// Renames a folder to the first free " (n)" variant of its name on the chosen side,
        /// stripping an existing suffix first. Example: "Work/Reports (2)" starts from
        /// "Work/Reports", tries "Work/Reports (1)", and if that is taken moves on to (2), (3) and
        /// so on. With hashUpdate true the path map and the folder's own path and name follow the
        /// rename; descendant keys are not re-keyed here.
        /// </summary>
        bool RenameCollisionFolder(Folder folder, Client clientType, string action, bool hashUpdate)
        {
            Dictionary<string, Folder> folderPathHash;
            string collisionPath;
            string collisionName;
            int index = 0;
            if (clientType == Client.Zaltavex)
            {
                folderPathHash = m_serverStatePathHash;
            }
            else
            {
                folderPathHash = m_outlookStatePathHash;
            }

            // Matches a space and a bracketed number without a leading zero at the end, so "A
            // (10)" is stripped and "A (0)" or "A(1)" are not; the minus one also drops the space
            // before the bracket.
            if (System.Text.RegularExpressions.Regex.IsMatch(folder.DisplayName, "^.* \\([1-9][0-9]*\\)$"))
            {
                collisionPath = folder.DisplayPath.Substring(0, folder.DisplayPath.LastIndexOf('(') - 1);
                collisionName = folder.DisplayName.Substring(0, folder.DisplayName.LastIndexOf('(') - 1);
            }
            else
            {
                collisionPath = folder.DisplayPath;
                collisionName = folder.DisplayName;
                
            }


            string newFolderPath;
            do
            {
                index++;
                // Candidates are checked in lowercase against the same side's path map, the way
                // the map is keyed.
                newFolderPath = collisionPath + " (" + index.ToString() + ")";
            }while (folderPathHash.ContainsKey(newFolderPath.ToLower()));
            
            collisionName = collisionName + " (" + index.ToString() + ")";

            if (clientType == Client.Zaltavex)
            {
                // The server gets the full new path in encoded form; Outlook gets only the new
                // name, which keeps the folder under its current parent.
                if (m_imap.RenameFolder(folder, Conversions.EncodeModifiedBase64(newFolderPath)) != 0)
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Client " + action + "ed folders sync: Unable rename folder '" +
                                                                                folder.DisplayPath + "' to '" + newFolderPath + "' in server!");
                    return false;
                }
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Client " + action + "ed folders sync: Rename folder '" +
                                                                folder.DisplayPath + "' to '" + newFolderPath + "' in server.");
                
            }
            else
            {
                if (!m_outlookOOM.RenameFolderFromId(folder.OutlookId, collisionName))
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Server " + action + "ed folders sync: Unable rename folder '" +
                                                                                        folder.DisplayPath + "' to '" + newFolderPath + "' in Outlook!");
                    return false;
                }
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Server " + action + "ed folders sync: Rename folder '" +
                                                                                folder.DisplayPath + "' to '" + newFolderPath + "' in Outlook.");
            }

            if (hashUpdate)
            {
                folderPathHash.Remove(folder.DisplayPath.ToLower());
                folderPathHash.Add(newFolderPath.ToLower(), folder);
                folder.DisplayPath = newFolderPath;
                folder.DisplayName = collisionName;
            }
            return true;
        }


        /// <summary>
        /// Processes all the added folders on the client.
        /// Parses the tree recursively.
        /// </summary>
        /// <param name="folder">Node of the tree. Includes all children nodes.</param>
        /// <param name="serverChange">Modified flag for folder change on the server</param>
        /// <param name="outlookChange">Modified flag for folder change on the client</param>
        /// <returns></returns>
        bool SyncClientAddedFolders(Folder folder, bool syncAllSubFolders, ref bool serverChange, ref bool outlookChange)
        {
            // Walks the Outlook tree; folders with no stored record by Outlook id are new and are
            // created on, or paired with, the server, while known folders copy their server id,
            // rights and share type for use by their children. Each new folder is stored with its
            // parent's rights and share type.
            Folder oldFolder;
            Folder newFolder;
            bool subFolderSync;
            foreach (Folder cFolder in folder.Subfolders())
            {
                if (this.IsAborting)
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ABORT: Folder sync: Client added folders sync!");
                    return false;
                }
                if (!m_lastStateOutlookHash.TryGetValue(cFolder.OutlookId, out oldFolder))
                {
                    // The parent forbids adding folders, so the new Outlook folder is deleted
                    // instead of pushed; its children go with it and are not visited.
                    if (!folder.CanAddFolder)
                    {
                        if (!m_outlookOOM.DeleteFolder(cFolder.DisplayPath))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Unable delete folder '" + cFolder.DisplayPath + "' from Outlook!");
                            return false;
                        }
                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Insufficient access rights: Delete folder '" + cFolder.DisplayPath + "' from Outlook!");
                        outlookChange = true;
                        continue;
                    }

                    ///problem with Inbox folders renaming, does not sandle automatically 
                    ///- let's check if there was folder with same path previously
                    if (m_serverStatePathHash.TryGetValue(cFolder.DisplayPath.ToLower(), out newFolder))
                    {
                        // A server folder on the same path but of another kind (apart from an
                        // Outlook mail folder against a server Archive or Rss folder) is deleted
                        // on the server and replaced by the Outlook folder.
                        if (newFolder.DefaultFolderType != cFolder.DefaultFolderType &&
                            !(cFolder.DefaultFolderType == DefaultFolderType.Mail && (newFolder.DefaultFolderType == DefaultFolderType.Archive || newFolder.DefaultFolderType == DefaultFolderType.Rss)))
                        {

                                if (m_imap.DeleteFolder(newFolder) != 0)
                                {
                                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Unable delete folder '" + newFolder.DisplayPath + "' from server!");
                                    return false;
                                }
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Collision detected: Delete folder '" + newFolder.DisplayPath + "' from server!");
                                cFolder.DefaultFolderType = SetDefaultFolderType(cFolder);
                                if (m_imap.CreateFolder(cFolder) != 0)
                                {
                                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Unable add folder '" + cFolder.DisplayPath + "' to server!");
                                    return false;
                                }
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Add folder '" + cFolder.DisplayPath + "' to server.");                               
                        }
                        else
                        {
                            // Same kind but a different Outlook display path: the server folder is
                            // first renamed to a free underscore-prefixed path and then to the
                            // Outlook folder's full path.
                            if (cFolder.DisplayPath != newFolder.OutlookDisplayPath)
                            {
                                string newFolderPath = "_" + newFolder.DisplayPath;
                                while (m_serverStatePathHash.ContainsKey(newFolderPath.ToLower()))
                                {
                                    newFolderPath = "_" + newFolderPath;
                                }

                                if (m_imap.RenameFolder(newFolder, Conversions.EncodeModifiedBase64(newFolderPath)) != 0)
                                {
                                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Unable rename folder '" + newFolder.DisplayPath + "' to '" + newFolderPath + "' in server!");
                                    return false;
                                }

                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Rename folder '" + newFolder.DisplayPath + "' to '" + newFolderPath + "' in server.");

                                if (m_imap.RenameFolder(newFolder, cFolder.FullPath) != 0)
                                {
                                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Unable rename folder '" + newFolder.DisplayPath + "' to '" + cFolder.DisplayPath + "' in server!");
                                    return false;
                                }

                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Rename folder '" + newFolder.DisplayPath + "' to '" + cFolder.DisplayPath + "' in server.");

						    }
						    // The new Outlook folder takes over the server folder's id, and its
						    // parent gets the server folder's parent id.
						    cFolder.FolderId = newFolder.FolderId;
                            if (cFolder.Parent != null)
                            {
                                cFolder.Parent.FolderId = newFolder.ParentFolderId;
                            }
                        }
                    }
                    else
                    {
                        cFolder.DefaultFolderType = SetDefaultFolderType(cFolder);
                        
                        // A refused creation is shown to the user and fails the whole phase.
                        if (m_imap.CreateFolder(cFolder) != 0)
                        {
                            m_loader.ShowMessageBox(Setup.Core.Localizer.Instance.GetText("READONLY_REVERT_WARNING_CAPTION"),
                                               string.Format(Setup.Core.Localizer.Instance.GetText("CLIENT_ADD_FOLDER_WARNING"), cFolder.DisplayPath));
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Unable add folder '" +
                                                                                                    cFolder.DisplayPath + "' to server!");
                            return false;
                        }
                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Add folder '" + cFolder.DisplayPath + "' to server.");
                    }
                    cFolder.FolderSessionRights = folder.FolderSessionRights;
                    cFolder.ShareType = folder.ShareType;
                    subFolderSync = syncAllSubFolders;
                    if (subFolderSync)
                    {
                        cFolder.IsAutomaticallySynchronized = true;
                    }
                    if (!m_database.AddFolder(cFolder))
                    {
                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Unable add folder '" + cFolder.DisplayPath + "' to DB!");
                        return false;
                    }
                    serverChange = true;
                }
                else
                {
                    // Known folders copy id, rights and share type from the stored record so their
                    // new children can inherit them.
                    cFolder.FolderId = oldFolder.FolderId;
                    cFolder.FolderSessionRights = oldFolder.FolderSessionRights;
                    cFolder.ShareType = oldFolder.ShareType;
                    subFolderSync = oldFolder.IsAutomaticallySynchronized && (oldFolder.SyncAllSubFolders || syncAllSubFolders);
                }
                if (!SyncClientAddedFolders(cFolder, subFolderSync, ref serverChange, ref outlookChange))
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Walks the Outlook tree and pushes renames and moves of known non-default folders to the
        /// server; folders with no stored record are not visited, and nor are their children.
        /// Folders the user may not rename, move or leave under a parent that refuses new folders
        /// are deleted from Outlook and the database instead.
        /// </summary>
        bool SyncClientUpdatedFolders(Folder folder, ref bool serverChange, ref bool outlookChange, ref bool treeCollision)
        {
            Folder oldFolder;
            Folder newFolder;
            string oldParentPath = null;
            string oldName = null;
            foreach (Folder cFolder in folder.Subfolders())
            {
                if (this.IsAborting)
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ABORT: Folder sync: Client updated folders sync!");
                    return false;
                }
                if (m_lastStateOutlookHash.TryGetValue(cFolder.OutlookId, out oldFolder))
                {
                    if (!cFolder.IsDefault && cFolder.DisplayPath != oldFolder.OutlookDisplayPath)
                    {
                        // A shared or mailbox-shared inbox and the background folder cannot follow
                        // an Outlook rename, so they are deleted and left to be added again from
                        // the server.
                        if (((oldFolder.ShareType == ShareType.MailboxShare || oldFolder.ShareType == ShareType.Shared) && oldFolder.DefaultFolderType == DefaultFolderType.Inbox) || cFolder.DisplayName == "__@@BACKGROUNDS@@__")
                        {
                            if (!m_outlookOOM.DeleteFolder(cFolder.DisplayPath))
                            {
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Client updated folders sync: Unable delete folder '" + cFolder.DisplayPath + "' from Outlook!");
                                return false;
                            }

                            if (!DeleteDBFolder(cFolder))
                            {
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Client updated folders sync: Unable delete folder '" + cFolder.DisplayPath + "' from DB!");
                                return false;
                            }

                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Client updated folders sync: Insufficient access rights: Delete folder '" + cFolder.DisplayPath + "' from Outlook!");
                            outlookChange = true;
                            continue;
                        }
                        
                        cFolder.FolderId = oldFolder.FolderId;
                        if (cFolder.Parent != null)
                        {
                            // Splits the new Outlook path into parent path and name; the server
                            // parent is found by that path, and when it is missing the folder is
                            // skipped without recursing into it.
                            m_outlookOOM.GetParentChildFolderName(cFolder.DisplayPath, out oldParentPath, out oldName);
                            if (!m_serverStatePathHash.TryGetValue(oldParentPath.ToLower(), out newFolder))
                            {
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Client updated folders sync: Cannot find parent folder '" + oldParentPath +
                                                        "' in server for folder '" + cFolder.DisplayPath + "' in Outlook!");
                                continue;
                            }
                            // The Outlook parent takes the server parent's id, share type and
                            // rights so the rights check below reads server values.
                            cFolder.Parent.FolderId = newFolder.FolderId;
                            cFolder.Parent.ShareType = newFolder.ShareType;
                            cFolder.Parent.FolderSessionRights = newFolder.FolderSessionRights;
                        }
                        // Moving needs add rights on the new parent and delete rights on the
                        // folder; without them the Outlook folder is deleted along with its
                        // records.
                        if ((cFolder.Parent != null && !cFolder.Parent.CanAddFolder) || !oldFolder.CanDeleteFolder)
                        {
                            if (!m_outlookOOM.DeleteFolder(cFolder.DisplayPath))
                            {
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Client updated folders sync: Unable delete folder '" + cFolder.DisplayPath + "' from Outlook!");
                                return false;
                            }
                            if (!DeleteDBFolder(cFolder))
                            {
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Client updated folders sync: Unable delete folder '" + cFolder.DisplayPath + "' from DB!");
                                return false;
                            }
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Client updated folders sync: Insufficient access rights: Delete folder '" + cFolder.DisplayPath + "' from Outlook!");
                            outlookChange = true;
                            continue;
                        }
                        // A different server folder already on the new path is deleted on the
                        // server before the rename.
                        if (m_serverStatePathHash.TryGetValue(cFolder.DisplayPath.ToLower(), out newFolder))
                        {
                            if (newFolder.FolderId != oldFolder.FolderId)
                            {
                                if (m_imap.DeleteFolder(newFolder) != 0)
                                {
                                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Unable delete folder '" + newFolder.DisplayPath + "' from server!");
                                    return false;
                                }
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Collision detected: Delete folder '" + newFolder.DisplayPath + "' from server!");
                            }
                        }
                        if (!m_serverStateIdHash.TryGetValue(oldFolder.FolderId, out newFolder))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Unable rename folder !");
                            return false;
                        }
                        // The path comparison ignores case; a change only in case of the display
                        // path alone triggers no server rename.
                        if ((newFolder.OutlookDisplayPath.ToLower() != cFolder.DisplayPath.ToLower()) || (newFolder.OutlookDisplayName != cFolder.OutlookDisplayName) )
                        {
                            string oldFolderDisplayPath = newFolder.DisplayPath;

                            if (m_imap.RenameFolder(newFolder, cFolder.FullPath) != 0)
                            {
                                m_loader.ShowMessageBox(Setup.Core.Localizer.Instance.GetText("READONLY_REVERT_WARNING_CAPTION"), string.Format(Setup.Core.Localizer.Instance.GetText("CLIENT_RENAME_FOLDER_WARNING"), newFolder.DisplayPath, cFolder.DisplayPath));
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Unable rename folder '" + newFolder.DisplayPath + "' to '" + cFolder.DisplayPath + "' in server!");
                                return false;
                            }
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Rename folder '" + oldFolderDisplayPath + "' to '" + cFolder.DisplayPath + "' in server.");
                            // Re-keys the renamed server folder and its descendants in the server
                            // path map for the rest of this walk.
                            UpdateFolders(oldFolderDisplayPath, cFolder.DisplayPath, Client.Zaltavex);
                        }
                        if (!m_database.RenameFolder(cFolder, false))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Unable update folder '" + cFolder.DisplayPath + "' in DB!");
                            return false;
                        }
                        serverChange = true;
                    }
                    // Recursion continues through every known folder, including ones just renamed.
                    if (!SyncClientUpdatedFolders(cFolder, ref serverChange, ref outlookChange, ref treeCollision))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Rewrites DisplayPath for the folder at oldPath and everything below it, and re-keys them
        /// in the chosen side's path map. Matches are collected first because a Dictionary may not
        /// be changed while it is enumerated. Example: "A/B" to "C/D" turns "A/B/x" into "C/D/x".
        /// </summary>
        void UpdateFolders(string oldPath, string newPath, Client clientType)
        {
            Dictionary<string, Folder> folderPathHash = new Dictionary<string, Folder>();
            Dictionary<string, Folder> tmpFolders = new Dictionary<string, Folder>();
            string lowerOldDisplayPath = oldPath.ToLower();
            if (clientType == Client.Zaltavex)
            {
                folderPathHash = m_serverStatePathHash;
            }
            else
            {
                folderPathHash = m_outlookStatePathHash;
            }
            foreach (KeyValuePair<string, Folder> kvp in folderPathHash)
            {
                // The "/" after the prefix keeps a sibling such as "a/bc" from matching "a/b".
                if (kvp.Key == lowerOldDisplayPath || kvp.Key.StartsWith(lowerOldDisplayPath + "/"))
                {
                    tmpFolders.Add(kvp.Key, kvp.Value);
                }
            }
            string newLowerPath;
            foreach (KeyValuePair<string, Folder> kvp in tmpFolders)
            {
                if (kvp.Key == lowerOldDisplayPath)
                {
                    kvp.Value.DisplayPath = newPath;
                }
                else
                {
                    // The suffix is cut at oldPath's length from the folder's own DisplayPath,
                    // which keeps the folder's original case in the rest of the path.
                    kvp.Value.DisplayPath = newPath + kvp.Value.DisplayPath.Substring(oldPath.Length);
                }
                folderPathHash.Remove(kvp.Key);
                newLowerPath = kvp.Value.DisplayPath.ToLower();
                // An entry already on the new key is replaced by the moved folder.
                if (folderPathHash.ContainsKey(newLowerPath))
                {
                    folderPathHash.Remove(newLowerPath);
                }
                folderPathHash.Add(newLowerPath, kvp.Value);
            }
        }

        /// <summary>
        /// Checks one stored folder against both current snapshots; when Outlook still reports a
        /// folder for that id through CheckFolderFromId, the mismatch is logged and false returned.
        /// </summary>
        bool SyncDeletedFolder(Folder folder)
        {
            Folder sFolder;
            if (!m_serverStateIdHash.TryGetValue(folder.FolderId, out sFolder) && !m_outlookStateIdHash.ContainsKey(folder.OutlookId))
            {
                if (m_outlookOOM.CheckFolderFromId(folder.OutlookId))
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder Sync/Deleted Folders Sync: Problem with folder '" + folder.DisplayPath + "' detection in Outlook!");
                    return false;
                }
                if (sFolder.CanDeleteFolder)
                {
                    DialogResult confirmDeletion = DialogResult.OK;
                    if (confirmDeletion == DialogResult.OK)
                    {
                        if (m_imap.DeleteFolder(sFolder) != 0)
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Deleted folders sync: Unable delete folder '" + sFolder.DisplayPath + "' from server!");
                            return false;
                        }
                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Deleted folders sync: Delete folder '" + sFolder.DisplayPath + "' from server!");
                    }
                }
                if (!DeleteDBFolder(sFolder.DisplayPath, Client.Zaltavex))
                {
                    return false;
                }
                
            }
            if (!DeleteDBFolder(sFolder.DisplayPath, Client.Zaltavex))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies deletions by walking every stored pair: a folder gone from the server is deleted
        /// in Outlook, and a folder gone from Outlook is deleted on the server after confirmation.
        /// The matching records are removed either way. Records for descendants vanish from the
        /// Outlook last-state map as their parent is handled, so they are skipped when reached.
        /// </summary>
        bool SyncDeletedFolders(ref bool serverChange, ref bool outlookChange)
        {
            Folder sFolder;
            Folder oFolder;
            foreach (KeyValuePair<string, Folder> kvp in m_lastStateServerHash)
            {
                if (this.IsAborting)
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ABORT: Folder sync: Deleted folders sync!");
                    return false;
                }
                sFolder = kvp.Value;
                if (sFolder == null) {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(String.Format("ERROR: Folder sync: Folder is undefined."));
                    continue;
                }
                if (String.IsNullOrEmpty(sFolder.OutlookId)) {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(String.Format("ERROR: Folder sync: Folder ID is undefined."));
                    continue;
                } else {
                    try {
                        // Missing here means an ancestor's deletion earlier in this loop already
                        // removed the record.
                        if (!m_lastStateOutlookHash.ContainsKey(sFolder.OutlookId)) {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(String.Format("ERROR: Folder sync: Folder is deleted by deleted folders sync."));
                            continue;
                        }
                    } catch (System.Collections.Generic.KeyNotFoundException ex) {
                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(String.Format("ERROR: Folder sync: Folder {0} is deleted by deleted folders sync ({1}).", sFolder.OutlookId, ex.Message));
                        continue;
                    }
                }

                // The out variable named oFolder holds the server folder here.
                if (!m_serverStateIdHash.TryGetValue(sFolder.FolderId, out oFolder))
                {
                    // A vanished server default folder other than Archive ends the whole deletion
                    // pass with success, leaving the remaining records unchecked.
                    if (sFolder.IsDefault && sFolder.DefaultFolderType != DefaultFolderType.Archive)
                    {
                        /// Unsolvable at this state
                        return true;
                    }
                    if (m_outlookStateIdHash.TryGetValue(sFolder.OutlookId, out oFolder))
                    {
                        // The force-delete flag is set on the Outlook folder before it is deleted
                        // by id.
                        RootObjectsManagerOOM.Instance.FolderManagerOOM.SetForceDelete(oFolder, true);
                        if (!m_outlookOOM.DeleteFolderFromId(sFolder.OutlookId))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Deleted folders fync: Unable delete folder '" +
                                                                                                oFolder.DisplayPath + "' from Outlook!");
                            return false;
                        }
                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Deleted folders fync: Delete folder '" +
                                                                                            oFolder.DisplayPath + "' from Outlook!");

                        // Removes the records for the deleted Outlook folder and every folder
                        // below it by Outlook path.
                        if (!DeleteDBFolder(oFolder.DisplayPath, Client.Outlook))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        if (!m_database.DeleteFolder(sFolder))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder Sync/Deleted Folders Sync: Unable delete folder '" + sFolder.DisplayPath +"' from DB!");
                            return false;
                        }
                    }
                    outlookChange = true;
                    continue;
                }
                else
                {
                    if (!m_outlookStateIdHash.ContainsKey(sFolder.OutlookId))
                    {
                        // The folder is missing from the Outlook snapshot; if CheckFolderFromId
                        // still finds it by id, the two views disagree and the phase fails.
                        if (m_outlookOOM.CheckFolderFromId(sFolder.OutlookId))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder Sync/Deleted Folders Sync: Problem with folder '" + sFolder.DisplayPath + "' detection in Outlook!");
                            return false;
                        }
                        if (oFolder.CanDeleteFolder)
                        {
                            Folder baseFolder =  m_database.GetParentBaseFolder(sFolder);
                            DialogResult confirmDeletion = DialogResult.OK;
                            // Deleting from inside Trash needs no confirmation; any other server
                            // deletion asks the user first.
                            if(baseFolder == null || baseFolder.DefaultFolderType != DefaultFolderType.Trash)
                            {
                                confirmDeletion = m_loader.AskQuestion(Setup.Core.Localizer.Instance.GetText("READONLY_REVERT_WARNING_CAPTION"), string.Format(Setup.Core.Localizer.Instance.GetText("SERVER_DELETE_FOLDER_WARNING"), oFolder.DisplayName));
                                if(confirmDeletion != DialogResult.OK)
                                {
                                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("User choosed to not delete folder from server");
                                }else
                                {
                                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("User choosed to delete folder from server");
                                }
                            }
                            else
                            {
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("folder was deleted from trash, user was not asked");
                            }
                            if (confirmDeletion == DialogResult.OK)
                            {
                                if (m_imap.DeleteFolder(oFolder) != 0)
                                {
                                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Deleted folders sync: Unable delete folder '"+ oFolder.DisplayPath + "' from server!");
                                    return false;
                                }
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Folder sync: Deleted folders sync: Delete folder '" + oFolder.DisplayPath + "' from server!");
                            }
                        }
                        // The records are removed even when the user declined, so the remaining
                        // server folder has no record on the next pass and is added back to
                        // Outlook as new.
                        if (!DeleteDBFolder(oFolder.DisplayPath, Client.Zaltavex))
                        {
                            return false;
                        }
                        serverChange = true;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Deletes the stored records for the folder at path and every folder below it on the
        /// chosen side, finding each record through the last-state map of that side; path-map
        /// entries without a record are ignored. Each removed record also leaves the Outlook
        /// last-state map, and the first database failure returns false.
        /// </summary>
        bool DeleteDBFolder(string path, Client clientType)
        {
            Dictionary<string, Folder> folderPathHash;
            Folder sFolder;
            string lowerPath = path.ToLower();
            if (clientType == Client.Zaltavex)
            {
                folderPathHash = m_serverStatePathHash;
            }
            else
            {
                folderPathHash = m_outlookStatePathHash;
            }
            foreach (KeyValuePair<string, Folder> kvp in folderPathHash)
            {
                if (kvp.Key == lowerPath || kvp.Key.StartsWith(lowerPath + "/"))
                {
                    if (clientType == Client.Zaltavex)
                    {
                        if (m_lastStateServerHash.TryGetValue(kvp.Value.FolderId, out sFolder))
                        {
                            if (!m_database.DeleteFolder(sFolder))
                            {
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Deleted folders sync: Unable delete folder '" + kvp.Value.DisplayPath + "' from DB!");
                                return false;
                            }
                            m_lastStateOutlookHash.Remove(sFolder.OutlookId);
                        }
                    }
                    else
                    {
                        if (m_lastStateOutlookHash.TryGetValue(kvp.Value.OutlookId, out sFolder))
                        {
                            if (!m_database.DeleteFolder(sFolder))
                            {
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("ERROR: Folder sync: Deleted folders sync: Unable delete folder '" + kvp.Value.DisplayPath + "' from DB!");
                                return false;
                            }
                            m_lastStateOutlookHash.Remove(sFolder.OutlookId);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Deletes a subtree's records depth first, children before their parent, stopping at the
        /// first failure.
        /// </summary>
        bool DeleteDBFolder(Folder folder)
        {
            foreach (Folder fd in folder.Subfolders())
            {
                if (!DeleteDBFolder(fd))
                {
                    return false;
                }
            }
            if (!m_database.DeleteFolder(folder))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies and clears a one-shot pending type on RootObjectsManagerOOM: a pending type
        /// other than None wins; otherwise a child of an Archive folder takes its parent's type and
        /// any other folder keeps its own. Example: with nothing pending, a new folder under
        /// Archive becomes Archive.
        /// </summary>
        private DefaultFolderType SetDefaultFolderType(Folder oFolder)
        {
            if(oFolder.Parent != null && oFolder.Parent.DefaultFolderType == OutlookConnectorDefs.Enums.DefaultFolderType.Archive)
            {
                oFolder.DefaultFolderType = RootObjectsManagerOOM.Instance.DefaultFolderType == DefaultFolderType.None ? oFolder.Parent.DefaultFolderType : RootObjectsManagerOOM.Instance.DefaultFolderType;
            }
            else
            {
                oFolder.DefaultFolderType = RootObjectsManagerOOM.Instance.DefaultFolderType == DefaultFolderType.None ? oFolder.DefaultFolderType : RootObjectsManagerOOM.Instance.DefaultFolderType;
            }
            // Cleared on every call so a pending type applies to exactly one folder.
            RootObjectsManagerOOM.Instance.DefaultFolderType = DefaultFolderType.None;
            return oFolder.DefaultFolderType;
        }

        public string Name
        {
            get { return "FolderSync"; }
        }

        /// <summary>
        /// Set by Stop; Start and each tree walk or deletion loop check it between folders and stop
        /// early.
        /// </summary>
        public bool IsAborting { get; private set; }
        
        /// <summary>
        /// Only raises the flag; the running sync stops at its next check and Stop does not wait
        /// for it.
        /// </summary>
        public void Stop()
        {
            this.IsAborting = true;
        }

        /// <summary>
        /// Selects which side's path hash and rename call a helper uses. Database has no branch of
        /// its own in the shown helpers; they treat every value other than Zaltavex as Outlook.
        /// </summary>
        enum Client
        {
            /// <summary>
            /// Server side: the server path map and the IMAP rename.
            /// </summary>
            Zaltavex,
            Outlook,
            Database
        }


    }
}
