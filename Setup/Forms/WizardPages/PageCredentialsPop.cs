/*
 * Fills the POP3 server fields from the installer config, using the incoming server's hostname and
 * login where the POP3 ones are unset. Next writes them back and moves to the progress page.
 * Unlike the outgoing server page, nothing here follows the incoming login on save: SaveInput
 * stores the typed username and password.
 */
using System;
using Setup.Core;
using Setup.Forms.WizardPages.Base;

namespace Setup.Forms.WizardPages
{
    /// <summary>
    /// The POP3 server of a groupware only profile (plain or TLS).
    /// </summary>
    public class PageCredentialsPop : PageCredentialsBase
    {
        public PageCredentialsPop() : base(false)
        {
        }

        public override void Init()
        {
            InstallerConfig config = Installer.Instance.Config;
            base.Init();
            // A zero PopPort counts as unset and brings 995 and Tls together; a saved port keeps
            // its stored security level. The password fallback depends on the encrypted form being
            // empty.
            SetFields(string.IsNullOrEmpty(config.PopHostname) ? config.InHostname : config.PopHostname,
                config.PopPort == 0 ? 995 : config.PopPort,
                config.PopPort == 0 ? InstallerConfig.LineSecurity.Tls : config.PopLineSecurityLevel,
                string.IsNullOrEmpty(config.PopUsername) ? config.InUsername : config.PopUsername,
                string.IsNullOrEmpty(config.PopPasswordEncrypted) ? config.InPassword : config.PopPassword);
        }

        public override void SaveInput()
        {
            InstallerConfig config = Installer.Instance.Config;
            config.PopHostname = tbHostname.Text;
            config.PopPort = (int)nudPort.Value;
            config.PopLineSecurityLevel = Security;
            config.PopUsername = tbUsername.Text;
            config.PopPassword = tbPassword.Text;
        }

        public override void Next()
        {
            SaveInput();
            PageManager.Instance.SetCurrentPage(PageManager.Pages.Progress);
        }

        public override void Localize()
        {
            base.Localize();
            m_caption = Localizer.Instance.GetText("PCP_CAPTION");
        }
    }
}
