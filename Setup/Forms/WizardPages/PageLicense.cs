/*
 * Shows the licence text, formatted with the product and company names, and ties the first wizard
 * button to the accept box.
 */
using System;
using System.Windows.Forms;
using DeployOutlookAddIn.Controls;
using Setup.Core;
using Setup.Forms.WizardPages.Base;

namespace Setup.Forms.WizardPages
{
    /// <summary>
    /// The licence agreement; Next is enabled once it is accepted.
    /// </summary>
    public class PageLicense : Page
    {
        private readonly CustomRichTextBox rtbLicense = new CustomRichTextBox { ReadOnly = true, Height = 290 };
        private readonly CheckBox cbAccept = new CheckBox { AutoSize = true };

        public PageLicense()
        {
            TableLayoutPanel table = PageLayout.Create(this);
            PageLayout.AddRow(table, null, rtbLicense, true);
            PageLayout.AddRow(table, null, cbAccept, true);
            // The first ChangeButtons argument follows the box, so unchecking it turns Next off
            // again.
            cbAccept.CheckedChanged += (s, e) => ChangeButtons(cbAccept.Checked, true, true);
        }

        public override void Init()
        {
            base.Init();
            // The same state is applied on each visit because the box keeps its check, so coming
            // back after accepting leaves Next enabled.
            ChangeButtons(cbAccept.Checked, true, true);
        }

        public override void Next()
        {
            // Nothing is saved; acceptance lives only in the check box.
            PageManager.Instance.SetCurrentPage(PageManager.Pages.Version);
        }

        public override void Localize()
        {
            m_caption = Localizer.Instance.GetText("PL_CAPTION");
            rtbLicense.Text = Tools.SafeStringFormat(Localizer.Instance.GetText("PL_TEXT"), Constants.FullSyncName, Constants.CompanyName);
            cbAccept.Text = Localizer.Instance.GetText("PL_ACCEPT");
        }
    }
}
