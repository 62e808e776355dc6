namespace Zaltavex.OutlookConnectorDefs.Enums
{
    /// <summary>
    /// Result of the XML remote API call
    /// </summary>
    public enum CallResult
    {
        /// <summary>
        /// Everything is ok
        /// </summary>
        Ok = 0,

        /// <summary>
        /// Generic error
        /// </summary>
        GenericError,

        /// <summary>
        /// Network error
        /// </summary>
        NetworkError,
        
        /// <summary>
        /// Connection with IMAP4 has failed
        /// </summary>
        ImapConnectFailed,

        /// <summary>
        /// Send to IMAP4 has failed
        /// </summary>
        ImapSendFailed,

        /// <summary>
        /// Receive from IMAP4 has failed
        /// </summary>
        ImapReceiveFailed,

        /// <summary>
        /// Imap command execution failed
        /// </summary>
        ImapExecutionCommand,

        /// <summary>
        /// IMAP folder creation has failed
        /// </summary>
        ImapCreateFolder,

        /// <summary>
        /// IMAP metadata get progress failed
        /// </summary>
        ImapGetMetadata,

        /// <summary>
        /// IMAP folder delete has failed
        /// </summary>
        ImapDeleteFolder,

        /// <summary>
        /// Selecting IMAP folder has failed
        /// </summary>
        ImapFolderSelect,

        /// <summary>
        /// Set IMAP tag colors has failed
        /// </summary>
        ImapSetTagColors,

        /// <summary>
        /// Get IMAP tag colors has failed
        /// </summary>
        ImapGetTagColors
    }
}
