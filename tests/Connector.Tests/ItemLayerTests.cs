using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Interop.Outlook.StandIn;
using OutlookAccountManager;
using Xunit;
using Zaltavex.OutlookConnectorAddIn;
using Zaltavex.OutlookConnectorAddIn.Sessions;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorDefs.Interfaces.Core;
using Zaltavex.OutlookConnectorStorage;
using Zaltavex.OutlookConnectorTools.Account;
using ZaltaVex.OutlookConnectorTools.Tools;
using Folder = Zaltavex.OutlookConnectorObjects.Objects.Folder;
using Item = Zaltavex.OutlookConnectorObjects.Objects.Item;

namespace Connector.Tests
{
    /// <summary>
    /// One Outlook stand-in profile with the objects the add-in's start hands to
    /// RootObjectsManagerOOM: session, loader, account, database, folder and item managers, temp
    /// folder, MAPI session.
    /// </summary>
    public class OutlookLayerFixture : IDisposable
    {
        /// <summary>
        /// Each fixture gets a new GUID, so its folder differs from any other run's. The last path
        /// segment also serves as the profile name.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "items-" + Guid.NewGuid().ToString("N"));
        public readonly ApplicationClass App;
        public readonly Database Db = new Database();
        public readonly Loader Loader;

        /// <summary>
        /// Order matters here. The profile and its account record exist before ApplicationClass
        /// opens the profile. The database is opened before the root manager receives it.
        /// AccountsClass is initialized from App before Single() picks its account, and Single()
        /// throws unless exactly one account was found.
        /// </summary>
        public OutlookLayerFixture()
        {
            // The profile name is the folder name, "items-" followed by 32 hex digits.
            string profile = Path.GetFileName(Dir);
            Directory.CreateDirectory(Dir);
            Profile.Create(profile, profile, false);
            AccountStore.Save(new MailAccount { ProfileName = profile, AccountName = "Connector", POP3Name = "Connector", EmailAddress = "me@example.com" });
            App = new ApplicationClass(profile);
            // Pointing the add-in's temp path at Dir means the files it places there are removed
            // when Dispose deletes the folder.
            ConnectorSettings.Instance.ApplicationTempPath = Dir;
            Db.Initialize(Path.Combine(Dir, "profile.db"));
            Db.Open();
            var root = RootObjectsManagerOOM.Instance;
            root.Application = App;
            root.Session = App.Session;
            // The Loader is also kept in a fixture field, because Dispose has to close it.
            root.Loader = Loader = new Loader(App);
            AccountsClass.Instance.Initialize(App);
            // Single() throws if the profile yields no account or more than one.
            root.Account = AccountsClass.Instance.Items.Single();
            root.Database = Db;
            root.FolderManagerOOM = new FolderManagerOOM();
            root.ItemManager = new ItemManager();
            root.TempFolderSet = true;
            // The MAPI wrapper's session is opened last, after the root manager is filled. Dispose
            // closes it first.
            ZaltaVex.Session.InitalizeSession(profile);
        }

        /// <summary>
        /// Teardown runs roughly in reverse order of setup. The directory is deleted only after the
        /// database is closed, because the database file lives inside Dir.
        /// </summary>
        public void Dispose()
        {
            ZaltaVex.Session.UninitalizeSession();
            Loader.Close();
            Db.Close();
            Directory.Delete(Dir, true);
            RemoveProfile(Path.GetFileName(Dir));
        }

        /// <summary>
        /// Removes a profile's file and its registry subtree under the current user. Passing false
        /// lets a missing key pass silently. SetupTests and the account test reuse this for their
        /// own profiles.
        /// </summary>
        public static void RemoveProfile(string profile)
        {
            // The file is located through the path Profile.Open reports for the profile.
            File.Delete(Profile.Open(profile).FilePath);
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(Profile.ProfilesKey + "\\" + profile, false);
        }

        /// <summary>
        /// A synchronized item of the default folder, its file holding the content given.
        /// </summary>
        public Item NewItem(OlDefaultFolders outlookFolder, DefaultFolderType type, string content = "")
        {
            // The Folder is tied to the Outlook default folder by its EntryID. DisplayPath is the
            // enum name, for example "Inbox" for DefaultFolderType.Inbox.
            var folder = new Folder { OutlookId = App.Session.GetDefaultFolder(outlookFolder).EntryID, DefaultFolderType = type, DisplayPath = type.ToString() };
            var item = new Item(folder);
            // This gives the item its FileName under Dir. The content is then written there. With
            // the default empty content, the item serves as an empty target that GetItem fills.
            item.CreateInternalBuffer(Dir);
            File.WriteAllText(item.FileName, content);
            return item;
        }
    }

    /// <summary>
    /// The Outlook item and folder layer (OutlookConnectorAddIn, ZaltaVex) and the account layer
    /// (OutlookConnectorTools) against the Outlook stand-in, as ItemSync and FolderSync call them.
    /// </summary>
    public class ItemLayerTests : IClassFixture<OutlookLayerFixture>
    {
        /// <summary>
        /// A fixed Base64 payload used for attachments and document bodies. Exports are compared
        /// against it verbatim.
        /// </summary>
        private const string Base64Text = "aGVsbG8=";
        private readonly OutlookLayerFixture m_outlook;
        /// <summary>
        /// Read when the test class is constructed, from the singleton the fixture has already
        /// filled. The fixture is built before the test class, so ItemManager is set by then.
        /// </summary>
        private readonly ItemManager m_items = RootObjectsManagerOOM.Instance.ItemManager;

        public ItemLayerTests(OutlookLayerFixture outlook)
        {
            m_outlook = outlook;
        }

        /// <summary>
        /// GetItem's file for the item now in Outlook: a new item of the same folder reads it.
        /// </summary>
        private XmlElement Export(Item item, OlDefaultFolders outlookFolder)
        {
            var exported = m_outlook.NewItem(outlookFolder, item.ParentFolder.DefaultFolderType);
            Assert.True(m_items.GetItem(item.EntryID, exported));
            var doc = new XmlDocument();
            doc.Load(exported.FileName);
            return doc.DocumentElement;
        }

        private static string Text(XmlElement root, string path)
        {
            // A missing node yields null through the null-conditional operator. An assert then
            // fails on a null value rather than throwing NullReferenceException.
            return root.SelectSingleNode(path)?.InnerText;
        }

        /// <summary>
        /// An item made in Outlook on its way to the server and back: GetItem's file, kept by the
        /// groupware server in its form, read by AddItem into a new item, as another Outlook on the
        /// account reads it.
        /// </summary>
        private T RoundTrip<T>(object made, OlDefaultFolders outlookFolder, DefaultFolderType type, string serverFolderType)
        {
            var exported = m_outlook.NewItem(outlookFolder, type);
            Assert.True(m_items.GetItem(((ItemBase)made).EntryID, exported));
            var stored = m_outlook.NewItem(outlookFolder, type);
            File.WriteAllBytes(stored.FileName, GroupwareServer.ItemForms.ToServerForm(serverFolderType, File.ReadAllBytes(exported.FileName)));
            Assert.True(m_items.AddItem(stored));
            return (T)m_outlook.App.Session.GetItemFromID(stored.EntryID);
        }

        /// <summary>
        /// Items.Add creates an item in the default folder. Callers set its properties and call
        /// Save before RoundTrip reads its EntryID.
        /// </summary>
        private object Made(OlDefaultFolders outlookFolder, OlItemType type)
        {
            return m_outlook.App.Session.GetDefaultFolder(outlookFolder).Items.Add(type);
        }

        /// <summary>
        /// Covers mail in both directions: MIME with flags and a tag comes in, a body edit is
        /// saved, flag changes are applied, and the item is exported, moved and deleted.
        /// </summary>
        [Fact]
        public void MailIsImportedFromMimeWithItsFlagsAndExportedBack()
        {
            const string mime = "From: Ann <ann@example.com>\r\nTo: me@example.com\r\nSubject: Quarterly report\r\nDate: Tue, 02 Jan 2024 10:00:00 +0000\r\n"
                + "Message-ID: <q1@example.com>\r\nMIME-Version: 1.0\r\nContent-Type: text/plain; charset=utf-8\r\n\r\nNumbers attached.\r\n";
            var item = m_outlook.NewItem(OlDefaultFolders.olFolderInbox, DefaultFolderType.Inbox, mime);
            // The flags and the tag are set on the Item before AddItem, so the import is what
            // applies them to the Outlook mail.
            item.IsSeen = true;
            item.IsFlagged = true;
            item.IsAnswered = true;
            item.OutlookTags = "Finance";
            Assert.True(m_items.AddItem(item));

            var mail = (MailItem)m_outlook.App.Session.GetItemFromID(item.EntryID);
            Assert.Equal("Quarterly report", mail.Subject);
            // IsSeen on the item shows up as UnRead being false in Outlook.
            Assert.False(mail.UnRead);
            // The server's tag became an Outlook category the connector knows, so it is not sent back as new.
            Assert.Equal("Finance", mail.Categories);
            Assert.NotNull(m_outlook.App.Session.Categories["Finance"]);
            // AddCategoryFromOutlook returns false for a category already known, such as the
            // imported "Finance". It returns true the first time for a new one, and false on any
            // later call for that name.
            Assert.False(CategoryManager.AddCategoryFromOutlook("Finance"));
            Assert.True(CategoryManager.AddCategoryFromOutlook("Travel"));
            Assert.False(CategoryManager.AddCategoryFromOutlook("Travel"));
            // The flag set by IsFlagged is read through the property accessor and compared as an
            // OlFlagStatus value.
            Assert.Equal(OlFlagStatus.olFlagMarked, (OlFlagStatus)mail.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x10900003"));
            // A body changed on the add-in's copy of the item is the one saved.
            using (var outlookItem = new OutlookItem(item.EntryID))
            {
                outlookItem.Body = "Numbers attached. See page 2.";
                outlookItem.Save();
            }
            // The mail is fetched again by EntryID, so the assert sees what was saved, not the
            // wrapper's in-memory copy.
            Assert.Equal("Numbers attached. See page 2.", ((MailItem)m_outlook.App.Session.GetItemFromID(item.EntryID)).Body);

            var exported = m_outlook.NewItem(OlDefaultFolders.olFolderInbox, DefaultFolderType.Inbox);
            Assert.True(m_items.GetItem(item.EntryID, exported));
            string text = File.ReadAllText(exported.FileName);
            Assert.Contains("Subject: Quarterly report", text);
            Assert.Contains("Numbers attached.", text);
            // The export reports exactly the three flags set before import, combined as one
            // RawFlags value.
            Assert.Equal(Item.Flags.Seen | Item.Flags.Flagged | Item.Flags.Answered, exported.RawFlags);

            // Reply and forward state unchanged: the change goes through the loader's DisplayItemFlags.
            item.IsSeen = false;
            item.IsFlaggedAsCompleted = true;
            Assert.True(m_items.ChangeItemFlag(item));
            // Answered to forwarded: written directly, last verb and icon included.
            item.IsAnswered = false;
            item.IsForwarded = true;
            Assert.True(m_items.ChangeItemFlag(item));
            using (var outlookItem = new OutlookItem(item.EntryID))
            {
                // Unread now; a completed flag shows no flag icon, so Outlook reports it completed only.
                Assert.Equal((long)(Item.Flags.Completed | Item.Flags.Forwarded), m_items.GetItemFlag(outlookItem));
            }

            // Moved out by the server, then deleted through the MAPI wrapper.
            var junk = m_outlook.App.Session.GetDefaultFolder(OlDefaultFolders.olFolderJunk);
            // MoveItem takes the target folder's EntryID. The moved mail is then found through the
            // junk folder's Items, whose index starts at 1, rather than through the old EntryID.
            Assert.True(m_items.MoveItem(item, junk.EntryID));
            string movedId = ((MailItem)junk.Items[1]).EntryID;
            Assert.True(m_items.DeleteItem(movedId));
            // The junk folder holds no items afterwards, so the delete removed the moved mail.
            Assert.Equal(0, junk.Items.Count);
        }

        /// <summary>
        /// Contacts and distribution lists arrive as server XML with prefixed elements and leave as
        /// XML with plain element names. Items made in Outlook then make the round trip through the
        /// server.
        /// </summary>
        [Fact]
        public void ContactsAndDistributionListsComeFromTheServersXmlAndGoBackAsXml()
        {
            var contact = m_outlook.NewItem(OlDefaultFolders.olFolderContacts, DefaultFolderType.Contact,
                "<ApplicationData xmlns:Contacts=\"Contacts:\"><Contacts:FirstName>Ann</Contacts:FirstName><Contacts:LastName>Lee</Contacts:LastName>"
                + "<Contacts:Email1Address>ann@example.com</Contacts:Email1Address><Contacts:CompanyName>Acme</Contacts:CompanyName>"
                + "<Contacts:Categories><Contacts:Category>Work</Contacts:Category></Contacts:Categories>"
                + "<Attachments><Attachment><DisplayName>card.txt</DisplayName><Data>" + Base64Text + "</Data></Attachment></Attachments></ApplicationData>");
            Assert.True(m_items.AddItem(contact));
            var outlookContact = (ContactItem)m_outlook.App.Session.GetItemFromID(contact.EntryID);
            Assert.Equal("Ann", outlookContact.FirstName);
            Assert.Equal("ann@example.com", outlookContact.Email1Address);
            // The single Category element becomes the contact's Categories string.
            Assert.Equal("Work", outlookContact.Categories);
            var xml = Export(contact, OlDefaultFolders.olFolderContacts);
            Assert.Equal("Lee", Text(xml, "LastName"));
            Assert.Equal("Acme", Text(xml, "CompanyName"));
            Assert.Equal("Work", Text(xml, "Categories/Category"));
            Assert.Equal("card.txt", Text(xml, "Attachments/Attachment/DisplayName"));
            Assert.Equal(Base64Text, Text(xml, "Attachments/Attachment/Data"));

            var list = m_outlook.NewItem(OlDefaultFolders.olFolderContacts, DefaultFolderType.Contact,
                "<ApplicationData><DLName>Team</DLName><Members><Member><Address>bob@example.com</Address><Name>Bob</Name></Member>"
                + "<Member><Address>eve@example.com</Address><Name>Eve</Name></Member></Members></ApplicationData>");
            Assert.True(m_items.AddItem(list));
            // Each Member element becomes one list member, so the two members give MemberCount 2.
            Assert.Equal(2, ((DistListItem)m_outlook.App.Session.GetItemFromID(list.EntryID)).MemberCount);
            xml = Export(list, OlDefaultFolders.olFolderContacts);
            Assert.Equal("Team", Text(xml, "DLName"));
            // The member addresses come back in the order they were given.
            Assert.Equal(new[] { "bob@example.com", "eve@example.com" }, xml.SelectNodes("Members/Member/Address").Cast<XmlNode>().Select(n => n.InnerText));

            // Made in Outlook, through the server and back.
            var made = (ContactItem)Made(OlDefaultFolders.olFolderContacts, OlItemType.olContactItem);
            made.FullName = "Eve Marie Stone";
            made.Email1Address = "eve@example.com";
            made.Sensitivity = OlSensitivity.olPrivate;
            made.Body = "Met at the fair";
            made.Save();
            var read = RoundTrip<ContactItem>(made, OlDefaultFolders.olFolderContacts, DefaultFolderType.Contact, "contacts");
            // The FullName set in Outlook arrives split into first, middle and last names after
            // the round trip.
            Assert.Equal(new[] { "Eve", "Marie", "Stone", "eve@example.com" }, new[] { read.FirstName, read.MiddleName, read.LastName, read.Email1Address });
            Assert.Equal(OlSensitivity.olPrivate, read.Sensitivity);
            Assert.Equal("Met at the fair", read.Body);
            var madeList = (DistListItem)Made(OlDefaultFolders.olFolderContacts, OlItemType.olDistributionListItem);
            madeList.DLName = "Crew";
            madeList.AddMember(m_outlook.App.Session.CreateRecipient("Eve <eve@example.com>"));
            madeList.Save();
            var readList = RoundTrip<DistListItem>(madeList, OlDefaultFolders.olFolderContacts, DefaultFolderType.Contact, "contacts");
            Assert.Equal("Crew", readList.DLName);
            // GetMember counts from 1, so index 1 is the single member added above.
            Assert.Equal("eve@example.com", readList.GetMember(1).Address);
        }

        /// <summary>
        /// The server XML describes a recurring meeting with an organizer, one attendee and one
        /// moved occurrence. Outlook and the MAPI wrapper see it, and the export returns the same
        /// values.
        /// </summary>
        [Fact]
        public void RecurringAppointmentWithAnExceptionIsWrittenAndExportedBack()
        {
            // ExceptionStartTime names the occurrence by its original start. The exception's own
            // Start and End move it one hour later.
            var appointment = m_outlook.NewItem(OlDefaultFolders.olFolderCalendar, DefaultFolderType.Event,
                "<ApplicationData xmlns:Cal=\"Cal:\"><Cal:Subject>Standup</Cal:Subject><Cal:Location>Room 1</Cal:Location>"
                + "<Cal:Start>20300107T090000Z</Cal:Start><Cal:End>20300107T093000Z</Cal:End><Cal:BusyStatus>2</Cal:BusyStatus>"
                + "<Cal:UID>standup-1@example.com</Cal:UID><Cal:OrganizerEmail>ann@example.com</Cal:OrganizerEmail><Cal:OrganizerName>Ann</Cal:OrganizerName>"
                + "<Cal:MeetingStatus>1</Cal:MeetingStatus><Cal:Attendees><Attendee><Email>bob@example.com</Email><Name>Bob</Name><AttendeeType>1</AttendeeType><Status>3</Status></Attendee></Cal:Attendees>"
                + "<Cal:Recurrence><RecurrenceType>1</RecurrenceType><Interval>1</Interval><DayOfWeekMask>2</DayOfWeekMask><Until>20300204T090000Z</Until></Cal:Recurrence>"
                + "<Cal:Exceptions><Exception><ExceptionStartTime>20300114T090000Z</ExceptionStartTime><Cal:Subject>Standup moved</Cal:Subject>"
                + "<Cal:Start>20300114T100000Z</Cal:Start><Cal:End>20300114T103000Z</Cal:End></Exception></Cal:Exceptions></ApplicationData>");
            Assert.True(m_items.AddItem(appointment));

            var outlookAppointment = (AppointmentItem)m_outlook.App.Session.GetItemFromID(appointment.EntryID);
            Assert.Equal("Standup", outlookAppointment.Subject);
            Assert.True(outlookAppointment.IsRecurring);
            // Organizer takes the OrganizerName value, not the email address.
            Assert.Equal("Ann", outlookAppointment.Organizer);
            // Through the MAPI wrapper, the response status and the sequence each under its own ID.
            var wrapped = (ZaltaVex.AppointmentClass)ZaltaVex.Session.GetItemByEntryID(appointment.EntryID);
            wrapped.ResponseStatus = (int)OlResponseStatus.olResponseAccepted;
            wrapped.AppointmentSequence = 4;
            Assert.Equal((int)OlResponseStatus.olResponseAccepted, wrapped.ResponseStatus);
            // The value is written through AppointmentSequence and read back through Sequence, so
            // both names are shown to reach the same value.
            Assert.Equal(4, wrapped.Sequence);
            Assert.True(wrapped.Recurring);
            wrapped.Release();
            var xml = Export(appointment, OlDefaultFolders.olFolderCalendar);
            Assert.Equal("Room 1", Text(xml, "Location"));
            Assert.Equal("20300107T090000Z", Text(xml, "Start"));
            Assert.Equal("standup-1@example.com", Text(xml, "UID"));
            Assert.Equal("ann@example.com", Text(xml, "OrganizerEmail"));
            Assert.Equal("bob@example.com", Text(xml, "Attendees/Attendee/Email"));
            // The attendee status comes back as the same number text it arrived as.
            Assert.Equal("3", Text(xml, "Attendees/Attendee/Status"));
            Assert.Equal("1", Text(xml, "Recurrence/RecurrenceType"));
            Assert.Equal("20300114T090000Z", Text(xml, "Exceptions/Exception/ExceptionStartTime"));
            Assert.Equal("Standup moved", Text(xml, "Exceptions/Exception/Subject"));
            Assert.Equal("20300114T100000Z", Text(xml, "Exceptions/Exception/Start"));

            // Made in Outlook (5 weekly occurrences, in another zone), through the server and back.
            var made = (AppointmentItem)Made(OlDefaultFolders.olFolderCalendar, OlItemType.olAppointmentItem);
            made.Subject = "Review";
            made.Start = new DateTime(2030, 1, 8, 10, 0, 0);
            made.End = new DateTime(2030, 1, 8, 11, 0, 0);
            // Both start and end use the same zone, so the hour-long meeting stays one hour long.
            made.StartTimeZone = made.EndTimeZone = m_outlook.App.TimeZones["Asia/Tokyo"];
            made.GetRecurrencePattern().RecurrenceType = OlRecurrenceType.olRecursWeekly;
            made.GetRecurrencePattern().Occurrences = 5;
            made.Save();
            var read = RoundTrip<AppointmentItem>(made, OlDefaultFolders.olFolderCalendar, DefaultFolderType.Event, "events");
            Assert.Equal("Review", read.Subject);
            // StartUTC compares instants, so a time zone lost on the way would show up as a shift
            // of the zone's offset.
            Assert.Equal(made.StartUTC, read.StartUTC);
            Assert.Equal(5, read.GetRecurrencePattern().Occurrences);
            // Five weekly occurrences end four weeks after the first. PatternEndDate carries that
            // date at midnight.
            Assert.Equal(new DateTime(2030, 2, 5), read.GetRecurrencePattern().PatternEndDate);
            Assert.Equal("Asia/Tokyo", read.StartTimeZone.ID);
            // The property read back here holds the address of the account the fixture created.
            Assert.Equal("me@example.com", read.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0C1F001F"));
        }

        /// <summary>
        /// Tasks, notes and journal entries go from server XML into Outlook and back out, and are
        /// made in Outlook and taken through the server. Documents stored in a Files folder are
        /// imported and read back.
        /// </summary>
        [Fact]
        public void TasksNotesJournalEntriesAndDocumentsGoBothWays()
        {
            var task = m_outlook.NewItem(OlDefaultFolders.olFolderTasks, DefaultFolderType.Task,
                "<ApplicationData xmlns:Tasks=\"Tasks:\" xmlns:AirSyncBase=\"AirSyncBase:\"><Tasks:Subject>File taxes</Tasks:Subject><Tasks:Importance>2</Tasks:Importance>"
                + "<Tasks:UTCDueDate>2030-04-15T10:00:00.000Z</Tasks:UTCDueDate><Status>1</Status><Tasks:PercentComplete>50</Tasks:PercentComplete>"
                + "<AirSyncBase:Body><Data>Forms A and B</Data><Type>1</Type></AirSyncBase:Body></ApplicationData>");
            Assert.True(m_items.AddItem(task));
            var xml = Export(task, OlDefaultFolders.olFolderTasks);
            Assert.Equal("File taxes", Text(xml, "Subject"));
            // Importance arrives as the number 2 but is exported as the OlImportance name. The two
            // directions therefore use different forms for this field.
            Assert.Equal("olImportanceHigh", Text(xml, "Importance"));
            Assert.Equal("50", Text(xml, "PercentComplete"));
            Assert.Equal("1", Text(xml, "Status"));
            // The task due date keeps its ISO form with milliseconds, unlike the compact form the
            // calendar uses.
            Assert.Equal("2030-04-15T10:00:00.000Z", Text(xml, "UTCDueDate"));

            // The note is written through the MAPI wrapper; its body gets the subject line in front.
            var note = m_outlook.NewItem(OlDefaultFolders.olFolderNotes, DefaultFolderType.Note,
                "<ApplicationData><Subject>Milk</Subject><Body>Buy milk</Body><Sensitivity>2</Sensitivity><Categories><Category>Home</Category></Categories></ApplicationData>");
            Assert.True(m_items.AddItem(note));
            xml = Export(note, OlDefaultFolders.olFolderNotes);
            // The exported body is the subject, then CRLF, then the stored body.
            Assert.Equal("Milk\r\nBuy milk", Text(xml, "Body"));
            Assert.Equal("2", Text(xml, "Sensitivity"));
            Assert.Equal("Home", Text(xml, "Categories/Category"));

            var journal = m_outlook.NewItem(OlDefaultFolders.olFolderJournal, DefaultFolderType.Journal,
                "<ApplicationData><Subject>Call with Bob</Subject><OutlookType>Phone call</OutlookType><Start>20300301T080000Z</Start>"
                + "<End>20300301T083000Z</End><OutlookCompany>Acme</OutlookCompany></ApplicationData>");
            Assert.True(m_items.AddItem(journal));
            xml = Export(journal, OlDefaultFolders.olFolderJournal);
            Assert.Equal("Call with Bob", Text(xml, "Subject"));
            Assert.Equal("Phone call", Text(xml, "OutlookType"));
            Assert.Equal("20300301T080000Z", Text(xml, "Start"));
            Assert.Equal("Acme", Text(xml, "OutlookCompany"));

            // Made in Outlook, through the server and back.
            var madeTask = (TaskItem)Made(OlDefaultFolders.olFolderTasks, OlItemType.olTaskItem);
            madeTask.Subject = "Renew passport";
            madeTask.Importance = OlImportance.olImportanceHigh;
            madeTask.Sensitivity = OlSensitivity.olPrivate;
            madeTask.Save();
            var readTask = RoundTrip<TaskItem>(madeTask, OlDefaultFolders.olFolderTasks, DefaultFolderType.Task, "tasks");
            Assert.Equal("Renew passport", readTask.Subject);
            Assert.Equal(OlImportance.olImportanceHigh, readTask.Importance);
            Assert.Equal(OlSensitivity.olPrivate, readTask.Sensitivity);
            var madeNote = (NoteItem)Made(OlDefaultFolders.olFolderNotes, OlItemType.olNoteItem);
            madeNote.Body = "Bread\r\nfrom the corner shop";
            madeNote.Save();
            var readNote = RoundTrip<NoteItem>(madeNote, OlDefaultFolders.olFolderNotes, DefaultFolderType.Note, "notes");
            // In the other direction, the note's first line becomes its subject.
            Assert.Equal("Bread", readNote.Subject);
            Assert.Equal("Bread\r\nfrom the corner shop", readNote.Body);
            var madeEntry = (JournalItem)Made(OlDefaultFolders.olFolderJournal, OlItemType.olJournalItem);
            madeEntry.Subject = "Visit";
            madeEntry.Sensitivity = OlSensitivity.olPrivate;
            madeEntry.Body = "Decided on the venue";
            madeEntry.Save();
            var readEntry = RoundTrip<JournalItem>(madeEntry, OlDefaultFolders.olFolderJournal, DefaultFolderType.Journal, "journal");
            Assert.Equal(OlSensitivity.olPrivate, readEntry.Sensitivity);
            Assert.Equal("Decided on the venue", readEntry.Body);

            var document = m_outlook.NewItem(OlDefaultFolders.olFolderInbox, DefaultFolderType.Files,
                "<File><name>notes.txt</name><description>Minutes</description><sensitivity>0</sensitivity><categories>Work</categories>"
                + "<created>20300101T100000Z</created><body enc=\"base64\">" + Base64Text + "</body></File>");
            // FullyDownloaded is set before AddItem, both here and for the re-uploaded copy below.
            document.FullyDownloaded = true;
            Assert.True(m_items.AddItem(document));
            xml = Export(document, OlDefaultFolders.olFolderInbox);
            Assert.Equal("notes.txt", Text(xml, "name"));
            Assert.Equal("Work", Text(xml, "categories"));
            // The document body comes back as the same Base64 text it arrived as.
            Assert.Equal(Base64Text, Text(xml, "body"));
            // The server keeps a document as it was uploaded, so the exported file is read back.
            var uploaded = m_outlook.NewItem(OlDefaultFolders.olFolderInbox, DefaultFolderType.Files, xml.OuterXml);
            uploaded.FullyDownloaded = true;
            Assert.True(m_items.AddItem(uploaded));
        }

        /// <summary>
        /// Folder operations are addressed by Outlook EntryID throughout, and each result is
        /// checked by looking the folder up again in the session.
        /// </summary>
        [Fact]
        public void FolderManagerCreatesRenamesMovesHidesAndDeletesFolders()
        {
            var folders = RootObjectsManagerOOM.Instance.FolderManagerOOM;
            var session = m_outlook.App.Session;
            // AddFolderFromId returns the new folder's EntryID. The second call nests under it by
            // passing that ID as the parent.
            string projects = folders.AddFolderFromId(null, "Projects", DefaultFolderType.Mail);
            string tasks = folders.AddFolderFromId(projects, "Todo", DefaultFolderType.Task);
            // DefaultFolderType.Task makes a folder whose default item type is task.
            Assert.Equal(OlItemType.olTaskItem, session.GetFolderFromID(tasks).DefaultItemType);

            Assert.True(folders.RenameFolderFromId(tasks, "Chores"));
            Assert.Equal("Chores", session.GetFolderFromID(tasks).Name);
            Assert.True(folders.MoveFolderFromId(tasks, session.GetDefaultFolder(OlDefaultFolders.olFolderInbox).EntryID));
            // The moved folder keeps its EntryID, and its parent is now the Inbox.
            Assert.Equal("Inbox", ((MAPIFolder)session.GetFolderFromID(tasks).Parent).Name);

            // Passing true hides the folder, and the property reads true.
            FolderManagerOOM.DisplayFolder(new Folder { OutlookId = projects }, true);
            Assert.Equal(true, session.GetFolderFromID(projects).PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x10F4000B"));
            // Shown again, the folder already carries the archive marker.
            FolderManagerOOM.DisplayFolder(new Folder { OutlookId = projects });
            // Omitting the second argument shows the folder again, and the same property reads
            // false.
            Assert.Equal(false, session.GetFolderFromID(projects).PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x10F4000B"));

            Assert.True(folders.DeleteFolderFromId(projects));
            // Looking up a deleted folder's EntryID throws COMException.
            Assert.Throws<System.Runtime.InteropServices.COMException>(() => session.GetFolderFromID(projects));
        }

        /// <summary>
        /// Uses a profile of its own, not the fixture's. AccountsClass.Instance is one shared
        /// object, so after Initialize its Items come from this profile.
        /// </summary>
        [Fact]
        public void AccountLayerReadsThePop3AccountAndSavesItsChanges()
        {
            string profile = "acc" + Guid.NewGuid().ToString("N");
            Profile.Create(profile, profile, false);
            AccountStore.Save(new MailAccount { ProfileName = profile, AccountName = "Connector", POP3Name = "Connector", POP3Server = "127.0.0.1", SMTPServer = "127.0.0.1" });
            var application = new ApplicationClass(profile);
            AccountsClass.Instance.Initialize(application);

            var account = AccountsClass.Instance.Items.Single();
            Assert.Equal(OlAccountType.olPop3, account.AccountType);
            Assert.Equal("Connector", account.POP3Name);
            string inboxId = application.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox).EntryID;
            // The account's DeliveryFolderID equals the Inbox EntryID of its profile.
            Assert.Equal(inboxId, account.DeliveryFolderID);

            account.POP3Port = 5110;
            account.SMTPSecureConnection = AccSecureType.STARTTLS;
            account.SMTPServerAuthenticationType = AccAuthType.PlainText;
            // Save writes the changed port, security and authentication settings to the stored
            // account record.
            account.Save();

            var stored = AccountStore.GetAccounts(profile).Single();
            Assert.Equal(5110u, stored.POP3Port);
            // The store keeps enum settings as unsigned numbers; this test pins STARTTLS to 2 and
            // PlainText to 1.
            Assert.Equal(2u, stored.SMTPSecureConnection);
            Assert.Equal(1u, stored.SMTPServerAuthenticationType);
            // The delivery folder the getter found is written back with the record.
            Assert.Equal(inboxId, Converter.Instanse.ConvertByte16ToString(stored.DeliveryFolderID));
            OutlookLayerFixture.RemoveProfile(profile);
        }
    }
}
