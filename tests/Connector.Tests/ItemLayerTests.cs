using System;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Interop.Outlook.StandIn;
using OutlookAccountManager;
using Xunit;
using Zaltavex.OutlookConnectorTools.Account;
using ZaltaVex.OutlookConnectorTools.Tools;

namespace Connector.Tests
{
    /// <summary>
    /// The Outlook item and folder layer (006, 003) and the account layer (001) against the Outlook
    /// stand-in.
    /// </summary>
    public class ItemLayerTests
    {
        [Fact]
        public void AccountLayerReadsThePop3AccountAndSavesItsChanges()
        {
            string profile = "acc" + Guid.NewGuid().ToString("N");
            Profile.Create(profile, profile, false);
            AccountStore.Save(new MailAccount { ProfileName = profile, AccountName = "Connector", POP3Name = "Connector", POP3Server = "127.0.0.1", SMTPServer = "127.0.0.1" });
            var application = new ApplicationClass(profile);
            AccountsClass.Instance.Initialize(application);

            var account = AccountsClass.Instance.Items.Single();
            Assert.Equal(OlAccountType.olPop3, account.AccountType);
            Assert.Equal("Connector", account.POP3Name);
            string inboxId = application.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox).EntryID;
            Assert.Equal(inboxId, account.DeliveryFolderID);

            account.POP3Port = 5110;
            account.SMTPSecureConnection = AccSecureType.STARTTLS;
            account.SMTPServerAuthenticationType = AccAuthType.PlainText;
            account.Save();

            var stored = AccountStore.GetAccounts(profile).Single();
            Assert.Equal(5110u, stored.POP3Port);
            Assert.Equal(2u, stored.SMTPSecureConnection);
            Assert.Equal(1u, stored.SMTPServerAuthenticationType);
            // The delivery folder the getter found is written back with the record.
            Assert.Equal(inboxId, Converter.Instanse.ConvertByte16ToString(stored.DeliveryFolderID));
        }
    }
}
