/*
 * Runs the connector's background synchronization between Outlook and the IMAP server. It opens
 * the per-profile database and settings, points the Outlook account at the local POP3/SMTP
 * servers, starts the IMAP clients, those servers and the timers, and runs two worker loops.
 * Timers, server sync events, integrity failures and going online all become requests on a
 * RequestQueue. DoIncomingRequestProcessor dequeues them, and DispatchRequest routes each one by
 * its type, while results that must be written into Outlook travel through a second queue that
 * DoOutlookController drains. The database has to be opened before InitializeOOM runs, and
 * ShutDown is expected before Dispose.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Zaltavex.OutlookConnectorDefs.Interfaces;
using Zaltavex.OutlookConnectorStorage;
using Outlook = Microsoft.Office.Interop.Outlook;
using Interop = Microsoft.Office.Interop;

using Zaltavex.OutlookConnectorDefs.Services;
using Zaltavex.OutlookConnectorDefs.Interfaces.Core;
using Zaltavex.GarviTra.Log;
using Zaltavex.GarviTra.Threads;
using System.Reflection;
using System.Runtime.InteropServices;

using Zaltavex.OutlookConnectorCommunication.PopServer;
using Zaltavex.OutlookConnectorCommunication.SmtpServer;
using Zaltavex.OutlookConnectorCommunication.Updates;
using Zaltavex.OutlookConnectorCore.Requests;
using Zaltavex.OutlookConnectorCore.Notifications;
using Zaltavex.OutlookConnectorCore.Core.Items;
using Zaltavex.OutlookConnectorAddIn;
using Zaltavex.OutlookConnectorAddIn.Sessions;
using com = Zaltavex.OutlookConnectorAddIn.Sessions;
using Zaltavex.OutlookConnectorCore.Core.Items.Enums;
using Zaltavex.OutlookConnectorCore.Core.Operations;
using Zaltavex.OutlookConnectorCore.Provisions;
using Zaltavex.GarviTra.Other;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Linq;
using Setup.Core;
using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorDefs.Objects;
using System.Windows.Forms;
using Zaltavex.OutlookConnectorStorage.Settings;
using ZaltaVex.OutlookConnectorException;
using ZaltaVex.OutlookConnectorTools.Interfaces;
using Account = ZaltaVex.OutlookConnectorTools.Interfaces.Account;

using Zaltavex.OutlookConnectorCommunication.Interfaces;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.GarviTra;
using Zaltavex.OutlookConnectorTools;
using Zaltavex.OutlookConnectorDefs.Filter;
using System.Collections.Concurrent;
using Zaltavex.OutlookConnectorTools.FolderAction;

namespace Zaltavex.OutlookConnectorCore.Core
{
    /// <summary>
    /// Worker threads are registered with the MultiThreadBase base class, and the m_abort flag and
    /// m_stopEvt event used by the loops below are inherited from it. One instance owns the IMAP
    /// clients, queues, timers and sync helpers for the whole session.
    /// </summary>
    public class SyncerCore : MultiThreadBase, IDisposable
    {
        #region Protected members

        /// <summary>
        /// Exposes the same lock object used by CurrentConnectorStatus, the per-folder sync-time
        /// map and SwitchSyncTimer, so derived classes can coordinate with that state.
        /// </summary>
        protected object Locker { get { return m_locker; } }

        #endregion

        #region Public members

        /// <summary>
        /// Determines whether is connector online or offline.
        /// </summary>
        public ConnectorStatus CurrentConnectorStatus
        {
            // Reads and writes take Locker because timer callbacks, the worker loops and UI
            // handlers can touch the status from different threads.
            get
            {
                lock (Locker) { return m_connectorStatus; }
            }
            set
            {
                lock (Locker) { m_connectorStatus = value; }
            }
        }

        #endregion

        #region Private members

        /// <summary>
        /// Timer that provides synchronization of priority folders.
        /// </summary>
        private System.Timers.Timer m_syncPriorityTimer;
        /// <summary>
        /// Timer that provides synchronization of standard folders.
        /// </summary>
        private System.Timers.Timer m_syncStandardTimer;
        /// <summary>
        /// Timer that provides periodical check for new or deleted folders
        /// </summary>
        private System.Timers.Timer m_folderSyncTimer;

        /// <summary>
        /// Contains notifications (requests) that should be processed.
        /// </summary>
        private Requests.RequestQueue m_requestQueue;
        /// <summary>
        /// ItemSync receives this queue in its constructor and posts work to it, and
        /// DoOutlookController consumes it; DispatchOutlookRequest acts only on
        /// OutlookControllerAction entries. SetFolder forwards folder ids to it, and ReleaseQueues
        /// and DestroyQueues seal it, which makes the controller loop stop taking items.
        /// </summary>
        private FolderBasedQueue<IRequest> m_outlookRequestQueue;
        /// <summary>
        /// Determines whether is connector online or offline.
        /// </summary>
        private ConnectorStatus m_connectorStatus;

        /// <summary>
        /// The Outlook account whose POP3/SMTP ports and passwords this class rewrites. It is
        /// assigned by CreateDatabaseAndSettings or InitializeDatabaseAndSettingsOOM and must be
        /// set before ResetPop3PortOOM, ResetSmtpPortOOM or SetDefaultPop3PasswordOOM dereference
        /// it.
        /// </summary>
        private Account m_pop3AccountOOM;

        /// <summary>
        /// Event indicates that there is new request to add.
        /// </summary>
        private AutoResetEvent m_waitForRequest;
        /// <summary>
        /// Signalled by the Outlook queue's NewItemAdded event and by ReleaseQueues, so
        /// DoOutlookController wakes at once instead of waiting out its idle timeout.
        /// </summary>
        private AutoResetEvent m_waitForOutlookRequest;
        /// <summary>
        /// OOM item manager - provide durable mapping between IWId and EntryId
        /// </summary>
        private ItemManager m_itemManager;

        /// <summary>
        /// IMAP client that is used for synchronization.
        /// This client is fully dedicated to synchronization purposes.
        /// </summary>
        private Zaltavex.OutlookConnectorCommunication.Imap.ImapClient m_syncIMAPClient;
        /// <summary>
        /// IMAP client that is used for sending notifications.
        /// This client is fully dedicated to general external requests.
        /// </summary>
        private Zaltavex.OutlookConnectorCommunication.Imap.ImapClient m_asyncIMAPClient;

        /// <summary>
        /// Sends read receipts.
        /// </summary>
        private ReadReceiptsSender m_readReceiptsSender;

        #region Synchronization members
        /// <summary>
        /// Synchronization of base folders
        /// </summary>
        private FolderSync m_folderSync;

        /// <summary>
        /// Created by InitializeAndOpenDatabase and shared with ConnectorSettings,
        /// SynchronizationDriver, FolderCache, the sync helpers and ReadReceiptsSender.
        /// DestroyDatabase closes it and sets it to null, and later calls that dereference it will
        /// then fail, except GetSettingsCount.
        /// </summary>
        private Database m_database;

        /// <summary>
        /// Built in InitializeSync with both IMAP clients, the Outlook request queue and the item
        /// manager. It performs item-level sync and receives completion or failure reports from
        /// CallOutlookControllerAction.
        /// </summary>
        private ItemSync m_itemSync;

        /// <summary>
        /// UI-facing loader taken from RootObjectsManagerOOM in InitializeOOM. It is used for
        /// questions, error display and the offline/online transitions, so it must be set before
        /// OfflineStateChange runs.
        /// </summary>
        private ILoader m_loader;
        #endregion

        /// <summary>
        /// Set by Dispose(bool) so that a second Dispose call releases nothing twice.
        /// </summary>
        private bool m_isDisposed;

        /// <summary>
        /// Backs the CanPerform… and CanAddFile permission checks. It is created only when a
        /// database opens successfully, so those checks need one of the database initializers to
        /// have succeeded first.
        /// </summary>
        private FolderCache m_folderCache;

        /// <summary>
        /// Null until the first SwitchSyncTimer call. After that it records which timer mode is
        /// active, so a later switch knows which timers to stop.
        /// </summary>
        private TimerType? m_currentTimerType;

        /// <summary>
        /// Holds the most recent unsubscribe operation so that its completion handler can read
        /// IsValid and detach itself; each Unsubscribe request replaces it.
        /// </summary>
        private SubscribeContact m_subscribeContactOperation;

        private SignatureSync m_signatureSync;

        private readonly object m_locker = new object();

        /// <summary>
        /// Named log helper behind DoLog; messages written through it carry the "SyncerCore" tag
        /// passed here.
        /// </summary>
        private Logger.Helper m_log = new Logger.Helper("SyncerCore");

        /// <summary>
        /// Last item-sync time per folder entry id, read and written under Locker by
        /// GetFolderLastItemSyncTime and SetFolderLastItemSyncTime.
        /// </summary>
        private Dictionary<string, DateTime> m_itemSyncTimes = new Dictionary<string, DateTime>();

        private List<ITask> m_tasks = new List<ITask>();

        /// <summary>
        /// Idle wait in milliseconds for DoIncomingRequestProcessor. It caps how long the loop
        /// sleeps between checks of m_abort and of the queue state, for example while the queue is
        /// closed offline.
        /// </summary>
        private int m_maxWaitForRequest = 1000;

        /// <summary>
        /// Same idle cap for DoOutlookController: with an empty or sealed queue the loop rechecks
        /// at least once every 1000 ms.
        /// </summary>
        private int m_maxWaitForOutlookRequest = 1000;

        /// <summary>
        /// Makes sure the expired-password prompt is raised at most once per instance.
        /// DoIncomingRequestProcessor clears it after the first prompt.
        /// </summary>
        private bool m_serverRequestPassChangeFirstControl = true;

        #endregion

        /// <summary>
        /// Only names the worker base. All real setup happens later, in a database initializer and
        /// then InitializeOOM.
        /// </summary>
        public SyncerCore()
            : base("SyncerCore")
        {

        }

        /// <summary>
        /// Sync running busy flag
        /// </summary>
        /// <returns></returns>
        public bool FolderSyncIsRunning()
        {
            // m_folderSync is created in InitializeSync, so this call is only valid after
            // InitializeOOM.
            return m_folderSync.IsRunning;
        }

        /// <summary>
        /// A miss both records and returns the value TryGetValue leaves in its out parameter, which
        /// is default(DateTime), that is DateTime.MinValue, and not the initializer above it. An
        /// unknown folder therefore reports DateTime.MinValue until SetFolderLastItemSyncTime
        /// stores a real time.
        /// </summary>
        public DateTime GetFolderLastItemSyncTime(string entryId)
        {
            lock (Locker)
            {
                DateTime dateTime = new DateTime(1900, 1, 1);
                if (!m_itemSyncTimes.TryGetValue(entryId, out dateTime))
                {
                    m_itemSyncTimes.Add(entryId, dateTime);
                }
                return dateTime;
            }
        }
        /// <summary>
        /// Inserts or overwrites the entry under the shared lock, so it can be called from any sync
        /// thread.
        /// </summary>
        public void SetFolderLastItemSyncTime(string entryId, DateTime time)
        {
            lock (Locker)
            {
                if (!m_itemSyncTimes.ContainsKey(entryId))
                    m_itemSyncTimes.Add(entryId, time);
                else
                    m_itemSyncTimes[entryId] = time;
            }
        }
        /// <summary>
        /// Initializes database in specified path.
        /// </summary>
        /// <param name="path">Path where database should be initialized.</param>
        /// <returns>True when no error occured, false otherwise.</returns>
        public bool InitializeAndOpenDatabase(string path)
        {
            // Each call builds a new Database using the OOM loader, initializes it at the path,
            // and returns Open's result. That result is what both settings initializers use to
            // decide whether to load settings.
            m_database = new Database(RootObjectsManagerOOM.Instance.Loader);
            m_database.Initialize(path);
            return m_database.Open();
        }

        /// <summary>
        /// A stored port of 0 counts as unset and is replaced by 5110, which is also written back
        /// to the settings. The account is saved only when its POP3 port differs. Example: setting
        /// 0 and account 5110 leaves the account untouched; account 110 is changed to 5110, given
        /// the fixed placeholder password with remember-password on, and saved.
        /// </summary>
        public void ResetPop3PortOOM()
        {
            if (ConnectorSettings.Instance.Pop3Port == 0)
            {
                ConnectorSettings.Instance.Pop3Port = 5110;
            }
            if (m_pop3AccountOOM.POP3Port != ConnectorSettings.Instance.Pop3Port)
            {
                m_pop3AccountOOM.POP3Port = ConnectorSettings.Instance.Pop3Port;
                m_pop3AccountOOM.POP3RememberPassword = true;
                m_pop3AccountOOM.POP3Password = "AnyPassword";
                m_pop3AccountOOM.Save();
            }
        }
        /// <summary>
        /// A zero SMTP port setting is replaced by 5025. The account's current SMTP host, name and
        /// port are logged before any change.
        /// </summary>
        public void ResetSmtpPortOOM()
        {
            if (ConnectorSettings.Instance.SmtpPort == 0)
            {
                ConnectorSettings.Instance.SmtpPort = 5025;
            }
            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(LogLevel.NormalPriority, string.Format("Current Account (SMTP settings) - Hostname: {0}, Name: {1}, Port: {2}",
            m_pop3AccountOOM.SMTPServer, m_pop3AccountOOM.SMTPName, m_pop3AccountOOM.SMTPPort));
            if (m_pop3AccountOOM.SMTPServer == "127.0.0.1" && m_pop3AccountOOM.SMTPPort != ConnectorSettings.Instance.SmtpPort)
            {
                m_pop3AccountOOM.SMTPPort = ConnectorSettings.Instance.SmtpPort;
                m_pop3AccountOOM.POP3RememberPassword = true;
                m_pop3AccountOOM.SMTPPassword = ConnectorSettings.Instance.Password;
                m_pop3AccountOOM.Save();
            }
        }

        /// <summary>
        /// Reads the profile file one "key:value" line at a time and copies recognised keys into
        /// ConnectorSettings; unknown keys are ignored. Splitting on every ':' keeps only the text
        /// between the first and second colon, so "A:b:c" yields the value "b". Keys are compared
        /// case-sensitively.
        /// </summary>
        private void ParseProfileFile(string configFile, out string outPassword)
        {
            // Stays null when the file has no OutPassword line, and the caller then writes null as
            // the SMTP password.
            outPassword = null;
            using (System.IO.StreamReader file = new System.IO.StreamReader(configFile))
            {
                string line;
                while ((line = file.ReadLine()) != null)
                {
                    string[] dataRow = line.Split(new char[] { ':' });
                    // Boolean flags accept only "1" as true; any other text, including "true",
                    // sets them false.
                    if (dataRow[0].Equals("UseSSO"))
                        ConnectorSettings.Instance.UseSso = dataRow[1] == "1" ? true : false;
                    if (dataRow[0].Equals("Lang"))
                        ConnectorSettings.Instance.Language = dataRow[1];
                    if (dataRow[0].Equals("InUsername"))
                        ConnectorSettings.Instance.Username = dataRow[1];
                    // Both passwords pass through DataResponder.DecryptPassword. The incoming one
                    // goes into the settings via NewProfilePassword, and the outgoing one is
                    // handed back through outPassword.
                    if (dataRow[0].Equals("InPassword"))
                        ConnectorSettings.Instance.NewProfilePassword(Setup.Core.DataResponder.DecryptPassword(dataRow[1]));
                    if (dataRow[0].Equals("OutPassword"))
                        outPassword = Setup.Core.DataResponder.DecryptPassword(dataRow[1]);
                    if (dataRow[0].Equals("InHostname"))
                        ConnectorSettings.Instance.Hostname = dataRow[1];
                    if (dataRow[0].Equals("EmailAddress"))
                        ConnectorSettings.Instance.Email = dataRow[1];
                    if (dataRow[0].Equals("DisplayName"))
                        ConnectorSettings.Instance.DisplayName = dataRow[1];
                    int port;
                    // Numeric keys are applied only when int.TryParse succeeds, so a malformed
                    // number leaves the previously loaded setting in place. The one port variable
                    // is reused for every numeric key.
                    if (dataRow[0].Equals("ServerPort") && int.TryParse(dataRow[1], out port))
                        ConnectorSettings.Instance.Port = port;
                    if (dataRow[0].Equals("ServerSmtpPort") && int.TryParse(dataRow[1], out port))
                        ConnectorSettings.Instance.ServerSmtpPort = port;
                    if (dataRow[0].Equals("Pop3Port") && int.TryParse(dataRow[1], out port))
                        ConnectorSettings.Instance.Pop3Port = port;
                    if (dataRow[0].Equals("SmtpPort") && int.TryParse(dataRow[1], out port))
                        ConnectorSettings.Instance.SmtpPort = port;
                    // Parsed as an integer: 1 enables SSL, any other integer disables it, and
                    // non-numeric text leaves the setting unchanged.
                    if (dataRow[0].Equals("SmtpUseSSL") && int.TryParse(dataRow[1], out port))
                        ConnectorSettings.Instance.SmtpUseSsl = (port == 1);
                    if (dataRow[0].Equals("LineSecurityLevel"))
                    {
                        // Only the exact lowercase values plain, starttls and tls are mapped. Any
                        // other value leaves the current level unchanged.
                        switch (dataRow[1])
                        {
                            case "plain":
                                ConnectorSettings.Instance.LineSecurityLevel = ConnectorSettings.LineSecurity.Plain;   // plain/none
                                break;
                            case "starttls":
                                ConnectorSettings.Instance.LineSecurityLevel = ConnectorSettings.LineSecurity.StartTls;   // starttls
                                break;
                            case "tls":
                                ConnectorSettings.Instance.LineSecurityLevel = ConnectorSettings.LineSecurity.Tls;   // tls
                                break;
                        }
                    }
                    if (dataRow[0].Equals("SmtpLineSecurityLevel"))
                    {
                        switch (dataRow[1])
                        {
                            case "plain":
                                ConnectorSettings.Instance.SmtpLineSecurityLevel = ConnectorSettings.LineSecurity.Plain;   // plain/none
                                break;
                            case "starttls":
                                ConnectorSettings.Instance.SmtpLineSecurityLevel = ConnectorSettings.LineSecurity.StartTls;   // starttls
                                break;
                            case "tls":
                                ConnectorSettings.Instance.SmtpLineSecurityLevel = ConnectorSettings.LineSecurity.Tls;   // tls
                                break;
                        }
                    }
                    if (dataRow[0].Equals("GroupwareOnly"))
                        ConnectorSettings.Instance.GroupwareOnly = dataRow[1] == "1" ? true : false;
                    // HttpsPort is kept as a string and is overwritten only when the value is
                    // non-empty.
                    if (dataRow[0].Equals("HttpsPort") && !string.IsNullOrEmpty(dataRow[1]) )
                        ConnectorSettings.Instance.HttpsPort = dataRow[1];



                }
                file.Close();
            }
        }
        /// <summary>
        /// Derives the database path from the Outlook PST path by swapping the extension, for
        /// example "profile.pst" becomes "profile.ocsql.db". The path is returned even when the
        /// database fails to open, so the caller cannot tell success from the return value.
        /// Settings are initialized, loaded and then updated, in that order, around the
        /// SynchronizationDriver and FolderCache setup.
        /// </summary>
        public string CreateDatabaseAndSettings(Account pop3AccountOOM)
        {
            string DBPath = System.IO.Path.ChangeExtension(OutlookAccessOOM.GetPSTPath(), "ocsql.db");

            m_pop3AccountOOM = pop3AccountOOM;
            if (InitializeAndOpenDatabase(DBPath))
            {
                ConnectorSettings.Instance.Initialize(m_database);
                ConnectorSettings.Instance.Load();

                SynchronizationDriver.Instance.Initialize(m_database);

                m_folderCache = new FolderCache(m_database);

                ConnectorSettings.Instance.Update();
            }
            return DBPath;
        }

        public string GetProfileNameOOM()
        {
            return RootObjectsManagerOOM.Instance.Session.CurrentProfileName;
        }

        /// <summary>
        /// Returns true only when an account is present and Save completes. Exceptions are logged
        /// and turned into false rather than rethrown.
        /// </summary>
        public bool ChangeSmtpPasswordOOM(string newPassword)
        {
            bool isPasswordOk = false;
            try
            {
                if (m_pop3AccountOOM != null)
                {
                    m_pop3AccountOOM.SMTPPassword = newPassword;
                    m_pop3AccountOOM.Save();
                    isPasswordOk = true;
                }
            }
            catch (System.Exception e)
            {
                Logger.Instance.WriteLog(LogLevel.Error, string.Format("Unable to change SMTP password: {0}", e.Message));
            }
            return isPasswordOk;
        }
        /// <summary>
        /// Converts a long-form UNC path back to the ordinary form. Removing six characters from
        /// index 2 turns "\\?\UNC\srv\share\a.pst" into "\\srv\share\a.pst". Every path passed in
        /// is logged, including the PST path.
        /// </summary>
        private string SanitizePath(string path)
        {
            string sanitizedPath = path;
            if (!string.IsNullOrEmpty(path) && path.StartsWith(@"\\?\UNC\"))
            {
                sanitizedPath = path.Remove(2, 6);
            }
            DoLog(LogLevel.DebugPriority, string.Format("Going to open database at: {0}", sanitizedPath));
            return sanitizedPath;
        }
        /// <summary>
        /// Initializes database an settings on base of account.
        /// </summary>
        /// <param name="pop3Account">Pop3 account where database is initialized.</param>
        /// <returns></returns>
        public bool InitializeDatabaseAndSettingsOOM(Account pop3Account, out string databasePath)
        {
            bool success = false;

            // The PST path is sanitized first, so the database sits next to the PST under the same
            // base name. The derived path is sanitized again before use.
            string pstPath = SanitizePath(Zaltavex.OutlookConnectorAddIn.OutlookAccessOOM.GetPSTPath(true));
            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(LogLevel.NormalPriority, string.Format("Outlook says: 'My PST location is {0}'", pstPath));
            databasePath = SanitizePath(System.IO.Path.ChangeExtension(pstPath, "ocsql.db"));
            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(LogLevel.NormalPriority, string.Format("Looking for ocsql.db at {0}, exists: {1}", databasePath, System.IO.File.Exists(databasePath)));
            m_pop3AccountOOM = pop3Account;
            try
            {
                // There are three outcomes. If a pending profile file exists, its settings are
                // migrated into the database. If only the database exists, it is opened. If
                // neither exists, the method reports success without opening anything. An empty
                // install location, or an exception, yields false.
                if (!String.IsNullOrEmpty(Zaltavex.OutlookConnectorStorage.ConnectorSettings.Instance.InstallLocation))
                {
                    // The profile file sits at InstallLocation\Profiles\<Outlook profile
                    // name>.zaltavexosp.
                    string configFile = String.Format(@"{0}\Profiles\{1}.zaltavexosp", Zaltavex.OutlookConnectorStorage.ConnectorSettings.Instance.InstallLocation, pop3Account.ProfileName);
                    if (System.IO.File.Exists(configFile))
                    {
                        // Use profile config file as a settings source... migrate old db
                        success = InitializeAndOpenDatabase(databasePath);
                        if (success)
                        {
                            // Settings are loaded from the database before ParseProfileFile runs,
                            // so values from the profile file override the stored ones and are
                            // persisted by the Save further down.
                            ConnectorSettings.Instance.Initialize(m_database);
                            ConnectorSettings.Instance.Load();

                            SynchronizationDriver.Instance.Initialize(m_database);
                            com.RootObjectsManagerOOM.Instance.Database = m_database;
                            com.RootObjectsManagerOOM.Instance.TempFolderSet = true;
                            m_folderCache = new FolderCache(m_database);

                            string outPassword;
                            ParseProfileFile(configFile, out outPassword);
                            try
                            {
#pragma warning disable CS0612 // Type or member is obsolete
                                // The outgoing password from the profile file becomes the SMTP
                                // password, and the SMTP port is taken from the server SMTP port
                                // setting.
                                m_pop3AccountOOM.SMTPPassword = outPassword;
                                m_pop3AccountOOM.SMTPPort = ConnectorSettings.Instance.ServerSmtpPort;
                                if (ConnectorSettings.Instance.ServerSmtpPort == ConnectorSettings.Instance.SmtpPort && ConnectorSettings.Instance.SmtpPort > 5000)
                                {
                                    m_pop3AccountOOM.SMTPServer = "127.0.0.1";
                                    m_pop3AccountOOM.SMTPSecureConnection = Zaltavex.OutlookConnectorTools.Account.AccSecureType.None;
                                }
                                else
                                {
                                    m_pop3AccountOOM.SMTPServer = Zaltavex.OutlookConnectorStorage.ConnectorSettings.Instance.Hostname;
                                    m_pop3AccountOOM.SMTPName = Zaltavex.OutlookConnectorStorage.ConnectorSettings.Instance.Email;
                                    // SSL/TLS wins when SmtpUseSsl is true. Otherwise STARTTLS is
                                    // used when the SMTP line security is StartTls, and no
                                    // security for any other level.
                                    m_pop3AccountOOM.SMTPSecureConnection = (Zaltavex.OutlookConnectorStorage.ConnectorSettings.Instance.SmtpUseSsl == true ?
                                        Zaltavex.OutlookConnectorTools.Account.AccSecureType.SSL_TLS :
                                        (
                                            Zaltavex.OutlookConnectorStorage.ConnectorSettings.Instance.SmtpLineSecurityLevel == ConnectorSettings.LineSecurity.StartTls ?
                                            Zaltavex.OutlookConnectorTools.Account.AccSecureType.STARTTLS :
                                            Zaltavex.OutlookConnectorTools.Account.AccSecureType.None
                                        ));
                                }
                                // Both branches end with plain-text SMTP authentication before the
                                // account is saved.
                                m_pop3AccountOOM.SMTPServerAuthenticationType = Zaltavex.OutlookConnectorTools.Account.AccAuthType.PlainText;

#pragma warning restore CS0612 // Type or member is obsolete

                                m_pop3AccountOOM.Save();
                                // Lets pending Windows messages be processed after the Outlook
                                // account has been saved.
                                Application.DoEvents();
                            }
                            catch (System.Exception e)
                            {
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteException("Unable to save SMTP password", e);
                            }

                            SetDefaultPop3PasswordOOM();

                            // Persists the merged settings, then deletes the profile file, so
                            // later starts find no file and take the existing-database branch
                            // instead of migrating again.
                            ConnectorSettings.Instance.Save();
                            ConnectorSettings.Instance.Update();
                            Logger.Instance.Enabled = true;
                            System.IO.File.Delete(configFile);
                        }
                    }
                    else if (System.IO.File.Exists(databasePath))
                    {
                        // Same initialization sequence as the migration branch, but without
                        // parsing the profile or reconfiguring SMTP. It still applies the
                        // placeholder POP3 password.
                        success = InitializeAndOpenDatabase(databasePath);
                        if (success)
                        {
                            com.RootObjectsManagerOOM.Instance.Database = m_database;
                            com.RootObjectsManagerOOM.Instance.TempFolderSet = true;
                            ConnectorSettings.Instance.Initialize(m_database);
                            ConnectorSettings.Instance.Load();

                            SynchronizationDriver.Instance.Initialize(m_database);
                            m_folderCache = new FolderCache(m_database);
                            ConnectorSettings.Instance.Update();

                            SetDefaultPop3PasswordOOM();
                        }
                    }
                    else
                    {
                        // Reports success without opening a database, so m_database and
                        // m_folderCache keep their earlier values, which are null on a first run.
                        // CreateDatabaseAndSettings is the method here that creates the database
                        // from the PST path.
                        success = true;
                    }
                }
                else
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("Unable to get install location, it's empty"));
                }
            }
            catch (System.Exception e)
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("Unable to get install location: {0}\n{1}", e.Message, e.StackTrace));
            }
            return success;
        }
        /// <summary>
        /// Acts only on an account whose POP3 user name is exactly "Connector", giving it the fixed
        /// placeholder password with remember-password on. Save failures are logged and swallowed.
        /// </summary>
        private void SetDefaultPop3PasswordOOM()
        {
            try
            {
                if (m_pop3AccountOOM.POP3Name == "Connector")
                {
                    m_pop3AccountOOM.POP3RememberPassword = true;
                    m_pop3AccountOOM.POP3Password = "AnyPassword";
                    m_pop3AccountOOM.Save();
                }
            }
            catch (System.Exception e)
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteException("Unable to save POP3 password", e);
            }
        }

        /// <summary>
        /// Both clients must already be constructed, as InitializeOOM does, or this throws.
        /// </summary>
        private void StartImapClients()
        {
            this.m_asyncIMAPClient.Start();
            this.m_syncIMAPClient.Start();
        }

        /// <summary>
        /// Used when going offline and during ShutDown. The clients are stopped but not disposed;
        /// Dispose releases them.
        /// </summary>
        private void StopImapClients()
        {
            if (this.m_asyncIMAPClient != null)
                this.m_syncIMAPClient.Stop();
            if (this.m_asyncIMAPClient != null)
                this.m_asyncIMAPClient.Stop();
        }

        /// <summary>
        /// POP3 server initialization.
        /// </summary>
        private void InitializePop3Server()
        {
            // The port is set before Start so the server listens on the configured port. Each sync
            // request it raises turns into a priority item sync through OnInstanceSyncRequest, and
            // ShutDown removes that handler.
            Pop3Server.Instance.Port = ConnectorSettings.Instance.Pop3Port;
            Pop3Server.Instance.Start();
            Pop3Server.Instance.SyncRequest += new Zaltavex.OutlookConnectorCommunication.PopServer.SyncRequestOccured(OnInstanceSyncRequest);
        }

        /// <summary>
        /// SMTP server initialization.
        /// </summary>
        private void InitializeSmtpServer()
        {
            // Port is the local listening port and ServerPort is the upstream server's SMTP port;
            // both come from settings. SMTP sync requests share the POP3 handler, so they also
            // queue a priority item sync.
            SmtpServer.Instance.Port = ConnectorSettings.Instance.SmtpPort;
            SmtpServer.Instance.ServerPort = ConnectorSettings.Instance.ServerSmtpPort;
            SmtpServer.Instance.Start();
            SmtpServer.Instance.SyncRequest += new Zaltavex.OutlookConnectorCommunication.SmtpServer.SmtpRequestOccured(OnInstanceSyncRequest);
        }

        /// <summary>
        /// Synchronization initialization.
        /// </summary>
        private void InitializeSync()
        {
            // Needs the database, both IMAP clients, the loader, the Outlook request queue and the
            // item manager, which is why InitializeOOM calls it only after creating all of them.
            m_folderSync = new FolderSync(m_database, m_syncIMAPClient, m_loader, ConnectorSettings.Instance.ServerWins);
            m_itemSync = new ItemSync(this, m_loader, m_database, m_syncIMAPClient, m_asyncIMAPClient, m_outlookRequestQueue, m_itemManager);
            m_signatureSync = new SignatureSync();

            // The initial mode comes from UseOutlookSyncTime. The folder-structure timer is
            // started in either mode.
            SwitchSyncTimer(ConnectorSettings.Instance.UseOutlookSyncTime ? TimerType.Outlook : TimerType.Sync);
            StartFolderSyncTimer();
        }

        /// <summary>
        /// The first call starts whichever mode is requested. Later calls act only when the mode
        /// really changes, and a request for the current mode does nothing. Example: going from
        /// Sync to Outlook stops and disposes the priority and standard timers and records Outlook.
        /// </summary>
        public void SwitchSyncTimer(TimerType type)
        {
            lock (Locker)
            {
                if (m_currentTimerType.HasValue)
                {
                    switch (type)
                    {
                        case TimerType.Outlook:
                            if (m_currentTimerType.Value == TimerType.Sync)
                            {
                                StopSyncTimer();
                                StartOutlookSyncTimer();
                                m_currentTimerType = TimerType.Outlook;
                            }
                            break;
                        case TimerType.Sync:
                            if (m_currentTimerType.Value == TimerType.Outlook)
                            {
                                StopUseOutlookSyncTimer();
                                StartSyncTimer();
                                m_currentTimerType = TimerType.Sync;
                            }
                            break;
                    }
                }
                else
                {
                    switch (type)
                    {
                        case TimerType.Outlook:
                            StartOutlookSyncTimer();
                            m_currentTimerType = TimerType.Outlook;
                            break;
                        case TimerType.Sync:
                            StartSyncTimer();
                            m_currentTimerType = TimerType.Sync;
                            break;
                    }
                }
            }
        }

        private void StartOutlookSyncTimer()
        {
        }

        private void StopUseOutlookSyncTimer()
        {
        }

        /// <summary>
        /// Creates and launches synchronization timers.
        /// </summary>
        private void StartSyncTimer()
        {
            // Timers are created only when null, so repeated calls neither duplicate Elapsed
            // subscriptions nor reset running timers. Intervals are minutes converted to
            // milliseconds, for example 5 becomes 5*60*1000 = 300000. Timer.AutoReset defaults to
            // true, so each tick repeats.
            if (m_syncPriorityTimer == null)
            {
                m_syncPriorityTimer = new System.Timers.Timer();
                m_syncPriorityTimer.Elapsed += OnSyncPriorityTimerElapsed;
                m_syncPriorityTimer.Enabled = true;
                m_syncPriorityTimer.Interval = ConnectorSettings.Instance.SynchronizePrioritySyncInterval * 60 * 1000;
            }

            if (m_syncStandardTimer == null)
            {
                m_syncStandardTimer = new System.Timers.Timer();
                m_syncStandardTimer.Elapsed += OnSyncStandardTimerElapsed;
                m_syncStandardTimer.Enabled = true;
                m_syncStandardTimer.Interval = ConnectorSettings.Instance.SynchronizeStandardSyncInterval * 60 * 1000;
            }
        }

        /// <summary>
        /// Disables and releases synchronization timers.
        /// </summary>
        private void StopSyncTimer()
        {
            // The handler is detached before disposal and the field nulled, so a later
            // StartSyncTimer builds fresh timers. An Elapsed callback already running on the
            // thread pool can still finish afterwards.
            if (m_syncPriorityTimer != null)
            {
                m_syncPriorityTimer.Elapsed -= OnSyncPriorityTimerElapsed;
                m_syncPriorityTimer.Dispose();
                m_syncPriorityTimer = null;
            }

            if (m_syncStandardTimer != null)
            {
                m_syncStandardTimer.Elapsed -= OnSyncStandardTimerElapsed;
                m_syncStandardTimer.Dispose();
                m_syncStandardTimer = null;
            }
        }

        /// <summary>
        /// Launch timer that provides synchronization of base folders.
        /// </summary>
        private void StartFolderSyncTimer()
        {
            // Unlike StartSyncTimer, this replaces any existing folder timer. A call always
            // restarts the countdown with the current SynchronizeFolderStructureInterval.
            if (m_folderSyncTimer != null)
            {
                StopFolderSyncTimer();
            }

            m_folderSyncTimer = new System.Timers.Timer();
            m_folderSyncTimer.Elapsed += OnFolderSyncTimerElapsed;
            m_folderSyncTimer.Enabled = true;
            m_folderSyncTimer.Interval = ConnectorSettings.Instance.SynchronizeFolderStructureInterval * 60 * 1000;
        }

        /// <summary>
        /// Disable and release timer that provides synchronization of base folders.
        /// </summary>
        private void StopFolderSyncTimer()
        {
            if (m_folderSyncTimer != null)
            {
                m_folderSyncTimer.Stop();
                m_folderSyncTimer.Elapsed -= OnFolderSyncTimerElapsed;
                m_folderSyncTimer.Dispose();
                m_folderSyncTimer = null;
            }
        }

        /// <summary>
        /// Creates queue of incoming or processed requests.
        /// </summary>
        private void CreateQueues()
        {
            // Both events start unsignalled, and NewItemAdded on each queue sets the matching
            // event so the corresponding loop wakes on every enqueue.
            m_waitForRequest = new AutoResetEvent(false);
            m_waitForOutlookRequest = new AutoResetEvent(false);

            m_requestQueue = new Requests.RequestQueue();
            m_requestQueue.NewItemAdded += new QueueEventDelegate(OnRequestQueueNewItemAdded);
            m_outlookRequestQueue = new FolderBasedQueue<IRequest>();
            m_outlookRequestQueue.NewItemAdded += OnOutlookRequestQueueNewItemAdded;

        }

        /// <summary>
        /// Releases queue of incoming or processed requests.
        /// </summary>
        private void DestroyQueues()
        {
            // Called from Dispose. The request queue is closed and the Outlook queue sealed before
            // their handlers are detached.
            if (m_requestQueue != null)
            {
                m_requestQueue.Close();
                m_requestQueue.NewItemAdded -= OnRequestQueueNewItemAdded;
            }

            if (m_outlookRequestQueue != null)
            {
                m_outlookRequestQueue.Seal();
                m_outlookRequestQueue.NewItemAdded -= OnOutlookRequestQueueNewItemAdded;
            }
        }

        #region Private events


        private void OnOutlookRequestQueueNewItemAdded(object sender, EventArgs args)
        {
            m_waitForOutlookRequest.Set();
        }
        /// <summary>
        /// Handles event send by queue when new item is inserted.
        /// Notifies loop that thread should check for new items.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnRequestQueueNewItemAdded(object sender, EventArgs args)
        {
            m_waitForRequest.Set();
        }
        #endregion

        /// <summary>
        /// It creates objectst that are needed by syncer. Giving away, these objects are from OOM.
        /// </summary>
        public void InitializeOOM()
        {
            m_loader = com.RootObjectsManagerOOM.Instance.Loader;
            m_itemManager = com.RootObjectsManagerOOM.Instance.ItemManager;
            // Items whose ignore period expires in the item manager come back as IntegrityCheck
            // requests.
            m_itemManager.ItemExpired += OnItemIntegrityCheckFailed;

            CreateQueues();

            this.m_asyncIMAPClient = new Zaltavex.OutlookConnectorCommunication.Imap.ImapClient(OutlookConnectorCommunication.Imap.ImapClient.ClientMode.Asynchronous);
            this.m_syncIMAPClient = new Zaltavex.OutlookConnectorCommunication.Imap.ImapClient(OutlookConnectorCommunication.Imap.ImapClient.ClientMode.Synchronous);


            bool isOffline;

            try
            {
                // If the session's offline flag cannot be read, the connector proceeds as if
                // online.
                isOffline = RootObjectsManagerOOM.Instance.Session.Offline;
                OfflineStateChange();
            }
            catch (System.Exception e)
            {
                DoLog(LogLevel.Error, e.Message);
                isOffline = false;
            }

            // Brings the IMAP clients and the request queue into the state matching the offline
            // flag read above.
            if (!isOffline)
            {
                this.StartImapClients();
                m_requestQueue.Open();
            }
            else
            {
                this.StopImapClients();
                m_requestQueue.Close();
            }
            m_readReceiptsSender = new ReadReceiptsSender(m_database, m_loader);

            InitializeSync();

            // worker loops
            base.AddWorkerThreadHandlers("INCREQ_PROC", new DoWorkerThreadHandler(DoIncomingRequestProcessor));
            base.AddWorkerThreadHandlers("OU_CONTROLL", new DoWorkerThreadHandler(DoOutlookController));

            InitializePop3Server();
            InitializeSmtpServer();
            // Provisions are initialized in every case but started only when online.
            // OfflineStateChange stops or starts them on later transitions.
            ProvisionsManager.Instance.Initialize(this, m_database);
            if (!isOffline)
            {
                ProvisionsManager.Instance.Start();
            }
        }

        private void OnItemIntegrityCheckFailed(object sender, ItemIntegrityCheckEventArgs e)
        {
            // The expired item is checked again in CallIntegrityCheck, on the request thread, not
            // on the item manager's thread.
            EnqueueRequest(new IntegrityCheck(e.Item));
        }

        /// <summary>
        /// Refreshes settings controled by options dialog.
        /// </summary>
        public void RefreshSettings()
        {
            // Applies only in Sync mode, and the folder-structure interval is refreshed only in
            // that branch as well. Each interval is reassigned only when it changed, because
            // setting Interval on an enabled System.Timers.Timer restarts its countdown. Example:
            // priority moving from 5 to 10 minutes compares 600000 with 300000 and resets that
            // timer, while an unchanged standard timer keeps counting.
            if (!ConnectorSettings.Instance.UseOutlookSyncTime)
            {
                if (ConnectorSettings.Instance.SynchronizePrioritySyncInterval * 60 * 1000 != m_syncPriorityTimer.Interval)
                {
                    m_syncPriorityTimer.Interval = ConnectorSettings.Instance.SynchronizePrioritySyncInterval * 60 * 1000;
                }

                if (ConnectorSettings.Instance.SynchronizeStandardSyncInterval * 60 * 1000 != m_syncStandardTimer.Interval)
                {
                    m_syncStandardTimer.Interval = ConnectorSettings.Instance.SynchronizeStandardSyncInterval * 60 * 1000;
                }

                if (ConnectorSettings.Instance.SynchronizeFolderStructureInterval * 60 * 1000 != m_folderSyncTimer.Interval)
                {
                    m_folderSyncTimer.Interval = ConnectorSettings.Instance.SynchronizeFolderStructureInterval * 60 * 1000;
                }
            }
        }

        #region Public methods

        public ILoader GetLoader()
        {
            return m_loader;
        }

        public Database GetDatabase()
        {
            return m_database;
        }

        public ReadReceiptsSender GetReadReceiptSender()
        {
            return m_readReceiptsSender;
        }

        /// <summary>
        /// Safe to call repeatedly. After it runs, GetSettingsCount returns 0, and methods that
        /// dereference the database need a new InitializeAndOpenDatabase first.
        /// </summary>
        public void DestroyDatabase()
        {
            if (m_database != null)
            {
                m_database.Close();
                m_database = null;
            }
        }

        public void DeleteDB()
        {
            // The database is opened before DeleteDB is called on it, and m_database must not be
            // null here.
            m_database.Open();
            m_database.DeleteDB();
        }


        public void ShutDown()
        {
            // The abort flag is raised first so both loops exit at their next check.
            m_abort = true;
            ProvisionsManager.Instance.Stop();
            ProvisionsManager.Instance.Destroy();
            // Closes and seals both queues and signals both wake events, so loops blocked in
            // WaitAny see m_abort at once instead of after up to a second.
            ReleaseQueues();

            // Timers are stopped so they no longer raise sync requests, then the folder and item
            // sync helpers are stopped.
            StopFolderSyncTimer();
            DoLog(LogLevel.DebugPriority, "Stop folder sync");
            if (m_folderSync != null)
            {
                m_folderSync.Stop();
            }

            StopSyncTimer();
            DoLog(LogLevel.DebugPriority, "Stop item sync");
            if (m_itemSync != null)
            {
                m_itemSync.Stop();
            }

            DoLog(LogLevel.DebugPriority, "Stop master core");
            // Stops the base worker threads before the IMAP clients and local servers they may
            // still be using are torn down.
            Stop();

            DoLog(LogLevel.DebugPriority, "Destroying IMAP clients");
            StopImapClients();

            DoLog(LogLevel.DebugPriority, "Stop POP3 server");
            // Each server's handler is removed before the server stops, so no sync request is
            // queued during teardown.
            Pop3Server.Instance.SyncRequest -= OnInstanceSyncRequest;
            Pop3Server.Instance.Stop();

            DoLog(LogLevel.DebugPriority, "Stop SMTP server");
            SmtpServer.Instance.SyncRequest -= OnInstanceSyncRequest;
            SmtpServer.Instance.Stop();

            if (m_itemManager != null)
            {
                m_itemManager.ItemExpired -= OnItemIntegrityCheckFailed;
            }
        }

        /// <summary>
        /// Folders found in neither the cache nor the database impose no restriction. A known
        /// source must allow folder deletion and must not be a ReadOnly or Sent share. An empty
        /// target skips the target check, while a known target must allow adding folders. Lookups
        /// go through FolderCache, so data may be up to one second old.
        /// </summary>
        public bool CanPerformFolderMove(string sourceEntry, string targetEntry)
        {
            Folder sourceFolder = m_folderCache.Get(sourceEntry);
            if (sourceFolder != null)
            {
                if (!sourceFolder.CanDeleteFolder)
                {
                    return false;
                }
            }
            if (sourceFolder != null)
            {
                if (sourceFolder.ShareType == ShareType.ReadOnly || sourceFolder.ShareType == ShareType.Sent)
                {
                    return false;
                }
            }
            if (!string.IsNullOrEmpty(targetEntry))
            {
                Folder targetFolder = m_folderCache.Get(targetEntry);
                if (targetFolder != null)
                {
                    if (!targetFolder.CanAddFolder)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The creator of an item may move it out of a folder that forbids item deletion. Every
        /// mover needs CanAddItem on a known target; unknown folders do not block the move.
        /// </summary>
        public bool CanPerformItemMove(string sourceEntry, string targetEntry, bool userIsCreator)
        {
            Folder sourceFolder = m_folderCache.Get(sourceEntry);
            if (sourceFolder != null)
            {
                if (!sourceFolder.CanDeleteItem && !userIsCreator)
                {
                    return false;
                }
            }

            if (!string.IsNullOrEmpty(targetEntry))
            {
                Folder targetFolder = m_folderCache.Get(targetEntry);
                if (targetFolder != null)
                {
                    if (!targetFolder.CanAddItem)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Unlike the move checks, an unknown folder refuses the file. Only a folder whose default
        /// type is Files accepts one.
        /// </summary>
        public bool CanAddFile(string entry)
        {
            Folder folder = m_folderCache.Get(entry);
            if (folder == null)
            {
                return false;
            }
            return folder.DefaultFolderType == DefaultFolderType.Files;
        }

        /// <summary>
        /// An empty selection counts as downloaded. Otherwise the selection fails as soon as one
        /// item returned by the database is not FullyDownloaded.
        /// </summary>
        public bool ItemsFullyDownloaded(List<string> selectedIds)
        {
            if (selectedIds.Count == 0)
            {
                return true;
            }
            List<Item> items = m_database.GetItemsGlobal(selectedIds);
            foreach (Item item in items)
            {
                if (!item.FullyDownloaded)
                {
                    return false;
                }
            }
            return true;
        }

        public void EnqueueRequest(IRequest request)
        {
            // Timer, server and item-manager callbacks all enqueue from their own threads, and the
            // queue's NewItemAdded event wakes DoIncomingRequestProcessor.
            m_requestQueue.Enqueue(request);
        }

        public void EnqueuePriorityRequest(IRequest request)
        {
            m_requestQueue.EnqueuePriority(request);
        }

        /// <summary>
        /// Gets a folder by id from database.
        /// </summary>
        /// <param name="entryId"></param>
        /// <returns></returns>
        public Folder GetFolderFromEntryId(string entryId)
        {
            // Reads the database directly and bypasses the one-second FolderCache.
            return m_database.GetFolder(entryId);
        }

        /// <summary>
        /// Returns number of settings in database.
        /// </summary>
        /// <returns></returns>
        public int GetSettingsCount()
        {
            // Reports 0 when no database is open, so SettingsIsEmpty is also true before
            // initialization or after DestroyDatabase.
            if (m_database != null)
            {
                return m_database.GetSettingsCount();
            }
            return 0;
        }

        /// <summary>
        /// Returns true if there is nothing in db, false otherwise.
        /// </summary>
        /// <returns></returns>
        public bool SettingsIsEmpty()
        {
            return GetSettingsCount() == 0;
        }

        public void SetFolder(string folderEntryId)
        {
            // Passes the same folder entry id to the Outlook request queue and to both IMAP
            // clients in one step.
            this.m_outlookRequestQueue.SetFolder(folderEntryId);
            this.m_asyncIMAPClient.SetFolder(folderEntryId);
            this.m_syncIMAPClient.SetFolder(folderEntryId);
        }

        public void ThreadPoolOperator(Action action)
        {
            // Despite the name, each call starts a new dedicated background MTA thread through
            // RunThread rather than using the thread pool.
            RunThread(new Thread(new ThreadStart(() => { action.Invoke(); })));
        }

        public void ThreadPoolOperator(Action<Object> action, Object input)
        {
            // A null input makes RunThread call Start() without an argument, and the action then
            // receives null.
            RunThread(new Thread(new ParameterizedThreadStart((s) => { action.Invoke(s); })), input);
        }

        public void OfflineStateChange()
        {
            try
            {
                DoLog(LogLevel.DebugPriority, "Changing status - offline/online");
                // The field is assigned directly from the session's current offline flag. Any
                // exception in either branch is logged and ends the transition part-way.
                m_connectorStatus = RootObjectsManagerOOM.Instance.Session.Offline ? ConnectorStatus.Offline : ConnectorStatus.Online;
                if (m_connectorStatus == ConnectorStatus.Offline)
                {
                    DoLog(LogLevel.DebugPriority, "Changing status - showing dialog");
                    // The offline path closes the request queue so the request loop stops
                    // dequeuing, stops the IMAP clients, suspends updates and provisions, and then
                    // notifies the loader.
                    m_loader.ShowGoingOffline();
                    DoLog(LogLevel.DebugPriority, "Changing status - closing queue");
                    m_requestQueue.Close();
                    DoLog(LogLevel.DebugPriority, "Changing status - destroying imap clients");
                    this.StopImapClients();
                    DoLog(LogLevel.DebugPriority, "Changing status - hiding dialog");
                    m_loader.HideGoingOffline();
                    DoLog(LogLevel.DebugPriority, "Changing status - suspending updates");
                    UpdateManager.Instance.Suspend();
                    DoLog(LogLevel.DebugPriority, "Changing status - suspending provisions");
                    ProvisionsManager.Instance.Stop();
                    m_loader.GoToOffline();
                }
                else
                {
                    // The online path reverses those steps. It enqueues a folder synchronization
                    // only after the queue has been opened again, so changes made while offline
                    // are picked up.
                    m_loader.GoFromOffline();
                    DoLog(LogLevel.DebugPriority, "Changing status - creating imap clients");
                    this.StartImapClients();
                    DoLog(LogLevel.DebugPriority, "Changing status - opening queue");
                    m_requestQueue.Open();
                    DoLog(LogLevel.DebugPriority, "Changing status - resuming updates");
                    UpdateManager.Instance.Resume();
                    DoLog(LogLevel.DebugPriority, "Changing status - resuming provisions");
                    ProvisionsManager.Instance.Start();
                    EnqueueRequest(new FolderSynchronization());
                }
            }
            catch (System.Exception e)
            {
                DoLog(LogLevel.Error, e.Message);
            }
        }


        public void CallFolderSynchronization(FolderSynchronization syncFolder)
        {
            Logger.Instance.WriteLog(string.Format("Folder sync call"));
            // A Full request resynchronizes the whole folder structure, and any other type is
            // handed to FolderSync with the request itself.
            if (syncFolder.FolderSyncType == FolderOperationType.Full)
            {
                m_folderSync.Start();
            }
            else
            {
                m_folderSync.Start(syncFolder);
            }
        }

        #region private loops
        protected void DoOutlookController()
        {
            // The online state is established once on this thread before its loop starts.
            this.OfflineStateChange();
            while (!m_abort)
            {
                try
                {
                    // A sealed queue is treated as empty, so after ShutDown or Dispose the
                    // remaining entries are no longer processed.
                    if (!m_outlookRequestQueue.IsEmpty && !m_outlookRequestQueue.IsSealed)
                    {
                        var request = m_outlookRequestQueue.Dequeue();
                        if (request != null)
                        {
                            DispatchOutlookRequest(request);
                            // Pauses ProcessingSleep milliseconds between Outlook requests. Wait
                            // returns true once stop is signalled, and the loop then ends
                            // immediately.
                            if (m_stopEvt.Wait(ConnectorSettings.Instance.ProcessingSleep))
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        WaitHandle[] waitHandles = new WaitHandle[] { m_stopEvt.WaitHandle, this.m_waitForOutlookRequest };

                        // Sleeps until stop, a new Outlook request, or the 1000 ms cap, whichever
                        // comes first.
                        WaitHandle.WaitAny(waitHandles, this.m_maxWaitForOutlookRequest);

                    }

                }
                catch (System.Exception e)
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("EXCEPTION  DoOutlookController {0} {1}", e.Message, e.StackTrace));
                    // After reporting an error, the loop pauses 250 ms before retrying so a
                    // failure that repeats does not spin; a stop signal during the pause ends the
                    // loop.
                    m_loader.DisplayError(e.Message, e.StackTrace);
                    if (m_stopEvt.Wait(250))
                    {
                        break;
                    }
                }

            }

            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("DoOutlookController abort {0}", m_abort));
            if (m_abort == true)
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("DoOutlookController terminated"));
            }
        }
        protected void DoIncomingRequestProcessor()
        {
            try
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("Checking DB consistency"));
                // The consistency check runs before the initial-run check and before any request
                // is processed, so the database reflects items deleted while the connector was
                // closed.
                CheckDBConsistenceOOM();

                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("Checking initial run"));
                // A failed initial check shows a message box and ends this thread. The queue is
                // then never drained for the rest of the session.
                if (!CheckInitialRun())
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("Checking initial run failed"));
                    m_loader.ShowMessageBox("Critical error", "Sync is terminating");
                    return;
                }

                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("Starting INC_REQ thread"));
                while (!m_abort)
                {
                    try
                    {
                        // A closed queue, for example while offline, is handled like an empty one,
                        // and the loop idles in one-second waits.
                        if (!m_requestQueue.IsEmpty && m_requestQueue.IsOpened)
                        {
                            // Done once, on the first request while the queue is open. If
                            // expiration checking is enabled and the sync IMAP client reports an
                            // expired password, the loop pauses ProcessingSleep, asks the GUI to
                            // change the password and clears the flag. The request is still
                            // processed afterwards.
                            if (m_serverRequestPassChangeFirstControl && !ConnectorSettings.Instance.IsServerPasswordExpirationDisabled &&
                                m_syncIMAPClient.IsPasswordExpired)
                            {
                                if (m_stopEvt.Wait(ConnectorSettings.Instance.ProcessingSleep))
                                {
                                    break;
                                }

                                ServiceProvider.Instance.GuiProvider.ChangePasswordExpired();
                                m_serverRequestPassChangeFirstControl = false;
                            }

                            // DispatchRequest may pull further requests off this queue while it
                            // batches HandleEvent entries.
                            IRequest request = m_requestQueue.Dequeue();
                            if (request != null)
                            {
                                Logger.Instance.WriteLog(LogLevel.DebugPriority, "Dispatching request");
                                DispatchRequest(request);
                            }
                        }
                        else
                        {
                            WaitHandle[] waitHandles = new WaitHandle[] { m_stopEvt.WaitHandle, this.m_waitForRequest };
                            WaitHandle.WaitAny(waitHandles, this.m_maxWaitForRequest);
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        // ThreadAbortException is raised again automatically at the end of its
                        // catch block, so catching it only logs before the thread unwinds.
                        Logger.Instance.WriteLog("Incoming queue is being aborted");
                    }
                    catch (Exception ex)
                    {
                        // Other errors are shown to the user only when not shutting down, and the
                        // loop continues with the next request.
                        if (!m_abort)
                        {
                            Logger.Instance.WriteLog(string.Format("EXCEPTION  DoIncomingRequestProcessor {0} {1}", ex.Message, ex.StackTrace));
                            m_loader.DisplayError(ex.Message, ex.StackTrace);
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                Logger.Instance.WriteLog("Incoming queue is being aborted");
            }
            catch (Exception ex)
            {
                if (!m_abort)
                {
                    Logger.Instance.WriteLog(string.Format("EXCEPTION  DoIncomingRequestProcessor {0} {1}", ex.Message, ex.StackTrace));
                    m_loader.DisplayError(ex.Message, ex.StackTrace);
                }
            }

            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("DoIncomingRequestProcessor abort {0}", m_abort));
            if (m_abort == true)
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("DoIncomingRequestProcessor terminated"));
            }
        }
        #endregion

        #endregion

        #region Private methods

        private void RunThread(Thread threadPool)
        {
            RunThread(threadPool, null);
        }

        private void RunThread(Thread threadPool, Object inputArgs)
        {
            // The thread runs as a background thread so it cannot keep the process alive. Every
            // such thread gets the same name.
            threadPool.SetApartmentState(ApartmentState.MTA);
            threadPool.IsBackground = true;
            threadPool.Name = "Batch operator";
            // A null input starts the thread without an argument, which suits ThreadStart
            // delegates.
            if (inputArgs == null)
            {
                threadPool.Start();
            }
            else
            {
                threadPool.Start(inputArgs);
            }
        }
        /// <summary>
        /// Unlike DestroyQueues, this keeps the NewItemAdded handlers attached. It also sets both
        /// wake events so waiting loops return at once and observe m_abort.
        /// </summary>
        private void ReleaseQueues()
        {
            if (m_requestQueue != null)
            {
                m_requestQueue.Close();
            }

            if (this.m_waitForRequest != null)
            {
                this.m_waitForRequest.Set();
            }

            if (m_outlookRequestQueue != null)
            {
                m_outlookRequestQueue.Seal();
            }

            if (this.m_waitForOutlookRequest != null)
            {
                this.m_waitForOutlookRequest.Set();
            }
        }

        #region Privates events for synchronization

        private void OnSyncPriorityTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // A priority tick queues a Priority item sync, which CallItemSynchronization passes to
            // ItemSync as PrioritySync.
            EnqueueRequest(new ItemSynchronization(ItemSynchronization.SyncType.Priority));
        }

        /// <summary>
        /// This event is called when syncronization timer elapse. It enqueues items synchronization request.
        /// </summary>
        /// <param name="sender">Event parameter.</param>
        /// <param name="e">Event parameter.</param>
        private void OnSyncStandardTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            EnqueueRequest(new ItemSynchronization(ItemSynchronization.SyncType.Standard));
        }

        /// <summary>
        /// It is raised when a synccome event is detected - "SYNCCOME sync".
        /// </summary>
        /// <param name="sender">Event parameter</param>
        /// <param name="e">Event parameter</param>
        private void OnInstanceSyncRequest(object sender, EventArgs e)
        {
            // POP3 and SMTP server sync requests share this handler and always request a priority
            // item sync.
            EnqueueRequest(new ItemSynchronization(ItemSynchronization.SyncType.Priority));
        }

        /// <summary>
        /// This event is called when syncronization timer elapse. It enqueues subfolders synchronization request.
        /// </summary>
        /// <param name="sender">Event parameter.</param>
        /// <param name="e">Event parameter.</param>
        private void OnFolderSyncTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Uses the parameterless FolderSynchronization, which CallFolderSynchronization passes
            // to FolderSync according to its FolderSyncType.
            EnqueueRequest(new FolderSynchronization());
        }
        #endregion

        #region Private small methods

        /// <summary>
        /// Dispatch request from queue and starts proper action.
        /// </summary>
        /// <param name="request">Request to dispatch.</param>
        private void DispatchRequest(IRequest request)
        {
            // Types are tested in order, and a request of any other type is dropped without
            // notice.
            if (request is FolderSynchronization)
            {
                CallFolderSynchronization((FolderSynchronization)request);
            }
            else if (request is ItemSynchronization)
            {
                CallItemSynchronization((ItemSynchronization)request);
            }
            else if (request is PropertySynchronization)
            {
                CallPropertySynchronization((PropertySynchronization)request);
            }
            else if (request is ItemCopy)
            {
                CallItemCopy((ItemCopy)request);
            }
            else if (request is HandleEvent)
            {
                // CallHandleEvent drains up to 20 more queued requests into one batch and returns
                // the non-event requests it took. They are dispatched here so none are lost; the
                // returned list never contains a HandleEvent, so this recursion goes one level
                // deep.
                List<IRequest> filteredList = this.CallHandleEvent((HandleEvent)request);
                foreach (IRequest filteredRequest in filteredList)
                {
                    DispatchRequest(filteredRequest);
                }
            }
            else if (request is Unsubscribe)
            {
                this.CallUnsubscribe((Unsubscribe)request);
            }
            else if (request is ClearIgnoreList)
            {
                this.CallClearIgnoreList((ClearIgnoreList)request);
            }
            else if (request is IntegrityCheck)
            {
                CallIntegrityCheck((IntegrityCheck)request);
            }
            else if (request is Requests.ApplyThreshold)
            {
                CallApplyThreshold((Requests.ApplyThreshold)request);
            }
        }

        private void DispatchOutlookRequest(IRequest request)
        {
            // Only OutlookControllerAction requests are acted on, and anything else taken from the
            // Outlook queue is discarded.
            if (request is OutlookControllerAction)
            {
                CallOutlookControllerAction((OutlookControllerAction)request);
            }
        }

        private void ProcessReason(Item item)
        {
            // Only failed items with a parent folder and one of these five reasons are recorded as
            // ignored. Other reasons, such as MessageAlreadyDeleted, are not recorded here.
            if (item.CurrentItemState == ItemState.Failed)
            {
                if (item.ParentFolder != null)
                {
                    switch (item.FailReason)
                    {
                        case ItemFailReason.MessageTooLarge:
                        case ItemFailReason.TooManyRecipients:
                        case ItemFailReason.PermissionChange:
                        case ItemFailReason.ModifyingMessage:
                        case ItemFailReason.CorruptedMessage:
                            AddObjectToIgnored(item);
                            break;
                    }
                }
            }
        }

        private void AddObjectToIgnored(Item item)
        {
            // Null-safe: nothing is recorded when the item or its folder is missing. The ignored
            // entry is keyed by the item's EntryID, together with its fail reason.
            Folder folder = item?.ParentFolder;
            if(item != null && folder != null)
            {
                m_database.AddIgnoredEntry(folder, item.EntryID, item.FailReason);
                DoLog(LogLevel.NormalPriority, $"Item (id: {item.EntryID}, folder: {folder.DisplayName}) cannot be synced to the server. Reason: {item.FailReason.ToString()}");     
            }
        }

        /// <summary>
        /// Call actions with items synchronized by Outlook controller thread.
        /// </summary>
        /// <param name="Action">Action holding the synchronized items and the type of operation.</param>
        private void CallOutlookControllerAction(OutlookControllerAction Action)
        {
            try
            {
                // RemoteAdd and RemoteUpdate report items appended to or updated on the server.
                // The default branch writes downloaded items into Outlook.
                switch (Action.AType)
                {
                    case OutlookControllerAction.ActionType.RemoteAdd:
                        {
                            foreach (Item it in Action.SyncedItems)
                            {
                                if (it.CurrentItemState == ItemState.Failed)
                                {
                                    m_itemSync.ItemFailed(it, ItemSyncTaskFailureCode.ItemAppendFailed);
                                    ProcessReason(it);
                                    continue;

                                }
                                // Only items that received a positive server UID are saved, but
                                // every non-failed item is reported completed to ItemSync.
                                if (it.Uid > 0)
                                {
                                    m_database.AddItem(it);
                                }
                                m_itemSync.ItemCompleted(it);
                            }
                        }
                        break;
                    case OutlookControllerAction.ActionType.RemoteUpdate:
                        {
                            foreach (Item it in Action.SyncedItems)
                            {
                                if (it.CurrentItemState == ItemState.Failed)
                                {
                                    m_itemSync.ItemFailed(it, ItemSyncTaskFailureCode.ItemAppendUpdateFailed);
                                    ProcessReason(it);
                                    continue;
                                }
                                if (it.Uid > 0)
                                {
                                    m_database.UpdateItem(it);
                                }
                                m_itemSync.ItemCompleted(it);
                            }
                        }
                        break;
                    default:
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("REQUEST to add items: {0}", Action.SyncedItems.Count));
                            foreach (Item it in Action.SyncedItems)
                            {
                                // Captured before AddItem runs, so the existing database row can
                                // still be found by its previous id if the write assigns a new
                                // one.
                                bool isAdd = string.IsNullOrEmpty(it.EntryID);
                                string oldEntryId = it.EntryID;
                                if (it.CurrentItemState == ItemState.Failed)
                                {
                                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("Outlook controller action - processing Failure"));
                                    // A failed download is ignored by its server UID, not by its
                                    // entry id, and the failure is reported with a code mapped
                                    // from the item's fail reason.
                                    m_database.AddIgnoredEntry(it.ParentFolder, it.Uid);
                                    switch (it.FailReason)
                                    {
                                        case ItemFailReason.MessageTooLarge:
                                            m_itemSync.ItemFailed(it, ItemSyncTaskFailureCode.MessageTooLarge);
                                            break;
                                        case ItemFailReason.MessageAlreadyDeleted:
                                            /* entry id was empty, so it means that is was not added - how is it possible it was deleted already?! */
                                            m_itemSync.ItemFailed(it, ItemSyncTaskFailureCode.MessageAlreadyDeleted);
                                            break;
                                        default:
                                            m_itemSync.ItemFailed(it, ItemSyncTaskFailureCode.ItemDownloadFailed);
                                            break;

                                    }
                                    continue;
                                }
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("Outlook controller action default 0 (start) {0}", it.Uid));
                                if (!isAdd)
                                {
                                    /*
                                     * update
                                     * - ignore item!
                                     */
                                    m_itemManager.PushIgnoredEntryId(new OutlookConnectorAddIn.Tools.ExpirableItem(it));
                                    if (m_itemManager.AddItem(it))
                                    {
                                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("Outlook controller action default 1 (adding item) {0}", it.Uid));
                                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Adding item {0}, {1} in folder {2}", it.EntryID, it.Uid, it.ParentFolder.FullPath));
                                        m_database.UpdateItem(it, oldEntryId);
                                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("Outlook controller action default 2 (item added) {0}", it.Uid));
                                        m_itemSync.ItemCompleted(it);
                                    }
                                    else
                                    {
                                        // When the Outlook write fails, the UID is ignored, the
                                        // folder's ignored-item notification is raised, and
                                        // ItemSync gets AddingItemToOutlookFailed.
                                        m_database.AddIgnoredEntry(it.ParentFolder, it.Uid);
                                        NotificationCenter.Instance.ItemIgnored(it.ParentFolder);
                                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("Outlook controller action default 2 (item failed, ignoring). Uid = {0}, IWid = {1} in the folder {2}", it.Uid, it.IWId, it.ParentFolder.FullPath));
                                        m_itemSync.ItemFailed(it, ItemSyncTaskFailureCode.AddingItemToOutlookFailed);
                                    }

                                }
                                else
                                {
                                    /*
                                     * add
                                     */
                                    if (m_itemManager.AddItem(it))
                                    {
                                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("Outlook controller action default 1 (adding item) {0}", it.Uid));
                                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Adding item {0}, {1} in folder {2}", it.EntryID, it.Uid, it.ParentFolder.FullPath));
                                        m_itemSync.ItemCompleted(it);

                                        // A single-item FastAddItemAndSetPermissions batch is
                                        // created and flushed at once, storing the new item in the
                                        // database after it has been reported completed.
                                        Zaltavex.OutlookConnectorCore.Core.FastDatabase.FastAddItemAndSetPermissions queue = new OutlookConnectorCore.Core.FastDatabase.FastAddItemAndSetPermissions(m_database, 10);
                                        queue.Add(it);
                                        queue.Flush();

                                        it.Clean();
                                    }
                                    else
                                    {
                                        m_database.AddIgnoredEntry(it.ParentFolder, it.Uid);
                                        NotificationCenter.Instance.ItemIgnored(it.ParentFolder);
                                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("Outlook controller action default 2 (item failed, ignoring). Uid = {0}, IWid = {1} in the folder {2}", it.Uid, it.IWId, it.ParentFolder.FullPath));
                                        m_itemSync.ItemFailed(it, ItemSyncTaskFailureCode.AddingItemToOutlookFailed);
                                    }


                                }
                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("Outlook controller action default 3 (end) {0}", it.Uid));
                            }
                        }
                        break;
                }
            }
            catch (System.Exception e)
            {

                DoLog(LogLevel.Error, string.Format("Exception in CallOutlookControllerAction {0}", e.Message));
                // The error is rethrown after logging so DoOutlookController reports it. The
                // finally block still cleans every item in the action, whether it succeeded or
                // not.
                throw;
            }
            finally
            {
                foreach (Item it in Action.SyncedItems)
                {
                    it.Clean();
                }
            }
        }

        private void CallApplyThreshold(Requests.ApplyThreshold threshold)
        {
            try
            {
                // Full threshold mode and the message threshold select which partly downloaded
                // items the database returns. Each one gets a forced PropertySynchronization.
                // Example: three items produce three requests and a notification formatted with 3.
                bool fullThresholdSettings = ConnectorSettings.Instance.DownloadThresholdSettings == Zaltavex.OutlookConnectorStorage.ConnectorSettings.ThresholdSettings.Full;
                int messageThreshold = ConnectorSettings.Instance.MessageSyncThreshold;
                var partFullys = m_database.GetNotDownloadedItems(fullThresholdSettings, messageThreshold);
                if (partFullys.Count > 0)
                {
                    NotificationCenter.Instance.AddNotificationLog(new NotificationLog(Setup.Core.Tools.SafeStringFormat(Localizer.Instance.GetText("NOTIFICATION_INFO_APPLY_THRESHOLD", false), partFullys.Count), null, NotificationLog.NotificationTypes.Type_Information));
                    foreach (var item in partFullys)
                    {
                        EnqueueRequest(new PropertySynchronization(item, true));
                    }
                }
                else
                {
                    NotificationCenter.Instance.AddNotificationLog(new NotificationLog(Localizer.Instance.GetText("NOTIFICATION_INFO_APPLY_THRESHOLD_NONE", false), null, NotificationLog.NotificationTypes.Type_Information));
                }
            }
            catch (System.Exception e)
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteException("Unable to apply threshold", e);
            }
        }

        private void CallIntegrityCheck(IntegrityCheck request)
        {
            try
            {
                bool changeFound = false;
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("[INTEGRITY CHECK] triggered"));
                OutlookConnectorAddIn.Tools.ExpirableItem expiredItem = request.Item;
                // The item is reopened by the entry id stored when it was ignored. If Outlook can
                // no longer return it, a StoreItemRemoved event is queued for its old folder.
                OutlookItem outlookItem = new OutlookItem(expiredItem.EntryId);
                if (outlookItem.OOMItem != null)
                {
                    // Post items are not compared. Other items have their current folder id and
                    // flags read, and the item is disposed before the comparison.
                    if (outlookItem.ItemType != Outlook.OlItemType.olPostItem)
                    {
                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("[INTEGRITY CHECK] Step 0"));
                        /* check cotrol properties */
                        string actualFolderEntryId = outlookItem.Parent.EntryID;
                        long actualFlags = m_itemManager.GetItemFlag(outlookItem);
                        outlookItem.Dispose();
                        // Changes are reported only while the item is outside the temporary
                        // folder. The targetFolder expression resolves to the item's current
                        // folder in both cases.
                        if (expiredItem.Flags != actualFlags && (actualFolderEntryId != com.TempFolderManagerOOM.Instance.GetTempOOMFolder().EntryID))
                        {
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("[INTEGRITY CHECK] Step 1"));
                            string targetFolder = expiredItem.ParentFolderId != actualFolderEntryId ? actualFolderEntryId : expiredItem.ParentFolderId;
                            EnqueueRequest(new HandleEvent(EventType.StoreItemChanged, targetFolder, expiredItem.EntryId, ""));
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("[INTEGRITY CHECK] Flags of {0} changed from {1} to {2}, folder {3}", expiredItem.Uid, expiredItem.Flags, actualFlags, targetFolder));
                            changeFound = true;
                        }
                        // A folder change queues StoreItemMovedOut for the old folder, and it can
                        // be queued together with the flag change above.
                        if (expiredItem.ParentFolderId != actualFolderEntryId && (actualFolderEntryId != com.TempFolderManagerOOM.Instance.GetTempOOMFolder().EntryID))
                        {
                            EnqueueRequest(new HandleEvent(EventType.StoreItemMovedOut, expiredItem.ParentFolderId, expiredItem.EntryId, ""));
                            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("[INTEGRITY CHECK] Folder of {0} changed from {1} to {2}", expiredItem.Uid, expiredItem.ParentFolderId, actualFolderEntryId));
                            changeFound = true;
                        }
                    }
                }
                else
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("[INTEGRITY CHECK] Step 3"));
                    EnqueueRequest(new HandleEvent(EventType.StoreItemRemoved, expiredItem.ParentFolderId, expiredItem.EntryId, ""));
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("[INTEGRITY CHECK] Mail was not found: {0}", expiredItem.EntryId));
                }
                if (!changeFound)
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("[INTEGRITY CHECK] All is allright"));
                }

            }
            catch (System.Exception e)
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("Unable to find expired object: {0}", e.Message));
            }
        }
        private void CallClearIgnoreList(ClearIgnoreList request)
        {
            // Besides clearing the stored ignore list, this resets the folder's highest
            // mod-sequence to 0 and its last sync time to DateTime.MinValue and saves the folder.
            if (request.PopupFolder != null)
            {
                string folderId = request.PopupFolder.OutlookId;
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("Clearing ignore list {0}", folderId));
                m_database.ClearIgnoreList(folderId);
                NotificationCenter.Instance.IgnoreListDeleted(folderId);
                request.PopupFolder.HighestModSeq = 0;
                request.PopupFolder.LastSyncTime = DateTime.MinValue;
                m_database.UpdateFolder(request.PopupFolder);
            }
            else
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("Clearing ignore list failed, because popup folder is null"));
            }
        }
        private void CallItemSynchronization(ItemSynchronization itemSync)
        {
            // For the two specified types the folder must exist in the database. Specified always
            // syncs it. SpecifiedIfSubscribed syncs only an automatically synchronized folder, or
            // a GAL folder when GAL sync is enabled. Example: a non-automatic folder that is not a
            // GAL is skipped.
            if (itemSync.FolderSyncType == ItemSynchronization.SyncType.Specified
            || itemSync.FolderSyncType == ItemSynchronization.SyncType.SpecifiedIfSubscribed)
            {
                if (!string.IsNullOrEmpty(itemSync.EntryID))
                {
                    var folder = m_database.GetFolder(itemSync.EntryID);
                    if (folder != null)
                    {
                        if (folder.IsAutomaticallySynchronized || itemSync.FolderSyncType == ItemSynchronization.SyncType.Specified
                                    || (folder.IsGal == true && ConnectorSettings.Instance.SynchronizeGals == true))
                        {
                            m_itemSync.SyncItems(folder, itemSync.FullResync ? ItemSync.SynchronizationType.FullSync : ItemSync.SynchronizationType.NormalSync);
                        }
                    }
                }
            }
            else
            {
                switch (itemSync.FolderSyncType)
                {
                    case ItemSynchronization.SyncType.AllSubscribed:
                        m_itemSync.SyncItems();
                        break;
                    case ItemSynchronization.SyncType.Priority:
                        m_itemSync.SyncItems(ItemSync.SynchronizeItemsKind.PrioritySync);
                        break;
                    case ItemSynchronization.SyncType.Standard:
                        m_itemSync.SyncItems(ItemSync.SynchronizeItemsKind.StandardSync);
                        break;
                }

                // Read receipts are sent only after the broad sync types, and only while online
                // with receipt handling enabled.
                if (ConnectorSettings.Instance.ReadReceiptHandle && m_connectorStatus == ConnectorStatus.Online)
                {
                    m_readReceiptsSender.Send();
                }
            }
        }
        private void CallPropertySynchronization(PropertySynchronization propertySync)
        {
            if (!string.IsNullOrEmpty(propertySync.EntryID))
            {
                // An empty entry id is ignored, and the Force flag is passed through unchanged.
                m_itemSync.SyncItem(propertySync.EntryID, propertySync.Force);
            }
        }

        private void CallItemCopy(ItemCopy itemCopy)
        {
            m_itemSync.HandleItemCopy(itemCopy.TargetFolderID, itemCopy.Items, itemCopy.Move);
        }

        private void CallUnsubscribe(Unsubscribe unsubscribe)
        {
            // Each request replaces the stored operation. The folder structure is resynchronized
            // only from the completion handler, not here.
            this.m_subscribeContactOperation = new SubscribeContact(new List<Subscription>() { unsubscribe.Subscription }, true, false);
            this.m_subscribeContactOperation.OperationCompleted += this.OnSubscribeContactOperationCompleted;
            this.m_subscribeContactOperation.Start();
        }

        private void OnSubscribeContactOperationCompleted(object sender, Operations.Arguments.ThreadOperationCompletedEventArgs e)
        {
            // The handler detaches itself first, then queues a folder synchronization directly on
            // the request queue when the operation reports IsValid.
            this.m_subscribeContactOperation.OperationCompleted -= this.OnSubscribeContactOperationCompleted;
            if (this.m_subscribeContactOperation.IsValid)
            {
                this.m_requestQueue.Enqueue(new FolderSynchronization());
            }
        }

        private List<IRequest> CallHandleEvent(HandleEvent handleEvent)
        {
            // The triggering event seeds the per-folder map. Up to 20 more queued requests are
            // taken: events are grouped by folder entry id, and everything else is returned.
            // Example: after E(A), the queue holds E(B), an item sync and E(A); the map becomes
            // A→[E,E], B→[E], and the item sync is returned.
            Dictionary<string, List<HandleEvent>> folderRequestsHash = new Dictionary<string, List<HandleEvent>>();
            folderRequestsHash.Add(handleEvent.FolderEntryID, new List<HandleEvent>() { handleEvent });
            int i = 0;
            List<IRequest> returnList = new List<IRequest>();
            while (i < 20 && !m_requestQueue.IsEmpty)
            {
                var queueItem = m_requestQueue.Dequeue();
                if (queueItem is HandleEvent)
                {
                    HandleEvent he = (HandleEvent)queueItem;
                    string folderOutlookEntryId = he.FolderEntryID;
                    List<HandleEvent> requests;
                    if (folderRequestsHash.TryGetValue(folderOutlookEntryId, out requests))
                    {
                        requests.Add(he);
                    }
                    else
                    {
                        requests = new List<HandleEvent>();
                        requests.Add(he);
                        folderRequestsHash.Add(folderOutlookEntryId, requests);
                    }
                }
                else
                {
                    returnList.Add(queueItem);
                }
                i++;
            }
            // Each folder's events are handled as one batch, in dictionary enumeration order.
            foreach (KeyValuePair<string, List<HandleEvent>> keyValue in folderRequestsHash)
            {
                CallHandleEventsOOM(keyValue.Key, keyValue.Value);
            }

            return returnList;
        }

        private void CallHandleEventsOOM(
            string folderEntryId,
            List<HandleEvent> handleEvents)
        {
            Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(LogLevel.DebugPriority, "[Request] Handling events");
            List<string> CopiedItemsId = new List<string>();
            List<string> CopiedItemsEntryId = new List<string>();
            List<string> SynchronizeImmediatelyFolders = new List<string>();

            Zaltavex.OutlookConnectorCore.Core.FastDatabase.FastAddHandleEvent queue = new OutlookConnectorCore.Core.FastDatabase.FastAddHandleEvent(m_database, 10);

            foreach (HandleEvent handleEvent in handleEvents)
            {
                OutlookItem item = null;
                Outlook.UserProperties userProperties = null;
                Outlook.UserProperty userPropertyFullyDownloaded = null;
                Outlook.UserProperty userPropertyOrigEntryId = null;
                // Entry ids pushed by CallOutlookControllerAction are skipped unless the event is
                // a removal, so the connector's own Outlook writes are not handled as user
                // changes.
                if (m_itemManager.IsIgnoredEntryId(handleEvent.ItemEntryID) && handleEvent.EvnType != EventType.StoreItemRemoved)
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Skipping handling " + handleEvent.FolderEntryID + " HandleEvent = " + handleEvent.ItemEntryID);
                    continue;
                }
                if (ConnectorSettings.Instance.SynchronizeImmediately)
                {
                    if (!SynchronizeImmediatelyFolders.Contains(handleEvent.FolderEntryID))
                    {
                        SynchronizeImmediatelyFolders.Add(handleEvent.FolderEntryID);
                    }
                }
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("Handling event in folder {0}, item {1}, type {2}", handleEvent.FolderEntryID, handleEvent.ItemEntryID, handleEvent.EvnType));
                // Every event that passes the ignore check is added to the database batch, even
                // when the copy detection below later skips the item.
                queue.Add(new Zaltavex.GarviTra.Other.Tuple<string, string, string, int>(handleEvent.FolderEntryID, handleEvent.ItemEntryID, handleEvent.OtherEntryId, (int)handleEvent.EvnType));
                // Moves out and copies in are checked for copies. A copied item carries an
                // origEntryId user property that differs from its own entry id.
                if (handleEvent.EvnType == EventType.StoreItemMovedOut || handleEvent.EvnType == EventType.StoreItemCopiedIn)
                {
                    /* We cannot use MAPI here because Store isn't opened, store is opened when Db is initializing */


                    item = new OutlookItem(handleEvent.ItemEntryID);
                    if (item.OOMItem != null)
                    {
                        userProperties = item.UserProperties;
                        bool propertiesFound = true;
                        try
                        {
                            userPropertyFullyDownloaded = userProperties.Find("fullyDownloaded", System.Reflection.Missing.Value);
                            userPropertyOrigEntryId = userProperties.Find("origEntryId", System.Reflection.Missing.Value);
                        }
                        catch
                        { /* property not found */ propertiesFound = false; }
                        if (propertiesFound && userPropertyFullyDownloaded != null && userPropertyOrigEntryId != null)
                        {
                            bool fullyDownloaded = (bool)userPropertyFullyDownloaded.Value;
                            string origEntryId = (string)userPropertyOrigEntryId.Value;

                            /* item was not moved within folder , that was it's original folder*/
                            if (origEntryId != item.EntryID)
                            {
                                // The copy is handled only when the database does not know the new
                                // entry id yet. The check runs under the SynchronizedCleanup lock.
                                Item dbItem = m_database.GetItemGlobal(item.EntryID);
                                /* item wasn't synced yet - item being synced currently*/
                                if (dbItem == null)
                                {
                                    lock (SynchronizedCleanup.Instance.Locker)
                                    {
                                        /* item was real moved to another folder, not moved within folder */
                                        if (item.Parent != null)
                                        {
                                            string itemEntryId = item.Parent.EntryID;


                                            // If the item now sits in another folder, it is left
                                            // for the event that folder will produce. Otherwise
                                            // the original and new ids are recorded as a copy into
                                            // this folder.
                                            if (itemEntryId != folderEntryId)
                                            {
                                                /*
                                                 * We don't need to handle this item 
                                                 * We will handle it later - when item will be "MOVED" in another folder*/
                                                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Skipping event");
                                                continue;
                                            }
                                            CopiedItemsId.Add(origEntryId);
                                            CopiedItemsEntryId.Add(item.EntryID);
                                        }
                                    }
                                }
                            }

                        }
                    }
                }
                // The COM UserProperty wrappers are released explicitly and the Outlook item
                // disposed at the end of each iteration, before the next event is opened.
                if (userPropertyOrigEntryId != null && Marshal.IsComObject(userPropertyOrigEntryId))
                {
                    Marshal.ReleaseComObject(userPropertyOrigEntryId);
                    userPropertyOrigEntryId = null;
                }
                if (userPropertyFullyDownloaded != null && Marshal.IsComObject(userPropertyFullyDownloaded))
                {
                    Marshal.ReleaseComObject(userPropertyFullyDownloaded);
                    userPropertyFullyDownloaded = null;
                }
                if (userProperties != null)
                {
                    userProperties = null;
                }
                if (item != null)
                {
                    item.Dispose();
                    item = null;
                }
            }
            // The batched events are written first, then recorded copies go to ItemSync with this
            // folder as target, and finally, with SynchronizeImmediately on, a
            // SpecifiedIfSubscribed sync is queued once per affected folder.
            queue.Flush();
            if (CopiedItemsId.Count > 0)
            {
                m_itemSync.HandleItemCopy(folderEntryId, CopiedItemsId, CopiedItemsEntryId);
            }
            foreach (string folderId in SynchronizeImmediatelyFolders)
            {
                EnqueueRequest(new ItemSynchronization(folderId, ItemSynchronization.SyncType.SpecifiedIfSubscribed));
            }
        }
        /// <summary>
        /// Initial check - database filled or not.
        /// </summary>
        /// <returns>false when synchronization cannot continue, true otherwise</returns>
        private bool CheckInitialRun()
        {
            // A database with no settings is treated as nothing to reconcile, and processing
            // continues.
            if (m_database.GetSettingsCount() == 0)
            {
                return true;// server as is
            }

            bool folderDeleteEverything = false;

            // If the folder data fails validation, the user is asked whether to wipe. OK marks
            // everything for deletion; any other answer returns false, and the request loop ends.
            if (!m_folderSync.DBValidityCheck())
            {
                DialogResult invalidDBquestion = m_loader.AskQuestion(Localizer.Instance.GetText("INVALID_DB_DELETE_CAPTION", false), Localizer.Instance.GetText("INVALID_DB_DELETE_QUESTION", false));
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("invalidDBquestion");
                if (invalidDBquestion == DialogResult.OK)
                {
                    folderDeleteEverything = true;
                }
                else
                {
                    return false;
                }
            }

            // Uses the non-short-circuit |, so the folder count is queried even when a wipe is
            // already decided. A first run, with no folders, asks about wiping only if Outlook
            // already holds items.
            if (m_database.GetFolderCount() == 0 | folderDeleteEverything)
            {
                /* there are no folders in db -  run first sync */
                if (!folderDeleteEverything && m_itemManager.GetTotalItemsCountOOM() > 0)
                {
                    DialogResult initialDeleteEveryThingwithpfffff = m_loader.AskQuestion(Localizer.Instance.GetText("INITIAL_DELETE_EVERYTHING_CAPTION", false), Localizer.Instance.GetText("INITIAL_DELETE_EVERYTHING_QUESTION", false));
                    folderDeleteEverything = (initialDeleteEveryThingwithpfffff == DialogResult.OK);
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("initialquestion");
                }
                Microsoft.Office.Interop.Outlook.Folder rootFolder = null;
                try
                {
                    rootFolder = (Microsoft.Office.Interop.Outlook.Folder)com.RootObjectsManagerOOM.Instance.Session.DefaultStore.GetRootFolder();
                    // The store's root folder is renamed to "DisplayName <Email>", for example X
                    // and Y give "X <Y>". A failure is logged and the first sync continues.
                    rootFolder.Name = string.Format("{0} <{1}>", ConnectorSettings.Instance.DisplayName, ConnectorSettings.Instance.Email);
                    if (Marshal.IsComObject(rootFolder)) Marshal.ReleaseComObject(rootFolder);
                }
                catch (System.Exception e)
                {
                    DoLog(LogLevel.Error, string.Format("Unable to obtain default store {0}", e.Message));
                }

                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("sleeping 1 seconds");

                System.Threading.Thread.Sleep(1000);
                // Runs the folder sync on this thread after a one-second pause, passing the wipe
                // decision.
                m_folderSync.Start(folderDeleteEverything);
                List<Folder> folders = m_database.GetFolders();
                if (folders != null)
                {
                    foreach (Folder folder in folders)
                    {
                        if (folder.IsDefault == true)
                        {
                            // After the first sync, the default Drafts, Sent and Inbox folders are
                            // set to synchronize automatically, and Sent also gets the background
                            // flag. A priority item sync then runs directly rather than through
                            // the queue.
                            if (folder.DefaultFolderType == DefaultFolderType.Drafts || folder.DefaultFolderType == DefaultFolderType.Sent ||
                                folder.DefaultFolderType == DefaultFolderType.Inbox)
                            {
                                folder.IsAutomaticallySynchronized = true;
                                if (folder.DefaultFolderType == DefaultFolderType.Sent)
                                {
                                    folder.SpecialFlags = (int)SyncFolderFlags.Working_On_The_Background;
                                }
                                m_database.UpdateFolderAutoSyncAndSpecialFlags(folder);
                            }
                        }
                    }
                    m_itemSync.SyncItems(ItemSync.SynchronizeItemsKind.PrioritySync);
                }
                else
                {
                    /*
                     * Map out network drive problem fixed (folders was empty, but account was newly created)
                     * Folder synchronization will remove this account next time
                     */
                    return false;
                }
            }
            return true;
        }

        private void DoLog(Zaltavex.GarviTra.Log.LogLevel level, string message)
        {
            if (m_log != null)
            {
                m_log.WriteLog(level, message);
            }
        }

        private void CheckItemOOM(Item item, List<long> deleteList, List<long> commitList, Dictionary<string, Folder> problematicFolders, Dictionary<string, bool> reallyDeleted)
        {
            // An item Outlook still returns is committed. A missing item whose entry id is in the
            // deleted-events cache is committed too. Any other missing item goes to the delete
            // list and marks its folder so its anchor is cleared, unless trash checks are skipped
            // and it was in Trash.
            if (com.RootObjectsManagerOOM.Instance.Session.GetItemFromID(item.EntryID) == null)
            {
                if (!reallyDeleted.ContainsKey(item.EntryID))
                {
                    if (ConnectorSettings.Instance.SkipTrashFolderCheck == true && item.ParentFolder.DefaultFolderType == DefaultFolderType.Trash)
                    {
                        // With SkipTrashFolderCheck, a missing Trash item is committed and a
                        // StoreItemRemoved folder event is written for it instead of deleting its
                        // row.
                        commitList.Add(item.DBID);
                        m_database.AddFolderEvent(item.ParentFolder.OutlookId, item.EntryID, string.Empty, (int)EventType.StoreItemRemoved);
                    }
                    else
                    {
                        /*
                        * Item is really deleted
                        */
                        if (!problematicFolders.ContainsKey(item.ParentFolder.OutlookId))
                        {
                            problematicFolders.Add(item.ParentFolder.OutlookId, item.ParentFolder);
                        }
                        deleteList.Add(item.DBID);
                    }

                }
                else
                {
                    /*
                     * Item was not really deleted, just MOVED
                     */
                    commitList.Add(item.DBID);
                }
            }
            else
            {
                /* 
                 * Last state of item - all in order
                 */
                commitList.Add(item.DBID);

            }
        }

        /// <summary>
        /// Checks database consistence - test if there were some item that was deleted while connector
        /// was closed. Caches all items from database and passes them to databse consistency checking.
        /// </summary>
        private void CheckDBConsistenceOOM()
        {
            List<long> deleteList = new List<long>();
            List<long> commitList = new List<long>();
            Dictionary<string, bool> reallyDeletedCache = new Dictionary<string, bool>();
            Zaltavex.OutlookConnectorDefs.Interfaces.Core.IProgress progress = null;
            // The progress display is optional; every later use checks for null.
            if (!Zaltavex.OutlookConnectorStorage.ConnectorSettings.Instance.DoNotShowProgress)
            {
                progress = ServiceProvider.Instance.GuiProvider.AddProgress();
            }

            if (m_abort)
            {
                return;
            }

            if (progress != null)
            {
                progress.ReportProgress(Localizer.Instance.GetText("DBCONSISTENCE_CAPTION", false));
                progress.SetCaption(Localizer.Instance.GetText("DBCONSISTENCE_CACHING_EVENTS", false));
            }

            try
            {
                m_database.GetDeletedEvents(reallyDeletedCache);
                if (progress != null)
                {
                    progress.SetCaption(Localizer.Instance.GetText("DBCONSISTENCE_CACHING_ITEMS", false));
                }

                // The delete list is passed to the database call, which may already add entries
                // before the Outlook checks below.
                var allItems = m_database.GetNotLocalCommitedItems(deleteList); // force sync of non - local-comitted items marked for delete - from apple GD issue
                if (progress != null)
                {
                    progress.SetCaption(Localizer.Instance.GetText("DBCONSISTENCE_OPTIMIZING_ITEMS", false));

                }

                // Items are grouped by parent folder so each Outlook folder is opened once.
                Dictionary<string, List<Item>> allItemsHash = new Dictionary<string, List<Item>>();
                foreach (Item item in allItems)
                {
                    List<Item> folderItems;
                    if (allItemsHash.TryGetValue(item.ParentFolder.OutlookId, out folderItems))
                    {
                        folderItems.Add(item);
                    }
                    else
                    {
                        folderItems = new List<Item>();
                        allItemsHash.Add(item.ParentFolder.OutlookId, folderItems);
                        folderItems.Add(item);
                    }
                }
                if (progress != null)
                {
                    progress.SetCaption(Localizer.Instance.GetText("DBCONSISTENCE_CHECKING_ITEMS", false));
                }

                Dictionary<string, Folder> problematicFolders = new Dictionary<string, Folder>();
                int processedEstimation = 0;
                foreach (KeyValuePair<string, List<Item>> items in allItemsHash)
                {
                    Outlook.Folder folder = FolderManagerOOM.GetFolderFromID(items.Key);
                    Dictionary<string, Zaltavex.GarviTra.Other.Tuple<bool, DateTime, DateTime>> existingItems = null;
                    // When the Outlook folder cannot be opened, its items are neither deleted nor
                    // committed in this pass.
                    if (folder != null)
                    {
                        // A hash of the folder's existing items is built when the folder holds
                        // fewer than 100 times as many items as are being checked. Otherwise each
                        // item is looked up on its own. Example: 50 items against 3000 gives 3000
                        // < 5000, so the hash is used; 10 items against 3000 are looked up one by
                        // one.
                        if (folder.Items.Count < 100 * items.Value.Count)
                        {
                            if (progress != null)
                            {
                                progress.SetCaption(Localizer.Instance.GetText(string.Format("DBCONSISTENCE_LISTING_EXISTING_ITEMS", folder.Name), false));
                            }
                            existingItems = m_itemManager.GetHashOfExistingItemsOOM(folder);
                        }
                        foreach (Item item in items.Value)
                        {
                            if (existingItems != null)
                            {
                                if (!existingItems.ContainsKey(item.EntryID))
                                {
                                    CheckItemOOM(item, deleteList, commitList, problematicFolders, reallyDeletedCache);
                                }
                                else
                                {
                                    commitList.Add(item.DBID);
                                }
                            }
                            else
                            {
                                CheckItemOOM(item, deleteList, commitList, problematicFolders, reallyDeletedCache);
                            }
                            // The caption is refreshed every tenth item, on counts 0, 10, 20 and
                            // so on, showing the processed count against the total.
                            if ((processedEstimation % 10) == 0 && progress != null)
                            {
                                progress.SetCaption(string.Format(Localizer.Instance.GetText("DBCONSISTENCE_CHECKING_ITEM", false), processedEstimation, allItems.Count));
                            }
                            processedEstimation++;
                        }
                        if (folder != null)
                        {
                            if (Marshal.IsComObject(folder)) Marshal.ReleaseComObject(folder);
                            folder = null;
                        }

                    }
                }
                if (progress != null)
                {
                    progress.SetCaption(Localizer.Instance.GetText("DBCONSISTENCE_DELETING_ITEMS", false));
                }

                // Deletions are applied before local commits, and anchors of folders with missing
                // items are cleared last.
                m_database.DeleteItems(deleteList);
                if (progress != null)
                {
                    progress.SetCaption(Localizer.Instance.GetText("DBCONSISTENCE_UPDATING_ITEMS", false));
                }

                m_database.LocalCommitItems(commitList);
                /*
                 * Reset sync anchors
                 */
                if (progress != null)
                {
                    progress.SetCaption(Localizer.Instance.GetText("RESETING_SYNC_FLAGS", false));
                }

                foreach (KeyValuePair<string, Folder> folder in problematicFolders)
                {
                    m_database.ClearAnchor(folder.Value);
                }
            }
            catch (System.Exception e)
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog("Exception during Db consistence check " + e.Message + e.StackTrace);
            }
            // The progress display is removed and the database-check notification is logged even
            // when the check threw.
            if (progress != null)
            {
                progress.RemoveAndDestroyImmediately();
            }

            NotificationCenter.Instance.AddNotificationLog(new NotificationLog(Localizer.Instance.GetText("NOTIFICATION_INFO_DATABASE_CHECK", false), null, NotificationLog.NotificationTypes.Type_Database));
        }

        #endregion

        #region Folder cache

        /// <summary>
        /// Caches folders that were recently retrieved from database.
        /// </summary>
        public class FolderCache
        {
            private object m_locker = new object();
            private Dictionary<string, Zaltavex.GarviTra.Other.Tuple<DateTime, Folder>> m_hash;
            private Database m_database;
            private const int m_expiration = 1000;  // 1 seconds

            public FolderCache(Database database)
            {
                m_database = database;
                m_hash = new Dictionary<string, Zaltavex.GarviTra.Other.Tuple<DateTime, Folder>>();
            }

            public void Clear()
            {
                lock (m_locker)
                {
                    m_hash.Clear();
                }
            }

            /// <summary>
            /// Gets a folder from cache if is present and is valid
            /// </summary>
            /// <param name="entryId"></param>
            /// <returns></returns>
            public Folder Get(string entryId)
            {
                Folder folder = null;
                lock (m_locker)
                {
                    Zaltavex.GarviTra.Other.Tuple<DateTime, Folder> tuple = null;
                    if (m_hash.TryGetValue(entryId, out tuple))
                    {
                        // An entry counts as fresh for m_expiration milliseconds. Example: stored
                        // at time t, a call at t+0.5 s returns the cached folder, and a call at
                        // t+1.2 s rereads the database.
                        if (tuple.Item1.AddMilliseconds(m_expiration) > DateTime.Now)
                        {
                            folder = tuple.Item2;
                        }
                    }
                    bool databaseLookup = false;
                    if (folder == null)
                    {
                        folder = m_database.GetFolder(entryId);
                        databaseLookup = true;
                    }
                    // Only a successful database read is cached, either inserted or refreshed in
                    // place. A folder missing from the database is not cached, so each call looks
                    // it up again.
                    if (folder != null && databaseLookup == true)
                    {
                        if (tuple == null)
                        {
                            tuple = new Zaltavex.GarviTra.Other.Tuple<DateTime, Folder>(DateTime.Now, folder);
                            m_hash.Add(entryId, tuple);
                        }
                        else
                        {
                            tuple.Item1 = DateTime.Now;
                            tuple.Item2 = folder;
                        }
                    }
                }
                return folder;
            }
        }

        #endregion
        #endregion

        /// <summary>
        /// Sync uses the priority and standard item timers. The mode is chosen from
        /// UseOutlookSyncTime in InitializeSync and can be changed through SwitchSyncTimer.
        /// </summary>
        public enum TimerType
        {
            Outlook,
            Sync,
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the IMAP clients and the queues are released here. Timers, local servers, worker
        /// threads and provisions are stopped by ShutDown, which is therefore expected to run
        /// first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_isDisposed)
            {
                if (disposing)
                {
                    if (m_syncIMAPClient != null)
                    {
                        m_syncIMAPClient.Dispose();
                        m_syncIMAPClient = null;
                    }
                    if (m_asyncIMAPClient != null)
                    {
                        m_asyncIMAPClient.Dispose();
                        m_asyncIMAPClient = null;
                    }
                    DestroyQueues();
                }
                m_isDisposed = true;
            }
        }

        #endregion
    }
}
