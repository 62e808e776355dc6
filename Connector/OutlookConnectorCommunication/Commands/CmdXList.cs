using System;
using System.Collections.Generic;
using System.Linq;
using Zaltavex.GarviTra.Parsers;
using Zaltavex.OutlookConnectorCommunication.Core;
using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// XLIST: the folder tree. Each reply names a folder with its flags and id:
    /// * XLIST (\HasNoChildren \X-Events \X-Default) "/" "Calendar" (X-ZVX-ID 7).
    /// The flags give the folder's kind (\Inbox \Sent \Drafts \Trash \Junk, \X-Events
    /// \X-Contacts \X-Tasks \X-Notes \X-Journal \X-Files, else mail), whether it is the default of
    /// its kind, and whether it is another user's (\X-Shared, its owner after the id:
    /// (X-ZVX-ID 6 X-ZVX-OWNER "alice@example.com")) or public (\X-Public). Containers
    /// without an id (\Noselect) are left out; their folders hang on the nearest listed parent.
    /// </summary>
    public class CmdXList : ImapCommand
    {
        private static readonly Dictionary<string, DefaultFolderType> m_kinds = new Dictionary<string, DefaultFolderType>(StringComparer.OrdinalIgnoreCase)
        {
            { "\\Inbox", DefaultFolderType.Inbox },
            { "\\Sent", DefaultFolderType.Sent },
            { "\\Drafts", DefaultFolderType.Drafts },
            { "\\Trash", DefaultFolderType.Trash },
            { "\\Junk", DefaultFolderType.Spam },
            { "\\X-Events", DefaultFolderType.Event },
            { "\\X-Contacts", DefaultFolderType.Contact },
            { "\\X-Tasks", DefaultFolderType.Task },
            { "\\X-Notes", DefaultFolderType.Note },
            { "\\X-Journal", DefaultFolderType.Journal },
            { "\\X-Files", DefaultFolderType.Files }
        };

        private readonly string m_reference;
        private readonly string m_pattern;
        private Dictionary<string, Folder> m_folders;

        public Folder RootFolder { get; private set; }

        public CmdXList(string reference, string pattern)
        {
            m_reference = reference;
            m_pattern = pattern;
        }

        public override void InitializeCommandState()
        {
            base.InitializeCommandState();
            RootFolder = new Folder();
            m_folders = new Dictionary<string, Folder>();
        }

        protected override string CommandText
        {
            get { return string.Format("XLIST {0} {1}", Quote(m_reference), Quote(m_pattern)); }
        }

        protected override void OnUntagged(string response, List<byte[]> literals)
        {
            List<object> parts = ImapParser.Parse(response, literals);
            List<object> flags = parts.Count >= 4 ? parts[1] as List<object> : null;
            List<object> extra = parts.Count >= 5 ? parts[4] as List<object> : null;
            string folderId = extra != null ? ImapParser.AsText(ImapParser.Get(extra, "X-ZVX-ID")) : null;
            if (string.Compare(parts[0] as string, "XLIST", true) != 0 || flags == null || string.IsNullOrEmpty(folderId))
            {
                return;
            }
            string path = ImapParser.AsText(parts[3]);
            string delimiter = ImapParser.AsText(parts[2]) ?? "/";
            Folder folder = new Folder();
            folder.FullPath = path;
            folder.FolderId = folderId;
            folder.Owner = ImapParser.AsText(ImapParser.Get(extra, "X-ZVX-OWNER"));
            folder.DisplayPath = Conversions.DecodeModifiedBase64(path);
            folder.DisplayName = folder.DisplayPath.Substring(folder.DisplayPath.LastIndexOf(delimiter, StringComparison.Ordinal) + 1);
            folder.DefaultFolderType = DefaultFolderType.Mail;
            folder.ShareType = ShareType.Personal;
            foreach (string flag in flags.OfType<string>())
            {
                DefaultFolderType kind;
                if (m_kinds.TryGetValue(flag, out kind))
                {
                    folder.DefaultFolderType = kind;
                    folder.IsDefault |= !flag.StartsWith("\\X-");
                }
                else if (string.Compare(flag, "\\X-Default", true) == 0)
                {
                    folder.IsDefault = true;
                }
                else if (string.Compare(flag, "\\X-Shared", true) == 0)
                {
                    folder.ShareType = ShareType.Shared;
                }
                else if (string.Compare(flag, "\\X-Public", true) == 0)
                {
                    folder.ShareType = ShareType.Public;
                }
            }
            Folder parent = RootFolder;
            for (string above = path; above.Contains(delimiter); )
            {
                above = above.Substring(0, above.LastIndexOf(delimiter, StringComparison.Ordinal));
                if (m_folders.TryGetValue(above, out parent))
                {
                    break;
                }
                parent = RootFolder;
            }
            // A top folder has no parent, as in the Outlook tree FolderSync compares it with.
            folder.Parent = parent == RootFolder ? null : parent;
            parent.AddSubfolder(folder);
            m_folders[path] = folder;
        }
    }
}
