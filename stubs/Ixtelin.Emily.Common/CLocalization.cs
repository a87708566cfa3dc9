// Stand-in for the maker's common library (Ixtelin.Emily.Common): the culture of the language that
// the products share through the current user's registry.
using System.Globalization;
using Microsoft.Win32;

namespace Ixtelin.Emily.Common
{
    public class CLocalization
    {
        /// <summary>Where the products write the name of the chosen culture, such as "zh-TW".</summary>
        public const string RegistryKey = @"HKEY_CURRENT_USER\Software\Ixtelin\Localization";
        public const string RegistryValue = "Language";

        private static readonly CLocalization instance = new CLocalization();

        public static CLocalization getInstance()
        {
            return instance;
        }

        /// <summary>The culture named in the registry; the system's UI culture while none is.</summary>
        public CultureInfo getCulture()
        {
            string name = Registry.GetValue(RegistryKey, RegistryValue, null) as string;
            return string.IsNullOrEmpty(name) ? CultureInfo.InstalledUICulture : new CultureInfo(name);
        }
    }
}
