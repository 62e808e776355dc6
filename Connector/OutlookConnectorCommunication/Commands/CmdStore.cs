/*
 * Builds a silent UID STORE from a UID set, a sign chosen by StoreType and a flag list, and sets
 * StoreResult once the command completes.
 */
using System.Collections.Generic;
using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// UID STORE (RFC 3501 6.4.6) without echo: adds or removes one flag on several items, or
    /// sets one item's whole flag list (its flags and tags as keywords).
    /// </summary>
    public class CmdStore : ImapCommand
    {
        public enum StoreType
        {
            Add,
            Remove,
            Set
        }

        private readonly List<Item> m_items;
        private readonly StoreType m_type;
        private readonly string m_flags;

        public bool StoreResult { get; private set; }

        public CmdStore(Item.Flags flag, List<Item> items, StoreType type, Folder folder)
        {
            ParentFolder = folder;
            FolderDependent = true;
            m_items = items;
            m_type = type;
            // One flag name wrapped in parentheses, ready to serve as the flag-list argument.
            m_flags = "(" + FetchAttributes.FlagName(flag) + ")";
        }

        public CmdStore(Item item, StoreType type, Folder folder)
        {
            ParentFolder = folder;
            FolderDependent = true;
            m_items = new List<Item> { item };
            m_type = type;
            // Built from the item's raw flags and tags at construction, so later edits to the item
            // are not sent.
            m_flags = FetchAttributes.FlagList(item.RawFlags, item.Tags);
        }

        public override void InitializeCommandState()
        {
            base.InitializeCommandState();
            StoreResult = false;
        }

        protected override string CommandText
        {
            get
            {
                // Add gives "+FLAGS.SILENT", Remove "-FLAGS.SILENT" and Set plain "FLAGS.SILENT",
                // which replaces every flag; SILENT asks the server not to send the changed flags
                // back.
                string sign = m_type == StoreType.Add ? "+" : (m_type == StoreType.Remove ? "-" : string.Empty);
                return string.Format("UID STORE {0} {1}FLAGS.SILENT {2}", FetchAttributes.UidSet(m_items), sign, m_flags);
            }
        }

        protected override void OnCompleted(string text)
        {
            // Set only here, on completion; InitializeCommandState resets it so each run starts
            // false.
            StoreResult = true;
        }
    }
}
