/*
 * Collects the outcome of an ACL update: an overall Success flag, which SetAcl clears when a
 * server call fails, plus lists of users that succeeded or failed. Both lists start empty.
 */
using Zaltavex.OutlookConnectorDefs.Objects;
using System;
using System.Collections.Generic;

namespace Zaltavex.OutlookConnectorCore.Core.Operations.Arguments
{
    public class AclSetEventArgs : ThreadOperationCompletedEventArgs
    {
        public List<UserPermissions> Succeeded { private set; get; }
        public List<UserPermissions> Failed { private set; get; }

        public bool Success
        {
            set;get;
        }

        public AclSetEventArgs(bool success) : base()
        {
            Succeeded = new List<UserPermissions>();
            Failed = new List<UserPermissions>();
            this.Success = success;
        }

        /// <summary>
        /// Adds a user only if it is not already present. List.Contains decides this, so the
        /// equality of UserPermissions defines a duplicate.
        /// </summary>
        public void AddSucceeded(UserPermissions user)
        {
            if(!Succeeded.Contains(user))
            {
                Succeeded.Add(user);
            }
        }

        public void AddFailed(UserPermissions user)
        {
            if (!Failed.Contains(user))
            {
                Failed.Add(user);
            }
        }
    }
}
