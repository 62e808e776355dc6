// Stand-in for Outlook: the events the object model raises (items, folders, moves, explorer, inspectors, offline).
namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// Declares the handler delegates and the event interfaces that object-model interfaces such as
    /// Items and Explorer inherit; handlers with ref bool Cancel pass a flag back to the raiser.
    /// </summary>
    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);
    public delegate void ApplicationEvents_11_NewMailExEventHandler(string EntryIDCollection);
    public delegate void ApplicationEvents_11_StartupEventHandler();
    public delegate void ApplicationEvents_11_QuitEventHandler();

    /// <summary>
    /// Outlook's interface also has events such as NewMail, Reminder, OptionsPagesAdd,
    /// AdvancedSearchComplete and MAPILogonComplete; this stub declares only these four.
    /// </summary>
    public interface ApplicationEvents_11_Event
    {
        event ApplicationEvents_11_ItemSendEventHandler ItemSend;
        event ApplicationEvents_11_NewMailExEventHandler NewMailEx;
        event ApplicationEvents_11_StartupEventHandler Startup;
        event ApplicationEvents_11_QuitEventHandler Quit;
    }

    /// <summary>
    /// Outlook has no event for a change of the offline state (an add-in reads NameSpace.Offline); the
    /// stand-in raises this one when the user goes offline or online.
    /// </summary>
    public delegate void NameSpaceEvents_OfflineChangeEventHandler(bool Offline);

    public interface NameSpaceEvents_Event
    {
        event NameSpaceEvents_OfflineChangeEventHandler OfflineChange;
    }

    public delegate void ItemsEvents_ItemAddEventHandler(object Item);
    public delegate void ItemsEvents_ItemChangeEventHandler(object Item);
    public delegate void ItemsEvents_ItemRemoveEventHandler();

    public interface ItemsEvents_Event
    {
        event ItemsEvents_ItemAddEventHandler ItemAdd;
        event ItemsEvents_ItemChangeEventHandler ItemChange;
        event ItemsEvents_ItemRemoveEventHandler ItemRemove;
    }

    public delegate void FoldersEvents_FolderAddEventHandler(MAPIFolder Folder);
    public delegate void FoldersEvents_FolderChangeEventHandler(MAPIFolder Folder);
    public delegate void FoldersEvents_FolderRemoveEventHandler();

    public interface FoldersEvents_Event
    {
        event FoldersEvents_FolderAddEventHandler FolderAdd;
        event FoldersEvents_FolderChangeEventHandler FolderChange;
        event FoldersEvents_FolderRemoveEventHandler FolderRemove;
    }

    public delegate void MAPIFolderEvents_12_BeforeFolderMoveEventHandler(MAPIFolder MoveTo, ref bool Cancel);
    public delegate void MAPIFolderEvents_12_BeforeItemMoveEventHandler(object Item, MAPIFolder MoveTo, ref bool Cancel);

    public interface MAPIFolderEvents_12_Event
    {
        event MAPIFolderEvents_12_BeforeFolderMoveEventHandler BeforeFolderMove;
        event MAPIFolderEvents_12_BeforeItemMoveEventHandler BeforeItemMove;
    }

    public delegate void ExplorerEvents_10_FolderSwitchEventHandler();
    public delegate void ExplorerEvents_10_BeforeFolderSwitchEventHandler(object NewFolder, ref bool Cancel);
    public delegate void ExplorerEvents_10_SelectionChangeEventHandler();

    public interface ExplorerEvents_10_Event
    {
        event ExplorerEvents_10_FolderSwitchEventHandler FolderSwitch;
        event ExplorerEvents_10_BeforeFolderSwitchEventHandler BeforeFolderSwitch;
        event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;
    }

    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);

    public interface InspectorsEvents_Event
    {
        event InspectorsEvents_NewInspectorEventHandler NewInspector;
    }
}
