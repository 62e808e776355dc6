/*
 * Converts between a plain id and a hex global id that starts with a fixed prefix. GetGlobaId
 * builds that form as the prefix, then 40 zero hex digits, then the block length in bytes written
 * low byte first, then a block made of a marker, the id's characters as hex pairs and a closing
 * 00. GetId reads the same layout back into characters.
 */
using System;
using System.Text;

namespace Zaltavex.OutlookConnectorAddIn.Tools
{
    public class GlobalIdParser
    {
        private static byte[] ConvertHexString(string hex)
        {
            // Null or an odd length gives null instead of an array; a pair that is not hex makes
            // Convert.ToByte throw.
            byte[] arr = null;
            if (hex != null && hex.Length % 2 == 0)
            {
                arr = new byte[hex.Length / 2];
                int b = 0;
                for (int i = 0; i < hex.Length; i += 2)
                {
                    var s = hex.Substring(i, 2);
                    arr[b] = Convert.ToByte(s, 16);
                    b++;
                }
            }
            return arr;
        }

        private static bool IsCorrectId(string id)
        {
            return (id != null && id.ToUpperInvariant().StartsWith("040000008200E00074C5B7101A82E008"));
        }

        private static bool IsVCalId(string data)
        {
            return (data != null && data.ToUpperInvariant().StartsWith("7643616C2D55696401000000"));
        }

        private static int GetInt(string str)
        {
            int val = 0;
            byte[] data = ConvertHexString(str);
            if (data != null)
            {
                // BitConverter uses machine byte order, which is low byte first on x86 and x64 and
                // so matches what hexDateRevert writes.
                val = BitConverter.ToInt32(data, 0);
            }

            return val;
        }

        private static string ConstructGlobalId(byte[] arr)
        {
            StringBuilder sb = new StringBuilder();
            if (arr != null)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    // Each byte becomes the char with that code, so every character stays in the
                    // range 0 to 255.
                    sb.Append((char)arr[i]);
                }
            }

            return sb.ToString();
        }

        private static string GlobalIdToString(string id)
        {
            string outStr = "";
            byte[] tmpArray = new byte[id.Length];

            for (int i = 0; i < id.Length; i++)
            {
                // Convert.ToByte throws OverflowException for a character above 255, and
                // GetGlobaId does not catch it.
                tmpArray[i] = Convert.ToByte(id[i]);
            }

            foreach (Byte item in tmpArray)
            {
                outStr += item.ToString("X2");
            }

            return outStr;
        }

        private static string hexDateRevert(long fileTimePart)
        {
            // Example: 15 becomes "0000000F", and reversing its bytes gives "0F000000".
            string s = fileTimePart.ToString("X8");            
            byte[] jByteArray = new byte[s.Length/2];

            for (int i = 0; i < s.Length; i += 2)
            {
                jByteArray[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
            }

            Array.Reverse(jByteArray);
            return BitConverter.ToString(jByteArray).Replace("-", "");
        }


        public static string GetId(string id)
        {
            string newGlobalID = id;
            try
            {
                // Positions 72 to 79 hold the block length and the block starts at 80; any
                // exception below leaves the id unchanged, and a null id is returned as null.
                if (IsCorrectId(id) && id.Length > 80)
                {
                    string tmp = id.Substring(72, 8);
                    int tmpLen = GetInt(tmp);
                    if (tmpLen > 0 && id.Length >= 80 + tmpLen * 2)
                    {
                        string data = id.Substring(80, tmpLen * 2);
                        if (IsVCalId(data))
                        {
                            // Drops the 24-character marker and the final byte. Example: a length
                            // of 15 gives 30 hex characters, and 30 - 24 - 2 leaves 4, such as
                            // "4142", which becomes "AB".
                            data = data.Substring(24, (tmpLen * 2) - 24 - 2);
                            byte[] arr = ConvertHexString(data);
                            newGlobalID = ConstructGlobalId(arr);                            
                        }
                        else
                        {
                            newGlobalID = id;
                        }
                    }
                }
            }
            catch (Exception)
            {
                newGlobalID = id;
            }
            return newGlobalID;
        }
        public static string GetGlobaId(string imipgwid)
        {
            string gloabalId = "040000008200E00074C5B7101A82E008";
            string tmpId = "7643616C2D55696401000000"; // supposed (Vcal-Uid + 01 00 00 00)


            if (imipgwid.StartsWith(gloabalId))
            {
                return imipgwid;
            }
            else
            {
                gloabalId += "00000000";
                gloabalId += "0000000000000000";
                gloabalId += "0000000000000000";
                // Example: "AB" gives the marker plus "4142" plus "00", which is 30 hex
                // characters, so the length is 15 bytes.
                tmpId = tmpId + GlobalIdToString(imipgwid) + "00";

                
                gloabalId += hexDateRevert((tmpId.Length/2));
                gloabalId += tmpId;
                return gloabalId;
            }
        }
    }

}
