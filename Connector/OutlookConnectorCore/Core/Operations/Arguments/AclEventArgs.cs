/*
 * Carries the result of a contact lookup as a pair of permission lists. GetAclContacts puts the
 * subscribed contacts, or null, first and the suggested contacts second.
 */
using Zaltavex.GarviTra.Other;
using Zaltavex.OutlookConnectorDefs.Objects;
using System.Collections.Generic;

namespace Zaltavex.OutlookConnectorCore.Core.Operations.Arguments
{
    public class AclEventArgs : ThreadOperationCompletedEventArgs
    {
        public Tuple<List<UserPermissions>, List<UserPermissions>> Contacts { private set; get; }

        public AclEventArgs(Tuple<List<UserPermissions>, List<UserPermissions>> contacts) : base()
        {
            this.Contacts = contacts;
        }
    }
}
