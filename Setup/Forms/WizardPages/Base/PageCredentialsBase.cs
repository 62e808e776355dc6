using System;
using System.Windows.Forms;
using Setup.Controls;
using Setup.Core;

namespace Setup.Forms.WizardPages.Base
{
    /// <summary>
    /// A server's settings typed by hand: host, port, line security, login and password. Next
    /// first tests that the host answers on the port (Network), then TestLogin may test the login;
    /// on a failure the page stays with the error shown.
    /// </summary>
    public abstract class PageCredentialsBase : Page
    {
        /// <summary>
        /// Every field is protected so the subclasses can fill, read and enable or disable them.
        /// </summary>
        protected readonly Label lbHostname = new Label();
        protected readonly CustomTextBox tbHostname = new CustomTextBox();
        protected readonly Label lbPort = new Label();
        protected readonly NumericUpDown nudPort = new NumericUpDown { Minimum = 1, Maximum = 65535 };
        protected readonly Label lbSecurity = new Label();
        protected readonly ComboBox cbSecurity = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        protected readonly Label lbUsername = new Label();
        protected readonly CustomTextBox tbUsername = new CustomTextBox();
        protected readonly Label lbPassword = new Label();
        protected readonly CustomTextBox tbPassword = new CustomTextBox { PasswordChar = '*' };
        protected readonly ProgressBar pbTest = new ProgressBar { Style = ProgressBarStyle.Marquee, Visible = false };
        private readonly bool m_startTls;

        protected PageCredentialsBase(bool startTls)
        {
            // Read only by Localize, which adds the STARTTLS item only when this is set.
            m_startTls = startTls;
            TableLayoutPanel table = PageLayout.Create(this);
            PageLayout.AddRow(table, lbHostname, tbHostname);
            PageLayout.AddRow(table, lbPort, nudPort);
            PageLayout.AddRow(table, lbSecurity, cbSecurity);
            PageLayout.AddRow(table, lbUsername, tbUsername);
            PageLayout.AddRow(table, lbPassword, tbPassword);
            PageLayout.AddRow(table, null, pbTest, true);
            // This marks the page as running an Action on Next: the connection test.
            m_isAction = true;
        }

        /// <summary>
        /// The combo's items in the order of Installer.LineSecurityLevelInt: plain, TLS, STARTTLS.
        /// </summary>
        protected InstallerConfig.LineSecurity Security
        {
            get
            {
                switch (cbSecurity.SelectedIndex)
                {
                    case 1:
                        return InstallerConfig.LineSecurity.Tls;
                    case 2:
                        return InstallerConfig.LineSecurity.StartTls;
                    default:
                        return InstallerConfig.LineSecurity.Plain;
                }
            }
            set
            {
                // A level past the last item is clamped to the last item. With no items yet, Count
                // - 1 is -1, which selects nothing.
                cbSecurity.SelectedIndex = Math.Min(Installer.LineSecurityLevelInt(value), cbSecurity.Items.Count - 1);
            }
        }

        protected void SetFields(string hostname, int port, InstallerConfig.LineSecurity security, string username, string password)
        {
            tbHostname.Text = hostname;
            // Setting Value below Minimum throws, so a port of 0 or less shows as 1.
            nudPort.Value = Math.Max(1, port);
            Security = security;
            tbUsername.Text = username;
            tbPassword.Text = password;
        }

        public override bool ValidatePage()
        {
            bool result = true;
            foreach (CustomTextBox box in new[] { tbHostname, tbUsername, tbPassword })
            {
                // A disabled box is not checked. PageCredentialsOut disables the login boxes when
                // the incoming login is reused.
                if (box.Enabled && string.IsNullOrEmpty(box.Text))
                {
                    box.ShowError(Localizer.Instance.GetText("EMPTY_VALUE"));
                    result = false;
                }
            }
            return result;
        }

        public override void Action()
        {
            // Saved before the test, so the typed values are kept even when the test fails.
            SaveInput();
            // Stays true until TestCompleted sees no error.
            RetryAction = true;
            ChangeButtons(false);
            pbTest.Visible = true;
            var network = new Network();
            // BeginInvoke runs the result on the UI thread, which owns the controls.
            network.TestEnded += (sender, e) => BeginInvoke((Action)(() =>
            {
                if (!e.Success)
                {
                    TestCompleted(Localizer.Instance.GetText("CANNOT_CONNECT"));
                    return;
                }
                TestLogin();
            }));
            // Only Tls asks for a secured connection here. Plain and STARTTLS open a plain one.
            network.Test(tbHostname.Text, (int)nudPort.Value, Security == InstallerConfig.LineSecurity.Tls);
        }

        /// <summary>
        /// Tests the login; calls TestCompleted with null or the error. The base has no login test.
        /// </summary>
        protected virtual void TestLogin()
        {
            TestCompleted(null);
        }

        protected void TestCompleted(string error)
        {
            pbTest.Visible = false;
            ChangeButtons(true);
            RetryAction = error != null;
            // Clears an earlier error first, so a success leaves no message behind.
            tbHostname.HideError();
            if (error != null)
            {
                Log.Instance.Write(string.Format("Test of {0}:{1} failed: {2}", tbHostname.Text, nudPort.Value, error));
                tbHostname.ShowError(error);
            }
            // Called last, once the buttons and RetryAction reflect the result.
            OnActionCompleted();
        }

        public override void Localize()
        {
            lbHostname.Text = Colon(Localizer.Instance.GetText("PC_HOSTNAME"));
            lbPort.Text = Colon(Localizer.Instance.GetText("PC_PORT"));
            lbSecurity.Text = Colon(Localizer.Instance.GetText("PC_SECURITY"));
            lbUsername.Text = Colon(Localizer.Instance.GetText("PC_USERNAME"));
            lbPassword.Text = Colon(Localizer.Instance.GetText("PSM_PASSWORD"));
            // Clearing the items resets the selection, so it is kept and restored afterwards.
            int selected = cbSecurity.SelectedIndex;
            cbSecurity.Items.Clear();
            cbSecurity.Items.Add(Localizer.Instance.GetText("PC_PLAIN"));
            cbSecurity.Items.Add(Localizer.Instance.GetText("PC_TLS"));
            if (m_startTls)
            {
                cbSecurity.Items.Add(Localizer.Instance.GetText("PC_STARTTLS"));
            }
            // On the first call nothing is selected (-1), so the first item is chosen.
            cbSecurity.SelectedIndex = Math.Max(0, selected);
        }
    }
}
