/*
 * Loads suggested contacts and, when asked, subscribed contacts in one IMAP session. It returns
 * them as an AclEventArgs pair, with the subscribed contacts first.
 */
using Zaltavex.GarviTra.Threads;
using Zaltavex.OutlookConnectorCommunication.Imap;
using Zaltavex.OutlookConnectorCore.Core.Operations.Arguments;
using Zaltavex.OutlookConnectorCore.Core.Operations.Base;
using Zaltavex.OutlookConnectorDefs.Objects;
using System;
using System.Collections.Generic;

namespace Zaltavex.OutlookConnectorCore.Core.Operations
{
    public class GetAclContacts : ThreadOperationBase
    {
        private bool m_getSubscribed;

        public GetAclContacts(bool getSubscribed)
        {
            this.m_getSubscribed = getSubscribed;
        }

        protected override void DoOperation()
        {
            try
            {
                using (var client = new ImapClient(ImapClient.ClientMode.Synchronous))
                {
                    // Subscribed contacts are fetched only when requested; otherwise the first
                    // list is null.
                    List<UserPermissions> subscribedContacts = (m_getSubscribed) ? client.GetSubscribedContacts() : null;
                    List<UserPermissions> suggestedContacts = client.GetSuggestedContacts();

                    client.GoOffline();

                    // Success needs the suggested list, plus the subscribed list when it was
                    // requested. For example, getSubscribed false with suggestions present
                    // succeeds with a null first list. Exceptions are logged and leave IsValid
                    // false.
                    if (suggestedContacts != null && ((m_getSubscribed && subscribedContacts != null) || (!m_getSubscribed)))
                    {
                        m_eventArgs = new AclEventArgs(new GarviTra.Other.Tuple<List<UserPermissions>, List<UserPermissions>>(subscribedContacts, suggestedContacts));
                        m_isValid = true;
                    }
                }
            }
            catch (Exception e)
            {
                GarviTra.Log.Logger.Instance.WriteException("Unable to get ACL contacts", e);
            }
        }
    }
}
