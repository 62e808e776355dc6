/*
 * Uploads one stored message file to the server as a new message in the item's folder.
 * InitializeCommandState loads the whole file and resets the send position, and CommandText needs
 * that load for the literal size. The server's continuation switches the command to DataReady,
 * after which GetData hands out the bytes in 64 KiB pieces until DataDepleted. The tagged
 * completion reads the assigned UID back into the item and marks it Completed.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorCommunication.Enums;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// APPEND (RFC 3501 6.3.11) of the item's file to its folder with its flags and tags, sent
    /// as a literal in chunks once the server asks for it. The new UID comes from APPENDUID
    /// (RFC 4315).
    /// </summary>
    public class CmdAppend : ImapCommand
    {
        private const int m_chunkSize = 65536;

        private byte[] m_content;
        private int m_sent;

        public Item Item { get; private set; }

        public CmdAppend(Item item)
        {
            Item = item;
            ParentFolder = item.ParentFolder;
        }

        public override void InitializeCommandState()
        {
            base.InitializeCommandState();
            // The file is read again on each run, so a rerun sends the file's current contents and
            // m_sent starts at zero again.
            m_content = File.ReadAllBytes(Item.FileName);
            m_sent = 0;
        }

        protected override string CommandText
        {
            get
            {
                return string.Format("APPEND {0} {1} {{{2}}}", Quote(ParentFolder.FullPath),
                    FetchAttributes.FlagList(Item.RawFlags, Item.Tags), m_content.Length);
            }
        }

        protected override void OnContinuation(string text)
        {
            CurrentCommandState = CommandState.DataReady;
        }

        public override byte[] GetData(out int validBytes)
        {
            // Example: a 150,000-byte file goes out as 65,536, 65,536 and 18,928 bytes; the third
            // call reaches the length and sets DataDepleted.
            validBytes = Math.Min(m_chunkSize, m_content.Length - m_sent);
            byte[] chunk = new byte[validBytes];
            Array.Copy(m_content, m_sent, chunk, 0, validBytes);
            m_sent += validBytes;
            if (m_sent >= m_content.Length)
            {
                CurrentCommandState = CommandState.DataDepleted;
            }
            return chunk;
        }

        protected override void OnCompleted(string text)
        {
            Match match = Regex.Match(text, @"\[APPENDUID \d+ (\d+)\]", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                // The pattern skips the UIDVALIDITY number and captures the second number, the new
                // UID; without the code the item keeps its old Uid but is still marked Completed.
                Item.Uid = long.Parse(match.Groups[1].Value);
            }
            Item.CurrentItemState = Zaltavex.OutlookConnectorDefs.Enums.ItemState.Completed;
        }
    }
}
