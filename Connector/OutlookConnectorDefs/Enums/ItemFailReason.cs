namespace Zaltavex.OutlookConnectorDefs.Enums
{
    /// <summary>
    /// Reasons for which item has failed
    /// </summary>
    public enum ItemFailReason
    {
        /// <summary>
        /// Everything is fine or unknown
        /// </summary>
        None = 0,

        /// <summary>
        /// Unknown fail reason
        /// </summary>
        Unknown,

        /// <summary>
        /// Regular server reject
        /// </summary>
        RegularReject,

        /// <summary>
        /// Item already exists
        /// </summary>
        ItemAlreadyExists,

        /// <summary>
        /// Message is too large
        /// </summary>
        MessageTooLarge,

        /// <summary>
        /// In IMAP the message was deleted - APPEND fails
        /// </summary>
        MessageAlreadyDeleted,

        /// <summary>
        /// The message has too many recipients
        /// </summary>
        TooManyRecipients,

        /// <summary>
        /// The rights on the folder changed
        /// </summary>
        PermissionChange,

        /// <summary>
        /// The message could not be modified
        /// </summary>
        ModifyingMessage,

        /// <summary>
        /// The message is corrupted
        /// </summary>
        CorruptedMessage,

        /// <summary>
        /// The item is never synchronized
        /// </summary>
        Permanent
    }
}
