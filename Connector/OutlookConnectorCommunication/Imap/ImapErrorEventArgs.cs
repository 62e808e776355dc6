/*
 * Handler signature and event data for reporting an IMAP client error; the data holds only the
 * error kind, set once when it is constructed.
 */
using System;
using Zaltavex.OutlookConnectorCommunication.Enums;

namespace Zaltavex.OutlookConnectorCommunication.Imap
{
    public delegate void ErrorOccuredHandler(object sender, ImapErrorEventArgs e);

    public class ImapErrorEventArgs : EventArgs
    {
        public ImapClientErrorType ErrorType { get; private set; }

        public ImapErrorEventArgs(ImapClientErrorType errorType)
        {
            ErrorType = errorType;
        }
    }
}
