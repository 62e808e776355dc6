/*
 * Shows notification logs and a per-folder ignore list in a window that hides on close and takes
 * updates from any thread. Each update is posted through Later onto the thread that owns the
 * window handle. The ignore list keeps one row per folder, keyed by the folder's entry id, and the
 * clear button passes the selected ids to ClearIgnoreListClicked listeners.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Setup.Core;
using Zaltavex.OutlookConnectorDefs.Interfaces.Notifications;
using Zaltavex.OutlookConnectorDefs.Objects;

namespace Zaltavex.OutlookConnectorAddIn
{
    /// <summary>
    /// The notification centre's display: the notifications, and the folders with ignored items,
    /// whose list a button clears. Created on the add-in's UI thread; called from any thread.
    /// </summary>
    public class NotificationCenterWindow : Form, INotificationCenterDisplay
    {
        private readonly ListBox m_notifications = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
        private readonly ListView m_ignored = new ListView { Dock = DockStyle.Bottom, Height = 100, View = View.List };
        private readonly Button m_clear = new Button { Dock = DockStyle.Bottom };

        public NotificationCenterWindow()
        {
            Text = Localizer.Instance.GetText("ADDIN_NOTIFICATIONS_CAPTION");
            m_clear.Text = Localizer.Instance.GetText("ADDIN_CLEAR_IGNORE_LIST");
            ClientSize = new Size(480, 320);
            ShowInTaskbar = false;
            // Docking runs from the last added control back to the first. The button therefore
            // takes the bottom edge, the ignored list sits above it, and the notification list
            // fills the rest.
            Controls.Add(m_notifications);
            Controls.Add(m_ignored);
            Controls.Add(m_clear);
            m_clear.Click += (sender, e) =>
            {
                // One event is raised per selected row, carrying the folder id held in Tag; with
                // nothing selected, no event fires.
                foreach (ListViewItem item in m_ignored.SelectedItems)
                {
                    ClearIgnoreListClicked?.Invoke(this, new ClearIgnoreListEventArgs((string)item.Tag));
                }
            };
            // BeginInvoke throws while no handle exists, so reading Handle creates it now.
            IntPtr handle = Handle;
        }

        public event ClearIgnoreListClickedDelegate ClearIgnoreListClicked;

        public void AddNotificationLog(NotificationLog notification)
        {
            Later(() =>
            {
                // Type X, message M and details d1 and d2 give three rows: "[X] M", "    d1" and "
                // d2". When Details is null, only the first row is added.
                m_notifications.Items.Add(string.Format("[{0}] {1}", notification.Type, notification.Message));
                if (notification.Details != null)
                {
                    notification.Details.ForEach(detail => m_notifications.Items.Add("    " + detail));
                }
            });
        }

        public void AddIgnoreListContent(FolderIgnoreListContent content)
        {
            ItemIgnored(content);
        }

        public void ItemIgnored(FolderIgnoreListContent ignoredItem)
        {
            Later(() =>
            {
                // Removing the folder's row by key before adding keeps one row per folder. An
                // updated count, such as "Inbox (3)", moves the row to the end.
                m_ignored.Items.RemoveByKey(ignoredItem.FolderEntryId);
                m_ignored.Items.Add(new ListViewItem(string.Format("{0} ({1})", ignoredItem.FolderName, ignoredItem.Count)) { Name = ignoredItem.FolderEntryId, Tag = ignoredItem.FolderEntryId });
            });
        }

        public void IgnoreListDeleted(string folderEntryId)
        {
            Later(() => m_ignored.Items.RemoveByKey(folderEntryId));
        }

        /// <summary>
        /// Closing hides the window.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }

        private void Later(System.Action action)
        {
            // BeginInvoke returns at once; the queued actions run on the UI thread in the order
            // they were posted.
            BeginInvoke(action);
        }
    }
}
