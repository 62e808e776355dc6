using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Extensibility;
using Microsoft.Office.Core;
using Setup.Core;
using Zaltavex.GarviTra.Log;
using Zaltavex.OutlookConnectorAddIn.Sessions;
using Zaltavex.OutlookConnectorCommunication.Updates;
using Zaltavex.OutlookConnectorCore.Core;
using Zaltavex.OutlookConnectorCore.Core.Items;
using Zaltavex.OutlookConnectorCore.Core.Items.Supportive;
using Zaltavex.OutlookConnectorCore.Core.Operations;
using Zaltavex.OutlookConnectorCore.Core.Operations.Arguments;
using Zaltavex.OutlookConnectorCore.Notifications;
using Zaltavex.OutlookConnectorCore.Requests;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorDefs.Interfaces;
using Zaltavex.OutlookConnectorDefs.Objects;
using Zaltavex.OutlookConnectorDefs.Services;
using OutlookConnectorLicense.Core;
using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;
using Zaltavex.OutlookConnectorStorage.Settings;
using Zaltavex.OutlookConnectorTools.Account;
using Account = ZaltaVex.OutlookConnectorTools.Interfaces.Account;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Zaltavex.OutlookConnectorAddIn
{
    /// <summary>
    /// The add-in Outlook loads (setup registers it under Outlook's Addins key with this ProgId,
    /// RegistryOperations.AddInKey). At start-up it creates the add-in's objects in their order,
    /// opens the database and settings, checks the licence of the account they hold, starts the
    /// syncer and turns Outlook's item, folder, explorer and offline events into the syncer's
    /// requests; at shutdown it stops them again. Its ribbon in Outlook's
    /// explorer starts the user's actions.
    /// </summary>
    [ComVisible(true), ProgId(ProgIdName), Guid("6F2D3C1A-9B8E-4F57-A1D2-3C4B5E6F7A80")]
    public class Connect : IDTExtensibility2, IRibbonExtensibility
    {
        public const string ProgIdName = "ZaltaVex.OutlookSync";

        /// <summary>
        /// Prefix of the language files embedded in the add-in ("prefix.en.lang.xml").
        /// </summary>
        public const string LanguagePrefix = "Zaltavex.OutlookConnectorAddIn.Lang";

        /// <summary>
        /// PR_TRANSPORT_MESSAGE_HEADERS: the headers a mail came with.
        /// </summary>
        private const string TransportMessageHeaders = "http://schemas.microsoft.com/mapi/proptag/0x007D001F";

        private Outlook.Application m_application;
        private Loader m_loader;
        private SyncerCore m_syncer;
        private Outlook.Explorer m_explorer;
        /// <summary>
        /// Held so that its NewInspector stays hooked.
        /// </summary>
        private Outlook.Inspectors m_inspectors;
        /// <summary>
        /// The hooked folders (held so their events stay hooked) and the path each had when last seen.
        /// </summary>
        private readonly Dictionary<string, Tuple<Outlook.MAPIFolder, string>> m_hookedFolders = new Dictionary<string, Tuple<Outlook.MAPIFolder, string>>();
        private Logger.Helper m_log = new Logger.Helper("AddIn");

        /// <summary>
        /// The running syncer; null until the start has finished or when it did not start.
        /// </summary>
        public SyncerCore Syncer
        {
            get { return m_syncer; }
        }

        public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            m_application = (Outlook.Application)Application;
        }

        public void OnStartupComplete(ref Array custom)
        {
            try
            {
                Start();
            }
            catch (Exception e)
            {
                Logger.Instance.WriteException("Add-in start failed", e);
                throw;
            }
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
            Stop();
        }

        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            Stop();
        }

        /// <summary>
        /// Creates the add-in's objects in their order and starts the syncer; false when the licence
        /// or the account is missing, or the database cannot be opened (what was created is closed).
        /// </summary>
        public bool Start()
        {
            Logger.Instance.Enabled = true;
            m_log.WriteLog(LogLevel.NormalPriority, "Add-in starting");
            // The language list loads once a process (a second load would add the same keys).
            if (Localizer.Instance.AvailableLangs.Count == 0)
            {
                Localizer.Instance.InitialiseLangList(LanguagePrefix, typeof(Connect).Assembly);
            }
            RegistryOperations.RegistryInfo installed = RegistryOperations.ReadInstallerValues();
            if (installed != null)
            {
                ConnectorSettings.Instance.InstallLocation = installed.InstallLocation;
                ConnectorSettings.Instance.RegistryLocation = installed.RegistryLocation;
            }

            m_loader = new Loader(m_application);
            ServiceProvider.Instance.GuiProvider = m_loader;
            UpdateManager.Instance.Initialize(m_loader);
            RootObjectsManagerOOM.Instance.Application = m_application;
            RootObjectsManagerOOM.Instance.Session = m_application.Session;
            ZaltaVex.Session.InitalizeSession(m_application.Session.CurrentProfileName);
            RootObjectsManagerOOM.Instance.Loader = m_loader;
            RootObjectsManagerOOM.Instance.FolderManagerOOM = new FolderManagerOOM();
            RootObjectsManagerOOM.Instance.ItemManager = new ItemManager();
            ConnectorSettings.Instance.ApplicationTempPath = TempPaths.GetDirectory();
            if (ConnectorSettings.Instance.ApplicationTempPath != null)
            {
                Directory.CreateDirectory(ConnectorSettings.Instance.ApplicationTempPath);
            }

            AccountsClass.Instance.Initialize(m_application);
            Account account = AccountsClass.Instance.Items.FirstOrDefault(a => a.POP3Name == "Connector");
            if (account == null)
            {
                m_log.WriteLog(LogLevel.NormalPriority, "No POP3 account named Connector in this profile: the add-in does not start");
                Abandon(null);
                return false;
            }
            RootObjectsManagerOOM.Instance.Account = account;

            var syncer = new SyncerCore();
            string databasePath;
            if (!syncer.InitializeDatabaseAndSettingsOOM(account, out databasePath))
            {
                m_log.WriteLog(LogLevel.Error, "Unable to open the database " + databasePath);
                Abandon(syncer);
                return false;
            }
            if (syncer.GetDatabase() == null)
            {
                databasePath = syncer.CreateDatabaseAndSettings(account);
            }
            // The licence check reads the account it licenses (e-mail, password, host, HTTPS port
            // of the groupware API) from the settings just loaded.
            if (!new LicensePlugin().Verify())
            {
                m_log.WriteLog(LogLevel.NormalPriority, "No valid licence: the add-in does not start");
                Abandon(syncer);
                return false;
            }
            m_loader.Syncer = syncer;
            syncer.InitializeOOM();
            NotificationCenter.Instance.Initialize(syncer, m_loader.NotificationCenterDisplay);
            syncer.Start();
            syncer.ResetPop3PortOOM();
            UpdateManager.Instance.Start();
            m_syncer = syncer;

            HookEvents();
            m_log.WriteLog(LogLevel.NormalPriority, "Add-in started, database " + databasePath);
            return true;
        }

        /// <summary>
        /// Stops the syncer and closes the database; once.
        /// </summary>
        public void Stop()
        {
            SyncerCore syncer = m_syncer;
            m_syncer = null;
            if (syncer == null)
            {
                return;
            }
            UnhookEvents();
            UpdateManager.Instance.Stop();
            syncer.ShutDown();
            syncer.Dispose();
            syncer.DestroyDatabase();
            ZaltaVex.Session.UninitalizeSession();
            m_loader.Close();
            m_log.WriteLog(LogLevel.NormalPriority, "Add-in stopped");
        }

        #region Ribbon

        /// <summary>
        /// The explorer's ribbon (the embedded Lang/Ribbon.xml); its buttons call the callbacks below.
        /// </summary>
        public string GetCustomUI(string RibbonID)
        {
            if (RibbonID != "Microsoft.Outlook.Explorer")
            {
                return null;
            }
            using (var reader = new StreamReader(Setup.Core.Tools.GetStream(LanguagePrefix + ".Ribbon.xml", typeof(Connect).Assembly)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// A control's label is the text of its tag.
        /// </summary>
        public string GetLabel(IRibbonControl control)
        {
            return Localizer.Instance.GetText(control.Tag);
        }

        public void OnSynchronizeNow(IRibbonControl control)
        {
            Enqueue(new ItemSynchronization());
        }

        /// <summary>
        /// A full synchronization of the folder shown in the explorer.
        /// </summary>
        public void OnSynchronizeFolder(IRibbonControl control)
        {
            Outlook.MAPIFolder folder = ((Outlook.Explorer)control.Context).CurrentFolder;
            Enqueue(new ItemSynchronization(folder.EntryID, true));
        }

        public void OnNotificationCenter(IRibbonControl control)
        {
            m_loader?.ShowNotificationCenter();
        }

        /// <summary>
        /// Change password is enabled while the server offers it (its capabilities at the last login).
        /// </summary>
        public bool GetChangePasswordEnabled(IRibbonControl control)
        {
            return ConnectorSettings.Instance.CanDoPasswordChange;
        }

        public void OnChangePassword(IRibbonControl control)
        {
            m_loader?.ChangePasswordOnServer(Setup.Core.Tools.SafeStringFormat(Localizer.Instance.GetText("ADDIN_PASSWORD_NEW_TEXT"),
                ConnectorSettings.Instance.Email));
        }

        /// <summary>
        /// The server calls the first phone number of the selected contact (primary, business, mobile,
        /// home), with the contact's e-mail address; without a number the user is told so.
        /// </summary>
        public void OnCall(IRibbonControl control)
        {
            var contact = ((Outlook.Explorer)control.Context).Selection.OfType<Outlook.ContactItem>().FirstOrDefault();
            string number = contact == null ? null : new[] { contact.PrimaryTelephoneNumber, contact.BusinessTelephoneNumber,
                contact.MobileTelephoneNumber, contact.HomeTelephoneNumber }.FirstOrDefault(n => !string.IsNullOrEmpty(n));
            string caption = Localizer.Instance.GetText("ADDIN_CALL_CAPTION");
            if (number == null)
            {
                m_loader?.ShowMessageBox(caption, Localizer.Instance.GetText("ADDIN_CALL_NO_NUMBER"));
                return;
            }
            var call = new CallContact(number, contact.Email1Address);
            // The operation's arguments are there only when the server placed the call.
            call.OperationCompleted += (sender, e) => m_loader?.ShowMessageBox(caption,
                Setup.Core.Tools.SafeStringFormat(Localizer.Instance.GetText(e is CallContactEventArgs ? "ADDIN_CALL_PLACED" : "ADDIN_CALL_FAILED"), number));
            call.Start();
        }

        /// <summary>
        /// Checks for a newer version now (in the background, while the add-in runs).
        /// </summary>
        public void OnCheckForUpdates(IRibbonControl control)
        {
            if (m_syncer != null)
            {
                UpdateManager.Instance.CheckNow();
            }
        }

        /// <summary>
        /// The access-rights form of the folder shown, when the server has it.
        /// </summary>
        public void OnSharing(IRibbonControl control)
        {
            Folder folder = ServerFolder(control);
            if (folder != null)
            {
                m_loader.ShowAccessRights(folder);
            }
        }

        /// <summary>
        /// Unsubscribe is for another user's folder the user subscribed to.
        /// </summary>
        public bool IsSubscribedFolder(IRibbonControl control)
        {
            Folder folder = ServerFolder(control);
            return folder != null && folder.ShareType == ShareType.Shared && !string.IsNullOrEmpty(folder.Owner);
        }

        /// <summary>
        /// Unsubscribes the folder shown: the owner's folder is what its path holds after the owner's
        /// address; the folder synchronization that follows takes it away.
        /// </summary>
        public void OnUnsubscribe(IRibbonControl control)
        {
            Folder folder = ServerFolder(control);
            string path = folder.FullPath;
            string ownerFolder = path.Substring(path.IndexOf(folder.Owner + "/", StringComparison.OrdinalIgnoreCase) + folder.Owner.Length + 1);
            m_log.WriteLog(LogLevel.NormalPriority, string.Format("Unsubscribing {0} of {1}", ownerFolder, folder.Owner));
            Enqueue(new Unsubscribe(new Subscription(folder.Owner, ownerFolder)));
        }

        /// <summary>
        /// The synchronized folder shown in the explorer; null when the server has none for it.
        /// </summary>
        private Folder ServerFolder(IRibbonControl control)
        {
            Outlook.MAPIFolder folder = ((Outlook.Explorer)control.Context).CurrentFolder;
            return folder == null ? null : m_syncer?.GetFolderFromEntryId(folder.EntryID);
        }

        #endregion

        /// <summary>
        /// Closes what a start that returns early has created: the database, the MAPI session and
        /// the Loader's forms.
        /// </summary>
        private void Abandon(SyncerCore syncer)
        {
            if (syncer != null)
            {
                syncer.Dispose();
                syncer.DestroyDatabase();
            }
            ZaltaVex.Session.UninitalizeSession();
            m_loader.Close();
        }

        #region Outlook events to requests

        private void HookEvents()
        {
            ((Outlook.NameSpaceEvents_Event)m_application.Session).OfflineChange += OnOfflineChange;
            m_explorer = m_application.ActiveExplorer();
            if (m_explorer != null)
            {
                m_explorer.FolderSwitch += OnFolderSwitch;
                m_explorer.SelectionChange += OnSelectionChange;
            }
            m_inspectors = m_application.Inspectors;
            m_inspectors.NewInspector += OnNewInspector;
            HookFolder(m_application.Session.DefaultStore.GetRootFolder());
        }

        private void UnhookEvents()
        {
            ((Outlook.NameSpaceEvents_Event)m_application.Session).OfflineChange -= OnOfflineChange;
            if (m_explorer != null)
            {
                m_explorer.FolderSwitch -= OnFolderSwitch;
                m_explorer.SelectionChange -= OnSelectionChange;
            }
            m_inspectors.NewInspector -= OnNewInspector;
            lock (m_hookedFolders)
            {
                m_hookedFolders.Clear();
            }
        }

        /// <summary>
        /// Hooks the folder's item, move and subfolder events, and those of its subfolders.
        /// </summary>
        private void HookFolder(Outlook.MAPIFolder folder)
        {
            lock (m_hookedFolders)
            {
                if (m_hookedFolders.ContainsKey(folder.EntryID))
                {
                    return;
                }
                m_hookedFolders.Add(folder.EntryID, Tuple.Create(folder, folder.FolderPath));
            }
            string folderId = folder.EntryID;
            Outlook.Items items = folder.Items;
            items.ItemAdd += item => Enqueue(new HandleEvent(EventType.StoreItemAdded, folderId, EntryId(item), ""));
            items.ItemChange += item =>
            {
                OnMailRead(item as Outlook.MailItem);
                Enqueue(new HandleEvent(EventType.StoreItemChanged, folderId, EntryId(item), ""));
            };
            var folderEvents = (Outlook.MAPIFolderEvents_12_Event)folder;
            folderEvents.BeforeItemMove += (object item, Outlook.MAPIFolder moveTo, ref bool cancel) => OnBeforeItemMove(folderId, item, moveTo, ref cancel);
            folderEvents.BeforeFolderMove += (Outlook.MAPIFolder moveTo, ref bool cancel) => OnBeforeFolderMove(folderId, moveTo, ref cancel);
            Outlook.Folders folders = folder.Folders;
            folders.FolderAdd += OnFolderAdd;
            folders.FolderChange += OnFolderChange;
            folders.FolderRemove += () => Enqueue(new FolderSynchronization());
            foreach (Outlook.MAPIFolder subfolder in folders)
            {
                HookFolder(subfolder);
            }
        }

        private void OnFolderAdd(Outlook.MAPIFolder folder)
        {
            Enqueue(new FolderSynchronization(folder.EntryID, FolderOperationType.Create));
            HookFolder(folder);
        }

        /// <summary>
        /// Outlook raises FolderChange for any change of a folder; a new path (a rename) goes to the
        /// folder synchronization.
        /// </summary>
        private void OnFolderChange(Outlook.MAPIFolder folder)
        {
            string path = folder.FolderPath;
            lock (m_hookedFolders)
            {
                Tuple<Outlook.MAPIFolder, string> hooked;
                if (m_hookedFolders.TryGetValue(folder.EntryID, out hooked) && hooked.Item2 == path)
                {
                    return;
                }
                m_hookedFolders[folder.EntryID] = Tuple.Create(folder, path);
            }
            Enqueue(new FolderSynchronization(folder.EntryID, FolderOperationType.Update));
        }

        /// <summary>
        /// A move the folder rights forbid is cancelled; a move or delete (into Deleted Items, or
        /// for good) is passed on to the folder synchronization. The folder synchronization's own
        /// moves and deletes (a folder gone from the server) are its own.
        /// </summary>
        private void OnBeforeFolderMove(string folderId, Outlook.MAPIFolder moveTo, ref bool cancel)
        {
            SyncerCore syncer = m_syncer;
            if (syncer == null || syncer.FolderSyncIsRunning())
            {
                return;
            }
            if (!syncer.CanPerformFolderMove(folderId, moveTo?.EntryID))
            {
                cancel = true;
                return;
            }
            Enqueue(new FolderSynchronization(folderId, moveTo == null ? FolderOperationType.Delete : FolderOperationType.Update));
        }

        /// <summary>
        /// A move the folder rights forbid is cancelled; otherwise the move (or a delete for good)
        /// is recorded for the item synchronization.
        /// </summary>
        private void OnBeforeItemMove(string folderId, object item, Outlook.MAPIFolder moveTo, ref bool cancel)
        {
            SyncerCore syncer = m_syncer;
            if (syncer == null)
            {
                return;
            }
            string entryId = EntryId(item);
            Item known = syncer.GetDatabase().GetItemGlobal(entryId);
            if (!syncer.CanPerformItemMove(folderId, moveTo?.EntryID, known != null && known.UserIsCreator))
            {
                cancel = true;
                return;
            }
            Enqueue(moveTo == null
                ? new HandleEvent(EventType.StoreItemRemoved, folderId, entryId, "")
                : new HandleEvent(EventType.StoreItemMovedOut, folderId, entryId, moveTo.EntryID));
        }

        /// <summary>
        /// While the add-in handles read receipts, a downloaded mail that asks for one and turns
        /// from unread to read hands its receipt to the read receipts sender, once a mail.
        /// </summary>
        private void OnMailRead(Outlook.MailItem mail)
        {
            SyncerCore syncer = m_syncer;
            if (syncer == null || mail == null || mail.UnRead || !mail.ReadReceiptRequested || !ConnectorSettings.Instance.ReadReceiptHandle
                || ConnectorSettings.Instance.ReadReceiptSendingMethod == ConnectorSettings.ReadReceiptHandling.SendNever)
            {
                return;
            }
            Database database = syncer.GetDatabase();
            string entryId = mail.EntryID;
            if (database.GetItemGlobal(entryId) == null || !database.ItemInitiallyUnread(entryId) || database.ReadReceiptSolved(entryId))
            {
                return;
            }
            database.ReadReceiptSolve(entryId);
            string text = ConnectorSettings.Instance.ReadReceiptCustomText;
            text = ReadReceiptsSender.EvaluateText(string.IsNullOrEmpty(text) ? Localizer.Instance.GetText("ADDIN_READ_RECEIPT_DEFAULT_TEXT") : text,
                mail.Subject, mail.SentOn.ToString(), mail.To, DateTime.Now.ToString());
            string subject = Setup.Core.Tools.SafeStringFormat(Localizer.Instance.GetText("ADDIN_READ_RECEIPT_SUBJECT"), mail.Subject);
            m_log.WriteLog(LogLevel.NormalPriority, "Read receipt asked by " + mail.SenderEmailAddress + " for " + entryId);
            syncer.GetReadReceiptSender().AddReadReceipt(new ReadReceipt(ConnectorSettings.Instance.Email, mail.SenderEmailAddress, mail.Subject, subject, text, entryId));
        }

        private void OnFolderSwitch()
        {
            SyncerCore syncer = m_syncer;
            Outlook.MAPIFolder folder = m_explorer.CurrentFolder;
            if (syncer != null && folder != null)
            {
                syncer.SetFolder(folder.EntryID);
            }
        }

        /// <summary>
        /// A selected item that is only partly downloaded is downloaded in full.
        /// </summary>
        private void OnSelectionChange()
        {
            SyncerCore syncer = m_syncer;
            if (syncer == null)
            {
                return;
            }
            foreach (object item in m_explorer.Selection)
            {
                string entryId = EntryId(item);
                if (!syncer.ItemsFullyDownloaded(new List<string> { entryId }))
                {
                    Enqueue(new PropertySynchronization(entryId));
                }
            }
        }

        /// <summary>
        /// A mail the user opens whose transport headers tell that it was sent for this connector (an
        /// invitation to another user's shared folder) shows who shares which folder with which
        /// rights and asks to subscribe it; the folder synchronization after the subscription brings
        /// the folder.
        /// </summary>
        private void OnNewInspector(Outlook.Inspector inspector)
        {
            var mail = inspector.CurrentItem as Outlook.MailItem;
            if (m_syncer == null || mail == null)
            {
                return;
            }
            string headers;
            try
            {
                headers = mail.PropertyAccessor.GetProperty(TransportMessageHeaders) as string;
            }
            catch (COMException)
            {
                // A mail written in Outlook has no transport headers.
                return;
            }
            Subscriber.Details details;
            if (headers == null || !Subscriber.ParseHeader(headers, out details))
            {
                return;
            }
            string caption = Localizer.Instance.GetText("ADDIN_SUBSCRIBE_CAPTION");
            string question = Setup.Core.Tools.SafeStringFormat(Localizer.Instance.GetText("ADDIN_SUBSCRIBE_QUESTION"), details.User, details.Folder, details.FolderRights, details.ItemsRights);
            if (m_loader.AskQuestion(caption, question) != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            var operation = new SubscribeContact(new List<Subscription> { new Subscription(details.User, details.Folder) }, false, false);
            operation.OperationCompleted += (sender, e) =>
            {
                m_log.WriteLog(LogLevel.NormalPriority, string.Format("Subscribing {0} of {1}: {2}", details.Folder, details.User, operation.IsValid ? "done" : "failed"));
                if (operation.IsValid)
                {
                    Enqueue(new FolderSynchronization());
                }
                else
                {
                    m_loader.ShowMessageBox(caption, Setup.Core.Tools.SafeStringFormat(Localizer.Instance.GetText("ADDIN_SUBSCRIBE_FAILED"), details.User, details.Folder));
                }
            };
            operation.Start();
        }

        private void OnOfflineChange(bool offline)
        {
            m_syncer?.OfflineStateChange();
        }

        private void Enqueue(IRequest request)
        {
            m_syncer?.EnqueueRequest(request);
        }

        private static string EntryId(object item)
        {
            return (string)item.GetType().InvokeMember("EntryID", BindingFlags.GetProperty, null, item, null);
        }

        #endregion
    }
}
