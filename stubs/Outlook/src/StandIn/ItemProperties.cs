// Stand-in for Outlook: the item properties that are plain stored values (generated from the interfaces).
namespace Microsoft.Office.Interop.Outlook.StandIn
{
    using System;

    public abstract partial class ItemBase
    {
        /// <summary>
        /// Every property in this part is declared once on ItemBase, so any item kind can read and
        /// write contact, task, appointment and mail fields alike. In Outlook, each item interface
        /// exposes only its own set: a MailItem, for instance, has no Birthday or PercentComplete.
        /// </summary>
        public int ActualWork
        {
            get { return Get<int>("ActualWork"); }
            set { Set("ActualWork", value); }
        }

        public bool AllDayEvent
        {
            get { return Get<bool>("AllDayEvent"); }
            set { Set("AllDayEvent", value); }
        }

        public DateTime Anniversary
        {
            get { return Get<DateTime>("Anniversary", NoDate); }
            set { Set("Anniversary", value); }
        }

        public string AssistantName
        {
            get { return Get<string>("AssistantName"); }
            set { Set("AssistantName", value); }
        }

        public string AssistantTelephoneNumber
        {
            get { return Get<string>("AssistantTelephoneNumber"); }
            set { Set("AssistantTelephoneNumber", value); }
        }

        public DateTime Birthday
        {
            get { return Get<DateTime>("Birthday", NoDate); }
            set { Set("Birthday", value); }
        }

        public OlBodyFormat BodyFormat
        {
            get { return Get<OlBodyFormat>("BodyFormat"); }
            set { Set("BodyFormat", value); }
        }

        public string Business2TelephoneNumber
        {
            get { return Get<string>("Business2TelephoneNumber"); }
            set { Set("Business2TelephoneNumber", value); }
        }

        public string BusinessAddress
        {
            get { return Get<string>("BusinessAddress"); }
            set { Set("BusinessAddress", value); }
        }

        public string BusinessAddressCity
        {
            get { return Get<string>("BusinessAddressCity"); }
            set { Set("BusinessAddressCity", value); }
        }

        public string BusinessAddressCountry
        {
            get { return Get<string>("BusinessAddressCountry"); }
            set { Set("BusinessAddressCountry", value); }
        }

        public string BusinessAddressPostOfficeBox
        {
            get { return Get<string>("BusinessAddressPostOfficeBox"); }
            set { Set("BusinessAddressPostOfficeBox", value); }
        }

        public string BusinessAddressPostalCode
        {
            get { return Get<string>("BusinessAddressPostalCode"); }
            set { Set("BusinessAddressPostalCode", value); }
        }

        public string BusinessAddressState
        {
            get { return Get<string>("BusinessAddressState"); }
            set { Set("BusinessAddressState", value); }
        }

        public string BusinessAddressStreet
        {
            get { return Get<string>("BusinessAddressStreet"); }
            set { Set("BusinessAddressStreet", value); }
        }

        public string BusinessFaxNumber
        {
            get { return Get<string>("BusinessFaxNumber"); }
            set { Set("BusinessFaxNumber", value); }
        }

        public string BusinessHomePage
        {
            get { return Get<string>("BusinessHomePage"); }
            set { Set("BusinessHomePage", value); }
        }

        public string BusinessTelephoneNumber
        {
            get { return Get<string>("BusinessTelephoneNumber"); }
            set { Set("BusinessTelephoneNumber", value); }
        }

        public OlBusyStatus BusyStatus
        {
            get { return Get<OlBusyStatus>("BusyStatus", OlBusyStatus.olBusy); }
            set { Set("BusyStatus", value); }
        }

        public string CallbackTelephoneNumber
        {
            get { return Get<string>("CallbackTelephoneNumber"); }
            set { Set("CallbackTelephoneNumber", value); }
        }

        public string CarTelephoneNumber
        {
            get { return Get<string>("CarTelephoneNumber"); }
            set { Set("CarTelephoneNumber", value); }
        }

        public string Categories
        {
            get { return Get<string>("Categories"); }
            set { Set("Categories", value); }
        }

        public string Companies
        {
            get { return Get<string>("Companies"); }
            set { Set("Companies", value); }
        }

        public string CompanyMainTelephoneNumber
        {
            get { return Get<string>("CompanyMainTelephoneNumber"); }
            set { Set("CompanyMainTelephoneNumber", value); }
        }

        public string CompanyName
        {
            get { return Get<string>("CompanyName"); }
            set { Set("CompanyName", value); }
        }

        public bool Complete
        {
            get { return Get<bool>("Complete"); }
            // The setter only hands the value to Set and touches no other property. In Outlook,
            // setting TaskItem.Complete to true also marks the task's Status as complete and its
            // PercentComplete as 100, so code that relies on that link will not see it here.
            set { Set("Complete", value); }
        }

        public string ContactNames
        {
            get { return Get<string>("ContactNames"); }
            set { Set("ContactNames", value); }
        }

        public string DLName
        {
            get { return Get<string>("DLName"); }
            set { Set("DLName", value); }
        }

        public DateTime DateCompleted
        {
            get { return Get<DateTime>("DateCompleted", NoDate); }
            set { Set("DateCompleted", value); }
        }

        public bool DeleteAfterSubmit
        {
            get { return Get<bool>("DeleteAfterSubmit"); }
            set { Set("DeleteAfterSubmit", value); }
        }

        public string Department
        {
            get { return Get<string>("Department"); }
            set { Set("Department", value); }
        }

        public DateTime DueDate
        {
            get { return Get<DateTime>("DueDate", NoDate); }
            set { Set("DueDate", value); }
        }

        public int Duration
        {
            get { return Get<int>("Duration"); }
            // Duration is stored on its own, so writing it leaves End as it was. In Outlook,
            // changing an appointment's Duration moves End to match.
            set { Set("Duration", value); }
        }

        public string Email1Address
        {
            get { return Get<string>("Email1Address"); }
            set { Set("Email1Address", value); }
        }

        public string Email1AddressType
        {
            get { return Get<string>("Email1AddressType"); }
            set { Set("Email1AddressType", value); }
        }

        public string Email1DisplayName
        {
            get { return Get<string>("Email1DisplayName"); }
            set { Set("Email1DisplayName", value); }
        }

        public string Email2Address
        {
            get { return Get<string>("Email2Address"); }
            set { Set("Email2Address", value); }
        }

        public string Email2AddressType
        {
            get { return Get<string>("Email2AddressType"); }
            set { Set("Email2AddressType", value); }
        }

        public string Email2DisplayName
        {
            get { return Get<string>("Email2DisplayName"); }
            set { Set("Email2DisplayName", value); }
        }

        public string Email3Address
        {
            get { return Get<string>("Email3Address"); }
            set { Set("Email3Address", value); }
        }

        public string Email3AddressType
        {
            get { return Get<string>("Email3AddressType"); }
            set { Set("Email3AddressType", value); }
        }

        public string Email3DisplayName
        {
            get { return Get<string>("Email3DisplayName"); }
            set { Set("Email3DisplayName", value); }
        }

        public DateTime End
        {
            get { return Get<DateTime>("End", NoDate); }
            set { Set("End", value); }
        }

        public string FileAs
        {
            get { return Get<string>("FileAs"); }
            set { Set("FileAs", value); }
        }

        public string FirstName
        {
            get { return Get<string>("FirstName"); }
            set { Set("FirstName", value); }
        }

        public DateTime FlagDueBy
        {
            get { return Get<DateTime>("FlagDueBy", NoDate); }
            set { Set("FlagDueBy", value); }
        }

        public OlFlagIcon FlagIcon
        {
            get { return Get<OlFlagIcon>("FlagIcon"); }
            set { Set("FlagIcon", value); }
        }

        public string FlagRequest
        {
            get { return Get<string>("FlagRequest"); }
            set { Set("FlagRequest", value); }
        }

        public OlFlagStatus FlagStatus
        {
            get { return Get<OlFlagStatus>("FlagStatus"); }
            set { Set("FlagStatus", value); }
        }

        public OlGender Gender
        {
            get { return Get<OlGender>("Gender"); }
            set { Set("Gender", value); }
        }

        public string Home2TelephoneNumber
        {
            get { return Get<string>("Home2TelephoneNumber"); }
            set { Set("Home2TelephoneNumber", value); }
        }

        public string HomeAddress
        {
            get { return Get<string>("HomeAddress"); }
            set { Set("HomeAddress", value); }
        }

        public string HomeAddressCity
        {
            get { return Get<string>("HomeAddressCity"); }
            set { Set("HomeAddressCity", value); }
        }

        public string HomeAddressCountry
        {
            get { return Get<string>("HomeAddressCountry"); }
            set { Set("HomeAddressCountry", value); }
        }

        public string HomeAddressPostOfficeBox
        {
            get { return Get<string>("HomeAddressPostOfficeBox"); }
            set { Set("HomeAddressPostOfficeBox", value); }
        }

        public string HomeAddressPostalCode
        {
            get { return Get<string>("HomeAddressPostalCode"); }
            set { Set("HomeAddressPostalCode", value); }
        }

        public string HomeAddressState
        {
            get { return Get<string>("HomeAddressState"); }
            set { Set("HomeAddressState", value); }
        }

        public string HomeAddressStreet
        {
            get { return Get<string>("HomeAddressStreet"); }
            set { Set("HomeAddressStreet", value); }
        }

        public string HomeFaxNumber
        {
            get { return Get<string>("HomeFaxNumber"); }
            set { Set("HomeFaxNumber", value); }
        }

        public string HomeTelephoneNumber
        {
            get { return Get<string>("HomeTelephoneNumber"); }
            set { Set("HomeTelephoneNumber", value); }
        }

        public string IMAddress
        {
            get { return Get<string>("IMAddress"); }
            set { Set("IMAddress", value); }
        }

        public string ISDNNumber
        {
            get { return Get<string>("ISDNNumber"); }
            set { Set("ISDNNumber", value); }
        }

        public OlImportance Importance
        {
            get { return Get<OlImportance>("Importance", OlImportance.olImportanceNormal); }
            set { Set("Importance", value); }
        }

        public string InternetFreeBusyAddress
        {
            get { return Get<string>("InternetFreeBusyAddress"); }
            set { Set("InternetFreeBusyAddress", value); }
        }

        public string JobTitle
        {
            get { return Get<string>("JobTitle"); }
            set { Set("JobTitle", value); }
        }

        public string LastName
        {
            get { return Get<string>("LastName"); }
            set { Set("LastName", value); }
        }

        public string Location
        {
            get { return Get<string>("Location"); }
            set { Set("Location", value); }
        }

        public string ManagerName
        {
            get { return Get<string>("ManagerName"); }
            set { Set("ManagerName", value); }
        }

        public OlMeetingStatus MeetingStatus
        {
            get { return Get<OlMeetingStatus>("MeetingStatus"); }
            set { Set("MeetingStatus", value); }
        }

        public string MessageClass
        {
            get { return Get<string>("MessageClass"); }
            set { Set("MessageClass", value); }
        }

        public string MiddleName
        {
            get { return Get<string>("MiddleName"); }
            set { Set("MiddleName", value); }
        }

        public string MobileTelephoneNumber
        {
            get { return Get<string>("MobileTelephoneNumber"); }
            set { Set("MobileTelephoneNumber", value); }
        }

        public string NickName
        {
            get { return Get<string>("NickName"); }
            set { Set("NickName", value); }
        }

        public string OfficeLocation
        {
            get { return Get<string>("OfficeLocation"); }
            set { Set("OfficeLocation", value); }
        }

        public string OptionalAttendees
        {
            get { return Get<string>("OptionalAttendees"); }
            set { Set("OptionalAttendees", value); }
        }

        public bool OriginatorDeliveryReportRequested
        {
            get { return Get<bool>("OriginatorDeliveryReportRequested"); }
            set { Set("OriginatorDeliveryReportRequested", value); }
        }

        public string OtherAddress
        {
            get { return Get<string>("OtherAddress"); }
            set { Set("OtherAddress", value); }
        }

        public string OtherAddressCity
        {
            get { return Get<string>("OtherAddressCity"); }
            set { Set("OtherAddressCity", value); }
        }

        public string OtherAddressCountry
        {
            get { return Get<string>("OtherAddressCountry"); }
            set { Set("OtherAddressCountry", value); }
        }

        public string OtherAddressPostOfficeBox
        {
            get { return Get<string>("OtherAddressPostOfficeBox"); }
            set { Set("OtherAddressPostOfficeBox", value); }
        }

        public string OtherAddressPostalCode
        {
            get { return Get<string>("OtherAddressPostalCode"); }
            set { Set("OtherAddressPostalCode", value); }
        }

        public string OtherAddressState
        {
            get { return Get<string>("OtherAddressState"); }
            set { Set("OtherAddressState", value); }
        }

        public string OtherAddressStreet
        {
            get { return Get<string>("OtherAddressStreet"); }
            set { Set("OtherAddressStreet", value); }
        }

        public string OtherFaxNumber
        {
            get { return Get<string>("OtherFaxNumber"); }
            set { Set("OtherFaxNumber", value); }
        }

        public string OtherTelephoneNumber
        {
            get { return Get<string>("OtherTelephoneNumber"); }
            set { Set("OtherTelephoneNumber", value); }
        }

        public string Owner
        {
            get { return Get<string>("Owner"); }
            set { Set("Owner", value); }
        }

        public string PagerNumber
        {
            get { return Get<string>("PagerNumber"); }
            set { Set("PagerNumber", value); }
        }

        public int PercentComplete
        {
            get { return Get<int>("PercentComplete"); }
            set { Set("PercentComplete", value); }
        }

        public string PrimaryTelephoneNumber
        {
            get { return Get<string>("PrimaryTelephoneNumber"); }
            set { Set("PrimaryTelephoneNumber", value); }
        }

        public string Profession
        {
            get { return Get<string>("Profession"); }
            set { Set("Profession", value); }
        }

        public string RadioTelephoneNumber
        {
            get { return Get<string>("RadioTelephoneNumber"); }
            set { Set("RadioTelephoneNumber", value); }
        }

        public bool ReadReceiptRequested
        {
            get { return Get<bool>("ReadReceiptRequested"); }
            set { Set("ReadReceiptRequested", value); }
        }

        public int ReminderMinutesBeforeStart
        {
            get { return Get<int>("ReminderMinutesBeforeStart"); }
            set { Set("ReminderMinutesBeforeStart", value); }
        }

        public bool ReminderSet
        {
            get { return Get<bool>("ReminderSet"); }
            set { Set("ReminderSet", value); }
        }

        public DateTime ReminderTime
        {
            get { return Get<DateTime>("ReminderTime", NoDate); }
            set { Set("ReminderTime", value); }
        }

        public string RequiredAttendees
        {
            get { return Get<string>("RequiredAttendees"); }
            set { Set("RequiredAttendees", value); }
        }

        public string Resources
        {
            get { return Get<string>("Resources"); }
            set { Set("Resources", value); }
        }

        public bool ResponseRequested
        {
            get { return Get<bool>("ResponseRequested"); }
            set { Set("ResponseRequested", value); }
        }

        public OlSensitivity Sensitivity
        {
            get { return Get<OlSensitivity>("Sensitivity"); }
            set { Set("Sensitivity", value); }
        }

        public string Spouse
        {
            get { return Get<string>("Spouse"); }
            set { Set("Spouse", value); }
        }

        public DateTime Start
        {
            get { return Get<DateTime>("Start", NoDate); }
            // Start is stored independently of End and Duration. In Outlook, moving an
            // appointment's Start shifts End so that Duration stays the same, and no such coupling
            // happens in this stub.
            set { Set("Start", value); }
        }

        public DateTime StartDate
        {
            get { return Get<DateTime>("StartDate", NoDate); }
            set { Set("StartDate", value); }
        }

        public OlTaskStatus Status
        {
            get { return Get<OlTaskStatus>("Status"); }
            set { Set("Status", value); }
        }

        public string Subject
        {
            // For a note, the getter returns NoteSubject and ignores any value stored under
            // "Subject", while the setter still stores it. A subject written to a note is
            // therefore kept but never read back. In Outlook, NoteItem.Subject is read-only and
            // cannot be set at all.
            get { return Class == OlObjectClass.olNote ? NoteSubject : Get<string>("Subject"); }
            set { Set("Subject", value); }
        }

        public string Suffix
        {
            get { return Get<string>("Suffix"); }
            set { Set("Suffix", value); }
        }

        public string TelexNumber
        {
            get { return Get<string>("TelexNumber"); }
            set { Set("TelexNumber", value); }
        }

        public string Title
        {
            get { return Get<string>("Title"); }
            set { Set("Title", value); }
        }

        public int TotalWork
        {
            get { return Get<int>("TotalWork"); }
            set { Set("TotalWork", value); }
        }

        public string Type
        {
            get { return Get<string>("Type"); }
            set { Set("Type", value); }
        }

        public string WebPage
        {
            get { return Get<string>("WebPage"); }
            set { Set("WebPage", value); }
        }
    }
}
