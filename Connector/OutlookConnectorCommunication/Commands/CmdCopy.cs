/*
 * Copies or moves a list of items by UID and records, for each item, its UID in the target folder.
 * COPYUID codes are read from untagged lines and from the tagged completion text into m_newUids,
 * keyed by the old UID. On completion each listed item gets its mapped target UID.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// UID COPY (RFC 3501 6.4.7) or UID MOVE (RFC 6851) of items from the selected source
    /// folder to the target. Every item copied goes into okItems with its UID in the target,
    /// read from COPYUID (RFC 4315), or 0 when the server gives none.
    /// </summary>
    public class CmdCopy : ImapCommand
    {
        private readonly Folder m_target;
        private readonly List<Item> m_items;
        private readonly bool m_move;
        private readonly Dictionary<Item, long> m_okItems;
        /// <summary>
        /// Maps source UID to target UID; ReadCopyUid fills it before OnCompleted copies the values
        /// into m_okItems.
        /// </summary>
        private readonly Dictionary<long, long> m_newUids = new Dictionary<long, long>();

        public CmdCopy(Folder source, Folder target, List<Item> items, bool move, Dictionary<Item, long> okItems)
        {
            ParentFolder = source;
            FolderDependent = true;
            m_target = target;
            m_items = items;
            m_move = move;
            m_okItems = okItems;
        }

        protected override string CommandText
        {
            get { return string.Format("UID {0} {1} {2}", m_move ? "MOVE" : "COPY", FetchAttributes.UidSet(m_items), Quote(m_target.FullPath)); }
        }

        protected override void OnUntagged(string response, List<byte[]> literals)
        {
            ReadCopyUid(response);
        }

        protected override void OnCompleted(string text)
        {
            ReadCopyUid(text);
            foreach (Item item in m_items)
            {
                long uid;
                // An item whose UID the server did not list gets 0, and so does every item when no
                // COPYUID came.
                m_okItems[item] = m_newUids.TryGetValue(item.Uid, out uid) ? uid : 0;
            }
        }

        private void ReadCopyUid(string text)
        {
            Match match = Regex.Match(text, @"\[COPYUID \d+ ([\d:,]+) ([\d:,]+)\]", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                List<long> source = FetchAttributes.ExpandSet(match.Groups[1].Value);
                List<long> target = FetchAttributes.ExpandSet(match.Groups[2].Value);
                // The two sets pair by position: when ExpandSet yields [10, 12] and [50, 51], 10
                // maps to 50 and 12 to 51, and entries beyond the shorter list are dropped.
                for (int i = 0; i < source.Count && i < target.Count; i++)
                {
                    m_newUids[source[i]] = target[i];
                }
            }
        }
    }
}
