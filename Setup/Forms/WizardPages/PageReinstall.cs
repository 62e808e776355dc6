/*
 * Offers repair or update, uninstall, or a new profile for an installed product, and turns the
 * choice into the config's InitializeAs. The constructor captures the detected mode in m_detected
 * once, so this page can undo its own changes: choosing repair again restores the detected mode.
 * Next goes to smart discover when InitializeAs is NewProfile and to the progress page otherwise.
 */
using System;
using System.Windows.Forms;
using Zaltavex.GarviTra.Other;
using Setup.Core;
using Setup.Forms.WizardPages.Base;

namespace Setup.Forms.WizardPages
{
    /// <summary>
    /// First page when the product is installed: repair (or update), uninstall, or a new profile.
    /// </summary>
    public class PageReinstall : Page
    {
        private readonly Label lbText = new Label { AutoSize = false, Height = 50 };
        private readonly RadioButton rbRepair = new RadioButton { AutoSize = true };
        private readonly RadioButton rbUninstall = new RadioButton { AutoSize = true };
        private readonly RadioButton rbNewProfile = new RadioButton { AutoSize = true };
        /// <summary>
        /// The mode found at start, read once in the constructor. It decides whether repair can be
        /// chosen and whether that option's label reads update or repair.
        /// </summary>
        private InstallerConfig.Initialization m_detected;

        public PageReinstall()
        {
            TableLayoutPanel table = PageLayout.Create(this);
            PageLayout.AddRow(table, null, lbText, true);
            PageLayout.AddRow(table, null, rbRepair, true);
            PageLayout.AddRow(table, null, rbUninstall, true);
            PageLayout.AddRow(table, null, rbNewProfile, true);
            m_btnBack = false;
            m_detected = Installer.Instance.Config.InitializeAs;
        }

        public override void Init()
        {
            InstallerConfig.Initialization current = Installer.Instance.Config.InitializeAs;
            rbRepair.Enabled = m_detected != InstallerConfig.Initialization.Uninstall;
            // Repair and Update both check the same option, since one radio button stands for
            // either. If InitializeAs matches none of these cases, no option starts checked.
            rbRepair.Checked = current == InstallerConfig.Initialization.Repair || current == InstallerConfig.Initialization.Update;
            rbUninstall.Checked = current == InstallerConfig.Initialization.Uninstall;
            rbNewProfile.Checked = current == InstallerConfig.Initialization.NewProfile;
            base.Init();
        }

        public override void SaveInput()
        {
            InstallerConfig config = Installer.Instance.Config;
            if (rbUninstall.Checked)
            {
                config.InitializeAs = InstallerConfig.Initialization.Uninstall;
            }
            else if (rbNewProfile.Checked)
            {
                // This branch does not assign InitializeAs itself; Next goes to smart discover
                // only if InitializeAs is NewProfile after this call.
                Installer.Instance.CreateNewProfile();
                config.CreateOutlookProfile = true;
                // A temporary file path for PrfFile is made only when none is set, so moving back
                // and forth keeps the same file.
                if (string.IsNullOrEmpty(config.PrfFile))
                {
                    config.PrfFile = CustomPath.GetTempFileName(config.TempPath);
                }
            }
            else
            {
                // Repair restores the detected mode, which undoes an earlier Uninstall choice made
                // on this page.
                config.InitializeAs = m_detected;
            }
        }

        public override void Next()
        {
            SaveInput();
            PageManager.Instance.SetCurrentPage(Installer.Instance.Config.InitializeAs == InstallerConfig.Initialization.NewProfile ?
                PageManager.Pages.SmartDiscover : PageManager.Pages.Progress);
        }

        public override void Localize()
        {
            m_caption = Localizer.Instance.GetText("PR_CAPTION");
            lbText.Text = Tools.SafeStringFormat(Localizer.Instance.GetText("PR_TEXT"), Constants.FullSyncName);
            rbRepair.Text = Localizer.Instance.GetText(m_detected == InstallerConfig.Initialization.Update ? "PR_UPDATE" : "PR_REPAIR");
            rbUninstall.Text = Localizer.Instance.GetText("PR_UNINSTALL");
            rbNewProfile.Text = Localizer.Instance.GetText("PR_NEW_PROFILE");
        }
    }
}
