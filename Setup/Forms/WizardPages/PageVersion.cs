/*
 * Shows the detected client string from DetectedOutlookTypeString and lets the user choose this
 * user or all users; the all users option is enabled only when IsAdmin is set. SaveInput turns the
 * choice into the installation type, the registry location and, when the type changed, a new
 * default folder. Next goes to the prerequisites page while anything is missing and to the folder
 * page otherwise.
 */
using System;
using System.Windows.Forms;
using Setup.Core;
using Setup.Core.InstallActions;
using Setup.Enums;
using Setup.Forms.WizardPages.Base;

namespace Setup.Forms.WizardPages
{
    /// <summary>
    /// The Outlook found and the scope of the install: this user or all users (administrators).
    /// </summary>
    public class PageVersion : Page
    {
        private readonly Label lbOutlook = new Label();
        private readonly Label lbOutlookValue = new Label { AutoSize = true };
        private readonly RadioButton rbCurrentUser = new RadioButton { AutoSize = true };
        private readonly RadioButton rbLocalMachine = new RadioButton { AutoSize = true };

        public PageVersion()
        {
            TableLayoutPanel table = PageLayout.Create(this);
            PageLayout.AddRow(table, lbOutlook, lbOutlookValue);
            PageLayout.AddRow(table, null, rbCurrentUser);
            PageLayout.AddRow(table, null, rbLocalMachine);
        }

        public override void Init()
        {
            lbOutlookValue.Text = Installer.Instance.Config.DetectedOutlookTypeString;
            rbLocalMachine.Enabled = Installer.Instance.Config.IsAdmin;
            rbLocalMachine.Checked = Installer.Instance.Config.SelectedInstallationType == InstallationType.LocalMachine;
            // The current user option is set to the inverse, so exactly one of the two is checked.
            rbCurrentUser.Checked = !rbLocalMachine.Checked;
            base.Init();
        }

        public override void SaveInput()
        {
            InstallerConfig config = Installer.Instance.Config;
            InstallationType type = rbLocalMachine.Checked ? InstallationType.LocalMachine : InstallationType.CurrentUser;
            // The folder is replaced only when the scope actually changes. A folder picked later
            // survives a visit back here without a scope change, and switching scope resets it to
            // that scope's default path.
            if (type != config.SelectedInstallationType)
            {
                config.SelectedInstallationType = type;
                config.SelectedFolder = Installer.Instance.GetInstallationPath(type);
            }
            // The registry location is set on every save, even with an unchanged type, so it
            // matches the chosen scope after this page.
            config.RegistryLocation = type == InstallationType.LocalMachine ? RegistryOperations.Location.LocalMachine : RegistryOperations.Location.CurrentUser;
        }

        public override void Next()
        {
            SaveInput();
            PageManager.Instance.SetCurrentPage(Prerequisities.Instance.PrerequisitiesMissing ? PageManager.Pages.Prerequisities : PageManager.Pages.Folder);
        }

        public override void Localize()
        {
            m_caption = Localizer.Instance.GetText("PV_CAPTION");
            lbOutlook.Text = Colon(Localizer.Instance.GetText("PV_OUTLOOK"));
            rbCurrentUser.Text = Localizer.Instance.GetText("PV_CURRENT_USER");
            rbLocalMachine.Text = Localizer.Instance.GetText("PV_ALL_USERS");
        }
    }
}
