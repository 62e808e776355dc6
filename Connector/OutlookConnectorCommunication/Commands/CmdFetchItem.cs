using Zaltavex.OutlookConnectorCommunication.Requests.Batches;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// The fetch of a batch holding a single item.
    /// </summary>
    public class CmdFetchItem : CmdMultiFetch
    {
        public CmdFetchItem(ItemBatch batch)
            : base(batch)
        {
        }
    }
}
