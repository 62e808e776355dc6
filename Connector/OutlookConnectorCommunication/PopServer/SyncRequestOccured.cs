using System;

namespace Zaltavex.OutlookConnectorCommunication.PopServer
{
    /// <summary>
    /// Raised when Outlook polls the local POP3 server, so a sync starts.
    /// </summary>
    public delegate void SyncRequestOccured(object sender, EventArgs e);
}
