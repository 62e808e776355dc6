using System.Collections.Generic;
using Zaltavex.OutlookConnectorCommunication.Requests.Base;
using Zaltavex.OutlookConnectorCommunication.Requests.Batches;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Requests
{
    /// <summary>
    /// Downloads items in the part each one asks for (DownloadOrder). The client fetches one
    /// batch per command and reports each back; ItemCompleted is raised per batch and
    /// RequestCompleted after the last.
    /// </summary>
    public class GetItems : ImapRequest
    {
        /// <summary>
        /// Most items one fetch command carries.
        /// </summary>
        private const int m_batchSize = 20;

        private readonly List<Item> m_items;

        public GetItems(Item[] items)
        {
            m_items = new List<Item>(items);
        }

        /// <summary>
        /// Groups the items by folder and wanted part, in their order, into batches of at most
        /// m_batchSize.
        /// </summary>
        public void PrepareBatches()
        {
            lock (Locker)
            {
                m_itemsBatches.Clear();
                Dictionary<string, ItemBatch> open = new Dictionary<string, ItemBatch>();
                foreach (Item item in m_items)
                {
                    string key = item.ParentFolder.OutlookId + "|" + item.DownloadOrder;
                    ItemBatch batch;
                    if (!open.TryGetValue(key, out batch) || batch.Count >= m_batchSize)
                    {
                        batch = new ItemBatch(item.ParentFolder, item.DownloadOrder);
                        open[key] = batch;
                        m_itemsBatches.Add(batch);
                    }
                    batch.Items.Add(item);
                }
            }
        }

        public List<ItemBatch> GetBatches()
        {
            return m_itemsBatches;
        }

        public override void ReportItemIsCompleted(Task task)
        {
            DownloadBatch downloadBatch = task as DownloadBatch;
            if (downloadBatch != null)
            {
                bool completed;
                lock (Locker)
                {
                    m_completedBatches++;
                    completed = IsCompleted;
                }
                OnItemCompleted(new ItemCompletedEventArgs(downloadBatch.Batch));
                if (completed)
                {
                    RequestStatus = ReuqestStatus.Passed;
                    OnRequestCompleted(new RequestCompletedEventArgs());
                }
            }
        }
    }
}
