// Stand-in for Outlook: the object model interfaces the add-in calls, shaped as in Outlook's interop
// assembly (an interface _X with the members, X adding its events). Implemented by the classes in Store/.
namespace Microsoft.Office.Interop.Outlook
{
    using System;

    /// <summary>
    /// Describes the object graph the add-in walks. Application gives a NameSpace, which yields
    /// stores, default folders and items by entry ID. A MAPIFolder gives its Folders, its Items and
    /// a Table, and Items hands back each item as object, whose Class tells which item interface to
    /// cast it to. Items.Find and GetFirst start a walk that FindNext and GetNext continue. A Table
    /// is read with GetNextRow until EndOfTable, and MoveToStart begins it again. Inside this
    /// namespace the names Exception and TimeZone mean these interfaces, not the System types.
    /// </summary>
    public interface _Application
    {
        Application Application { get; }
        NameSpace Session { get; }
        string Name { get; }
        string Version { get; }
        string ProductCode { get; }
        Explorers Explorers { get; }
        Inspectors Inspectors { get; }
        TimeZones TimeZones { get; }
        Explorer ActiveExplorer();
        Inspector ActiveInspector();
        object ActiveWindow();
        object CreateItem(OlItemType ItemType);
        NameSpace GetNamespace(string Type);
        void Quit();
    }

    /// <summary>new Application() opens the default profile, as starting Outlook does (ApplicationClass).</summary>
    [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.Guid("00063001-0000-0000-C000-000000000046"), System.Runtime.InteropServices.CoClass(typeof(ApplicationClass))]
    public interface Application : _Application, ApplicationEvents_11_Event
    {
    }

    public interface _NameSpace
    {
        Application Application { get; }
        string CurrentProfileName { get; }
        Recipient CurrentUser { get; }
        Store DefaultStore { get; }
        Stores Stores { get; }
        Folders Folders { get; }
        Accounts Accounts { get; }
        Categories Categories { get; }
        bool Offline { get; }
        string Type { get; }
        MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);
        MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null);
        object GetItemFromID(string EntryIDItem, object EntryIDStore = null);
        Store GetStoreFromID(string ID);
        Recipient CreateRecipient(string RecipientName);
        void Logon(object Profile = null, object Password = null, object ShowDialog = null, object NewSession = null);
        void Logoff();
    }

    /// <summary>
    /// Outlook's NameSpace raises OptionsPagesAdd and AutoDiscoverComplete; this stub's NameSpace
    /// offers neither, only OfflineChange.
    /// </summary>
    public interface NameSpace : _NameSpace, NameSpaceEvents_Event
    {
    }

    public interface _Store
    {
        string DisplayName { get; }
        string StoreID { get; }
        string FilePath { get; }
        bool IsDataFileStore { get; }
        bool IsOpen { get; }
        PropertyAccessor PropertyAccessor { get; }
        MAPIFolder GetRootFolder();
        MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);
        Rules GetRules();
    }

    public interface Store : _Store
    {
    }

    public interface _Stores : System.Collections.IEnumerable
    {
        int Count { get; }
        Store this[object Index] { get; }
    }

    public interface Stores : _Stores
    {
    }

    public interface MAPIFolder
    {
        Application Application { get; }
        NameSpace Session { get; }
        object Parent { get; }
        string AddressBookName { get; set; }
        View CurrentView { get; }
        OlItemType DefaultItemType { get; }
        string DefaultMessageClass { get; }
        string Description { get; set; }
        string EntryID { get; }
        string FolderPath { get; }
        Folders Folders { get; }
        string FullFolderPath { get; }
        Items Items { get; }
        string Name { get; set; }
        bool ShowAsOutlookAB { get; set; }
        string StoreID { get; }
        Store Store { get; }
        int UnReadItemCount { get; }
        UserDefinedProperties UserDefinedProperties { get; }
        Views Views { get; }
        PropertyAccessor PropertyAccessor { get; }
        bool InAppFolderSyncObject { get; set; }
        MAPIFolder CopyTo(MAPIFolder DestinationFolder);
        void Delete();
        void Display();
        Explorer GetExplorer(object DisplayMode = null);
        Table GetTable(object Filter = null, object TableContents = null);
        void MoveTo(MAPIFolder DestinationFolder);
    }

    public interface Folder : MAPIFolder, MAPIFolderEvents_12_Event
    {
    }

    public interface _Folders : System.Collections.IEnumerable
    {
        object Parent { get; }
        int Count { get; }
        MAPIFolder this[object Index] { get; }
        MAPIFolder Add(string Name, object Type = null);
        MAPIFolder GetFirst();
        MAPIFolder GetNext();
        void Remove(int Index);
    }

    public interface Folders : _Folders, FoldersEvents_Event
    {
    }

    public interface _Items : System.Collections.IEnumerable
    {
        object Parent { get; }
        int Count { get; }
        object this[object Index] { get; }
        bool IncludeRecurrences { get; set; }
        object Add(object Type = null);
        object Find(string Filter);
        object FindNext();
        object GetFirst();
        object GetNext();
        void Remove(int Index);
        Items Restrict(string Filter);
        void Sort(string Property, object Descending = null);
    }

    public interface Items : _Items, ItemsEvents_Event
    {
    }

    public interface _Table
    {
        Columns Columns { get; }
        bool EndOfTable { get; }
        object GetArray(int MaxRows);
        Row GetNextRow();
        int GetRowCount();
        void MoveToStart();
        Table Restrict(string Filter);
    }

    public interface Table : _Table
    {
    }

    public interface _Columns : System.Collections.IEnumerable
    {
        int Count { get; }
        Column this[object Index] { get; }
        Column Add(string Name);
        void Remove(object Index);
        void RemoveAll();
    }

    public interface Columns : _Columns
    {
    }

    public interface _Column
    {
        string Name { get; }
    }

    public interface Column : _Column
    {
    }

    public interface _Row
    {
        object this[object Index] { get; }
        object[] GetValues();
    }

    public interface Row : _Row
    {
    }

    public interface _Recipients : System.Collections.IEnumerable
    {
        int Count { get; }
        Recipient this[object Index] { get; }
        Recipient Add(string Name);
        void Remove(int Index);
        bool ResolveAll();
    }

    public interface Recipients : _Recipients
    {
    }

    public interface _Recipient
    {
        string Address { get; }
        AddressEntry AddressEntry { get; }
        string EntryID { get; }
        int Index { get; }
        OlResponseStatus MeetingResponseStatus { get; }
        string Name { get; }
        bool Resolved { get; }
        /// <summary>
        /// This is an int in this stub, whereas Outlook's interop types Recipient.TrackingStatus as
        /// OlTrackingStatus, so assigning an OlTrackingStatus value needs a cast here and not
        /// against Outlook.
        /// </summary>
        int TrackingStatus { get; set; }
        int Type { get; set; }
        PropertyAccessor PropertyAccessor { get; }
        void Delete();
        bool Resolve();
    }

    public interface Recipient : _Recipient
    {
    }

    public interface _AddressEntry
    {
        string Address { get; set; }
        string Name { get; set; }
        string Type { get; set; }
        string ID { get; }
    }

    public interface AddressEntry : _AddressEntry
    {
    }

    public interface _Attachments : System.Collections.IEnumerable
    {
        int Count { get; }
        Attachment this[object Index] { get; }
        Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null);
        void Remove(int Index);
    }

    public interface Attachments : _Attachments
    {
    }

    public interface _Attachment
    {
        object Parent { get; }
        string DisplayName { get; set; }
        string FileName { get; }
        int Index { get; }
        string PathName { get; }
        int Position { get; set; }
        int Size { get; }
        OlAttachmentType Type { get; }
        PropertyAccessor PropertyAccessor { get; }
        void Delete();
        void SaveAsFile(string Path);
    }

    public interface Attachment : _Attachment
    {
    }

    public interface _UserProperties : System.Collections.IEnumerable
    {
        int Count { get; }
        UserProperty this[object Index] { get; }
        UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null);
        UserProperty Find(string Name, object Custom = null);
        void Remove(int Index);
    }

    public interface UserProperties : _UserProperties
    {
    }

    public interface _UserProperty
    {
        string Name { get; }
        OlUserPropertyType Type { get; }
        object Value { get; set; }
        void Delete();
    }

    public interface UserProperty : _UserProperty
    {
    }

    public interface _UserDefinedProperties : System.Collections.IEnumerable
    {
        int Count { get; }
        UserDefinedProperty this[object Index] { get; }
        UserDefinedProperty Add(string Name, OlUserPropertyType Type, object DisplayFormat = null, object Formula = null);
        UserDefinedProperty Find(string Name);
        void Remove(int Index);
    }

    public interface UserDefinedProperties : _UserDefinedProperties
    {
    }

    public interface _UserDefinedProperty
    {
        string Name { get; }
        OlUserPropertyType Type { get; }
        void Delete();
    }

    public interface UserDefinedProperty : _UserDefinedProperty
    {
    }

    public interface _PropertyAccessor
    {
        object GetProperty(string SchemaName);
        void SetProperty(string SchemaName, object Value);
        void DeleteProperty(string SchemaName);
        object GetProperties(object SchemaNames);
        object SetProperties(object SchemaNames, object Values);
        string BinaryToString(object Value);
        object StringToBinary(string Value);
    }

    public interface PropertyAccessor : _PropertyAccessor
    {
    }

    public interface RecurrencePattern
    {
        int DayOfMonth { get; set; }
        OlDaysOfWeek DayOfWeekMask { get; set; }
        int Duration { get; set; }
        DateTime EndTime { get; set; }
        Exceptions Exceptions { get; }
        int Instance { get; set; }
        int Interval { get; set; }
        int MonthOfYear { get; set; }
        bool NoEndDate { get; set; }
        int Occurrences { get; set; }
        DateTime PatternEndDate { get; set; }
        DateTime PatternStartDate { get; set; }
        OlRecurrenceType RecurrenceType { get; set; }
        bool Regenerate { get; set; }
        DateTime StartTime { get; set; }
        AppointmentItem GetOccurrence(DateTime StartDate);
    }

    public interface Exceptions : System.Collections.IEnumerable
    {
        int Count { get; }
        Exception this[object Index] { get; }
    }

    public interface Exception
    {
        AppointmentItem AppointmentItem { get; }
        bool Deleted { get; }
        DateTime OriginalDate { get; }
    }

    public interface _TimeZone
    {
        string ID { get; }
        string Name { get; }
        int Bias { get; }
    }

    public interface TimeZone : _TimeZone
    {
    }

    public interface _TimeZones : System.Collections.IEnumerable
    {
        int Count { get; }
        TimeZone CurrentTimeZone { get; }
        TimeZone this[object Index] { get; }
        DateTime ConvertTime(DateTime SourceDateTime, TimeZone SourceTimeZone, TimeZone DestinationTimeZone);
    }

    public interface TimeZones : _TimeZones
    {
    }

    public interface _Explorer
    {
        MAPIFolder CurrentFolder { get; set; }
        NavigationPane NavigationPane { get; }
        Selection Selection { get; }
        void AddToSelection(object Item);
        void ClearSelection();
        void Close();
        void Display();
        void SelectFolder(MAPIFolder Folder);
    }

    public interface Explorer : _Explorer, ExplorerEvents_10_Event
    {
    }

    public interface _Explorers : System.Collections.IEnumerable
    {
        int Count { get; }
        Explorer this[object Index] { get; }
    }

    public interface Explorers : _Explorers
    {
    }

    public interface _Inspector
    {
        object CurrentItem { get; }
        void Close(OlInspectorClose SaveMode);
        void Display(object Modal = null);
    }

    public interface Inspector : _Inspector
    {
    }

    public interface _Inspectors : System.Collections.IEnumerable
    {
        int Count { get; }
        Inspector this[object Index] { get; }
        Inspector Add(object Item);
    }

    public interface Inspectors : _Inspectors, InspectorsEvents_Event
    {
    }

    public interface Selection : System.Collections.IEnumerable
    {
        int Count { get; }
        object this[object Index] { get; }
    }

    public interface _Views : System.Collections.IEnumerable
    {
        int Count { get; }
        View this[object Index] { get; }
        View Add(string Name, OlViewType ViewType, OlViewSaveOption SaveOption);
        void Remove(object Index);
    }

    public interface Views : _Views
    {
    }

    public interface _NavigationPane
    {
        NavigationModule CurrentModule { get; set; }
        NavigationModules Modules { get; }
    }

    public interface NavigationPane : _NavigationPane
    {
    }

    public interface _NavigationModules : System.Collections.IEnumerable
    {
        int Count { get; }
        NavigationModule this[object Index] { get; }
        NavigationModule GetNavigationModule(OlNavigationModuleType ModuleType);
    }

    public interface NavigationModules : _NavigationModules
    {
    }

    public interface _NavigationModule
    {
        string Name { get; }
        OlNavigationModuleType NavigationModuleType { get; }
        bool Visible { get; set; }
    }

    public interface NavigationModule : _NavigationModule
    {
    }

    public interface _MailModule : _NavigationModule
    {
        NavigationGroups NavigationGroups { get; }
    }

    public interface MailModule : _MailModule
    {
    }

    public interface _NavigationGroups : System.Collections.IEnumerable
    {
        int Count { get; }
        NavigationGroup this[object Index] { get; }
        NavigationGroup GetDefaultNavigationGroup(OlGroupType DefaultFolderGroup);
    }

    public interface NavigationGroups : _NavigationGroups
    {
    }

    public interface _NavigationGroup
    {
        string Name { get; }
        OlGroupType GroupType { get; }
        NavigationFolders NavigationFolders { get; }
    }

    public interface NavigationGroup : _NavigationGroup
    {
    }

    public interface _NavigationFolders : System.Collections.IEnumerable
    {
        int Count { get; }
        NavigationFolder this[object Index] { get; }
        NavigationFolder Add(MAPIFolder Folder);
        void Remove(NavigationFolder RemovableFolder);
    }

    public interface NavigationFolders : _NavigationFolders
    {
    }

    public interface _NavigationFolder
    {
        string DisplayName { get; }
        MAPIFolder Folder { get; }
    }

    public interface NavigationFolder : _NavigationFolder
    {
    }

    public interface _Rules : System.Collections.IEnumerable
    {
        int Count { get; }
        Rule this[object Index] { get; }
        Rule Create(string Name, OlRuleType RuleType);
        void Remove(object Index);
        void Save(object ShowProgress = null);
    }

    public interface Rules : _Rules
    {
    }

    public interface _Rule
    {
        bool Enabled { get; set; }
        string Name { get; set; }
        OlRuleType RuleType { get; }
        void Execute(object ShowProgress = null, object Folder = null, object IncludeSubfolders = null, object RuleExecuteOption = null);
    }

    public interface Rule : _Rule
    {
    }

    public interface _Categories : System.Collections.IEnumerable
    {
        int Count { get; }
        Category this[object Index] { get; }
        Category Add(string Name, object Color = null, object ShortcutKey = null);
        void Remove(object Index);
    }

    public interface Categories : _Categories
    {
    }

    public interface _Category
    {
        string CategoryID { get; }
        OlCategoryColor Color { get; set; }
        string Name { get; set; }
    }

    public interface Category : _Category
    {
    }

    public interface _Accounts : System.Collections.IEnumerable
    {
        int Count { get; }
        Account this[object Index] { get; }
    }

    public interface Accounts : _Accounts
    {
    }

    public interface _Account
    {
        OlAccountType AccountType { get; }
        string DisplayName { get; }
        string SmtpAddress { get; }
        string UserName { get; }
        Store DeliveryStore { get; }
    }

    public interface Account : _Account
    {
    }

    public interface _MailItem
    {
        Application Application { get; }
        NameSpace Session { get; }
        OlObjectClass Class { get; }
        object Parent { get; }
        Attachments Attachments { get; }
        string Body { get; set; }
        string Categories { get; set; }
        DateTime CreationTime { get; }
        string EntryID { get; }
        OlImportance Importance { get; set; }
        DateTime LastModificationTime { get; }
        object MAPIOBJECT { get; }
        string MessageClass { get; set; }
        bool Saved { get; }
        OlSensitivity Sensitivity { get; set; }
        int Size { get; }
        string Subject { get; set; }
        bool UnRead { get; set; }
        UserProperties UserProperties { get; }
        PropertyAccessor PropertyAccessor { get; }
        Inspector GetInspector { get; }
        void Close(OlInspectorClose SaveMode);
        object Copy();
        void Delete();
        void Display(object Modal = null);
        object Move(MAPIFolder DestFldr);
        void Save();
        void SaveAs(string Path, object Type = null);
        object RTFBody { get; set; }
        Recipients Recipients { get; }
        OlFlagStatus FlagStatus { get; set; }
        OlFlagIcon FlagIcon { get; set; }
        string FlagRequest { get; set; }
        DateTime FlagDueBy { get; set; }
        string BCC { get; set; }
        string CC { get; set; }
        string To { get; set; }
        string HTMLBody { get; set; }
        OlBodyFormat BodyFormat { get; set; }
        bool ReadReceiptRequested { get; set; }
        bool OriginatorDeliveryReportRequested { get; set; }
        DateTime ReceivedTime { get; }
        DateTime SentOn { get; }
        bool Sent { get; }
        string SenderName { get; }
        string SenderEmailAddress { get; }
        string SenderEmailType { get; }
        bool DeleteAfterSubmit { get; set; }
        string ConversationTopic { get; }
        void Send();
        object Reply();
        object ReplyAll();
        object Forward();
    }

    public interface MailItem : _MailItem
    {
    }

    public interface _MeetingItem
    {
        Application Application { get; }
        NameSpace Session { get; }
        OlObjectClass Class { get; }
        object Parent { get; }
        Attachments Attachments { get; }
        string Body { get; set; }
        string Categories { get; set; }
        DateTime CreationTime { get; }
        string EntryID { get; }
        OlImportance Importance { get; set; }
        DateTime LastModificationTime { get; }
        object MAPIOBJECT { get; }
        string MessageClass { get; set; }
        bool Saved { get; }
        OlSensitivity Sensitivity { get; set; }
        int Size { get; }
        string Subject { get; set; }
        bool UnRead { get; set; }
        UserProperties UserProperties { get; }
        PropertyAccessor PropertyAccessor { get; }
        Inspector GetInspector { get; }
        void Close(OlInspectorClose SaveMode);
        object Copy();
        void Delete();
        void Display(object Modal = null);
        object Move(MAPIFolder DestFldr);
        void Save();
        void SaveAs(string Path, object Type = null);
        object RTFBody { get; set; }
        Recipients Recipients { get; }
        DateTime ReceivedTime { get; }
        DateTime SentOn { get; }
        string SenderName { get; }
        string SenderEmailAddress { get; }
        AppointmentItem GetAssociatedAppointment(bool AddToCalendar);
        void Send();
    }

    public interface MeetingItem : _MeetingItem
    {
    }

    public interface _PostItem
    {
        Application Application { get; }
        NameSpace Session { get; }
        OlObjectClass Class { get; }
        object Parent { get; }
        Attachments Attachments { get; }
        string Body { get; set; }
        string Categories { get; set; }
        DateTime CreationTime { get; }
        string EntryID { get; }
        OlImportance Importance { get; set; }
        DateTime LastModificationTime { get; }
        object MAPIOBJECT { get; }
        string MessageClass { get; set; }
        bool Saved { get; }
        OlSensitivity Sensitivity { get; set; }
        int Size { get; }
        string Subject { get; set; }
        bool UnRead { get; set; }
        UserProperties UserProperties { get; }
        PropertyAccessor PropertyAccessor { get; }
        Inspector GetInspector { get; }
        void Close(OlInspectorClose SaveMode);
        object Copy();
        void Delete();
        void Display(object Modal = null);
        object Move(MAPIFolder DestFldr);
        void Save();
        void SaveAs(string Path, object Type = null);
        object RTFBody { get; set; }
        OlFlagStatus FlagStatus { get; set; }
        OlFlagIcon FlagIcon { get; set; }
        string FlagRequest { get; set; }
        DateTime FlagDueBy { get; set; }
        string HTMLBody { get; set; }
        OlBodyFormat BodyFormat { get; set; }
        DateTime ReceivedTime { get; }
        string SenderName { get; }
        void Post();
    }

    public interface PostItem : _PostItem
    {
    }

    public interface _AppointmentItem
    {
        Application Application { get; }
        NameSpace Session { get; }
        OlObjectClass Class { get; }
        object Parent { get; }
        Attachments Attachments { get; }
        string Body { get; set; }
        string Categories { get; set; }
        DateTime CreationTime { get; }
        string EntryID { get; }
        OlImportance Importance { get; set; }
        DateTime LastModificationTime { get; }
        object MAPIOBJECT { get; }
        string MessageClass { get; set; }
        bool Saved { get; }
        OlSensitivity Sensitivity { get; set; }
        int Size { get; }
        string Subject { get; set; }
        bool UnRead { get; set; }
        UserProperties UserProperties { get; }
        PropertyAccessor PropertyAccessor { get; }
        Inspector GetInspector { get; }
        void Close(OlInspectorClose SaveMode);
        object Copy();
        void Delete();
        void Display(object Modal = null);
        object Move(MAPIFolder DestFldr);
        void Save();
        void SaveAs(string Path, object Type = null);
        object RTFBody { get; set; }
        Recipients Recipients { get; }
        bool AllDayEvent { get; set; }
        OlBusyStatus BusyStatus { get; set; }
        DateTime Start { get; set; }
        DateTime End { get; set; }
        DateTime StartUTC { get; set; }
        DateTime EndUTC { get; set; }
        DateTime StartInStartTimeZone { get; set; }
        DateTime EndInEndTimeZone { get; set; }
        TimeZone StartTimeZone { get; set; }
        TimeZone EndTimeZone { get; set; }
        int Duration { get; set; }
        string GlobalAppointmentID { get; }
        bool IsRecurring { get; }
        OlRecurrenceState RecurrenceState { get; }
        string Location { get; set; }
        OlMeetingStatus MeetingStatus { get; set; }
        string Organizer { get; }
        string RequiredAttendees { get; set; }
        string OptionalAttendees { get; set; }
        string Resources { get; set; }
        int ReminderMinutesBeforeStart { get; set; }
        bool ReminderSet { get; set; }
        OlResponseStatus ResponseStatus { get; }
        bool ResponseRequested { get; set; }
        RecurrencePattern GetRecurrencePattern();
        void ClearRecurrencePattern();
        void Send();
    }

    public interface AppointmentItem : _AppointmentItem
    {
    }

    public interface _ContactItem
    {
        Application Application { get; }
        NameSpace Session { get; }
        OlObjectClass Class { get; }
        object Parent { get; }
        Attachments Attachments { get; }
        string Body { get; set; }
        string Categories { get; set; }
        DateTime CreationTime { get; }
        string EntryID { get; }
        OlImportance Importance { get; set; }
        DateTime LastModificationTime { get; }
        object MAPIOBJECT { get; }
        string MessageClass { get; set; }
        bool Saved { get; }
        OlSensitivity Sensitivity { get; set; }
        int Size { get; }
        string Subject { get; set; }
        bool UnRead { get; set; }
        UserProperties UserProperties { get; }
        PropertyAccessor PropertyAccessor { get; }
        Inspector GetInspector { get; }
        void Close(OlInspectorClose SaveMode);
        object Copy();
        void Delete();
        void Display(object Modal = null);
        object Move(MAPIFolder DestFldr);
        void Save();
        void SaveAs(string Path, object Type = null);
        object RTFBody { get; set; }
        DateTime Anniversary { get; set; }
        DateTime Birthday { get; set; }
        OlGender Gender { get; set; }
        bool HasPicture { get; }
        void AddPicture(string Path);
        void RemovePicture();
        string AssistantName { get; set; }
        string AssistantTelephoneNumber { get; set; }
        string Business2TelephoneNumber { get; set; }
        string BusinessAddress { get; set; }
        string BusinessAddressCity { get; set; }
        string BusinessAddressCountry { get; set; }
        string BusinessAddressPostOfficeBox { get; set; }
        string BusinessAddressPostalCode { get; set; }
        string BusinessAddressState { get; set; }
        string BusinessAddressStreet { get; set; }
        string BusinessFaxNumber { get; set; }
        string BusinessHomePage { get; set; }
        string BusinessTelephoneNumber { get; set; }
        string CallbackTelephoneNumber { get; set; }
        string CarTelephoneNumber { get; set; }
        string CompanyMainTelephoneNumber { get; set; }
        string CompanyName { get; set; }
        string Department { get; set; }
        string Email1Address { get; set; }
        string Email1AddressType { get; set; }
        string Email1DisplayName { get; set; }
        string Email2Address { get; set; }
        string Email2AddressType { get; set; }
        string Email2DisplayName { get; set; }
        string Email3Address { get; set; }
        string Email3AddressType { get; set; }
        string Email3DisplayName { get; set; }
        string FileAs { get; set; }
        string FirstName { get; set; }
        string FullName { get; set; }
        string Home2TelephoneNumber { get; set; }
        string HomeAddress { get; set; }
        string HomeAddressCity { get; set; }
        string HomeAddressCountry { get; set; }
        string HomeAddressPostOfficeBox { get; set; }
        string HomeAddressPostalCode { get; set; }
        string HomeAddressState { get; set; }
        string HomeAddressStreet { get; set; }
        string HomeFaxNumber { get; set; }
        string HomeTelephoneNumber { get; set; }
        string IMAddress { get; set; }
        string ISDNNumber { get; set; }
        string InternetFreeBusyAddress { get; set; }
        string JobTitle { get; set; }
        string LastName { get; set; }
        string ManagerName { get; set; }
        string MiddleName { get; set; }
        string MobileTelephoneNumber { get; set; }
        string NickName { get; set; }
        string OfficeLocation { get; set; }
        string OtherAddress { get; set; }
        string OtherAddressCity { get; set; }
        string OtherAddressCountry { get; set; }
        string OtherAddressPostOfficeBox { get; set; }
        string OtherAddressPostalCode { get; set; }
        string OtherAddressState { get; set; }
        string OtherAddressStreet { get; set; }
        string OtherFaxNumber { get; set; }
        string OtherTelephoneNumber { get; set; }
        string PagerNumber { get; set; }
        string PrimaryTelephoneNumber { get; set; }
        string Profession { get; set; }
        string RadioTelephoneNumber { get; set; }
        string Spouse { get; set; }
        string Suffix { get; set; }
        string TelexNumber { get; set; }
        string Title { get; set; }
        string WebPage { get; set; }
    }

    public interface ContactItem : _ContactItem
    {
    }

    public interface _DistListItem
    {
        Application Application { get; }
        NameSpace Session { get; }
        OlObjectClass Class { get; }
        object Parent { get; }
        Attachments Attachments { get; }
        string Body { get; set; }
        string Categories { get; set; }
        DateTime CreationTime { get; }
        string EntryID { get; }
        OlImportance Importance { get; set; }
        DateTime LastModificationTime { get; }
        object MAPIOBJECT { get; }
        string MessageClass { get; set; }
        bool Saved { get; }
        OlSensitivity Sensitivity { get; set; }
        int Size { get; }
        string Subject { get; set; }
        bool UnRead { get; set; }
        UserProperties UserProperties { get; }
        PropertyAccessor PropertyAccessor { get; }
        Inspector GetInspector { get; }
        void Close(OlInspectorClose SaveMode);
        object Copy();
        void Delete();
        void Display(object Modal = null);
        object Move(MAPIFolder DestFldr);
        void Save();
        void SaveAs(string Path, object Type = null);
        object RTFBody { get; set; }
        string DLName { get; set; }
        int MemberCount { get; }
        void AddMembers(Recipients Recipients);
        void AddMember(Recipient Recipient);
        Recipient GetMember(int Index);
        void RemoveMember(Recipient Recipient);
        void RemoveMembers(Recipients Recipients);
    }

    public interface DistListItem : _DistListItem
    {
    }

    public interface _TaskItem
    {
        Application Application { get; }
        NameSpace Session { get; }
        OlObjectClass Class { get; }
        object Parent { get; }
        Attachments Attachments { get; }
        string Body { get; set; }
        string Categories { get; set; }
        DateTime CreationTime { get; }
        string EntryID { get; }
        OlImportance Importance { get; set; }
        DateTime LastModificationTime { get; }
        object MAPIOBJECT { get; }
        string MessageClass { get; set; }
        bool Saved { get; }
        OlSensitivity Sensitivity { get; set; }
        int Size { get; }
        string Subject { get; set; }
        bool UnRead { get; set; }
        UserProperties UserProperties { get; }
        PropertyAccessor PropertyAccessor { get; }
        Inspector GetInspector { get; }
        void Close(OlInspectorClose SaveMode);
        object Copy();
        void Delete();
        void Display(object Modal = null);
        object Move(MAPIFolder DestFldr);
        void Save();
        void SaveAs(string Path, object Type = null);
        object RTFBody { get; set; }
        Recipients Recipients { get; }
        bool Complete { get; set; }
        DateTime DateCompleted { get; set; }
        DateTime DueDate { get; set; }
        DateTime StartDate { get; set; }
        int PercentComplete { get; set; }
        bool ReminderSet { get; set; }
        DateTime ReminderTime { get; set; }
        OlTaskStatus Status { get; set; }
        bool IsRecurring { get; }
        string Owner { get; set; }
        int TotalWork { get; set; }
        int ActualWork { get; set; }
        RecurrencePattern GetRecurrencePattern();
        void ClearRecurrencePattern();
        void MarkComplete();
    }

    public interface TaskItem : _TaskItem
    {
    }

    public interface _JournalItem
    {
        Application Application { get; }
        NameSpace Session { get; }
        OlObjectClass Class { get; }
        object Parent { get; }
        Attachments Attachments { get; }
        string Body { get; set; }
        string Categories { get; set; }
        DateTime CreationTime { get; }
        string EntryID { get; }
        OlImportance Importance { get; set; }
        DateTime LastModificationTime { get; }
        object MAPIOBJECT { get; }
        string MessageClass { get; set; }
        bool Saved { get; }
        OlSensitivity Sensitivity { get; set; }
        int Size { get; }
        string Subject { get; set; }
        bool UnRead { get; set; }
        UserProperties UserProperties { get; }
        PropertyAccessor PropertyAccessor { get; }
        Inspector GetInspector { get; }
        void Close(OlInspectorClose SaveMode);
        object Copy();
        void Delete();
        void Display(object Modal = null);
        object Move(MAPIFolder DestFldr);
        void Save();
        void SaveAs(string Path, object Type = null);
        Recipients Recipients { get; }
        string Companies { get; set; }
        string ContactNames { get; set; }
        DateTime Start { get; set; }
        DateTime End { get; set; }
        int Duration { get; set; }
        string Type { get; set; }
        void StartTimer();
        void StopTimer();
    }

    public interface JournalItem : _JournalItem
    {
    }

    public interface _NoteItem
    {
        Application Application { get; }
        NameSpace Session { get; }
        OlObjectClass Class { get; }
        object Parent { get; }
        Attachments Attachments { get; }
        string Body { get; set; }
        string Categories { get; set; }
        DateTime CreationTime { get; }
        string EntryID { get; }
        OlImportance Importance { get; set; }
        DateTime LastModificationTime { get; }
        object MAPIOBJECT { get; }
        string MessageClass { get; set; }
        bool Saved { get; }
        OlSensitivity Sensitivity { get; set; }
        int Size { get; }
        string Subject { get; set; }
        bool UnRead { get; set; }
        UserProperties UserProperties { get; }
        PropertyAccessor PropertyAccessor { get; }
        Inspector GetInspector { get; }
        void Close(OlInspectorClose SaveMode);
        object Copy();
        void Delete();
        void Display(object Modal = null);
        object Move(MAPIFolder DestFldr);
        void Save();
        void SaveAs(string Path, object Type = null);
    }

    public interface NoteItem : _NoteItem
    {
    }

    public interface _DocumentItem
    {
        Application Application { get; }
        NameSpace Session { get; }
        OlObjectClass Class { get; }
        object Parent { get; }
        Attachments Attachments { get; }
        string Body { get; set; }
        string Categories { get; set; }
        DateTime CreationTime { get; }
        string EntryID { get; }
        OlImportance Importance { get; set; }
        DateTime LastModificationTime { get; }
        object MAPIOBJECT { get; }
        string MessageClass { get; set; }
        bool Saved { get; }
        OlSensitivity Sensitivity { get; set; }
        int Size { get; }
        string Subject { get; set; }
        bool UnRead { get; set; }
        UserProperties UserProperties { get; }
        PropertyAccessor PropertyAccessor { get; }
        Inspector GetInspector { get; }
        void Close(OlInspectorClose SaveMode);
        object Copy();
        void Delete();
        void Display(object Modal = null);
        object Move(MAPIFolder DestFldr);
        void Save();
        void SaveAs(string Path, object Type = null);
    }

    public interface DocumentItem : _DocumentItem
    {
    }

    public interface _ReportItem
    {
        Application Application { get; }
        NameSpace Session { get; }
        OlObjectClass Class { get; }
        object Parent { get; }
        Attachments Attachments { get; }
        string Body { get; set; }
        string Categories { get; set; }
        DateTime CreationTime { get; }
        string EntryID { get; }
        OlImportance Importance { get; set; }
        DateTime LastModificationTime { get; }
        object MAPIOBJECT { get; }
        string MessageClass { get; set; }
        bool Saved { get; }
        OlSensitivity Sensitivity { get; set; }
        int Size { get; }
        string Subject { get; set; }
        bool UnRead { get; set; }
        UserProperties UserProperties { get; }
        PropertyAccessor PropertyAccessor { get; }
        Inspector GetInspector { get; }
        void Close(OlInspectorClose SaveMode);
        object Copy();
        void Delete();
        void Display(object Modal = null);
        object Move(MAPIFolder DestFldr);
        void Save();
        void SaveAs(string Path, object Type = null);
    }

    public interface ReportItem : _ReportItem
    {
    }
}
