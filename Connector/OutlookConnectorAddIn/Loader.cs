/*
 * Every form and message box this class uses is created and shown on one background STA thread
 * that runs a WinForms message loop. Other threads reach that thread through the hidden form:
 * Invoke when they must wait, BeginInvoke when they need not. Questions and the password prompt
 * block the caller until the user answers, while messages and status texts are posted and return
 * at once. Item display goes to RootObjectsManagerOOM's ItemManager, navigation groups and
 * categories go straight to the Outlook object model, and the update steps pass the user's answers
 * on to UpdateManager. The progress window's Status is a single shared text, so whichever state
 * call comes last sets what is shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Setup.Core;
using Zaltavex.GarviTra.Log;
using Zaltavex.OutlookConnectorAddIn.Sessions;
using Zaltavex.OutlookConnectorCommunication.Updates;
using Zaltavex.OutlookConnectorCore.Core;
using Zaltavex.OutlookConnectorCore.Core.Operations;
using Zaltavex.OutlookConnectorCore.Core.Operations.Arguments;
using Zaltavex.OutlookConnectorCore.Requests;
using Zaltavex.OutlookConnectorDefs.Interfaces.Core;
using Zaltavex.OutlookConnectorDefs.Objects;
using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Zaltavex.OutlookConnectorAddIn
{
    /// <summary>
    /// The add-in's user interface (ILoader) in its plainest form: WinForms questions and messages,
    /// one progress window, the notification centre, folder groups and categories through the
    /// object model, and DisplayItem* through the ItemManager; the update steps (IUpdateController).
    /// The forms live on one UI thread of the add-in's own; questions wait for the answer, messages
    /// do not. Every message is logged.
    /// </summary>
    public class Loader : ILoader, IUpdateController
    {
        /// <summary>
        /// The UI thread's hidden form, made once a process: Outlook may connect the add-in again in
        /// the same process, and WinForms under Mono runs only one message loop thread well.
        /// </summary>
        private static readonly Lazy<Form> s_ui = new Lazy<Form>(StartUiThread);

        /// <summary>
        /// Used for categories, the navigation pane, the Outlook version and Quit.
        /// </summary>
        private readonly Outlook.Application m_application;
        /// <summary>
        /// The shared hidden form from s_ui. Invoke and BeginInvoke go through its window handle,
        /// and it owns every message box and dialog.
        /// </summary>
        private readonly Form m_ui;
        /// <summary>
        /// Also carries the status text that SetStatus writes.
        /// </summary>
        private readonly ProgressWindow m_progressWindow;
        private readonly NotificationCenterWindow m_notificationCenter;
        /// <summary>
        /// The offline notice. It is null while no notice is shown and is touched only on the UI
        /// thread.
        /// </summary>
        private Form m_goingOffline;
        /// <summary>
        /// Set by CreateUpdateIcon and cleared by DestroyUpdateIcon. While it is null,
        /// DisplayPercentage only logs.
        /// </summary>
        private IProgress m_updateProgress;
        private Logger.Helper m_log = new Logger.Helper("Loader");

        public Loader(Outlook.Application application)
        {
            m_application = application;
            // The first Value runs StartUiThread. Later Loaders in the same process get the same
            // form and thread, and Lazy's default mode makes concurrent first calls wait for that
            // single start.
            m_ui = s_ui.Value;
            // WinForms controls must be used from the thread that created them, so both windows
            // are built through OnUi on the UI thread.
            m_progressWindow = OnUi(() => new ProgressWindow());
            m_notificationCenter = OnUi(() => new NotificationCenterWindow());
        }

        private static Form StartUiThread()
        {
            // Lets the caller wait until the form has a handle, because Invoke on a form with no
            // handle throws.
            var created = new ManualResetEvent(false);
            Form ui = null;
            var thread = new Thread(() =>
            {
                ui = new Form { ShowInTaskbar = false };
                // Reading Handle creates the window handle on this thread and so binds the form to
                // the message loop below.
                IntPtr handle = ui.Handle;
                created.Set();
                // Run with no main form keeps pumping until the thread ends, so closing forms
                // never stops it.
                System.Windows.Forms.Application.Run();
            });
            // WinForms dialogs need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive when Outlook exits.
            thread.IsBackground = true;
            thread.Name = "Add-in UI";
            thread.Start();
            // ui is assigned before Set, so the value returned here is already the created form.
            created.WaitOne();
            return ui;
        }

        /// <summary>
        /// Receives the folder changes FolderSync passes on as item synchronizations.
        /// </summary>
        public SyncerCore Syncer { get; set; }

        /// <summary>
        /// The same window that NotificationError and NewMessage add entries to.
        /// </summary>
        public NotificationCenterWindow NotificationCenterDisplay
        {
            get { return m_notificationCenter; }
        }

        /// <summary>
        /// Set only by the AskQuestionAsync(IAsyncResult) overload and holds the last answer
        /// collected that way.
        /// </summary>
        public DialogResult AskQuestionResult { get; private set; }

        /// <summary>
        /// Hides this Loader's forms; the UI thread stays for the next start.
        /// </summary>
        public void Close()
        {
            // Invoke is used so the windows are hidden before Close returns.
            OnUi(() =>
            {
                m_goingOffline?.Close();
                m_progressWindow.Hide();
                m_notificationCenter.Hide();
                return true;
            });
        }

        #region Items, through the ItemManager

        /// <summary>
        /// Fills the Outlook item the item's EntryID names.
        /// </summary>
        public bool DisplayItemInOutlook(Item item)
        {
            ItemManager manager = RootObjectsManagerOOM.Instance.ItemManager;
            // The Outlook object is found through the EntryID stored on the Item, so that EntryID
            // must be set before the call.
            return manager.DisplayItem(item, manager.GetItemFromID(item.EntryID));
        }

        public bool DisplayItemFlagsInOutlook(Item item)
        {
            ItemManager manager = RootObjectsManagerOOM.Instance.ItemManager;
            return manager.DisplayItemFlags(item, manager.GetItemFromID(item.EntryID));
        }

        public void DisplayCustomPropertiesInOutlook(string entryId, Item item)
        {
            RootObjectsManagerOOM.Instance.ItemManager.DisplayCustomPropertiesInOutlook(entryId, item);
        }

        public bool DisplayItemAttendeesInOutlook(Item item)
        {
            return RootObjectsManagerOOM.Instance.ItemManager.DisplayItemAttendees(item);
        }

        public void ActionSynchronizationRequested(string entryId)
        {
            // Nothing is queued while Syncer is unset. Otherwise the entry is queued with SyncType
            // SpecifiedIfSubscribed.
            Syncer?.EnqueueRequest(new ItemSynchronization(entryId, ItemSynchronization.SyncType.SpecifiedIfSubscribed));
        }

        #endregion

        #region State, progress and notifications

        public void ChangeItemSyncIcon(bool active)
        {
            // The three icon methods write one shared status text, so turning one off clears
            // whatever another set. For example, ChangeItemSyncIcon(false) after
            // ChangeFolderSyncIcon(true) blanks the folder text.
            SetStatus(active ? Text("ADDIN_ITEM_SYNC") : string.Empty);
        }

        public void ChangeFolderSyncIcon(bool active)
        {
            SetStatus(active ? Text("ADDIN_FOLDER_SYNC") : string.Empty);
        }

        public void DisplayNotifyTrayIcon(bool hide = true)
        {
            // The flag is inverted: the default true clears the status, and false shows the
            // notifications caption.
            SetStatus(hide ? string.Empty : Text("ADDIN_NOTIFICATIONS_CAPTION"));
        }

        public void ShowNotificationCenter()
        {
            // Activate brings the window to the front when it is already open.
            OnUi(() => { m_notificationCenter.Show(); m_notificationCenter.Activate(); return true; });
        }

        /// <summary>
        /// Shows the access-rights form of the folder (the ribbon's Sharing).
        /// </summary>
        public void ShowAccessRights(Folder folder)
        {
            // Each call opens a new modeless form that is not kept, so several can be open at
            // once.
            OnUi(() => { new AccessRightsForm(folder).Show(); return true; });
        }

        public void NotificationError(string text)
        {
            m_log.WriteLog(LogLevel.Error, text);
            // Error notifications carry no detail lines.
            m_notificationCenter.AddNotificationLog(new NotificationLog(text, null, NotificationLog.NotificationTypes.Error));
        }

        /// <summary>
        /// New mail in a folder (its name and the count), or a single new mail (its EntryID given): then
        /// the first argument is the mail's subject and, on a second line, the start of its body.
        /// </summary>
        public void NewMessage(string folder, int count, string entryId, string title = "")
        {
            string text;
            List<string> details = null;
            // Without an EntryID, the folder name and count fill ADDIN_NEW_MAIL.
            if (string.IsNullOrEmpty(entryId))
            {
                text = Setup.Core.Tools.SafeStringFormat(Text("ADDIN_NEW_MAIL"), folder, count);
            }
            else
            {
                // The limit of 2 keeps any further newlines inside the body part.
                string[] mail = folder.Split(new[] { '\n' }, 2);
                text = Setup.Core.Tools.SafeStringFormat(Text("ADDIN_NEW_MAIL_ITEM"), mail[0]);
                // For example, "Lunch\nSee you at noon" gives the text with "Lunch" and one detail
                // line, "See you at noon". Both "Lunch\n" and "Lunch" give no details.
                details = mail.Length > 1 && mail[1] != "" ? new List<string> { mail[1] } : null;
            }
            m_log.WriteLog(LogLevel.NormalPriority, text);
            m_notificationCenter.AddNotificationLog(new NotificationLog(text, details, NotificationLog.NotificationTypes.Type_Information));
        }

        public IProgress AddProgress()
        {
            // Defaults to a bar of 100 steps.
            return AddProgress(100);
        }

        public IProgress AddProgress(int maxProgressValue)
        {
            // The entry is made on the UI thread, and Invoke returns it to the caller once it
            // exists.
            return OnUi(() => m_progressWindow.Add(maxProgressValue));
        }

        public void RemoveProgress(IProgress progress)
        {
            // Removes the entry at once, unlike HideProgress, which only makes it invisible.
            progress.RemoveAndDestroyImmediately();
        }

        public void HideProgress(IProgress progress)
        {
            // Only entries made by AddProgress are ProgressWindow.Entry objects. Any other
            // IProgress fails the cast with InvalidCastException.
            OnUi(() => ((ProgressWindow.Entry)progress).Visible = false);
        }

        public void ShowGoingOffline()
        {
            OnUi(() =>
            {
                // A bare 300 by 60 form whose caption is the notice text.
                m_goingOffline = new Form { Text = Text("ADDIN_GOING_OFFLINE"), Size = new Size(300, 60), ShowInTaskbar = false };
                m_goingOffline.Show();
                return true;
            });
        }

        public void HideGoingOffline()
        {
            OnUi(() =>
            {
                m_goingOffline?.Close();
                // Cleared so a later Close or HideGoingOffline finds nothing to close.
                m_goingOffline = null;
                return true;
            });
        }

        public void GoToOffline()
        {
            // Going offline or back online changes only the status text.
            SetStatus(Text("ADDIN_OFFLINE"));
        }

        public void GoFromOffline()
        {
            SetStatus(Text("ADDIN_ONLINE"));
        }

        #endregion

        #region Messages and questions

        public void DisplayError(string message, string stackTrace)
        {
            // The stack trace goes only to the log, and the box shows the message alone.
            m_log.WriteLog(LogLevel.Error, message + Environment.NewLine + stackTrace);
            Show(Text("ADDIN_ERROR_CAPTION"), message, MessageBoxIcon.Error);
        }

        public void DisplayError(string message)
        {
            DisplayError(message, string.Empty);
        }

        public DialogResult RespondToError(string message)
        {
            // Blocks until the user picks Retry or Cancel, and returns that choice.
            return Ask(Text("ADDIN_ERROR_CAPTION"), message, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
        }

        public DialogResult AskQuestion(string caption, string message)
        {
            return Ask(caption, message, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        }

        public IAsyncResult AskQuestionAsync(string caption, string message)
        {
            m_log.WriteLog(LogLevel.NormalPriority, string.Format("Question: {0}: {1}", caption, message));
            // The box is posted with BeginInvoke, so the caller goes on at once and gets the
            // IAsyncResult to pass to the overload below. Unlike Ask, the answer is not logged.
            Func<DialogResult> ask = () => MessageBox.Show(m_ui, message, caption, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            return m_ui.BeginInvoke(ask);
        }

        public void AskQuestionAsync(IAsyncResult async)
        {
            // EndInvoke blocks until the box is answered and returns the delegate's result as an
            // object. The IAsyncResult must come from AskQuestionAsync on this Loader's form.
            AskQuestionResult = (DialogResult)m_ui.EndInvoke(async);
        }

        public DialogResult AskReadReceipts(string from, string subject)
        {
            // The sender and subject fill the text, and the answer is Yes or No.
            return Ask(Text("ADDIN_READ_RECEIPT_CAPTION"), Setup.Core.Tools.SafeStringFormat(Text("ADDIN_READ_RECEIPT_TEXT"), from, subject), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }

        public void ShowMessageBox(string caption, string message)
        {
            Show(caption, message, MessageBoxIcon.Information);
        }

        public void WrongServerVersion(string message)
        {
            // Shown as a warning and posted without waiting, as is the next message.
            Show(Text("ADDIN_ERROR_CAPTION"), message, MessageBoxIcon.Warning);
        }

        public void UnableToReachGroupwareService(string message)
        {
            Show(Text("ADDIN_ERROR_CAPTION"), message, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Called with true when the connection is made again (the notice goes), with false when the
        /// server cannot be reached.
        /// </summary>
        public void CannotConnect(bool close)
        {
            // With true, no box is shown and the status returns to the online text.
            if (close)
            {
                SetStatus(Text("ADDIN_ONLINE"));
                return;
            }
            Show(Text("ADDIN_ERROR_CAPTION"), Text("ADDIN_CANNOT_CONNECT"), MessageBoxIcon.Warning);
        }

        public void PortOccupied()
        {
            // The configured POP3 port is inserted into the text.
            Show(Text("ADDIN_ERROR_CAPTION"), Setup.Core.Tools.SafeStringFormat(Text("ADDIN_PORT_OCCUPIED"), ConnectorSettings.Instance.Pop3Port), MessageBoxIcon.Warning);
        }

        /// <summary>
        /// The server refused the password: the one entered takes its place for the next login.
        /// </summary>
        public void ChangePassword()
        {
            // The prompt names the configured address. The entered password is stored without any
            // call to the server, and cancelling keeps the old one.
            string password = AskPassword(Setup.Core.Tools.SafeStringFormat(Text("ADDIN_PASSWORD_TEXT"), ConnectorSettings.Instance.Email));
            if (password != null)
            {
                ConnectorSettings.Instance.Password = password;
            }
        }

        /// <summary>
        /// The password has expired: the new one is set on the server, and kept once the server
        /// took it.
        /// </summary>
        public void ChangePasswordExpired()
        {
            ChangePasswordOnServer(Text("ADDIN_PASSWORD_EXPIRED_TEXT"));
        }

        /// <summary>
        /// Asks for a new password and sets it on the server (the ChangePassword operation); once the
        /// server took it, it is kept in the settings and in Outlook's SMTP account.
        /// </summary>
        public void ChangePasswordOnServer(string message)
        {
            string password = AskPassword(message);
            if (password == null)
            {
                return;
            }
            // The operation gets the stored password and the new one.
            var operation = new ChangePassword(ConnectorSettings.Instance.Password, password);
            operation.OperationCompleted += (sender, e) =>
            {
                // Completion arguments of any other type count as a failure.
                bool success = e is ChangePasswordArgs && ((ChangePasswordArgs)e).Success;
                if (success)
                {
                    ConnectorSettings.Instance.NewProfilePassword(password);
                    // Without a Syncer, the settings still take the new password, but the SMTP
                    // account is not changed.
                    Syncer?.ChangeSmtpPasswordOOM(password);
                }
                // ShowMessageBox only posts the box, so the handler returns without waiting on the
                // user.
                ShowMessageBox(Text("ADDIN_PASSWORD_CAPTION"), Text(success ? "ADDIN_PASSWORD_CHANGED" : "ADDIN_PASSWORD_NOT_CHANGED"));
            };
            // The handler is attached before Start, so a completion raised inside Start is not
            // missed.
            operation.Start();
        }

        public void DialogClearMsgService(string version, object database)
        {
            // Only logs the version, and the database argument is not used.
            m_log.WriteLog(LogLevel.NormalPriority, string.Format("Database version {0} opened", version));
        }

        #endregion

        #region Outlook: folder groups, categories, version

        /// <summary>
        /// A shared folder is listed in the navigation group named after its owner, or in My Folders
        /// where no such group is.
        /// </summary>
        public void AddFolderGroup(Folder folder)
        {
            var oFolder = RootObjectsManagerOOM.Instance.Session.GetFolderFromID(folder.OutlookId);
            var groups = MailGroups();
            Outlook.NavigationGroup group = null;
            // The loop does not stop at a match, so when several groups carry the owner's name,
            // the last one wins.
            foreach (Outlook.NavigationGroup candidate in groups)
            {
                if (candidate.Name == folder.Owner)
                {
                    group = candidate;
                }
            }
            group = group ?? groups.GetDefaultNavigationGroup(Outlook.OlGroupType.olMyFoldersGroup);
            // Matching by EntryID keeps a folder that is already listed from being added twice.
            foreach (Outlook.NavigationFolder listed in group.NavigationFolders)
            {
                if (listed.Folder.EntryID == oFolder.EntryID)
                {
                    return;
                }
            }
            group.NavigationFolders.Add(oFolder);
        }

        /// <summary>
        /// Takes folders that no longer exist out of the navigation groups.
        /// </summary>
        public void DeleteEmptyFolderGroups()
        {
            foreach (Outlook.NavigationGroup group in MailGroups())
            {
                // Removals are collected first and made after the loop, so NavigationFolders is
                // not changed while foreach walks it.
                var gone = new List<Outlook.NavigationFolder>();
                foreach (Outlook.NavigationFolder listed in group.NavigationFolders)
                {
                    if (!RootObjectsManagerOOM.Instance.FolderManagerOOM.CheckFolderFromId(listed.Folder.EntryID))
                    {
                        gone.Add(listed);
                    }
                }
                gone.ForEach(group.NavigationFolders.Remove);
            }
        }

        public Dictionary<string, Outlook.OlCategoryColor> GetCategories()
        {
            var categories = new Dictionary<string, Outlook.OlCategoryColor>();
            // If two categories share a name, the later one's colour is kept.
            foreach (Outlook.Category category in m_application.Session.Categories)
            {
                categories[category.Name] = category.Color;
            }
            return categories;
        }

        public bool AddCategory(string categoryName, Outlook.OlCategoryColor categoryColor)
        {
            // Returns true whenever it returns; a failure in Categories.Add surfaces as an
            // exception instead.
            m_application.Session.Categories.Add(categoryName, categoryColor);
            return true;
        }

        /// <summary>
        /// Gives each named category its colour, adding the ones Outlook lacks.
        /// </summary>
        public bool UpdateCategories(Dictionary<string, Outlook.OlCategoryColor> outlookCategories)
        {
            // Read once before the loop. For example, a requested Red with the red colour becomes
            // an Add when Outlook has no Red, and a colour change when Outlook's Red is blue.
            // Categories not named are left as they are.
            var existing = GetCategories();
            foreach (var category in outlookCategories)
            {
                if (!existing.ContainsKey(category.Key))
                {
                    AddCategory(category.Key, category.Value);
                }
                else if (existing[category.Key] != category.Value)
                {
                    m_application.Session.Categories[category.Key].Color = category.Value;
                }
            }
            return true;
        }

        public string GetOutlookVersion()
        {
            return m_application.Version;
        }

        private Outlook.NavigationGroups MailGroups()
        {
            // Needs an open explorer and takes the navigation groups of its Mail module.
            var module = (Outlook.MailModule)m_application.ActiveExplorer().NavigationPane.Modules.GetNavigationModule(Outlook.OlNavigationModuleType.olModuleMail);
            return module.NavigationGroups;
        }

        #endregion

        #region Updates

        /// <summary>
        /// Offers the newer version: yes downloads it (UpdateManager), no dismisses that version.
        /// </summary>
        public void ShowUpdateIsAvailable(UpdatePackage updatePackage, string currentVersion)
        {
            // The offered version and the current version fill the text.
            string text = Setup.Core.Tools.SafeStringFormat(Text("ADDIN_UPDATE_AVAILABLE"), updatePackage.Version, currentVersion);
            if (Ask(Text("ADDIN_UPDATE_CAPTION"), text, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                UpdateManager.Instance.Download(updatePackage);
            }
            else
            {
                UpdateManager.Instance.Dismiss(updatePackage);
            }
        }

        /// <summary>
        /// Asks to install the downloaded version now: yes quits Outlook for its setup, no reminds later.
        /// </summary>
        public void ShowUpdateReadyDialog(UpdatePackage updatePackate)
        {
            string text = Setup.Core.Tools.SafeStringFormat(Text("ADDIN_UPDATE_READY"), updatePackate.Version);
            // Only the downloaded package's version is shown.
            if (Ask(Text("ADDIN_UPDATE_CAPTION"), text, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                UpdateManager.Instance.Install(updatePackate);
            }
            else
            {
                UpdateManager.Instance.RemindLater(updatePackate);
            }
        }

        public void ShowUpdateIsCurrent()
        {
            // Posted as information without waiting.
            Show(Text("ADDIN_UPDATE_CAPTION"), Text("ADDIN_UPDATE_CURRENT"), MessageBoxIcon.Information);
        }

        public void DisplayPercentage(int percentage)
        {
            // The formatted text is logged at debug level and also shown as the entry's caption
            // line.
            string text = Setup.Core.Tools.SafeStringFormat(Text("ADDIN_UPDATE_PERCENTAGE"), percentage);
            m_log.WriteLog(LogLevel.DebugPriority, text);
            m_updateProgress?.ReportProgress(text);
            // The bar's maximum is 100, so the percentage fills it directly, and 50 shows half.
            m_updateProgress?.UpdateProgressBar(percentage);
        }

        public void InvalidUpdate()
        {
            Show(Text("ADDIN_UPDATE_CAPTION"), Text("ADDIN_UPDATE_INVALID"), MessageBoxIcon.Error);
        }

        /// <summary>
        /// The download shows as an entry of the progress window.
        /// </summary>
        public void CreateUpdateIcon()
        {
            // A maximum of 100 matches the percentages that DisplayPercentage passes.
            m_updateProgress = AddProgress(100);
            m_updateProgress.SetCaption(Text("ADDIN_UPDATE_CAPTION"));
        }

        public void DestroyUpdateIcon()
        {
            m_updateProgress?.RemoveAndDestroyImmediately();
            // Cleared so later DisplayPercentage calls only log.
            m_updateProgress = null;
        }

        public void QuitOutlook()
        {
            m_application.Quit();
        }

        #endregion

        #region Helpers

        private static string Text(string key)
        {
            // Every user-visible text comes from the localizer by key.
            return Localizer.Instance.GetText(key);
        }

        private T OnUi<T>(Func<T> action)
        {
            // Invoke runs the function on the UI thread, waits for it and returns its result as an
            // object, cast here to T. An exception thrown inside it reaches the caller.
            return (T)m_ui.Invoke(action);
        }

        private void SetStatus(string status)
        {
            // Posted without waiting, so status changes apply on the UI thread in the order they
            // were called.
            m_ui.BeginInvoke(new Action(() => m_progressWindow.Status = status));
        }

        private void Show(string caption, string message, MessageBoxIcon icon)
        {
            m_log.WriteLog(LogLevel.NormalPriority, string.Format("Message: {0}: {1}", caption, message));
            // The message is logged first and the box is posted, so the caller never waits for the
            // user.
            m_ui.BeginInvoke(new Action(() => MessageBox.Show(m_ui, message, caption, MessageBoxButtons.OK, icon)));
        }

        private DialogResult Ask(string caption, string message, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            m_log.WriteLog(LogLevel.NormalPriority, string.Format("Question: {0}: {1}", caption, message));
            // Blocks until the user answers, and the answer is logged next to the question.
            DialogResult result = OnUi(() => MessageBox.Show(m_ui, message, caption, buttons, icon));
            m_log.WriteLog(LogLevel.NormalPriority, string.Format("Answer: {0}", result));
            return result;
        }

        /// <summary>
        /// Asks for a password; null when the user cancels.
        /// </summary>
        private string AskPassword(string message)
        {
            m_log.WriteLog(LogLevel.NormalPriority, string.Format("Password prompt: {0}", message));
            return OnUi(() =>
            {
                // The using disposes the form after box.Text has been read inside it.
                using (var form = new Form { Text = Text("ADDIN_PASSWORD_CAPTION"), ClientSize = new Size(320, 100), FormBorderStyle = FormBorderStyle.FixedDialog })
                {
                    var label = new Label { Text = message, Location = new Point(8, 8), Size = new Size(304, 32) };
                    var box = new TextBox { UseSystemPasswordChar = true, Location = new Point(8, 42), Width = 304 };
                    var ok = new Button { Text = Text("BTN_OK"), DialogResult = DialogResult.OK, Location = new Point(156, 70) };
                    var cancel = new Button { Text = Text("BTN_CANCEL"), DialogResult = DialogResult.Cancel, Location = new Point(237, 70) };
                    form.Controls.AddRange(new Control[] { label, box, ok, cancel });
                    // Enter means OK and Escape means Cancel. Closing the window also gives
                    // Cancel, and so null.
                    form.AcceptButton = ok;
                    form.CancelButton = cancel;
                    return form.ShowDialog(m_ui) == DialogResult.OK ? box.Text : null;
                }
            });
        }

        #endregion
    }
}
