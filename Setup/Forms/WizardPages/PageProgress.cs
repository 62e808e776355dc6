using System;
using System.Windows.Forms;
using Setup.Core;
using Setup.Forms.WizardPages.Base;

namespace Setup.Forms.WizardPages
{
    /// <summary>
    /// Runs the install chain with a progress bar and the step messages, then shows the summary
    /// or the failure page. In the wizard's UI pass (-uisequence) it ends the pass instead: the
    /// install chain runs in the next child.
    /// </summary>
    public class PageProgress : Page
    {
        private readonly Label lbMessage = new Label { AutoSize = false, Height = 40 };
        private readonly ProgressBar pbProgress = new ProgressBar();
        private readonly ListBox lbSteps = new ListBox { Height = 240, IntegralHeight = false };

        public PageProgress()
        {
            TableLayoutPanel table = PageLayout.Create(this);
            PageLayout.AddRow(table, null, lbMessage, true);
            PageLayout.AddRow(table, null, pbProgress, true);
            PageLayout.AddRow(table, null, lbSteps, true);
        }

        /// <summary>
        /// What an install needs before its chain runs: the local POP3 port of a new profile that
        /// goes through the add-in, and in an unattended run the activation of a discovered licence.
        /// </summary>
        public static void PrepareInstallation()
        {
            InstallerConfig config = Installer.Instance.Config;
            if (!string.IsNullOrEmpty(config.LicenseKey) && (Installer.Instance.Arguments.ArgSilent || Installer.Instance.Arguments.ArgPassive))
            {
                Installer.Instance.AskLicenseActivation(null);
            }
            if (config.CreateOutlookProfile && !config.GroupwareOnlyProfile &&
                (config.InitializeAs == InstallerConfig.Initialization.NewInstall || config.InitializeAs == InstallerConfig.Initialization.NewProfile))
            {
                Installer.Instance.FindFreePort();
            }
        }

        public override void Init()
        {
            base.Init();
            ChangeButtons(false);
            if (Installer.Instance.Arguments.ArgUiSequence)
            {
                // The wizard's pass asks whether to activate the licence smart discover found.
                if (!string.IsNullOrEmpty(Installer.Instance.Config.LicenseKey))
                {
                    Installer.Instance.AskLicenseActivation(this);
                }
                OnInstallationFinished();
                return;
            }
            if (!Installer.Instance.CloseRunningOutlookProcesses())
            {
                Installer.Instance.Config.LastAction = m_caption;
                Installer.Instance.Config.LastError = Localizer.Instance.GetText("ST_OUTLOOKRUNNING");
                PageManager.Instance.SetCurrentPage(PageManager.Pages.Fail);
                return;
            }
            PrepareInstallation();
            pbProgress.Value = 0;
            lbSteps.Items.Clear();
            Installer.Instance.ProgressReport += OnProgressReport;
            Installer.Instance.ReportMessage += OnReportMessage;
            Installer.Instance.InstallFinished += OnInstallFinished;
            Installer.Instance.Install();
        }

        private void OnProgressReport(int progress)
        {
            BeginInvoke((Action)(() =>
            {
                pbProgress.Value = progress == int.MaxValue ? pbProgress.Maximum : Math.Min(pbProgress.Maximum, pbProgress.Value + progress);
            }));
        }

        private void OnReportMessage(string message)
        {
            BeginInvoke((Action)(() =>
            {
                lbMessage.Text = message;
                lbSteps.Items.Add(message);
            }));
        }

        private void OnInstallFinished()
        {
            Installer.Instance.ProgressReport -= OnProgressReport;
            Installer.Instance.ReportMessage -= OnReportMessage;
            Installer.Instance.InstallFinished -= OnInstallFinished;
            BeginInvoke((Action)(() =>
            {
                Installer.Instance.JoinInstallThread();
                PageManager.Instance.SetCurrentPage(Installer.Instance.Installation.Succeeded() ? PageManager.Pages.Summary : PageManager.Pages.Fail);
                OnPageSwitchRequested();
            }));
        }

        public override void Localize()
        {
            m_caption = Localizer.Instance.GetText("PPG_CAPTION");
        }
    }
}
