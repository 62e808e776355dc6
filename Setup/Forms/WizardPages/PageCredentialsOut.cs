/*
 * Fills the outgoing server fields from the shared installer config and uses the incoming server's
 * values for any that are unset. It writes the page back into both the Out and the Smtp settings.
 * When UseSameSettingsForSmtp is set, the login boxes are disabled and SaveInput stores the
 * incoming login instead of the typed text. Next saves, then goes to the POP3 page for a groupware
 * only profile and to the progress page otherwise.
 */
using System;
using Setup.Core;
using Setup.Forms.WizardPages.Base;

namespace Setup.Forms.WizardPages
{
    /// <summary>
    /// The outgoing (SMTP) server; its login is the incoming one when the profile page said so.
    /// </summary>
    public class PageCredentialsOut : PageCredentialsBase
    {
        public PageCredentialsOut() : base(true)
        {
        }

        public override void Init()
        {
            InstallerConfig config = Installer.Instance.Config;
            base.Init();
            // A zero OutPort counts as no saved port, so the port (465) and the security (Tls)
            // take their defaults together; a saved port keeps its stored security level. The
            // password fallback is decided by whether the encrypted form is empty, not the plain
            // one.
            SetFields(string.IsNullOrEmpty(config.OutHostname) ? config.InHostname : config.OutHostname,
                config.OutPort == 0 ? 465 : config.OutPort,
                config.OutPort == 0 ? InstallerConfig.LineSecurity.Tls : config.OutLineSecurityLevel,
                string.IsNullOrEmpty(config.OutUsername) ? config.InUsername : config.OutUsername,
                string.IsNullOrEmpty(config.OutPasswordEncrypted) ? config.InPassword : config.OutPassword);
            tbUsername.Enabled = !config.UseSameSettingsForSmtp;
            tbPassword.Enabled = !config.UseSameSettingsForSmtp;
        }

        public override void SaveInput()
        {
            InstallerConfig config = Installer.Instance.Config;
            config.OutHostname = tbHostname.Text;
            config.OutPort = (int)nudPort.Value;
            // The port and the security level are copied into the Smtp settings, so both sets hold
            // the same values after this page.
            config.SmtpPort = config.OutPort;
            config.OutLineSecurityLevel = Security;
            config.SmtpLineSecurityLevel = Security;
            // With the shared login the text boxes are ignored, so whatever they show is not what
            // gets saved.
            config.OutUsername = config.UseSameSettingsForSmtp ? config.InUsername : tbUsername.Text;
            config.OutPassword = config.UseSameSettingsForSmtp ? config.InPassword : tbPassword.Text;
        }

        public override void Next()
        {
            SaveInput();
            PageManager.Instance.SetCurrentPage(Installer.Instance.Config.GroupwareOnlyProfile ?
                PageManager.Pages.CredentialsPop : PageManager.Pages.Progress);
        }

        public override void Localize()
        {
            base.Localize();
            m_caption = Localizer.Instance.GetText("PCO_CAPTION");
        }
    }
}
