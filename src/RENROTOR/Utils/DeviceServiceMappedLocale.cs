/*
 * Plain holder pairing a language code with a country code.
 */
namespace RENROTOR.Utils
{
    public class DeviceServiceMappedLocale
    {
        public string LanguageCode { get; set; }
        public string CountryCode { get; set; }

    }
}
