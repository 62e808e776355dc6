using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Zaltavex.GarviTra.Parsers
{
    /// <summary>
    /// String conversions: URL encodings, IMAP folder names (modified UTF-7), MD5 checksums and
    /// delimited fields.
    /// </summary>
    public static class Conversions
    {
        /// <summary>
        /// Form encoding (a space becomes '+'); null stays null.
        /// </summary>
        public static string URLEncode(string text)
        {
            return WebUtility.UrlEncode(text);
        }

        public static string URLDecode(string text)
        {
            return WebUtility.UrlDecode(text);
        }

        /// <summary>
        /// Escapes every character that is not unreserved (RFC 3986), so the result is safe in
        /// any part of a URL; null gives an empty string.
        /// </summary>
        public static string SafeURLEncode(string text)
        {
            return string.IsNullOrEmpty(text) ? string.Empty : Uri.EscapeDataString(text);
        }

        /// <summary>
        /// Decodes both %XX escapes and '+' for a space; null gives an empty string.
        /// </summary>
        public static string SafeURLDecode(string text)
        {
            return string.IsNullOrEmpty(text) ? string.Empty : Uri.UnescapeDataString(text.Replace('+', ' '));
        }

        /// <summary>
        /// An IMAP mailbox name in modified UTF-7 (RFC 3501, 5.1.3): printable ASCII stays, "&amp;"
        /// becomes "&amp;-", and each run of other characters becomes "&amp;", their UTF-16 in base64
        /// with ',' for '/' and no padding, and "-".
        /// </summary>
        public static string EncodeModifiedBase64(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            StringBuilder builder = new StringBuilder();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '&')
                {
                    builder.Append("&-");
                    i++;
                }
                else if (c >= 0x20 && c <= 0x7e)
                {
                    builder.Append(c);
                    i++;
                }
                else
                {
                    int start = i;
                    while (i < text.Length && (text[i] < 0x20 || text[i] > 0x7e))
                    {
                        i++;
                    }
                    byte[] bytes = Encoding.BigEndianUnicode.GetBytes(text.Substring(start, i - start));
                    builder.Append('&').Append(Convert.ToBase64String(bytes).TrimEnd('=').Replace('/', ',')).Append('-');
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// The reverse of EncodeModifiedBase64. A part that is not valid modified base64 is kept
        /// as it stands.
        /// </summary>
        public static string DecodeModifiedBase64(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            StringBuilder builder = new StringBuilder();
            int i = 0;
            while (i < text.Length)
            {
                int end = text[i] == '&' ? text.IndexOf('-', i + 1) : -1;
                if (end < 0)
                {
                    builder.Append(text[i]);
                    i++;
                    continue;
                }
                string encoded = text.Substring(i + 1, end - i - 1);
                if (encoded.Length == 0)
                {
                    builder.Append('&');
                }
                else
                {
                    try
                    {
                        string base64 = encoded.Replace(',', '/').PadRight((encoded.Length + 3) / 4 * 4, '=');
                        builder.Append(Encoding.BigEndianUnicode.GetString(Convert.FromBase64String(base64)));
                    }
                    catch (FormatException)
                    {
                        builder.Append(text, i, end - i + 1);
                    }
                }
                i = end + 1;
            }
            return builder.ToString();
        }

        /// <summary>
        /// The MD5 hash of the text's UTF-8 bytes as lower-case hex.
        /// </summary>
        public static string EncryptMd5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    builder.Append(b.ToString("x2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// The field at the given index of the text split by the delimiter; past the last field,
        /// the last one. So StrIndex("ns:Body", ':', 1) and StrIndex("Body", ':', 1) both give
        /// "Body". Null gives an empty string.
        /// </summary>
        public static string StrIndex(string text, char delimiter, int index)
        {
            if (text == null)
            {
                return string.Empty;
            }
            string[] fields = text.Split(delimiter);
            return fields[Math.Min(index, fields.Length - 1)];
        }
    }
}
