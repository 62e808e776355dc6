namespace Zaltavex.OutlookConnectorDefs.Enums
{
    /// <summary>
    /// Default built-in folder type
    /// </summary>
    public enum DefaultFolderType
    {
        /// <summary>
        /// Invalid folder
        /// </summary>
        None = 0,

        /// <summary>
        /// Inbox folder
        /// </summary>
        Inbox,

        /// <summary>
        /// Drafts folder
        /// </summary>
        Drafts,

        /// <summary>
        /// Trash folder
        /// </summary>
        Trash,

        /// <summary>
        /// Sent folder
        /// </summary>
        Sent,

        /// <summary>
        /// Calendar folder
        /// </summary>
        Event,

        /// <summary>
        /// Contacts folder
        /// </summary>
        Contact,

        /// <summary>
        /// Journal folder
        /// </summary>
        Journal,

        /// <summary>
        /// Files folder
        /// </summary>
        Files,

        /// <summary>
        /// Tasks folder
        /// </summary>
        Task,

        /// <summary>
        /// Notes folder
        /// </summary>
        Note,

        /// <summary>
        /// Mail folder
        /// </summary>
        Mail,

        /// <summary>
        /// Spam folder
        /// </summary>
        Spam,

        /// <summary>
        /// RSS feed folder
        /// </summary>
        Rss,

        /// <summary>
        /// Outgoing queue folder
        /// </summary>
        Outbox,

        /// <summary>
        /// Archive folder; its subfolders inherit the type
        /// </summary>
        Archive,

        /// <summary>
        /// Another Outlook default folder that is never a default folder on the server
        /// </summary>
        UserDefined3
    }
}
