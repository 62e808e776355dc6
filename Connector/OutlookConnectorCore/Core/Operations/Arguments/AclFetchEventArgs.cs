/*
 * Carries a folder's permission list, a success flag and whether the permissions are inherited.
 * FetchAcl and InheritAcl publish it through OperationCompleted after their IMAP calls return.
 */
using Zaltavex.OutlookConnectorDefs.Objects;
using System;
using System.Collections.Generic;

namespace Zaltavex.OutlookConnectorCore.Core.Operations.Arguments
{
    public class AclFetchEventArgs : ThreadOperationCompletedEventArgs
    {
        public Boolean IsInheritted { get; private set; }
        public List<UserPermissions> Permissions { get; private set; }
        public bool Succeeded { get; private set; }
        
        public AclFetchEventArgs(List<UserPermissions> permissions, bool succeeded, bool isInheritted) : base()
        {
            this.Permissions = permissions;
            this.Succeeded = succeeded;
            this.IsInheritted = isInheritted;
        }
    }
}
