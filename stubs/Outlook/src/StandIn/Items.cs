// Stand-in for Outlook: the items (mail, post, meeting, appointment, contact, distribution list, task, journal,
// note, document, report) over the store's data. Each item opens as the type its message class says.
namespace Microsoft.Office.Interop.Outlook.StandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using Exception = Microsoft.Office.Interop.Outlook.Exception;
    using TimeZone = Microsoft.Office.Interop.Outlook.TimeZone;
    using System.Text;
    using System.Text.RegularExpressions;

    public abstract partial class ItemBase
    {
        /// <summary>The date Outlook gives a date property that holds none.</summary>
        public static readonly DateTime NoDate = new DateTime(4501, 1, 1);

        public readonly Profile Profile;

        public ItemData Data;

        protected ItemBase(Profile profile, ItemData data)
        {
            Profile = profile;
            Data = data;
        }

        /// <summary>Opens stored item data as the object model type its message class names.</summary>
        public static ItemBase Wrap(Profile profile, ItemData data)
        {
            string mc = data.MessageClass.ToUpperInvariant();
            if (mc.StartsWith("REPORT."))
            {
                return new ReportItemImpl(profile, data);
            }
            if (mc.StartsWith("IPM.POST"))
            {
                return new PostItemImpl(profile, data);
            }
            if (mc.StartsWith("IPM.APPOINTMENT"))
            {
                return new AppointmentItemImpl(profile, data);
            }
            if (mc.StartsWith("IPM.SCHEDULE.MEETING"))
            {
                return new MeetingItemImpl(profile, data);
            }
            if (mc.StartsWith("IPM.CONTACT"))
            {
                return new ContactItemImpl(profile, data);
            }
            if (mc.StartsWith("IPM.DISTLIST"))
            {
                return new DistListItemImpl(profile, data);
            }
            if (mc == "IPM.TASK" || mc.StartsWith("IPM.TASK."))
            {
                return new TaskItemImpl(profile, data);
            }
            if (mc.StartsWith("IPM.ACTIVITY"))
            {
                return new JournalItemImpl(profile, data);
            }
            if (mc.StartsWith("IPM.STICKYNOTE"))
            {
                return new NoteItemImpl(profile, data);
            }
            if (mc.StartsWith("IPM.DOCUMENT"))
            {
                return new DocumentItemImpl(profile, data);
            }
            return new MailItemImpl(profile, data);
        }

        public static string MessageClassOf(OlItemType type)
        {
            switch (type)
            {
                case OlItemType.olAppointmentItem: return "IPM.Appointment";
                case OlItemType.olContactItem: return "IPM.Contact";
                case OlItemType.olTaskItem: return "IPM.Task";
                case OlItemType.olJournalItem: return "IPM.Activity";
                case OlItemType.olNoteItem: return "IPM.StickyNote";
                case OlItemType.olPostItem: return "IPM.Post";
                case OlItemType.olDistributionListItem: return "IPM.DistList";
                default: return "IPM.Note";
            }
        }

        protected T Get<T>(string name, T fallback = default(T))
        {
            return Data.Props.Get<T>(PropertyBag.Key(name), fallback);
        }

        protected void Set(string name, object value)
        {
            Data.Props.Set(PropertyBag.Key(name), value);
        }

        public Application Application
        {
            get { return Profile.Application; }
        }

        public NameSpace Session
        {
            get { return Profile.Application?.Session; }
        }

        public abstract OlObjectClass Class { get; }

        public object Parent
        {
            get { return FolderImpl.Of(Profile, Data.Parent); }
        }

        public Attachments Attachments
        {
            get { return new AttachmentsImpl(this); }
        }

        public Recipients Recipients
        {
            get { return new RecipientsImpl(this); }
        }

        public UserProperties UserProperties
        {
            get { return new UserPropertiesImpl(this); }
        }

        public PropertyAccessor PropertyAccessor
        {
            get { return new PropertyAccessorImpl(Data.Props, this); }
        }

        public string EntryID
        {
            get { return Data.EntryID; }
        }

        public DateTime CreationTime
        {
            get { return Get<DateTime>("CreationTime", DateTime.Now); }
        }

        public DateTime LastModificationTime
        {
            get { return Get<DateTime>("LastModificationTime", CreationTime); }
        }

        /// <summary>The item's MAPI message: the object the stand-in's MAPI layer and MIME converter take.</summary>
        public object MAPIOBJECT
        {
            get { return new MapiObject(Profile, Data); }
        }

        public bool Saved
        {
            // Saved is true here for any item that has an EntryID, even after its properties
            // change, unlike Outlook, where Saved turns false once a saved item is changed and
            // stays false until it is saved again.
            get { return Data.EntryID != null; }
        }

        public int Size
        {
            get
            {
                // Size in this stub is an estimate: two bytes per string character, the length of
                // each byte array, eight for every other property, plus the attachment contents.
                // Outlook instead gives the size the store holds for the message.
                int size = Data.Props.All.Sum(p => p.Value is string ? ((string)p.Value).Length * 2 : p.Value is byte[] ? ((byte[])p.Value).Length : 8);
                return size + Data.Attachments.Sum(a => a.Content?.Length ?? 0);
            }
        }

        public bool UnRead
        {
            get { return Get<bool>("UnRead"); }
            set { Set("UnRead", value); }
        }

        public string Body
        {
            get
            {
                string body = Get<string>("Body");
                string html = Get<string>("HTMLBody");
                if (body == null && html != null)
                {
                    body = System.Net.WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<(br|/p|/div)[^>]*>", "\r\n", RegexOptions.IgnoreCase), "<[^>]*>", "")).Trim();
                }
                return body ?? "";
            }
            set
            {
                Set("Body", value);
                Set("HTMLBody", null);
            }
        }

        /// <summary>The HTML body set, else the plain body as HTML: Outlook gives every item one.</summary>
        public string HTMLBody
        {
            get { return Get<string>("HTMLBody") ?? "<html><body>" + Regex.Replace(System.Net.WebUtility.HtmlEncode(Body), "\r?\n", "<br>") + "</body></html>"; }
            set
            {
                Set("HTMLBody", value);
                Set("Body", null);
            }
        }

        /// <summary>
        /// The body as RTF, the HTML encapsulated as Outlook writes it (\fromhtml1, MS-OXRTFEX); setting it sets the
        /// HTML body it holds (other RTF: its text).
        /// </summary>
        public object RTFBody
        {
            get
            {
                var rtf = new StringBuilder(@"{\rtf1\ansi\fromhtml1 {\*\htmltag ");
                foreach (char c in HTMLBody)
                {
                    rtf.Append(c == '\\' || c == '{' || c == '}' ? "\\" + c : c > 127 ? "\\u" + (short)c + "?" : c.ToString());
                }
                return Encoding.ASCII.GetBytes(rtf.Append("}}").ToString());
            }
            set
            {
                string rtf = value is byte[] ? Encoding.ASCII.GetString((byte[])value) : Convert.ToString(value);
                var html = Regex.Match(rtf, @"^\{\\rtf1\\ansi\\fromhtml1 \{\\\*\\htmltag (.*)\}\}$", RegexOptions.Singleline);
                if (html.Success)
                {
                    HTMLBody = Regex.Replace(html.Groups[1].Value, @"\\u(-?\d+)\?|\\([\\{}])", m => m.Groups[1].Success ? ((char)short.Parse(m.Groups[1].Value)).ToString() : m.Groups[2].Value);
                }
                else
                {
                    Body = Regex.Replace(Regex.Replace(rtf, @"\\par ?", "\r\n"), @"\{\\\*[^{}]*\}|\\[a-z]+-?\d* ?|[{}]", "").Trim();
                }
            }
        }

        public Inspector GetInspector
        {
            get { return new InspectorImpl(this); }
        }

        public void Close(OlInspectorClose SaveMode)
        {
            // With olDiscard or olPromptForSave this stub saves nothing but also undoes nothing,
            // because every property set has already gone straight into Data. In Outlook,
            // discarding drops the unsaved changes, and olPromptForSave asks the user.
            if (SaveMode == OlInspectorClose.olSave)
            {
                Save();
            }
            if (Profile.Application != null && Profile.Application.Inspector?.Item.Data == Data)
            {
                Profile.Application.Inspector = null;
            }
        }

        /// <summary>Opens the item in a new inspector: Inspectors.NewInspector is raised with it, as Outlook does.</summary>
        public void Display(object Modal = null)
        {
            if (Profile.Application != null)
            {
                // The Modal argument is ignored and the inspector is only recorded and announced.
                // Outlook shows the item, and when Modal is true it blocks until the window
                // closes.
                var inspector = new InspectorImpl(this);
                Profile.Application.Inspector = inspector;
                Profile.Application.NewInspector?.Invoke(inspector);
            }
        }

        /// <summary>Saves the item: the first save gives it its EntryID and raises ItemAdd, a later one ItemChange.</summary>
        public virtual void Save()
        {
            var now = DateTime.Now;
            Set("LastModificationTime", now);
            FolderData folder;
            // Every item carries its sensitivity, normal unless set.
            if (!Data.Props.Has(PropertyBag.Key("Sensitivity")))
            {
                Set("Sensitivity", OlSensitivity.olNormal);
            }
            if (Data.EntryID == null)
            {
                if (!Data.Props.Has(PropertyBag.Key("CreationTime")))
                {
                    Set("CreationTime", now);
                }
                // A saved appointment's organizer is the profile's user, as its sender.
                var account = Profile.Data.Accounts.FirstOrDefault();
                if (Class == OlObjectClass.olAppointment && account != null && !Data.Props.Has(PropertyBag.Key("SenderEmailAddress")))
                {
                    Set("SenderName", account.UserDisplayName);
                    Set("SenderEmailAddress", account.EmailAddress);
                }
                if (Class == OlObjectClass.olAppointment && !Data.Props.Has(PropertyBag.Key("GlobalAppointmentID")))
                {
                    Set("GlobalAppointmentID", "040000008200E00074C5B7101A82E008" + Guid.NewGuid().ToString("N").ToUpperInvariant());
                }
                folder = Data.Parent;
                Profile.AddItem(folder, Data);
                FolderImpl.Of(Profile, folder).RaiseItemAdd(this);
            }
            else
            {
                folder = Data.Parent;
                Profile.Save();
                FolderImpl.Of(Profile, folder).RaiseItemChange(this);
            }
        }

        public void SaveAs(string Path, object Type = null)
        {
            var type = Type == null || Type == System.Type.Missing ? OlSaveAsType.olMSG : (OlSaveAsType)Convert.ToInt32(Type);
            switch (type)
            {
                case OlSaveAsType.olTXT:
                    File.WriteAllText(Path, "Subject: " + Get<string>("Subject") + "\r\n\r\n" + Body);
                    break;
                case OlSaveAsType.olHTML:
                    File.WriteAllText(Path, Get<string>("HTMLBody") ?? System.Net.WebUtility.HtmlEncode(Body));
                    break;
                default:
                    // The stand-in has no .msg writer: other formats are written as MIME.
                    File.WriteAllText(Path, MimeConverter.ToMime(this));
                    break;
            }
        }

        public object Copy()
        {
            var copy = Data.Clone();
            copy.EntryID = null;
            var item = Wrap(Profile, copy);
            item.Save();
            return item;
        }

        /// <summary>Moves the item to Deleted Items, or removes it for good when it is there already.</summary>
        public virtual void Delete()
        {
            var deleted = Profile.DefaultFolder(OlDefaultFolders.olFolderDeletedItems);
            if (Data.EntryID == null)
            {
                return;
            }
            if (deleted == null || Profile.IsInside(Data.Parent, deleted))
            {
                var folder = Data.Parent;
                Profile.RemoveItem(Data);
                FolderImpl.Of(Profile, folder).RaiseItemRemove();
            }
            else
            {
                MoveTo(deleted);
            }
        }

        /// <summary>Moves the item; it gets a new EntryID in its new folder, as in a personal store, and is returned.</summary>
        public object Move(MAPIFolder DestFldr)
        {
            var dest = ((FolderImpl)DestFldr).Data;
            if (Data.EntryID == null)
            {
                Data.Parent = dest;
                Save();
                return this;
            }
            return MoveTo(dest);
        }

        internal ItemBase MoveTo(FolderData dest)
        {
            var source = Data.Parent;
            if (FolderImpl.Of(Profile, source).RaiseBeforeItemMove(this, FolderImpl.Of(Profile, dest)))
            {
                throw new COMException("The move was cancelled.");
            }
            // The moved item is a new object with a new EntryID; this one keeps the old EntryID.
            var data = Data.Clone();
            Profile.RemoveItem(Data);
            FolderImpl.Of(Profile, source).RaiseItemRemove();
            Profile.AddItem(dest, data);
            var moved = Wrap(Profile, data);
            FolderImpl.Of(Profile, dest).RaiseItemAdd(moved);
            return moved;
        }

        // Mail.

        public DateTime ReceivedTime
        {
            get { return Get<DateTime>("ReceivedTime", Get<DateTime>("SentOn", NoDate)); }
            set { Set("ReceivedTime", value); }
        }

        public DateTime SentOn
        {
            get { return Get<DateTime>("SentOn", NoDate); }
        }

        public bool Sent
        {
            get { return Data.Props.Has(PropertyBag.Key("SentOn")); }
        }

        public string SenderName
        {
            get { return Get<string>("SenderName", ""); }
        }

        public string SenderEmailAddress
        {
            get { return Get<string>("SenderEmailAddress", ""); }
        }

        public string SenderEmailType
        {
            // This stub always gives "SMTP", unlike Outlook, which gives "EX" for a sender held as
            // an Exchange address.
            get { return "SMTP"; }
        }

        public string ConversationTopic
        {
            // The topic here is the whole subject, prefix included, so a reply's topic is "RE: "
            // plus the subject. Outlook's conversation topic is the subject with such prefixes
            // removed, so a message and its replies share one topic.
            get { return Get<string>("Subject", ""); }
        }

        private string RecipientLine(int type)
        {
            return string.Join("; ", Data.Recipients.Where(r => r.Get<int>("oom:Type", 1) == type).Select(r => r.Get<string>(PropertyBag.Key("Name"))));
        }

        private void SetRecipientLine(int type, string value)
        {
            Data.Recipients.RemoveAll(r => r.Get<int>("oom:Type", 1) == type);
            foreach (var name in (value ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).Where(n => n.Length > 0))
            {
                RecipientsImpl.AddTo(Data, name).Set("oom:Type", type);
            }
        }

        public string To
        {
            get { return RecipientLine(1); }
            set { SetRecipientLine(1, value); }
        }

        public string CC
        {
            get { return RecipientLine(2); }
            set { SetRecipientLine(2, value); }
        }

        public string BCC
        {
            get { return RecipientLine(3); }
            set { SetRecipientLine(3, value); }
        }

        /// <summary>Sends through the application: the item goes to the Outbox, then to Sent Items when the mail is sent.</summary>
        public void Send()
        {
            if (Profile.Application != null && Profile.Application.RaiseItemSend(this))
            {
                return;
            }
            var account = Profile.Data.Accounts.FirstOrDefault();
            if (account != null)
            {
                Data.Props.Set(PropertyBag.Key("SenderName"), account.UserDisplayName);
                Data.Props.Set(PropertyBag.Key("SenderEmailAddress"), account.EmailAddress);
            }
            var outbox = Profile.DefaultFolder(OlDefaultFolders.olFolderOutbox);
            if (Data.EntryID == null)
            {
                Data.Parent = outbox;
                Save();
            }
            else if (Data.Parent != outbox)
            {
                MoveTo(outbox);
            }
        }

        private ItemBase Respond(string prefix, bool all, bool forward)
        {
            var reply = new ItemData { Parent = Profile.DefaultFolder(OlDefaultFolders.olFolderDrafts) };
            reply.MessageClass = "IPM.Note";
            reply.Props.Set(PropertyBag.Key("Subject"), prefix + Get<string>("Subject", ""));
            reply.Props.Set(PropertyBag.Key("Body"), "\r\n\r\n> " + Body.Replace("\n", "\n> "));
            var item = Wrap(Profile, reply);
            if (!forward)
            {
                item.To = SenderEmailAddress;
                if (all)
                {
                    item.CC = string.Join("; ", new[] { To, CC }.Where(s => s.Length > 0));
                }
            }
            else
            {
                Data.Attachments.ForEach(a => reply.Attachments.Add(new AttachmentData { Props = a.Props.Clone(), Content = a.Content }));
            }
            return item;
        }

        public object Reply()
        {
            return Respond("RE: ", false, false);
        }

        public object ReplyAll()
        {
            return Respond("RE: ", true, false);
        }

        public object Forward()
        {
            return Respond("FW: ", false, true);
        }

        public void Post()
        {
            Set("ReceivedTime", DateTime.Now);
            Save();
        }

        public AppointmentItem GetAssociatedAppointment(bool AddToCalendar)
        {
            var data = Data.Clone();
            data.MessageClass = "IPM.Appointment";
            data.Parent = Profile.DefaultFolder(OlDefaultFolders.olFolderCalendar);
            data.EntryID = null;
            var appointment = (AppointmentItemImpl)Wrap(Profile, data);
            if (AddToCalendar)
            {
                appointment.Save();
            }
            return appointment;
        }

        // Appointments and tasks.

        public string GlobalAppointmentID
        {
            get { return Get<string>("GlobalAppointmentID"); }
        }

        public bool IsRecurring
        {
            get { return Data.Recurrence != null; }
        }

        public OlRecurrenceState RecurrenceState
        {
            // Only a master or a non-recurring item is reported, because an item here is either
            // the series or a single item. In Outlook, an occurrence taken from a series gives
            // olApptOccurrence, and a changed occurrence gives olApptException.
            get { return Data.Recurrence != null ? OlRecurrenceState.olApptMaster : OlRecurrenceState.olApptNotRecurring; }
        }

        public string Organizer
        {
            get { return Get<string>("SenderName", Profile.Data.Accounts.FirstOrDefault()?.UserDisplayName ?? ""); }
        }

        public OlResponseStatus ResponseStatus
        {
            get { return Get<OlResponseStatus>("ResponseStatus", OlResponseStatus.olResponseNone); }
        }

        public RecurrencePattern GetRecurrencePattern()
        {
            if (Data.Recurrence == null)
            {
                Data.Recurrence = new PropertyBag();
                Data.Props.Set(PropertyBag.Key("IsRecurring"), true);
            }
            return new RecurrencePatternImpl(this);
        }

        public void ClearRecurrencePattern()
        {
            Data.Recurrence = null;
            Data.Exceptions.Clear();
            Data.Props.Remove(PropertyBag.Key("IsRecurring"));
        }

        public DateTime StartUTC
        {
            get { return Get<DateTime>("Start", NoDate).ToUniversalTime(); }
            set { Set("Start", value.ToLocalTime()); }
        }

        public DateTime EndUTC
        {
            get { return Get<DateTime>("End", NoDate).ToUniversalTime(); }
            set { Set("End", value.ToLocalTime()); }
        }

        public DateTime StartInStartTimeZone
        {
            get { return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(Get<DateTime>("Start", NoDate), DateTimeKind.Unspecified), TimeZoneInfo.Local, Zone("StartTimeZone")); }
            set { Set("Start", TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(value, DateTimeKind.Unspecified), Zone("StartTimeZone"), TimeZoneInfo.Local)); }
        }

        public DateTime EndInEndTimeZone
        {
            get { return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(Get<DateTime>("End", NoDate), DateTimeKind.Unspecified), TimeZoneInfo.Local, Zone("EndTimeZone")); }
            set { Set("End", TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(value, DateTimeKind.Unspecified), Zone("EndTimeZone"), TimeZoneInfo.Local)); }
        }

        public TimeZone StartTimeZone
        {
            get { return new TimeZoneImpl(Zone("StartTimeZone")); }
            set { Set("StartTimeZone", value?.ID); }
        }

        public TimeZone EndTimeZone
        {
            get { return new TimeZoneImpl(Zone("EndTimeZone")); }
            set { Set("EndTimeZone", value?.ID); }
        }

        /// <summary>The zone set (by its id), else the local one.</summary>
        private TimeZoneInfo Zone(string name)
        {
            string id = Get<string>(name);
            return id == null ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(id);
        }

        public void MarkComplete()
        {
            Set("Complete", true);
            Set("PercentComplete", 100);
            Set("Status", OlTaskStatus.olTaskComplete);
            Set("DateCompleted", DateTime.Today);
            Save();
        }

        // Notes and journal.

        /// <summary>A note's subject: its body's first line, as Outlook takes it.</summary>
        private string NoteSubject
        {
            get { return Body.Split(new[] { '\r', '\n' }, 2)[0]; }
        }

        public void StartTimer()
        {
            Set("Start", DateTime.Now);
        }

        public void StopTimer()
        {
            Set("End", DateTime.Now);
            Set("Duration", (int)(DateTime.Now - Get<DateTime>("Start", DateTime.Now)).TotalMinutes);
        }

        // Contacts: the full name is the name's parts; the picture is an attachment named ContactPicture.jpg.

        /// <summary>First, middle and last name (and suffix); set, it is split into them ("Last, First" too), as Outlook does.</summary>
        public string FullName
        {
            get { return string.Join(" ", new[] { FirstName, MiddleName, LastName, Suffix }.Where(p => !string.IsNullOrEmpty(p))); }
            set
            {
                string name = (value ?? "").Trim(), last = "";
                int comma = name.IndexOf(',');
                if (comma >= 0)
                {
                    last = name.Substring(0, comma).Trim();
                    name = name.Substring(comma + 1);
                }
                var parts = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (comma < 0 && parts.Count > 1)
                {
                    last = parts[parts.Count - 1];
                    parts.RemoveAt(parts.Count - 1);
                }
                FirstName = parts.FirstOrDefault() ?? "";
                MiddleName = string.Join(" ", parts.Skip(1));
                LastName = last;
            }
        }

        public bool HasPicture
        {
            get { return Data.Attachments.Any(a => a.Props.Get<bool>("oom:IsContactPhoto")); }
        }

        public void AddPicture(string Path)
        {
            RemovePicture();
            var picture = new AttachmentData { Content = File.ReadAllBytes(Path) };
            picture.Props.Set(PropertyBag.Key("FileName"), "ContactPicture.jpg");
            picture.Props.Set("oom:IsContactPhoto", true);
            Data.Attachments.Add(picture);
        }

        public void RemovePicture()
        {
            Data.Attachments.RemoveAll(a => a.Props.Get<bool>("oom:IsContactPhoto"));
        }

        // Distribution lists: the members are the item's recipients.

        public int MemberCount
        {
            get { return Data.Recipients.Count; }
        }

        public void AddMembers(Recipients Recipients)
        {
            foreach (Recipient r in Recipients)
            {
                AddMember(r);
            }
        }

        public void AddMember(Recipient Recipient)
        {
            RecipientsImpl.AddTo(Data, Recipient.Name).Set(PropertyBag.Key("Address"), Recipient.Address);
        }

        public Recipient GetMember(int Index)
        {
            return new RecipientImpl(this, Data.Recipients[Index - 1]);
        }

        public void RemoveMember(Recipient Recipient)
        {
            Data.Recipients.RemoveAll(r => string.Equals(r.Get<string>(PropertyBag.Key("Address")), Recipient.Address, StringComparison.OrdinalIgnoreCase));
        }

        public void RemoveMembers(Recipients Recipients)
        {
            foreach (Recipient r in Recipients)
            {
                RemoveMember(r);
            }
        }
    }

    public class MailItemImpl : ItemBase, MailItem
    {
        public MailItemImpl(Profile p, ItemData d) : base(p, d) { }

        public override OlObjectClass Class { get { return OlObjectClass.olMail; } }
    }

    public class PostItemImpl : ItemBase, PostItem
    {
        public PostItemImpl(Profile p, ItemData d) : base(p, d) { }

        public override OlObjectClass Class { get { return OlObjectClass.olPost; } }
    }

    public class MeetingItemImpl : ItemBase, MeetingItem
    {
        public MeetingItemImpl(Profile p, ItemData d) : base(p, d) { }

        public override OlObjectClass Class { get { return OlObjectClass.olMeetingRequest; } }
    }

    public class AppointmentItemImpl : ItemBase, AppointmentItem
    {
        public AppointmentItemImpl(Profile p, ItemData d) : base(p, d) { }

        public override OlObjectClass Class { get { return OlObjectClass.olAppointment; } }
    }

    public class ContactItemImpl : ItemBase, ContactItem
    {
        public ContactItemImpl(Profile p, ItemData d) : base(p, d) { }

        public override OlObjectClass Class { get { return OlObjectClass.olContact; } }
    }

    public class DistListItemImpl : ItemBase, DistListItem
    {
        public DistListItemImpl(Profile p, ItemData d) : base(p, d) { }

        public override OlObjectClass Class { get { return OlObjectClass.olDistributionList; } }
    }

    public class TaskItemImpl : ItemBase, TaskItem
    {
        public TaskItemImpl(Profile p, ItemData d) : base(p, d) { }

        public override OlObjectClass Class { get { return OlObjectClass.olTask; } }
    }

    public class JournalItemImpl : ItemBase, JournalItem
    {
        public JournalItemImpl(Profile p, ItemData d) : base(p, d) { }

        public override OlObjectClass Class { get { return OlObjectClass.olJournal; } }
    }

    public class NoteItemImpl : ItemBase, NoteItem
    {
        public NoteItemImpl(Profile p, ItemData d) : base(p, d) { }

        public override OlObjectClass Class { get { return OlObjectClass.olNote; } }
    }

    public class DocumentItemImpl : ItemBase, DocumentItem
    {
        public DocumentItemImpl(Profile p, ItemData d) : base(p, d) { }

        public override OlObjectClass Class { get { return OlObjectClass.olDocument; } }
    }

    public class ReportItemImpl : ItemBase, ReportItem
    {
        public ReportItemImpl(Profile p, ItemData d) : base(p, d) { }

        public override OlObjectClass Class { get { return OlObjectClass.olReport; } }
    }

    /// <summary>An item's MAPI message as MAPIOBJECT gives it.</summary>
    public class MapiObject
    {
        public MapiObject(Profile profile, ItemData data)
        {
            Profile = profile;
            Data = data;
        }

        public Profile Profile { get; private set; }

        public ItemData Data { get; private set; }
    }
}
