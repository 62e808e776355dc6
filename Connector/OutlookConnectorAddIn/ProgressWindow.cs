/*
 * Shows one panel per running task beneath a status line, and shows the window again whenever a
 * task is added. Add builds an Entry, places it and returns it as the task's IProgress. The
 * entry's update methods post their changes to its UI thread and are ignored once it is disposed.
 * When an entry reaches an ending status, it removes and disposes itself, and the window hides
 * once no entry is left.
 */
using System.Drawing;
using System.Windows.Forms;
using Setup.Core;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorDefs.Interfaces.Core;

namespace Zaltavex.OutlookConnectorAddIn
{
    /// <summary>
    /// The synchronization window: a status line and one entry (caption, message, bar) per running
    /// task. Created on the add-in's UI thread; the entries change themselves there.
    /// </summary>
    public class ProgressWindow : Form
    {
        private readonly Label m_status = new Label { Dock = DockStyle.Top, Height = 20 };
        private readonly FlowLayoutPanel m_entries = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true, WrapContents = false };

        public ProgressWindow()
        {
            Text = Localizer.Instance.GetText("ADDIN_PROGRESS_CAPTION");
            ClientSize = new Size(420, 240);
            ShowInTaskbar = false;
            // The fill panel goes in first so that the status label, added later, is docked first
            // and keeps the top strip.
            Controls.Add(m_entries);
            Controls.Add(m_status);
        }

        public string Status
        {
            get { return m_status.Text; }
            set { m_status.Text = value; }
        }

        public Entry Add(int maxValue)
        {
            var entry = new Entry(maxValue);
            m_entries.Controls.Add(entry);
            // Show also brings back a window the user hid by closing it.
            Show();
            return entry;
        }

        /// <summary>
        /// Closing hides the window; it comes back with the next task.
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

        public class Entry : Panel, IProgress
        {
            private readonly Label m_caption = new Label { Location = new Point(0, 0), Size = new Size(400, 18) };
            private readonly Label m_message = new Label { Location = new Point(0, 18), Size = new Size(400, 18) };
            private readonly ProgressBar m_bar = new ProgressBar { Location = new Point(0, 38), Size = new Size(400, 14) };

            public Entry(int maxValue)
            {
                Size = new Size(404, 58);
                m_bar.Maximum = maxValue;
                Controls.AddRange(new Control[] { m_caption, m_message, m_bar });
            }

            public void ChangeProgressBar(ProgressBarStyle style, int maxValue)
            {
                Later(() => { m_bar.Style = style; m_bar.Maximum = maxValue; });
            }

            public void SetCaption(string caption)
            {
                Later(() => m_caption.Text = caption);
            }

            public void ReportProgress(string message)
            {
                Later(() => m_message.Text = message);
            }

            public void UpdateProgressBar(int value)
            {
                // Clamping runs inside the posted action, so it uses the Maximum set by a
                // ChangeProgressBar queued earlier. With Minimum 0 and Maximum 100, 130 becomes
                // 100 and -5 becomes 0.
                Later(() => m_bar.Value = System.Math.Max(m_bar.Minimum, System.Math.Min(m_bar.Maximum, value)));
            }

            /// <summary>
            /// A task whose work has ended (finished, aborted, or idle: nothing runs) leaves the window.
            /// </summary>
            public void SetStatus(ProgressStatus status)
            {
                if (status == ProgressStatus.Completed || status == ProgressStatus.Aborted || status == ProgressStatus.Idle)
                {
                    RemoveAndDestroyImmediately();
                }
            }

            public void RemoveAndDestroyImmediately()
            {
                Later(() =>
                {
                    // Parent is kept before removal because Remove clears it. A second queued
                    // removal finds no parent and only disposes again.
                    Control window = Parent;
                    Parent?.Controls.Remove(this);
                    Dispose();
                    // Once the last entry is gone, the form holding the panel hides until the next
                    // Add.
                    if (window != null && window.Controls.Count == 0)
                    {
                        window.FindForm()?.Hide();
                    }
                });
            }

            private void Later(System.Action action)
            {
                // An entry disposed by its removal drops later updates instead of posting to a
                // destroyed control.
                if (!IsDisposed)
                {
                    BeginInvoke(action);
                }
            }
        }
    }
}
