/*
 * A wizard page collects an email address, password and profile name, stores them in the shared
 * installer configuration, and runs a background discovery that can configure the installation
 * automatically. RefreshPage copies configuration into the controls and SaveInput copies them
 * back, so SaveInput runs before any step that reads the configuration. Action, or
 * TryCreateSsoProfile for a credential-less SSO attempt, starts discovery.
 * OnSmartDiscoverCompleted applies the result, may fall back from SSO, and picks the next page.
 * The two checkboxes decide whether the input fields are enabled, validated and acted on.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Security.Cryptography;
using System.Windows.Forms;
using Setup.Core;
using Setup.Forms.WizardPages.Base;

namespace Setup.Forms.WizardPages
{
    public class PageSmartDiscover : Page
    {
        public PageSmartDiscover()
        {
            InitializeComponent();

            // The discovery helper is created once per page and reused for every attempt; the
            // passive argument marks this page as the last one.
            m_smartDiscover = new SmartDiscover(this);
            m_isAction = true;
            m_caption = "Outlook Sync login credentials ...";
            m_isLastPage = Installer.Instance.Arguments.ArgPassive;
            // The profile checkbox is hidden, but its Checked state still drives enabling,
            // validation and which page Next chooses.
            cbCreateProfile.Visible = false;
        }

        public override void Init()
        {
            RefreshPage();
            ChangeSmartDiscoverTab();

            // Credential-less SSO discovery starts on its own only when no email address has been
            // loaded from the configuration.
            if (Installer.Instance.Arguments.ArgSso && SmartDiscover.IsCurrentUserAuthTypeKerberos() &&
                string.IsNullOrEmpty(tbEmailAddress.Text))
            {
                TryCreateSsoProfile();
            }
        }

        public override void RefreshPage()
        {
            tbProfileName.Text = Installer.Instance.Config.OutlookProfile;
            tbEmailAddress.Text = Installer.Instance.Config.EmailAddress;
            tbPassword.Text = Installer.Instance.Config.InPassword;
            cbGroupwareOnlyProfile.Checked = Installer.Instance.Config.GroupwareOnlyProfile;
            cbCreateProfile.Checked = Installer.Instance.Config.CreateOutlookProfile;
            cbSkipSmartDiscover.Checked = Installer.Instance.Config.ConfigureManually;

            // Without Outlook, both checkboxes end up unchecked and disabled, so
            // ChangeSmartDiscoverTab computes enabled as false and the input fields stay disabled.
            if(!RegistryOperations.DetectOutlookInstalled())
            {
                cbCreateProfile.Checked = false;
                cbCreateProfile.Enabled = false;
                cbSkipSmartDiscover.Checked = false;
                cbSkipSmartDiscover.Enabled = false;
            }
        }

        public override void Next()
        {
            SaveInput();

            // m_automaticConfig becomes true only after discovery results were applied, and then
            // the Profile page is skipped.
            if (m_automaticConfig)
            {
                // The true value of m_automaticConfig is what gets written into ConfigureManually
                // here.
                Installer.Instance.Config.ConfigureManually = m_automaticConfig;
                PageManager.Instance.SetCurrentPage(PageManager.Pages.Progress);
            }
            else if (cbCreateProfile.Checked)
                PageManager.Instance.SetCurrentPage(PageManager.Pages.Profile);
            else
                PageManager.Instance.SetCurrentPage(PageManager.Pages.Progress);
        }

        public override void SaveInput()
        {
            Installer.Instance.Config.EmailAddress = tbEmailAddress.Text;
            Installer.Instance.Config.InPassword = tbPassword.Text;
            Installer.Instance.Config.OutlookProfile = tbProfileName.Text;
            Installer.Instance.Config.GroupwareOnlyProfile = cbGroupwareOnlyProfile.Checked;
            Installer.Instance.Config.CreateOutlookProfile = cbCreateProfile.Checked;
            Installer.Instance.Config.ConfigureManually = cbSkipSmartDiscover.Checked;
        }

        public override void Action()
        {
            SaveInput();

            // Configure must come before BeginSmartDiscover so the run uses the saved credentials.
            m_smartDiscover.Configure(tbEmailAddress.Text, tbPassword.Text,
                 Installer.Instance.Config.GroupwareOnlyProfile);

            // The handler detaches itself on completion, so subscribing on each run does not stack
            // handlers across retries.
            m_smartDiscover.SmartDiscoverCompleted += OnSmartDiscoverCompleted;
            m_smartDiscover.BeginSmartDiscover();

            // The form stays locked until OnSmartDiscoverCompleted re-enables it.
            pbSmartDiscover.Visible = true;
            ChangeButtons(false);
            EnableForm(false);
        }

        private void OnSmartDiscoverCompleted(object sender, SmartDiscover.SmartDiscoverAsyncCompletedEventArgs e)
        {
            (sender as SmartDiscover).SmartDiscoverCompleted -= OnSmartDiscoverCompleted;

            RetryAction = false;
            pbSmartDiscover.Visible = false;
            ChangeButtons(true);
            EnableForm(true);

            switch (e.ErrorType)
            {
                case SmartDiscover.SmartDiscoverError.None:
                    // A true return from applying the discovered details and license is the only
                    // path that sets automatic configuration.
                    if (Installer.Instance.ConfigureFromSmartDiscoverDataPack(e.DataPack.SmartDiscoverDetails, e.DataPack.SmartDiscoverLicense, m_tryingSso, this))
                    {
                        m_automaticConfig = true;
                    }
                    else
                    {
                        // In interactive mode a failed SSO attempt returns early with SSO switched
                        // off and the form enabled, so the user can type credentials and run
                        // Action; OnActionCompleted is not called here.
                        if (!Installer.Instance.Arguments.ArgPassive && m_tryingSso)
                        {
                            Log.Instance.Write("SSO tried and failed. Will try non-SSO autodiscover.");
                            m_tryingSso = false;
                            Installer.Instance.Config.SsoProfile = false;
                            return;
                        }
                        else
                            SmartDiscoverFailed();
                    }
                    break;
                // Only this error type and a failed apply show the failure dialog; any other error
                // type falls through without one.
                case SmartDiscover.SmartDiscoverError.TrustCertificate:
                    SmartDiscoverFailed();
                    break;
            }

            // In passive mode nobody can correct the input, so anything short of automatic
            // configuration fails the installation and finishes it.
            if (Installer.Instance.Arguments.ArgPassive && !m_automaticConfig)
            {
                Installer.Instance.Config.CreateOutlookProfile = false;
                Installer.Instance.Installation.Fail();
                OnInstallationFinished();
                return;
            }
            OnActionCompleted();
            // A successful SSO run skips the Profile page: it forces profile creation, derives the
            // profile name from the configured email address and jumps straight to Progress.
            if (m_tryingSso && m_automaticConfig)
            {
                Installer.Instance.Config.CreateOutlookProfile = true;
                if (Installer.Instance.Config.CreateOutlookProfile)
                {
                    Installer.Instance.Config.OutlookProfile = SmartDiscover.GetNewProfileName(Installer.Instance.Config.EmailAddress);
                }
                PageManager.Instance.SetCurrentPage(PageManager.Pages.Progress);
                OnPageSwitchRequested();
            }
        }

        /// <summary>
        /// Locks or unlocks every control, both checkboxes included.
        /// </summary>
        private void EnableForm(bool enabled)
        {
            EnableForm(enabled, true);
        }

        /// <summary>
        /// With all false, the two checkboxes keep their state so the user can still toggle them
        /// back.
        /// </summary>
        private void EnableForm(bool enabled, bool all)
        {
            tbEmailAddress.Enabled = enabled;
            tbPassword.Enabled = enabled;
            tbProfileName.Enabled = enabled;
            cbGroupwareOnlyProfile.Enabled = enabled;
            if (all)
            {
                cbSkipSmartDiscover.Enabled = enabled;
                cbCreateProfile.Enabled = enabled;
            }
        }

        /// <summary>
        /// Validation applies only when discovery is not skipped and a profile is to be created.
        /// Each field is checked so that all its errors appear at once; for the profile name only
        /// the first failing check (empty, already exists, invalid characters) is shown.
        /// </summary>
        public override bool ValidatePage()
        {
            bool result = true;

            if (!cbSkipSmartDiscover.Checked && cbCreateProfile.Checked)
            {
                if (string.IsNullOrEmpty(tbEmailAddress.Text))
                {
                    tbEmailAddress.ShowError(Localizer.Instance.GetText("EMPTY_VALUE"));
                    result = false;
                }
                else
                {
                    if (!RgxEmail.IsMatch(tbEmailAddress.Text))
                    {
                        tbEmailAddress.ShowError(Localizer.Instance.GetText("INVALID_EMAIL"));
                        result = false;
                    }
                }
                if (string.IsNullOrEmpty(tbPassword.Text))
                {
                    tbPassword.ShowError(Localizer.Instance.GetText("EMPTY_VALUE"));
                    result = false;
                }
                if (string.IsNullOrEmpty(tbProfileName.Text))
                {
                    tbProfileName.ShowError(Localizer.Instance.GetText("EMPTY_VALUE"));
                    result = false;
                }
                else
                {
                    if (Profile.ProfileExists(tbProfileName.Text))
                    {
                        tbProfileName.ShowError(Localizer.Instance.GetText("PROFILE_ALREADYEXISTS"));
                        result = false;
                    }
                    else
                    {
                        if (!Tools.CheckProfileChars(tbProfileName.Text))
                        {
                            tbProfileName.ShowError(Localizer.Instance.GetText("PROFILE_INVALIDCHARS"));
                            result = false;
                        }
                    }
                }
            }

            return result;
        }

        public override void Localize()
        {
            // Dots and Colon format the localized text for a caption and for labels.
            m_caption = Dots (Localizer.Instance.GetText("PSM_CAPTION"));
            lbEmailAddress.Text = Colon (Localizer.Instance.GetText("PSM_EMAIL"));
            lbPassword.Text = Colon(Localizer.Instance.GetText("PSM_PASSWORD"));
            lbProfileName.Text = Colon(Localizer.Instance.GetText("PP_PROFILE_NAME"));
            cbSkipSmartDiscover.Text = Localizer.Instance.GetText("PSM_SKIP_SMARTDISCOVER");
            cbGroupwareOnlyProfile.Text = Localizer.Instance.GetText("PP_GW_ONLY_PROFILE");
            cbCreateProfile.Text = Localizer.Instance.GetText("PP_CREATE_PROFILE");
        }

        /// <summary>
        /// Discovery runs with null credentials and the groupware flag off; m_tryingSso tells the
        /// completion handler to use the SSO path.
        /// </summary>
        private void TryCreateSsoProfile()
        {
            Log.Instance.Write($"Determining, whether to create SSO profile: arg:{Installer.Instance.Arguments.ArgSso} && kerb:{SmartDiscover.IsCurrentUserAuthTypeKerberos()}");
            // The conditions are checked again here so the decision is logged even though Init
            // already tested them.
            if (!Installer.Instance.Arguments.ArgSso || !SmartDiscover.IsCurrentUserAuthTypeKerberos())
            {
                Log.Instance.Write($"Skipping SSO profile creation.");
                return;
            }

            pbSmartDiscover.Visible = true;
            ChangeButtons(false);
            EnableForm(false);

            m_smartDiscover.Configure(null, null, false);

            m_smartDiscover.SmartDiscoverCompleted += OnSmartDiscoverCompleted;
            m_smartDiscover.BeginSmartDiscover();
            m_tryingSso = true;
        }

        /// <summary>
        /// Saves first so the configuration reflects the checkbox that just changed. The page
        /// performs its action only while the fields are enabled, and stale field errors are
        /// cleared.
        /// </summary>
        private void ChangeSmartDiscoverTab()
        {
            SaveInput();

            bool enabled = cbCreateProfile.Checked && !cbSkipSmartDiscover.Checked;
            m_isAction = enabled;
            EnableForm(enabled, false);

            tbEmailAddress.HideError();
            tbPassword.HideError();
            tbProfileName.HideError();
        }

        private void OnCbCreateProfileCheckedChanged(object sender, EventArgs e)
        {
            ChangeSmartDiscoverTab();
        }

        private void OnCbSkipSmartDiscoverCheckedChanged(object sender, EventArgs e)
        {
            ChangeSmartDiscoverTab();
        }
   
        /// <summary>
        /// Silent and passive runs show no dialog. When called from another thread, the method
        /// re-enters itself through Invoke so the dialog is created on the UI thread.
        /// </summary>
        private void SmartDiscoverFailed()
        {
            if (Installer.Instance.Arguments.ArgSilent || Installer.Instance.Arguments.ArgPassive)
            {
                return;
            }

            if (InvokeRequired)
            {
                Invoke(new Action(() =>
                {
                    this.SmartDiscoverFailed();
                }));

                return;
            }

            using (FormAskQuestion form = new FormAskQuestion(Localizer.Instance.GetText("ACT_SMARTFAIL_CAPTION"), Localizer.Instance.GetText("ACT_SMARTFAIL_TEXT"), true))
            {
                form.ShowDialog();
            }
        }


        /// <summary>
        /// When the address is valid and the profile name is empty, a name is suggested from the
        /// address; a name the user typed is never overwritten.
        /// </summary>
        private void OnEmailAddressLeave(object sender, EventArgs e)
        {
            if (!cbSkipSmartDiscover.Checked && !string.IsNullOrEmpty(tbEmailAddress.Text))
            {
                if (!RgxEmail.IsMatch(tbEmailAddress.Text))
                {
                    tbEmailAddress.ShowError(Localizer.Instance.GetText("INVALID_EMAIL"));
                }
                else
                {
                    if(string.IsNullOrEmpty(tbProfileName.Text))
                        tbProfileName.Text = SmartDiscover.GetNewProfileName(tbEmailAddress.Text);
                }
            }
        }

        /// <summary>
        /// Disposes the designer container, if one exists, before the base control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Designer layout code; it also connects the email Leave handler and both CheckedChanged
        /// handlers.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.tableLayoutPanel5 = new System.Windows.Forms.TableLayoutPanel();
            this.pbSmartDiscover = new System.Windows.Forms.ProgressBar();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.lbEmailAddress = new System.Windows.Forms.Label();
            this.lbPassword = new System.Windows.Forms.Label();
            this.tbEmailAddress = new Setup.Controls.CustomTextBox();
            this.tbPassword = new Setup.Controls.CustomTextBox();
            this.cbSkipSmartDiscover = new System.Windows.Forms.CheckBox();
            this.lbProfileName = new System.Windows.Forms.Label();
            this.tbProfileName = new Setup.Controls.CustomTextBox();
            this.cbGroupwareOnlyProfile = new System.Windows.Forms.CheckBox();
            this.cbCreateProfile = new System.Windows.Forms.CheckBox();
            this.tableLayoutPanel1.SuspendLayout();
            this.tableLayoutPanel5.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel5, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel2, 0, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 35F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(414, 365);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // tableLayoutPanel5
            // 
            this.tableLayoutPanel5.ColumnCount = 1;
            this.tableLayoutPanel5.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel5.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel5.Controls.Add(this.pbSmartDiscover, 0, 0);
            this.tableLayoutPanel5.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel5.Location = new System.Drawing.Point(3, 333);
            this.tableLayoutPanel5.Name = "tableLayoutPanel5";
            this.tableLayoutPanel5.RowCount = 1;
            this.tableLayoutPanel5.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel5.Size = new System.Drawing.Size(408, 29);
            this.tableLayoutPanel5.TabIndex = 2;
            // 
            // pbSmartDiscover
            // 
            this.pbSmartDiscover.Dock = System.Windows.Forms.DockStyle.Top;
            this.pbSmartDiscover.Location = new System.Drawing.Point(3, 3);
            this.pbSmartDiscover.Name = "pbSmartDiscover";
            this.pbSmartDiscover.Size = new System.Drawing.Size(402, 21);
            this.pbSmartDiscover.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.pbSmartDiscover.TabIndex = 1;
            this.pbSmartDiscover.Visible = false;
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 2;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 30F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 70F));
            this.tableLayoutPanel2.Controls.Add(this.lbEmailAddress, 0, 1);
            this.tableLayoutPanel2.Controls.Add(this.lbPassword, 0, 2);
            this.tableLayoutPanel2.Controls.Add(this.tbEmailAddress, 1, 1);
            this.tableLayoutPanel2.Controls.Add(this.tbPassword, 1, 2);
            this.tableLayoutPanel2.Controls.Add(this.cbSkipSmartDiscover, 1, 5);
            this.tableLayoutPanel2.Controls.Add(this.lbProfileName, 0, 3);
            this.tableLayoutPanel2.Controls.Add(this.tbProfileName, 1, 3);
            this.tableLayoutPanel2.Controls.Add(this.cbGroupwareOnlyProfile, 1, 4);
            this.tableLayoutPanel2.Controls.Add(this.cbCreateProfile, 1, 6);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(3, 3);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 7;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(408, 324);
            this.tableLayoutPanel2.TabIndex = 3;
            // 
            // lbEmailAddress
            // 
            this.lbEmailAddress.AutoSize = true;
            this.lbEmailAddress.Location = new System.Drawing.Point(3, 90);
            this.lbEmailAddress.Margin = new System.Windows.Forms.Padding(3);
            this.lbEmailAddress.Name = "lbEmailAddress";
            this.lbEmailAddress.Size = new System.Drawing.Size(75, 13);
            this.lbEmailAddress.TabIndex = 0;
            this.lbEmailAddress.Text = "Email address:";
            // 
            // lbPassword
            // 
            this.lbPassword.AutoSize = true;
            this.lbPassword.Location = new System.Drawing.Point(3, 120);
            this.lbPassword.Margin = new System.Windows.Forms.Padding(3);
            this.lbPassword.Name = "lbPassword";
            this.lbPassword.Size = new System.Drawing.Size(56, 13);
            this.lbPassword.TabIndex = 1;
            this.lbPassword.Text = "Password:";
            // 
            // tbEmailAddress
            // 
            this.tbEmailAddress.Dock = System.Windows.Forms.DockStyle.Top;
            this.tbEmailAddress.Location = new System.Drawing.Point(125, 90);
            this.tbEmailAddress.Name = "tbEmailAddress";
            this.tbEmailAddress.Size = new System.Drawing.Size(280, 20);
            this.tbEmailAddress.TabIndex = 1;
            this.tbEmailAddress.Leave += new System.EventHandler(this.OnEmailAddressLeave);

            // 
            // tbPassword
            // 
            this.tbPassword.Dock = System.Windows.Forms.DockStyle.Top;
            this.tbPassword.Location = new System.Drawing.Point(125, 120);
            this.tbPassword.Name = "tbPassword";
            this.tbPassword.PasswordChar = '*';
            this.tbPassword.Size = new System.Drawing.Size(280, 20);
            this.tbPassword.TabIndex = 2;
            // 
            // cbSkipSmartDiscover
            // 
            this.cbSkipSmartDiscover.AutoSize = true;
            this.cbSkipSmartDiscover.Location = new System.Drawing.Point(125, 210);
            this.cbSkipSmartDiscover.Name = "cbSkipSmartDiscover";
            this.cbSkipSmartDiscover.Size = new System.Drawing.Size(122, 17);
            this.cbSkipSmartDiscover.TabIndex = 5;
            this.cbSkipSmartDiscover.Text = "Skip Smart Discover";
            this.cbSkipSmartDiscover.UseVisualStyleBackColor = true;
            this.cbSkipSmartDiscover.CheckedChanged += new System.EventHandler(this.OnCbSkipSmartDiscoverCheckedChanged);
            // 
            // lbProfileName
            // 
            this.lbProfileName.AutoSize = true;
            this.lbProfileName.Location = new System.Drawing.Point(3, 150);
            this.lbProfileName.Margin = new System.Windows.Forms.Padding(3);
            this.lbProfileName.Name = "lbProfileName";
            this.lbProfileName.Size = new System.Drawing.Size(39, 13);
            this.lbProfileName.TabIndex = 6;
            this.lbProfileName.Text = "Profile:";
            // 
            // tbProfileName
            // 
            this.tbProfileName.Dock = System.Windows.Forms.DockStyle.Top;
            this.tbProfileName.Location = new System.Drawing.Point(125, 150);
            this.tbProfileName.Name = "tbProfileName";
            this.tbProfileName.Size = new System.Drawing.Size(280, 20);
            this.tbProfileName.TabIndex = 3;
            // 
            // cbGroupwareOnlyProfile
            // 
            this.cbGroupwareOnlyProfile.AutoSize = true;
            this.cbGroupwareOnlyProfile.Location = new System.Drawing.Point(125, 180);
            this.cbGroupwareOnlyProfile.Name = "cbGroupwareOnlyProfile";
            this.cbGroupwareOnlyProfile.Size = new System.Drawing.Size(80, 17);
            this.cbGroupwareOnlyProfile.TabIndex = 4;
            this.cbGroupwareOnlyProfile.Text = "checkBox1";
            this.cbGroupwareOnlyProfile.UseVisualStyleBackColor = true;
            // 
            // cbCreateProfile
            // 
            this.cbCreateProfile.AutoSize = true;
            this.cbCreateProfile.Location = new System.Drawing.Point(125, 240);
            this.cbCreateProfile.Name = "cbCreateProfile";
            this.cbCreateProfile.Size = new System.Drawing.Size(80, 17);
            this.cbCreateProfile.TabIndex = 6;
            this.cbCreateProfile.Text = "checkBox1";
            this.cbCreateProfile.UseVisualStyleBackColor = true;
            this.cbCreateProfile.CheckedChanged += new System.EventHandler(this.OnCbCreateProfileCheckedChanged); 
            // 
            // PageSmartDiscover
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Name = "PageSmartDiscover";
            this.Size = new System.Drawing.Size(414, 365);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel5.ResumeLayout(false);
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel2.PerformLayout();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// The shared discovery helper; handlers are attached per run and removed on completion.
        /// </summary>
        private SmartDiscover m_smartDiscover;
        /// <summary>
        /// Set only by a successful apply of discovery results; read by Next and the completion
        /// handler.
        /// </summary>
        private bool m_automaticConfig = false;
        /// <summary>
        /// True while an SSO discovery is in progress; cleared when SSO falls back to manual
        /// credentials.
        /// </summary>
        private bool m_tryingSso;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel5;
        private System.Windows.Forms.ProgressBar pbSmartDiscover;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        private System.Windows.Forms.Label lbEmailAddress;
        private System.Windows.Forms.Label lbPassword;
        private Setup.Controls.CustomTextBox tbEmailAddress;
        private Setup.Controls.CustomTextBox tbPassword;
        private System.Windows.Forms.CheckBox cbSkipSmartDiscover;
        private System.Windows.Forms.Label lbProfileName;
        private Setup.Controls.CustomTextBox tbProfileName;
        private System.Windows.Forms.CheckBox cbGroupwareOnlyProfile;
        private System.Windows.Forms.CheckBox cbCreateProfile;


        #endregion
    }
}
