/*
 * Queues one APPEND batch per item and counts completions as UploadBatch tasks report back. The
 * constructor builds the batch list in item order, so a batch's index equals its item's index in
 * m_items.
 */
using System.Collections.Generic;
using Zaltavex.OutlookConnectorCommunication.Requests.Base;
using Zaltavex.OutlookConnectorCommunication.Requests.Batches;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Requests
{
    /// <summary>
    /// Uploads items, one APPEND each; every item is its own batch, so ItemCompleted is raised
    /// per item and RequestCompleted after the last.
    /// </summary>
    public class AddItems : ImapRequest
    {
        private readonly List<Item> m_items;

        public AddItems(List<Item> items)
        {
            // The list is copied, so later changes to the caller's list cannot shift the
            // item-to-batch indices.
            m_items = new List<Item>(items);
            foreach (Item item in m_items)
            {
                ItemBatch batch = new ItemBatch(item.ParentFolder, item.DownloadOrder);
                batch.Items.Add(item);
                m_itemsBatches.Add(batch);
            }
        }

        public List<Item> GetItems()
        {
            return m_items;
        }

        public override void ReportItemIsCompleted(Task task)
        {
            UploadBatch uploadBatch = task as UploadBatch;
            if (uploadBatch != null)
            {
                ItemBatch batch;
                bool completed;
                lock (Locker)
                {
                    // The batch is found by the item's position in the copied list, so an item
                    // present twice always maps to its first batch. The count and the completion
                    // check are read together under the lock, while the events are raised after it
                    // is released.
                    batch = m_itemsBatches[m_items.IndexOf(uploadBatch.Item)];
                    m_completedBatches++;
                    completed = IsCompleted;
                }
                OnItemCompleted(new ItemCompletedEventArgs(batch));
                if (completed)
                {
                    RequestStatus = ReuqestStatus.Passed;
                    OnRequestCompleted(new RequestCompletedEventArgs());
                }
            }
        }
    }
}
