// Stand-in for Outlook: the mail account settings of a profile (POP3 and SMTP), as Outlook keeps them with the
// profile. The add-in's account manager reads and saves them through AccountStore.
namespace OutlookAccountManager
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Office.Interop.Outlook.StandIn;

    /// <summary>One mail account of a profile.</summary>
    [Serializable]
    public class MailAccount
    {
        /// <summary>The account's number in its profile; Save matches the stored account by it.</summary>
        public int Id;

        /// <summary>"POP3" or "IMAP4".</summary>
        public string AccountType = "POP3";
        public string ProfileName;
        public string AccountName;
        public string EmailAddress;
        public string UserDisplayName;
        public string ReplyEmailAddress;
        public byte[] DeliveryStoreID;
        public byte[] DeliveryFolderID;
        public byte[] SentItemsEID;
        public string POP3Name;
        public string POP3Server;
        public uint POP3Port = 110;
        public bool POP3UseSSL;
        public bool POP3RememberPassword;
        public string POP3Password;
        public bool LeaveOnServer;
        public string SMTPName;
        public string SMTPServer;
        public uint SMTPPort = 25;
        public bool SMTPSSL;
        public bool SMTPUseAuthentication;

        /// <summary>0 none, 1 SSL, 2 TLS (STARTTLS), 3 auto.</summary>
        public uint SMTPSecureConnection;

        /// <summary>0 same settings as the incoming server, 1 own user name and password.</summary>
        public uint SMTPServerAuthenticationType;
        public string SMTPPassword;
        public string ExchangeServer;

        /// <summary>The UIDLs of the POP3 messages fetched and left on the server.</summary>
        public List<string> LeftOnServer = new List<string>();

        public MailAccount Clone()
        {
            var copy = (MailAccount)MemberwiseClone();
            copy.LeftOnServer = new List<string>(LeftOnServer ?? new List<string>());
            return copy;
        }
    }

    /// <summary>The accounts of the profiles: read as copies, written back by Save.</summary>
    public static class AccountStore
    {
        public static List<MailAccount> GetAccounts(string profileName)
        {
            var profile = Profile.Open(profileName);
            lock (Profile.Sync)
            {
                return profile.Data.Accounts.Select(a => a.Clone()).ToList();
            }
        }

        /// <summary>Stores the account in its profile (a new one when its Id is not there yet) and saves the profile.</summary>
        public static void Save(MailAccount account)
        {
            var profile = Profile.Open(account.ProfileName);
            lock (Profile.Sync)
            {
                var accounts = profile.Data.Accounts;
                int index = accounts.FindIndex(a => a.Id == account.Id);
                if (index < 0)
                {
                    account.Id = accounts.Count == 0 ? 1 : accounts.Max(a => a.Id) + 1;
                    accounts.Add(account.Clone());
                }
                else
                {
                    accounts[index] = account.Clone();
                }
                profile.Save();
            }
        }
    }
}
