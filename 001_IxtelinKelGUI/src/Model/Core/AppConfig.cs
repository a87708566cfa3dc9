namespace Ixtelin.Kel.Model.Core
{
    /// <summary>
    /// Settings of the program on this machine, kept in ConstantResource.AppConfigFilePath.
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// First-run defaults: no account, no auto sign-in, started with Windows into the tray.
        /// </summary>
        public AppConfig()
        {
            UserAccount = string.Empty;
            MinimizeToSystemTray = true;
            StartWithWindows = true;
        }

        public bool AutoSignIn { get; set; }

        public string UserAccount { get; set; }

        public bool MinimizeToSystemTray { get; set; }

        public bool StartWithWindows { get; set; }
    }
}
