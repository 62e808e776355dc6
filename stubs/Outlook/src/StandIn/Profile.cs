// Stand-in for Outlook: a mail profile. It lists profiles in the registry as Outlook does and keeps one store per
// profile in memory, read from and saved to the store's file.
namespace Microsoft.Office.Interop.Outlook.StandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization.Formatters.Binary;
    using Microsoft.Win32;

    public class Profile
    {
        /// <summary>The Outlook version the stand-in registers as (Outlook.Application.16).</summary>
        public const string Version = "16.0";

        public const string ProfilesKey = @"Software\Microsoft\Office\" + Version + @"\Outlook\Profiles";

        private static readonly Dictionary<string, Profile> s_open = new Dictionary<string, Profile>(StringComparer.OrdinalIgnoreCase);

        /// <summary>One lock for every change of every store, taken around reads that walk the lists too.</summary>
        public static readonly object Sync = new object();

        private readonly Dictionary<string, FolderData> m_folders = new Dictionary<string, FolderData>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ItemData> m_items = new Dictionary<string, ItemData>(StringComparer.OrdinalIgnoreCase);

        public string Name { get; private set; }

        public string FilePath { get; private set; }

        public StoreData Data { get; private set; }

        /// <summary>Work offline; kept in the store, so Outlook starts in the state it was left in.</summary>
        public bool Offline
        {
            get { return Data.Offline; }
            set { Data.Offline = value; Save(); }
        }

        /// <summary>Raised after any item or folder change, so the session object can raise the object model events.</summary>
        public ApplicationClass Application { get; internal set; }

        private Profile(string name, string filePath, StoreData data)
        {
            Name = name;
            FilePath = filePath;
            Data = data;
            Index(data.Root);
        }

        /// <summary>The profile Outlook starts with: the registry's DefaultProfile, else the only or first profile.</summary>
        public static string DefaultProfileName()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(ProfilesKey))
            {
                if (key == null)
                {
                    return null;
                }
                var name = key.GetValue("DefaultProfile") as string;
                if (!string.IsNullOrEmpty(name) && key.GetSubKeyNames().Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    return name;
                }
                return key.GetSubKeyNames().FirstOrDefault();
            }
        }

        /// <summary>Opens a profile's store, once per process: every caller gets the same store.</summary>
        public static Profile Open(string name)
        {
            lock (Sync)
            {
                Profile profile;
                if (s_open.TryGetValue(name, out profile))
                {
                    return profile;
                }
                string path;
                using (var key = Registry.CurrentUser.OpenSubKey(ProfilesKey + "\\" + name))
                {
                    path = key?.GetValue("StoreFile") as string;
                }
                if (path == null)
                {
                    throw new COMException(string.Format("The profile '{0}' does not exist.", name));
                }
                StoreData data;
                if (File.Exists(path))
                {
                    using (var stream = File.OpenRead(path))
                    {
                        data = (StoreData)new BinaryFormatter().Deserialize(stream);
                    }
                }
                else
                {
                    data = NewStore(name, Path.GetFileNameWithoutExtension(path));
                }
                profile = new Profile(name, path, data);
                s_open[name] = profile;
                profile.Save();
                return profile;
            }
        }

        /// <summary>Creates (or replaces) a profile with an empty store named displayName and makes it the default.</summary>
        public static Profile Create(string name, string displayName, bool makeDefault)
        {
            lock (Sync)
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Outlook");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, displayName + ".pst");
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                using (var key = Registry.CurrentUser.CreateSubKey(ProfilesKey + "\\" + name))
                {
                    key.SetValue("StoreFile", path);
                }
                if (makeDefault)
                {
                    using (var key = Registry.CurrentUser.CreateSubKey(ProfilesKey))
                    {
                        key.SetValue("DefaultProfile", name);
                    }
                }
                s_open.Remove(name);
                var profile = new Profile(name, path, NewStore(name, displayName));
                s_open[name] = profile;
                profile.Save();
                return profile;
            }
        }

        private static StoreData NewStore(string profileName, string displayName)
        {
            var data = new StoreData { ProfileName = profileName, DisplayName = displayName, StoreID = "0000000038A1BB1005E5101AA1BB08002B2A56C20000" + Guid.NewGuid().ToString("N").ToUpperInvariant() };
            data.Root = new FolderData();
            data.Root.Name = displayName;
            data.Root.EntryID = NewEntryID(data);
            foreach (var folder in DefaultFolders)
            {
                var sub = new FolderData { Parent = data.Root };
                sub.Name = folder.Item2;
                sub.ContainerClass = folder.Item3;
                sub.EntryID = NewEntryID(data);
                sub.Props.Set("oom:DefaultFolder", (int)folder.Item1);
                data.Root.Folders.Add(sub);
            }
            return data;
        }

        internal static readonly Tuple<OlDefaultFolders, string, string>[] DefaultFolders =
        {
            Tuple.Create(OlDefaultFolders.olFolderInbox, "Inbox", "IPF.Note"),
            Tuple.Create(OlDefaultFolders.olFolderDrafts, "Drafts", "IPF.Note"),
            Tuple.Create(OlDefaultFolders.olFolderSentMail, "Sent Items", "IPF.Note"),
            Tuple.Create(OlDefaultFolders.olFolderDeletedItems, "Deleted Items", "IPF.Note"),
            Tuple.Create(OlDefaultFolders.olFolderOutbox, "Outbox", "IPF.Note"),
            Tuple.Create(OlDefaultFolders.olFolderJunk, "Junk E-mail", "IPF.Note"),
            Tuple.Create(OlDefaultFolders.olFolderCalendar, "Calendar", "IPF.Appointment"),
            Tuple.Create(OlDefaultFolders.olFolderContacts, "Contacts", "IPF.Contact"),
            Tuple.Create(OlDefaultFolders.olFolderJournal, "Journal", "IPF.Journal"),
            Tuple.Create(OlDefaultFolders.olFolderNotes, "Notes", "IPF.StickyNote"),
            Tuple.Create(OlDefaultFolders.olFolderTasks, "Tasks", "IPF.Task"),
            Tuple.Create(OlDefaultFolders.olFolderRssFeeds, "RSS Feeds", "IPF.Note.OutlookHomepage"),
        };

        /// <summary>A new EntryID: the store's long form, with a serial number at the end.</summary>
        internal static string NewEntryID(StoreData data)
        {
            return "00000000" + data.StoreID.Substring(data.StoreID.Length - 32) + (data.NextId++).ToString("X8");
        }

        internal string NewEntryID()
        {
            return NewEntryID(Data);
        }

        private void Index(FolderData folder)
        {
            m_folders[folder.EntryID] = folder;
            foreach (var item in folder.Items)
            {
                item.Parent = folder;
                m_items[item.EntryID] = item;
            }
            foreach (var sub in folder.Folders)
            {
                sub.Parent = folder;
                Index(sub);
            }
        }

        private void Unindex(FolderData folder)
        {
            m_folders.Remove(folder.EntryID);
            folder.Items.ForEach(i => m_items.Remove(i.EntryID));
            folder.Folders.ForEach(Unindex);
        }

        public FolderData FindFolder(string entryId)
        {
            FolderData folder;
            lock (Sync)
            {
                return entryId != null && m_folders.TryGetValue(entryId, out folder) ? folder : null;
            }
        }

        public ItemData FindItem(string entryId)
        {
            ItemData item;
            lock (Sync)
            {
                return entryId != null && m_items.TryGetValue(entryId, out item) ? item : null;
            }
        }

        public FolderData DefaultFolder(OlDefaultFolders type)
        {
            lock (Sync)
            {
                return Data.Root.Folders.FirstOrDefault(f => f.Props.Get<int>("oom:DefaultFolder") == (int)type);
            }
        }

        /// <summary>A folder by path below the store's root, "Inbox/Sub" (or "/Inbox/Sub"); "" or "/" is the root.</summary>
        public FolderData FolderByPath(string path)
        {
            lock (Sync)
            {
                var folder = Data.Root;
                foreach (var part in path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    folder = folder?.Folders.FirstOrDefault(f => string.Equals(f.Name, part, StringComparison.OrdinalIgnoreCase));
                }
                return folder;
            }
        }

        public static string PathOf(FolderData folder)
        {
            return folder.Parent == null ? "" : PathOf(folder.Parent) + "/" + folder.Name;
        }

        /// <summary>Writes the whole store to its file.</summary>
        public void Save()
        {
            // The whole store is rewritten with BinaryFormatter on every change here, and Open
            // reads it back the same way, so the .pst file holds a .NET serialized object graph,
            // not Outlook's own personal folders file format; a real Outlook data file will not
            // load here.
            lock (Sync)
            {
                string temp = FilePath + ".tmp";
                using (var stream = File.Create(temp))
                {
                    new BinaryFormatter().Serialize(stream, Data);
                }
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }
                File.Move(temp, FilePath);
            }
        }

        // Changes to the store. Each keeps the index, saves the file and returns what the events need.

        internal void AddItem(FolderData folder, ItemData item)
        {
            lock (Sync)
            {
                item.EntryID = NewEntryID();
                item.Parent = folder;
                folder.Items.Add(item);
                m_items[item.EntryID] = item;
                Save();
            }
        }

        internal void RemoveItem(ItemData item)
        {
            lock (Sync)
            {
                item.Parent.Items.Remove(item);
                m_items.Remove(item.EntryID);
                Save();
            }
        }

        internal void AddFolder(FolderData parent, FolderData folder)
        {
            lock (Sync)
            {
                folder.Parent = parent;
                parent.Folders.Add(folder);
                AssignIds(folder);
                Index(folder);
                Save();
            }
        }

        private void AssignIds(FolderData folder)
        {
            if (folder.EntryID == null)
            {
                folder.EntryID = NewEntryID();
            }
            folder.Items.ForEach(i => { if (i.EntryID == null) { i.EntryID = NewEntryID(); } i.Parent = folder; });
            folder.Folders.ForEach(AssignIds);
        }

        internal void RemoveFolder(FolderData folder)
        {
            lock (Sync)
            {
                folder.Parent.Folders.Remove(folder);
                Unindex(folder);
                Save();
            }
        }

        /// <summary>Whether folder lies inside (or is) ancestor.</summary>
        internal static bool IsInside(FolderData folder, FolderData ancestor)
        {
            for (var f = folder; f != null; f = f.Parent)
            {
                if (f == ancestor)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
