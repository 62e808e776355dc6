using Zaltavex.OutlookConnectorCommunication.Requests.Base;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Requests.Batches
{
    /// <summary>
    /// An appended item, reported back to its AddItems request.
    /// </summary>
    public class UploadBatch : ImapRequest.Task
    {
        public Item Item { get; private set; }

        public UploadBatch(Item item)
        {
            Item = item;
        }
    }
}
