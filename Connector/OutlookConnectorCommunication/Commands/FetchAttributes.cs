/*
 * Converts between Item objects and the text of IMAP arguments and replies. Going out, UidSet and
 * FlagList build the UID set and flag list a command sends. Coming in, Parse pulls the attribute
 * list out of a FETCH reply, Apply copies the known attributes onto an item, and Body returns the
 * message literal. FlagName and TagKeyword encode one flag or tag, and Apply reverses both, so the
 * two directions must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Zaltavex.GarviTra.Parsers;
using Zaltavex.OutlookConnectorCommunication.Core;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Zaltavex.OutlookConnectorCommunication.Commands
{
    /// <summary>
    /// What the FETCH, STORE, APPEND and COPY commands share: UID sets, and Item.Flags and tags
    /// as IMAP flags. A flag named like an RFC 3501 system flag is "\Name", any other Item.Flags
    /// value is the keyword "$Name", and a tag is a keyword in modified UTF-7 (a space as "&amp;ACA-").
    /// </summary>
    internal static class FetchAttributes
    {
        /// <summary>
        /// Item.Flags names that are written with a backslash; every other flag name gets a dollar
        /// sign instead.
        /// </summary>
        private static readonly string[] m_systemFlags = { "Seen", "Answered", "Flagged", "Deleted", "Draft" };

        public const string FastItems = "UID FLAGS RFC822.SIZE INTERNALDATE MODSEQ";

        public static string UidSet(IEnumerable<Item> items)
        {
            // UIDs are joined with commas and never merged into ranges, e.g. UIDs 4, 5 and 9 give
            // "4,5,9"; an empty sequence gives empty text.
            return string.Join(",", items.Select(i => i.Uid.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// "1:3,7" gives 1, 2, 3, 7.
        /// </summary>
        public static List<long> ExpandSet(string set)
        {
            List<long> result = new List<long>();
            // Empty pieces from doubled or trailing commas are skipped; a piece that is not a
            // number, such as "*", makes long.Parse throw.
            foreach (string part in set.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] range = part.Split(':');
                long first = long.Parse(range[0]);
                long last = range.Length > 1 ? long.Parse(range[1]) : first;
                // A reversed range is walked from low to high, so "5:3" gives 3, 4, 5.
                for (long uid = Math.Min(first, last); uid <= Math.Max(first, last); uid++)
                {
                    result.Add(uid);
                }
            }
            return result;
        }

        public static string FlagName(Item.Flags flag)
        {
            string name = flag.ToString();
            return (m_systemFlags.Contains(name) ? "\\" : "$") + name;
        }

        public static string TagKeyword(string tag)
        {
            // Any space left in the encoded text is written as &ACA-, so the keyword stays one
            // atom on the wire.
            return Conversions.EncodeModifiedBase64(tag).Replace(" ", "&ACA-");
        }

        public static string TagName(string keyword)
        {
            return Conversions.DecodeModifiedBase64(keyword);
        }

        /// <summary>
        /// The parenthesised flag list of an item's flags and tags.
        /// </summary>
        public static string FlagList(Item.Flags flags, IEnumerable<string> tags)
        {
            List<string> names = new List<string>();
            foreach (Item.Flags flag in Enum.GetValues(typeof(Item.Flags)))
            {
                // The zero member is skipped; every other enum value is named when all of its bits
                // are set in flags.
                if (flag != 0 && (flags & flag) == flag)
                {
                    names.Add(FlagName(flag));
                }
            }
            if (tags != null)
            {
                // Null and empty tags are dropped, and the remaining tags follow the flags in
                // their given order.
                names.AddRange(tags.Where(t => !string.IsNullOrEmpty(t)).Select(TagKeyword));
            }
            return "(" + string.Join(" ", names) + ")";
        }

        /// <summary>
        /// The attribute list of a "n FETCH (...)" reply, or null for any other reply.
        /// </summary>
        public static List<object> Parse(string response, List<byte[]> literals)
        {
            List<object> parts = ImapParser.Parse(response, literals);
            // A FETCH reply parses as three parts, e.g. "12 FETCH (UID 40)" gives "12", "FETCH"
            // and the list; any other shape gives null.
            if (parts.Count == 3 && string.Compare(parts[1] as string, "FETCH", true) == 0)
            {
                return parts[2] as List<object>;
            }
            return null;
        }

        /// <summary>
        /// Copies UID, flags and tags, size, mod-sequence, internal date and EMAILID (as IWId)
        /// onto the item.
        /// </summary>
        public static void Apply(Item item, List<object> attributes)
        {
            string text;
            if ((text = ImapParser.Get(attributes, "UID") as string) != null)
            {
                item.Uid = long.Parse(text);
            }
            List<object> flagList = ImapParser.Get(attributes, "FLAGS") as List<object>;
            if (flagList != null)
            {
                Item.Flags flags = 0;
                List<string> tags = new List<string>();
                foreach (string name in flagList.OfType<string>())
                {
                    Item.Flags flag;
                    string bare = name.TrimStart('\\', '$');
                    // A prefixed name whose bare part parses, in any case, as an Item.Flags member
                    // sets that flag; a prefixed unknown name is dropped, and only unprefixed
                    // names are read back as tags.
                    if (name.Length > bare.Length && Enum.TryParse(bare, true, out flag))
                    {
                        flags |= flag;
                    }
                    else if (!name.StartsWith("\\") && !name.StartsWith("$"))
                    {
                        tags.Add(TagName(name));
                    }
                }
                // Flags and tags are replaced, not merged, and only when the reply holds FLAGS;
                // the tags are joined with a comma and a space.
                item.RawFlags = flags;
                item.FlagsNum = (long)flags;
                item.OutlookTags = string.Join(", ", tags);
            }
            if ((text = ImapParser.Get(attributes, "RFC822.SIZE") as string) != null)
            {
                item.ExpectedSize = long.Parse(text);
            }
            List<object> modSeq = ImapParser.Get(attributes, "MODSEQ") as List<object>;
            if (modSeq != null && modSeq.Count > 0)
            {
                // MODSEQ arrives as a one-element list, e.g. "MODSEQ (7)" gives 7.
                item.ModSeq = long.Parse((string)modSeq[0]);
            }
            List<object> emailId = ImapParser.Get(attributes, "EMAILID") as List<object>;
            if (emailId != null && emailId.Count > 0)
            {
                item.IWId = (string)emailId[0];
            }
            DateTime date;
            if ((text = ImapParser.Get(attributes, "INTERNALDATE") as string) != null
                && DateTime.TryParseExact(Regex.Replace(text.Trim(), @"([+-]\d\d)(\d\d)$", "$1:$2"), "d-MMM-yyyy HH:mm:ss zzz", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                item.InternalDate = date;
            }
        }

        /// <summary>
        /// The body literal of a reply (BODY[] or BODY[HEADER]), or null.
        /// </summary>
        public static byte[] Body(List<object> attributes)
        {
            // Walks the name/value pairs and returns the first BODY[...] value; a NIL body gives
            // an empty array, while a reply with no body gives null.
            for (int i = 0; i + 1 < attributes.Count; i += 2)
            {
                string name = attributes[i] as string;
                if (name != null && name.StartsWith("BODY[", StringComparison.OrdinalIgnoreCase))
                {
                    return attributes[i + 1] as byte[] ?? new byte[0];
                }
            }
            return null;
        }
    }
}
