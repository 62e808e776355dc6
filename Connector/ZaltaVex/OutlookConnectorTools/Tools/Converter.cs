using System;
using System.Text;

namespace ZaltaVex.OutlookConnectorTools.Tools
{
    /// <summary>
    /// Turns the binary ids the account settings store (store, folder and item entry ids) into
    /// the upper-case hex strings Outlook's object model uses, and back.
    /// </summary>
    public class Converter
    {
        private static readonly Converter m_instance = new Converter();

        public static Converter Instanse
        {
            get { return m_instance; }
        }

        /// <summary>
        /// Null gives an empty string.
        /// </summary>
        public string ConvertByte16ToString(byte[] value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            var builder = new StringBuilder(value.Length * 2);
            foreach (byte b in value)
            {
                builder.Append(b.ToString("X2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Null or empty gives an empty array; an odd length or a non-hex digit throws.
        /// </summary>
        public byte[] ConvertStringToByte16(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return new byte[0];
            }
            var result = new byte[value.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = Convert.ToByte(value.Substring(i * 2, 2), 16);
            }
            if (value.Length % 2 != 0)
            {
                throw new FormatException("Odd number of hex digits: " + value);
            }
            return result;
        }
    }
}
