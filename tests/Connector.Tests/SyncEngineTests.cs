using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using Events = Zaltavex.GarviTra.Other.Tuple<string, string, string, int>;
using Setup.Core;
using Zaltavex.OutlookConnectorCore.Core.FastDatabase;
using Zaltavex.OutlookConnectorCore.Core.Items.Supportive;
using Zaltavex.OutlookConnectorCore.Requests;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;

namespace Connector.Tests
{
    public class SyncEngineTests
    {
        [Fact]
        public void RequestQueueDropsARequestWhoseTwinStillWaits()
        {
            var queue = new RequestQueue();
            queue.Enqueue(new FolderSynchronization("A"));
            queue.Enqueue(new FolderSynchronization("A"));
            queue.Enqueue(new FolderSynchronization("B"));
            Assert.Equal(2, queue.Count);
            Assert.Equal("A", ((FolderSynchronization)queue.Dequeue()).EntryID);
            // Once taken, the same request may wait again.
            queue.Enqueue(new FolderSynchronization("A"));
            Assert.Equal(2, queue.Count);
        }

        [Fact]
        public void RequestQueueServesThePriorityLaneFirstAndNothingWhileClosed()
        {
            var queue = new RequestQueue();
            queue.Enqueue(new FolderSynchronization("standard"));
            queue.EnqueuePriority(new FolderSynchronization("priority"));
            queue.Close();
            Assert.Null(queue.Dequeue());
            queue.Open();
            Assert.Equal("priority", ((FolderSynchronization)queue.Dequeue()).EntryID);
            Assert.Equal("standard", ((FolderSynchronization)queue.Dequeue()).EntryID);
            Assert.Null(queue.Dequeue());
        }
    
        [Fact]
        public void FastDatabaseBatchWritesAtItsThresholdAndTheRestOnFlush()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fastdb-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var db = new Database();
            db.Initialize(Path.Combine(dir, "profile.ocsql.db"));
            Assert.True(db.Open());
            try
            {
                var folder = new Folder { OutlookId = "O1" };
                Func<int> stored = () =>
                {
                    var added = new Dictionary<string, bool>();
                    db.GetFolderEvents(folder, added, new Dictionary<string, bool>(), new Dictionary<string, bool>(),
                        new Dictionary<string, bool>(), new Dictionary<string, string>(), new Dictionary<string, string>(), out long maxId);
                    return added.Count;
                };
                var batch = new FastAddHandleEvent(db, 2);
                Func<string, Events> itemAdded = id => new Events("O1", id, "", (int)EventType.StoreItemAdded);
                Assert.True(batch.Add(itemAdded("A")));
                Assert.Equal(0, stored());
                Assert.True(batch.Add(itemAdded("B")));
                Assert.Equal(2, stored());
                batch.Add(itemAdded("C"));
                Assert.Equal(2, stored());
                Assert.True(batch.Flush());
                Assert.Equal(3, stored());
                batch.Destruct();
                Assert.Throws<InvalidOperationException>(() => batch.Flush());
            }
            finally
            {
                db.Close();
                Directory.Delete(dir, true);
            }
        }
    
        [Fact]
        public void SubscriberReadsTheSharingInvitationHeader()
        {
            string header = "method=\"subscribe\" user=\"alice@example.com\" folder=\"Team%20Calendar\" right=\"98\" url=\"https://mail.example.com/x\"";
            Assert.True(Subscriber.ParseHeader(header, out Subscriber.Details details));
            Assert.Equal("alice@example.com", details.User);
            Assert.Equal("Team Calendar", details.Folder);
            Assert.True(details.Ssl);
            // 98 = folder read (0x40), items read (0x20) and write (0x02).
            Assert.Contains(Localizer.Instance.GetText("AR_CBF_READ", false), details.FolderRights);
            Assert.DoesNotContain(Localizer.Instance.GetText("AR_CBF_WRITE", false), details.FolderRights);
            Assert.Contains(Localizer.Instance.GetText("AR_CB_READ", false), details.ItemsRights);
            Assert.Contains(Localizer.Instance.GetText("AR_CB_WRITE", false), details.ItemsRights);
            // Without the url the header is not an invitation for this connector.
            Assert.False(Subscriber.ParseHeader(header.Substring(0, header.IndexOf(" url=")), out details));
        }
    }
}
