/*
 * Collects the new profile's name, display name and e-mail address plus the shared login choice,
 * prefilled from the installer config, and validates them before storing them back. Each failing
 * check marks its own box, so several errors can show at once, and validation returns false if any
 * check failed. The UseSameSettingsForSmtp value saved here is what the outgoing server page reads
 * to disable its login boxes and copy the incoming login. Next saves and goes to the credentials
 * page.
 */
using System;
using System.Windows.Forms;
using Setup.Controls;
using Setup.Core;
using Setup.Forms.WizardPages.Base;

namespace Setup.Forms.WizardPages
{
    /// <summary>
    /// The new profile set up by hand: its name, the user's name and address, and whether the
    /// outgoing server takes the incoming server's login.
    /// </summary>
    public class PageProfile : Page
    {
        private readonly Label lbProfileName = new Label();
        private readonly CustomTextBox tbProfileName = new CustomTextBox();
        private readonly Label lbDisplayName = new Label();
        private readonly CustomTextBox tbDisplayName = new CustomTextBox();
        private readonly Label lbEmailAddress = new Label();
        private readonly CustomTextBox tbEmailAddress = new CustomTextBox();
        private readonly CheckBox cbSameSettingsForSmtp = new CheckBox { AutoSize = true };

        public PageProfile()
        {
            TableLayoutPanel table = PageLayout.Create(this);
            PageLayout.AddRow(table, lbProfileName, tbProfileName);
            PageLayout.AddRow(table, lbDisplayName, tbDisplayName);
            PageLayout.AddRow(table, lbEmailAddress, tbEmailAddress);
            PageLayout.AddRow(table, null, cbSameSettingsForSmtp);
        }

        public override void Init()
        {
            InstallerConfig config = Installer.Instance.Config;
            // A name is suggested from the address only when no profile name is stored and an
            // address is known; otherwise the stored name is shown, even if it is empty.
            tbProfileName.Text = string.IsNullOrEmpty(config.OutlookProfile) && !string.IsNullOrEmpty(config.EmailAddress) ?
                SmartDiscover.GetNewProfileName(config.EmailAddress) : config.OutlookProfile;
            tbDisplayName.Text = config.ProfileDisplayName;
            tbEmailAddress.Text = config.EmailAddress;
            cbSameSettingsForSmtp.Checked = config.UseSameSettingsForSmtp;
            base.Init();
        }

        public override bool ValidatePage()
        {
            bool result = true;
            // The loop does not stop at the first empty box, so every empty field is marked in one
            // pass.
            foreach (CustomTextBox box in new[] { tbProfileName, tbDisplayName, tbEmailAddress })
            {
                if (string.IsNullOrEmpty(box.Text))
                {
                    box.ShowError(Localizer.Instance.GetText("EMPTY_VALUE"));
                    result = false;
                }
            }
            // The format check is skipped for an empty address, which already has the empty value
            // error, so the box is not marked twice.
            if (!string.IsNullOrEmpty(tbEmailAddress.Text) && !RgxEmail.IsMatch(tbEmailAddress.Text))
            {
                tbEmailAddress.ShowError(Localizer.Instance.GetText("INVALID_EMAIL"));
                result = false;
            }
            // An empty name skips both checks. Existence is tested first, so a name that already
            // exists shows only that error and its characters are not checked.
            if (!string.IsNullOrEmpty(tbProfileName.Text))
            {
                if (Profile.ProfileExists(tbProfileName.Text))
                {
                    tbProfileName.ShowError(Localizer.Instance.GetText("PROFILE_ALREADYEXISTS"));
                    result = false;
                }
                else if (!Tools.CheckProfileChars(tbProfileName.Text))
                {
                    tbProfileName.ShowError(Localizer.Instance.GetText("PROFILE_INVALIDCHARS"));
                    result = false;
                }
            }
            return result;
        }

        public override void SaveInput()
        {
            InstallerConfig config = Installer.Instance.Config;
            config.OutlookProfile = tbProfileName.Text;
            config.ProfileDisplayName = tbDisplayName.Text;
            config.EmailAddress = tbEmailAddress.Text;
            config.UseSameSettingsForSmtp = cbSameSettingsForSmtp.Checked;
        }

        public override void Next()
        {
            SaveInput();
            PageManager.Instance.SetCurrentPage(PageManager.Pages.Credentials);
        }

        public override void Localize()
        {
            m_caption = Localizer.Instance.GetText("PP_CAPTION");
            lbProfileName.Text = Colon(Localizer.Instance.GetText("PP_PROFILE_NAME"));
            lbDisplayName.Text = Colon(Localizer.Instance.GetText("PP_DISPLAY_NAME"));
            lbEmailAddress.Text = Colon(Localizer.Instance.GetText("PSM_EMAIL"));
            cbSameSettingsForSmtp.Text = Localizer.Instance.GetText("PP_SAME_SMTP");
        }
    }
}
