/*
 * Selects one folder with CONDSTORE and reads three counters from its untagged replies into a
 * fresh Folder.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// SELECT with CONDSTORE (RFC 3501 6.3.1, RFC 7162 3.1.8). SelectInfo gathers EXISTS,
    /// UIDVALIDITY and HIGHESTMODSEQ of the folder.
    /// </summary>
    public class CmdSelect : ImapCommand
    {
        private readonly string m_path;

        public Folder SelectInfo { get; private set; }

        public CmdSelect(string path)
        {
            m_path = path;
        }

        public override void InitializeCommandState()
        {
            base.InitializeCommandState();
            // A new Folder per run keeps values from an earlier run out; a counter missing from
            // the replies keeps Folder's default.
            SelectInfo = new Folder();
            SelectInfo.FullPath = m_path;
        }

        protected override string CommandText
        {
            get { return string.Format("SELECT {0} (CONDSTORE)", Quote(m_path)); }
        }

        protected override void OnUntagged(string response, List<byte[]> literals)
        {
            Match match;
            // Each reply sets at most one value; EXISTS is anchored at the start since it arrives
            // as "23 EXISTS", while the other two sit in response codes such as "OK [UIDVALIDITY
            // 3857529045]".
            if ((match = Regex.Match(response, @"^(\d+) EXISTS", RegexOptions.IgnoreCase)).Success)
            {
                SelectInfo.Exists = int.Parse(match.Groups[1].Value);
            }
            else if ((match = Regex.Match(response, @"\[UIDVALIDITY (\d+)\]", RegexOptions.IgnoreCase)).Success)
            {
                // Parsed as long because UIDVALIDITY is an unsigned 32-bit number that can exceed
                // int.
                SelectInfo.UidValidity = long.Parse(match.Groups[1].Value);
            }
            else if ((match = Regex.Match(response, @"\[HIGHESTMODSEQ (\d+)\]", RegexOptions.IgnoreCase)).Success)
            {
                SelectInfo.HighestModSeq = long.Parse(match.Groups[1].Value);
            }
        }
    }
}
