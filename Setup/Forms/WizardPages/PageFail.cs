/*
 * Shows the failed step and its message, taken from LastAction and LastError in the config, as a
 * last page of the wizard.
 */
using System;
using System.Windows.Forms;
using Setup.Core;
using Setup.Forms.WizardPages.Base;

namespace Setup.Forms.WizardPages
{
    /// <summary>
    /// The failed step and its error. A passive run closes here by itself.
    /// </summary>
    public class PageFail : Page
    {
        private readonly Label lbText = new Label { AutoSize = false, Height = 200 };

        public PageFail()
        {
            TableLayoutPanel table = PageLayout.Create(this);
            PageLayout.AddRow(table, null, lbText, true);
            m_isLastPage = true;
        }

        public override void Init()
        {
            // Reaching this page marks the installation failed if it had not yet recorded a
            // failure, so any later Succeeded check sees the failure.
            if (Installer.Instance.Installation.Succeeded())
            {
                Installer.Instance.Installation.Fail();
            }
            base.Init();
            ChangeButtons(true, false, false);
            // In a passive run the finish is raised right after the page is set up, with no user
            // input.
            if (Installer.Instance.Arguments.ArgPassive)
            {
                OnInstallationFinished();
            }
        }

        public override void Localize()
        {
            InstallerConfig config = Installer.Instance.Config;
            m_caption = Localizer.Instance.GetText("PFL_CAPTION");
            lbText.Text = Tools.SafeStringFormat(Localizer.Instance.GetText("PFL_TEXT"), config.LastAction, config.LastError);
        }
    }
}
