/*
 * Checks the per-profile database and the settings kept in it, each test on a new file in its own
 * temporary directory. xUnit builds a new instance for each test, so the constructor opens a fresh
 * database, and Dispose closes it and deletes the directory. Reopen closes the file and opens the
 * same path again, so assertions after it read what was persisted, not what sits in memory.
 * Folders, items, item events, the ignore list, settings, provisions and read receipts are each
 * written through Database and read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorDefs.Objects;
using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;

namespace Connector.Tests
{
    /// <summary>
    /// The database and settings as SyncerCore opens them: new Database, Initialize(path), Open,
    /// then ConnectorSettings.Instance.Initialize(db) and Load.
    /// </summary>
    public class StorageTests : IDisposable
    {
        /// <summary>
        /// A unique name per instance keeps tests from sharing a database file.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "storage-" + Guid.NewGuid().ToString("N"));
        private readonly string m_path;
        private Database m_db;

        public StorageTests()
        {
            Directory.CreateDirectory(m_dir);
            m_path = Path.Combine(m_dir, "profile.ocsql.db");
            m_db = Open();
        }

        public void Dispose()
        {
            // The database is closed before the directory is deleted, since a file still held open
            // could block the deletion.
            m_db.Close();
            Directory.Delete(m_dir, true);
        }

        private Database Open()
        {
            // Initialize takes the path first and Open comes after; Open returning false fails the
            // test.
            var db = new Database();
            db.Initialize(m_path);
            Assert.True(db.Open());
            return db;
        }

        private void Reopen()
        {
            // Closing first releases the file before the same path is opened again.
            m_db.Close();
            m_db = Open();
        }

        /// <summary>
        /// Builds a default folder of Inbox type with fixed sync state. DisplayName is the part
        /// after the last '/'; for "INBOX", LastIndexOf gives -1, so the whole path is kept.
        /// </summary>
        private static Folder NewFolder(string id, string outlookId, string path)
        {
            return new Folder
            {
                FolderId = id, OutlookId = outlookId, DisplayPath = path, DisplayName = path.Substring(path.LastIndexOf('/') + 1),
                DefaultFolderType = DefaultFolderType.Inbox, IsDefault = true, UidValidity = 7, HighestModSeq = 99,
                LastSyncTime = new DateTime(2020, 5, 6), FolderSessionRights = SessionRights.iaclRead | SessionRights.iaclInsert
            };
        }

        [Fact]
        public void NewDatabaseCreatesItsSchemaAndReopensThroughTheVersionPath()
        {
            // A new file gets all eight tables on its first Open.
            foreach (var table in new[] { "items", "folders", "itemevents", "ignorelist", "settings", "provisions", "readreceipts", "categories" })
            {
                Assert.True(m_db.TableExists(table), table);
            }
            m_db.AddFolder(NewFolder("F1", "O1", "INBOX"));
            Reopen();
            // After the existing file is reopened, the journal reports schema version 5, and
            // GetInboxId returns the Outlook id of the folder stored with the Inbox type.
            Assert.Equal("5", m_db.GetVersionJournalDbVersion());
            Assert.Equal("O1", m_db.GetInboxId());
        }

        [Fact]
        public void FoldersAndItemsAreStoredUpdatedReadBackAndDeleted()
        {
            var inbox = NewFolder("F1", "O1", "INBOX");
            var sub = NewFolder("F2", "O2", "INBOX/Sub");
            sub.DefaultFolderType = DefaultFolderType.Drafts;
            sub.IsDefault = false;
            // Parent links the subfolder to the inbox, so the stored tree nests it.
            sub.Parent = inbox;
            Assert.True(m_db.AddFolder(inbox));
            Assert.True(m_db.AddFolder(sub));
            // A second folder with FolderId F1 is rejected even though its Outlook id and path
            // differ.
            Assert.False(m_db.AddFolder(NewFolder("F1", "O9", "Other")));

            var item = new Item(inbox) { Uid = 12, EntryID = "E1", IWId = "G1", ModSeq = 5, ExpectedSize = 2048, IsSeen = true, OutlookTags = "Red, Work" };
            item.LastModificationTime = new DateTime(2021, 1, 2, 3, 4, 5);
            Assert.True(m_db.AddItem(item));
            Reopen();

            // The tree's root is a container whose only child is the inbox, and the subfolder sits
            // under the inbox.
            Folder tree = m_db.GetFoldersTree();
            Folder readInbox = Assert.Single(tree.Subfolders());
            Folder readSub = Assert.Single(readInbox.Subfolders());
            Assert.Equal("INBOX/Sub", readSub.DisplayPath);
            Assert.Equal("F1", readSub.ParentFolderId);
            Assert.Equal(DefaultFolderType.Drafts, readSub.DefaultFolderType);
            Assert.Equal(7, readInbox.UidValidity);
            Assert.Equal(new DateTime(2020, 5, 6), readInbox.LastSyncTime);
            Assert.Equal(SessionRights.iaclRead | SessionRights.iaclInsert, readInbox.FolderSessionRights);

            Item read = m_db.GetItem(readInbox, 12);
            Assert.Equal("E1", read.EntryID);
            Assert.Equal("G1", read.IWId);
            Assert.True(read.IsSeen);
            // The tag hash the item created is stored and read back as DBTagsHash.
            Assert.Equal(item.CreatedTagsHash, read.DBTagsHash);
            Assert.Equal(item.LastModificationTime, read.LastModificationTime);
            // Items are read with their parent folder attached.
            Assert.Equal("O1", read.ParentFolder.OutlookId);

            read.IsFlagged = true;
            read.OutlookTags = "Work";
            // UpdateItemFlags writes both the flags and the new tag hash. IsSeen survives because
            // only IsFlagged was added.
            Assert.True(m_db.UpdateItemFlags(readInbox, read));
            // GetItemGlobal finds the item by EntryID without being given a folder.
            Item flagged = m_db.GetItemGlobal("E1");
            Assert.True(flagged.IsFlagged && flagged.IsSeen);
            Assert.Equal(read.CreatedTagsHash, flagged.DBTagsHash);
            // "Work" alone hashes differently from "Red, Work".
            Assert.NotEqual(item.CreatedTagsHash, flagged.DBTagsHash);

            Assert.True(m_db.DeleteItems(readInbox, new List<Item> { flagged }));
            Assert.Null(m_db.GetItem(readInbox, 12));
            Assert.True(m_db.DeleteFolder(readSub));
            // After deletion the folder can no longer be found by its Outlook id.
            Assert.Null(m_db.GetFolder("O2"));
        }

        [Fact]
        public void ItemEventsFoldIntoChangeListsWithDeleteTakingOver()
        {
            // The folder is not added to the database, because events are keyed by Outlook id
            // strings.
            var folder = NewFolder("F1", "O1", "INBOX");
            m_db.AddFolderEvent("O1", "A", "", (int)EventType.StoreItemAdded);
            m_db.AddFolderEvent("O1", "B", "", (int)EventType.StoreItemChanged);
            m_db.AddFolderEvent("O1", "C", "", (int)EventType.StoreItemChanged);
            // C is changed and then removed, so it ends up only in the deleted list.
            m_db.AddFolderEvent("O1", "C", "", (int)EventType.StoreItemRemoved);
            // D's move out records its target folder, O2.
            m_db.AddFolderEvent("O1", "D", "O2", (int)EventType.StoreItemMovedOut);
            // This event belongs to O2, so a read for O1 skips it.
            m_db.AddFolderEvent("O2", "X", "", (int)EventType.StoreItemChanged);
            // An item ignored from its third failure keeps only its own events out.
            m_db.AddFolderEvent("O1", "E", "", (int)EventType.StoreItemChanged);
            for (int i = 0; i < 3; i++)
            {
                m_db.AddIgnoredEntry("O1", "E", ItemFailReason.CorruptedMessage);
            }

            var added = new Dictionary<string, bool>();
            var changed = new Dictionary<string, bool>();
            var deleted = new Dictionary<string, bool>();
            var copied = new Dictionary<string, bool>();
            var movedIn = new Dictionary<string, string>();
            var movedOut = new Dictionary<string, string>();
            // maxId holds the highest event id read. ClearFolderEvents then removes the folder's
            // events up to that id, so a second read finds none.
            Assert.True(m_db.GetFolderEvents(folder, added, changed, deleted, copied, movedIn, movedOut, out long maxId));
            Assert.Equal(new[] { "A" }, added.Keys);
            // Only B is listed: C's change gives way to its removal, and E is ignored.
            Assert.Equal(new[] { "B" }, changed.Keys);
            Assert.Equal(new[] { "C" }, deleted.Keys);
            Assert.Equal("O2", movedOut["D"]);

            Assert.True(m_db.ClearFolderEvents(folder, maxId));
            added.Clear();
            m_db.GetFolderEvents(folder, added, changed, deleted, copied, movedIn, movedOut, out maxId);
            Assert.Empty(added);
        }

        [Fact]
        public void AnItemIsIgnoredFromItsThirdFailureUntilTheListIsCleared()
        {
            var folder = NewFolder("F1", "O1", "INBOX");
            m_db.AddFolder(folder);
            // AddIgnoredEntry counts failures per folder and UID, and two failures are not enough.
            m_db.AddIgnoredEntry(folder, 5);
            m_db.AddIgnoredEntry(folder, 5);
            Assert.False(m_db.ItemIsIgnored("O1", 5));
            m_db.AddIgnoredEntry(folder, 5);
            Assert.True(m_db.ItemIsIgnored("O1", 5));
            // Item2 counts the folder's ignored items, one here.
            Assert.Equal(1, m_db.GetIgnoreListContent("O1").Item2);
            // The overload without a folder id maps each Outlook id to a tuple whose first part is
            // the folder.
            Assert.Equal("F1", m_db.GetIgnoreListContent()["O1"].Item1.FolderId);

            m_db.ClearIgnoreList("O1");
            Assert.False(m_db.ItemIsIgnored("O1", 5));
            // After clearing, the folder has no entry at all, so GetIgnoreListContent returns null
            // rather than a zero count.
            Assert.Null(m_db.GetIgnoreListContent("O1"));
        }

        [Fact]
        public void SettingsAreSavedAndLoadedWithThePasswordProtected()
        {
            // ConnectorSettings is one shared instance, and it must be initialized with the open
            // database and loaded before use.
            var settings = ConnectorSettings.Instance;
            settings.Initialize(m_db);
            settings.Load();
            settings.Hostname = "mail.example.org";
            settings.RememberPassword = true;
            settings.NewProfilePassword("s3cret");
            // NewProfilePassword saves the settings, which IsSaved confirms.
            Assert.True(settings.IsSaved);

            var stored = new Dictionary<string, string>();
            foreach (object[] row in m_db.LoadSettingsRows())
            {
                stored[(string)row[0]] = (string)row[1];
            }
            // Each row is a key and a value. The password is stored under protection level 2 in a
            // form other than its plain text.
            Assert.Equal("2", stored["PROTECTIONLEVEL"]);
            Assert.False(string.IsNullOrEmpty(stored["PASSWORD"]));
            Assert.NotEqual("s3cret", stored["PASSWORD"]);

            // This change comes after the save and is never saved, so it is lost on reload.
            settings.Hostname = "changed.example.org";
            Reopen();
            settings.Initialize(m_db);
            settings.Load();
            Assert.Equal("mail.example.org", settings.Hostname);
            // Load restores the plain password from its stored form.
            Assert.Equal("s3cret", settings.Password);
        }

        [Fact]
        public void ProvisionsAndReadReceiptsRoundTrip()
        {
            m_db.AddProvisionedSettings(new List<Provision> { new Provision("sync.days", "30 days", "2024-01-01", "force") });
            // Adding a provision under a key already stored replaces it: one row remains, with the
            // newer value and mode.
            m_db.AddProvisionedSetting(new Provision("sync.days", "60", "2024-02-01", "default"));
            Provision provision = Assert.Single(m_db.LoadProvisions());
            Assert.Equal("60", provision.Value);
            Assert.Equal("default", m_db.GetProvisionedSetting("sync.days").Mode);
            m_db.ClearProvisions();
            Assert.Empty(m_db.LoadProvisions());

            // The second argument is read back as Recipient and the fourth as Subject.
            var receipt = new ReadReceipt("boss@example.org", "me@example.org", "Plan", "Read: Plan", "Read on %READ%", "E7");
            m_db.AddReadReceipt(receipt);
            // An added receipt stays pending until RemoveReadReceipt takes it out.
            ReadReceipt pending = Assert.Single(m_db.PendingReadReceipts());
            Assert.Equal("Read: Plan", pending.Subject);
            Assert.Equal("me@example.org", pending.Recipient);
            m_db.RemoveReadReceipt(pending);
            Assert.Empty(m_db.PendingReadReceipts());
        }
    }
}
