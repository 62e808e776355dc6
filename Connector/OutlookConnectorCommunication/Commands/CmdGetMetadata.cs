/*
 * Builds one of two GETMETADATA requests, chosen by whether a folder path was given, and reads the
 * METADATA replies into TagColors or FolderId. InitializeCommandState empties both before a run,
 * CommandText picks the request from m_path, and OnUntagged walks each reply's entry/value pairs.
 */
using System.Collections.Generic;
using Zaltavex.OutlookConnectorCommunication.Core;
using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorDefs.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// GETMETADATA (RFC 5464 4.2). Without a folder: the user's tag colours, one entry per tag
    /// under /private/vendor/zaltavex/tagcolors (the entry's last part is the tag's Id, its
    /// keyword form; the value is the colour). With a folder: its id, entry
    /// /shared/vendor/zaltavex/folderid.
    /// </summary>
    public class CmdGetMetadata : ImapCommand
    {
        public const string TagColorsEntry = "/private/vendor/zaltavex/tagcolors";

        public const string FolderIdEntry = "/shared/vendor/zaltavex/folderid";

        /// <summary>
        /// Null selects the tag-colour request; any non-null path selects the folder-id request.
        /// </summary>
        private readonly string m_path;

        public List<TagColor> TagColors { get; private set; }

        public string FolderId { get; private set; }

        public CmdGetMetadata()
        {
        }

        public CmdGetMetadata(string path)
        {
            m_path = path;
        }

        public override void InitializeCommandState()
        {
            base.InitializeCommandState();
            TagColors = new List<TagColor>();
            FolderId = null;
        }

        protected override string CommandText
        {
            get
            {
                // DEPTH 1 asks for the entries one level below the tag-colour entry, and the empty
                // mailbox name targets server metadata rather than a folder's.
                return m_path == null
                    ? string.Format("GETMETADATA (DEPTH 1) \"\" ({0})", TagColorsEntry)
                    : string.Format("GETMETADATA {0} ({1})", Quote(m_path), FolderIdEntry);
            }
        }

        protected override void OnUntagged(string response, List<byte[]> literals)
        {
            List<object> parts = ImapParser.Parse(response, literals);
            List<object> entries = parts.Count > 2 ? parts[2] as List<object> : null;
            if (string.Compare(parts[0] as string, "METADATA", true) != 0 || entries == null)
            {
                return;
            }
            // The list alternates entry name and value, so it is walked two at a time; a trailing
            // name without a value is dropped by the i + 1 bound.
            for (int i = 0; i + 1 < entries.Count; i += 2)
            {
                string entry = ImapParser.AsText(entries[i]) ?? string.Empty;
                string value = ImapParser.AsText(entries[i + 1]);
                if (string.Compare(entry, FolderIdEntry, true) == 0)
                {
                    FolderId = value;
                }
                else if (entry.StartsWith(TagColorsEntry + "/") && value != null)
                {
                    // For an entry of TagColorsEntry + "/work" the id is "work"; entries with a
                    // null value are not added, and the bare TagColorsEntry without a slash is
                    // skipped.
                    string id = entry.Substring(TagColorsEntry.Length + 1);
                    TagColors.Add(new TagColor(id, FetchAttributes.TagName(id), value));
                }
            }
        }
    }
}
