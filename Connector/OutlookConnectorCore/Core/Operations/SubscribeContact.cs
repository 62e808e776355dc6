/*
 * Subscribes or unsubscribes a list of contact subscriptions. When forced, or when the
 * CommandSubscribeAllowed setting is on, all of them go through one IMAP session. Otherwise each
 * goes through Subscriber.PerformSubscribe, using the LineSecured setting. Success is the AND of
 * every result, so one failure makes it false while the remaining entries are still attempted.
 * IsValid mirrors Success.
 */
using Zaltavex.GarviTra.Threads;
using Zaltavex.OutlookConnectorCommunication.Imap;
using Zaltavex.OutlookConnectorCore.Core.Items.Supportive;
using Zaltavex.OutlookConnectorCore.Core.Operations.Arguments;
using Zaltavex.OutlookConnectorCore.Core.Operations.Base;
using Zaltavex.OutlookConnectorDefs.Objects;
using System;
using System.Collections.Generic;

namespace Zaltavex.OutlookConnectorCore.Core.Operations
{
    public class SubscribeContact : ThreadOperationBase
    {
        private List<Subscription> m_subscriptions;
        private bool m_unsubscribe;
        private bool m_forceSubscribe;

        public SubscribeContact(List<Subscription> subscriptions, bool unsubscribe, bool forceSubscribe)
        {
            m_subscriptions = subscriptions;
            m_unsubscribe = unsubscribe;
            m_forceSubscribe = forceSubscribe;
        }

        protected override void DoOperation()
        {
            var arguments = new SubscribeEventArgs();
            if (m_forceSubscribe || Zaltavex.OutlookConnectorStorage.ConnectorSettings.Instance.CommandSubscribeAllowed)
            {
                SubscribeImap(arguments);
            }
            else
            {
                // Starts as true, so an empty list succeeds. The &= keeps trying later entries
                // after a failure.
                arguments.Success = true;
                foreach (var sub in m_subscriptions)
                {
                    // Unsubscribe maps to Unsubscribe and subscribe maps to Subscribe.
                    arguments.Success &= Subscriber.PerformSubscribe(sub.Email, sub.Folder, Zaltavex.OutlookConnectorStorage.ConnectorSettings.Instance.LineSecured,
                                                                        (m_unsubscribe) ? Subscriber.Operation.Unsubscribe : Subscriber.Operation.Subscribe);
                }
            }

            m_eventArgs = arguments;
            m_isValid = arguments.Success;
        }

        /// <summary>
        /// Writes Success on the shared arguments object that DoOperation publishes afterwards.
        /// </summary>
        private void SubscribeImap(SubscribeEventArgs args)
        {
            try
            {
                using (var client = new ImapClient(ImapClient.ClientMode.Synchronous))
                {
                    args.Success = true;
                    foreach (var sub in m_subscriptions)
                    {
                        if (m_unsubscribe)
                        {
                            args.Success &= client.Unsubscribe(sub);
                        }
                        else
                        {
                            args.Success &= client.Subscribe(sub);
                        }
                    }

                    client.GoOffline();
                }
            }
            catch (Exception e)
            {
                // An exception sets the overall result to false, even if some entries had already
                // gone through.
                args.Success = false;
                GarviTra.Log.Logger.Instance.WriteException("Unable to subscribe contact", e);
            }
        }
    }
}
