using System;
using System.Drawing;
using System.Windows.Forms;
using Setup.Core;

namespace Setup.Forms
{
    /// <summary>
    /// Shown while the installer waits for Outlook to close. It closes with OK once the wait
    /// thread reports all Outlook processes gone, with Cancel when that thread gives up, and with
    /// Abort when the user aborts (canAbort), which also stops the wait.
    /// </summary>
    public class FormRetry : Form
    {
        private readonly Installer.SyncObject m_syncObject;
        private readonly Timer m_timer = new Timer { Interval = 200 };

        public FormRetry(Installer.SyncObject syncObject, bool canAbort)
        {
            m_syncObject = syncObject;
            Text = Localizer.Instance.GetText(syncObject.FormTitle);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(380, 130);
            Controls.Add(new Label { Text = Localizer.Instance.GetText(syncObject.FormText), Location = new Point(12, 12), Size = new Size(356, 70) });
            if (canAbort)
            {
                var btnAbort = new Button { Text = Localizer.Instance.GetText("BTN_ABORT"), Location = new Point(293, 95) };
                btnAbort.Click += OnAbortClick;
                Controls.Add(btnAbort);
            }
            m_timer.Tick += OnTimerTick;
            m_timer.Start();
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            DialogResult waitResult;
            lock (m_syncObject)
            {
                waitResult = m_syncObject.WaitResult;
            }
            if (waitResult != DialogResult.None)
            {
                m_timer.Stop();
                DialogResult = waitResult == DialogResult.OK ? DialogResult.OK : DialogResult.Cancel;
            }
        }

        private void OnAbortClick(object sender, EventArgs e)
        {
            m_timer.Stop();
            lock (m_syncObject)
            {
                m_syncObject.WaitResult = DialogResult.Abort;
            }
            DialogResult = DialogResult.Abort;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
