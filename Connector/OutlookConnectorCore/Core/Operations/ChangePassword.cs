/*
 * Changes the account password through a synchronous IMAP client. When the LineSecured setting is
 * off, no request is sent and Success stays false. IsValid becomes true whenever no exception
 * occurs, so Success, not IsValid, tells whether the change worked. An exception is logged and
 * leaves the arguments null.
 */
using Zaltavex.OutlookConnectorCommunication.Imap;
using Zaltavex.OutlookConnectorCore.Core.Operations.Arguments;
using Zaltavex.OutlookConnectorCore.Core.Operations.Base;
using System;

namespace Zaltavex.OutlookConnectorCore.Core.Operations
{
    public class ChangePassword : ThreadOperationBase
    {
        private string m_oldPassword;
        private string m_newPassword;

        public ChangePassword(string oldPassword, string newPassword)
        {
            this.m_oldPassword = oldPassword;
            this.m_newPassword = newPassword;
        }

        protected override void DoOperation()
        {
            try
            {
                bool result = false;
                if (Zaltavex.OutlookConnectorStorage.ConnectorSettings.Instance.LineSecured)
                {
                    using (var client = new ImapClient(ImapClient.ClientMode.Synchronous))
                    {
                        result = client.ChangePassword(m_oldPassword, m_newPassword);
                        client.GoOffline();
                    }
                }

                m_eventArgs = new ChangePasswordArgs { Success = result };
                m_isValid = true;
            }
            catch (Exception e)
            {
                GarviTra.Log.Logger.Instance.WriteException("Unable to change password", e);
            }
        }
    }
}
