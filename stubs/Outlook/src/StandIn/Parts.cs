// Stand-in for Outlook: the parts of an item: recipients, attachments, user properties, the property accessor
// (MAPI properties by tag and by name), the recurrence pattern and its exceptions, time zones, the inspector.
namespace Microsoft.Office.Interop.Outlook.StandIn
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using Exception = Microsoft.Office.Interop.Outlook.Exception;
    using TimeZone = Microsoft.Office.Interop.Outlook.TimeZone;

    public class RecipientsImpl : Recipients
    {
        private readonly ItemBase m_item;

        public RecipientsImpl(ItemBase item)
        {
            m_item = item;
        }

        internal static PropertyBag AddTo(ItemData data, string name)
        {
            var bag = new PropertyBag();
            string address = null;
            int lt = name.IndexOf('<');
            if (lt >= 0 && name.EndsWith(">"))
            {
                address = name.Substring(lt + 1, name.Length - lt - 2).Trim();
                name = name.Substring(0, lt).Trim().Trim('"');
            }
            else if (name.Contains("@"))
            {
                address = name;
            }
            bag.Set(PropertyBag.Key("Name"), name.Length > 0 ? name : address);
            bag.Set(PropertyBag.Key("Address"), address);
            bag.Set("oom:Type", 1);
            data.Recipients.Add(bag);
            return bag;
        }

        public int Count
        {
            get { return m_item.Data.Recipients.Count; }
        }

        public Recipient this[object Index]
        {
            get
            {
                if (Index is string)
                {
                    var bag = m_item.Data.Recipients.FirstOrDefault(r => string.Equals(r.Get<string>(PropertyBag.Key("Name")), (string)Index, StringComparison.OrdinalIgnoreCase));
                    return bag == null ? null : new RecipientImpl(m_item, bag);
                }
                return new RecipientImpl(m_item, m_item.Data.Recipients[Convert.ToInt32(Index) - 1]);
            }
        }

        public Recipient Add(string Name)
        {
            return new RecipientImpl(m_item, AddTo(m_item.Data, Name));
        }

        public void Remove(int Index)
        {
            m_item.Data.Recipients.RemoveAt(Index - 1);
        }

        public bool ResolveAll()
        {
            bool all = true;
            foreach (Recipient r in this)
            {
                all &= r.Resolve();
            }
            return all;
        }

        public IEnumerator GetEnumerator()
        {
            return m_item.Data.Recipients.ToList().Select(r => (object)new RecipientImpl(m_item, r)).GetEnumerator();
        }
    }

    public class RecipientImpl : Recipient, AddressEntry
    {
        private readonly ItemBase m_item;
        private readonly PropertyBag m_bag;

        public RecipientImpl(ItemBase item, PropertyBag bag)
        {
            m_item = item;
            m_bag = bag;
        }

        public string Address
        {
            get { return m_bag.Get<string>(PropertyBag.Key("Address"), ""); }
            set { m_bag.Set(PropertyBag.Key("Address"), value); }
        }

        public AddressEntry AddressEntry
        {
            get { return this; }
        }

        public string EntryID
        {
            get { return ID; }
        }

        public string ID
        {
            // The ID here is the hex text of the UTF-8 bytes of "SMTP:" followed by the address.
            // It is not an address book entry ID as Outlook gives, so it changes whenever Address
            // changes.
            get { return BitConverter.ToString(System.Text.Encoding.UTF8.GetBytes("SMTP:" + Address)).Replace("-", ""); }
        }

        public int Index
        {
            get { return m_item == null ? 0 : m_item.Data.Recipients.IndexOf(m_bag) + 1; }
        }

        public OlResponseStatus MeetingResponseStatus
        {
            // The same MAPI property as TrackingStatus (PR_RECIPIENT_TRACKSTATUS).
            get { return (OlResponseStatus)m_bag.Get<int>("oom:TrackingStatus"); }
        }

        public string Name
        {
            get { return m_bag.Get<string>(PropertyBag.Key("Name"), ""); }
            set { m_bag.Set(PropertyBag.Key("Name"), value); }
        }

        string _AddressEntry.Type
        {
            get { return m_bag.Get<string>("oom:AddressType", "SMTP"); }
            set { m_bag.Set("oom:AddressType", value); }
        }

        /// <summary>
        /// Resolved is true whenever the address contains "@". Resolve searches only the default
        /// Contacts folder, matching the full name, the e-mail display name or the file-as name.
        /// Outlook instead keeps resolution as a state of the recipient and resolves names against
        /// its address lists.
        /// </summary>
        public bool Resolved
        {
            get { return Address.Contains("@"); }
        }

        public int TrackingStatus
        {
            get { return m_bag.Get<int>("oom:TrackingStatus"); }
            set { m_bag.Set("oom:TrackingStatus", value); }
        }

        public int Type
        {
            get { return m_bag.Get<int>("oom:Type", 1); }
            set { m_bag.Set("oom:Type", value); }
        }

        public PropertyAccessor PropertyAccessor
        {
            get { return new PropertyAccessorImpl(m_bag, (ItemBase)null); }
        }

        public void Delete()
        {
            m_item?.Data.Recipients.Remove(m_bag);
        }

        /// <summary>Resolves the name against the contacts of the store (full name or e-mail display name).</summary>
        public bool Resolve()
        {
            if (Resolved || m_item == null)
            {
                return Resolved;
            }
            var contacts = m_item.Profile.DefaultFolder(OlDefaultFolders.olFolderContacts);
            var match = contacts?.Items.FirstOrDefault(i => new[] { ItemBase.Wrap(m_item.Profile, i).FullName, i.Props.Get<string>(PropertyBag.Key("Email1DisplayName")), i.Props.Get<string>(PropertyBag.Key("FileAs")) }
                .Any(n => string.Equals(n, Name, StringComparison.OrdinalIgnoreCase)));
            if (match == null)
            {
                return false;
            }
            Address = match.Props.Get<string>(PropertyBag.Key("Email1Address"));
            return Resolved;
        }
    }

    public class AttachmentsImpl : Attachments
    {
        private readonly ItemBase m_item;

        public AttachmentsImpl(ItemBase item)
        {
            m_item = item;
        }

        public int Count
        {
            get { return m_item.Data.Attachments.Count; }
        }

        public Attachment this[object Index]
        {
            get { return new AttachmentImpl(m_item, m_item.Data.Attachments[Convert.ToInt32(Index) - 1]); }
        }

        /// <summary>Attaches a file (Source is its path) or an item (embedded as MIME).</summary>
        public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null)
        {
            var data = new AttachmentData();
            var item = Source as ItemBase;
            if (item != null)
            {
                // An item is attached as its MIME text under a ".eml" file name. Outlook embeds
                // the item itself as an attached message, so SaveAsFile here writes MIME text
                // rather than a saved item.
                data.Content = System.Text.Encoding.UTF8.GetBytes(MimeConverter.ToMime(item));
                data.Props.Set(PropertyBag.Key("FileName"), (item.Subject ?? "item") + ".eml");
                data.Props.Set("oom:Type", (int)OlAttachmentType.olEmbeddeditem);
            }
            else
            {
                string path = (string)Source;
                // The file's bytes are copied whatever Type is given, and no path is kept. An
                // attachment added as olByReference therefore reads here like one by value,
                // whereas Outlook keeps a link to the file.
                data.Content = File.ReadAllBytes(path);
                data.Props.Set(PropertyBag.Key("FileName"), Path.GetFileName(path));
                data.Props.Set("oom:Type", Type is int || Type is OlAttachmentType ? Convert.ToInt32(Type) : (int)OlAttachmentType.olByValue);
            }
            if (DisplayName is string)
            {
                data.Props.Set(PropertyBag.Key("DisplayName") + ":att", DisplayName);
            }
            if (Position is int)
            {
                data.Props.Set("oom:Position", Position);
            }
            m_item.Data.Attachments.Add(data);
            return new AttachmentImpl(m_item, data);
        }

        public void Remove(int Index)
        {
            m_item.Data.Attachments.RemoveAt(Index - 1);
        }

        public IEnumerator GetEnumerator()
        {
            return m_item.Data.Attachments.ToList().Select(a => (object)new AttachmentImpl(m_item, a)).GetEnumerator();
        }
    }

    public class AttachmentImpl : Attachment
    {
        private readonly ItemBase m_item;

        public AttachmentImpl(ItemBase item, AttachmentData data)
        {
            m_item = item;
            Data = data;
        }

        public AttachmentData Data { get; private set; }

        public object Parent
        {
            get { return m_item; }
        }

        public string DisplayName
        {
            get { return Data.Props.Get<string>(PropertyBag.Key("DisplayName") + ":att", FileName); }
            set { Data.Props.Set(PropertyBag.Key("DisplayName") + ":att", value); }
        }

        public string FileName
        {
            get { return Data.Props.Get<string>(PropertyBag.Key("FileName"), ""); }
        }

        public int Index
        {
            get { return m_item.Data.Attachments.IndexOf(Data) + 1; }
        }

        /// <summary>Empty, as for an attachment by value: the content is in the store.</summary>
        public string PathName
        {
            get { return Data.Props.Get<string>(PropertyBag.Key("PathName"), ""); }
        }

        public int Position
        {
            get { return Data.Props.Get<int>("oom:Position"); }
            set { Data.Props.Set("oom:Position", value); }
        }

        public int Size
        {
            get { return Data.Content?.Length ?? 0; }
        }

        public OlAttachmentType Type
        {
            get { return Data.Props.Get<OlAttachmentType>("oom:Type", OlAttachmentType.olByValue); }
        }

        public PropertyAccessor PropertyAccessor
        {
            get { return new PropertyAccessorImpl(Data.Props, (ItemBase)null); }
        }

        public void Delete()
        {
            m_item.Data.Attachments.Remove(Data);
        }

        public void SaveAsFile(string Path)
        {
            File.WriteAllBytes(Path, Data.Content ?? new byte[0]);
        }
    }

    public class UserPropertiesImpl : UserProperties
    {
        private readonly ItemBase m_item;

        public UserPropertiesImpl(ItemBase item)
        {
            m_item = item;
        }

        public int Count
        {
            get { return m_item.Data.UserProperties.Count; }
        }

        public UserProperty this[object Index]
        {
            get { return Index is string ? Find((string)Index) : new UserPropertyImpl(m_item, m_item.Data.UserProperties[Convert.ToInt32(Index) - 1].Key); }
        }

        public UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null)
        {
            var found = Find(Name);
            if (found != null)
            {
                return found;
            }
            object value = Type == OlUserPropertyType.olYesNo ? (object)false
                : Type == OlUserPropertyType.olDateTime ? (object)ItemBase.NoDate
                : Type == OlUserPropertyType.olText || Type == OlUserPropertyType.olKeywords ? (object)"" : 0;
            // AddToFolderFields and DisplayFormat are ignored, so only the item gets the property.
            // In Outlook, AddToFolderFields defaults to true and then also defines the field on
            // the folder.
            m_item.Data.UserProperties.Add(new KeyValuePair<string, object>(Name, value));
            m_item.Data.UserPropertyTypes.Add((int)Type);
            return new UserPropertyImpl(m_item, Name);
        }

        public UserProperty Find(string Name, object Custom = null)
        {
            return m_item.Data.UserProperties.Any(p => string.Equals(p.Key, Name, StringComparison.OrdinalIgnoreCase)) ? new UserPropertyImpl(m_item, Name) : null;
        }

        public void Remove(int Index)
        {
            m_item.Data.UserProperties.RemoveAt(Index - 1);
            m_item.Data.UserPropertyTypes.RemoveAt(Index - 1);
        }

        public IEnumerator GetEnumerator()
        {
            return m_item.Data.UserProperties.ToList().Select(p => (object)new UserPropertyImpl(m_item, p.Key)).GetEnumerator();
        }
    }

    public class UserPropertyImpl : UserProperty
    {
        private readonly ItemBase m_item;

        public UserPropertyImpl(ItemBase item, string name)
        {
            m_item = item;
            Name = name;
        }

        public string Name { get; private set; }

        private int Index
        {
            get { return m_item.Data.UserProperties.FindIndex(p => string.Equals(p.Key, Name, StringComparison.OrdinalIgnoreCase)); }
        }

        public OlUserPropertyType Type
        {
            get { return (OlUserPropertyType)m_item.Data.UserPropertyTypes[Index]; }
        }

        public object Value
        {
            get { return m_item.Data.UserProperties[Index].Value; }
            set { m_item.Data.UserProperties[Index] = new KeyValuePair<string, object>(Name, value); }
        }

        public void Delete()
        {
            int index = Index;
            m_item.Data.UserProperties.RemoveAt(index);
            m_item.Data.UserPropertyTypes.RemoveAt(index);
        }
    }

    /// <summary>
    /// MAPI properties by schema name over the same values the object model reads: a proptag
    /// ("http://schemas.microsoft.com/mapi/proptag/0x0037001F"), a named property by string
    /// (".../mapi/string/{GUID}/name") or by id (".../mapi/id/{GUID}/82010003").
    /// </summary>
    public class PropertyAccessorImpl : PropertyAccessor
    {
        private readonly PropertyBag m_bag;
        private readonly Func<string, object> m_computed;

        public PropertyAccessorImpl(PropertyBag bag, ItemBase item)
            : this(bag, item == null ? (Func<string, object>)null : key => Computed(item, key))
        {
        }

        public PropertyAccessorImpl(PropertyBag bag, Func<string, object> computed)
        {
            m_bag = bag;
            m_computed = computed;
        }

        private static object Computed(ItemBase item, string key)
        {
            switch (key)
            {
                case "tag:0FFF":
                    return item.EntryID == null ? null : HexToBytes(item.EntryID);
                case "tag:0E07":
                    return (item.UnRead ? 0 : 1) | (item.Data.Attachments.Count > 0 ? 0x10 : 0) | (item.Sent ? 0 : 8);
                case "tag:0E08":
                    return item.Size;
                case "tag:0E1B":
                    return item.Data.Attachments.Count > 0;
                case "id:{00062003-0000-0000-C000-000000000046}/8102":
                    // A message's follow-up task: percent complete follows the task status (2 complete).
                    return item.Data.Props.Get<int>("id:{00062003-0000-0000-C000-000000000046}/8101") == 2 ? 1.0 : 0.0;
                default:
                    return null;
            }
        }

        public static byte[] HexToBytes(string hex)
        {
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        public object GetProperty(string SchemaName)
        {
            string key = PropertyBag.Key(SchemaName);
            object value = m_computed?.Invoke(key) ?? m_bag.Get(key);
            if (value == null)
            {
                throw new COMException(string.Format("The property \"{0}\" is unknown or cannot be found.", SchemaName), unchecked((int)0x8004010F));
            }
            if (key == "tag:0E07" && m_bag.Has(key))
            {
                return m_bag.Get(key);
            }
            return value;
        }

        public void SetProperty(string SchemaName, object Value)
        {
            string key = PropertyBag.Key(SchemaName);
            if (key == "tag:0E07")
            {
                m_bag.Set(PropertyBag.Key("UnRead"), (Convert.ToInt32(Value) & 1) == 0);
            }
            // Any schema name is written to the bag, including the keys that GetProperty computes,
            // where a stored value is read back only for the message flags tag. Outlook raises an
            // error when a read-only property is set.
            m_bag.Set(key, Value);
        }

        public void DeleteProperty(string SchemaName)
        {
            m_bag.Remove(PropertyBag.Key(SchemaName));
        }

        public object GetProperties(object SchemaNames)
        {
            return ((IEnumerable)SchemaNames).Cast<string>().Select(n =>
            {
                try
                {
                    return GetProperty(n);
                }
                catch (COMException e)
                {
                    return (object)e.ErrorCode;
                }
            }).ToArray();
        }

        public object SetProperties(object SchemaNames, object Values)
        {
            var names = ((IEnumerable)SchemaNames).Cast<string>().ToArray();
            var values = ((IEnumerable)Values).Cast<object>().ToArray();
            for (int i = 0; i < names.Length; i++)
            {
                SetProperty(names[i], values[i]);
            }
            return new object[0];
        }

        public string BinaryToString(object Value)
        {
            return BitConverter.ToString((byte[])Value).Replace("-", "");
        }

        public object StringToBinary(string Value)
        {
            return HexToBytes(Value);
        }
    }

    public class RecurrencePatternImpl : RecurrencePattern
    {
        private readonly ItemBase m_item;

        public RecurrencePatternImpl(ItemBase item)
        {
            m_item = item;
        }

        private PropertyBag Bag
        {
            get { return m_item.Data.Recurrence; }
        }

        private DateTime ItemStart
        {
            get { return m_item.Data.Props.Get<DateTime>(PropertyBag.Key("Start"), DateTime.Today); }
        }

        public int DayOfMonth
        {
            get { return Bag.Get<int>("DayOfMonth", ItemStart.Day); }
            set { Bag.Set("DayOfMonth", value); }
        }

        public OlDaysOfWeek DayOfWeekMask
        {
            get { return Bag.Get<OlDaysOfWeek>("DayOfWeekMask", (OlDaysOfWeek)(1 << (int)ItemStart.DayOfWeek)); }
            set { Bag.Set("DayOfWeekMask", value); }
        }

        public int Duration
        {
            get { return Bag.Get<int>("Duration", (int)(EndTime - StartTime).TotalMinutes); }
            set { Bag.Set("Duration", value); }
        }

        public DateTime EndTime
        {
            get { return Bag.Get<DateTime>("EndTime", m_item.Data.Props.Get<DateTime>(PropertyBag.Key("End"), ItemStart)); }
            set { Bag.Set("EndTime", value); }
        }

        public Exceptions Exceptions
        {
            get { return new ExceptionsImpl(m_item); }
        }

        public int Instance
        {
            get { return Bag.Get<int>("Instance", 1); }
            set { Bag.Set("Instance", value); }
        }

        public int Interval
        {
            get { return Bag.Get<int>("Interval", RecurrenceType == OlRecurrenceType.olRecursYearly || RecurrenceType == OlRecurrenceType.olRecursYearNth ? 12 : 1); }
            set { Bag.Set("Interval", value); }
        }

        public int MonthOfYear
        {
            get { return Bag.Get<int>("MonthOfYear", ItemStart.Month); }
            set { Bag.Set("MonthOfYear", value); }
        }

        public bool NoEndDate
        {
            get { return Bag.Get<bool>("NoEndDate", true); }
            set { Bag.Set("NoEndDate", value); }
        }

        /// <summary>The count of occurrences; a pattern ending on a date gives the count up to it, as Outlook does.</summary>
        public int Occurrences
        {
            get { return Bag.Has("Occurrences") || NoEndDate ? Bag.Get<int>("Occurrences") : Days(PatternEndDate).Count(); }
            set { Bag.Set("Occurrences", value); Bag.Remove("PatternEndDate"); Bag.Set("NoEndDate", false); }
        }

        /// <summary>The last day; a pattern ending after a count gives the day of its last occurrence, as Outlook does.</summary>
        public DateTime PatternEndDate
        {
            get
            {
                int count = Bag.Get<int>("Occurrences");
                return Bag.Has("PatternEndDate") || NoEndDate || count < 1 ? Bag.Get<DateTime>("PatternEndDate", ItemBase.NoDate)
                    : Days(ItemBase.NoDate.AddDays(-1)).Skip(count - 1).DefaultIfEmpty(ItemBase.NoDate).First();
            }
            set { Bag.Set("PatternEndDate", value.Date); Bag.Remove("Occurrences"); Bag.Set("NoEndDate", false); }
        }

        public DateTime PatternStartDate
        {
            get { return Bag.Get<DateTime>("PatternStartDate", ItemStart.Date); }
            set { Bag.Set("PatternStartDate", value.Date); }
        }

        public OlRecurrenceType RecurrenceType
        {
            get { return Bag.Get<OlRecurrenceType>("RecurrenceType", OlRecurrenceType.olRecursWeekly); }
            set { Bag.Set("RecurrenceType", value); }
        }

        public bool Regenerate
        {
            get { return Bag.Get<bool>("Regenerate"); }
            set { Bag.Set("Regenerate", value); }
        }

        public DateTime StartTime
        {
            get { return Bag.Get<DateTime>("StartTime", ItemStart); }
            set { Bag.Set("StartTime", value); }
        }

        /// <summary>Whether the pattern has an occurrence on the given day.</summary>
        public bool OccursOn(DateTime day)
        {
            day = day.Date;
            return day >= PatternStartDate && (NoEndDate || PatternEndDate == ItemBase.NoDate || day <= PatternEndDate) && Falls(day);
        }

        /// <summary>The days from the pattern's start to the last day given that the pattern falls on.</summary>
        private IEnumerable<DateTime> Days(DateTime last)
        {
            for (var day = PatternStartDate; day <= last; day = day.AddDays(1))
            {
                if (Falls(day))
                {
                    yield return day;
                }
            }
        }

        /// <summary>Whether the pattern's rule, leaving out its start and end, falls on the given day.</summary>
        private bool Falls(DateTime day)
        {
            var start = PatternStartDate;
            int months = (day.Year - start.Year) * 12 + day.Month - start.Month;
            bool dayInMask = (DayOfWeekMask & (OlDaysOfWeek)(1 << (int)day.DayOfWeek)) != 0;
            switch (RecurrenceType)
            {
                case OlRecurrenceType.olRecursDaily:
                    return (day - start).Days % Math.Max(1, Interval) == 0;
                case OlRecurrenceType.olRecursWeekly:
                    int weeks = ((day - start).Days + (int)start.DayOfWeek) / 7;
                    return dayInMask && weeks % Math.Max(1, Interval) == 0;
                case OlRecurrenceType.olRecursMonthly:
                case OlRecurrenceType.olRecursYearly:
                    return day.Day == DayOfMonth && months % Math.Max(1, Interval) == 0 && (RecurrenceType == OlRecurrenceType.olRecursMonthly || day.Month == MonthOfYear);
                default:
                    int nth = (day.Day - 1) / 7 + 1;
                    bool last = day.AddDays(7).Month != day.Month;
                    return dayInMask && (nth == Instance || (Instance == 5 && last)) && months % Math.Max(1, Interval) == 0
                        && (RecurrenceType == OlRecurrenceType.olRecursMonthNth || day.Month == MonthOfYear);
            }
        }

        /// <summary>The occurrence on that day (its exception if it has one); saving it makes it an exception.</summary>
        public AppointmentItem GetOccurrence(DateTime StartDate)
        {
            var day = StartDate.Date;
            var exception = m_item.Data.Exceptions.FirstOrDefault(e => e.OriginalDate.Date == day);
            if (exception != null && exception.Deleted)
            {
                throw new COMException("You changed one of the recurrences of this item, and this instance no longer exists.");
            }
            if (exception == null && !OccursOn(day))
            {
                throw new COMException("Cannot find this occurrence.");
            }
            var data = exception?.Item ?? m_item.Data.Clone();
            data.Recurrence = null;
            data.Exceptions.Clear();
            data.Parent = m_item.Data.Parent;
            if (exception == null)
            {
                data.Props.Set(PropertyBag.Key("Start"), day + StartTime.TimeOfDay);
                data.Props.Set(PropertyBag.Key("End"), day + StartTime.TimeOfDay + (EndTime - StartTime));
            }
            return new OccurrenceImpl(m_item, data, day + StartTime.TimeOfDay);
        }
    }

    /// <summary>One occurrence of a recurring appointment: saving it stores it as an exception of the series.</summary>
    public class OccurrenceImpl : AppointmentItemImpl
    {
        private readonly ItemBase m_master;
        private readonly DateTime m_originalDate;

        public OccurrenceImpl(ItemBase master, ItemData data, DateTime originalDate)
            : base(master.Profile, data)
        {
            m_master = master;
            m_originalDate = originalDate;
        }

        private ExceptionData Exception()
        {
            var exception = m_master.Data.Exceptions.FirstOrDefault(e => e.OriginalDate.Date == m_originalDate.Date);
            if (exception == null)
            {
                exception = new ExceptionData { OriginalDate = m_originalDate };
                m_master.Data.Exceptions.Add(exception);
            }
            return exception;
        }

        public override void Save()
        {
            Exception().Item = Data;
            m_master.Save();
        }

        public override void Delete()
        {
            var exception = Exception();
            exception.Deleted = true;
            exception.Item = null;
            m_master.Save();
        }
    }

    public class ExceptionsImpl : Exceptions
    {
        private readonly ItemBase m_item;

        public ExceptionsImpl(ItemBase item)
        {
            m_item = item;
        }

        public int Count
        {
            get { return m_item.Data.Exceptions.Count; }
        }

        public Exception this[object Index]
        {
            get { return new ExceptionImpl(m_item, m_item.Data.Exceptions[Convert.ToInt32(Index) - 1]); }
        }

        public IEnumerator GetEnumerator()
        {
            return m_item.Data.Exceptions.ToList().Select(e => (object)new ExceptionImpl(m_item, e)).GetEnumerator();
        }
    }

    public class ExceptionImpl : Exception
    {
        private readonly ItemBase m_item;
        private readonly ExceptionData m_data;

        public ExceptionImpl(ItemBase item, ExceptionData data)
        {
            m_item = item;
            m_data = data;
        }

        public AppointmentItem AppointmentItem
        {
            get
            {
                if (m_data.Deleted)
                {
                    throw new COMException("You changed one of the recurrences of this item, and this instance no longer exists.");
                }
                return new OccurrenceImpl(m_item, m_data.Item, m_data.OriginalDate);
            }
        }

        public bool Deleted
        {
            get { return m_data.Deleted; }
        }

        public DateTime OriginalDate
        {
            get { return m_data.OriginalDate; }
        }
    }

    /// <summary>The time zones Outlook offers: the system's, by their ids, the current one among them.</summary>
    public class TimeZonesImpl : TimeZones
    {
        private static List<TimeZoneInfo> Zones
        {
            get
            {
                var zones = TimeZoneInfo.GetSystemTimeZones().ToList();
                if (!zones.Any(z => z.Id == TimeZoneInfo.Local.Id))
                {
                    zones.Insert(0, TimeZoneInfo.Local);
                }
                return zones;
            }
        }

        public int Count
        {
            get { return Zones.Count; }
        }

        public TimeZone CurrentTimeZone
        {
            get { return new TimeZoneImpl(TimeZoneInfo.Local); }
        }

        public TimeZone this[object Index]
        {
            get
            {
                var zones = Zones;
                var zone = Index is string ? zones.FirstOrDefault(z => z.Id == (string)Index) : zones[Convert.ToInt32(Index) - 1];
                return zone == null ? null : new TimeZoneImpl(zone);
            }
        }

        public DateTime ConvertTime(DateTime SourceDateTime, TimeZone SourceTimeZone, TimeZone DestinationTimeZone)
        {
            return TimeZoneInfo.ConvertTime(SourceDateTime, TimeZoneInfo.FindSystemTimeZoneById(SourceTimeZone.ID), TimeZoneInfo.FindSystemTimeZoneById(DestinationTimeZone.ID));
        }

        public IEnumerator GetEnumerator()
        {
            return Zones.Select(z => (object)new TimeZoneImpl(z)).GetEnumerator();
        }
    }

    public class TimeZoneImpl : TimeZone
    {
        private readonly TimeZoneInfo m_zone;

        public TimeZoneImpl(TimeZoneInfo zone)
        {
            m_zone = zone;
        }

        public string ID
        {
            get { return m_zone.Id; }
        }

        public string Name
        {
            get { return m_zone.DisplayName; }
        }

        public int Bias
        {
            get { return -(int)m_zone.BaseUtcOffset.TotalMinutes; }
        }
    }

    public class InspectorImpl : Inspector
    {
        public InspectorImpl(ItemBase item)
        {
            Item = item;
        }

        internal ItemBase Item { get; private set; }

        public object CurrentItem
        {
            get { return Item; }
        }

        public void Close(OlInspectorClose SaveMode)
        {
            Item.Close(SaveMode);
        }

        public void Display(object Modal = null)
        {
            Item.Display(Modal);
        }
    }
}
