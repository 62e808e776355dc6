namespace Zaltavex.OutlookConnectorDefs.Enums
{
    /// <summary>
    /// Event type
    /// </summary>
    public enum EventType
    {
        /// <summary>
        /// When item is added
        /// </summary>
        StoreItemAdded,

        /// <summary>
        /// When item is deleted
        /// </summary>
        StoreItemRemoved,

        /// <summary>
        /// When item is changed in anyway
        /// </summary>
        StoreItemChanged,

        /// <summary>
        /// When copy in starts
        /// </summary>
        StoreItemCopiedIn,

        /// <summary>
        /// When move from starts
        /// </summary>
        StoreItemMovedOut,

        /// <summary>
        /// When item moves to
        /// </summary>
        StoreItemMovedIn,
    }
}
