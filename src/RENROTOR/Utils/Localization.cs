/*
 * Maps a language and country code to a locale name, loads that locale's element from an embedded
 * translation XML, and answers key lookups against it. It also reports right-to-left languages and
 * switches forms into right-to-left layout. Language, Country, Initialized and the Instance
 * singleton are static and shared, while the loaded translation node belongs to each instance.
 * Initialize must run before lookups: until then the node is null, and every lookup just returns
 * its key.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using IXVEVO.SupportFramework.Common.Utilities;

namespace RENROTOR.Utils
{
    class Localization
    {
        /// <summary>
        /// Lower-cased language code from the last Initialize on any instance; IsRTL reads it.
        /// </summary>
        public static string Language;
        public static string Country;
        public static Localization Instance = new Localization();
        /// <summary>
        /// Becomes true only once the resource has loaded, and stays false if loading throws.
        /// </summary>
        public static Boolean Initialized = false;

        /// <summary>
        /// Child element of the XML root for the chosen locale, or null before Initialize or when
        /// neither that locale nor en-US exists.
        /// </summary>
        XmlNode transNode = null;

        /// <summary>
        /// The empty-string defaults fall through to en-US, while a null argument fails at ToLower
        /// with a NullReferenceException.
        /// </summary>
        public void Initialize(String lang = "", String country = "")
        {
            Localization.Language = lang.ToLower();
            Localization.Country = country.ToLower();
            String locale = String.Empty;

            // Several languages share a locale: es, ca, gl and eu map to es-ES, and nb, no and nn
            // map to nb-NO. Country matters only for pt and zh. For example, pt with br gives
            // pt-BR, pt with fr gives pt-PT, and an unlisted language such as vi gives en-US.
            switch (Localization.Language)
            {
                case "ar":
                    locale = "ar-SA";
                    break;
                case "bg":
                    locale = "bg-BG";
                    break;
                case "es":
                case "ca":
                case "gl":
                case "eu":
                    locale = "es-ES";
                    break;
                case "pt":
                    if (Localization.Country == "br")
                    {
                        locale = "pt-BR";
                    }
                    else
                    {
                        locale = "pt-PT";
                    }
                    break;
                case "cs":
                    locale = "cs-CZ";
                    break;
                case "da":
                    locale = "da-DK";
                    break;
                case "et":
                    locale = "et-EE";
                    break;
                case "nl":
                    locale = "nl-NL";
                    break;
                case "fi":
                    locale = "fi-FI";
                    break;
                case "fr":
                    locale = "fr-FR";
                    break;
                case "de":
                    locale = "de-DE";
                    break;
                case "el":
                    locale = "el-GR";
                    break;
                case "he":
                    locale = "he-IL";
                    break;
                case "hr":
                    locale = "hr-HR";
                    break;
                case "hu":
                    locale = "hu-HU";
                    break;
                case "it":
                    locale = "it-IT";
                    break;
                case "ja":
                    locale = "ja-JP";
                    break;
                case "ko":
                    locale = "ko-KR";
                    break;
                case "lt":
                    locale = "lt-LT";
                    break;
                case "lv":
                    locale = "lv-LV";
                    break;
                case "nb":
                case "no":
                case "nn":
                    locale = "nb-NO";
                    break;
                case "pl":
                    locale = "pl-PL";
                    break;
                case "ro":
                    locale = "ro-RO";
                    break;
                case "ru":
                    locale = "ru-RU";
                    break;
                case "sk":
                    locale = "sk-SK";
                    break;
                case "sl":
                    locale = "sl-SI";
                    break;
                case "sr":
                    locale = "sr-BA";
                    break;
                case "zh":
                    switch (Localization.Country)
                    {
                        case "hk":
                            locale = "zh-HK";
                            break;
                        case "tw":
                            locale = "zh-TW";
                            break;
                        default:
                            locale = "zh-CN";
                            break;
                    }
                    break;
                case "sv":
                    locale = "sv-SE";
                    break;
                case "th":
                    locale = "th-TH";
                    break;
                case "tr":
                    locale = "tr-TR";
                    break;
                case "uk":
                    locale = "uk-UA";
                    break;
                // Handled like any other locale; if the XML has no zz-ZZ element,
                // SetTranslationNode falls back to en-US.
                case "zz":
                    locale = "zz-ZZ";
                    break;
                default:
                    locale = "en-US";
                    break;
            }

            // Each call reloads the whole resource and replaces this instance's node.
            SetTranslationNode(locale);
        }

        /// <summary>
        /// The key is an XPath relative to the locale node. A missing node returns the key itself,
        /// and so does any exception, such as a null node before Initialize or an invalid XPath.
        /// For example, "Title" with no such element returns "Title".
        /// </summary>
        public String GetTranslationFromKey(String key)
        {
            try
            {
                XmlNode node = this.transNode.SelectSingleNode(key);
                if (node == null)
                {
                    return key;
                }

                return node.InnerText;
            }
            catch (Exception)
            {
                return key;
            }
        }

        private void SetTranslationNode(String locale)
        {
            using (Stream xmlStream = this.GetType().Assembly.GetManifestResourceStream("RENROTOR.Resources.Strings.RENROTOR_Trans.xml"))
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(xmlStream);

                // The locale string is used as a child element name, so "pt-BR" selects the root's
                // pt-BR element. If en-US is also missing, the node stays null and every lookup
                // returns its key.
                this.transNode = xmlDocument.DocumentElement.SelectSingleNode(locale);
                if (transNode == null)
                {
                    this.transNode = xmlDocument.DocumentElement.SelectSingleNode("en-US");
                }

                Localization.Initialized = true;
            }
        }

        /// <summary>
        /// Depends only on the static Language, so it reflects the last Initialize even when called
        /// on another instance.
        /// </summary>
        public Boolean IsRTL()
        {
            return Localization.Language == "ar" || Localization.Language == "he";
        }

        /// <summary>
        /// Suspend and Resume wrap both changes so the form lays out once. Languages that are not
        /// right-to-left leave the form untouched, and a form already set to right-to-left is not
        /// reset.
        /// </summary>
        public void SetRTLMode(Form targetWin)
        {
            if (this.IsRTL())
            {
                targetWin.SuspendLayout();
                targetWin.RightToLeft = RightToLeft.Yes;
                targetWin.RightToLeftLayout = true;
                targetWin.ResumeLayout();
            }
        }
    }
}
