// Stand-in for Outlook: the application, its session (NameSpace), the store, the explorer with its navigation pane,
// inspectors, rules, categories and accounts.
namespace Microsoft.Office.Interop.Outlook
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using Microsoft.Office.Interop.Outlook.StandIn;

    /// <summary>The application over one profile (the default profile unless one is named).</summary>
    public class ApplicationClass : Application
    {
        public ApplicationClass()
            : this(Profile.DefaultProfileName() ?? throw new COMException("There is no mail profile. Create one with /importprf."))
        {
        }

        public ApplicationClass(string profileName)
        {
            Profile = StandIn.Profile.Open(profileName);
            Profile.Application = this;
            NameSpace = new NameSpaceImpl(Profile, this);
            Explorer = new ExplorerImpl(Profile);
        }

        public Profile Profile { get; private set; }

        public NameSpaceImpl NameSpace { get; private set; }

        public ExplorerImpl Explorer { get; private set; }

        internal InspectorImpl Inspector { get; set; }

        /// <summary>Set by Quit: the program doing Outlook's part then shuts down.</summary>
        public bool QuitRequested { get; private set; }

        public event ApplicationEvents_11_ItemSendEventHandler ItemSend;

        public event ApplicationEvents_11_NewMailExEventHandler NewMailEx;

        public event ApplicationEvents_11_StartupEventHandler Startup;

        event ApplicationEvents_11_QuitEventHandler ApplicationEvents_11_Event.Quit
        {
            add { m_quit += value; }
            remove { m_quit -= value; }
        }

        private ApplicationEvents_11_QuitEventHandler m_quit;

        /// <summary>The handlers of Inspectors.NewInspector, whichever Inspectors object they were added on.</summary>
        internal InspectorsEvents_NewInspectorEventHandler NewInspector;

        /// <summary>Raises ItemSend; true when a handler cancels the send.</summary>
        internal bool RaiseItemSend(object item)
        {
            bool cancel = false;
            ItemSend?.Invoke(item, ref cancel);
            return cancel;
        }

        public void RaiseNewMailEx(IEnumerable<string> entryIds)
        {
            NewMailEx?.Invoke(string.Join(",", entryIds));
        }

        public void RaiseStartup()
        {
            Startup?.Invoke();
        }

        public void RaiseQuit()
        {
            m_quit?.Invoke();
        }

        public Application Application
        {
            get { return this; }
        }

        public NameSpace Session
        {
            get { return NameSpace; }
        }

        public string Name
        {
            get { return "Outlook"; }
        }

        public string Version
        {
            // A fixed version is reported here, ending in .0.0, where Outlook reports the build
            // that is installed.
            get { return StandIn.Profile.Version + ".0.0"; }
        }

        public string ProductCode
        {
            get { return "{00000000-0000-0000-0000-000000000000}"; }
        }

        public Explorers Explorers
        {
            get { return new ExplorersImpl(Explorer); }
        }

        public Inspectors Inspectors
        {
            get { return new InspectorsImpl(this); }
        }

        /// <summary>The system's time zones; the current one is the machine's.</summary>
        public TimeZones TimeZones
        {
            get { return new TimeZonesImpl(); }
        }

        public Explorer ActiveExplorer()
        {
            return Explorer;
        }

        public Inspector ActiveInspector()
        {
            return Inspector;
        }

        public object ActiveWindow()
        {
            return (object)Inspector ?? Explorer;
        }

        /// <summary>A new unsaved item in the default folder of its kind (mail and posts in Drafts).</summary>
        public object CreateItem(OlItemType ItemType)
        {
            var kind = ItemType == OlItemType.olAppointmentItem ? OlDefaultFolders.olFolderCalendar
                : ItemType == OlItemType.olContactItem || ItemType == OlItemType.olDistributionListItem ? OlDefaultFolders.olFolderContacts
                : ItemType == OlItemType.olTaskItem ? OlDefaultFolders.olFolderTasks
                : ItemType == OlItemType.olJournalItem ? OlDefaultFolders.olFolderJournal
                : ItemType == OlItemType.olNoteItem ? OlDefaultFolders.olFolderNotes
                : OlDefaultFolders.olFolderDrafts;
            return NameSpace.GetDefaultFolder(kind).Items.Add(ItemType);
        }

        /// <summary>
        /// The Type argument is ignored here and the one session is returned for any text; Outlook
        /// supports only "MAPI".
        /// </summary>
        public NameSpace GetNamespace(string Type)
        {
            return NameSpace;
        }

        /// <summary>
        /// Quit only sets QuitRequested here; it closes no window and does not raise the Quit
        /// event, which only RaiseQuit raises. In Outlook, Quit closes the application.
        /// </summary>
        public void Quit()
        {
            QuitRequested = true;
        }
    }
}

namespace Microsoft.Office.Interop.Outlook.StandIn
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;

    public class NameSpaceImpl : NameSpace
    {
        private readonly Profile m_profile;
        private readonly ApplicationClass m_application;

        public NameSpaceImpl(Profile profile, ApplicationClass application)
        {
            m_profile = profile;
            m_application = application;
        }

        public event NameSpaceEvents_OfflineChangeEventHandler OfflineChange;

        /// <summary>Goes offline or online and raises OfflineChange when the state changes.</summary>
        public void SetOffline(bool offline)
        {
            if (m_profile.Offline != offline)
            {
                m_profile.Offline = offline;
                OfflineChange?.Invoke(offline);
            }
        }

        public Application Application
        {
            get { return m_application; }
        }

        public string CurrentProfileName
        {
            get { return m_profile.Name; }
        }

        public Recipient CurrentUser
        {
            get
            {
                var account = m_profile.Data.Accounts.FirstOrDefault();
                var bag = new PropertyBag();
                bag.Set(PropertyBag.Key("Name"), account?.UserDisplayName ?? m_profile.Name);
                bag.Set(PropertyBag.Key("Address"), account?.EmailAddress);
                return new RecipientImpl(null, bag);
            }
        }

        public Store DefaultStore
        {
            get { return new StoreImpl(m_profile); }
        }

        public Stores Stores
        {
            get { return new StoresImpl(m_profile); }
        }

        public Folders Folders
        {
            get { return new FoldersImpl(m_profile, null); }
        }

        public Accounts Accounts
        {
            get { return new AccountsImpl(m_profile); }
        }

        public Categories Categories
        {
            get { return new CategoriesImpl(m_profile); }
        }

        public bool Offline
        {
            get { return m_profile.Offline; }
        }

        public string Type
        {
            get { return "MAPI"; }
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            var folder = m_profile.DefaultFolder(FolderType);
            if (folder == null)
            {
                throw new COMException("The attempted operation failed. An object could not be found.");
            }
            return FolderImpl.Of(m_profile, folder);
        }

        /// <summary>
        /// EntryIDStore is ignored here and only this profile's single store is searched, where
        /// Outlook uses it to pick the store to open the folder from.
        /// </summary>
        public MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null)
        {
            var folder = m_profile.FindFolder(EntryIDFolder);
            if (folder == null)
            {
                throw new COMException("The attempted operation failed. An object could not be found.", unchecked((int)0x8004010F));
            }
            return FolderImpl.Of(m_profile, folder);
        }

        /// <summary>The item with that EntryID, opened as the type its message class says.</summary>
        public object GetItemFromID(string EntryIDItem, object EntryIDStore = null)
        {
            var item = m_profile.FindItem(EntryIDItem);
            if (item == null)
            {
                throw new COMException("The attempted operation failed. An object could not be found.", unchecked((int)0x8004010F));
            }
            return ItemBase.Wrap(m_profile, item);
        }

        public Store GetStoreFromID(string ID)
        {
            if (!string.Equals(ID, m_profile.Data.StoreID, StringComparison.OrdinalIgnoreCase))
            {
                throw new COMException("The attempted operation failed. An object could not be found.");
            }
            return new StoreImpl(m_profile);
        }

        public Recipient CreateRecipient(string RecipientName)
        {
            var data = new ItemData();
            return new RecipientImpl(null, RecipientsImpl.AddTo(data, RecipientName));
        }

        /// <summary>
        /// Logon and Logoff do nothing here and every argument, the profile name included, is
        /// ignored: the session is already bound to the profile ApplicationClass opened. In
        /// Outlook, Logon logs on to the named profile.
        /// </summary>
        public void Logon(object Profile = null, object Password = null, object ShowDialog = null, object NewSession = null)
        {
        }

        public void Logoff()
        {
        }
    }

    public class StoreImpl : Store
    {
        private readonly Profile m_profile;

        public StoreImpl(Profile profile)
        {
            m_profile = profile;
        }

        public string DisplayName
        {
            get { return m_profile.Data.Root.Name; }
        }

        public string StoreID
        {
            get { return m_profile.Data.StoreID; }
        }

        public string FilePath
        {
            get { return m_profile.FilePath; }
        }

        /// <summary>
        /// Always true here, where Outlook gives false for an Exchange mailbox store.
        /// </summary>
        public bool IsDataFileStore
        {
            get { return true; }
        }

        public bool IsOpen
        {
            get { return true; }
        }

        /// <summary>The store's properties: its ids and its special folders' EntryIDs; others on the root folder.</summary>
        public PropertyAccessor PropertyAccessor
        {
            get
            {
                return new PropertyAccessorImpl(m_profile.Data.Root.Props, key =>
                    key == "tag:0FFF" ? PropertyAccessorImpl.HexToBytes(m_profile.Data.StoreID)
                    : key == "tag:35E0" ? PropertyAccessorImpl.HexToBytes(m_profile.Data.Root.EntryID)
                    : key == "tag:35E4" ? PropertyAccessorImpl.HexToBytes(m_profile.DefaultFolder(OlDefaultFolders.olFolderSentMail).EntryID)
                    : key == "tag:35E3" ? PropertyAccessorImpl.HexToBytes(m_profile.DefaultFolder(OlDefaultFolders.olFolderDeletedItems).EntryID)
                    : key == "tag:35E2" ? PropertyAccessorImpl.HexToBytes(m_profile.DefaultFolder(OlDefaultFolders.olFolderOutbox).EntryID)
                    : key == "tag:3001" ? (object)m_profile.Data.Root.Name
                    : null);
            }
        }

        public MAPIFolder GetRootFolder()
        {
            return FolderImpl.Of(m_profile, m_profile.Data.Root);
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            return m_profile.Application.Session.GetDefaultFolder(FolderType);
        }

        public Rules GetRules()
        {
            return new RulesImpl(m_profile);
        }
    }

    public class StoresImpl : Stores
    {
        private readonly Profile m_profile;

        public StoresImpl(Profile profile)
        {
            m_profile = profile;
        }

        /// <summary>
        /// Always one store here, and every index, in range or not, gives it; Outlook's Stores
        /// lists each store of the profile and fails on an index out of range.
        /// </summary>
        public int Count
        {
            get { return 1; }
        }

        public Store this[object Index]
        {
            get { return new StoreImpl(m_profile); }
        }

        public IEnumerator GetEnumerator()
        {
            return new object[] { new StoreImpl(m_profile) }.GetEnumerator();
        }
    }

    /// <summary>The explorer: its current folder (a switch raises BeforeFolderSwitch and FolderSwitch), selection, navigation pane.</summary>
    public class ExplorerImpl : Explorer, NavigationPane, NavigationModules
    {
        private readonly Profile m_profile;
        private readonly List<object> m_selection = new List<object>();
        private MAPIFolder m_current;

        public ExplorerImpl(Profile profile)
        {
            m_profile = profile;
        }

        public event ExplorerEvents_10_FolderSwitchEventHandler FolderSwitch;

        public event ExplorerEvents_10_BeforeFolderSwitchEventHandler BeforeFolderSwitch;

        public event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;

        public MAPIFolder CurrentFolder
        {
            get { return m_current ?? (m_current = FolderImpl.Of(m_profile, m_profile.DefaultFolder(OlDefaultFolders.olFolderInbox) ?? m_profile.Data.Root)); }
            set { SwitchTo(value); }
        }

        internal void SwitchTo(MAPIFolder folder)
        {
            bool cancel = false;
            BeforeFolderSwitch?.Invoke(folder, ref cancel);
            if (cancel)
            {
                return;
            }
            m_current = folder;
            ClearSelection();
            FolderSwitch?.Invoke();
        }

        public NavigationPane NavigationPane
        {
            get { return this; }
        }

        public Selection Selection
        {
            get { return new SelectionImpl(m_selection.ToList()); }
        }

        public void AddToSelection(object Item)
        {
            m_selection.Add(Item);
            SelectionChange?.Invoke();
        }

        public void ClearSelection()
        {
            m_selection.Clear();
            SelectionChange?.Invoke();
        }

        /// <summary>The user clicks items: they become the selection, with one SelectionChange.</summary>
        public void Select(IEnumerable<object> items)
        {
            m_selection.Clear();
            m_selection.AddRange(items);
            SelectionChange?.Invoke();
        }

        /// <summary>
        /// Close and Display do nothing here, where Outlook closes the explorer window or shows it.
        /// </summary>
        public void Close()
        {
        }

        public void Display()
        {
        }

        public void SelectFolder(MAPIFolder Folder)
        {
            SwitchTo(Folder);
        }

        // Navigation pane: one mail module with the Favorites and My Folders groups, and a module of each other kind.

        public NavigationModule CurrentModule { get; set; }

        public NavigationModules Modules
        {
            get { return this; }
        }

        private static readonly OlNavigationModuleType[] s_modules =
        {
            OlNavigationModuleType.olModuleMail, OlNavigationModuleType.olModuleCalendar, OlNavigationModuleType.olModuleContacts,
            OlNavigationModuleType.olModuleTasks, OlNavigationModuleType.olModuleNotes, OlNavigationModuleType.olModuleFolderList,
            OlNavigationModuleType.olModuleShortcuts, OlNavigationModuleType.olModuleJournal,
        };

        public int Count
        {
            get { return s_modules.Length; }
        }

        public NavigationModule this[object Index]
        {
            get { return GetNavigationModule(s_modules[Convert.ToInt32(Index) - 1]); }
        }

        public NavigationModule GetNavigationModule(OlNavigationModuleType ModuleType)
        {
            return new NavigationModuleImpl(m_profile, ModuleType);
        }

        public IEnumerator GetEnumerator()
        {
            return s_modules.Select(m => (object)GetNavigationModule(m)).GetEnumerator();
        }
    }

    public class ExplorersImpl : Explorers
    {
        private readonly Explorer m_explorer;

        public ExplorersImpl(Explorer explorer)
        {
            m_explorer = explorer;
        }

        /// <summary>
        /// Always one explorer here, and the indexer ignores its argument, where Outlook counts
        /// each open explorer window.
        /// </summary>
        public int Count
        {
            get { return 1; }
        }

        public Explorer this[object Index]
        {
            get { return m_explorer; }
        }

        public IEnumerator GetEnumerator()
        {
            return new object[] { m_explorer }.GetEnumerator();
        }
    }

    public class InspectorsImpl : Inspectors
    {
        private readonly ApplicationClass m_application;

        public InspectorsImpl(ApplicationClass application)
        {
            m_application = application;
        }

        /// <summary>
        /// At most one inspector is kept here, the last one set on the application, where Outlook
        /// counts each open inspector window.
        /// </summary>
        public int Count
        {
            get { return m_application.Inspector == null ? 0 : 1; }
        }

        public Inspector this[object Index]
        {
            get { return m_application.Inspector; }
        }

        public Inspector Add(object Item)
        {
            ((ItemBase)Item).Display();
            return m_application.Inspector;
        }

        public event InspectorsEvents_NewInspectorEventHandler NewInspector
        {
            add { m_application.NewInspector += value; }
            remove { m_application.NewInspector -= value; }
        }

        public IEnumerator GetEnumerator()
        {
            return (m_application.Inspector == null ? new object[0] : new object[] { m_application.Inspector }).GetEnumerator();
        }
    }

    public class SelectionImpl : Selection
    {
        private readonly List<object> m_items;

        public SelectionImpl(List<object> items)
        {
            m_items = items;
        }

        public int Count
        {
            get { return m_items.Count; }
        }

        public object this[object Index]
        {
            get { return m_items[Convert.ToInt32(Index) - 1]; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_items.GetEnumerator();
        }
    }

    public class NavigationModuleImpl : MailModule, NavigationModule, NavigationGroups
    {
        private readonly Profile m_profile;

        public NavigationModuleImpl(Profile profile, OlNavigationModuleType type)
        {
            m_profile = profile;
            NavigationModuleType = type;
        }

        public string Name
        {
            get { return NavigationModuleType.ToString().Substring("olModule".Length); }
        }

        public OlNavigationModuleType NavigationModuleType { get; private set; }

        /// <summary>
        /// The setter ignores its value here and every module stays visible, where Outlook hides or
        /// shows the module.
        /// </summary>
        public bool Visible
        {
            get { return true; }
            set { }
        }

        public NavigationGroups NavigationGroups
        {
            get { return this; }
        }

        public int Count
        {
            get { return 2; }
        }

        public NavigationGroup this[object Index]
        {
            get { return GetDefaultNavigationGroup(Convert.ToInt32(Index) == 1 ? OlGroupType.olFavoriteFolders : OlGroupType.olMyFoldersGroup); }
        }

        public NavigationGroup GetDefaultNavigationGroup(OlGroupType DefaultFolderGroup)
        {
            return new NavigationGroupImpl(m_profile, DefaultFolderGroup);
        }

        public IEnumerator GetEnumerator()
        {
            return new object[] { this[1], this[2] }.GetEnumerator();
        }
    }

    /// <summary>A navigation group: Favorites holds the folders added to it (kept in the store), My Folders the top folders.</summary>
    public class NavigationGroupImpl : NavigationGroup, NavigationFolders
    {
        private readonly Profile m_profile;

        public NavigationGroupImpl(Profile profile, OlGroupType type)
        {
            m_profile = profile;
            GroupType = type;
        }

        public string Name
        {
            get { return GroupType == OlGroupType.olFavoriteFolders ? "Favorites" : "My Folders"; }
        }

        public OlGroupType GroupType { get; private set; }

        public NavigationFolders NavigationFolders
        {
            get { return this; }
        }

        private List<FolderData> Folders
        {
            get
            {
                return GroupType == OlGroupType.olFavoriteFolders
                    ? m_profile.Data.Favorites.Select(m_profile.FindFolder).Where(f => f != null).ToList()
                    : m_profile.Data.Root.Folders.ToList();
            }
        }

        public int Count
        {
            get { return Folders.Count; }
        }

        public NavigationFolder this[object Index]
        {
            get { return new NavigationFolderImpl(FolderImpl.Of(m_profile, Folders[Convert.ToInt32(Index) - 1])); }
        }

        /// <summary>
        /// For the My Folders group, nothing is added here; the group always lists the top folders
        /// of the store. Only Favorites keeps added folders.
        /// </summary>
        public NavigationFolder Add(MAPIFolder Folder)
        {
            if (GroupType == OlGroupType.olFavoriteFolders && !m_profile.Data.Favorites.Contains(Folder.EntryID))
            {
                m_profile.Data.Favorites.Add(Folder.EntryID);
                m_profile.Save();
            }
            return new NavigationFolderImpl(Folder);
        }

        public void Remove(NavigationFolder RemovableFolder)
        {
            m_profile.Data.Favorites.Remove(RemovableFolder.Folder.EntryID);
            m_profile.Save();
        }

        public IEnumerator GetEnumerator()
        {
            return Folders.Select(f => (object)new NavigationFolderImpl(FolderImpl.Of(m_profile, f))).GetEnumerator();
        }
    }

    public class NavigationFolderImpl : NavigationFolder
    {
        public NavigationFolderImpl(MAPIFolder folder)
        {
            Folder = folder;
        }

        public string DisplayName
        {
            get { return Folder.Name; }
        }

        public MAPIFolder Folder { get; private set; }
    }

    public class RulesImpl : Rules
    {
        private readonly Profile m_profile;

        public RulesImpl(Profile profile)
        {
            m_profile = profile;
        }

        public int Count
        {
            get { return m_profile.Data.Rules.Count; }
        }

        public Rule this[object Index]
        {
            get
            {
                var data = Index is string ? m_profile.Data.Rules.FirstOrDefault(r => r.Name == (string)Index) : m_profile.Data.Rules[Convert.ToInt32(Index) - 1];
                return data == null ? null : new RuleImpl(m_profile, data);
            }
        }

        public Rule Create(string Name, OlRuleType RuleType)
        {
            var data = new RuleData { Name = Name, RuleType = RuleType, Enabled = true };
            m_profile.Data.Rules.Add(data);
            return new RuleImpl(m_profile, data);
        }

        public void Remove(object Index)
        {
            m_profile.Data.Rules.Remove(((RuleImpl)this[Index]).Data);
        }

        public void Save(object ShowProgress = null)
        {
            m_profile.Save();
        }

        public IEnumerator GetEnumerator()
        {
            return m_profile.Data.Rules.ToList().Select(r => (object)new RuleImpl(m_profile, r)).GetEnumerator();
        }
    }

    /// <summary>A rule: messages whose subject contains a text are moved to a folder.</summary>
    public class RuleImpl : Rule
    {
        private readonly Profile m_profile;

        public RuleImpl(Profile profile, RuleData data)
        {
            m_profile = profile;
            Data = data;
        }

        public RuleData Data { get; private set; }

        public bool Enabled
        {
            get { return Data.Enabled; }
            set { Data.Enabled = value; }
        }

        public string Name
        {
            get { return Data.Name; }
            set { Data.Name = value; }
        }

        public OlRuleType RuleType
        {
            get { return Data.RuleType; }
        }

        /// <summary>Runs the rule over the messages of Folder (the Inbox when none is given).</summary>
        public void Execute(object ShowProgress = null, object Folder = null, object IncludeSubfolders = null, object RuleExecuteOption = null)
        {
            var dest = m_profile.FindFolder(Data.MoveToFolderEntryID);
            var folder = (Folder as FolderImpl)?.Data ?? m_profile.DefaultFolder(OlDefaultFolders.olFolderInbox);
            var option = RuleExecuteOption is OlRuleExecuteOption ? (OlRuleExecuteOption)RuleExecuteOption : OlRuleExecuteOption.olRuleExecuteAllMessages;
            if (dest == null || dest == folder)
            {
                return;
            }
            foreach (var data in folder.Items.ToList())
            {
                var item = ItemBase.Wrap(m_profile, data);
                bool unread = item.UnRead;
                if ((option == OlRuleExecuteOption.olRuleExecuteReadMessages && unread) || (option == OlRuleExecuteOption.olRuleExecuteUnreadMessages && !unread))
                {
                    continue;
                }
                if ((item.Subject ?? "").IndexOf(Data.SubjectContains ?? "", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    item.MoveTo(dest);
                }
            }
        }
    }

    public class CategoriesImpl : Categories
    {
        private readonly Profile m_profile;

        public CategoriesImpl(Profile profile)
        {
            m_profile = profile;
        }

        public int Count
        {
            get { return m_profile.Data.Categories.Count; }
        }

        public Category this[object Index]
        {
            get
            {
                var data = Index is string ? m_profile.Data.Categories.FirstOrDefault(c => string.Equals(c.Name, (string)Index, StringComparison.OrdinalIgnoreCase)) : m_profile.Data.Categories[Convert.ToInt32(Index) - 1];
                return data == null ? null : new CategoryImpl(m_profile, data);
            }
        }

        public Category Add(string Name, object Color = null, object ShortcutKey = null)
        {
            if (this[Name] != null)
            {
                throw new COMException(string.Format("A category named {0} already exists.", Name));
            }
            var data = new CategoryData { Name = Name, Color = Color is OlCategoryColor || Color is int ? (OlCategoryColor)Convert.ToInt32(Color) : OlCategoryColor.olCategoryColorNone, CategoryID = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}" };
            m_profile.Data.Categories.Add(data);
            m_profile.Save();
            return new CategoryImpl(m_profile, data);
        }

        public void Remove(object Index)
        {
            var category = (CategoryImpl)this[Index];
            if (category != null)
            {
                m_profile.Data.Categories.Remove(category.Data);
                m_profile.Save();
            }
        }

        public IEnumerator GetEnumerator()
        {
            return m_profile.Data.Categories.ToList().Select(c => (object)new CategoryImpl(m_profile, c)).GetEnumerator();
        }
    }

    public class CategoryImpl : Category
    {
        private readonly Profile m_profile;

        public CategoryImpl(Profile profile, CategoryData data)
        {
            m_profile = profile;
            Data = data;
        }

        internal CategoryData Data { get; private set; }

        public string CategoryID
        {
            get { return Data.CategoryID; }
        }

        public OlCategoryColor Color
        {
            get { return Data.Color; }
            set { Data.Color = value; m_profile.Save(); }
        }

        public string Name
        {
            get { return Data.Name; }
            set { Data.Name = value; m_profile.Save(); }
        }
    }

    public class AccountsImpl : Accounts
    {
        private readonly Profile m_profile;

        public AccountsImpl(Profile profile)
        {
            m_profile = profile;
        }

        public int Count
        {
            get { return m_profile.Data.Accounts.Count; }
        }

        public Account this[object Index]
        {
            get { return new AccountImpl(m_profile, m_profile.Data.Accounts[Convert.ToInt32(Index) - 1]); }
        }

        public IEnumerator GetEnumerator()
        {
            return m_profile.Data.Accounts.ToList().Select(a => (object)new AccountImpl(m_profile, a)).GetEnumerator();
        }
    }

    public class AccountImpl : Account
    {
        private readonly Profile m_profile;
        private readonly OutlookAccountManager.MailAccount m_account;

        public AccountImpl(Profile profile, OutlookAccountManager.MailAccount account)
        {
            m_profile = profile;
            m_account = account;
        }

        /// <summary>
        /// Only IMAP4 and POP3 are told apart here; any other type gives olOtherAccount, where
        /// Outlook also reports Exchange, HTTP and Exchange ActiveSync accounts by their own types.
        /// </summary>
        public OlAccountType AccountType
        {
            get { return m_account.AccountType == "IMAP4" ? OlAccountType.olImap : m_account.AccountType == "POP3" ? OlAccountType.olPop3 : OlAccountType.olOtherAccount; }
        }

        public string DisplayName
        {
            get { return m_account.AccountName; }
        }

        public string SmtpAddress
        {
            get { return m_account.EmailAddress; }
        }

        public string UserName
        {
            get { return m_account.POP3Name; }
        }

        public Store DeliveryStore
        {
            get { return new StoreImpl(m_profile); }
        }
    }
}
