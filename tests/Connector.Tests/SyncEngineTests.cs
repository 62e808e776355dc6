using Xunit;
using Zaltavex.OutlookConnectorCore.Requests;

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
    }
}
