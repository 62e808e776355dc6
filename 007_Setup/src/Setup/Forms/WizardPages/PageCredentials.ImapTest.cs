using Setup.Core;

namespace Setup.Forms.WizardPages
{
    public partial class PageCredentials
    {
        partial void StartImapTest(ref bool started)
        {
            var test = new ImapTest(tbHostname.Text, tbUsername.Text, tbPassword.Text, Security, (int)nudPort.Value, this);
            bool answered = false;
            // The test reports twice: first from its worker with the result, then once more
            // through its async callback without an error; only the first report counts.
            test.ImapTestCompleted += (sender, e) => BeginInvoke((System.Action)(() =>
            {
                if (answered)
                {
                    return;
                }
                answered = true;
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
            started = true;
        }
    }
}
