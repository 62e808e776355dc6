// Stand-in for Outlook: the filters of Items.Restrict/Find and Folder.GetTable, in Outlook's Jet form
// ("[Subject] = 'x'") and DASL form ("@SQL=\"http://schemas.microsoft.com/mapi/proptag/0x0037001F\" = 'x'"), also as
// the add-in sends it ("@SQL=SELECT * FROM Folder where (EntryID='...') or (EntryID='...')").
namespace Microsoft.Office.Interop.Outlook.StandIn
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;

    public class Filter
    {
        private readonly List<string> m_tokens = new List<string>();
        private int m_pos;
        private readonly Func<ItemBase, bool> m_test;

        public Filter(string text)
        {
            text = text.Trim();
            if (text.StartsWith("@SQL=", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(5);
                text = Regex.Replace(text, @"^\s*SELECT\s+\*\s+FROM\s+\w+\s*", "", RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"^\s*WHERE\s+", "", RegexOptions.IgnoreCase);
            }
            Tokenize(text);
            m_test = m_tokens.Count == 0 ? (i => true) : ParseOr();
            if (m_pos < m_tokens.Count)
            {
                throw new COMException(string.Format("Cannot parse condition. Error at \"{0}\".", m_tokens[m_pos]));
            }
        }

        public bool Matches(ItemBase item)
        {
            return m_test(item);
        }

        /// <summary>An item's value for a column or filter name: EntryID, an object model property, or a MAPI schema name.</summary>
        public static object ValueOf(ItemBase item, string name)
        {
            if (string.Equals(name, "EntryID", StringComparison.OrdinalIgnoreCase))
            {
                return item.EntryID;
            }
            if (name.Contains("://") || name.StartsWith("urn:", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    return item.PropertyAccessor.GetProperty(name);
                }
                catch (COMException)
                {
                    return null;
                }
            }
            var property = item.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property != null && property.GetIndexParameters().Length == 0)
            {
                try
                {
                    return property.GetValue(item, null);
                }
                catch (TargetInvocationException)
                {
                    return null;
                }
            }
            return item.Data.Props.Get(PropertyBag.Key(name));
        }

        private void Tokenize(string text)
        {
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '(' || c == ')')
                {
                    m_tokens.Add(c.ToString());
                    i++;
                }
                else if (c == '\'' || c == '"' || c == '[')
                {
                    char end = c == '[' ? ']' : c;
                    var sb = new StringBuilder();
                    i++;
                    while (i < text.Length)
                    {
                        if (text[i] == end && c != '[' && i + 1 < text.Length && text[i + 1] == end)
                        {
                            sb.Append(end);
                            i += 2;
                            continue;
                        }
                        if (text[i] == end)
                        {
                            break;
                        }
                        sb.Append(text[i++]);
                    }
                    i++;
                    m_tokens.Add((c == '\'' ? "'" : "\u0001") + sb);
                }
                else if ("<>=".IndexOf(c) >= 0)
                {
                    int len = i + 1 < text.Length && "<>=".IndexOf(text[i + 1]) >= 0 ? 2 : 1;
                    m_tokens.Add(text.Substring(i, len));
                    i += len;
                }
                else
                {
                    int start = i;
                    while (i < text.Length && !char.IsWhiteSpace(text[i]) && "()<>='\"[".IndexOf(text[i]) < 0)
                    {
                        i++;
                    }
                    m_tokens.Add(text.Substring(start, i - start));
                }
            }
        }

        private string Peek
        {
            get { return m_pos < m_tokens.Count ? m_tokens[m_pos] : null; }
        }

        private bool Accept(string word)
        {
            if (Peek != null && string.Equals(Peek, word, StringComparison.OrdinalIgnoreCase))
            {
                m_pos++;
                return true;
            }
            return false;
        }

        private Func<ItemBase, bool> ParseOr()
        {
            var left = ParseAnd();
            while (Accept("or"))
            {
                var a = left;
                var b = ParseAnd();
                left = i => a(i) || b(i);
            }
            return left;
        }

        private Func<ItemBase, bool> ParseAnd()
        {
            var left = ParseNot();
            while (Accept("and"))
            {
                var a = left;
                var b = ParseNot();
                left = i => a(i) && b(i);
            }
            return left;
        }

        private Func<ItemBase, bool> ParseNot()
        {
            if (Accept("not"))
            {
                var inner = ParseNot();
                return i => !inner(i);
            }
            if (Accept("("))
            {
                var inner = ParseOr();
                if (!Accept(")"))
                {
                    throw new COMException("Cannot parse condition: ')' expected.");
                }
                return inner;
            }
            return ParseComparison();
        }

        private Func<ItemBase, bool> ParseComparison()
        {
            string left = Next();
            string op = Next().ToLowerInvariant();
            if (op == "is")
            {
                bool not = Accept("not");
                Next();
                return i => (Operand(i, left) == null) != not;
            }
            string right = Next();
            return i => Compare(Operand(i, left), op, Operand(i, right));
        }

        private string Next()
        {
            if (Peek == null)
            {
                throw new COMException("Cannot parse condition: it ends too early.");
            }
            return m_tokens[m_pos++];
        }

        private static object Operand(ItemBase item, string token)
        {
            if (token.StartsWith("'"))
            {
                return token.Substring(1);
            }
            if (token.StartsWith("\u0001"))
            {
                return ValueOf(item, token.Substring(1));
            }
            double number;
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return number;
            }
            if (token.Equals("true", StringComparison.OrdinalIgnoreCase) || token.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                return bool.Parse(token);
            }
            // Any token that is neither quoted nor a number nor true/false is read here as a
            // property name, so "Subject = 'x'" works in this stub, while Outlook's Jet filters
            // name properties in square brackets, as in "[Subject] = 'x'".
            return ValueOf(item, token);
        }

        private static bool Compare(object a, string op, object b)
        {
            if (op == "like")
            {
                string pattern = "^" + Regex.Escape(Convert.ToString(b, CultureInfo.InvariantCulture)).Replace("%", ".*").Replace("_", ".") + "$";
                return a != null && Regex.IsMatch(Convert.ToString(a, CultureInfo.InvariantCulture), pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            int cmp;
            if (a == null || b == null)
            {
                cmp = a == null && b == null ? 0 : 1;
                return op == "=" ? cmp == 0 : op == "<>" && cmp != 0;
            }
            if (a is DateTime || b is DateTime)
            {
                DateTime x = ToDate(a), y = ToDate(b);
                cmp = x.CompareTo(y);
            }
            else if (a is bool || b is bool)
            {
                cmp = ToBool(a).CompareTo(ToBool(b));
            }
            else if (IsNumber(a) && IsNumber(b))
            {
                cmp = Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
            }
            else
            {
                cmp = string.Compare(a is byte[] ? BitConverter.ToString((byte[])a).Replace("-", "") : Convert.ToString(a, CultureInfo.InvariantCulture),
                    b is byte[] ? BitConverter.ToString((byte[])b).Replace("-", "") : Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            }
            switch (op)
            {
                case "=": return cmp == 0;
                case "<>": return cmp != 0;
                case "<": return cmp < 0;
                case ">": return cmp > 0;
                case "<=": return cmp <= 0;
                case ">=": return cmp >= 0;
                // This stub handles only the comparison operators above and like, so DASL
                // operators that Outlook accepts, such as ci_startswith and ci_phrasematch, end
                // here with this exception.
                default: throw new COMException(string.Format("Cannot parse condition: unknown operator {0}.", op));
            }
        }

        private static bool IsNumber(object o)
        {
            double d;
            return o is double || o is int || o is long || o is Enum || (o is string && double.TryParse((string)o, NumberStyles.Float, CultureInfo.InvariantCulture, out d));
        }

        private static bool ToBool(object o)
        {
            return o is bool ? (bool)o : o is string ? ((string)o).Equals("true", StringComparison.OrdinalIgnoreCase) || (string)o == "1" : Convert.ToDouble(o) != 0;
        }

        private static DateTime ToDate(object o)
        {
            return o is DateTime ? (DateTime)o : DateTime.Parse(Convert.ToString(o, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }
    }
}
