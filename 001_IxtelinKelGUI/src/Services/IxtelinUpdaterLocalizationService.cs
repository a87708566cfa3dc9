using Ixtelin.Emily.Common;
using Ixtelin.Kel.Model.Core;
using Microsoft.Win32;

namespace Ixtelin.Kel.Services
{
    /// <summary>
    /// Shares the program's language with the updater, which reads it through CLocalization.
    /// </summary>
    public static class IxtelinUpdaterLocalizationService
    {
        public static void UpdateLocalizationRegistryKey(LanguageType languageType)
        {
            Registry.SetValue(CLocalization.RegistryKey, CLocalization.RegistryValue, languageType.ToCultureName());
        }
    }
}
