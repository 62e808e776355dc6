// Stand-in for Outlook: the data of one profile's store (folders, items, properties, accounts), kept in memory
// and written to the store's file as a binary serialization.
namespace Microsoft.Office.Interop.Outlook.StandIn
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Properties of a folder, item, recipient or attachment, keyed by MAPI property: a proptag by its id, a named
    /// property by its GUID and name or id, and an object model property without a MAPI tag by its name.
    /// </summary>
    [Serializable]
    public class PropertyBag
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        /// <summary>Object model names that are MAPI properties, with their tags.</summary>
        private static readonly Dictionary<string, uint> s_oomTags = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase)
        {
            { "Subject", 0x0037001F }, { "Body", 0x1000001F }, { "MessageClass", 0x001A001F }, { "CreationTime", 0x30070040 },
            { "LastModificationTime", 0x30080040 }, { "Sensitivity", 0x00360003 }, { "Importance", 0x00170003 },
            { "To", 0x0E04001F }, { "CC", 0x0E03001F }, { "BCC", 0x0E02001F }, { "SenderName", 0x0C1A001F },
            { "SenderEmailAddress", 0x0C1F001F }, { "ReceivedTime", 0x0E060040 }, { "SentOn", 0x00390040 },
            { "ReadReceiptRequested", 0x0029000B }, { "HTMLBody", 0x10130102 }, { "RTFBody", 0x10090102 },
            { "Name", 0x3001001F }, { "DisplayName", 0x3001001F }, { "DLName", 0x0037001F }, { "Description", 0x3004001F }, { "FlagStatus", 0x10900003 },
            { "FlagIcon", 0x10950003 }, { "FlagRequest", 0x8530001F }, { "FileName", 0x3704001F }, { "PathName", 0x3708001F },
            { "Address", 0x3003001F }, { "Start", 0x00600040 }, { "End", 0x00610040 }, { "StartDate", 0x00600040 },
            { "DueDate", 0x00610040 }, { "Categories", 0 }, { "GlobalAppointmentID", 0 }, { "IsRecurring", 0 },
        };

        /// <summary>The key of a property named by a MAPI schema string, a tag or an object model name.</summary>
        public static string Key(string name)
        {
            const string Tag = "http://schemas.microsoft.com/mapi/proptag/0x";
            const string Str = "http://schemas.microsoft.com/mapi/string/";
            const string Id = "http://schemas.microsoft.com/mapi/id/";
            if (name.StartsWith(Tag, StringComparison.OrdinalIgnoreCase))
            {
                return Key(uint.Parse(name.Substring(Tag.Length, 8), NumberStyles.HexNumber));
            }
            if (name.StartsWith(Str, StringComparison.OrdinalIgnoreCase))
            {
                string rest = Regex.Replace(name.Substring(Str.Length), "/0x[0-9A-Fa-f]{8}$", "");
                int slash = rest.IndexOf('/');
                return "str:" + rest.Substring(0, slash).ToUpperInvariant() + rest.Substring(slash);
            }
            if (name.StartsWith(Id, StringComparison.OrdinalIgnoreCase))
            {
                string rest = name.Substring(Id.Length);
                int slash = rest.IndexOf('/');
                return "id:" + rest.Substring(0, slash).ToUpperInvariant() + "/" + rest.Substring(slash + 1, 4).ToUpperInvariant();
            }
            if (name.StartsWith("urn:", StringComparison.OrdinalIgnoreCase) || name.StartsWith("DAV:", StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }
            uint tag;
            if (s_oomTags.TryGetValue(name, out tag))
            {
                if (tag != 0)
                {
                    return Key(tag);
                }
                if (name.Equals("Categories", StringComparison.OrdinalIgnoreCase))
                {
                    return "str:{00020329-0000-0000-C000-000000000046}/Keywords";
                }
                if (name.Equals("GlobalAppointmentID", StringComparison.OrdinalIgnoreCase))
                {
                    return "id:{6ED8DA90-450B-101B-98DA-00AA003F1305}/0003";
                }
                return "id:{00062002-0000-0000-C000-000000000046}/8223";
            }
            return "oom:" + name;
        }

        /// <summary>The key of a proptag: its id only, so a string read as PT_STRING8 or PT_UNICODE meets one value.</summary>
        public static string Key(uint tag)
        {
            return "tag:" + (tag >> 16).ToString("X4");
        }

        public bool Has(string key)
        {
            lock (Profile.Sync)
            {
                return m_values.ContainsKey(key);
            }
        }

        public object Get(string key)
        {
            object value;
            lock (Profile.Sync)
            {
                return m_values.TryGetValue(key, out value) ? value : null;
            }
        }

        public T Get<T>(string key, T fallback = default(T))
        {
            object value = Get(key);
            if (value == null)
            {
                return fallback;
            }
            if (value is T)
            {
                return (T)value;
            }
            if (typeof(T).IsEnum)
            {
                return (T)Enum.ToObject(typeof(T), Convert.ToInt32(value));
            }
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public void Set(string key, object value)
        {
            lock (Profile.Sync)
            {
                if (value == null)
                {
                    m_values.Remove(key);
                }
                else
                {
                    m_values[key] = value is Enum ? Convert.ToInt32(value) : value;
                }
            }
        }

        public void Remove(string key)
        {
            lock (Profile.Sync)
            {
                m_values.Remove(key);
            }
        }

        public IEnumerable<KeyValuePair<string, object>> All
        {
            get
            {
                lock (Profile.Sync)
                {
                    return m_values.ToList();
                }
            }
        }

        public PropertyBag Clone()
        {
            var copy = new PropertyBag();
            foreach (var pair in All)
            {
                copy.m_values[pair.Key] = pair.Value is byte[] ? ((byte[])pair.Value).Clone() : pair.Value;
            }
            return copy;
        }
    }

    [Serializable]
    public class StoreData
    {
        public string ProfileName;
        public string StoreID;
        public string DisplayName;
        public int NextId = 1;
        public bool Offline;
        public FolderData Root;
        public List<OutlookAccountManager.MailAccount> Accounts = new List<OutlookAccountManager.MailAccount>();
        public List<CategoryData> Categories = new List<CategoryData>();
        public List<RuleData> Rules = new List<RuleData>();
        public List<string> Favorites = new List<string>();
    }

    [Serializable]
    public class FolderData
    {
        public string EntryID;
        public FolderData Parent;
        public PropertyBag Props = new PropertyBag();
        public List<FolderData> Folders = new List<FolderData>();
        public List<ItemData> Items = new List<ItemData>();
        public List<ViewData> Views = new List<ViewData>();
        public List<KeyValuePair<string, int>> UserDefinedProperties = new List<KeyValuePair<string, int>>();

        [NonSerialized]
        internal FolderImpl Wrapper;

        public string Name
        {
            get { return Props.Get<string>(PropertyBag.Key(0x3001001F)); }
            set { Props.Set(PropertyBag.Key(0x3001001F), value); }
        }

        /// <summary>PR_CONTAINER_CLASS, e.g. IPF.Note or IPF.Appointment.</summary>
        public string ContainerClass
        {
            get { return Props.Get<string>(PropertyBag.Key(0x3613001F), "IPF.Note"); }
            set { Props.Set(PropertyBag.Key(0x3613001F), value); }
        }
    }

    [Serializable]
    public class ItemData
    {
        public string EntryID;
        public FolderData Parent;
        public PropertyBag Props = new PropertyBag();
        public List<PropertyBag> Recipients = new List<PropertyBag>();
        public List<AttachmentData> Attachments = new List<AttachmentData>();
        public List<KeyValuePair<string, object>> UserProperties = new List<KeyValuePair<string, object>>();
        public List<int> UserPropertyTypes = new List<int>();
        public PropertyBag Recurrence;
        public List<ExceptionData> Exceptions = new List<ExceptionData>();

        public string MessageClass
        {
            get { return Props.Get<string>(PropertyBag.Key(0x001A001F), "IPM.Note"); }
            set { Props.Set(PropertyBag.Key(0x001A001F), value); }
        }

        public ItemData Clone()
        {
            var copy = new ItemData { Parent = Parent, Props = Props.Clone(), Recurrence = Recurrence?.Clone() };
            Recipients.ForEach(r => copy.Recipients.Add(r.Clone()));
            Attachments.ForEach(a => copy.Attachments.Add(new AttachmentData { Props = a.Props.Clone(), Content = (byte[])a.Content?.Clone() }));
            copy.UserProperties.AddRange(UserProperties);
            copy.UserPropertyTypes.AddRange(UserPropertyTypes);
            Exceptions.ForEach(e => copy.Exceptions.Add(new ExceptionData { OriginalDate = e.OriginalDate, Deleted = e.Deleted, Item = e.Item?.Clone() }));
            return copy;
        }
    }

    [Serializable]
    public class AttachmentData
    {
        public PropertyBag Props = new PropertyBag();
        public byte[] Content;
    }

    [Serializable]
    public class ExceptionData
    {
        public DateTime OriginalDate;
        public bool Deleted;
        public ItemData Item;
    }

    [Serializable]
    public class ViewData
    {
        public string Name;
        public OlViewType ViewType;
        public OlViewSaveOption SaveOption;
        public bool Standard;
        public string XML;
    }

    [Serializable]
    public class CategoryData
    {
        public string Name;
        public OlCategoryColor Color;
        public string CategoryID;
    }

    [Serializable]
    public class RuleData
    {
        public string Name;
        public OlRuleType RuleType;
        public bool Enabled;

        /// <summary>The rule's condition: the subject contains this text (empty: every message).</summary>
        public string SubjectContains;

        /// <summary>The rule's action: move the message to this folder.</summary>
        public string MoveToFolderEntryID;
    }
}
