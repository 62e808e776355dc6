using System.Collections.Generic;
using System.Linq;
using OutlookAccountManager;

namespace ZaltaVex.AccountManager
{
    /// <summary>
    /// Reads and saves the mail accounts of an Outlook profile, as Outlook keeps them with the
    /// profile.
    /// </summary>
    public static class AccountManager
    {
        public static List<AccountData> GetAccounts(string profileName)
        {
            return AccountStore.GetAccounts(profileName).Select(account => new AccountData(account)).ToList();
        }

        public static void SaveAccountData(AccountData account)
        {
            AccountStore.Save(account.Account);
        }
    }
}
