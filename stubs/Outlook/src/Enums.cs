// Stand-in for Outlook: the object model's enums, with Outlook's own numbers.
namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// Gives the add-in the named constants that the object-model interfaces take and return, such
    /// as the item kind for CreateItem, the folder kind for GetDefaultFolder and the close mode for
    /// Close. Every member has an explicit number, so the gaps stay as written: olRecursMonthNth =
    /// 3 is followed by olRecursYearly = 5. OlDaysOfWeek alone is a flags enum whose bits combine,
    /// so Monday and Wednesday together give 2 | 8 = 10.
    /// </summary>
    public enum OlItemType { olMailItem = 0, olAppointmentItem = 1, olContactItem = 2, olTaskItem = 3, olJournalItem = 4, olNoteItem = 5, olPostItem = 6, olDistributionListItem = 7, olMobileItemSMS = 11, olMobileItemMMS = 12 }

    public enum OlDefaultFolders
    {
        olFolderDeletedItems = 3, olFolderOutbox = 4, olFolderSentMail = 5, olFolderInbox = 6, olFolderCalendar = 9,
        olFolderContacts = 10, olFolderJournal = 11, olFolderNotes = 12, olFolderTasks = 13, olFolderDrafts = 16,
        olPublicFoldersAllPublicFolders = 18, olFolderConflicts = 19, olFolderSyncIssues = 20, olFolderLocalFailures = 21,
        olFolderServerFailures = 22, olFolderJunk = 23, olFolderRssFeeds = 25, olFolderToDo = 28, olFolderManagedEmail = 29,
        olFolderSuggestedContacts = 30
    }

    public enum OlObjectClass
    {
        olApplication = 0, olNamespace = 1, olFolder = 2, olRecipient = 4, olAttachment = 5, olAddressList = 7, olAddressEntry = 8,
        olFolders = 15, olItems = 16, olRecipients = 17, olAttachments = 18, olExplorer = 34, olInspector = 35,
        olAppointment = 26, olMeetingRequest = 53, olMeetingCancellation = 54, olMeetingResponseNegative = 55,
        olMeetingResponsePositive = 56, olMeetingResponseTentative = 57, olRecurrencePattern = 28, olExceptions = 29,
        olException = 30, olAction = 32, olActions = 33, olContact = 40, olDistributionList = 69, olDocument = 41,
        olJournal = 42, olMail = 43, olNote = 44, olPost = 45, olReport = 46, olRemote = 47, olTask = 48,
        olTaskRequest = 49, olUserProperty = 38, olUserProperties = 39, olView = 80, olViews = 79, olStore = 108,
        olStores = 109, olAccount = 105, olAccounts = 106, olTable = 120, olPropertyAccessor = 112, olCategory = 153,
        olCategories = 154
    }

    public enum OlAccountType { olExchange = 0, olImap = 1, olPop3 = 2, olHttp = 3, olEas = 4, olOtherAccount = 5 }

    public enum OlFlagIcon { olNoFlagIcon = 0, olPurpleFlagIcon = 1, olOrangeFlagIcon = 2, olGreenFlagIcon = 3, olYellowFlagIcon = 4, olBlueFlagIcon = 5, olRedFlagIcon = 6 }

    public enum OlFlagStatus { olNoFlag = 0, olFlagComplete = 1, olFlagMarked = 2 }

    public enum OlRecurrenceType { olRecursDaily = 0, olRecursWeekly = 1, olRecursMonthly = 2, olRecursMonthNth = 3, olRecursYearly = 5, olRecursYearNth = 6 }

    public enum OlUserPropertyType { olOutlookInternal = 0, olText = 1, olNumber = 3, olDateTime = 5, olYesNo = 6, olDuration = 7, olKeywords = 11, olPercent = 12, olCurrency = 14, olFormula = 18, olCombination = 19, olInteger = 20, olEnumeration = 21 }

    public enum OlTaskStatus { olTaskNotStarted = 0, olTaskInProgress = 1, olTaskComplete = 2, olTaskWaiting = 3, olTaskDeferred = 4 }

    public enum OlSensitivity { olNormal = 0, olPersonal = 1, olPrivate = 2, olConfidential = 3 }

    public enum OlInspectorClose { olSave = 0, olDiscard = 1, olPromptForSave = 2 }

    public enum OlSaveAsType { olTXT = 0, olRTF = 1, olTemplate = 2, olMSG = 3, olDoc = 4, olHTML = 5, olVCard = 6, olVCal = 7, olICal = 8, olMSGUnicode = 9, olMHTML = 10 }

    public enum OlRuleType { olRuleReceive = 0, olRuleSend = 1 }

    public enum OlRuleExecuteOption { olRuleExecuteAllMessages = 0, olRuleExecuteReadMessages = 1, olRuleExecuteUnreadMessages = 2 }

    public enum OlResponseStatus { olResponseNone = 0, olResponseOrganized = 1, olResponseTentative = 2, olResponseAccepted = 3, olResponseDeclined = 4, olResponseNotResponded = 5 }

    public enum OlNavigationModuleType { olModuleMail = 0, olModuleCalendar = 1, olModuleContacts = 2, olModuleTasks = 3, olModuleJournal = 4, olModuleNotes = 5, olModuleFolderList = 6, olModuleShortcuts = 7, olModuleSolutions = 8 }

    public enum OlMeetingStatus { olNonMeeting = 0, olMeeting = 1, olMeetingReceived = 3, olMeetingCanceled = 5, olMeetingReceivedAndCanceled = 7 }

    public enum OlImportance { olImportanceLow = 0, olImportanceNormal = 1, olImportanceHigh = 2 }

    public enum OlGroupType { olCustomFoldersGroup = 0, olMyFoldersGroup = 1, olPeopleFoldersGroup = 2, olOtherFoldersGroup = 3, olFavoriteFolders = 4, olRoomsGroup = 5 }

    [System.Flags]
    public enum OlDaysOfWeek { olSunday = 1, olMonday = 2, olTuesday = 4, olWednesday = 8, olThursday = 16, olFriday = 32, olSaturday = 64 }

    public enum OlBodyFormat { olFormatUnspecified = 0, olFormatPlain = 1, olFormatHTML = 2, olFormatRichText = 3 }

    public enum OlCategoryColor { olCategoryColorNone = -1, olCategoryColorRed = 1, olCategoryColorOrange = 2, olCategoryColorPeach = 3, olCategoryColorYellow = 4, olCategoryColorGreen = 5, olCategoryColorTeal = 6, olCategoryColorOlive = 7, olCategoryColorBlue = 8, olCategoryColorPurple = 9, olCategoryColorMaroon = 10, olCategoryColorSteel = 11, olCategoryColorDarkSteel = 12, olCategoryColorGray = 13, olCategoryColorDarkGray = 14, olCategoryColorBlack = 15, olCategoryColorDarkRed = 16, olCategoryColorDarkOrange = 17, olCategoryColorDarkPeach = 18, olCategoryColorDarkYellow = 19, olCategoryColorDarkGreen = 20, olCategoryColorDarkTeal = 21, olCategoryColorDarkOlive = 22, olCategoryColorDarkBlue = 23, olCategoryColorDarkPurple = 24, olCategoryColorDarkMaroon = 25 }

    public enum OlGender { olUnspecified = 0, olFemale = 1, olMale = 2 }

    public enum OlBusyStatus { olFree = 0, olTentative = 1, olBusy = 2, olOutOfOffice = 3, olWorkingElsewhere = 4 }

    public enum OlAttachmentType { olByValue = 1, olByReference = 4, olEmbeddeditem = 5, olOLE = 6 }

    public enum OlMailRecipientType { olOriginator = 0, olTo = 1, olCC = 2, olBCC = 3 }

    public enum OlMeetingRecipientType { olOrganizer = 0, olRequired = 1, olOptional = 2, olResource = 3 }

    public enum OlRecurrenceState { olApptNotRecurring = 0, olApptMaster = 1, olApptOccurrence = 2, olApptException = 3 }

    public enum OlTrackingStatus { olTrackingNone = 0, olTrackingDelivered = 1, olTrackingNotDelivered = 2, olTrackingNotRead = 3, olTrackingRecallFailure = 4, olTrackingRecallSuccess = 5, olTrackingRead = 6, olTrackingReplied = 7 }
}
