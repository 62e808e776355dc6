/*
 * Opens a writable per-user configuration key under a fixed Software path, creating it when
 * missing, with calls serialized by a lock. Subclasses also get UTF-8 Base64 helpers.
 */
using System;
using System.Text;
using Microsoft.Win32;

namespace Zaltavex.OutlookConnectorCommunication.Utils
{
    public class RegistryStorage
    {
        protected string ToBase64(string input)
        {
            // For example "hi" becomes "aGk=". FromBase64 reverses this and throws on invalid
            // input.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(input));
        }

        protected string FromBase64(string input)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(input));
        }

        private static readonly object m_locker = new object();

        public static RegistryKey ConfigurationRegistry(string finalKey)
        {
            lock (m_locker)
            {
                RegistryKey regKey = null;

                try
                {
                    var path = string.Format(@"Software\ZaltaVex Ltd\Outlook Sync\{0}", finalKey);

                    // The full path is tried first; only when it is absent is each level opened or
                    // created in turn.
                    regKey = Registry.CurrentUser.OpenSubKey(path, true);

                    if (regKey == null)
                    {
                        regKey = GetRegistryKey(GetRegistryKey(GetRegistryKey(Registry.CurrentUser.OpenSubKey("Software", true), "ZaltaVex Ltd"), "Outlook Sync"), finalKey);
                    }
                }
                catch (Exception)
                {
                    // Any registry error yields null, so callers must check for it. A returned key
                    // is open, and closing it is up to the caller.
                    regKey = null;
                }
                return regKey;
            }
        }

        public static RegistryKey GetRegistryKey(RegistryKey parent, string name)
        {
            RegistryKey key;
            if ((key = parent.OpenSubKey(name, true)) == null)
            {
                key = parent.CreateSubKey(name);
            }
            return key;
        }
    }
}
