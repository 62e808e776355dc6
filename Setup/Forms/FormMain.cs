using System;
using System.Drawing;
using System.Windows.Forms;
using Setup.Core;
using Setup.Forms.WizardPages.Base;

namespace Setup.Forms
{
    /// <summary>
    /// The wizard window: shows PageManager's current page with its caption and the Back, Next and
    /// Cancel buttons the page enables. Next validates the page, runs its action first when it is
    /// an action page (moving on once the action completes, unless the page asks to retry) and then
    /// lets the page pick the next one. A page that finishes the installation closes the window.
    /// </summary>
    public class FormMain : Form
    {
        private readonly Label lbCaption;
        private readonly Panel pnlPage;
        private readonly Button btnBack;
        private readonly Button btnNext;
        private readonly Button btnCancel;
        private bool m_actionPending;

        public FormMain()
        {
            Text = Constants.FullSyncName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(440, 460);

            lbCaption = new Label { Location = new Point(12, 10), Size = new Size(414, 24), Font = new Font(Font.FontFamily, 11F, FontStyle.Bold) };
            pnlPage = new Panel { Location = new Point(12, 40), Size = new Size(414, 365) };
            btnBack = new Button { Location = new Point(184, 420), Size = new Size(75, 25) };
            btnNext = new Button { Location = new Point(265, 420), Size = new Size(75, 25) };
            btnCancel = new Button { Location = new Point(351, 420), Size = new Size(75, 25) };
            btnBack.Click += OnBackClick;
            btnNext.Click += OnNextClick;
            btnCancel.Click += OnCancelClick;
            AcceptButton = btnNext;
            Controls.AddRange(new Control[] { lbCaption, pnlPage, btnBack, btnNext, btnCancel });

            foreach (Page page in PageManager.Instance.AvailablePages())
            {
                page.ButtonsChanged += () => RunOnUi(UpdateButtons);
                page.PageSwitchRequested += () => RunOnUi(ShowCurrentPage);
                page.InstallationFinished += () => BeginInvoke((Action)Close);
                page.ActionCompleted += () => RunOnUi(OnActionCompleted);
            }
            Localizer.Instance.CallForLocalization();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            ShowCurrentPage();
            ForegroundUtils.ToForeground(Handle);
        }

        private void RunOnUi(Action action)
        {
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(action);
                return;
            }
            action();
        }

        private void ShowCurrentPage()
        {
            Page page = PageManager.Instance.CurrentPage;
            if (page == null)
            {
                Close();
                return;
            }
            if (pnlPage.Controls.Count == 0 || pnlPage.Controls[0] != page)
            {
                pnlPage.Controls.Clear();
                page.Dock = DockStyle.Fill;
                pnlPage.Controls.Add(page);
            }
            m_actionPending = false;
            page.Init();
            if (PageManager.Instance.CurrentPage != page)
            {
                // Init moved on by itself (a page with nothing to ask).
                ShowCurrentPage();
                return;
            }
            lbCaption.Text = page.Caption;
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            Page page = PageManager.Instance.CurrentPage;
            if (page == null)
            {
                return;
            }
            lbCaption.Text = page.Caption;
            btnBack.Text = Localizer.Instance.GetText("BTN_BACK");
            btnNext.Text = Localizer.Instance.GetText(page.IsLastPage ? "BTN_FINISH" : "BTN_NEXT");
            btnCancel.Text = Localizer.Instance.GetText("BTN_CANCEL");
            btnBack.Enabled = page.BtnBack && !page.IsLastPage;
            btnNext.Enabled = page.BtnNext;
            btnCancel.Enabled = page.BtnCancel && !page.IsLastPage;
        }

        private void OnNextClick(object sender, EventArgs e)
        {
            Page page = PageManager.Instance.CurrentPage;
            if (page.IsLastPage)
            {
                page.SaveInput();
                Close();
                return;
            }
            if (!page.ValidatePage())
            {
                return;
            }
            if (page.IsAction)
            {
                m_actionPending = true;
                page.Action();
                return;
            }
            GoNext(page);
        }

        private void OnActionCompleted()
        {
            Page page = PageManager.Instance.CurrentPage;
            if (!m_actionPending || page == null)
            {
                return;
            }
            m_actionPending = false;
            if (!page.RetryAction)
            {
                GoNext(page);
            }
        }

        private void GoNext(Page page)
        {
            page.Next();
            if (PageManager.Instance.CurrentPageInstalled)
            {
                ShowCurrentPage();
            }
        }

        private void OnBackClick(object sender, EventArgs e)
        {
            PageManager.Instance.PageHistoryGoBack();
            ShowCurrentPage();
        }

        private void OnCancelClick(object sender, EventArgs e)
        {
            using (var form = new FormAskQuestion(Localizer.Instance.GetText("CANCEL_CAPTION"), Localizer.Instance.GetText("CANCEL_TEXT")))
            {
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
            }
            Log.Instance.Write("Installation cancelled by the user.");
            Installer.Instance.Installation.Abort();
            Close();
        }
    }
}
