using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Moq;
using Xunit;
using Zaltavex.OutlookConnectorCommunication.Imap;
using Zaltavex.OutlookConnectorCommunication.PopServer;
using Zaltavex.OutlookConnectorCommunication.Requests;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorDefs.Interfaces.Certificates;
using Zaltavex.OutlookConnectorDefs.Interfaces.Core;
using Zaltavex.OutlookConnectorDefs.Objects;
using Zaltavex.OutlookConnectorDefs.Services;
using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;
using ZaltaVex.OutlookConnectorCommunication.Certificates;
using Relay = Zaltavex.OutlookConnectorCommunication.SmtpServer.SmtpServer;
using Tuple = Zaltavex.GarviTra.Other.Tuple<Zaltavex.OutlookConnectorObjects.Objects.Item, Zaltavex.OutlookConnectorObjects.Objects.Item.Flags>;

namespace Connector.Tests
{
    /// <summary>
    /// The groupware stand-in as a child process on free loopback ports, with three users:
    /// alice (quota, a provision), bob, and eve whose password has expired.
    /// </summary>
    public sealed class GroupwareServerFixture : IDisposable
    {
        /// <summary>
        /// The server's child process: it starts in the constructor and is killed in Dispose.
        /// </summary>
        private readonly Process m_process;

        public int ImapPort { get; private set; }

        public int SmtpPort { get; private set; }

        /// <summary>
        /// Installed as ServiceProvider.Instance.GuiProvider. It is not reset in the shown tests,
        /// so Verify counts include calls made by every test that shares this fixture.
        /// </summary>
        public Mock<ILoader> Loader { get; private set; }

        public GroupwareServerFixture()
        {
            int imapPort, smtpPort;
            // Each string is one data line for the server. Later tests read some of these values
            // back: alice's quota of 1024, the update version 10.4.1 and her SyncInterval
            // provision of 15.
            m_process = Start(new[]
            {
                "user alice@example.com alice-pw Alice", "user bob@example.com bob-pw Bob", "user eve@example.com eve-pw Eve",
                "expired eve@example.com", "quota alice@example.com 1024", "update 10.4.1 http://127.0.0.1/setup.exe", "provision alice@example.com SyncInterval user 15"
            }, out imapPort, out smtpPort);
            ImapPort = imapPort;
            SmtpPort = smtpPort;
            Loader = new Mock<ILoader>();
            ServiceProvider.Instance.GuiProvider = Loader.Object;
        }

        /// <summary>
        /// Starts a stand-in with these data file lines; it prints its ports, then "ready".
        /// </summary>
        public static Process Start(string[] data, out int imapPort, out int smtpPort)
        {
            // The data lines go to a temporary file, whose path is passed to the server on its
            // command line.
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, data);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GroupwareServer.exe");
            // Standard output is redirected so that the ports the server picks can be read from it
            // below.
            Process process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" --no-stdin", exe, file))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // A port stays 0 if the server never prints its line.
            imapPort = smtpPort = 0;
            // Blocks until the server prints "ready" or its output ends. Only lines starting
            // "imap-port" or "smtp-port" are used, each with the number that follows, so callers
            // can connect as soon as this returns.
            for (string line; (line = process.StandardOutput.ReadLine()) != null && line != "ready";)
            {
                string[] words = line.Split(' ');
                if (words[0] == "imap-port") imapPort = int.Parse(words[1]);
                if (words[0] == "smtp-port") smtpPort = int.Parse(words[1]);
            }
            return process;
        }

        /// <summary>
        /// Points the settings at the stand-in as the given user, on a plain line.
        /// </summary>
        public void LogInAs(string user, string password, ConnectorSettings.LineSecurity security = ConnectorSettings.LineSecurity.Plain)
        {
            // ConnectorSettings is a singleton, so every client created after this call uses these
            // values until another LogInAs or direct assignment changes them.
            ConnectorSettings settings = ConnectorSettings.Instance;
            settings.Hostname = "127.0.0.1";
            settings.Port = ImapPort;
            settings.Username = user;
            settings.Password = password;
            settings.LineSecurityLevel = security;
            settings.ApplicationTempPath = Path.GetTempPath();
        }

        public void Dispose()
        {
            // Only kills the process; it does not wait for it to exit.
            m_process.Kill();
        }
    }

    /// <summary>
    /// xUnit builds one GroupwareServerFixture for every class marked [Collection("groupware")], so
    /// ImapTests and SetupImapTestTests share one server and one Loader mock.
    /// </summary>
    [CollectionDefinition("groupware")]
    public class GroupwareCollection : ICollectionFixture<GroupwareServerFixture>
    {
    }

    [Collection("groupware")]
    public class ImapTests
    {
        private readonly GroupwareServerFixture m_server;

        /// <summary>
        /// xUnit constructs this class once per test, so every test starts logged in as alice on a
        /// plain line.
        /// </summary>
        public ImapTests(GroupwareServerFixture server)
        {
            m_server = server;
            server.LogInAs("alice@example.com", "alice-pw");
        }

        private static Folder Mailbox(string fullPath)
        {
            // The mailbox path serves as both the folder's path and its Outlook id, which is
            // enough for the client calls these tests make.
            return new Folder { FullPath = fullPath, OutlookId = fullPath };
        }

        /// <summary>
        /// Sends a message through the local SMTP relay as Outlook does; the server delivers it
        /// to alice's INBOX.
        /// </summary>
        private void SendThroughRelay(string subject)
        {
            // Set by the relay's SyncRequest handler. The wait below uses it to learn that the
            // relay has handled the message.
            var relayed = new ManualResetEvent(false);
            Zaltavex.OutlookConnectorCommunication.SmtpServer.SmtpRequestOccured handler = (s, e) => relayed.Set();
            Relay.Instance.SyncRequest += handler;
            // The relay accepts mail on a port of its own and passes it on to the server's SMTP
            // port.
            Relay.Instance.Port = AddInFixture.FreePort();
            Relay.Instance.ServerPort = m_server.SmtpPort;
            Relay.Instance.Start();
            try
            {
                using (var smtp = new SmtpClient("127.0.0.1", Relay.Instance.Port))
                {
                    smtp.Credentials = new NetworkCredential("alice@example.com", "alice-pw");
                    smtp.Send("alice@example.com", "alice@example.com", subject, "Hello");
                }
            }
            finally
            {
                // Runs in finally, so the relay is waited for, unhooked and stopped even when Send
                // throws; the wait lasts at most 5 seconds.
                Assert.True(relayed.WaitOne(5000));
                Relay.Instance.SyncRequest -= handler;
                Relay.Instance.Stop();
            }
        }

        [Fact]
        public void SessionLogsInChecksTheServerAndReportsWrongOrExpiredPasswords()
        {
            // In synchronous mode each call runs on the test's thread and returns its result
            // directly.
            using (var client = new ImapClient(ImapClient.ClientMode.Synchronous))
            {
                // CRAM-MD5 on a plain line; the session reads capabilities and the server info.
                client.GetQuota();
                // These values were set by the session as side effects of the GetQuota call above,
                // and they match the fixture's data lines.
                Assert.True(ConnectorSettings.Instance.CanDoCramMD5);
                Assert.True(ConnectorSettings.Instance.IsQuota);
                Assert.Equal(1024, ConnectorSettings.Instance.MaxQuota);
                Assert.Contains(client.GetProvisions(), p => p.Name == "SyncInterval" && p.Value == "15");
                Assert.Equal("10.4.1", client.GetUpdateVersion().Item1);
                Assert.False(client.IsPasswordExpired);
            }
            // With a wrong password the call returns null, and the connector asks the loader to
            // prompt for a new password.
            m_server.LogInAs("alice@example.com", "wrong");
            using (var client = new ImapClient(ImapClient.ClientMode.Synchronous))
            {
                Assert.Null(client.GetFolders("*"));
                m_server.Loader.Verify(l => l.ChangePassword(), Times.AtLeastOnce());
            }
            // eve's password is marked expired in the data, so the login fails and the client
            // flags it.
            m_server.LogInAs("eve@example.com", "eve-pw");
            using (var client = new ImapClient(ImapClient.ClientMode.Synchronous))
            {
                Assert.Null(client.GetFolders("*"));
                Assert.True(client.IsPasswordExpired);
            }
        }

        [Fact]
        public void AServerOlderThanTheMinimalVersionIsRefused()
        {
            int imapPort, smtpPort;
            // A second server, started only for this test, whose data declares an older version.
            using (Process old = GroupwareServerFixture.Start(new[] { "version 10.2.0 100200", "user old@example.com old-pw" }, out imapPort, out smtpPort))
            {
                m_server.LogInAs("old@example.com", "old-pw");
                // LogInAs points the settings at the fixture's port, so the port of the old server
                // is set after it.
                ConnectorSettings.Instance.Port = imapPort;
                using (var client = new ImapClient(ImapClient.ClientMode.Synchronous))
                {
                    Assert.Null(client.GetFolders("*"));
                }
                // Times.Once counts every call over the shared mock's life, so this holds only
                // while no other test triggers the same prompt.
                m_server.Loader.Verify(l => l.WrongServerVersion(It.IsAny<string>()), Times.Once());
                // Disposing a Process does not end it, so the server is killed here.
                old.Kill();
            }
        }

        [Fact]
        public void StartTlsAsksTheUserToTrustAnUnknownCertificate()
        {
            m_server.LogInAs("alice@example.com", "alice-pw", ConnectorSettings.LineSecurity.StartTls);
            var trust = new Mock<ICertificateValidation>();
            trust.Setup(t => t.TrustCertificate(It.IsAny<CertificateInfo>())).Returns(new CertificateValidationResult { IsTrusted = true });
            // With a validator that trusts any certificate, the StartTLS session succeeds.
            CertificateManager.Validator = trust.Object;
            try
            {
                using (var client = new ImapClient(ImapClient.ClientMode.Synchronous))
                {
                    Assert.NotNull(client.GetFolders("*"));
                }
                // With no validator, the unknown certificate is refused, so the listing gives
                // null.
                CertificateManager.Validator = null;
                using (var client = new ImapClient(ImapClient.ClientMode.Synchronous))
                {
                    Assert.Null(client.GetFolders("*"));
                }
            }
            finally
            {
                // The validator is static, so it is cleared even when an assertion fails, which
                // keeps it from reaching later tests.
                CertificateManager.Validator = null;
            }
        }

        [Fact]
        public void FoldersAreListedCreatedRenamedSharedAndDeleted()
        {
            using (var client = new ImapClient(ImapClient.ClientMode.Synchronous))
            {
                // The server's default folders are recognized by path: INBOX as the inbox and
                // Calendar as the event folder.
                Folder root = client.GetFolders("*").RootFolder;
                Folder inbox = root.Subfolders().Single(f => f.FullPath == "INBOX");
                Assert.True(inbox.IsDefault);
                Assert.Equal(DefaultFolderType.Inbox, inbox.DefaultFolderType);
                Assert.Equal(DefaultFolderType.Event, root.Subfolders().Single(f => f.FullPath == "Calendar").DefaultFolderType);

                Folder folder = Mailbox("Work");
                // CreateFolder fills in the FolderId of the folder passed to it, and RenameFolder
                // updates that folder's FullPath in place.
                Assert.Equal(CallResult.Ok, client.CreateFolder(folder));
                Assert.False(string.IsNullOrEmpty(folder.FolderId));
                Assert.Equal(CallResult.Ok, client.RenameFolder(folder, "Work 2"));
                Assert.Equal("Work 2", folder.FullPath);

                SessionRights rights;
                Assert.Equal(CallResult.Ok, client.GetMyRights(folder, out rights));
                Assert.True(rights.HasFlag(SessionRights.iaclAdminister));

                bool inherited;
                // The ACL calls take the folder path as a string, while FetchAcl takes the folder.
                // "lr" is read back as "rl", the order that FolderRights writes.
                Assert.True(client.SetAcl("Work 2", "bob@example.com", "lr"));
                var acl = client.FetchAcl(folder, out inherited);
                Assert.False(inherited);
                Assert.Contains(acl, p => p.Email == "bob@example.com" && p.GetRightsString() == "rl");
                Assert.True(client.DeleteAcl("Work 2", "bob@example.com"));
                // With the explicit entry gone, the list is empty and the folder reports its
                // rights as inherited.
                Assert.Empty(client.FetchAcl(folder, out inherited));
                Assert.True(inherited);

                Assert.Equal(CallResult.Ok, client.DeleteFolder(folder));
                // A second delete of the same folder fails.
                Assert.NotEqual(CallResult.Ok, client.DeleteFolder(folder));
                Assert.DoesNotContain(client.GetFolders("*").RootFolder.Subfolders(), f => f.FullPath == "Work 2");
            }
        }

        [Fact]
        public void MailIsListedByModSequenceFlaggedCopiedAndDeleted()
        {
            SendThroughRelay("first");
            SendThroughRelay("second");
            using (var client = new ImapClient(ImapClient.ClientMode.Synchronous))
            {
                Folder inbox = Mailbox("INBOX");
                Folder selected = client.SelectWithStatus(inbox).GatheredInformation;
                Assert.True(selected.Exists >= 2);
                Assert.True(selected.UidValidity > 0);
                // INBOX also holds mail from other tests, so the two just sent are taken to be the
                // last two items listed.
                List<Item> items = client.FetchFast(inbox, 0, 1000000, null, "", "1:").Items;
                Assert.True(items.Count >= 2);
                Assert.All(items, i => Assert.True(i.IsFullDownload && i.ExpectedSize > 0));
                Item first = items[items.Count - 2], second = items[items.Count - 1];
                // The flag, copy and delete calls below work on the item's parent folder, which
                // the listing does not set.
                first.ParentFolder = second.ParentFolder = inbox;

                // Flags: the second becomes seen and flagged.
                Assert.True(client.SetFlags(inbox, new List<Tuple> { new Tuple(second, Item.Flags.Seen | Item.Flags.Flagged) }));
                Assert.Equal(Item.Flags.Seen | Item.Flags.Flagged, client.GetItemFlags(inbox, second.Uid).RawFlags);

                // Copies: into Trash and back under new UIDs.
                var okItems = new Dictionary<Item, long>();
                // okItems maps each item to the UID its copy got in the target folder.
                client.CopyOut(inbox, new List<Zaltavex.GarviTra.Other.Tuple<Item, Folder>> { new Zaltavex.GarviTra.Other.Tuple<Item, Folder>(first, Mailbox("Trash")) }, false, okItems);
                Assert.True(okItems[first] > 0);
                // Stands for the copy in Trash by its new UID. CopyIn then brings it back to
                // INBOX, where UIDs only grow, so it must exceed second's.
                var copy = new Item(Mailbox("Trash")) { Uid = okItems[first] };
                client.CopyIn(inbox, new List<Item> { copy }, true, okItems);
                Assert.True(okItems[copy] > second.Uid);

                // Each message has its own IWId (EMAILID), kept by the copy and the move.
                Assert.False(string.IsNullOrEmpty(first.IWId));
                Assert.NotEqual(first.IWId, second.IWId);
                // Fetching by the returned UID finds one message, and it carries the original's
                // IWId.
                Assert.Equal(first.IWId, client.FetchFast(inbox, 0, 0, null, "", okItems[copy].ToString()).Items.Single().IWId);

                // After a delete, a listing from the last mod-sequence lists the flag change
                // and reports the deleted UID as vanished.
                client.Select(inbox, true);
                Assert.True(client.DeleteItems(inbox, new List<Item> { first }));
                // HighestModSeq was taken before the flag change, so this listing includes the
                // changed second message. The deleted first one appears only in Vanished, a
                // comma-separated list of UIDs.
                var changes = client.FetchFast(inbox, selected.HighestModSeq, 0, null, "", "1:*");
                Assert.Contains(changes.Items, i => i.Uid == second.Uid);
                Assert.Contains(first.Uid.ToString(), changes.Vanished.Split(','));
            }
        }

        [Fact]
        public void AsyncRequestsDownloadAndUploadWithCompletionEvents()
        {
            SendThroughRelay("async");
            Folder inbox = Mailbox("INBOX");
            Item remote;
            using (var client = new ImapClient(ImapClient.ClientMode.Synchronous))
            {
                client.Select(inbox, true);
                // The newest message in INBOX is the one just sent.
                remote = client.FetchFast(inbox, 0, 0, null, "", "1:").Items.Last();
            }
            remote.ParentFolder = inbox;
            // Marks the body to be fetched. GetItems then writes the message to remote.FileName.
            remote.RequestDownload(ItemPart.Body);
            // The asynchronous client runs queued requests on its own after Start, and its events
            // fire from there. The test therefore waits on events with 20-second limits.
            var client2 = new ImapClient(ImapClient.ClientMode.Asynchronous);
            using (client2)
            {
                client2.Start();
                var downloaded = new ManualResetEvent(false);
                var request = new GetItems(new[] { remote });
                request.RequestCompleted += (s, e) => downloaded.Set();
                List<Item> completed = null;
                request.ItemCompleted += (s, e) => completed = e.CompletedItem.Items;
                client2.AddRequest(request);
                Assert.True(downloaded.WaitOne(20000));
                // The completed item is the same instance that was requested, not a copy.
                Assert.Same(remote, completed.Single());
                Assert.Contains("Subject: async", File.ReadAllText(remote.FileName));

                var upload = new Item(Mailbox("Drafts"));
                // Gives the new item a file in the temp directory. The raw message written there
                // is what AddItems uploads to Drafts, and the server's UID is stored on the item.
                upload.CreateInternalBuffer(Path.GetTempPath());
                File.WriteAllText(upload.FileName, "Subject: draft\r\n\r\nText\r\n");
                var uploaded = new ManualResetEvent(false);
                var add = new AddItems(new List<Item> { upload });
                add.ItemCompleted += (s, e) => uploaded.Set();
                client2.AddRequest(add);
                Assert.True(uploaded.WaitOne(20000));
                Assert.True(upload.Uid > 0);
                client2.Stop();
            }
        }

        [Fact]
        public void TagColoursProvisionsDialAndPasswordChangeGoToTheServer()
        {
            using (var client = new ImapClient(ImapClient.ClientMode.Synchronous))
            {
                // The first argument is left empty. The colour is then read back by its category
                // name.
                Assert.Equal(CallResult.Ok, client.SetTagColors(new TagColor("", "Very urgent", "olCategoryColorRed")));
                var colours = new List<TagColor>();
                Assert.Equal(CallResult.Ok, client.GetTagColors(ref colours));
                Assert.Contains(colours, c => c.Name == "Very urgent" && c.Color == "olCategoryColorRed");

                Assert.True(client.CallContact("+420123", "bob@example.com"));
                // An empty number is refused.
                Assert.False(client.CallContact("", "bob@example.com"));

                Assert.Contains(client.GetSuggestedContacts(), c => c.Email == "bob@example.com");
                Assert.False(client.ChangePassword("wrong", "new-pw"));
                // The password is changed and then changed back, because other tests log in as
                // alice with alice-pw.
                Assert.True(client.ChangePassword("alice-pw", "alice-pw2"));
                Assert.True(client.ChangePassword("alice-pw2", "alice-pw"));
            }
        }

        [Fact]
        public void OutlooksPop3PollRaisesASyncRequest()
        {
            // Outlook polls the local POP3 server, and a session from greeting to QUIT makes the
            // server raise SyncRequest.
            var polled = new ManualResetEvent(false);
            SyncRequestOccured handler = (s, e) => polled.Set();
            Pop3Server.Instance.Port = AddInFixture.FreePort();
            Pop3Server.Instance.Start();
            Pop3Server.Instance.SyncRequest += handler;
            try
            {
                using (var pop = new TcpClient("127.0.0.1", Pop3Server.Instance.Port))
                using (var reader = new StreamReader(pop.GetStream()))
                {
                    Assert.StartsWith("+OK", reader.ReadLine());
                    var quit = Encoding.ASCII.GetBytes("QUIT\r\n");
                    pop.GetStream().Write(quit, 0, quit.Length);
                    Assert.StartsWith("+OK", reader.ReadLine());
                }
                Assert.True(polled.WaitOne(5000));
            }
            finally
            {
                Pop3Server.Instance.SyncRequest -= handler;
                Pop3Server.Instance.Stop();
            }

            // With the port of the settings taken, the server listens on another one and answers there.
            var taken = new TcpListener(IPAddress.Loopback, AddInFixture.FreePort());
            taken.Start();
            ConnectorSettings.Instance.Pop3Port = Pop3Server.Instance.Port = ((IPEndPoint)taken.LocalEndpoint).Port;
            Pop3Server.Instance.Start();
            try
            {
                // The client reads Pop3Server.Instance.Port after Start, so it reaches the port
                // the server chose in place of the taken one.
                using (var pop = new TcpClient("127.0.0.1", Pop3Server.Instance.Port) { ReceiveTimeout = 5000 })
                using (var reader = new StreamReader(pop.GetStream()))
                {
                    Assert.StartsWith("+OK", reader.ReadLine());
                }
            }
            finally
            {
                // Stops the server and releases the held port, even after a failed assertion.
                Pop3Server.Instance.Stop();
                taken.Stop();
            }
        }
    }
}

namespace Connector.Tests
{
    [Collection("groupware")]
    public class SetupImapTestTests
    {
        private readonly GroupwareServerFixture m_server;

        public SetupImapTestTests(GroupwareServerFixture server)
        {
            // No LogInAs here: the setup's login test takes the host, user, password and port as
            // arguments, not from ConnectorSettings.
            m_server = server;
        }

        private Setup.Core.ImapTest.ImapTestError Run(string password)
        {
            // Runs the setup's login test as bob against the fixture's IMAP port on a plain line.
            return SetupTests.LoginTest("bob@example.com", password, m_server.ImapPort, Setup.Core.InstallerConfig.LineSecurity.Plain, null);
        }

        [Fact]
        public void SetupsLoginTestAcceptsTheRightPasswordAndNamesAWrongOne()
        {
            Assert.Equal(Setup.Core.ImapTest.ImapTestError.None, Run("bob-pw"));
            Assert.Equal(Setup.Core.ImapTest.ImapTestError.InvalidCredentials, Run("wrong"));
            // That is the test's only report: no later one tells its page otherwise.
            var reports = new List<Setup.Core.ImapTest.ImapTestError>();
            var test = new Setup.Core.ImapTest("127.0.0.1", "bob@example.com", "wrong", Setup.Core.InstallerConfig.LineSecurity.Plain, m_server.ImapPort, null);
            // Every completion report is collected under a lock, because the event can come from
            // another thread.
            test.ImapTestCompleted += (sender, e) => { lock (reports) reports.Add(e.ErrorText); };
            test.BeginImapTest();
            // Waits 3 seconds so that any later report would have arrived before the count is
            // checked.
            Thread.Sleep(3000);
            Assert.Equal(Setup.Core.ImapTest.ImapTestError.InvalidCredentials, Assert.Single(reports));
        }
    }
}
