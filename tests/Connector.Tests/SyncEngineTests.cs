/*
 * Unit and integration tests for the sync engine. In-process tests cover the request queue's
 * de-duplication and priority lane, batched event writes to the local database, the notification
 * center replaying state to a late display, and parsing of sharing-invitation headers. Server
 * tests run against a shared groupware server fixture and cover ACL changes, provisions and
 * tag-colour sync. Several tests touch process-wide singletons such as NotificationCenter,
 * ConnectorSettings, ProvisionsManager and ServiceProvider, and the test-side setting changes stay
 * after a test ends. Each database is opened with Initialize then Open, and closed in a finally
 * block before its directory is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Moq;
using Xunit;
using Events = Zaltavex.GarviTra.Other.Tuple<string, string, string, int>;
using Setup.Core;
using Zaltavex.OutlookConnectorCore.Core.FastDatabase;
using Zaltavex.OutlookConnectorCommunication.Imap;
using Zaltavex.OutlookConnectorCore.Core;
using Zaltavex.OutlookConnectorCore.Core.Colors;
using Zaltavex.OutlookConnectorCore.Core.Items.Supportive;
using Zaltavex.OutlookConnectorCore.Core.Operations;
using Zaltavex.OutlookConnectorCore.Notifications;
using Zaltavex.OutlookConnectorCore.Provisions;
using Zaltavex.OutlookConnectorCore.Requests;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorDefs.Interfaces.Core;
using Zaltavex.OutlookConnectorDefs.Interfaces.Notifications;
using Zaltavex.OutlookConnectorDefs.Objects;
using Zaltavex.OutlookConnectorDefs.Services;
using OlCategoryColor = Microsoft.Office.Interop.Outlook.OlCategoryColor;
using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;

namespace Connector.Tests
{
    /// <summary>
    /// Tests that need no server; any database lives in a fresh temporary directory.
    /// </summary>
    public class SyncEngineTests
    {
        [Fact]
        public void RequestQueueDropsARequestWhoseTwinStillWaits()
        {
            var queue = new RequestQueue();
            queue.Enqueue(new FolderSynchronization("A"));
            queue.Enqueue(new FolderSynchronization("A"));
            queue.Enqueue(new FolderSynchronization("B"));
            // Three enqueues leave two waiting, because the second "A" matches the "A" still
            // queued and is dropped.
            Assert.Equal(2, queue.Count);
            Assert.Equal("A", ((FolderSynchronization)queue.Dequeue()).EntryID);
            // Once taken, the same request may wait again.
            queue.Enqueue(new FolderSynchronization("A"));
            // After the dequeue only "B" waits (Count 1), so 2 here shows the new "A" was
            // accepted.
            Assert.Equal(2, queue.Count);
        }

        [Fact]
        public void RequestQueueServesThePriorityLaneFirstAndNothingWhileClosed()
        {
            var queue = new RequestQueue();
            queue.Enqueue(new FolderSynchronization("standard"));
            queue.EnqueuePriority(new FolderSynchronization("priority"));
            queue.Close();
            // Close makes Dequeue return null but keeps both requests, which come back after Open.
            Assert.Null(queue.Dequeue());
            queue.Open();
            // The priority request was enqueued second yet is served first.
            Assert.Equal("priority", ((FolderSynchronization)queue.Dequeue()).EntryID);
            Assert.Equal("standard", ((FolderSynchronization)queue.Dequeue()).EntryID);
            // An empty, open queue also yields null rather than blocking or throwing.
            Assert.Null(queue.Dequeue());
        }
    
        [Fact]
        public void FastDatabaseBatchWritesAtItsThresholdAndTheRestOnFlush()
        {
            // A GUID-named directory keeps parallel or repeated runs apart, and the finally block
            // removes it recursively.
            string dir = Path.Combine(Path.GetTempPath(), "fastdb-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var db = new Database();
            db.Initialize(Path.Combine(dir, "profile.ocsql.db"));
            // Open must succeed before any read or write; Initialize only supplies the file path.
            Assert.True(db.Open());
            try
            {
                var folder = new Folder { OutlookId = "O1" };
                // Reads the folder's events back from the database and counts only the "added"
                // set; the other collections and maxId are discarded.
                Func<int> stored = () =>
                {
                    var added = new Dictionary<string, bool>();
                    db.GetFolderEvents(folder, added, new Dictionary<string, bool>(), new Dictionary<string, bool>(),
                        new Dictionary<string, bool>(), new Dictionary<string, string>(), new Dictionary<string, string>(), out long maxId);
                    return added.Count;
                };
                // With a threshold of 2, events are held in memory until two are pending.
                var batch = new FastAddHandleEvent(db, 2);
                Func<string, Events> itemAdded = id => new Events("O1", id, "", (int)EventType.StoreItemAdded);
                Assert.True(batch.Add(itemAdded("A")));
                // The first Add reports success but writes nothing yet.
                Assert.Equal(0, stored());
                Assert.True(batch.Add(itemAdded("B")));
                // The second Add reaches the threshold, so both buffered events are written
                // together.
                Assert.Equal(2, stored());
                batch.Add(itemAdded("C"));
                // The third event starts a new batch and stays below the threshold, so the stored
                // count is still 2.
                Assert.Equal(2, stored());
                Assert.True(batch.Flush());
                // Flush writes whatever is pending regardless of the threshold, which brings the
                // total to 3.
                Assert.Equal(3, stored());
                batch.Destruct();
                // Once destructed, the batch refuses further work with InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => batch.Flush());
            }
            finally
            {
                // The database is closed first because its file sits inside the directory being
                // deleted.
                db.Close();
                Directory.Delete(dir, true);
            }
        }
    
        [Fact]
        public void NotificationCenterShowsTheLogSoFarAndEachFolderIgnoreList()
        {
            string dir = Path.Combine(Path.GetTempPath(), "notify-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // SyncerCore owns the database here, and DestroyDatabase in the finally block releases
            // it.
            var syncer = new SyncerCore();
            Assert.True(syncer.InitializeAndOpenDatabase(Path.Combine(dir, "profile.ocsql.db")));
            Database db = syncer.GetDatabase();
            try
            {
                var folder = new Folder { FolderId = "F1", OutlookId = "O1", DisplayPath = "INBOX", DisplayName = "INBOX" };
                Assert.True(db.AddFolder(folder));
                for (int i = 0; i < 3; i++)
                {
                    // Three entries with the same value 5 are added; the display is later expected
                    // to see Count == 1, so repeats of one value count once.
                    db.AddIgnoredEntry(folder, 5);
                }
                var early = new NotificationLog("before the display", null, NotificationLog.NotificationTypes.Info);
                // The log is added before any display exists, so the center has to keep it until
                // Initialize.
                NotificationCenter.Instance.AddNotificationLog(early);

                var display = new Mock<INotificationCenterDisplay>();
                // NotificationCenter.Instance is a singleton, so logs and displays from other
                // tests can reach it as well.
                NotificationCenter.Instance.Initialize(syncer, display.Object);
                display.Verify(d => d.AddNotificationLog(early));
                // On Initialize the display receives the earlier log and one ignore-list entry per
                // folder, matched by OutlookId and DisplayName.
                display.Verify(d => d.AddIgnoreListContent(It.Is<FolderIgnoreListContent>(c => c.FolderEntryId == "O1" && c.FolderName == "INBOX" && c.Count == 1)));

                for (int i = 0; i < 3; i++)
                {
                    db.AddIgnoredEntry(folder, 6);
                }
                NotificationCenter.Instance.ItemIgnored(folder);
                // Three entries with the new value 6 raise the count to 2, and ItemIgnored pushes
                // that refreshed content to the display.
                display.Verify(d => d.ItemIgnored(It.Is<FolderIgnoreListContent>(c => c.FolderEntryId == "O1" && c.Count == 2)));
                NotificationCenter.Instance.IgnoreListDeleted("O1");
                // Deleting an ignore list is forwarded to the display by the folder's entry id.
                display.Verify(d => d.IgnoreListDeleted("O1"));
            }
            finally
            {
                syncer.DestroyDatabase();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void SubscriberReadsTheSharingInvitationHeader()
        {
            // The header is a run of key="value" pairs; the folder name is percent-encoded.
            string header = "method=\"subscribe\" user=\"alice@example.com\" folder=\"Team%20Calendar\" right=\"98\" url=\"https://mail.example.com/x\"";
            Assert.True(Subscriber.ParseHeader(header, out Subscriber.Details details));
            Assert.Equal("alice@example.com", details.User);
            // The %20 in the header comes back decoded as a space.
            Assert.Equal("Team Calendar", details.Folder);
            // The url in this header uses https, and Ssl is expected to be true.
            Assert.True(details.Ssl);
            // 98 = folder read (0x40), items read (0x20) and write (0x02).
            Assert.Contains(Localizer.Instance.GetText("AR_CBF_READ", false), details.FolderRights);
            // Folder write is not among the folder rights the value 98 grants.
            Assert.DoesNotContain(Localizer.Instance.GetText("AR_CBF_WRITE", false), details.FolderRights);
            Assert.Contains(Localizer.Instance.GetText("AR_CB_READ", false), details.ItemsRights);
            Assert.Contains(Localizer.Instance.GetText("AR_CB_WRITE", false), details.ItemsRights);
            // Without the url the header is not an invitation for this connector.
            Assert.False(Subscriber.ParseHeader(header.Substring(0, header.IndexOf(" url=")), out details));
        }
    }

    /// <summary>
    /// Tests in the "groupware" collection share one GroupwareServerFixture, and xUnit runs them
    /// one after another.
    /// </summary>
    [Collection("groupware")]
    public class SyncEngineServerTests : IDisposable
    {
        private readonly GroupwareServerFixture m_server;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own directory.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "syncserver-" + Guid.NewGuid().ToString("N"));

        public SyncEngineServerTests(GroupwareServerFixture server)
        {
            m_server = server;
            // Every test starts logged in as this default user; a test may switch accounts
            // afterwards.
            server.LogInAs("alice@example.com", "alice-pw");
            Directory.CreateDirectory(m_dir);
        }

        public void Dispose()
        {
            // Runs after each test and removes all database files made by OpenDatabase.
            Directory.Delete(m_dir, true);
        }

        private Database OpenDatabase()
        {
            var db = new Database();
            // Each call opens a separate, new database file in the test's directory.
            db.Initialize(Path.Combine(m_dir, Guid.NewGuid().ToString("N") + ".db"));
            Assert.True(db.Open());
            return db;
        }

        [Fact]
        public void SetAclRemovesOldRightsBeforeItGrantsTheNewOnes()
        {
            using (var client = new ImapClient(ImapClient.ClientMode.Synchronous))
            {
                var folder = new Folder { FullPath = "Plans", OutlookId = "Plans" };
                Assert.Equal(CallResult.Ok, client.CreateFolder(folder));
                // An entry with narrow rights is set up first so that SetAcl has something to
                // replace.
                Assert.True(client.SetAcl("Plans", "bob@example.com", "lr"));
                // Bob's old entry is removed and his new one granted: a grant sent first would be
                // removed right after it.
                var granted = new UserPermissions("bob@example.com", "lrswipkxte");
                folder.PermissionsToRemove.Add(new UserPermissions("bob@example.com", "lr"));
                folder.PermissionsToSet.Add(granted);

                var operation = new SetAcl(folder);
                var done = new ManualResetEvent(false);
                operation.OperationCompleted += (sender, args) => done.Set();
                operation.Start();
                // SetAcl finishes asynchronously; WaitOne returns false after 10 seconds without
                // OperationCompleted, which fails the test.
                Assert.True(done.WaitOne(10000));
                Assert.True(operation.IsValid);

                bool inherited;
                // Single throws if the user has no entry or more than one, so this also checks
                // that the removal did not leave both entries in place.
                UserPermissions bob = client.FetchAcl(folder, out inherited).Single(p => p.Email == "bob@example.com");
                Assert.Equal(granted.GetRightsString(), bob.GetRightsString());
                // The granted string is expected to give item write and delete but not administer.
                Assert.True(bob.ItemsWrite && bob.ItemsDelete && !bob.Administer);
                client.DeleteFolder(folder);
            }
        }

        [Fact]
        public void ProvisionsAreStoredAndAppliedOnceToTheSettingsTheyName()
        {
            int imapPort, smtpPort;
            // Starts a separate server process with one user and two provisions, one of them
            // naming a setting that does not exist; its ports come back through the out
            // parameters.
            var process = GroupwareServerFixture.Start(new[]
            {
                "user carol@example.com carol-pw Carol", "provision carol@example.com SyncSignatures user true", "provision carol@example.com NoSuchSetting user 1"
            }, out imapPort, out smtpPort);
            Database db = OpenDatabase();
            try
            {
                m_server.LogInAs("carol@example.com", "carol-pw");
                // Points the settings at the new server's IMAP port; ConnectorSettings.Instance is
                // shared, so this value stays after the test.
                ConnectorSettings.Instance.Port = imapPort;
                // Starting from false means a true value afterwards can only come from the
                // provision.
                ConnectorSettings.Instance.SyncSignatures = false;
                ProvisionsManager.Instance.Initialize(null, db);
                // Refresh fetches the provisions, stores them in the database given to Initialize,
                // and applies them to the settings.
                ProvisionsManager.Instance.Refresh();
                Assert.True(ConnectorSettings.Instance.CanDoProvisions);
                Assert.True(ConnectorSettings.Instance.SyncSignatures);
                Assert.Contains(db.LoadProvisions(), p => p.Name == "SyncSignatures" && p.Value == "true");
                // The unknown setting is still stored even though there is nothing to apply it to.
                Assert.Contains(db.LoadProvisions(), p => p.Name == "NoSuchSetting");

                // The user's later choice stands until the server changes the provision.
                ConnectorSettings.Instance.SyncSignatures = false;
                ProvisionsManager.Instance.Refresh();
                // A second Refresh with an unchanged provision does not apply it again, so the
                // user's false stays.
                Assert.False(ConnectorSettings.Instance.SyncSignatures);
            }
            finally
            {
                // The singleton, the database and the extra server process are all torn down
                // whether or not the asserts passed.
                ProvisionsManager.Instance.Destroy();
                db.Close();
                process.Kill();
            }
        }

        [Fact]
        public void ColorSyncCarriesNewTagsBothWaysAndSettlesConflictsAsSet()
        {
            // GuiProvider is process-wide, so the previous loader is saved here and put back in
            // the finally block.
            ILoader previous = ServiceProvider.Instance.GuiProvider;
            var loader = new Mock<ILoader>();
            var outlook = new Dictionary<string, OlCategoryColor> { { "Outlook tag", OlCategoryColor.olCategoryColorBlue } };
            // GetCategories hands out a copy, and UpdateCategories replaces the test's dictionary,
            // so Outlook changes are seen only through UpdateCategories.
            loader.Setup(l => l.GetCategories()).Returns(() => new Dictionary<string, OlCategoryColor>(outlook));
            loader.Setup(l => l.UpdateCategories(It.IsAny<Dictionary<string, OlCategoryColor>>()))
                .Callback<Dictionary<string, OlCategoryColor>>(c => outlook = c).Returns(true);
            ServiceProvider.Instance.GuiProvider = loader.Object;
            Database db = OpenDatabase();
            try
            {
                using (var client = new ImapClient(ImapClient.ClientMode.Synchronous))
                {
                    // Reads every server tag and picks the named one; Single throws if the tag is
                    // missing.
                    Func<string, string> serverColor = name =>
                    {
                        var tags = new List<TagColor>();
                        client.GetTagColors(ref tags);
                        return tags.Single(t => t.Name == name).Color;
                    };
                    Assert.Equal(CallResult.Ok, client.SetTagColors(new TagColor("", "Server tag", "#C11A25")));
                    Assert.True(new ColorSync(client, db, true).Start());
                    // The tag that existed only on the server now exists in Outlook with a mapped
                    // colour.
                    Assert.Equal(OlCategoryColor.olCategoryColorDarkRed, outlook["Server tag"]);
                    // The tag that existed only in Outlook now exists on the server, with the
                    // colour ToServer gives for blue.
                    Assert.Equal(ColorSync.ToServer(OlCategoryColor.olCategoryColorBlue), serverColor("Outlook tag"));

                    // Both sides changed "Server tag" since: the server wins, then the client wins.
                    client.SetTagColors(new TagColor("", "Server tag", "#4F4F4F"));
                    outlook["Server tag"] = OlCategoryColor.olCategoryColorGreen;
                    Assert.True(new ColorSync(client, db, true).Start());
                    // With true passed to the constructor, the conflict is settled toward the
                    // server's new colour, which is expected to map to black.
                    Assert.Equal(OlCategoryColor.olCategoryColorBlack, outlook["Server tag"]);

                    client.SetTagColors(new TagColor("", "Server tag", "#C11A25"));
                    outlook["Server tag"] = OlCategoryColor.olCategoryColorGreen;
                    Assert.True(new ColorSync(client, db, false).Start());
                    // With false, the Outlook colour wins and is written back to the server.
                    Assert.Equal(ColorSync.ToServer(OlCategoryColor.olCategoryColorGreen), serverColor("Server tag"));
                    Assert.Equal(OlCategoryColor.olCategoryColorGreen, outlook["Server tag"]);
                }
            }
            finally
            {
                // Restores the loader even if an assert failed, so later tests see the previous
                // GUI provider.
                ServiceProvider.Instance.GuiProvider = previous;
                db.Close();
            }
        }
    }
}
