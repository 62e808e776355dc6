using System.Collections.Generic;

namespace Zaltavex.OutlookConnectorDefs.Objects
{
    /// <summary>
    /// A message for the notification centre, with optional detail lines.
    /// </summary>
    public class NotificationLog
    {
        public enum NotificationTypes
        {
            Info,
            Error,
            Type_Information,
            Type_Database
        }

        public string Message { get; private set; }

        /// <summary>
        /// Detail lines; null when there are none.
        /// </summary>
        public List<string> Details { get; private set; }

        public NotificationTypes Type { get; private set; }

        public NotificationLog(string message, List<string> details, NotificationTypes type)
        {
            Message = message;
            Details = details;
            Type = type;
        }
    }
}
