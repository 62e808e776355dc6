// Stand-in for Outlook: folders, their folder and item collections with their events, tables answering a filter,
// views and the folder's user-defined fields.
namespace Microsoft.Office.Interop.Outlook.StandIn
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization.Formatters.Binary;

    public class FolderImpl : Folder
    {
        private readonly Profile m_profile;
        private ItemsImpl m_items;
        private FoldersImpl m_folders;

        private FolderImpl(Profile profile, FolderData data)
        {
            m_profile = profile;
            Data = data;
        }

        /// <summary>The one object of a folder: the same one each time, so handlers hooked on it stay hooked.</summary>
        internal static FolderImpl Of(Profile profile, FolderData data)
        {
            if (data == null)
            {
                return null;
            }
            lock (Profile.Sync)
            {
                return data.Wrapper ?? (data.Wrapper = new FolderImpl(profile, data));
            }
        }

        public FolderData Data { get; private set; }

        public event MAPIFolderEvents_12_BeforeFolderMoveEventHandler BeforeFolderMove;

        public event MAPIFolderEvents_12_BeforeItemMoveEventHandler BeforeItemMove;

        internal void RaiseItemAdd(object item)
        {
            m_items?.RaiseAdd(item);
        }

        internal void RaiseItemChange(object item)
        {
            m_items?.RaiseChange(item);
        }

        internal void RaiseItemRemove()
        {
            m_items?.RaiseRemove();
        }

        /// <summary>Raises BeforeItemMove; true when a handler cancels.</summary>
        internal bool RaiseBeforeItemMove(object item, MAPIFolder dest)
        {
            bool cancel = false;
            BeforeItemMove?.Invoke(item, dest, ref cancel);
            return cancel;
        }

        private FoldersImpl ParentFolders
        {
            get { return Data.Parent == null ? null : (FoldersImpl)Of(m_profile, Data.Parent).Folders; }
        }

        public Application Application
        {
            get { return m_profile.Application; }
        }

        public NameSpace Session
        {
            get { return m_profile.Application?.Session; }
        }

        /// <summary>The parent folder; for the store's root, the session.</summary>
        public object Parent
        {
            get { return Data.Parent == null ? (object)Session : Of(m_profile, Data.Parent); }
        }

        public string AddressBookName
        {
            get { return Data.Props.Get<string>("oom:AddressBookName", Name); }
            set { Data.Props.Set("oom:AddressBookName", value); m_profile.Save(); }
        }

        public View CurrentView
        {
            get
            {
                var views = (ViewsImpl)Views;
                return views.Count > 0 ? views[1] : views.AddDefault();
            }
        }

        public OlItemType DefaultItemType
        {
            get
            {
                string cls = Data.ContainerClass;
                return cls.StartsWith("IPF.Appointment") ? OlItemType.olAppointmentItem
                    : cls.StartsWith("IPF.Contact") ? OlItemType.olContactItem
                    : cls.StartsWith("IPF.Task") ? OlItemType.olTaskItem
                    : cls.StartsWith("IPF.Journal") ? OlItemType.olJournalItem
                    : cls.StartsWith("IPF.StickyNote") ? OlItemType.olNoteItem
                    : OlItemType.olMailItem;
            }
        }

        public string DefaultMessageClass
        {
            get { return ItemBase.MessageClassOf(DefaultItemType); }
        }

        public string Description
        {
            get { return Data.Props.Get<string>(PropertyBag.Key("Description"), ""); }
            set { Data.Props.Set(PropertyBag.Key("Description"), value); m_profile.Save(); }
        }

        public string EntryID
        {
            get { return Data.EntryID; }
        }

        public string FolderPath
        {
            get { return "\\\\" + m_profile.Data.Root.Name + Profile.PathOf(Data).Replace('/', '\\'); }
        }

        public string FullFolderPath
        {
            get { return FolderPath; }
        }

        public Folders Folders
        {
            get { return m_folders ?? (m_folders = new FoldersImpl(m_profile, Data)); }
        }

        public Items Items
        {
            get { return m_items ?? (m_items = new ItemsImpl(m_profile, Data, null)); }
        }

        /// <summary>The folder's name; a rename to the name of a sibling is refused.</summary>
        public string Name
        {
            get { return Data.Name; }
            set
            {
                lock (Profile.Sync)
                {
                    if (Data.Parent != null && Data.Parent.Folders.Any(f => f != Data && string.Equals(f.Name, value, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new COMException(string.Format("Cannot rename {0}. A folder with the name {1} already exists.", Data.Name, value));
                    }
                    Data.Name = value;
                    m_profile.Save();
                }
                ParentFolders?.RaiseChange(this);
            }
        }

        public bool ShowAsOutlookAB
        {
            get { return Data.Props.Get<bool>("oom:ShowAsOutlookAB"); }
            set { Data.Props.Set("oom:ShowAsOutlookAB", value); m_profile.Save(); }
        }

        public string StoreID
        {
            get { return m_profile.Data.StoreID; }
        }

        public Store Store
        {
            get { return new StoreImpl(m_profile); }
        }

        public int UnReadItemCount
        {
            get { return Data.Items.Count(i => i.Props.Get<bool>(PropertyBag.Key("UnRead"))); }
        }

        public UserDefinedProperties UserDefinedProperties
        {
            get { return new UserDefinedPropertiesImpl(m_profile, Data); }
        }

        public Views Views
        {
            get { return new ViewsImpl(m_profile, Data); }
        }

        public PropertyAccessor PropertyAccessor
        {
            get
            {
                return new PropertyAccessorImpl(Data.Props, key =>
                    key == "tag:0FFF" ? PropertyAccessorImpl.HexToBytes(Data.EntryID)
                    : key == "tag:3602" ? Data.Items.Count
                    : key == "tag:360A" ? (object)(Data.Folders.Count > 0)
                    : null);
            }
        }

        public bool InAppFolderSyncObject
        {
            get { return Data.Props.Get<bool>("oom:InAppFolderSyncObject"); }
            set { Data.Props.Set("oom:InAppFolderSyncObject", value); }
        }

        private bool IsDefaultFolder
        {
            get { return Data.Parent == null || Data.Props.Has("oom:DefaultFolder"); }
        }

        /// <summary>Copies the folder with its items and subfolders (new EntryIDs) into the destination.</summary>
        public MAPIFolder CopyTo(MAPIFolder DestinationFolder)
        {
            var dest = ((FolderImpl)DestinationFolder).Data;
            FolderData copy;
            lock (Profile.Sync)
            {
                using (var stream = new MemoryStream())
                {
                    var parent = Data.Parent;
                    Data.Parent = null;
                    try
                    {
                        new BinaryFormatter().Serialize(stream, Data);
                    }
                    finally
                    {
                        Data.Parent = parent;
                    }
                    stream.Position = 0;
                    copy = (FolderData)new BinaryFormatter().Deserialize(stream);
                }
                ClearIds(copy);
                copy.Props.Remove("oom:DefaultFolder");
                if (dest.Folders.Any(f => string.Equals(f.Name, copy.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    copy.Name = copy.Name + " (2)";
                }
                m_profile.AddFolder(dest, copy);
            }
            var added = Of(m_profile, copy);
            ((FoldersImpl)Of(m_profile, dest).Folders).RaiseAdd(added);
            return added;
        }

        private static void ClearIds(FolderData folder)
        {
            folder.EntryID = null;
            folder.Items.ForEach(i => i.EntryID = null);
            folder.Folders.ForEach(ClearIds);
        }

        /// <summary>Moves the folder to Deleted Items, or removes it for good when it is there already.</summary>
        public void Delete()
        {
            if (IsDefaultFolder)
            {
                throw new COMException(string.Format("Cannot delete this folder. {0} is a special folder.", Name));
            }
            var deleted = m_profile.DefaultFolder(OlDefaultFolders.olFolderDeletedItems);
            if (deleted == null || Profile.IsInside(Data, deleted))
            {
                var parent = ParentFolders;
                m_profile.RemoveFolder(Data);
                parent?.RaiseRemove();
            }
            else
            {
                string name = Data.Name;
                for (int n = 1; deleted.Folders.Any(f => string.Equals(f.Name, Data.Name, StringComparison.OrdinalIgnoreCase)); n++)
                {
                    Data.Name = string.Format("{0} ({1})", name, n);
                }
                MoveTo(Of(m_profile, deleted));
            }
        }

        /// <summary>
        /// Outlook's Folder.Display opens a new explorer window on the folder, while this stub
        /// switches the application's one explorer to it and does nothing when there is no
        /// application.
        /// </summary>
        public void Display()
        {
            m_profile.Application?.Explorer.SwitchTo(this);
        }

        /// <summary>
        /// DisplayMode is ignored here. Outlook returns a new, inactive Explorer with this folder
        /// as its current folder, while this stub switches the application's existing explorer and
        /// returns that.
        /// </summary>
        public Explorer GetExplorer(object DisplayMode = null)
        {
            var explorer = m_profile.Application?.Explorer;
            explorer?.SwitchTo(this);
            return explorer;
        }

        /// <summary>
        /// TableContents is ignored, so the rows are always the folder's ordinary items. In
        /// Outlook, olHiddenItems gives a table of the folder's hidden items instead.
        /// </summary>
        public Table GetTable(object Filter = null, object TableContents = null)
        {
            List<ItemData> rows;
            lock (Profile.Sync)
            {
                rows = Data.Items.ToList();
            }
            var table = new TableImpl(m_profile, rows);
            return Filter is string && ((string)Filter).Length > 0 ? table.Restrict((string)Filter) : table;
        }

        /// <summary>Moves the folder (it keeps its EntryID); BeforeFolderMove may cancel, a name clash refuses.</summary>
        public void MoveTo(MAPIFolder DestinationFolder)
        {
            var dest = ((FolderImpl)DestinationFolder).Data;
            if (IsDefaultFolder)
            {
                throw new COMException(string.Format("Cannot move {0}. It is a special folder.", Name));
            }
            if (Profile.IsInside(dest, Data))
            {
                throw new COMException("Cannot move the folder. The destination folder is a subfolder of the source folder.");
            }
            if (dest.Folders.Any(f => f != Data && string.Equals(f.Name, Data.Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new COMException(string.Format("Cannot move {0}. A folder with that name already exists in the destination.", Name));
            }
            bool cancel = false;
            BeforeFolderMove?.Invoke(DestinationFolder, ref cancel);
            if (cancel)
            {
                throw new COMException("The move was cancelled.");
            }
            var oldParent = ParentFolders;
            lock (Profile.Sync)
            {
                Data.Parent.Folders.Remove(Data);
                Data.Parent = dest;
                dest.Folders.Add(Data);
                m_profile.Save();
            }
            oldParent?.RaiseRemove();
            ((FoldersImpl)Of(m_profile, dest).Folders).RaiseAdd(this);
        }
    }

    public class FoldersImpl : Folders
    {
        private readonly Profile m_profile;
        private readonly FolderData m_parent;
        private int m_next;

        /// <summary>The subfolders of parent; with no parent, the store roots (as NameSpace.Folders).</summary>
        public FoldersImpl(Profile profile, FolderData parent)
        {
            m_profile = profile;
            m_parent = parent;
        }

        public event FoldersEvents_FolderAddEventHandler FolderAdd;

        public event FoldersEvents_FolderChangeEventHandler FolderChange;

        public event FoldersEvents_FolderRemoveEventHandler FolderRemove;

        internal void RaiseAdd(MAPIFolder folder)
        {
            FolderAdd?.Invoke(folder);
        }

        internal void RaiseChange(MAPIFolder folder)
        {
            FolderChange?.Invoke(folder);
        }

        internal void RaiseRemove()
        {
            FolderRemove?.Invoke();
        }

        private List<FolderData> List
        {
            get
            {
                lock (Profile.Sync)
                {
                    return m_parent == null ? new List<FolderData> { m_profile.Data.Root } : m_parent.Folders.ToList();
                }
            }
        }

        public object Parent
        {
            get { return m_parent == null ? (object)m_profile.Application?.Session : FolderImpl.Of(m_profile, m_parent); }
        }

        public int Count
        {
            get { return List.Count; }
        }

        public MAPIFolder this[object Index]
        {
            get
            {
                var list = List;
                var data = Index is string
                    ? list.FirstOrDefault(f => string.Equals(f.Name, (string)Index, StringComparison.OrdinalIgnoreCase))
                    : list[Convert.ToInt32(Index) - 1];
                if (data == null)
                {
                    throw new COMException("The attempted operation failed. An object could not be found.");
                }
                return FolderImpl.Of(m_profile, data);
            }
        }

        /// <summary>Adds a subfolder; Type is an OlDefaultFolders value naming its kind, else it takes the parent's.</summary>
        public MAPIFolder Add(string Name, object Type = null)
        {
            if (m_parent == null)
            {
                throw new COMException("The stand-in has one store per profile.");
            }
            var data = new FolderData();
            lock (Profile.Sync)
            {
                if (m_parent.Folders.Any(f => string.Equals(f.Name, Name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new COMException(string.Format("Cannot create the folder. A folder with the name {0} already exists.", Name));
                }
                data.Name = Name;
                var kind = Type == null || Type == System.Type.Missing ? null : Profile.DefaultFolders.FirstOrDefault(d => (int)d.Item1 == Convert.ToInt32(Type));
                data.ContainerClass = kind != null ? kind.Item3 : m_parent.Parent == null ? "IPF.Note" : m_parent.ContainerClass;
                m_profile.AddFolder(m_parent, data);
            }
            var folder = FolderImpl.Of(m_profile, data);
            RaiseAdd(folder);
            return folder;
        }

        public MAPIFolder GetFirst()
        {
            m_next = 0;
            return GetNext();
        }

        public MAPIFolder GetNext()
        {
            var list = List;
            return m_next < list.Count ? FolderImpl.Of(m_profile, list[m_next++]) : null;
        }

        public void Remove(int Index)
        {
            this[Index].Delete();
        }

        public IEnumerator GetEnumerator()
        {
            return List.Select(f => (object)FolderImpl.Of(m_profile, f)).GetEnumerator();
        }
    }

    public class ItemsImpl : Items
    {
        private readonly Profile m_profile;
        private readonly FolderData m_folder;
        private readonly List<ItemData> m_restricted;
        private string m_sort;
        private bool m_descending;
        private int m_next;
        private Filter m_find;

        /// <summary>The folder's items; restricted, a fixed subset of them.</summary>
        public ItemsImpl(Profile profile, FolderData folder, List<ItemData> restricted)
        {
            m_profile = profile;
            m_folder = folder;
            m_restricted = restricted;
        }

        public event ItemsEvents_ItemAddEventHandler ItemAdd;

        public event ItemsEvents_ItemChangeEventHandler ItemChange;

        public event ItemsEvents_ItemRemoveEventHandler ItemRemove;

        internal void RaiseAdd(object item)
        {
            ItemAdd?.Invoke(item);
        }

        internal void RaiseChange(object item)
        {
            ItemChange?.Invoke(item);
        }

        internal void RaiseRemove()
        {
            ItemRemove?.Invoke();
        }

        private List<ItemBase> List
        {
            get
            {
                List<ItemData> data;
                lock (Profile.Sync)
                {
                    data = (m_restricted ?? m_folder.Items).ToList();
                }
                var items = data.Select(d => ItemBase.Wrap(m_profile, d)).ToList();
                if (m_sort != null)
                {
                    var sorted = items.OrderBy(i => Filter.ValueOf(i, m_sort) as IComparable, Comparer<IComparable>.Create((a, b) => a == null ? (b == null ? 0 : -1) : b == null ? 1 : a.CompareTo(b)));
                    items = (m_descending ? sorted.Reverse() : sorted).ToList();
                }
                return items;
            }
        }

        public object Parent
        {
            get { return FolderImpl.Of(m_profile, m_folder); }
        }

        public int Count
        {
            get
            {
                lock (Profile.Sync)
                {
                    return (m_restricted ?? m_folder.Items).Count;
                }
            }
        }

        /// <summary>An item by 1-based index, or the first whose subject is the given string.</summary>
        public object this[object Index]
        {
            get
            {
                var list = List;
                var item = Index is string ? list.FirstOrDefault(i => i.Subject == (string)Index) : list[Convert.ToInt32(Index) - 1];
                if (item == null)
                {
                    throw new COMException("The attempted operation failed. An object could not be found.");
                }
                return item;
            }
        }

        /// <summary>
        /// This is a plain stored flag that nothing in this stub reads. In Outlook, setting it on
        /// Items sorted by Start makes the collection list each occurrence of a recurring
        /// appointment.
        /// </summary>
        public bool IncludeRecurrences { get; set; }

        /// <summary>A new, unsaved item: Type is an OlItemType or a message class; none gives the folder's kind.</summary>
        public object Add(object Type = null)
        {
            string messageClass = Type is string ? (string)Type
                : Type == null || Type == System.Type.Missing ? ((FolderImpl)Parent).DefaultMessageClass
                : ItemBase.MessageClassOf((OlItemType)Convert.ToInt32(Type));
            var data = new ItemData { Parent = m_folder };
            data.MessageClass = messageClass;
            return ItemBase.Wrap(m_profile, data);
        }

        public object Find(string Filter)
        {
            m_find = new Filter(Filter);
            m_next = 0;
            return FindNext();
        }

        public object FindNext()
        {
            var list = List;
            while (m_find != null && m_next < list.Count)
            {
                var item = list[m_next++];
                if (m_find.Matches(item))
                {
                    return item;
                }
            }
            return null;
        }

        public object GetFirst()
        {
            m_next = 0;
            return GetNext();
        }

        public object GetNext()
        {
            var list = List;
            return m_next < list.Count ? list[m_next++] : null;
        }

        public void Remove(int Index)
        {
            ((ItemBase)this[Index]).Delete();
        }

        public Items Restrict(string Filter)
        {
            var filter = new Filter(Filter);
            return new ItemsImpl(m_profile, m_folder, List.Where(filter.Matches).Select(i => i.Data).ToList());
        }

        public void Sort(string Property, object Descending = null)
        {
            m_sort = Property.Trim('[', ']');
            m_descending = Descending is bool && (bool)Descending;
        }

        public IEnumerator GetEnumerator()
        {
            return List.GetEnumerator();
        }
    }

    /// <summary>A folder's items as rows of chosen columns (EntryID, object model names or MAPI schema names).</summary>
    public class TableImpl : Table, Columns
    {
        private readonly Profile m_profile;
        private readonly List<ItemData> m_rows;
        private readonly List<string> m_columns = new List<string> { "EntryID", "Subject", "CreationTime", "LastModificationTime", "MessageClass" };
        private int m_position;

        public TableImpl(Profile profile, List<ItemData> rows)
        {
            m_profile = profile;
            m_rows = rows;
        }

        public Columns Columns
        {
            get { return this; }
        }

        public bool EndOfTable
        {
            get { return m_position >= m_rows.Count; }
        }

        private object[] Values(ItemData data)
        {
            var item = ItemBase.Wrap(m_profile, data);
            return m_columns.Select(c => Filter.ValueOf(item, c)).ToArray();
        }

        /// <summary>Up to MaxRows rows from the current one, as a [row, column] array.</summary>
        public object GetArray(int MaxRows)
        {
            int count = Math.Max(0, Math.Min(MaxRows, m_rows.Count - m_position));
            var array = new object[count, m_columns.Count];
            for (int r = 0; r < count; r++)
            {
                var values = Values(m_rows[m_position++]);
                for (int c = 0; c < values.Length; c++)
                {
                    array[r, c] = values[c];
                }
            }
            return array;
        }

        public Row GetNextRow()
        {
            return EndOfTable ? null : new RowImpl(m_columns, Values(m_rows[m_position++]));
        }

        public int GetRowCount()
        {
            return m_rows.Count;
        }

        public void MoveToStart()
        {
            m_position = 0;
        }

        public Table Restrict(string Filter)
        {
            var filter = new Filter(Filter);
            return new TableImpl(m_profile, m_rows.Where(d => filter.Matches(ItemBase.Wrap(m_profile, d))).ToList());
        }

        // Columns.

        public int Count
        {
            get { return m_columns.Count; }
        }

        public Column this[object Index]
        {
            get { return new ColumnImpl(Index is string ? (string)Index : m_columns[Convert.ToInt32(Index) - 1]); }
        }

        public Column Add(string Name)
        {
            m_columns.Add(Name);
            return new ColumnImpl(Name);
        }

        public void Remove(object Index)
        {
            if (Index is string)
            {
                m_columns.RemoveAll(c => string.Equals(c, (string)Index, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                m_columns.RemoveAt(Convert.ToInt32(Index) - 1);
            }
        }

        public void RemoveAll()
        {
            m_columns.Clear();
        }

        public IEnumerator GetEnumerator()
        {
            return m_columns.Select(c => (object)new ColumnImpl(c)).GetEnumerator();
        }
    }

    public class ColumnImpl : Column
    {
        public ColumnImpl(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class RowImpl : Row
    {
        private readonly List<string> m_columns;
        private readonly object[] m_values;

        public RowImpl(List<string> columns, object[] values)
        {
            m_columns = columns.ToList();
            m_values = values;
        }

        public object this[object Index]
        {
            get { return Index is string ? m_values[m_columns.FindIndex(c => string.Equals(c, (string)Index, StringComparison.OrdinalIgnoreCase))] : m_values[Convert.ToInt32(Index) - 1]; }
        }

        public object[] GetValues()
        {
            return m_values;
        }
    }

    public class ViewsImpl : Views
    {
        private readonly Profile m_profile;
        private readonly FolderData m_folder;

        public ViewsImpl(Profile profile, FolderData folder)
        {
            m_profile = profile;
            m_folder = folder;
        }

        public int Count
        {
            get { return m_folder.Views.Count; }
        }

        public View this[object Index]
        {
            get
            {
                var data = Index is string ? m_folder.Views.FirstOrDefault(v => v.Name == (string)Index) : m_folder.Views[Convert.ToInt32(Index) - 1];
                return data == null ? null : new ViewImpl(m_profile, data);
            }
        }

        /// <summary>The folder's standard view, made when the folder's views are first read.</summary>
        internal View AddDefault()
        {
            var type = FolderImpl.Of(m_profile, m_folder).DefaultItemType;
            var data = new ViewData
            {
                Name = type == OlItemType.olAppointmentItem ? "Calendar" : type == OlItemType.olContactItem ? "People" : type == OlItemType.olMailItem ? "Compact" : "Simple List",
                ViewType = type == OlItemType.olAppointmentItem ? OlViewType.olCalendarView : type == OlItemType.olContactItem ? OlViewType.olPeopleView : OlViewType.olTableView,
                SaveOption = OlViewSaveOption.olViewSaveOptionAllFoldersOfType,
                Standard = true,
                XML = "<view type=\"table\"/>",
            };
            m_folder.Views.Add(data);
            m_profile.Save();
            return new ViewImpl(m_profile, data);
        }

        public View Add(string Name, OlViewType ViewType, OlViewSaveOption SaveOption)
        {
            if (m_folder.Views.Any(v => string.Equals(v.Name, Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new COMException(string.Format("A view named {0} already exists.", Name));
            }
            var data = new ViewData { Name = Name, ViewType = ViewType, SaveOption = SaveOption, XML = "<view/>" };
            m_folder.Views.Add(data);
            m_profile.Save();
            return new ViewImpl(m_profile, data);
        }

        public void Remove(object Index)
        {
            var view = (ViewImpl)this[Index];
            m_folder.Views.Remove(view.Data);
            m_profile.Save();
        }

        public IEnumerator GetEnumerator()
        {
            return m_folder.Views.ToList().Select(v => (object)new ViewImpl(m_profile, v)).GetEnumerator();
        }
    }

    public class ViewImpl : View
    {
        private readonly Profile m_profile;

        public ViewImpl(Profile profile, ViewData data)
        {
            m_profile = profile;
            Data = data;
        }

        internal ViewData Data { get; private set; }

        public string Name
        {
            get { return Data.Name; }
            set { Data.Name = value; m_profile.Save(); }
        }

        public OlViewSaveOption SaveOption
        {
            get { return Data.SaveOption; }
        }

        public bool Standard
        {
            get { return Data.Standard; }
        }

        public OlViewType ViewType
        {
            get { return Data.ViewType; }
        }

        public string XML
        {
            get { return Data.XML; }
            set { Data.XML = value; m_profile.Save(); }
        }

        public void Save()
        {
            m_profile.Save();
        }

        /// <summary>The stand-in draws no views, so applying one changes nothing.</summary>
        public void Apply()
        {
        }
    }

    public class UserDefinedPropertiesImpl : UserDefinedProperties
    {
        private readonly Profile m_profile;
        private readonly FolderData m_folder;

        public UserDefinedPropertiesImpl(Profile profile, FolderData folder)
        {
            m_profile = profile;
            m_folder = folder;
        }

        public int Count
        {
            get { return m_folder.UserDefinedProperties.Count; }
        }

        public UserDefinedProperty this[object Index]
        {
            get { return Index is string ? Find((string)Index) : new UserDefinedPropertyImpl(m_profile, m_folder, m_folder.UserDefinedProperties[Convert.ToInt32(Index) - 1].Key); }
        }

        /// <summary>
        /// DisplayFormat and Formula are ignored and only the name and type are stored. Outlook
        /// uses Formula for formula and combination fields and DisplayFormat for how the field is
        /// shown.
        /// </summary>
        public UserDefinedProperty Add(string Name, OlUserPropertyType Type, object DisplayFormat = null, object Formula = null)
        {
            if (Find(Name) != null)
            {
                throw new COMException(string.Format("A field named {0} already exists.", Name));
            }
            m_folder.UserDefinedProperties.Add(new KeyValuePair<string, int>(Name, (int)Type));
            m_profile.Save();
            return new UserDefinedPropertyImpl(m_profile, m_folder, Name);
        }

        public UserDefinedProperty Find(string Name)
        {
            return m_folder.UserDefinedProperties.Any(p => string.Equals(p.Key, Name, StringComparison.OrdinalIgnoreCase)) ? new UserDefinedPropertyImpl(m_profile, m_folder, Name) : null;
        }

        public void Remove(int Index)
        {
            m_folder.UserDefinedProperties.RemoveAt(Index - 1);
            m_profile.Save();
        }

        public IEnumerator GetEnumerator()
        {
            return m_folder.UserDefinedProperties.ToList().Select(p => (object)new UserDefinedPropertyImpl(m_profile, m_folder, p.Key)).GetEnumerator();
        }
    }

    public class UserDefinedPropertyImpl : UserDefinedProperty
    {
        private readonly Profile m_profile;
        private readonly FolderData m_folder;

        public UserDefinedPropertyImpl(Profile profile, FolderData folder, string name)
        {
            m_profile = profile;
            m_folder = folder;
            Name = name;
        }

        public string Name { get; private set; }

        public OlUserPropertyType Type
        {
            get { return (OlUserPropertyType)m_folder.UserDefinedProperties.First(p => string.Equals(p.Key, Name, StringComparison.OrdinalIgnoreCase)).Value; }
        }

        public void Delete()
        {
            m_folder.UserDefinedProperties.RemoveAll(p => string.Equals(p.Key, Name, StringComparison.OrdinalIgnoreCase));
            m_profile.Save();
        }
    }
}
