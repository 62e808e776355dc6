/*
 * Sends a SetAcl request for the folder with the identifier "@" and empty rights, then refetches
 * the folder's permissions and inherited flag in the same session. Only a true result from SetAcl
 * sets the arguments and IsValid. The refetched list is passed on as it is, even if null.
 */
using Zaltavex.GarviTra.Threads;
using Zaltavex.OutlookConnectorCommunication.Imap;
using Zaltavex.OutlookConnectorCore.Core.Operations.Arguments;
using Zaltavex.OutlookConnectorCore.Core.Operations.Base;
using Zaltavex.OutlookConnectorObjects.Objects;
using System;

namespace Zaltavex.OutlookConnectorCore.Core.Operations
{
    public class InheritAcl : ThreadOperationBase
    {
        private Folder m_folder;

        public InheritAcl(Folder folder)
        {
            this.m_folder = folder;
        }

        protected override void DoOperation()
        {
            try
            {
                if (m_folder != null)
                {
                    using (var client = new ImapClient(ImapClient.ClientMode.Synchronous))
                    {
                        var result = client.SetAcl(m_folder.FullPath, "@", string.Empty);

                        bool isInheritted;
                        // Fetching after the change makes the arguments reflect the server's state
                        // after the SetAcl call.
                        var permissions = client.FetchAcl(m_folder, out isInheritted);
                        client.GoOffline();

                        if (result)
                        {
                            m_eventArgs = new AclFetchEventArgs(permissions, result, isInheritted);
                            m_isValid = result;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                GarviTra.Log.Logger.Instance.WriteException("Unable to inherit ACL", e);
            }
        }
    }
}
