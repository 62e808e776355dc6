using System.Collections.Generic;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Requests.Batches
{
    /// <summary>
    /// Items of one folder fetched or uploaded together, all wanting the same part.
    /// </summary>
    public class ItemBatch
    {
        public List<Item> Items { get; private set; }

        public Folder ParentFolder { get; private set; }

        public ItemPart DownloadOrder { get; private set; }

        public int Count
        {
            get { return Items.Count; }
        }

        public ItemBatch(Folder parentFolder, ItemPart downloadOrder)
        {
            Items = new List<Item>();
            ParentFolder = parentFolder;
            DownloadOrder = downloadOrder;
        }
    }
}
