/*
 * Converts between a compact string of right letters and boolean properties for item and folder
 * access. The constructor parses the string through SetRightsString, and GetRightsString builds a
 * string back from the flags. Some flags need two letters to be set, and GetRightsString writes
 * both. So "lrswipkxtea" sets every parsed flag and comes back as "aripswetlkx".
 */
using System;
using System.Linq;
using System.Text;

namespace Zaltavex.OutlookConnectorDefs.Objects
{
    public class FolderRights
    {
        public bool Administer { get; set; }
        public bool ItemsRead { get; set; }
        public bool ItemsWrite { get; set; }
        public bool ItemsModify { get; set; }
        public bool ItemsDelete { get; set; }
        public bool FolderRead { get; set; }
        public bool FolderWrite { get; set; }
        public bool FolderDelete { get; set; }
        /// <summary>
        /// Neither SetRightsString nor GetRightsString reads or writes Remove, so it keeps its
        /// default false unless assigned.
        /// </summary>
        public bool Remove { get; set; }

        public FolderRights(string rights)
        {
            SetRightsString(rights);
        }

        /// <summary>
        /// Letters are appended in a fixed order (a, r, ip, sw, et, l, k, x), not in input order.
        /// If all flags are false the result is an empty string.
        /// </summary>
        public string GetRightsString()
        {
            StringBuilder builder = new StringBuilder();
            if (Administer)
                builder.Append("a");
            if (ItemsRead)
                builder.Append("r");
            if (ItemsWrite)
                builder.Append("ip");
            if (ItemsModify)
                builder.Append("sw");
            if (ItemsDelete)
                builder.Append("et");
            if (FolderRead)
                builder.Append("l");
            if (FolderWrite)
                builder.Append("k");
            if (FolderDelete)
                builder.Append("x");

            return builder.ToString();
        }

        /// <summary>
        /// Checks are case-sensitive and only ever set flags to true, so calling this again on an
        /// existing object adds rights and never clears any. A null string throws when Contains is
        /// called on it. Example: "lrsw" sets ItemsRead, ItemsModify and FolderRead, while "ri"
        /// leaves ItemsWrite false because "p" is missing.
        /// </summary>
        public void SetRightsString(string rights)
        {
            if (rights.Contains("a"))
                Administer = true;
            if (rights.Contains("r"))
                ItemsRead = true;
            // Both letters must be present, in any position; "i" alone is ignored.
            if (rights.Contains("i") && rights.Contains("p"))
                ItemsWrite = true;
            if (rights.Contains("s") && rights.Contains("w"))
                ItemsModify = true;
            if (rights.Contains("e") && rights.Contains("t"))
                ItemsDelete = true;
            if (rights.Contains("l"))
                FolderRead = true;
            if (rights.Contains("k"))
                FolderWrite = true;
            if (rights.Contains("x"))
                FolderDelete = true;
        }
    }
}
