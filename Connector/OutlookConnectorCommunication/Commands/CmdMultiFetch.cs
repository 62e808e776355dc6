/*
 * Fetches the chosen part of every item in a batch with one UID FETCH and copies each reply's
 * attributes and body onto the matching batch item.
 */
using System.Collections.Generic;
using System.IO;
using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorCommunication.Requests.Batches;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// UID FETCH of a batch's items in the part the batch wants: the whole message
    /// (BODY.PEEK[]), its header (BODY.PEEK[HEADER]) or only flags and size (NoMessage). Each
    /// body is written to the item's own temporary file (Item.FileName).
    /// </summary>
    public class CmdMultiFetch : ImapCommand
    {
        public ItemBatch Batch { get; private set; }

        public CmdMultiFetch(ItemBatch batch)
        {
            Batch = batch;
            ParentFolder = batch.ParentFolder;
            FolderDependent = true;
        }

        protected override string CommandText
        {
            get
            {
                string part = string.Empty;
                // Body and All both fetch the full message; any order other than these and Headers
                // leaves the part empty, so only FastItems is asked for.
                if (Batch.DownloadOrder == ItemPart.Body || Batch.DownloadOrder == ItemPart.All)
                {
                    part = " BODY.PEEK[]";
                }
                else if (Batch.DownloadOrder == ItemPart.Headers)
                {
                    part = " BODY.PEEK[HEADER]";
                }
                // PEEK keeps the server from setting \Seen on the fetched messages (RFC 3501).
                return string.Format("UID FETCH {0} ({1}{2})", FetchAttributes.UidSet(Batch.Items), FetchAttributes.FastItems, part);
            }
        }

        protected override void OnUntagged(string response, List<byte[]> literals)
        {
            List<object> attributes = FetchAttributes.Parse(response, literals);
            if (attributes == null)
            {
                return;
            }
            // A scratch Item receives the attributes only to learn the reply's UID; replies whose
            // UID is not in the batch are ignored.
            Item fetched = new Item(ParentFolder);
            FetchAttributes.Apply(fetched, attributes);
            Item item = Batch.Items.Find(i => i.Uid == fetched.Uid);
            if (item != null)
            {
                FetchAttributes.Apply(item, attributes);
                byte[] body = FetchAttributes.Body(attributes);
                if (body != null)
                {
                    // The item's buffer is created under the temp path before the body is written
                    // to item.FileName.
                    item.CreateInternalBuffer(ConnectorSettings.Instance.ApplicationTempPath);
                    File.WriteAllBytes(item.FileName, body);
                    item.ContentSize = body.Length;
                    // Only items that got a body are marked Completed; a flags-only fetch leaves
                    // the state as it was.
                    item.CurrentItemState = ItemState.Completed;
                }
            }
        }
    }
}
