// Stand-in for the groupware server: the form its store keeps a groupware item in. Not part of the product.
// The server keeps a contact or distribution list, an event, a task, a note and a journal entry in its own form
// and gives it back in that form, whatever form a client uploaded it in: the element names with the prefixes the
// add-in's readers take (Connector/OutlookConnectorAddIn: ContactItemManagerOOM.AddContact, EventInfo in OEvent.cs, TaskItemManagerOOM.AddTask,
// NoteItemManagerOOM.AddNote, JournalItemManagerOOM.AddJournal), Outlook's value names as their numbers, and a
// note's body without the subject line AddNote puts in front of it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace GroupwareServer
{
    public static class ItemForms
    {
        /// <summary>Per folder type (and an event's exceptions): an uploaded element's name and the server's name for it.</summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Names = new Dictionary<string, Dictionary<string, string>>
        {
            { "contacts", Map("Contacts", "Anniversary AssistantName AssistantTelephoneNumber Birthday BusinessAddressCity BusinessAddressCountry "
                + "BusinessAddressPostalCode BusinessAddressPostOfficeBox BusinessAddressState BusinessAddressStreet BusinessFaxNumber "
                + "BusinessTelephoneNumber Business2TelephoneNumber CarTelephoneNumber Categories CompanyName Department Email1Address "
                + "Email2Address Email3Address FileAs FirstName HomeAddressCity HomeAddressCountry HomeAddressPostalCode "
                + "HomeAddressPostOfficeBox HomeAddressState HomeAddressStreet HomeFaxNumber HomeTelephoneNumber Home2TelephoneNumber "
                + "JobTitle LastName MiddleName MobileTelephoneNumber OfficeLocation OtherAddressCity OtherAddressCountry "
                + "OtherAddressPostalCode OtherAddressPostOfficeBox OtherAddressState OtherAddressStreet PagerNumber Picture "
                + "RadioTelephoneNumber Spouse Suffix Title WebPage",
                "Contacts2", "CompanyMainTelephoneNumber IMAddress ManagerName NickName", "AirSyncBase", "Body") },
            { "events", Map("Cal", "AllDayEvent Attendees BusyStatus Categories DTStamp End Exceptions Location MeetingStatus OrganizerEmail "
                + "OrganizerName Recurrence Reminder Start Subject TimeZone UID", "AirSyncBase", "Body") },
            { "exception", Map("Cal", "AllDayEvent BusyStatus Categories End Location Reminder ReminderDueBy Sensitivity Start Subject",
                "AirSyncBase", "Body") },
            { "tasks", Map("Tasks", "Categories Complete DateCompleted Importance PercentComplete Recurrence ReminderSet ReminderTime "
                + "Sensitivity=Senstivity Subject UTCDueDate UTCStartDate", "AirSyncBase", "Body") },
            { "journal", Map("AirSyncBase", "Body") },
        };

        /// <summary>The elements the readers take as numbers, and Outlook's names of their values (flags add up).</summary>
        private static readonly string[] Numeric = { "Sensitivity", "Senstivity", "Importance", "DayOfWeekMask" };

        private static readonly Dictionary<string, int> Values = new Dictionary<string, int>
        {
            { "olNormal", 0 }, { "olPersonal", 1 }, { "olPrivate", 2 }, { "olConfidential", 3 },
            { "olImportanceLow", 0 }, { "olImportanceNormal", 1 }, { "olImportanceHigh", 2 },
            { "olSunday", 1 }, { "olMonday", 2 }, { "olTuesday", 4 }, { "olWednesday", 8 }, { "olThursday", 16 }, { "olFriday", 32 }, { "olSaturday", 64 },
        };

        /// <summary>Pairs of a prefix and the names it goes with ("Upload=Server" where the names differ).</summary>
        private static Dictionary<string, string> Map(params string[] prefixesAndNames)
        {
            var map = new Dictionary<string, string>();
            for (int i = 0; i < prefixesAndNames.Length; i += 2)
            {
                foreach (string name in prefixesAndNames[i + 1].Split(' '))
                {
                    string[] pair = name.Split('=');
                    map[pair[0]] = prefixesAndNames[i] + ":" + pair[pair.Length - 1];
                }
            }
            return map;
        }

        /// <summary>The item a client stored in a folder of that type, in the server's form; other data as it came.</summary>
        public static byte[] ToServerForm(string folderType, byte[] data)
        {
            if (folderType == "mail" || folderType == "files") return data;
            var doc = new XmlDocument();
            try
            {
                doc.Load(new MemoryStream(data));
            }
            catch (XmlException)
            {
                return data;
            }
            XmlElement root = doc.DocumentElement;
            if (root.Name != "ApplicationData") return data;
            Dictionary<string, string> names;
            if (Names.TryGetValue(folderType, out names)) Rename(root, names);
            foreach (XmlElement exception in root.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "Cal:Exceptions").SelectMany(e => e.ChildNodes.OfType<XmlElement>()))
            {
                Rename(exception, Names["exception"]);
            }
            foreach (XmlElement element in doc.GetElementsByTagName("*").OfType<XmlElement>().Where(e => Numeric.Contains(e.LocalName)).ToList())
            {
                string[] parts = element.InnerText.Split(',').Select(p => p.Trim()).ToArray();
                if (parts.All(Values.ContainsKey)) element.InnerText = parts.Sum(p => Values[p]).ToString();
            }
            XmlElement subject = root["Subject"], body = root["Body"];
            Match subjectLine = Regex.Match(body?.InnerText ?? "", "^" + Regex.Escape(subject?.InnerText ?? "") + "(\r\n|\r|\n|$)");
            if (folderType == "notes" && subject != null && subject.InnerText.Length > 0 && subjectLine.Success)
            {
                body.InnerText = body.InnerText.Substring(subjectLine.Length);
            }
            var stream = new MemoryStream();
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, OmitXmlDeclaration = true }))
            {
                doc.Save(writer);
            }
            return stream.ToArray();
        }

        /// <summary>Gives the element's children the server's names, declaring their prefixes on the root.</summary>
        private static void Rename(XmlElement parent, Dictionary<string, string> names)
        {
            foreach (XmlElement element in parent.ChildNodes.OfType<XmlElement>().ToList())
            {
                string name;
                if (!names.TryGetValue(element.LocalName, out name) || name == element.Name) continue;
                string prefix = name.Substring(0, name.IndexOf(':'));
                parent.OwnerDocument.DocumentElement.SetAttribute("xmlns:" + prefix, prefix + ":");
                XmlElement renamed = parent.OwnerDocument.CreateElement(prefix, name.Substring(prefix.Length + 1), prefix + ":");
                while (element.HasChildNodes) renamed.AppendChild(element.FirstChild);
                parent.ReplaceChild(renamed, element);
            }
        }
    }
}
