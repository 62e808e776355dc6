using System;
using Setup.Core;
using Setup.Forms.WizardPages.Base;

namespace Setup.Forms.WizardPages
{
    /// <summary>
    /// The IMAP server and login; Next tests both (the login through ImapTest).
    /// </summary>
    public class PageCredentials : PageCredentialsBase
    {
        public PageCredentials() : base(true)
        {
        }

        public override void Init()
        {
            InstallerConfig config = Installer.Instance.Config;
            base.Init();
            // A port of 0 means nothing is stored yet. The page then offers 993 with TLS and
            // ignores the stored security level.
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
            var test = new ImapTest(tbHostname.Text, tbUsername.Text, tbPassword.Text, Security, (int)nudPort.Value, this);
            test.ImapTestCompleted += (sender, e) => BeginInvoke((System.Action)(() =>
            {
                // Any error not listed here is shown as CANNOT_CONNECT.
                switch (e.ErrorText)
                {
                    case ImapTest.ImapTestError.None:
                        TestCompleted(null);
                        break;
                    case ImapTest.ImapTestError.InvalidCredentials:
                        TestCompleted(Localizer.Instance.GetText("INVALID_CREDENTIALS"));
                        break;
                    case ImapTest.ImapTestError.InvalidCertificate:
                        TestCompleted(Localizer.Instance.GetText("INVALID_CERTIFICATE"));
                        break;
                    case ImapTest.ImapTestError.UnsupportedServer:
                        TestCompleted(Localizer.Instance.GetText("UNSUPPORTED_SERVER"));
                        break;
                    default:
                        TestCompleted(Localizer.Instance.GetText("CANNOT_CONNECT"));
                        break;
                }
            }));
            test.BeginImapTest();
        }

        public override void Next()
        {
            SaveInput();
            // The outgoing page comes after the incoming one, so its Init can copy the incoming
            // values saved here.
            PageManager.Instance.SetCurrentPage(PageManager.Pages.CredentialsOut);
        }

        public override void Localize()
        {
            base.Localize();
            m_caption = Localizer.Instance.GetText("PC_CAPTION");
        }
    }
}
