/*
 * Lists what is missing: the .NET requirement text and, when the VSTO redistributable is
 * suggested, one more line. The page's action installs these through Commence and runs a fresh
 * detection on a background thread. It then returns to the UI thread through BeginInvoke to hide
 * the marquee, re-enable the buttons and report completion. Next moves on to the folder page only
 * if the installation has not failed and nothing is still missing; otherwise it records the
 * failure and opens the failure page.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Setup.Core;
using Setup.Core.InstallActions;
using Setup.Forms.WizardPages.Base;

namespace Setup.Forms.WizardPages
{
    /// <summary>
    /// Lists the missing prerequisites; Next installs them (Prerequisities.Commence) and goes on
    /// once they are found, else to the failure page.
    /// </summary>
    public class PagePrerequisities : Page
    {
        private readonly Label lbText = new Label { AutoSize = false, Height = 60 };
        private readonly Label lbMissing = new Label { AutoSize = false, Height = 60 };
        private readonly ProgressBar pbInstall = new ProgressBar { Style = ProgressBarStyle.Marquee, Visible = false };

        public PagePrerequisities()
        {
            TableLayoutPanel table = PageLayout.Create(this);
            PageLayout.AddRow(table, null, lbText, true);
            PageLayout.AddRow(table, null, lbMissing, true);
            PageLayout.AddRow(table, null, pbInstall, true);
            m_isAction = true;
        }

        public override void Init()
        {
            // A null requirement becomes empty so the append below works. Trim removes the leading
            // newline when only the VSTO line is present, and an empty result leaves the label
            // blank.
            string missing = Prerequisities.Instance.DotNetRequired ?? string.Empty;
            if (Prerequisities.Instance.SuggestedVsto == Vsto.Redist)
            {
                missing += Environment.NewLine + Localizer.Instance.GetText("PPR_VSTO");
            }
            lbMissing.Text = missing.Trim();
            base.Init();
        }

        public override void Action()
        {
            // The buttons stay disabled for the whole run, so a second install cannot start and
            // the page cannot be left mid-way.
            ChangeButtons(false);
            pbInstall.Visible = true;
            new Thread(() =>
            {
                Prerequisities.Instance.Commence();
                // Detection runs again after Commence so that PrerequisitiesMissing, read in Next,
                // reflects what is installed now.
                Prerequisities.Instance.DetectPrerequisities();
                // Controls may only be touched on the UI thread, hence BeginInvoke from this
                // worker thread.
                BeginInvoke((Action)(() =>
                {
                    pbInstall.Visible = false;
                    ChangeButtons(true);
                    OnActionCompleted();
                }));
            }) { Name = "Prerequisities", IsBackground = true }.Start();
        }

        public override void Next()
        {
            if (Installer.Instance.Installation.Succeeded() && !Prerequisities.Instance.PrerequisitiesMissing)
            {
                PageManager.Instance.SetCurrentPage(PageManager.Pages.Folder);
                return;
            }
            // LastAction and LastError supply the failure page's message.
            Installer.Instance.Config.LastAction = m_caption;
            Installer.Instance.Config.LastError = Localizer.Instance.GetText("PPR_FAILED");
            Installer.Instance.Installation.Fail();
            PageManager.Instance.SetCurrentPage(PageManager.Pages.Fail);
        }

        public override void Localize()
        {
            m_caption = Localizer.Instance.GetText("PPR_CAPTION");
            lbText.Text = Localizer.Instance.GetText("PPR_TEXT");
        }
    }
}
