using System.Collections.Generic;
using System.Linq;
using Zaltavex.OutlookConnectorCommunication.Core.Base;
using Zaltavex.OutlookConnectorDefs.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// SETMETADATA (RFC 5464 4.3) of tag colours, one entry per tag (see CmdGetMetadata); a tag
    /// with no colour set is stored with an empty colour.
    /// </summary>
    public class CmdSetMetadata : ImapCommand
    {
        private readonly List<TagColor> m_tagColors;

        public CmdSetMetadata(List<TagColor> tagColors)
        {
            m_tagColors = tagColors;
        }

        protected override string CommandText
        {
            get
            {
                return string.Format("SETMETADATA \"\" ({0})", string.Join(" ", m_tagColors.Select(t =>
                    Quote(CmdGetMetadata.TagColorsEntry + "/" + FetchAttributes.TagKeyword(t.Name)) + " " + Quote(t.NoColorSet ? string.Empty : t.Color))));
            }
        }
    }
}
