/*
 * Fills a language list with the translated names of the localizer's available languages and
 * applies a new selection at once. Changing the language sets it on the localizer, stores it as
 * InstallLanguage and signals that the buttons changed. Next saves, then goes to smart discover
 * for a new profile and to the licence page otherwise.
 */
using System;
using System.Windows.Forms;
using Setup.Core;
using Setup.Forms.WizardPages.Base;

namespace Setup.Forms.WizardPages
{
    /// <summary>
    /// First page of a new install or new profile: the language of the setup.
    /// </summary>
    public class PageWelcome : Page
    {
        private readonly Label lbText = new Label { AutoSize = false, Height = 80 };
        private readonly Label lbLanguage = new Label();
        private readonly ComboBox cbLanguage = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };

        public PageWelcome()
        {
            TableLayoutPanel table = PageLayout.Create(this);
            PageLayout.AddRow(table, null, lbText, true);
            PageLayout.AddRow(table, lbLanguage, cbLanguage);
            cbLanguage.SelectedIndexChanged += OnLanguageChanged;
            m_btnBack = false;
        }

        public override void Init()
        {
            // The handler is detached while the list is rebuilt, because clearing and selecting
            // would otherwise fire it and apply a language halfway through filling.
            cbLanguage.SelectedIndexChanged -= OnLanguageChanged;
            cbLanguage.Items.Clear();
            foreach (string lang in Localizer.Instance.AvailableLangs)
            {
                cbLanguage.Items.Add(Localizer.Instance.Translate(lang));
            }
            // Selection matches on the translated text, so the current language is found through
            // the same Translate call that filled the list.
            cbLanguage.SelectedItem = Localizer.Instance.Translate(Localizer.Instance.CurrentLang);
            cbLanguage.SelectedIndexChanged += OnLanguageChanged;
            base.Init();
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            SaveInput();
            OnButtonsChanged();
        }

        public override void SaveInput()
        {
            // With no selection, for example when the current language's name is not in the list,
            // the language stays as it is.
            if (cbLanguage.SelectedItem != null)
            {
                // TranslateReverse maps the shown name back to its language code; InstallLanguage
                // then takes CurrentLang rather than the displayed text.
                Localizer.Instance.SetLanguage(Localizer.Instance.TranslateReverse((string)cbLanguage.SelectedItem));
                Installer.Instance.Config.InstallLanguage = Localizer.Instance.CurrentLang;
            }
        }

        public override void Next()
        {
            SaveInput();
            PageManager.Instance.SetCurrentPage(Installer.Instance.Config.InitializeAs == InstallerConfig.Initialization.NewProfile ?
                PageManager.Pages.SmartDiscover : PageManager.Pages.License);
        }

        public override void Localize()
        {
            m_caption = Localizer.Instance.GetText("PW_CAPTION");
            lbText.Text = Tools.SafeStringFormat(Localizer.Instance.GetText("PW_TEXT"), Constants.FullSyncName);
            lbLanguage.Text = Colon(Localizer.Instance.GetText("PW_LANGUAGE"));
        }
    }
}
