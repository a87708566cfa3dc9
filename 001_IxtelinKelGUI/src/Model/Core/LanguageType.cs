using System.Globalization;

namespace Ixtelin.Kel.Model.Core
{
    /// <summary>
    /// One value per language dictionary in Resources\Langs: LangResource.{value}.xaml, and
    /// LangResource.zh_CHT.xaml for Cht.
    /// </summary>
    public enum LanguageType
    {
        en_US,
        zh_CHS,
        Cht
    }

    public static class LanguageTypeExtensions
    {
        /// <summary>
        /// Traditional Chinese (Taiwan, Hong Kong, Macao) gives Cht, other Chinese zh_CHS, and
        /// every other culture falls back to en_US.
        /// </summary>
        public static LanguageType ToLanguage(this CultureInfo culture)
        {
            string name = culture.Name;
            if (name.StartsWith("zh"))
            {
                bool traditional = name.Contains("Hant") || name.EndsWith("TW") || name.EndsWith("HK") || name.EndsWith("MO");
                return traditional ? LanguageType.Cht : LanguageType.zh_CHS;
            }
            return LanguageType.en_US;
        }

        /// <summary>The culture name of a language, as the registry and CultureInfo know it.</summary>
        public static string ToCultureName(this LanguageType language)
        {
            switch (language)
            {
                case LanguageType.zh_CHS:
                    return "zh-CN";
                case LanguageType.Cht:
                    return "zh-TW";
                default:
                    return "en-US";
            }
        }
    }
}
