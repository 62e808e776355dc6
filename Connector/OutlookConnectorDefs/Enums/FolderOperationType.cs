namespace Zaltavex.OutlookConnectorDefs.Enums
{
    /// <summary>
    /// Affairs which can be done with folder
    /// </summary>
    public enum FolderOperationType
    {
        /// <summary>
        /// No operation request
        /// </summary>
        None = 0,

        /// <summary>
        /// Creation needed
        /// </summary>
        Create,

        /// <summary>
        /// Deletion needed
        /// </summary>
        Delete,
        
        /// <summary>
        /// Update of folder content need
        /// </summary>
        Update,

        /// <summary>
        /// Synchronization of the whole folder tree
        /// </summary>
        Full
    }
}
