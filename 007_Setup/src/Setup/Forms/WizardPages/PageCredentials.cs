using System;
using Setup.Core;
using Setup.Forms.WizardPages.Base;

namespace Setup.Forms.WizardPages
{
    /// <summary>
    /// The IMAP server and login; Next tests both (the login through ImapTest).
    /// </summary>
    public partial class PageCredentials : PageCredentialsBase
    {
        public PageCredentials() : base(true)
        {
        }

        public override void Init()
        {
            InstallerConfig config = Installer.Instance.Config;
            base.Init();
            SetFields(config.InHostname, config.InPort == 0 ? 993 : config.InPort,
                config.InPort == 0 ? InstallerConfig.LineSecurity.Tls : config.InLineSecurityLevel,
                string.IsNullOrEmpty(config.InUsername) ? config.SuggestedUsername : config.InUsername, config.InPassword);
        }

        public override void SaveInput()
        {
            InstallerConfig config = Installer.Instance.Config;
            config.InHostname = tbHostname.Text;
            config.InPort = (int)nudPort.Value;
            config.InLineSecurityLevel = Security;
            config.InUsername = tbUsername.Text;
            config.InPassword = tbPassword.Text;
        }

        protected override void TestLogin()
        {
            bool started = false;
            StartImapTest(ref started);
            if (!started)
            {
                TestCompleted(null);
            }
        }

        /// <summary>
        /// Starts the IMAP login test (PageCredentials.ImapTest.cs) and sets started; it is left
        /// out while ImapTest is not in the build, and then only the network test runs.
        /// </summary>
        partial void StartImapTest(ref bool started);

        public override void Next()
        {
            SaveInput();
            PageManager.Instance.SetCurrentPage(PageManager.Pages.CredentialsOut);
        }

        public override void Localize()
        {
            base.Localize();
            m_caption = Localizer.Instance.GetText("PC_CAPTION");
        }
    }
}
