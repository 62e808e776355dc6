/*
 * Wraps a MailAccount from OutlookAccountManager and exposes its settings as properties that read
 * and write straight through to it, with no validation or conversion. The constructor and the
 * Account property are internal, so only code in this assembly creates records or reaches the
 * wrapped object. AccountData keeps no state of its own.
 */
using OutlookAccountManager;

namespace ZaltaVex.AccountManager
{
    /// <summary>
    /// One account record of a profile; changes stay in memory until AccountManager saves it.
    /// Ids are binary, ports and the SMTP security and logon codes are numbered as the profile
    /// stores them.
    /// </summary>
    public class AccountData
    {
        /// <summary>
        /// The record stays bound to this account for its life, since Account has a private setter.
        /// </summary>
        internal AccountData(MailAccount account)
        {
            Account = account;
        }

        /// <summary>
        /// Every public property delegates to this object, so edits through one AccountData show in
        /// any other wrapper of the same MailAccount.
        /// </summary>
        internal MailAccount Account { get; private set; }

        /// <summary>
        /// "POP3" or "IMAP4".
        /// </summary>
        public string AccountType { get { return Account.AccountType; } set { Account.AccountType = value; } }
        public string ProfileName { get { return Account.ProfileName; } set { Account.ProfileName = value; } }
        public string AccountName { get { return Account.AccountName; } set { Account.AccountName = value; } }
        public string UserDisplayName { get { return Account.UserDisplayName; } set { Account.UserDisplayName = value; } }
        /// <summary>
        /// The ids are byte arrays, passed as the MailAccount gives and takes them.
        /// </summary>
        public byte[] DeliveryStoreID { get { return Account.DeliveryStoreID; } set { Account.DeliveryStoreID = value; } }
        public byte[] DeliveryFolderID { get { return Account.DeliveryFolderID; } set { Account.DeliveryFolderID = value; } }
        public byte[] SentItemsEID { get { return Account.SentItemsEID; } set { Account.SentItemsEID = value; } }
        public string POP3Name { get { return Account.POP3Name; } set { Account.POP3Name = value; } }
        public string POP3Server { get { return Account.POP3Server; } set { Account.POP3Server = value; } }
        /// <summary>
        /// Ports are unsigned, so a negative port cannot be assigned.
        /// </summary>
        public uint POP3Port { get { return Account.POP3Port; } set { Account.POP3Port = value; } }
        public bool POP3RememberPassword { get { return Account.POP3RememberPassword; } set { Account.POP3RememberPassword = value; } }
        public string POP3Password { get { return Account.POP3Password; } set { Account.POP3Password = value; } }
        public string SMTPName { get { return Account.SMTPName; } set { Account.SMTPName = value; } }
        public string SMTPServer { get { return Account.SMTPServer; } set { Account.SMTPServer = value; } }
        public uint SMTPPort { get { return Account.SMTPPort; } set { Account.SMTPPort = value; } }
        /// <summary>
        /// SMTPSSL and SMTPSecureConnection are separate settings; setting one does not change the
        /// other here.
        /// </summary>
        public bool SMTPSSL { get { return Account.SMTPSSL; } set { Account.SMTPSSL = value; } }
        public bool SMTPUseAuthentication { get { return Account.SMTPUseAuthentication; } set { Account.SMTPUseAuthentication = value; } }
        /// <summary>
        /// Holds the AccSecureType codes 0, 1 and 2 as a raw uint; other values are not rejected
        /// here.
        /// </summary>
        public uint SMTPSecureConnection { get { return Account.SMTPSecureConnection; } set { Account.SMTPSecureConnection = value; } }
        /// <summary>
        /// A raw logon code matching AccAuthType's 0 and 1, also unchecked here.
        /// </summary>
        public uint SMTPServerAuthenticationType { get { return Account.SMTPServerAuthenticationType; } set { Account.SMTPServerAuthenticationType = value; } }
        public string SMTPPassword { get { return Account.SMTPPassword; } set { Account.SMTPPassword = value; } }
        public string ExchangeServer { get { return Account.ExchangeServer; } set { Account.ExchangeServer = value; } }
    }
}
