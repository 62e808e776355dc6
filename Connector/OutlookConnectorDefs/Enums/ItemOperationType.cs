using System;

namespace Zaltavex.OutlookConnectorDefs.Enums
{
    /// <summary>
    /// Type of the item local operation
    /// </summary>
    public enum ItemOperationType
    {
        /// <summary>
        /// Create
        /// </summary>
        Create = 0,

        /// <summary>
        /// Delete
        /// </summary>
        Delete,

        /// <summary>
        /// Move
        /// </summary>
        Move,

        /// <summary>
        /// Change Flags
        /// </summary>
        ChangeFlags,

        /// <summary>
        /// Change Content
        /// </summary>
        ChangeContent
    }
}
