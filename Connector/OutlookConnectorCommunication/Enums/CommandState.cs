namespace Zaltavex.OutlookConnectorCommunication.Enums
{
    /// <summary>
    /// Where an IMAP command stands on the wire; ImapClient.ExecuteCommand acts on it.
    /// </summary>
    public enum CommandState
    {
        Created,
        Continue,
        InProgress,
        DataReady,
        DataExpected,
        DataDone,
        DataDepleted,
        Completed,
        BadCommand,
        NoCommand,
        Error,
        Disconnected
    }
}
