using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Requests
{
    /// <summary>
    /// A download the user waits for (an item opened in Outlook): its fetch goes to the client's
    /// priority queue.
    /// </summary>
    public class GetPriorityItems : GetItems
    {
        public GetPriorityItems(Item item)
            : base(new Item[] { item })
        {
            IsPrioritized = true;
        }
    }
}
