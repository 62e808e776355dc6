/*
 * Starts the add-in from its COM entry points against a groupware server that runs in the same
 * process. AddInFixture serves IMAP, SMTP, HTTP and HTTPS on loopback, writes an Outlook profile,
 * a profile-info file, installer registry values and a licence record, and then runs OnConnection
 * and OnStartupComplete. AddInTests share one fixture through xUnit's IClassFixture, so every test
 * works on the same server, Outlook session and running syncer. Tests act as a user would, through
 * item edits, ribbon clicks and dialog answers, and poll with Eventually because synchronization
 * runs on the add-in's own threads. AddInLicenceTests instead build and dispose fixtures of their
 * own, one start at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Extensibility;
using GroupwareServer;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Interop.Outlook.StandIn;
using Moq;
using OutlookAccountManager;
using OutlookConnectorLicense.Core;
using Setup.Core;
using Xunit;
using Zaltavex.GarviTra.Log;
using Zaltavex.OutlookConnectorAddIn;
using Zaltavex.OutlookConnectorCore.Requests;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorDefs.Interfaces.Certificates;
using Zaltavex.OutlookConnectorDefs.Objects;
using Zaltavex.OutlookConnectorStorage;
using ZaltaVex.OutlookConnectorCommunication.Certificates;
using ZaltaVex.OutlookConnectorTools.Version;
using Folder = GroupwareServer.Folder;
using Store = GroupwareServer.Store;

namespace Connector.Tests
{
    /// <summary>
    /// The add-in started as Outlook starts it (OnConnection, OnStartupComplete) against the two
    /// stand-ins: the groupware server in this process with one user, a mail and a folder; an Outlook
    /// profile imported from a PRF as setup writes it; the installer's registry values and profile
    /// info file. The licence record starts empty (or as given), so the start is a first start for
    /// the licence check, which logs in to the stand-in's API over HTTPS (its certificate trusted here
    /// as this machine would) and reads alice's activation key; what the start logged is kept.
    /// </summary>
    public class AddInFixture : IDisposable
    {
        /// <summary>
        /// The account's login, whose server-side key the start-up licence check reads through the
        /// groupware API, as AddInLicenceTests checks in the start log.
        /// </summary>
        public const string Email = "alice@example.com";
        public const string ActivationKey = "ALICE-7Q2K-9XWD-4TMB";
        /// <summary>
        /// Used both by the listener threads and by the tests, so tests change and read it under
        /// Server.Lock, which Eventually also takes.
        /// </summary>
        public readonly Store Server = new Store();
        public readonly User Alice;
        public readonly ApplicationClass Outlook;
        public readonly Connect AddIn = new Connect();
        public readonly OutlookStandIn.Ribbon Ribbon = new OutlookStandIn.Ribbon();
        public readonly string ProfileInfo;
        /// <summary>
        /// Temporary directory that holds the PRF and the Profiles folder and is also the recorded
        /// InstallLocation; Dispose deletes it recursively.
        /// </summary>
        private readonly string m_dir;
        private readonly string m_profile;
        public readonly int Pop3Port;
        /// <summary>
        /// Receives only the lines logged during OnStartupComplete, because the logger output is
        /// detached right after it.
        /// </summary>
        public readonly List<string> StartLog = new List<string>();
        private readonly List<TcpListener> m_listeners = new List<TcpListener>();
        /// <summary>
        /// A single certificate serves the IMAP and both HTTP listeners, and the validation
        /// callback below accepts exactly this certificate by comparing hash strings.
        /// </summary>
        private readonly X509Certificate2 m_certificate = GroupwareServer.Program.CreateCertificate(null);

        public AddInFixture()
            : this(null)
        {
        }

        /// <summary>
        /// The add-in started over the given licence record (null: none).
        /// </summary>
        internal AddInFixture(string licenceRecord)
        {
            // The users, folder, provision and first mail exist before any listener starts, and
            // the listener ports must be in Server.Data before the profile-info file records them.
            Alice = Server.AddUser(Email, "alice-pw", "Alice Example");
            Alice.Properties.Add(new Prop("u_activationkey_outconn", ActivationKey));
            Server.AddFolder(Alice, "Projects", "mail", "", false);
            Server.AddUser("bob@example.com", "bob-pw", "Bob Example");
            // Read-receipt handling comes from this provision; A20 waits until ConnectorSettings
            // reports it before appending a mail that asks for a receipt.
            Alice.Provisions.Add(new Provision { Name = "ReadReceiptHandle", Mode = "user", Value = "true", Timestamp = "1" });
            // This is the mail A3 expects in the synced Inbox; its notice is built from the
            // subject and the default body that Mail gives it.
            Server.Append(Alice.Folder("INBOX"), Mail("bob@example.com", Email, "Welcome"), null, null);
            // Each Listen call binds a new loopback port and serves at once; the ports are
            // published through Server.Data for the profile-info file and for URLs built in the
            // tests.
            Server.Data.ImapPort = Listen(c => new ImapServer(Server, m_certificate).Serve(c, false));
            Server.Data.SmtpPort = Listen(new SmtpServer(Server).Serve);
            var http = new HttpServer(Server, m_certificate);
            Server.Data.HttpPort = Listen(c => http.Serve(c, false));
            Server.Data.HttpsPort = Listen(c => http.Serve(c, true));
            // A process-wide .NET setting: while the fixture lives, every HTTPS connection
            // validated through ServicePointManager accepts only this certificate and rejects all
            // others; Dispose sets it back to null.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                certificate != null && certificate.GetCertHashString() == m_certificate.GetCertHashString();
            // These two ports are picked here but not listened on by the fixture; the PRF and the
            // profile-info file point the account's POP3 and SMTP at them, and Pop3Poll connects
            // to the first.
            Pop3Port = FreePort();
            int smtpPort = FreePort();

            // A GUID makes the directory name unique for each fixture, and the profile name takes
            // the first 8 hex digits of another GUID, so fixtures in one run do not collide.
            string dir = m_dir = Path.Combine(Path.GetTempPath(), "addin-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Profiles"));
            string profile = m_profile = "AddInTests" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string prf = Path.Combine(dir, profile + ".prf");
            File.WriteAllText(prf, string.Join(Environment.NewLine, new[]
            {
                "[General]", "Custom=1", "ProfileName=" + profile, "DefaultProfile=No", "OverwriteProfile=Yes",
                "[Service List]", "Service1=Outlook Address Book",
                "[Internet Account List]", "Account1=Connector_Mail",
                "[Account1]", "UniqueService=No", "AccountName=" + profile, "POP3Server=127.0.0.1", "POP3UserName=Connector",
                "POP3Port=" + Pop3Port, "POP3UseSSL=0", "LeaveOnServer=0x1", "POP3UseSPA=0", "SMTPServer=127.0.0.1",
                "EmailAddress=" + Email, "DisplayName=Alice Example", "SMTPUseAuth=1", "SMTPAuthMethod=0",
                "SmtpUserName=" + Email, "SMTPPort=" + smtpPort, "SMTPUseSSL=0", "SMTPSecureConnection=0",
                "[Connector_Mail]", "AccountType=POP3",
            }));
            OutlookStandIn.Prf.Import(prf);

            // Connection data the add-in imports on start; A1 checks that this file has been
            // removed afterwards.
            ProfileInfo = Path.Combine(dir, "Profiles", profile + ".zaltavexosp");
            // Passwords go in as DataResponder.EncryptPassword returns them. ServerPort is the
            // IMAP listener's port, and HttpsPort is the HTTPS listener's port.
            File.WriteAllText(ProfileInfo, string.Join(Environment.NewLine, new[]
            {
                "Lang:en", "ProfileName:" + profile, "InUsername:" + Email,
                "InPassword:" + DataResponder.EncryptPassword("alice-pw"), "OutPassword:" + DataResponder.EncryptPassword("alice-pw"),
                "InHostname:127.0.0.1", "EmailAddress:" + Email, "DisplayName:Alice Example",
                "ServerPort:" + Server.Data.ImapPort, "Pop3Port:" + Pop3Port, "SmtpPort:" + smtpPort,
                "ServerSmtpPort:" + Server.Data.SmtpPort, "LineSecurityLevel:plain", "SmtpUseSSL:0",
                "SmtpLineSecurityLevel:plain", "GroupwareOnly:0", "UseSSO:0", "HttpsPort:" + Server.Data.HttpsPort,
            }));
            // Current-user installer values; DisplayVersion 1.0 lets A22 see a setup raise it, and
            // Dispose deletes the whole key.
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryOperations.UninstallKey))
            {
                key.SetValue("DisplayVersion", "1.0");
                key.SetValue("InstallLocation", dir);
            }

            // The record is deleted first so the start finds none, and a given record is written
            // after that, so the start sees exactly it.
            var licence = new LicenseActions(new LicensePlugin().ProductCode);
            licence.DeleteLicenseXml();
            if (licenceRecord != null)
            {
                licence.LicenseXml = licenceRecord;
            }

            // The settings as a new Outlook process has them (the add-in keeps them once a process).
            FieldInfo settings = typeof(ConnectorSettings).GetField("m_settings", BindingFlags.NonPublic | BindingFlags.Instance);
            // Copies the m_settings of a new instance, made through the non-public constructor,
            // into the singleton, so settings changed by an earlier fixture in this process do not
            // carry over into this start.
            settings.SetValue(ConnectorSettings.Instance, settings.GetValue(Activator.CreateInstance(typeof(ConnectorSettings), true)));

            // Outlook is registered and created before OnConnection, which receives it as the host
            // application; Ribbon.Load then needs the connected add-in.
            OutlookStandIn.Program.RegisterAsOutlook();
            Outlook = new ApplicationClass(profile);
            Array custom = new object[0];
            AddIn.OnConnection(Outlook, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            Ribbon.Load(AddIn);
            // The output is swapped in only around OnStartupComplete; the lock covers log lines
            // arriving from several threads at once.
            Logger.Instance.Output = line => { lock (StartLog) StartLog.Add(line); };
            try
            {
                AddIn.OnStartupComplete(ref custom);
            }
            finally
            {
                // Detached even when the start throws, so later log lines no longer go to
                // StartLog.
                Logger.Instance.Output = null;
            }
        }

        /// <summary>
        /// Clicks the ribbon button in the explorer, with the folder shown first.
        /// </summary>
        public void Click(string id, string folder = null)
        {
            // The ribbon handler acts on the explorer it is given, so setting CurrentFolder first
            // decides which folder buttons such as SynchronizeFolder or Sharing act on; without a
            // folder the one shown stays.
            Explorer explorer = Outlook.ActiveExplorer();
            if (folder != null)
            {
                explorer.CurrentFolder = OutlookFolder(folder);
            }
            Ribbon.Click(id, explorer);
        }

        /// <summary>
        /// Runs the action with the syncer's timed synchronizations stopped, so that only the action syncs.
        /// </summary>
        public void WithoutTimedSync(Action action)
        {
            // Both timers are private SyncerCore fields read through reflection; if a field is
            // renamed, GetField returns null and the lambda throws.
            var timers = new[] { "m_syncPriorityTimer", "m_syncStandardTimer" }
                .Select(name => (System.Timers.Timer)typeof(Zaltavex.OutlookConnectorCore.Core.SyncerCore).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AddIn.Syncer))
                .ToList();
            timers.ForEach(t => t.Enabled = false);
            try
            {
                action();
            }
            finally
            {
                // Both timers are switched on afterwards whatever their state was before, and also
                // when the action fails an assertion.
                timers.ForEach(t => t.Enabled = true);
            }
        }

        public static byte[] Mail(string from, string to, string subject, string headers = "", string body = null)
        {
            // Builds a plain-text RFC 822 message with a unique Message-ID and the current UTC
            // time as an RFC 1123 Date. Extra headers sit straight before Content-Type, so each
            // must end in CRLF. For example, Mail(a, b, "Welcome") gets the body "Welcome body".
            // ASCII encoding turns any non-ASCII character into '?'.
            return Encoding.ASCII.GetBytes(string.Format(
                "From: {0}\r\nTo: {1}\r\nSubject: {2}\r\nDate: {3:R}\r\nMessage-ID: <{4}@example.com>\r\n{5}Content-Type: text/plain\r\n\r\n{6}\r\n",
                from, to, subject, DateTime.UtcNow, Guid.NewGuid().ToString("N"), headers, body ?? subject + " body"));
        }

        /// <summary>
        /// Answers the question the add-in asks (a MessageBox with this caption on the Loader's UI
        /// thread) as the user does: a click on the button of that answer, after typing the text given
        /// into its text box (the password prompt).
        /// </summary>
        public bool Answer(string caption, System.Windows.Forms.DialogResult answer, string text = null)
        {
            // Dialogs are looked for and clicked through Invoke on the notification centre's UI
            // thread, because WinForms controls may only be used from the thread that created
            // them.
            var ui = ((Loader)AddIn.Syncer.GetLoader()).NotificationCenterDisplay;
            // 300 tries 100 ms apart give the dialog about 30 seconds to appear; false means no
            // matching button was clicked in that time.
            for (int i = 0; i < 300; i++)
            {
                bool answered = (bool)ui.Invoke(new Func<bool>(() =>
                {
                    var box = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().FirstOrDefault(f => f.Text == caption);
                    // Button text is compared with its mnemonic ampersand removed, so "&Yes"
                    // matches DialogResult.Yes, whose name is Yes.
                    var button = box?.Controls.OfType<System.Windows.Forms.Button>().FirstOrDefault(b => b.Text.Replace("&", "") == answer.ToString());
                    if (button != null && text != null)
                    {
                        // Text goes into the form's first TextBox only once the wanted button has
                        // been found; First throws if the form has no text box.
                        box.Controls.OfType<System.Windows.Forms.TextBox>().First().Text = text;
                    }
                    button?.PerformClick();
                    return button != null;
                }));
                if (answered)
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// Waits up to a minute (or the seconds given) for the condition, read under the server's lock.
        /// </summary>
        public bool Eventually(Func<bool> condition, int seconds = 60)
        {
            // Makes seconds * 10 checks 100 ms apart: the default 60 gives 600 checks over about a
            // minute, and 1 gives 10 checks over about a second.
            for (int i = 0; i < seconds * 10; i++)
            {
                // The server lock is held while the condition runs, so listener threads cannot
                // change server state in the middle of a check.
                lock (Server.Lock)
                {
                    if (condition())
                    {
                        return true;
                    }
                }
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// Runs the action with the add-in's log lines kept, and returns them.
        /// </summary>
        public List<string> Logged(Action action)
        {
            var lines = new List<string>();
            // Replaces whatever output was set and clears it to null at the end instead of putting
            // the old one back, so a nested use would end the outer capture.
            Logger.Instance.Output = line => { lock (lines) lines.Add(line); };
            try
            {
                action();
            }
            finally
            {
                Logger.Instance.Output = null;
            }
            return lines;
        }

        public MAPIFolder OutlookFolder(string path)
        {
            // Looks the path up in the profile data, then opens the folder through the session by
            // its EntryID so the result is a MAPIFolder; an unknown path gives null.
            var data = Outlook.Profile.FolderByPath(path);
            return data == null ? null : Outlook.Session.GetFolderFromID(data.EntryID);
        }

        public IEnumerable<MailItem> Mails(string path)
        {
            var folder = OutlookFolder(path);
            // ToList takes a snapshot, so later synchronization does not change a list already
            // returned; a missing folder gives an empty array rather than null.
            return folder == null ? new MailItem[0] : folder.Items.OfType<MailItem>().ToList();
        }

        /// <summary>
        /// Outlook's send/receive: a POP3 session on the add-in's local port.
        /// </summary>
        public string Pop3Poll()
        {
            using (var client = new TcpClient("127.0.0.1", Pop3Port))
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
            {
                // Reads the greeting first, then one reply line for each command, joined with " |
                // ", so A18's StartsWith("+OK") tests the greeting line.
                var answers = new StringBuilder(reader.ReadLine());
                // USER matches POP3UserName in the PRF, and the reply to each command is read
                // before the next one is sent.
                foreach (string command in new[] { "USER Connector", "PASS AnyPassword", "STAT", "QUIT" })
                {
                    writer.WriteLine(command);
                    answers.Append(" | ").Append(reader.ReadLine());
                }
                return answers.ToString();
            }
        }

        private int Listen(Action<TcpClient> serve)
        {
            // Port 0 lets the system choose a free loopback port, which is read back from
            // LocalEndpoint once the listener has started.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            m_listeners.Add(listener);
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // Stop in Dispose makes AcceptTcpClient throw SocketException, which ends
                        // this loop and its thread; each accepted client gets its own background
                        // thread, so a slow client does not hold up the next accept.
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        internal static int FreePort()
        {
            // The port is only known to be free when Stop returns; nothing holds it until the
            // add-in binds it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Array custom = new object[0];
            // The add-in shuts down first, in Outlook's order of OnBeginShutdown then
            // OnDisconnection, while the listeners still answer. After that the listeners stop and
            // the database file, profile, registry key, directory, certificate callback and
            // licence record are removed.
            AddIn.OnBeginShutdown(ref custom);
            AddIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            m_listeners.ForEach(l => l.Stop());
            // The add-in's database sits beside the default store's file, with that file's
            // extension replaced by ocsql.db.
            File.Delete(Path.ChangeExtension(Outlook.Session.DefaultStore.FilePath, "ocsql.db"));
            OutlookLayerFixture.RemoveProfile(m_profile);
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(RegistryOperations.UninstallKey, false);
            Directory.Delete(m_dir, true);
            ServicePointManager.ServerCertificateValidationCallback = null;
            new LicenseActions(new LicensePlugin().ProductCode).DeleteLicenseXml();
        }
    }

    /// <summary>
    /// One test a job, through the add-in's start: A1 start-up, A2 folders, A3 mail, A10 the full
    /// download of a selected mail, A18 the send/receive poll, A20 read receipts, A24 offline and back;
    /// the ribbon's A31 synchronizations and A11 notification centre, A15 password change, A16 call (the
    /// licence, A29 and A30, in AddInLicenceTests).
    /// </summary>
    public class AddInTests : IClassFixture<AddInFixture>
    {
        /// <summary>
        /// One fixture serves the whole class, so each test sees what earlier tests left on the
        /// server and in Outlook; the tests use distinct subjects and folder names so their checks
        /// do not match one another's items.
        /// </summary>
        private readonly AddInFixture m_f;

        public AddInTests(AddInFixture fixture)
        {
            m_f = fixture;
        }

        private Folder ServerFolder(string name)
        {
            return m_f.Alice.Folder(name);
        }

        [Fact]
        public void A1_StartImportsTheProfileInfoOpensTheDatabaseLogsInAndGoesOnline()
        {
            // Start-up results: settings taken from the profile-info file, that file removed, the
            // database created beside the store, the connector online, and the server's Projects
            // folder brought into Outlook by the first sync.
            Assert.NotNull(m_f.AddIn.Syncer);
            Assert.Equal(AddInFixture.Email, ConnectorSettings.Instance.Email);
            Assert.False(File.Exists(m_f.ProfileInfo));
            Assert.True(File.Exists(Path.ChangeExtension(m_f.Outlook.Session.DefaultStore.FilePath, "ocsql.db")));
            Assert.Equal(ConnectorStatus.Online, m_f.AddIn.Syncer.CurrentConnectorStatus);
            Assert.True(m_f.Eventually(() => m_f.OutlookFolder("Projects") != null));
        }

        [Fact]
        public void A2_FoldersGoBothWays()
        {
            // Each change made in Outlook is checked on the server; the rename check needs both
            // the new name present and the old one gone.
            Assert.True(m_f.Eventually(() => m_f.OutlookFolder("Projects") != null));

            m_f.OutlookFolder("Projects").Folders.Add("Reports");
            Assert.True(m_f.Eventually(() => ServerFolder("Projects/Reports") != null));

            m_f.OutlookFolder("Projects/Reports").Name = "Minutes";
            Assert.True(m_f.Eventually(() => ServerFolder("Projects/Minutes") != null && ServerFolder("Projects/Reports") == null));

            m_f.OutlookFolder("Projects/Minutes").Delete();
            Assert.True(m_f.Eventually(() => ServerFolder("Projects/Minutes") == null));

            // A view kept for Projects alone is put back on Projects when the folders are set anew.
            MAPIFolder projects = m_f.OutlookFolder("Projects");
            Database database = Zaltavex.OutlookConnectorAddIn.Sessions.RootObjectsManagerOOM.Instance.Database;
            database.AddView(projects.Views.Add("Due this week", OlViewType.olTableView, OlViewSaveOption.olViewSaveOptionThisFolderEveryone), (int)OlItemType.olMailItem, projects.FullFolderPath);
            projects.Views.Remove("Due this week");
            database.ValueInVersiojournal("savefoldersviews", "1");
            m_f.AddIn.Syncer.EnqueueRequest(new FolderSynchronization());
            Assert.True(m_f.Eventually(() => m_f.OutlookFolder("Projects").Views["Due this week"] != null));
        }

        [Fact]
        public void A3_MailGoesBothWaysWithItsStateDeletesAndMoves()
        {
            Assert.True(m_f.Eventually(() => m_f.Mails("Inbox").Any(m => m.Subject == "Welcome")));
            // The notice of the single new mail shows it: its subject, then the start of its body.
            Assert.True(m_f.Eventually(() => Notified("[Type_Information] New mail: Welcome", "    Welcome body")));
            MailItem welcome = m_f.Mails("Inbox").First(m => m.Subject == "Welcome");
            Assert.True(welcome.UnRead);

            welcome.UnRead = false;
            welcome.FlagStatus = OlFlagStatus.olFlagMarked;
            welcome.FlagIcon = OlFlagIcon.olRedFlagIcon;
            welcome.FlagRequest = "Follow up";
            welcome.Save();
            // Seen and Flagged are the IMAP flags for the read state and the flag set in Outlook;
            // the check passes when any INBOX message has both.
            Assert.True(m_f.Eventually(() => ServerFolder("INBOX").Messages.Any(m => m.Has("\\Seen") && m.Has("\\Flagged"))));

            var local = (MailItem)m_f.OutlookFolder("Inbox").Items.Add(OlItemType.olMailItem);
            local.Subject = "Written in Outlook";
            local.Body = "Uploaded";
            local.Save();
            // The server keeps raw message bytes, so the uploaded mail is found by its subject
            // text inside them.
            Func<Folder, bool> holdsLocal = folder => folder.Messages.Any(m => Encoding.ASCII.GetString(m.Data).Contains("Written in Outlook"));
            Assert.True(m_f.Eventually(() => holdsLocal(ServerFolder("INBOX"))));

            m_f.Mails("Inbox").First(m => m.Subject == "Written in Outlook").Move(m_f.OutlookFolder("Projects"));
            Assert.True(m_f.Eventually(() => holdsLocal(ServerFolder("Projects")) && !holdsLocal(ServerFolder("INBOX"))));

            m_f.Mails("Inbox").First(m => m.Subject == "Welcome").Delete();
            // Welcome was the only flagged message in INBOX, so the absence of any flagged one
            // shows that its delete reached the server.
            Assert.True(m_f.Eventually(() => !ServerFolder("INBOX").Messages.Any(m => m.Has("\\Flagged"))));
        }

        [Fact]
        public void A18_ASendReceivePollOnTheLocalPop3PortStartsASync()
        {
            Assert.True(m_f.Eventually(() => m_f.OutlookFolder("Projects") != null));
            lock (m_f.Server.Lock)
            {
                // Appended under the lock because the listener threads read the same server.
                m_f.Server.Append(ServerFolder("INBOX"), AddInFixture.Mail("bob@example.com", AddInFixture.Email, "Polled"), null, null);
            }
            // The poll is what starts the sync; the assertion checks only the greeting line.
            Assert.StartsWith("+OK", m_f.Pop3Poll());
            Assert.True(m_f.Eventually(() => m_f.Mails("Inbox").Any(m => m.Subject == "Polled")));
        }

        [Fact]
        public void A10_SelectingAPartlyDownloadedMailDownloadsItInFull()
        {
            Assert.True(m_f.Eventually(() => m_f.OutlookFolder("Projects") != null));
            // Above the default download threshold (0.7 MB): only the headers come at first.
            string body = string.Join("\r\n", Enumerable.Repeat(new string('x', 76), 12000)) + "\r\nEnd of the report";
            lock (m_f.Server.Lock)
            {
                m_f.Server.Append(ServerFolder("INBOX"), AddInFixture.Mail("bob@example.com", AddInFixture.Email, "Large report", "", body), null, null);
            }
            m_f.Pop3Poll();
            Assert.True(m_f.Eventually(() => m_f.Mails("Inbox").Any(m => m.Subject == "Large report")));
            MailItem large = m_f.Mails("Inbox").First(m => m.Subject == "Large report");
            Assert.DoesNotContain("End of the report", large.Body ?? "");
            // The test waits until the add-in records the item as not fully downloaded before
            // selecting it.
            Assert.True(m_f.Eventually(() => !m_f.AddIn.Syncer.ItemsFullyDownloaded(new List<string> { large.EntryID })));

            ((ExplorerImpl)m_f.Outlook.ActiveExplorer()).Select(new object[] { large });
            // Mails is read again because the item's body in Outlook changes after the selection.
            Assert.True(m_f.Eventually(() => (m_f.Mails("Inbox").First(m => m.Subject == "Large report").Body ?? "").Contains("End of the report")));
        }

        [Fact]
        public void A20_ReadingAMailThatAsksForAReceiptSendsTheReceiptTheUserAccepts()
        {
            Assert.True(m_f.Eventually(() => ConnectorSettings.Instance.ReadReceiptHandle));
            lock (m_f.Server.Lock)
            {
                m_f.Server.Append(ServerFolder("INBOX"), AddInFixture.Mail("bob@example.com", AddInFixture.Email, "Confirm", "Disposition-Notification-To: bob@example.com\r\n"), null, null);
            }
            m_f.Pop3Poll();
            Assert.True(m_f.Eventually(() => m_f.Mails("Inbox").Any(m => m.Subject == "Confirm")));
            MailItem mail = m_f.Mails("Inbox").First(m => m.Subject == "Confirm");
            Assert.True(mail.ReadReceiptRequested);
            // Read once the add-in holds the mail it put in Outlook (as a user can only read it then).
            Assert.True(m_f.Eventually(() => m_f.AddIn.Syncer.GetDatabase().GetItemGlobal(mail.EntryID) != null));

            mail.UnRead = false;
            mail.Save();
            // Marking the mail read and saving it makes the add-in ask, and Yes accepts sending
            // the receipt.
            Assert.True(m_f.Answer("Read receipt", System.Windows.Forms.DialogResult.Yes));
            // After a synchronization of all folders (here the user's Synchronize now) the receipt waits in
            // the Outbox; Outlook's send and receive sends it.
            Func<bool> received = () => m_f.Server.FindUser("bob@example.com").Folder("INBOX").Messages
                .Any(m => Encoding.ASCII.GetString(m.Data).Contains("Subject: Read: Confirm") && Encoding.ASCII.GetString(m.Data).Contains("Subject: Confirm"));
            // Up to 30 rounds: each waits one second for a message in the other user's INBOX that
            // carries both the receipt's subject and the original subject, then clicks Synchronize
            // now and runs Outlook's send and receive; the final check decides the test.
            for (int i = 0; i < 30 && !m_f.Eventually(received, 1); i++)
            {
                m_f.Click("SynchronizeNow");
                OutlookStandIn.SendReceive.Run(m_f.Outlook);
            }
            Assert.True(m_f.Eventually(received, 1));
        }

        [Fact]
        public void A31_SynchronizeNowBringsNewServerMail()
        {
            Assert.True(m_f.Eventually(() => m_f.OutlookFolder("Projects") != null));
            // With the timers stopped, only the click can bring the new mail in.
            m_f.WithoutTimedSync(() =>
            {
                lock (m_f.Server.Lock)
                {
                    m_f.Server.Append(ServerFolder("Projects"), AddInFixture.Mail("bob@example.com", AddInFixture.Email, "Synchronized now"), null, null);
                }
                m_f.Click("SynchronizeNow", "Projects");
                Assert.True(m_f.Eventually(() => m_f.Mails("Projects").Any(m => m.Subject == "Synchronized now")));
                // The progress window empties once the synchronizations end.
                var window = (ProgressWindow)typeof(Loader).GetField("m_progressWindow", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_f.AddIn.Syncer.GetLoader());
                // The progress panel is read on the UI thread through OnUi; a panel with no
                // controls means no synchronization is still listed.
                Assert.True(m_f.Eventually(() => OnUi(() => window.Controls.OfType<FlowLayoutPanel>().Single().Controls.Count == 0)));
            });
        }

        [Fact]
        public void A31_SynchronizeFolderResyncsTheShownFolderInFull()
        {
            Assert.True(m_f.Eventually(() => m_f.OutlookFolder("Projects") != null));
            lock (m_f.Server.Lock)
            {
                m_f.Server.Append(ServerFolder("Projects"), AddInFixture.Mail("bob@example.com", AddInFixture.Email, "Resynchronized"), null, null);
            }
            // This click makes Projects the shown folder, and the later clicks without a folder
            // act on it again.
            m_f.Click("SynchronizeFolder", "Projects");
            Assert.True(m_f.Eventually(() => m_f.Mails("Projects").Any(m => m.Subject == "Resynchronized")));
            m_f.WithoutTimedSync(() =>
            {
                // A change the server gives no new mod-sequence: only a full synchronization reads it.
                lock (m_f.Server.Lock)
                {
                    ServerFolder("Projects").Messages.First(m => Encoding.ASCII.GetString(m.Data).Contains("Resynchronized")).Flags.Add("\\Flagged");
                }
                // A click while the folder's last synchronization still runs is dropped: the user clicks again.
                Assert.True(m_f.Eventually(() =>
                {
                    // Clicking inside the condition repeats the click about every 100 ms until the
                    // flag appears in Outlook.
                    m_f.Click("SynchronizeFolder");
                    return m_f.Mails("Projects").Any(m => m.Subject == "Resynchronized" && m.FlagStatus == OlFlagStatus.olFlagMarked);
                }));
            });
        }

        [Fact]
        public void A11_TheNotificationCenterButtonShowsIt()
        {
            // The registered GUI provider, cast to Loader, owns the notification display whose
            // Visible flag is checked.
            var loader = (Loader)Zaltavex.OutlookConnectorDefs.Services.ServiceProvider.Instance.GuiProvider;
            m_f.Click("NotificationCenter");
            Assert.True(m_f.Eventually(() => loader.NotificationCenterDisplay.Visible));

            // A server contact the add-in cannot read fails its folder's synchronization, which the centre shows.
            Assert.True(m_f.Eventually(() => m_f.OutlookFolder("Contacts") != null));
            lock (m_f.Server.Lock)
            {
                m_f.Server.Append(ServerFolder("Contacts"), AddInFixture.Mail("bob@example.com", AddInFixture.Email, "Not a contact"), null, null);
            }
            m_f.Click("SynchronizeFolder", "Contacts");
            // The detail line is the localized failure text indented by four spaces.
            Assert.True(m_f.Eventually(() => Notified("[Error] Item synchronization of Contacts failed", "    " + Localizer.Instance.GetText("SYNCTASK_FAILURE_ADD_TO_OUTLOOK_FAILED"))));
        }

        /// <summary>
        /// Whether the notification centre lists this notification with this detail line under it.
        /// </summary>
        private bool Notified(string notification, string detail)
        {
            // A snapshot of the centre's ListBox, read on its UI thread.
            List<string> lines = OnUi(() => ((Loader)m_f.AddIn.Syncer.GetLoader()).NotificationCenterDisplay.Controls.OfType<ListBox>().Single().Items.Cast<string>().ToList());
            // Compares each neighbouring pair (i, i+1), so the detail must sit directly below the
            // notification.
            return Enumerable.Range(0, lines.Count - 1).Any(i => lines[i] == notification && lines[i + 1] == detail);
        }

        [Fact]
        public void A24_OfflineStopsTheSyncAndOnlineResumesIt()
        {
            Assert.True(m_f.Eventually(() => m_f.OutlookFolder("Projects") != null));
            // Switches Outlook's session offline; the add-in follows it into
            // ConnectorStatus.Offline.
            m_f.Outlook.NameSpace.SetOffline(true);
            Assert.True(m_f.Eventually(() => m_f.AddIn.Syncer.CurrentConnectorStatus == ConnectorStatus.Offline));

            m_f.OutlookFolder("Projects").Folders.Add("Offline");
            // Two seconds give a sync time to upload; the null check only shows that none happened
            // in that time.
            Thread.Sleep(2000);
            lock (m_f.Server.Lock)
            {
                Assert.Null(ServerFolder("Projects/Offline"));
            }

            m_f.Outlook.NameSpace.SetOffline(false);
            Assert.True(m_f.Eventually(() => m_f.AddIn.Syncer.CurrentConnectorStatus == ConnectorStatus.Online));
            // Once the add-in is online again, the folder created offline reaches the server.
            Assert.True(m_f.Eventually(() => ServerFolder("Projects/Offline") != null));
        }

        [Fact]
        public void A15_ChangePasswordSetsTheNewOneOnTheServerAndKeepsIt()
        {
            Assert.True(m_f.Eventually(() => m_f.OutlookFolder("Projects") != null));
            // The code sends a password over a secured line only: here STARTTLS, the stand-in's certificate trusted.
            var trust = new Mock<ICertificateValidation>();
            trust.Setup(t => t.TrustCertificate(It.IsAny<CertificateInfo>())).Returns(new CertificateValidationResult { IsTrusted = true });
            CertificateManager.Validator = trust.Object;
            ConnectorSettings.Instance.LineSecurityLevel = ConnectorSettings.LineSecurity.StartTls;
            try
            {
                // The click runs on a pool thread because it waits on the password dialog, which
                // Answer fills with the new password and confirms.
                var click = Task.Run(() => m_f.Click("ChangePassword"));
                Assert.True(m_f.Answer("Password", System.Windows.Forms.DialogResult.OK, "alice-new"));
                click.Wait();
                Assert.True(m_f.Eventually(() => m_f.Alice.Password == "alice-new"));
                // A second dialog with the same caption follows the change and is only confirmed
                // with OK.
                Assert.True(m_f.Answer("Password", System.Windows.Forms.DialogResult.OK));
                // Kept in the settings' database, as the next start reads them.
                ConnectorSettings.Instance.Load();
                Assert.Equal("alice-new", ConnectorSettings.Instance.Password);
                // The Outlook account's SMTP password is changed as well.
                Assert.Equal("alice-new", AccountStore.GetAccounts(m_f.Outlook.Session.CurrentProfileName).Single(a => a.POP3Name == "Connector").SMTPPassword);
            }
            finally
            {
                // Restored even when an assertion fails, since later tests share the fixture.
                ConnectorSettings.Instance.LineSecurityLevel = ConnectorSettings.LineSecurity.Plain;
                CertificateManager.Validator = null;
            }
        }

        [Fact]
        public void A16_CallSendsTheSelectedContactsNumberToTheServer()
        {
            Assert.True(m_f.Eventually(() => m_f.OutlookFolder("Contacts") != null));
            var ann = (ContactItem)m_f.OutlookFolder("Contacts").Items.Add(OlItemType.olContactItem);
            ann.FullName = "Ann Lee";
            ann.Email1Address = "ann@example.com";
            ann.MobileTelephoneNumber = "+1 555 0100";
            ann.Save();
            ((ExplorerImpl)m_f.Outlook.ActiveExplorer()).Select(new object[] { ann });
            // The button uses the selected contact; the server records the number and address of
            // the call.
            m_f.Click("Call");
            Assert.True(m_f.Eventually(() => m_f.Alice.Calls.Any(c => c.Number == "+1 555 0100" && c.Address == "ann@example.com")));
            // A dialog captioned Call follows the call and is closed with OK.
            Assert.True(m_f.Answer("Call", System.Windows.Forms.DialogResult.OK));
        }

        [Fact]
        public void A16_AContactWithoutANumberGetsAMessageNotACall()
        {
            Assert.True(m_f.Eventually(() => m_f.OutlookFolder("Contacts") != null));
            var bo = (ContactItem)m_f.OutlookFolder("Contacts").Items.Add(OlItemType.olContactItem);
            bo.FullName = "Bo Numberless";
            bo.Save();
            ((ExplorerImpl)m_f.Outlook.ActiveExplorer()).Select(new object[] { bo });
            // Counted before the click and compared afterwards, which shows that no call reached
            // the server.
            int calls = m_f.Alice.Calls.Count;
            m_f.Click("Call");
            Assert.True(m_f.Answer("Call", System.Windows.Forms.DialogResult.OK));
            Assert.Equal(calls, m_f.Alice.Calls.Count);
        }

        /// <summary>
        /// The groupware stand-in offers this update (server information) with this file at its URL;
        /// only the user's checks run meanwhile. The action's log lines are returned.
        /// </summary>
        private List<string> WithUpdateOffered(string version, byte[] setup, Action action)
        {
            lock (m_f.Server.Lock)
            {
                // The offer is set under the lock, and the file is served from the plain HTTP
                // port.
                m_f.Server.Data.UpdateVersion = version;
                m_f.Server.Data.UpdateUrl = "http://127.0.0.1:" + m_f.Server.Data.HttpPort + "/updates/Setup.exe";
                m_f.Server.Data.Files.Add(new StoredFile { Path = "/updates/Setup.exe", Data = setup });
            }
            // Automatic checks are turned off so that only the clicked check sees the offer;
            // finally turns them back on and withdraws the offer and its file.
            ConnectorSettings.Instance.CheckForUpdates = false;
            try
            {
                return m_f.Logged(action);
            }
            finally
            {
                ConnectorSettings.Instance.CheckForUpdates = true;
                lock (m_f.Server.Lock)
                {
                    m_f.Server.Data.UpdateVersion = "";
                    m_f.Server.Data.Files.RemoveAll(f => f.Path == "/updates/Setup.exe");
                }
            }
        }

        private static string UpdateMessage(string key)
        {
            // Matches the line the logger writes for the update message box: "Message: " followed
            // by the caption, ": " and the localized text.
            return "Message: " + Localizer.Instance.GetText("ADDIN_UPDATE_CAPTION") + ": " + Localizer.Instance.GetText(key);
        }

        [Fact]
        public void A22_CheckForUpdatesWithNothingNewerSaysTheAddInIsCurrent()
        {
            // Offering the running server version means nothing newer, so a single OK closes the
            // result.
            var log = WithUpdateOffered(ServerVersion.VersionStr, null, () =>
            {
                m_f.Click("CheckForUpdates");
                Assert.True(m_f.Answer(Localizer.Instance.GetText("ADDIN_UPDATE_CAPTION"), System.Windows.Forms.DialogResult.OK));
            });
            Assert.Contains(log, line => line.EndsWith(UpdateMessage("ADDIN_UPDATE_CURRENT")));
        }

        [Fact]
        public void A22_ABrokenDownloadIsAnInvalidUpdate()
        {
            // A download that is no valid setup: after Yes to the offer the check fails, OK closes
            // the message, and no setup is started.
            var log = WithUpdateOffered("99.0.0.1", Encoding.ASCII.GetBytes("MZ but no setup"), () =>
            {
                m_f.Click("CheckForUpdates");
                Assert.True(m_f.Answer(Localizer.Instance.GetText("ADDIN_UPDATE_CAPTION"), System.Windows.Forms.DialogResult.Yes));
                Assert.True(m_f.Answer(Localizer.Instance.GetText("ADDIN_UPDATE_CAPTION"), System.Windows.Forms.DialogResult.OK));
            });
            Assert.Contains(log, line => line.EndsWith(UpdateMessage("ADDIN_UPDATE_INVALID")));
            Assert.DoesNotContain(log, line => line.Contains("Starting the setup"));
        }

        /// <summary>
        /// The running add-in made older than the built setup: that setup, offered and accepted,
        /// is downloaded, checked and started in its update mode, and Outlook quits; the setup
        /// updates the installed version (the fixture's install, version 1.0).
        /// </summary>
        [Fact]
        public void A22_AnAcceptedUpdateIsDownloadedAndInstalledByItsSetupAsOutlookQuits()
        {
            string setupVersion = ServerVersion.VersionStr, version = BuildDate.Version, revision = BuildDate.RevNum;
            byte[] setup = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(AddInTests).Assembly.Location), "Setup.exe"));
            // The running version is lowered so that the built Setup.exe counts as newer; both
            // values are put back in finally.
            BuildDate.Version = "1.0.0.0";
            BuildDate.RevNum = "0";
            try
            {
                var log = WithUpdateOffered(setupVersion, setup, () =>
                {
                    m_f.Click("CheckForUpdates");
                    Assert.True(m_f.Answer(Localizer.Instance.GetText("ADDIN_UPDATE_CAPTION"), System.Windows.Forms.DialogResult.Yes));
                    Assert.True(m_f.Answer(Localizer.Instance.GetText("ADDIN_UPDATE_CAPTION"), System.Windows.Forms.DialogResult.Yes));
                    Assert.True(m_f.Eventually(() => m_f.Outlook.QuitRequested));
                });
                Assert.Contains(log, line => line.Contains("Downloading the update: 100 %"));
                string started = log.Single(line => line.Contains("Starting the setup of update " + setupVersion + ": "));
                Assert.EndsWith(".exe -passive -closeoutlook", started);
                Assert.True(m_f.Eventually(() => RegistryOperations.ReadInstallerValues()?.DisplayVersion == setupVersion));
                Assert.True(File.Exists(Path.Combine(RegistryOperations.ReadInstallerValues().InstallLocation, "Connector.dll")));
                // The setup's path is the text after the first ": " in the log line, with the
                // arguments removed; that downloaded file is deleted.
                File.Delete(started.Substring(started.IndexOf(": ") + 2).Replace(" -passive -closeoutlook", ""));
            }
            finally
            {
                BuildDate.Version = version;
                BuildDate.RevNum = revision;
                // The add-in's registry key is deleted, whatever the setup wrote into it.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(RegistryOperations.AddInKey, false);
            }
        }

        [Fact]
        public void A13_SharingSetsTheFolderRightsAndReadsThemBack()
        {
            Assert.True(m_f.Eventually(() => m_f.OutlookFolder("Projects") != null));
            AccessRightsForm form = Sharing("Projects");
            OnUi(() =>
            {
                form.Controls["Address"].Text = "bob@example.com";
                ((Button)form.Controls["AR_BTN_ADD"]).PerformClick();
                // Checking read, write and folder read is expected to give the rights lrip on the
                // server, as the next assertion checks.
                new[] { "AR_CB_READ", "AR_CB_WRITE", "AR_CBF_READ" }.ToList().ForEach(name => ((CheckBox)form.Controls.Find(name, true)[0]).Checked = true);
                ((Button)form.Controls["BTN_OK"]).PerformClick();
                return true;
            });
            Assert.True(m_f.Eventually(() => ServerFolder("Projects").Acls.Any(a => a.Identifier == "bob@example.com" && a.Rights == "lrip")));

            // Opened again the form shows bob's rights as set; he is removed.
            form = Sharing("Projects");
            string shown = OnUi(() =>
            {
                var users = (ListBox)form.Controls["Users"];
                users.SelectedIndex = 0;
                string rights = ((UserPermissions)users.SelectedItem).Email + " " + string.Join(" ", new[] { "AR_CB_READ", "AR_CB_WRITE", "AR_CB_MODIFY", "AR_CBF_READ" }
                    .Select(name => ((CheckBox)form.Controls.Find(name, true)[0]).Checked));
                new[] { "AR_BTN_REMOVE", "BTN_OK" }.ToList().ForEach(name => ((Button)form.Controls[name]).PerformClick());
                return rights;
            });
            // The check boxes are read in the order read, write, modify, folder read.
            Assert.Equal("bob@example.com True True False True", shown);
            Assert.True(m_f.Eventually(() => ServerFolder("Projects").Acls.Count == 0));
        }

        [Fact]
        public void A14_OpeningAnInvitationAndAnsweringYesSubscribesTheSharedFolder()
        {
            Assert.True(m_f.Eventually(() => m_f.OutlookFolder("Projects") != null));
            lock (m_f.Server.Lock)
            {
                User bob = m_f.Server.FindUser("bob@example.com");
                Folder plans = m_f.Server.AddFolder(bob, "Plans", "mail", "", false);
                plans.Acls.Add(new Acl { Identifier = AddInFixture.Email, Rights = "lrip" });
                m_f.Server.Invite(bob, plans, m_f.Alice, "lrip", "http://127.0.0.1:" + m_f.Server.Data.HttpPort);
            }
            m_f.Pop3Poll();
            Assert.True(m_f.Eventually(() => m_f.Mails("Inbox").Any(m => m.Subject.Contains("Plans"))));
            MailItem invitation = m_f.Mails("Inbox").First(m => m.Subject.Contains("Plans"));

            // Outlook's thread waits while the add-in asks.
            var open = new Thread(() => invitation.Display());
            // Display blocks until the add-in's question is answered, so it runs on its own thread
            // while Answer clicks OK, and Join waits for it to end.
            open.Start();
            Assert.True(m_f.Answer("Shared folder", DialogResult.OK));
            open.Join();
            // The subscription is stored under the Other Users path of the sharing user, and the
            // folder appears in Outlook.
            Assert.True(m_f.Eventually(() => m_f.Alice.Subscriptions.Contains("Other Users/bob@example.com/Plans") && m_f.OutlookFolder("Plans") != null));
        }

        [Fact]
        public void A14_UnsubscribeTakesTheSharedFolderAway()
        {
            lock (m_f.Server.Lock)
            {
                Folder minutes = m_f.Server.AddFolder(m_f.Server.FindUser("bob@example.com"), "Minutes", "mail", "", false);
                minutes.Acls.Add(new Acl { Identifier = AddInFixture.Email, Rights = "lr" });
                // Subscribe must return null before the test goes on.
                Assert.Null(m_f.Server.Subscribe(m_f.Alice, "bob@example.com", "Minutes", true));
                // Alice's own folder of the same path in other case, listed after the shared one.
                new[] { "other users", "other users/bob@example.com", "other users/bob@example.com/minutes" }.ToList().ForEach(name => m_f.Server.AddFolder(m_f.Alice, name, "mail", "", false));
            }
            // A queued folder sync brings the subscribed folder into Outlook, after which the
            // syncer knows it by its EntryID.
            m_f.AddIn.Syncer.EnqueueRequest(new FolderSynchronization());
            Assert.True(m_f.Eventually(() => m_f.OutlookFolder("Minutes") != null && m_f.AddIn.Syncer.GetFolderFromEntryId(m_f.OutlookFolder("Minutes").EntryID) != null));

            m_f.Click("Unsubscribe", "Minutes");
            Assert.True(m_f.Eventually(() => !m_f.Alice.Subscriptions.Contains("Other Users/bob@example.com/Minutes") && m_f.OutlookFolder("Minutes") == null));
        }

        /// <summary>
        /// Clicks Sharing on the folder: the access-rights form, once it has read the rights.
        /// </summary>
        private AccessRightsForm Sharing(string folder)
        {
            m_f.Click("Sharing", folder);
            AccessRightsForm form = null;
            // The form counts as ready only once it is Enabled.
            Assert.True(m_f.Eventually(() => (form = OnUi(() => System.Windows.Forms.Application.OpenForms.OfType<AccessRightsForm>().FirstOrDefault(f => f.Enabled))) != null));
            return form;
        }

        private T OnUi<T>(Func<T> action)
        {
            // Invoke runs the function on the notification centre's UI thread and returns its
            // result as object; the cast turns it back into T.
            return (T)((Loader)m_f.AddIn.Syncer.GetLoader()).NotificationCenterDisplay.Invoke(action);
        }
    }

    /// <summary>
    /// The licence check (A29) and the groupware API login behind it (A30) in the add-in's start. Each
    /// start here is an add-in of its own, none beside a running one (the code keeps process-wide
    /// state).
    /// </summary>
    public class AddInLicenceTests
    {
        [Fact]
        public void WithoutALicenceOrTrialTheAddInDoesNotStart()
        {
            // The first start reads the account's key through the API; the licence server refuses
            // the activation, the code's trial record follows and the add-in starts on it.
            using (var first = new AddInFixture())
            {
                Assert.NotNull(first.AddIn.Syncer);
                // The first start logs that the API login read the key and that the activation was
                // refused; the record written then has active 0 and expiredDay 14.
                Assert.Contains("Groupware API login as " + AddInFixture.Email + ": activation key read", first.StartLog);
                Assert.Contains(first.StartLog, line => line.StartsWith("Unexpected Server Response Exception"));
                var record = new XmlDocument();
                record.LoadXml(new LicenseActions(new LicensePlugin().ProductCode).LicenseXml);
                Assert.Equal("14", record.SelectSingleNode("/license/expiredDay").InnerText);
                Assert.Equal("0", record.SelectSingleNode("/license/active").InnerText);
            }

            // A trial past its end, as the plugin writes it: the start stops at the licence check and
            // closes the database it had opened.
            var plugin = new LicensePlugin();
            // The plugin's private record builder is called through reflection with exactly these
            // arguments.
            string xml = (string)typeof(LicensePlugin).GetMethod("XmlStringLicense", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(plugin, new object[] { -1, "", "", "0", null, true });
            using (var expired = new AddInFixture(xml))
            {
                // A null Syncer shows that the start stopped at the licence check.
                Assert.Null(expired.AddIn.Syncer);
                Assert.Contains("[AddIn] No valid licence: the add-in does not start", expired.StartLog);
                Assert.Contains(expired.StartLog.SkipWhile(line => !line.Contains("No valid licence")), line => line.Contains("Closing connection"));
            }
        }
    }
}
