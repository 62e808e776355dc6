/*
 * Reads a folder's permission list and its inherited flag from the server, then reports them as
 * AclFetchEventArgs. A null folder, a null permission list or a logged exception leaves IsValid
 * false and the arguments null.
 */
using Zaltavex.GarviTra.Threads;
using Zaltavex.OutlookConnectorCommunication.Imap;
using Zaltavex.OutlookConnectorCore.Core.Operations.Arguments;
using Zaltavex.OutlookConnectorCore.Core.Operations.Base;
using Zaltavex.OutlookConnectorObjects.Objects;
using System;

namespace Zaltavex.OutlookConnectorCore.Core.Operations
{
    public class FetchAcl : ThreadOperationBase
    {
        private Folder m_folder;

        public FetchAcl(Folder folder)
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
                        bool isInheritted;

                        // The inherited flag comes back through the out parameter of this same
                        // call. The client goes offline before the result is inspected.
                        var permissions = client.FetchAcl(m_folder, out isInheritted);
                        client.GoOffline();

                        if (permissions != null)
                        {
                            m_eventArgs = new AclFetchEventArgs(permissions, (permissions != null), isInheritted);
                            m_isValid = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                GarviTra.Log.Logger.Instance.WriteException("Fetch Acl error", e);
            }
        }
    }
}
