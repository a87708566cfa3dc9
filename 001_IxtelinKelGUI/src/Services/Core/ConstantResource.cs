using System;
using System.IO;

namespace Ixtelin.Kel.Services.Core
{
    public static class ConstantResource
    {
        /// <summary>
        /// The core configuration files, shipped beside the exe.
        /// </summary>
        public static string ConfigDirectory
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config"); }
        }

        /// <summary>
        /// The current user's data folder, where the profile data updater moves older data.
        /// </summary>
        public static string UserDataDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixtelin", "IxtelinCortex"); }
        }

        public static string AppConfigFilePath
        {
            get { return Path.Combine(UserDataDirectory, "AppConfig.xml"); }
        }

        /// <summary>
        /// The signed-in account; its files are in UserDataDirectory\Users\{account}.
        /// </summary>
        public static string CurrentUserAccount { get; set; }
    }
}
