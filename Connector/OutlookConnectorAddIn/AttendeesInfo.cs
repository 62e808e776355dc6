using System.Collections.Generic;
using System.Xml;

namespace Zaltavex.OutlookConnectorAddIn
{
    /// <summary>
    /// The attendees of an event's Attendees element; an Attendee lacking most of its fields is
    /// left out.
    /// </summary>
    public class AttendeesInfo
    {
        public List<AttendeeInfo> Attendees = new List<AttendeeInfo>();

        public AttendeesInfo(XmlNode node)
        {
            foreach (XmlNode attendeeNode in node.ChildNodes)
            {
                var attendee = new AttendeeInfo();
                if (attendee.Parse(attendeeNode))
                {
                    Attendees.Add(attendee);
                }
            }
        }
    }
}
