namespace Setup.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Forms;
    using System.Xml;
    using Zaltavex.GarviTra.Log;

    /// <summary>
    /// Class for better localization
    /// </summary>
    public class Localizer
    {
        #region Fields
        /// <summary>
        /// Current language of the form
        /// </summary>
        private string m_currentLanguage;

        /// <summary>
        /// all localized constants
        /// </summary>
        private Dictionary<string, string> m_sentences = new Dictionary<string, string>();

        /// <summary>
        /// all localized constants
        /// </summary>
        private Dictionary<string, string> m_outlookSentences = new Dictionary<string, string>();

        /// <summary>
        /// The store of language streams
        /// </summary>
        private Dictionary<string, Stream> m_languages = new Dictionary<string, Stream>();

        /// <summary>
        /// Store of english sentences.
        /// </summary>
        private Dictionary<string, string> m_basicSentences = new Dictionary<string, string>();

        /// <summary>
        /// string by language code
        /// </summary>
        private Dictionary<string, string> m_langFullStrings = new Dictionary<string, string>();

        /// <summary>
        /// string by language code (reversd)
        /// </summary>
        private Dictionary<string, string> m_langFullStringsReversed = new Dictionary<string, string>();

        /// <summary>
        /// list of languages loaded
        /// </summary>
        private List<string> m_availableLangs = new List<string>();

        /// <summary>
        /// registered localizable items
        /// </summary>
        private List<ILocalizable> m_localizableItems = new List<ILocalizable>();

        /// <summary>
        /// list of languages which will be loaded
        /// </summary>
        private string[] m_langList = new string[] { "en", "ar", "cs", "dk", "de", "el", "es", "la", "fr", "kr", "hu", "jp", "nl", "no", "is", "it", "pl", "pt", "ru", "sk", "fi", "se", "th", "tr" };

        /// <summary>
        /// Native display names used by GetLocalizedLanguageName. Codes missing from this table
        /// resolve to "English".
        /// </summary>
        private Dictionary<string, string> m_langDepository = new Dictionary<string, string>()
        {
            { "en", "English" },
            { "cs", "Česky" },
            { "de", "Deutsch" },
            { "fr", "Français" },
            { "hu", "Magyar" },
            { "it", "Italiano" },
            { "kr", "한국어" },
            { "pl", "Polski" },
            { "pt", "Português Brasileiro" },
            { "ru", "Русский" },
            { "se", "Svenska" },
            { "th", "ภาษาไทย" },
            { "la", "Español - Sudamérica" },
            { "es", "Español" },
            { "fi", "Suomi" },
            { "dk", "Dansk" },
            { "is", "Íslenska" },
            { "jp", "日本語" },
            { "nl", "Nederlands" },
            { "no", "Norsk" },
            { "sk", "Slovenčina" },
            { "tr", "Türkçe" },
            { "ar", "العربية" },
            { "el", "ελληνικά" }
        };

        /// <summary>
        /// Nested class for a singleton pattern
        /// </summary>
        private class Nested
        {
            // Explicit static constructor to tell C# compiler
            // not to mark type as beforefieldinit
            static Nested()
            {
            }

            /// <summary>
            /// The static constructor removes beforefieldinit, so the instance is created on first
            /// access to Instance.
            /// </summary>
            internal static readonly Localizer instance = new Localizer();
        }
        #endregion

        #region Constructors
        private Localizer()
        {
        }

        #endregion

        #region Properties
        /// <summary>
        /// Gets Singleton instance
        /// </summary>
        public static Localizer Instance
        {
            get { return Nested.instance; }
        }

        /// <summary>
        /// Gets list of available loaded languages
        /// </summary>
        public List<string> AvailableLangs
        {
            get { return m_availableLangs; }
        }

        /// <summary>
        /// Gets or sets Current language identificator
        /// </summary>
        public string CurrentLang { get; private set; }
        #endregion

        #region Methods
        /// <summary>
        /// Register form for localization
        /// </summary>
        /// <param name="localizableItem">Item with localize method</param>
        public void RegisterForLocalization(ILocalizable localizableItem)
        {
            // Duplicates are not checked, so an item registered twice is localized twice per
            // language change.
            m_localizableItems.Add(localizableItem);
        }

        /// <summary>
        /// Calls all items to localize itself
        /// </summary>
        public void CallForLocalization()
        {
            // Runs before CurrentLang is updated in SetLanguage, so items still see the previous
            // CurrentLang while localizing.
            foreach (ILocalizable item in m_localizableItems)
            {
                item.Localize();
            }
        }

        /// <summary>
        /// Translates short string language representation to full language string
        /// </summary>
        /// <param name="lang">Language code</param>
        /// <returns>Full language code</returns>
        public string Translate(string lang)
        {
            string fullString = "Unknown";
            // TryGetValue sets the out value to null on a miss, which is why "Unknown" is assigned
            // again.
            if (!m_langFullStrings.TryGetValue(lang, out fullString))
            {
                fullString = "Unknown";
            }
            return fullString;
        }

        /// <summary>
        /// Translates full language string to short string language representation
        /// </summary>
        /// <param name="fullLangString">Full language string</param>
        /// <returns>Language code</returns>
        public string TranslateReverse(string fullLangString)
        {
            string str = "Unknown";
            if (!m_langFullStringsReversed.TryGetValue(fullLangString, out str))
            {
                str = "Unknown";
            }
            return str;
        }

        /// <summary>
        /// Loads languages from files with given prefix
        /// </summary>
        /// <param name="prefix">String prefix</param>
        public void InitialiseLangList(string prefix)
        {
            InitialiseLangList(prefix, Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// For each code in m_langList it looks for an embedded resource named
        /// "prefix.code.lang.xml", such as "Res.de.lang.xml". Missing or empty resources are
        /// skipped. Each found language is applied once so the loop can test that it parses. The
        /// last successful one stays current. Calling this twice throws on duplicate keys.
        /// </summary>
        public void InitialiseLangList(string prefix, Assembly assembly)
        {
            Logger.Write("Initializing localizer.");

            foreach (string lang in m_langList)
            {
                Stream stream = Tools.GetStream(string.Format("{0}.{1}.lang.xml", prefix, lang), assembly);

                if (stream != null)
                {
                    if (stream.Length > 0L)
                    {
                        m_languages.Add(lang, stream);
                        m_availableLangs.Add(lang);
                        // Names are recorded only for languages that load. A failing file stays in
                        // AvailableLangs but has no full name.
                        if (SetLanguage(lang))
                        {
                            m_langFullStrings.Add(lang, GetLocalizedLanguageName(lang));
                            // Two codes with the same display name would throw here, because the
                            // reversed map needs unique keys.
                            m_langFullStringsReversed.Add(GetLocalizedLanguageName(lang), lang);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets given language to the application
        /// </summary>
        /// <param name="lang">Language code</param>
        /// <returns>True when OK, else false.</returns>
        public bool SetLanguage(string lang, string outlookLang = "")
        {
            Logger.Write(string.Format("Required language: {0}", lang));
            // When lang is null or empty it falls back to "en", unless nothing is current yet and
            // "en" was never loaded.
            string fallbackLang = "en";
            if (string.IsNullOrEmpty(lang))
            {
                if (string.IsNullOrEmpty(CurrentLang) && !m_languages.ContainsKey(fallbackLang))
                {
                    Logger.Write(string.Format("null language requested and cannot fallback to {0}", fallbackLang));
                    return false;
                }
                else
                {
                    Logger.Write(string.Format("null language requested. Falling back to {0}", fallbackLang));
                    lang = fallbackLang;
                }
            }

            // Returns early so items are not relocalized when the language is unchanged.
            if (lang.Equals(CurrentLang))
            {
                Stream currentOutlookStream;
                if (!string.IsNullOrEmpty(outlookLang) && m_languages.TryGetValue(outlookLang, out currentOutlookStream))
                {
                    try
                    {
                        currentOutlookStream.Seek(0, SeekOrigin.Begin);
                        this.InitializeTextOutlookDecoder(currentOutlookStream, outlookLang);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteEx(string.Format("Failed to set language {0}", outlookLang), ex);
                        return false;
                    }
                }

                return true;
            }

            try
            {
                Stream stream;
                if (!m_languages.TryGetValue(lang, out stream))
                {
                    if (lang.Equals(fallbackLang))
                    {
                        Logger.Write(string.Format("Failed to get lang stream for lang {0}", lang));
                        return false;
                    }
                    else
                    {
                        // An unknown code recurses into "en". The lang.Equals check above stops
                        // the recursion there.
                        return SetLanguage(fallbackLang);
                    }
                }

                // The streams stay open and are read again on every switch, so the read position
                // has to be reset first.
                stream.Seek(0, SeekOrigin.Begin);
                this.InitializeTextDecoder(stream, lang);

                Stream outlookStream;
                if (!string.IsNullOrEmpty(outlookLang) && m_languages.TryGetValue(outlookLang, out outlookStream))
                {
                    outlookStream.Seek(0, SeekOrigin.Begin);
                    // Outlook sentences are reloaded only when outlookLang is given and loaded.
                    // Otherwise the previous m_outlookSentences stays.
                    this.InitializeTextOutlookDecoder(outlookStream, outlookLang);
                }

                // Sentences must be loaded before items localize. CurrentLang is set only after
                // this succeeds.
                CallForLocalization();
                CurrentLang = lang;
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteEx(string.Format("Failed to set language {0}", lang), ex);
                return false;
            }
        }

        /// <summary>
        /// GetText from constant
        /// </summary>
        /// <param name="constant"> Dictionary key </param>
        /// <returns> Dictionary value </returns>
        public string GetText(string constant, bool byOutlookLang = false)
        {
            string value;
            // A missing key returns "ERR: key" rather than throwing, so gaps show up in the UI.
            if(!byOutlookLang)
            {
                if (!m_sentences.TryGetValue(constant, out value))
                {
                    value = string.Format("ERR: {0}", constant);
                }
            } else
            {
                if (!m_outlookSentences.TryGetValue(constant, out value))
                {
                    value = string.Format("ERR: {0}", constant);
                }
            }

            return value;
        }

        /// <summary>
        /// Gets language name from the current localization
        /// </summary>
        /// <param name="lang">Language code</param>
        /// <returns>Localized language name</returns>
        public string GetLanguageName(string lang)
        {
            // The lookup key is "LANG_" plus the code, so "de" becomes "LANG_de", read in the
            // current language.
            string constName = string.Format(CultureInfo.InvariantCulture, "LANG_{0}", lang);
            return GetText(constName);
        }

        /// <summary>
        /// Gets language name in the language itself
        /// </summary>
        /// <param name="lang">Language code</param>
        /// <returns>Localized language name. Or English string.</returns>
        public string GetLocalizedLanguageName(string lang)
        {
            string value;
            if (!m_langDepository.TryGetValue(lang, out value))
            {
                value = "English";
            }

            return value;
        }

        /// <summary>
        /// Initializes xml parsing from stream
        /// </summary>
        /// <param name="langStream">stream which sentences have to be loaded </param>
        /// to text dictionary <exception cref="Exception">Thrown if texts source cannot be loaded</exception>
        private void InitializeTextDecoder(Stream langStream, string lang = "en")
        {
            try
            {
                m_sentences.Clear();
                XmlDocument doc = new XmlDocument();
                doc.Load(langStream);

                XmlNodeList ch = doc.ChildNodes;
                if (ch != null)
                {
                    if (ch.Count > 0 && ch[0].ChildNodes != null)
                    {
                        foreach (XmlNode item in doc.ChildNodes[0].ChildNodes)
                        {
                            XmlAttributeCollection attr = item.Attributes;
                            if (attr != null && attr.Count > 0)
                            {
                                string key = attr[0].InnerText;
                                string val = item.InnerText;
                                m_sentences.Add(key, val);
                            }
                        }
                    }
                }

                // Loading "en" sets the English base that later languages fill their gaps from. If
                // "en" has not been loaded yet, nothing is filled in.
                if (lang == "en")
                {
                    m_basicSentences = new Dictionary<string, string>(m_sentences);
                }
                else
                {
                    // fallback to english, when language file doesn't have sentence
                    m_sentences = m_sentences
                        .Concat(m_basicSentences.Where(x => !m_sentences.Keys.Contains(x.Key)))
                        .ToDictionary(x => x.Key, x => x.Value);
                }

                this.m_currentLanguage = lang;
            }
            catch (Exception ex)
            {
                // Wrapping replaces the original exception type. Its text is kept only inside the
                // message.
                throw new Exception(string.Format("File with localization is corrupted. Error: {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Initializes Outlook text dictionary from stream
        /// </summary>
        /// <param name="langOutlookStream">stream which sentences have to be loaded</param>
        /// to text dictionary <exception cref="Exception">Thrown if texts source cannot be loaded</exception>
        private void InitializeTextOutlookDecoder(Stream langOutlookStream, string outlookLang = "en")
        {
            m_outlookSentences.Clear();
            if (m_currentLanguage != outlookLang)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(langOutlookStream);

                    XmlNodeList ch = doc.ChildNodes;
                    if (ch != null)
                    {
                        if (ch.Count > 0 && ch[0].ChildNodes != null)
                        {
                            foreach (XmlNode item in doc.ChildNodes[0].ChildNodes)
                            {
                                XmlAttributeCollection attr = item.Attributes;
                                if (attr != null && attr.Count > 0)
                                {
                                    string key = attr[0].InnerText;
                                    string val = item.InnerText;
                                    m_outlookSentences.Add(key, val);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("File with localization is corrupted. Error: {0}", ex.ToString()));
                }
            }
            else
            {
                m_outlookSentences = new Dictionary<string, string>(m_sentences);
            }

            // fallback to english, when language file doesn't have sentence
            m_outlookSentences = m_outlookSentences
                .Concat(m_basicSentences.Where(x => !m_outlookSentences.Keys.Contains(x.Key)))
                .ToDictionary(x => x.Key, x => x.Value);
        }
        #endregion
    }


}
