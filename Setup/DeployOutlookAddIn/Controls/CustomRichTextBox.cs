using System.Windows.Forms;

namespace DeployOutlookAddIn.Controls
{
    /// <summary>
    /// The read-only text box the certificate view prints into.
    /// </summary>
    public class CustomRichTextBox : RichTextBox
    {
    }
}
