/*
 * Lets the user type or browse for the target folder, starting from SelectedFolder in the config,
 * and checks the value before it is saved back. Validation rejects an empty value and any path
 * whose characters fail Tools.CheckPathChars, and marks the text box with the error. Next saves,
 * then goes straight to the progress page for an administrative install and to smart discover
 * otherwise.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Setup.Controls;
using Setup.Core;
using Setup.Forms.WizardPages.Base;

namespace Setup.Forms.WizardPages
{
    /// <summary>
    /// The install folder (for an administrative install, the folder the files are unpacked to).
    /// </summary>
    public class PageFolder : Page
    {
        private readonly Label lbFolder = new Label();
        private readonly CustomTextBox tbFolder = new CustomTextBox();
        private readonly Button btnBrowse = new Button { AutoSize = true };

        public PageFolder()
        {
            TableLayoutPanel table = PageLayout.Create(this);
            PageLayout.AddRow(table, lbFolder, tbFolder);
            PageLayout.AddRow(table, null, btnBrowse);
            // The button is undocked and anchored right, so it keeps its own size at the right
            // edge of its cell instead of filling the row.
            btnBrowse.Dock = DockStyle.None;
            btnBrowse.Anchor = AnchorStyles.Right;
            btnBrowse.Click += OnBrowseClick;
            // The Back flag is cleared only for an administrative install and is decided once
            // here, so the arguments must be parsed before this page is built.
            if (Installer.Instance.Arguments.ArgAdministrativeInstall)
            {
                m_btnBack = false;
            }
        }

        public override void Init()
        {
            tbFolder.Text = Installer.Instance.Config.SelectedFolder;
            base.Init();
        }

        private void OnBrowseClick(object sender, EventArgs e)
        {
            // The dialog opens at the current text. Cancel leaves the text untouched, and the
            // using block disposes the dialog either way.
            using (var dialog = new FolderBrowserDialog { SelectedPath = tbFolder.Text })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    tbFolder.Text = dialog.SelectedPath;
                }
            }
        }

        public override bool ValidatePage()
        {
            // The empty check returns at once, so only one error shows at a time.
            if (string.IsNullOrEmpty(tbFolder.Text))
            {
                tbFolder.ShowError(Localizer.Instance.GetText("EMPTY_VALUE"));
                return false;
            }
            // Checked with the path separators in their Windows form, which a full path may hold.
            if (!Tools.CheckPathChars(tbFolder.Text.Replace(Path.DirectorySeparatorChar, '\\'), true))
            {
                tbFolder.ShowError(Localizer.Instance.GetText("PF_INVALIDCHARS"));
                return false;
            }
            return true;
        }

        public override void SaveInput()
        {
            Installer.Instance.Config.SelectedFolder = tbFolder.Text;
        }

        public override void Next()
        {
            SaveInput();
            PageManager.Instance.SetCurrentPage(Installer.Instance.Config.InitializeAs == InstallerConfig.Initialization.AdministrativeInstall ?
                PageManager.Pages.Progress : PageManager.Pages.SmartDiscover);
        }

        public override void Localize()
        {
            m_caption = Localizer.Instance.GetText("PF_CAPTION");
            lbFolder.Text = Colon(Localizer.Instance.GetText("PF_FOLDER"));
            btnBrowse.Text = Dots(Localizer.Instance.GetText("PF_BROWSE"));
        }
    }
}
