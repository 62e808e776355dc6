/*
 * Shows the finish text. When a profile was created and the run was not an uninstall, it adds a
 * paragraph with the profile name, e-mail address and incoming host. It is marked as the last
 * page, and in a passive run it raises the finish itself after Init.
 */
using System;
using System.Windows.Forms;
using Setup.Core;
using Setup.Forms.WizardPages.Base;

namespace Setup.Forms.WizardPages
{
    /// <summary>
    /// The finished install and the profile it set up. A passive run closes here by itself.
    /// </summary>
    public class PageSummary : Page
    {
        private readonly Label lbText = new Label { AutoSize = false, Height = 200 };

        public PageSummary()
        {
            TableLayoutPanel table = PageLayout.Create(this);
            PageLayout.AddRow(table, null, lbText, true);
            m_isLastPage = true;
        }

        public override void Init()
        {
            base.Init();
            ChangeButtons(true, false, false);
            if (Installer.Instance.Arguments.ArgPassive)
            {
                OnInstallationFinished();
            }
        }

        public override void Localize()
        {
            InstallerConfig config = Installer.Instance.Config;
            m_caption = Localizer.Instance.GetText("PS_CAPTION");
            string text = Localizer.Instance.GetText("PS_TEXT");
            // An uninstall never reports a profile, even when CreateOutlookProfile is set.
            if (config.CreateOutlookProfile && config.InitializeAs != InstallerConfig.Initialization.Uninstall)
            {
                // The two newlines leave a blank line between the finish text and the profile
                // details.
                text += Environment.NewLine + Environment.NewLine + Tools.SafeStringFormat(Localizer.Instance.GetText("PS_PROFILE"),
                    config.OutlookProfile, config.EmailAddress, config.InHostname);
            }
            lbText.Text = text;
        }
    }
}
