/*
 * Places a call to a number for an address through a synchronous IMAP client, then takes the
 * client offline. Only a true result sets the arguments and IsValid. On a false result, or on an
 * exception (which is logged), the completion event still fires, with null arguments.
 */
using Zaltavex.GarviTra.Log;
using Zaltavex.GarviTra.Threads;
using Zaltavex.OutlookConnectorCommunication.Imap;
using Zaltavex.OutlookConnectorCore.Core.Operations.Arguments;
using Zaltavex.OutlookConnectorCore.Core.Operations.Base;
using System;

namespace Zaltavex.OutlookConnectorCore.Core.Operations
{
    public class CallContact : ThreadOperationBase
    {
        private string m_number;
        private string m_address;

        public CallContact(string number, string address)
        {
            this.m_number = number;
            this.m_address = address;
        }

        protected override void DoOperation()
        {
            try
            {
                using (var client = new ImapClient(ImapClient.ClientMode.Synchronous))
                {
                    var result = client.CallContact(m_number, m_address);
                    // Goes offline before the result is checked, so the connection is dropped
                    // whether or not the call worked.
                    client.GoOffline();

                    if (result)
                    {
                        m_eventArgs = new CallContactEventArgs { Success = result };
                        m_isValid = result;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.WriteException("Unable to call contact", e);
            }
        }
    }
}
