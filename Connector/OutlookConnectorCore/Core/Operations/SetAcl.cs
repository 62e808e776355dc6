/*
 * Applies a folder's pending permission changes, with removals first and then grants. The first
 * server call that fails stops its loop and sets Success false. Grants are skipped if any removal
 * failed, so a failure can leave the folder partly updated. The arguments are published even on
 * failure, and IsValid mirrors Success. A null folder or an exception leaves the arguments null
 * and IsValid false.
 */
using Zaltavex.GarviTra.Threads;
using Zaltavex.OutlookConnectorCommunication.Imap;
using Zaltavex.OutlookConnectorCore.Core.Operations.Arguments;
using Zaltavex.OutlookConnectorCore.Core.Operations.Base;
using Zaltavex.OutlookConnectorObjects.Objects;
using System;

namespace Zaltavex.OutlookConnectorCore.Core.Operations
{
    public class SetAcl : ThreadOperationBase
    {
        private Folder m_folder;

        public SetAcl(Folder folder)
        {
            m_folder = folder;
        }

        protected override void DoOperation()
        {
            try
            {
                // Success starts as true, so a folder with no pending changes counts as success.
                AclSetEventArgs arguments = new AclSetEventArgs(true);
                if (m_folder != null)
                {
                    using (var client = new ImapClient(ImapClient.ClientMode.Synchronous))
                    {
                        foreach (var userPerm in m_folder.PermissionsToRemove)
                        {
                            if (!client.DeleteAcl(m_folder.FullPath, userPerm.Email))
                            {
                                arguments.Success = false;
                                break;
                            }
                        }

                        if (arguments.Success)
                        {
                            foreach (var userPerm in m_folder.PermissionsToSet)
                            {
                                // Each grant is keyed by the user's email and sends the rights as
                                // the string from GetRightsString.
                                if (!client.SetAcl(m_folder.FullPath, userPerm.Email, userPerm.GetRightsString()))
                                {
                                    arguments.Success = false;
                                    break;
                                }
                            }
                        }

                        client.GoOffline();

                        m_eventArgs = arguments;
                        m_isValid = arguments.Success;
                    }
                }
            }
            catch (Exception e)
            {
                GarviTra.Log.Logger.Instance.WriteException("Unable to set ACL", e);
            }
        }
    }
}
