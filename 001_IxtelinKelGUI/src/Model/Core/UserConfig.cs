using System.Globalization;

namespace Ixtelin.Kel.Model.Core
{
    /// <summary>
    /// Settings of one account, kept in the account's folder.
    /// </summary>
    public class UserConfig
    {
        public UserConfig()
        {
            Language = CultureInfo.InstalledUICulture.ToLanguage();
        }

        public LanguageType Language { get; set; }
    }
}
