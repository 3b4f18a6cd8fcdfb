/*
 * Tests of Localization.Instance, which is shared across tests, so each test calls Initialize with
 * a language and a country before reading texts. They check how the locale is chosen, the English
 * fallback, how missing keys are shown and right-to-left layout.
 */
using RENROTOR.Controls;
using RENROTOR.Utils;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RENROTOR.Tests
{
    public class LocalizationTests
    {
        [Fact]
        public void Window_ShowsTheTextsOfTheChosenLocale()
        {
            // frmMain9 is built after Initialize so that it reads the Portuguese texts.
            Localization.Instance.Initialize("pt", "br");
            using (var window = new frmMain9())
            {
                Assert.Equal("Verificação de dispositivos", window.Text);
                // The window holds a single HPButton, and its text is translated too.
                Assert.Equal("Fechar", window.Controls.OfType<HPButton>().Single().Text);
                Assert.Equal(RightToLeft.No, window.RightToLeft);
            }
        }

        /// <summary>
        /// Language and country are matched without regard to case; "pt" with "pt", or both empty,
        /// falls back to English.
        /// </summary>
        [Theory]
        [InlineData("pt", "br", "Verificação de dispositivos")]
        [InlineData("PT", "BR", "Verificação de dispositivos")]
        [InlineData("pt", "pt", "Device scan")]
        [InlineData("", "", "Device scan")]
        public void Locale_ComesFromLanguageAndCountryAndFallsBackToEnglish(string language, string country, string title)
        {
            Localization.Instance.Initialize(language, country);

            Assert.Equal(title, Localization.Instance.GetTranslationFromKey("WindowTitle"));
        }

        [Fact]
        public void MissingKey_IsShownAsItself()
        {
            Localization.Instance.Initialize("en", "us");

            Assert.Equal("NoSuchText", Localization.Instance.GetTranslationFromKey("NoSuchText"));
            // A key containing '[' also comes back unchanged.
            Assert.Equal("bad[key", Localization.Instance.GetTranslationFromKey("bad[key"));
        }

        [Theory]
        [InlineData("ar", true)]
        [InlineData("he", true)]
        [InlineData("en", false)]
        public void RightToLeft_FollowsTheLanguage(string language, bool rightToLeft)
        {
            // The country stays "il" in every case, so the language alone decides right-to-left.
            Localization.Instance.Initialize(language, "il");
            using (var window = new Form())
            {
                Localization.Instance.SetRTLMode(window);

                Assert.Equal(rightToLeft, Localization.Instance.IsRTL());
                Assert.Equal(rightToLeft ? RightToLeft.Yes : RightToLeft.No, window.RightToLeft);
                // SetRTLMode sets both RightToLeft and RightToLeftLayout on the form.
                Assert.Equal(rightToLeft, window.RightToLeftLayout);
            }
        }
    }
}
