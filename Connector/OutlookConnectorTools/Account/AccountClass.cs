/*
 * Wraps one stored account record and an Outlook session behind the Account interface, converting
 * between the record's 16-byte ID fields and the session's string store and folder IDs. The
 * constructor reads the delivery store, inbox and sent-items IDs once and keeps them in private
 * fields, and later getter calls return those without going back to the record or session. The
 * other properties read or write the record directly. Nothing is persisted until Save passes the
 * record to the account manager.
 */
using ZaltaVex.AccountManager;
using ZaltaVex.OutlookConnectorTools.Interfaces;
using ZaltaVex.OutlookConnectorTools.Tools;
using Microsoft.Office.Interop.Outlook;
using OutlookAccountManager;
using System;

namespace Zaltavex.OutlookConnectorTools.Account
{
    public class AccountClass : ZaltaVex.OutlookConnectorTools.Interfaces.Account
    {
        /// <summary>
        /// This is the record behind every pass-through property; the ID getters may also write
        /// into it while the constructor runs.
        /// </summary>
        private AccountData m_account = null;
        private NameSpace m_session = null;
        /// <summary>
        /// An empty or null value here makes the matching getter look the ID up again.
        /// </summary>
        private string m_deliveryStoreId = string.Empty;
        private string m_deliveryFolderId = string.Empty;
        private string m_sentItemsEid = string.Empty;
        
        public AccountClass(AccountData accountData, NameSpace session)
        {
            m_account = accountData;
            m_session = session;

            // These run the getters once, so the folder and store IDs are cached for the life of
            // the object. The record's inbox and sent-items IDs are also filled in here when the
            // record has none.
            m_deliveryStoreId = DeliveryStoreID;
            m_deliveryFolderId = DeliveryFolderID;
            m_sentItemsEid = SentItemEID;
        }

        public OlAccountType AccountType
        {
            get
            {
                // Only the exact strings "POP3" and "IMAP4" map to their Outlook types; any other
                // value, including an unrecognised one, is reported as Exchange.
                if (m_account.AccountType.ToString() == "POP3")
                    return OlAccountType.olPop3;
                else if (m_account.AccountType.ToString() == "IMAP4")
                    return OlAccountType.olImap;
                else
                    return OlAccountType.olExchange;
            }
        }

        public string ProfileName
        {
            get { return m_account.ProfileName; }
        }

        public string DeliveryStoreID
        {
            get
            {
                // Once a store has been found, this cached value is returned for the life of the
                // object, and the setter below never replaces it.
                if (!string.IsNullOrEmpty(m_deliveryStoreId))
                    return m_deliveryStoreId;

                // Each session store is compared with the record's ID converted to a string, and
                // on a match the store's own ID string is returned. If no store matches, the
                // constructor caches null, so every later read scans the stores again.
                foreach (Store s in m_session.Stores)
                {
                    var storeIdString = Converter.Instanse.ConvertByte16ToString(m_account.DeliveryStoreID);

                    if (s.StoreID == storeIdString)
                    {
                        return s.StoreID;
                    }
                }

                return null;
            }
            // This updates only the record, not m_deliveryStoreId.
            set { m_account.DeliveryStoreID = Converter.Instanse.ConvertStringToByte16(value); }
        }

        public string DeliveryFolderID
        {
            get
            {
                if (!string.IsNullOrEmpty(m_deliveryFolderId))
                    return m_deliveryFolderId;

                // After the cache, the record's stored inbox ID is the next source; it is cached
                // without touching the session.
                var recordFolderId = Converter.Instanse.ConvertByte16ToString(m_account.DeliveryFolderID);
                if (!string.IsNullOrEmpty(recordFolderId))
                {
                    m_deliveryFolderId = recordFolderId;
                    return m_deliveryFolderId;
                }

                // Without a record ID this falls back to the session's default inbox rather than
                // the account's own store. It writes that inbox back into the record, which changes
                // what Save persists.
                var inbox = m_session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
                m_deliveryFolderId = inbox.EntryID;
                m_account.DeliveryFolderID = Converter.Instanse.ConvertStringToByte16(m_deliveryFolderId);

                return m_deliveryFolderId;
            }
            set
            {
                // Updating both the cache and the record means later reads and Save both see the
                // new ID.
                m_deliveryFolderId = value;
                m_account.DeliveryFolderID = Converter.Instanse.ConvertStringToByte16(value);
            }
        }

        public string SentItemEID
        {
            get
            {
                if (!string.IsNullOrEmpty(m_sentItemsEid))
                    return m_sentItemsEid;

                // The order is the same as for the inbox: the cache first, then the record, then
                // the session default.
                var recordSentId = Converter.Instanse.ConvertByte16ToString(m_account.SentItemsEID);
                if (!string.IsNullOrEmpty(recordSentId))
                {
                    m_sentItemsEid = recordSentId;
                    return m_sentItemsEid;
                }

                // As with the inbox, without a record ID the session default Sent Items folder is
                // used and is written into the record.
                var sent = m_session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);

                m_sentItemsEid = sent.EntryID;
                m_account.SentItemsEID = Converter.Instanse.ConvertStringToByte16(m_sentItemsEid) ;

                return m_sentItemsEid;
            }
            set
            {
                m_sentItemsEid = value;
                m_account.SentItemsEID = Converter.Instanse.ConvertStringToByte16(value);
            }
        }

        public bool IsDefault
        {
            get
            {
                // This compares the record's store ID, not the cached one, with the session's
                // default store, so a value written through the setter counts at once.
                return (Converter.Instanse.ConvertByte16ToString(m_account.DeliveryStoreID) == m_session.DefaultStore.StoreID);
            }
        }

        public string AccountName { get { return m_account.AccountName; } set { m_account.AccountName = value; } }
        public string POP3Name { get { return m_account.POP3Name; } set { m_account.POP3Name = value; } }
        public string POP3Server { get { return m_account.POP3Server; } set { m_account.POP3Server = value; } }
        public int POP3Port
        {
            // The record keeps ports as unsigned numbers, and these casts convert between uint and
            // int in both directions.
            get { return (int)m_account.POP3Port; }
            set { m_account.POP3Port = (uint)value; }
        }
        public bool POP3RememberPassword
        {
            get { return (bool)m_account.POP3RememberPassword; }
            set { m_account.POP3RememberPassword = value; }
        }
        public string POP3Password { get { return m_account.POP3Password; } set { m_account.POP3Password = value; } }
        public string SMTPName { get { return m_account.SMTPName; } set { m_account.SMTPName = value; } }
        public string SMTPServer { get { return m_account.SMTPServer; } set { m_account.SMTPServer = value; } }
        public int SMTPPort
        {
            get { return (int)m_account.SMTPPort; }
            set { m_account.SMTPPort = (uint)value; }
        }
        public bool SMTPSSL
        {
            get { return (bool)m_account.SMTPSSL; }
            set {m_account.SMTPSSL = value; }
        }
        public bool SMTPUseAuthentication
        {
            get { return (bool)m_account.SMTPUseAuthentication; }
            set { m_account.SMTPUseAuthentication = value; }
        }
        public AccSecureType SMTPSecureConnection
        {
            // The record keeps this choice and the authentication type as unsigned numbers; they
            // pass through int on the way to the enum and back.
            get { return (AccSecureType)(int)m_account.SMTPSecureConnection; }
            set { m_account.SMTPSecureConnection = (uint)((int)value); }
        }
        public AccAuthType SMTPServerAuthenticationType
        {
            get { return (AccAuthType)(int)m_account.SMTPServerAuthenticationType; }
            set { m_account.SMTPServerAuthenticationType = (uint)((int)value); }
        }
        public string SMTPPassword { get { return m_account.SMTPPassword; } set { m_account.SMTPPassword = value; } }
        public string UserDisplayName { get { return m_account.UserDisplayName; } set { m_account.UserDisplayName = value; } }
        public string ExchangeServer { get { return m_account.ExchangeServer; } set { m_account.ExchangeServer = value; } }

        public void Save()
        {
            // The whole record is written, including any inbox or sent-items IDs that the
            // constructor filled in from the session defaults.
            ZaltaVex.AccountManager.AccountManager.SaveAccountData(m_account);
        }

        private void SetDeliveryStoreId(string storeId)
        {
        }
    }
}
