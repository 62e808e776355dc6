using System;

namespace Zaltavex.OutlookConnectorDefs.Objects
{
    /// <summary>
    /// One user's rights on a shared folder (an IMAP ACL entry). Two entries are equal when they
    /// name the same user, whatever the case of the address.
    /// </summary>
    public class UserPermissions : FolderRights
    {
        public string Email { get; private set; }

        public UserPermissions(string email, string rights) : base(rights)
        {
            Email = email;
        }

        public override bool Equals(object obj)
        {
            UserPermissions other = obj as UserPermissions;
            return other != null && string.Equals(Email, other.Email, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return Email == null ? 0 : Email.ToLowerInvariant().GetHashCode();
        }
    }
}
