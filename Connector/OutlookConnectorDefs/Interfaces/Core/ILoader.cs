/*
 * Contract for the add-in's user-facing side. It shows items, flags, custom properties and
 * attendees in Outlook, reports errors and asks the user questions whose DialogResult is returned
 * or kept in AskQuestionResult. It also reads and writes Outlook categories with their colors,
 * toggles sync icons, shows online and offline transitions and new-message notices, and hands out
 * progress reporters. A reporter created by AddProgress is given back to RemoveProgress or
 * HideProgress.
 */
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorObjects.Objects;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Zaltavex.OutlookConnectorDefs.Interfaces.Core
{
    public interface ILoader
    {
        DialogResult AskQuestionResult { get; }

        bool DisplayItemInOutlook(Item item);

        bool DisplayItemFlagsInOutlook(Item item);

        void DisplayCustomPropertiesInOutlook(string entryId, Item item);

        bool DisplayItemAttendeesInOutlook(Item item);

        void ChangeItemSyncIcon(bool active);

        void ChangeFolderSyncIcon(bool active);

        void ShowNotificationCenter();

        void NotificationError(string text);

        /// <summary>
        /// The hide parameter defaults to true, so a call with no argument passes true.
        /// </summary>
        void DisplayNotifyTrayIcon(bool hide = true);

        void DisplayError(string message, string stackTrace);

        void DisplayError(string message);

        DialogResult RespondToError(string message);

        DialogResult AskQuestion(string caption, string message);

        /// <summary>
        /// Returns an IAsyncResult, the same type that the other AskQuestionAsync overload takes.
        /// </summary>
        IAsyncResult AskQuestionAsync(string caption, string message);

        DialogResult AskReadReceipts(string from, string subject);

        void ShowMessageBox(string caption, string message);

        void WrongServerVersion(string message);
        void UnableToReachGroupwareService(string message);

        void AskQuestionAsync(IAsyncResult async);

        void AddFolderGroup(Zaltavex.OutlookConnectorObjects.Objects.Folder folder);

        void DeleteEmptyFolderGroups();

        /// <summary>
        /// Returns categories keyed by name with their OlCategoryColor, the same shape that
        /// UpdateCategories accepts.
        /// </summary>
        Dictionary<string, OlCategoryColor> GetCategories();

        bool AddCategory(string categoryName, OlCategoryColor categoryColor);

        bool UpdateCategories(Dictionary<string, OlCategoryColor> outlookCategories);

        string GetOutlookVersion();

        void CannotConnect(bool close);

        void ChangePassword();

        void ChangePasswordExpired();

        void PortOccupied();

        void ShowGoingOffline();

        void HideGoingOffline();

        void GoFromOffline();

        void GoToOffline();

        /// <summary>
        /// The title parameter defaults to an empty string.
        /// </summary>
        void NewMessage(string folder, int count, string entryId, string title = "");

        IProgress AddProgress();

        /// <summary>
        /// Overload that also sets the maximum value of the progress bar.
        /// </summary>
        IProgress AddProgress(int maxProgressValue);

        void RemoveProgress(IProgress progress);

        void HideProgress(IProgress progress);

        void ActionSynchronizationRequested(string entryId);
        void DialogClearMsgService(string version, object database);
    }
}
