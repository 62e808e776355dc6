using System;

namespace Zaltavex.OutlookConnectorCommunication.Requests.Base
{
    public delegate void ItemCompletedHandler(object sender, ItemCompletedEventArgs e);

    public delegate void RequestCompletedHandler(object sender, RequestCompletedEventArgs e);

    /// <summary>
    /// Raised once every batch of a request has reported; the sender is the request.
    /// </summary>
    public class RequestCompletedEventArgs : EventArgs
    {
    }
}
