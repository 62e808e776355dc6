/*
 * Keeps one Outlook session and its current profile name in static fields and wraps each stored
 * account of that profile as an Account. Initialize must run before Items, because the lookup uses
 * the stored profile name and session.
 */
using ZaltaVex.OutlookConnectorTools.Interfaces;
using Microsoft.Office.Interop.Outlook;
using OutlookAccountManager;
using System.Collections.Generic;

namespace Zaltavex.OutlookConnectorTools.Account
{
    public class AccountsClass
    {
        private static NameSpace m_session = null;
        private static Application m_application = null;
        private static string m_profileName;

        public AccountsClass() { }
        /// <summary>
        /// Because Nested has an explicit static constructor, the shared instance is created on the
        /// first access to Instance and not earlier.
        /// </summary>
        public static AccountsClass Instance
        {
            get { return Nested.instance; }
        }

        public void Initialize(Application application)
        {
            m_application = application;
            m_session = application.Session;
            m_profileName = m_session.CurrentProfileName;
        }

        public List<ZaltaVex.OutlookConnectorTools.Interfaces.Account> Items
        {
            // Each read builds a new list of new AccountClass objects, so every access repeats the
            // ID lookups in their constructors.
            get { return GetItems(); }
        }

        private List<ZaltaVex.OutlookConnectorTools.Interfaces.Account> GetItems()
        {
            List<ZaltaVex.OutlookConnectorTools.Interfaces.Account> properAccounts = new List<ZaltaVex.OutlookConnectorTools.Interfaces.Account>();

            try
            {
                var accounts = ZaltaVex.AccountManager.AccountManager.GetAccounts(m_profileName);
                if (accounts == null)
                    return properAccounts;

                foreach (ZaltaVex.AccountManager.AccountData account in accounts)
                {
                    AccountClass item = new AccountClass(account, m_session);
                    properAccounts.Add(item);
                }
            }
            catch { }

            return properAccounts;
        }

        class Nested
        {
            static Nested()
            {

            }
            internal static readonly AccountsClass instance = new AccountsClass();
        }
    }
}
