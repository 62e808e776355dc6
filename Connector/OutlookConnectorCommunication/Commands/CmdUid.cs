/*
 * Fetches the fast attributes of one UID and turns each untagged FETCH reply into a new Item of
 * the folder.
 */
using System.Collections.Generic;
using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// UID FETCH of one UID's flags, size, date and mod-sequence; UidResult is empty when the
    /// message is gone.
    /// </summary>
    public class CmdUid : ImapCommand
    {
        private readonly long m_uid;

        public List<Item> UidResult { get; private set; }

        public CmdUid(Folder folder, long uid)
        {
            ParentFolder = folder;
            FolderDependent = true;
            m_uid = uid;
        }

        public override void InitializeCommandState()
        {
            base.InitializeCommandState();
            // A new list per run; when no FETCH reply arrives it stays empty.
            UidResult = new List<Item>();
        }

        protected override string CommandText
        {
            // For UID 42 this sends "UID FETCH 42 (" followed by FastItems and ")".
            get { return string.Format("UID FETCH {0} ({1})", m_uid, FetchAttributes.FastItems); }
        }

        protected override void OnUntagged(string response, List<byte[]> literals)
        {
            List<object> attributes = FetchAttributes.Parse(response, literals);
            // Replies for which FetchAttributes.Parse returns null are skipped; the rest are added
            // in arrival order.
            if (attributes != null)
            {
                Item item = new Item(ParentFolder);
                FetchAttributes.Apply(item, attributes);
                UidResult.Add(item);
            }
        }
    }
}
