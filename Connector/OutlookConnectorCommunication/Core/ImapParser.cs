/*
 * Turns the text of one reply, plus the literals read separately for it, into nested lists in a
 * single left-to-right pass. Parse starts ParseList at position 0 and literal index 0. Both are
 * passed by reference, so nested lists move the same cursor and take the literals in the order
 * their markers appear. Get and AsText then read values out of the result.
 */
using System.Collections.Generic;
using System.Text;

namespace Zaltavex.OutlookConnectorCommunication.Core
{
    /// <summary>
    /// Splits an IMAP reply into atoms and strings (string), NIL (null), literals (byte[]) and
    /// parenthesised lists (List&lt;object&gt;). A "{n}" takes the next literal; an atom keeps a
    /// bracketed part whole, so BODY[HEADER] is one atom.
    /// </summary>
    public static class ImapParser
    {
        public static List<object> Parse(string text, List<byte[]> literals)
        {
            int position = 0;
            int literal = 0;
            // Null literals become an empty list, so each "{n}" marker then yields an empty array.
            return ParseList(text, ref position, literals ?? new List<byte[]>(), ref literal, false);
        }

        private static List<object> ParseList(string text, ref int position, List<byte[]> literals, ref int literal, bool nested)
        {
            List<object> result = new List<object>();
            while (position < text.Length)
            {
                char c = text[position];
                if (c == ' ')
                {
                    position++;
                }
                else if (c == '(')
                {
                    position++;
                    result.Add(ParseList(text, ref position, literals, ref literal, true));
                }
                else if (c == ')')
                {
                    position++;
                    // At the top level an unmatched ")" is skipped instead of ending the parse.
                    if (nested)
                    {
                        return result;
                    }
                }
                else if (c == '"')
                {
                    StringBuilder value = new StringBuilder();
                    position++;
                    while (position < text.Length && text[position] != '"')
                    {
                        // A backslash makes the next character literal; a string with no closing
                        // quote runs to the end of the text.
                        if (text[position] == '\\' && position + 1 < text.Length)
                        {
                            position++;
                        }
                        value.Append(text[position++]);
                    }
                    position++;
                    result.Add(value.ToString());
                }
                else if (c == '{' && text.IndexOf('}', position) > position)
                {
                    position = text.IndexOf('}', position) + 1;
                    result.Add(literal < literals.Count ? literals[literal++] : new byte[0]);
                }
                else
                {
                    int start = position;
                    int depth = 0;
                    // Inside square brackets spaces and parentheses do not end the atom, so
                    // BODY[HEADER.FIELDS (FROM)] stays one atom; an unbalanced "[" runs to the end
                    // of the text.
                    while (position < text.Length && (depth > 0 || (text[position] != ' ' && text[position] != '(' && text[position] != ')')))
                    {
                        if (text[position] == '[')
                        {
                            depth++;
                        }
                        else if (text[position] == ']')
                        {
                            depth--;
                        }
                        position++;
                    }
                    string atom = text.Substring(start, position - start);
                    // Only upper-case NIL becomes null; any other case stays text.
                    result.Add(atom == "NIL" ? null : atom);
                }
            }
            return result;
        }

        /// <summary>
        /// The value after a key in a FETCH-style key/value list, or null.
        /// </summary>
        public static object Get(List<object> pairs, string key)
        {
            // Keys sit at even positions and are compared ignoring case; a trailing element with
            // no partner is never read as a key.
            for (int i = 0; i + 1 < pairs.Count; i += 2)
            {
                string name = pairs[i] as string;
                if (name != null && string.Compare(name, key, true) == 0)
                {
                    return pairs[i + 1];
                }
            }
            return null;
        }

        public static string AsText(object value)
        {
            byte[] bytes = value as byte[];
            // A literal is decoded as UTF-8; any value that is neither a string nor a byte array,
            // a nested list included, gives null.
            return bytes != null ? Encoding.UTF8.GetString(bytes) : value as string;
        }
    }
}
