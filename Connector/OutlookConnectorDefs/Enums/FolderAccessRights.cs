using System;

namespace Zaltavex.OutlookConnectorDefs.Enums
{
    /// <summary>
    /// Access rights for folder
    /// </summary>
    [Flags]
    public enum FolderAccessRights
    {
        /// <summary>
        /// Read only access.
        /// </summary>
        Read = 1,

        /// <summary>
        /// Write only access.
        /// </summary>
        Write = 2,
    }
}
