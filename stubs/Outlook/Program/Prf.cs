// Stand-in for Outlook: /importprf, creating a profile from a PRF file as the setup writes it: the store and the
// POP3 and SMTP account of each internet account listed.
namespace OutlookStandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Microsoft.Office.Interop.Outlook;
    using Microsoft.Office.Interop.Outlook.StandIn;
    using OutlookAccountManager;

    public static class Prf
    {
        /// <summary>Sections of the file: name to key=value (keys case-insensitive); lines starting with ';' are comments.</summary>
        public static Dictionary<string, Dictionary<string, string>> Read(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            bool unicode = bytes.Length > 1 && (bytes[1] == 0 || (bytes[0] == 0xFF && bytes[1] == 0xFE));
            string text = (unicode ? Encoding.Unicode : Encoding.UTF8).GetString(bytes).TrimStart('\uFEFF');
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> current = null;
            foreach (var raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    sections[line.Substring(1, line.Length - 2)] = current;
                    continue;
                }
                int eq = line.IndexOf('=');
                if (current != null && eq > 0)
                {
                    current[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return sections;
        }

        private static string Value(Dictionary<string, string> section, string key, string fallback = "")
        {
            string value;
            return section != null && section.TryGetValue(key, out value) ? value : fallback;
        }

        private static uint Number(Dictionary<string, string> section, string key, uint fallback)
        {
            string value = Value(section, key);
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return Convert.ToUInt32(value.Substring(2), 16);
            }
            uint number;
            return uint.TryParse(value, out number) ? number : fallback;
        }

        /// <summary>Creates the profile the file describes; returns its name.</summary>
        public static string Import(string path)
        {
            var prf = Read(path);
            Dictionary<string, string> general;
            prf.TryGetValue("General", out general);
            string profileName = Value(general, "ProfileName", "Outlook");
            Dictionary<string, string> list;
            prf.TryGetValue("Internet Account List", out list);
            var accounts = (list ?? new Dictionary<string, string>()).OrderBy(p => p.Key).ToList();

            Dictionary<string, string> first = null;
            if (accounts.Count > 0)
            {
                prf.TryGetValue(accounts[0].Key, out first);
            }
            string storeName = Value(first, "AccountName", profileName);
            // Only one store is created, named after the first listed account. The [Service List]
            // section and the OverwriteProfile key of [General], which Outlook reads from a PRF
            // file, are not looked at here.
            var profile = Profile.Create(profileName, storeName, Value(general, "DefaultProfile", "Yes").Equals("Yes", StringComparison.OrdinalIgnoreCase));

            foreach (var entry in accounts)
            {
                Dictionary<string, string> section, mapping;
                prf.TryGetValue(entry.Key, out section);
                prf.TryGetValue(entry.Value, out mapping);
                var account = new MailAccount
                {
                    ProfileName = profileName,
                    AccountType = Value(mapping, "AccountType", "POP3"),
                    AccountName = Value(section, "AccountName"),
                    EmailAddress = Value(section, "EmailAddress"),
                    UserDisplayName = Value(section, "DisplayName"),
                    ReplyEmailAddress = Value(section, "ReplyEmailAddress"),
                    POP3Server = Value(section, "POP3Server"),
                    POP3Name = Value(section, "POP3UserName"),
                    POP3Port = Number(section, "POP3Port", 110),
                    POP3UseSSL = Number(section, "POP3UseSSL", 0) != 0,
                    LeaveOnServer = (Number(section, "LeaveOnServer", 0) & 1) != 0,
                    SMTPServer = Value(section, "SMTPServer"),
                    SMTPName = Value(section, "SMTPUserName"),
                    SMTPPort = Number(section, "SMTPPort", 25),
                    SMTPSSL = Number(section, "SMTPUseSSL", 0) != 0,
                    SMTPUseAuthentication = Number(section, "SMTPUseAuth", 0) != 0,
                    SMTPServerAuthenticationType = Number(section, "SMTPAuthMethod", 0),
                    SMTPSecureConnection = Number(section, "SMTPSecureConnection", 0),
                    DeliveryStoreID = PropertyAccessorImpl.HexToBytes(profile.Data.StoreID),
                    DeliveryFolderID = PropertyAccessorImpl.HexToBytes(profile.DefaultFolder(OlDefaultFolders.olFolderInbox).EntryID),
                    SentItemsEID = PropertyAccessorImpl.HexToBytes(profile.DefaultFolder(OlDefaultFolders.olFolderSentMail).EntryID),
                };
                AccountStore.Save(account);
            }
            return profileName;
        }
    }
}
