namespace Zaltavex.OutlookConnectorDefs.Objects
{
    /// <summary>
    /// Another user's shared folder to subscribe to or unsubscribe from.
    /// </summary>
    public class Subscription
    {
        public string Email { get; private set; }

        public string Folder { get; private set; }

        public Subscription(string email, string folder)
        {
            Email = email;
            Folder = folder;
        }
    }
}
