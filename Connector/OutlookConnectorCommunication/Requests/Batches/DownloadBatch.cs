using Zaltavex.OutlookConnectorCommunication.Requests.Base;

namespace Zaltavex.OutlookConnectorCommunication.Requests.Batches
{
    /// <summary>
    /// A fetched batch, reported back to its GetItems request.
    /// </summary>
    public class DownloadBatch : ImapRequest.Task
    {
        public ItemBatch Batch { get; private set; }

        public DownloadBatch(ItemBatch batch)
        {
            Batch = batch;
        }
    }
}
