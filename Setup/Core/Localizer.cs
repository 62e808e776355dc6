/*
 * Loads per-language string tables from embedded XML resources and serves UI text by key.
 * InitialiseLangList finds which known language codes have a non-empty resource, stores their
 * streams, and activates each in turn to fill the code-to-native-name maps. SetLanguage re-parses
 * one stored stream into the active table, fills gaps from English, optionally builds a second
 * table for Outlook-facing text, and notifies every registered ILocalizable. GetText reads these
 * tables and returns "ERR: " plus the key when an entry is missing. One shared instance is reached
 * through Instance.
 */
using Zaltavex.GarviTra.Log;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Setup.Core
{
    public class Localizer
    {
        private string m_currentLanguage;
        /// <summary>
        /// Active table: entries of CurrentLang, with missing keys filled from m_basicSentences.
        /// </summary>
        private Dictionary<string, string> m_sentences = new Dictionary<string, string>();
        /// <summary>
        /// Table for text in the Outlook language. It stays as it was when SetLanguage gets no
        /// usable Outlook language.
        /// </summary>
        private Dictionary<string, string> m_outlookSentences = new Dictionary<string, string>();
        /// <summary>
        /// Resource streams per language code, kept open and rewound on each SetLanguage so their
        /// XML can be parsed again.
        /// </summary>
        private Dictionary<string, Stream> m_languages = new Dictionary<string, Stream>();
        /// <summary>
        /// English table, captured whenever "en" is parsed. It is empty until then, so a language
        /// parsed earlier gets no fallback entries.
        /// </summary>
        private Dictionary<string, string> m_basicSentences = new Dictionary<string, string>();
        private Dictionary<string, string> m_langFullStrings = new Dictionary<string, string>();
        private Dictionary<string, string> m_langFullStringsReversed = new Dictionary<string, string>();
        private List<string> m_availableLangs = new List<string>();
        private List<ILocalizable> m_localizableItems = new List<ILocalizable>();

        /// <summary>
        /// Probe order for resources. "en" comes first, so m_basicSentences is filled before any
        /// other language is parsed in InitialiseLangList.
        /// </summary>
        private string[] m_langList = { "en", "ar", "cs", "dk", "de", "el", "es", "la", "fr", "kr", "hu", "jp", "nl", "no", "is", "it", "pl", "pt", "ru", "sk", "fi", "se", "th", "tr" };

        /// <summary>
        /// Native names per code. It holds the same 24 codes as m_langList with distinct names,
        /// which keeps the reversed map free of duplicate keys.
        /// </summary>
        private Dictionary<string, string> m_langDepository = new Dictionary<string, string>
        {
            { "en", "English" },
            { "cs", "Česky" },
            { "de", "Deutsch" },
            { "fr", "Français" },
            { "hu", "Magyar" },
            { "it", "Italiano" },
            { "kr", "한국어" },
            { "pl", "Polski"},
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

        #region Singleton stuff
        Localizer() { }
        public static Localizer Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        /// <summary>
        /// The empty static constructor stops early type initialization, so the Localizer is
        /// created once, on the first read of Instance.
        /// </summary>
        class Nested
        {
            static Nested()
            {
            }

            internal static readonly Localizer instance = new Localizer();
        }
        #endregion

        /// <summary>
        /// Returns list of available languages
        /// </summary>
        public List<string> AvailableLangs
        {
            get
            {
                return m_availableLangs;
            }
        }


        /// <summary>
        /// Set only after a successful SetLanguage; null before that.
        /// </summary>
        public string CurrentLang { get; private set; }

        /// <summary>
        /// Registers an abitrary item that will implement interface containing Localize() method for
        /// localization. Implemented method will be invoked as soon as SetLanguage() method is called.
        /// @see Localizer.Localize()
        /// </summary>
        /// <param name="localizableItem">Item which wished to be localized within SetLanguage() method.</param>
        public void RegisterForLocalization(ILocalizable localizableItem)
        {
            m_localizableItems.Add(localizableItem);
        }

        /// <summary>
        /// Not yet called base on callers desire but automatically after every SetLanguage() method invocation!
        /// </summary>
        public void CallForLocalization()
        {
            // Runs in registration order. Items are never removed, so an item registered twice is
            // localized twice.
            foreach (var item in m_localizableItems)
            {
                item.Localize();
            }
        }

        /// <summary>
        /// Code to native name, e.g. "de" to "Deutsch", for languages that loaded successfully;
        /// anything else gives "Unknown".
        /// </summary>
        public string Translate(string lang)
        {
            string retVal;
            if (!m_langFullStrings.TryGetValue(lang, out retVal))
            {
                retVal = "Unknown";
            }
            return retVal;
        }

        /// <summary>
        /// Inverse of Translate, so "Deutsch" gives "de"; names of languages that did not load give
        /// "Unknown".
        /// </summary>
        public string TranslateReverse(string fullLangString)
        {
            string retVal;
            if (!m_langFullStringsReversed.TryGetValue(fullLangString, out retVal))
            {
                retVal = "Unknown";
            }
            return retVal;
        }

        public void InitialiseLangList(string prefix)
        {
            InitialiseLangList(prefix, Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// Looks for "&lt;prefix&gt;.&lt;code&gt;.lang.xml" for each code; prefix "Setup.Lang" with
        /// "de" gives "Setup.Lang.de.lang.xml". Each found language is activated, so only those
        /// whose XML parses enter the name maps. Registered items are localized once per language,
        /// and CurrentLang ends on the last language that parsed. Calling this twice throws, since
        /// Add rejects stored codes.
        /// </summary>
        public void InitialiseLangList(string prefix, Assembly assembly)
        {
            Logger.Write("Initializing localizer.");
            foreach (var value in m_langList)
            {
                Stream str = Tools.GetStream(prefix + "." + value + ".lang.xml", assembly);
                if (str != null && str.Length > 0)
                {
                    m_languages.Add(value, str);
                    m_availableLangs.Add(value);
                    if (SetLanguage(value))
                    {
                        m_langFullStrings.Add(value, GetLocalizedLanguageName(value));
                        m_langFullStringsReversed.Add(GetLocalizedLanguageName(value), value);
                    }
                }
            }
        }

        /// <summary>
        /// An empty lang means "en" unless nothing is loaded to fall back on. Requesting the
        /// current language returns true with no work, so a new outlookLang is then ignored. An
        /// unknown code retries once with "en"; a missing "en" or a parse error gives false and
        /// leaves CurrentLang unchanged.
        /// </summary>
        public bool SetLanguage(string lang, string outlookLang = "")
        {
            Logger.Write($"Required language: {lang}");
            string fallbackLang = "en";
            if (string.IsNullOrEmpty(lang))
            {
                if (string.IsNullOrEmpty(CurrentLang) && !m_languages.ContainsKey(fallbackLang))
                {
                    Logger.Write($"null language requested and cannot fallback to {fallbackLang}");
                    return false;
                }
                Logger.Write($"null language requested. Falling back to {fallbackLang}");
                lang = fallbackLang;
            }
            if (lang.Equals(CurrentLang))
            {
                return true;
            }
            try
            {
                Stream str;
                if (!m_languages.TryGetValue(lang, out str))
                {
                    if (lang.Equals(fallbackLang))
                    {
                        Logger.Write($"Failed to get lang stream for lang {lang}");
                        return false;
                    }
                    return SetLanguage(fallbackLang);
                }
                // Each parse reads a stream to its end, so it must be rewound before reuse.
                str.Seek(0, SeekOrigin.Begin);
                InitializeTextDecoder(str, lang);

                Stream outlookStr;
                if (!string.IsNullOrEmpty(outlookLang) && m_languages.TryGetValue(outlookLang, out outlookStr))
                {
                    outlookStr.Seek(0, SeekOrigin.Begin);
                    InitializeTextOutlookDecoder(outlookStr, outlookLang);
                }

                // Items are notified before CurrentLang changes, so during Localize it still holds
                // the previous language.
                CallForLocalization();
                CurrentLang = lang;
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteEx($"Failed to set language {lang}", ex);
                return false;
            }
        }

        /// <summary>
        /// byOutlookLang picks the Outlook table. A missing key yields "ERR: " plus the key, e.g.
        /// "ERR: BTN_NEXT", instead of throwing.
        /// </summary>
        public string GetText(string constant, bool byOutlookLang = false)
        {
            string text;
            if (!byOutlookLang)
            {
                if (!m_sentences.TryGetValue(constant, out text))
                {
                    text = $"ERR: {constant}";
                }
            }
            else
            {
                if (!m_outlookSentences.TryGetValue(constant, out text))
                {
                    text = $"ERR: {constant}";
                }
            }
            return text;
        }

        public string GetLanguageName(string lang)
        {
            // Looks up "LANG_<code>" in the active table, so the name comes in the current UI
            // language, unlike GetLocalizedLanguageName.
            return GetText(string.Format(CultureInfo.InvariantCulture, "LANG_{0}", lang), false);
        }

        /// <summary>
        /// Fixed native name regardless of the current language; codes not listed give "English".
        /// </summary>
        public string GetLocalizedLanguageName(string lang)
        {
            string retVal;
            if (!m_langDepository.TryGetValue(lang, out retVal))
            {
                retVal = "English";
            }
            return retVal;
        }

        #region Non-public methods
        /// <summary>
        /// Reads the children of the document's first node, taking each node with attributes as one
        /// entry: key from its first attribute, value from its inner text. A duplicate key or bad
        /// XML is rethrown as a "corrupted" exception, which SetLanguage catches.
        /// </summary>
        private void InitializeTextDecoder(Stream langStream, string lang = "en")
        {
            try
            {
                m_sentences.Clear();

                XmlDocument doc = new XmlDocument();
                doc.Load(langStream);
                var nl = doc.ChildNodes;
                if (nl != null)
                {
                    if (nl.Count > 0)
                    {
                        var childNodes = nl[0].ChildNodes;
                        foreach (XmlNode node in childNodes)
                        {
                            XmlAttributeCollection coll = node.Attributes;
                            if (coll != null && coll.Count > 0)
                            {
                                var key = coll[0].InnerText;
                                var val = node.InnerText;
                                m_sentences.Add(key, val);
                            }
                        }
                    }
                }

                // English becomes the fallback base. Other languages receive every English key
                // they lack, so a key only in the English file reads in English under "de".
                if (lang == "en")
                {
                    m_basicSentences = new Dictionary<string, string>(m_sentences);
                }
                else
                {
                    m_sentences = m_sentences.Concat(m_basicSentences.Where(x => !m_sentences.Keys.Contains(x.Key)))
                                    .ToDictionary(x => x.Key, x => x.Value);
                }

                // Recorded after parsing so the Outlook decoder can detect that both languages
                // match.
                m_currentLanguage = lang;
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("File with localization is corrupted. Error: {0}", e.ToString()));
            }
        }

        private void InitializeTextOutlookDecoder(Stream langOutlookStream, string outlookLang = "en")
        {
            m_outlookSentences.Clear();

            // When the Outlook language equals the UI language just parsed, the UI table is copied
            // instead of the same stream being parsed again.
            if (m_currentLanguage != outlookLang)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(langOutlookStream);
                    var nl = doc.ChildNodes;
                    if (nl != null)
                    {
                        if (nl.Count > 0)
                        {
                            var childNodes = nl[0].ChildNodes;
                            foreach (XmlNode node in childNodes)
                            {
                                XmlAttributeCollection coll = node.Attributes;
                                if (coll != null && coll.Count > 0)
                                {
                                    var key = coll[0].InnerText;
                                    var val = node.InnerText;
                                    m_outlookSentences.Add(key, val);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format("File with localization is corrupted. Error: {0}", e.ToString()));
                }
            }
            else
            {
                m_outlookSentences = new Dictionary<string, string>(m_sentences);
            }

            // Same English gap-filling as the UI table.
            m_outlookSentences = m_outlookSentences.Concat(m_basicSentences.Where(x => !m_outlookSentences.Keys.Contains(x.Key)))
                              .ToDictionary(x => x.Key, x => x.Value);
        }

        #endregion
    }
}
