/*
 * The WPF application class for the client: it starts the app, catches unhandled errors and shuts
 * the app down. At startup it checks that the required config files exist and sets the browser
 * emulation registry value. It then runs the bootstrapper, reads the StartWithWindows argument,
 * attaches the exception handlers and messenger subscriptions, configures logging, and loads the
 * app and user configs, the language dictionary and the main window. Every unhandled exception
 * goes to one modal report window, and closing that window calls the static ShutdownApp.
 * ShutdownApp restores boosted games, saves configs, logs out and ends the application.
 * Interlocked flags let only one report and one shutdown run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Ixtelin.Kel.Model.Core;
using Ixtelin.Kel.Model.Games;
using Ixtelin.Kel.Model.System;
using Ixtelin.Kel.Services.Core;
using Ixtelin.Kel.Services.SSO;
using Ixtelin.Kel.Services.WindowsSystem;
using Ixtelin.Kel.Services.System;
using Ixtelin.Kel.ViewModel;
using Ixtelin.WPF.Library;
using Ixtelin.WPF.Library.Logging;
using Ixtelin.WPF.Library.MVVM;
using Ixtelin.WPF.Library.MVVM.Messaging;
using Ixtelin.WPF.Library.MVVM.Threading;
using Ixtelin.Kel.Services;

namespace Ixtelin.Kel.GUI
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application, ISettings
    {
        #region private fields

        /// <summary>
        /// The language whose dictionary is currently merged; null until the first UpdateCulture,
        /// so that first call always loads a dictionary.
        /// </summary>
        private LanguageType? _languageType;
        private ExceptionHandleWindow _exceptionHandleWindow;

        /// <summary>
        /// A 0/1 flag swapped with Interlocked; while it is 1, InitExceptionHandleWindow ignores
        /// further exceptions, and it drops back to 0 once the report window closes.
        /// </summary>
        private int _isHandlingExceptionFlag;
        /// <summary>
        /// A 0/1 flag set to 1 by the first ShutdownApp call and never reset, so the shutdown
        /// sequence runs at most once per process.
        /// </summary>
        private static int _isShuttingDownFlag;
        /// <summary>
        /// Set when the StartWithWindows argument is present; InitBasicResources reads it to choose
        /// the minimized tray start.
        /// </summary>
        private bool _isStartWithWindows;
        private static bool _userExit;

        #endregion private fields

        #region ctor

        public App()
        {
            DispatcherHelper.Initialize();
            ThemeProxy.Disable();
        }

        #endregion ctor

        #region public properties

        /// <summary>
        /// Becomes true only after ShutdownApp has started.
        /// </summary>
        public static bool UserExit
        {
            get { return App._userExit; }
        }

        #endregion public properties

        #region public methods

        /// <summary>
        /// The order of steps matters: the config check can end the start, the registry value is
        /// written before InitBasicResources creates the main window, and bootstrapper failures are
        /// swallowed.
        /// </summary>
        protected async override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            InitializeComponent();
            // A missing core config file ends the start here, after the shutdown it requested.
            if (!CheckCoreConfigFile())
            {
                return;
            }
            this.ForceLatestIEVersionStandardMode();
            try
            {
                BootstrapperService.Install();
                BootstrapperService.RunNone();
            }
            catch { }

            // Only an argument equal to StartWithWindows after trimming counts; the first match
            // also sets KeepInSystemTray in the shared DataRepository and stops the scan.
            foreach (string arg in e.Args)
            {
                if (arg.Trim() == "StartWithWindows")
                {
                    _isStartWithWindows = true;
                    DataRepository.Default["KeepInSystemTray"] = true;
                    break;
                }
            }

            // The handlers are attached only here, so an exception thrown earlier in OnStartup
            // does not reach the report window.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            RegisterMessage();

            // Logging is configured before InitBasicResources, whose failures can lead to
            // ShutdownApp and its LogError calls.
            ConfigureLog();

            await InitBasicResources();
        }

        /// <summary>
        /// When the Windows session ends, temp.ini is deleted from the config directory, any
        /// failure to delete is ignored, and the session end is never cancelled.
        /// </summary>
        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            base.OnSessionEnding(e);

            string path = ConstantResource.ConfigDirectory + @"\temp.ini";

            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
            e.Cancel = false;
        }

        #region ISettings

        /// <summary>
        /// ISettings forwards by name to the application's generated Settings; a value set here is
        /// only persisted when Save is called.
        /// </summary>
        public object this[string propertyName]
        {
            get { return Ixtelin.Kel.GUI.Properties.Settings.Default[propertyName]; }
            set { Ixtelin.Kel.GUI.Properties.Settings.Default[propertyName] = value; }
        }

        public void Save()
        {
            Ixtelin.Kel.GUI.Properties.Settings.Default.Save();
        }

        #endregion ISettings

        /// <summary>
        /// Async void and static, so callers cannot await it and return as soon as the first await
        /// starts; every step after the restore runs inside the try, so Shutdown is reached even
        /// when saving or logout fails.
        /// </summary>
        public async static void ShutdownApp()
        {
            /// A second call, such as the crash handler's after the report window's, does nothing.
            if (Interlocked.Exchange(ref _isShuttingDownFlag, 1) == 1)
            {
                return;
            }

            /// hack: Set App._userExit true to allow mainWindow closed. Otherwise couldn't close main
            App._userExit = true;

            /// Restore boost games before close app
            if (ServiceLocator.GameBoostService.CheckIsBoosted())
            {
                // The restore shows its progress dialog on the main window, so it runs before the
                // window is hidden. A failed restore is logged, and the shutdown goes on.
                try
                {
                    await App.StartRestoreAsync();
                }
                catch (Exception ex)
                {
                    // Restore errors are only logged here and do not stop the later steps.
                    Singleton<Log4netLogger>.Instance.LogError(ex.ToString());
                }
            }

            // The window and tray icon disappear at once, while the saves and logout below keep
            // running. There is no main window yet when the start failed before creating it.
            DispatcherHelper.Invoke(() =>
            {
                MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
                if (mainWindow != null)
                {
                    mainWindow.Hide();
                    mainWindow.appNotifyIcon.Visible = false;
                }
            });

            /// Try catch all operations for quitting app
            try
            {
                /// Stop cloud sync and the FPS hook
                IxtelinCloudService.Default.CancelSync();
                FPSService.SetHook(false);

                /// Save user profile, userConfig and appConfig
                object userProfile = DataRepository.Default["UserProfile"];
                if (userProfile != null)
                {
                    await ConfigService.SaveUserProfileAsync(userProfile);
                }
                object userConfig = DataRepository.Default["UserConfig"];
                if (userConfig != null)
                {
                    await ConfigService.SaveUserConfigAsync(userConfig);
                }
                AppConfig appConfig = DataRepository.Default["AppConfig"] as AppConfig;
                if (appConfig != null)
                {
                    await ConfigService.SaveAppConfigAsync(appConfig);
                }

                /// Handle offline mode or logout
                var accountService = ServiceLocator.AccountService;
                if (appConfig != null && appConfig.AutoSignIn)
                {
                    /// switch to offline mode so that change patrol state to false
                    await accountService.SwitchToOfflineMode();
                }
                await accountService.LogoutAsync();

                /// ShutdownIxtelinSDKAsync will change patrol state to false when in ixtelin ID login mode
                /// So must keep this function after logout
                await RzSDKController.ShutdownIxtelinSDKAsync();

                /// Kill ProcessCapturer if it's still running
                Process[] process = Process.GetProcessesByName("ProcessCapturer");
                // An exception from any step, including a Kill, skips the steps after it but not
                // the Shutdown in finally.
                foreach (Process proc in process)
                {
                    proc.Kill();
                }
            }
            catch (Exception ex)
            {
                // Only one exception is logged: the inner one when present, otherwise the
                // exception itself.
                if (ex.InnerException == null)
                {
                    Singleton<Log4netLogger>.Instance.LogError(ex.ToString());
                }
                else
                {
                    Singleton<Log4netLogger>.Instance.LogError(ex.InnerException.ToString());
                }
            }
            finally
            {
                App.Current.Shutdown();
            }
        }

        #endregion public methods

        #region private methods

        /// <summary>
        /// Resets the progress dialog to 0 and opens it modally through the main window's view
        /// model, then brings the main window forward and broadcasts Restoring. The progress
        /// handler is attached before RestoreAsync, so progress events during the restore update
        /// the dialog. RestoreSuccess is sent only when RestoreAsync completes without throwing; an
        /// exception propagates to ShutdownApp, which logs it.
        /// </summary>
        private static async Task StartRestoreAsync()
        {
            ViewModelLocator.BoostAndRestoreProgressVM.BoostOrRestoreTip = UtilityHelper.GetStringResources("Games_RestoreTip");
            ViewModelLocator.BoostAndRestoreProgressVM.RestoreProgress = 0;
            ViewModelLocator.MainWindowVM.ShowModalWindow(ViewModelLocator.BoostAndRestoreProgressVM, null);
            DispatcherHelper.Invoke(() =>
            {
                AppCommands.Show.Execute(null, App.Current.MainWindow);
            });
            Messenger.Default.Send<GameBoostAndRestoreNotifyMessage>(new GameBoostAndRestoreNotifyMessage(BoostOrRestoreState.Restoring, true));
            IGameBoostService gameBoostService = ServiceLocator.GameBoostService;
            gameBoostService.BoostProgressChanged += (s, e) =>
            {
                ViewModelLocator.BoostAndRestoreProgressVM.RestoreProgress = e.ProgressPercentage;
            };
            await gameBoostService.RestoreAsync();
            Messenger.Default.Send<GameBoostAndRestoreNotifyMessage>(new GameBoostAndRestoreNotifyMessage(BoostOrRestoreState.RestoreSuccess, true));
        }

        /// <summary>
        /// On first run, when no AppConfig file exists, a default AppConfig is created and written
        /// at once; otherwise the file is read. Either way it is stored under AppConfig in the
        /// DataRepository, which ShutdownApp later saves from.
        /// </summary>
        private async Task InitBasicResources()
        {
            AppConfig appConfig;
            if (!File.Exists(ConstantResource.AppConfigFilePath))
            {
                appConfig = new AppConfig();
                await ConfigService.SaveAppConfigAsync(appConfig);
            }
            else
            {
                appConfig = await ConfigService.ReadAppConfigAsync();
            }
            DataRepository.Default["AppConfig"] = appConfig;
            UserConfig userConfig = null;
            ConstantResource.CurrentUserAccount = appConfig.UserAccount;
            // The user config is loaded only for an auto sign-in with a known account, and its
            // language drives the UI; otherwise the installed Windows UI language is used.
            if (appConfig.AutoSignIn && !string.IsNullOrEmpty(appConfig.UserAccount))
            {
                userConfig = await ConfigService.ReadUserConfigAsync();
                DataRepository.Default["UserConfig"] = userConfig;
                UpdateCulture(userConfig.Language);
            }
            else
            {
                // This change is in memory, but ShutdownApp writes it back when saving AppConfig,
                // and it also makes ShutdownApp skip the offline switch.
                appConfig.AutoSignIn = false;
                UpdateCulture(CultureInfo.InstalledUICulture.ToLanguage());
            }

            // SkipMetro is called only when the app was launched at Windows start on Windows 7 or
            // Vista without minimizing to the tray.
            if (_isStartWithWindows)
            {
                OSVersion systemVersion = SystemInfo.SystemVersion;
                if (systemVersion == OSVersion.Seven || systemVersion == OSVersion.Vista)
                {
                    if (!appConfig.MinimizeToSystemTray)
                    {
                        BootstrapperService.SkipMetro();
                    }
                }
            }
            // The Windows start registration is reapplied on each launch when enabled; nothing
            // here removes it when disabled.
            if (appConfig.StartWithWindows)
            {
                UtilityHelper.StartWithWindows(true);
            }

            // For example, launched with StartWithWindows and MinimizeToSystemTray set, the window
            // opens minimized and is then hidden from the taskbar; in every other case it opens
            // normally, centered on the screen.
            bool launchOnWindowsStart = _isStartWithWindows && appConfig.MinimizeToSystemTray;
            var mainWindow = new MainWindow()
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            mainWindow.ShowActivated = true;
            Current.MainWindow = mainWindow;
            if (launchOnWindowsStart)
            {
                // WindowState must be set before Show so the window never appears restored.
                mainWindow.WindowState = System.Windows.WindowState.Minimized;
            }
            mainWindow.Show();
            if (launchOnWindowsStart)
            {
                mainWindow.ShowInTaskbar = false;
            }
        }

        /// <summary>
        /// Does nothing when the language equals the current one. When more than 15 dictionaries
        /// are merged, the last one is removed before the new one is appended; for example, 16
        /// drops to 15 and returns to 16, while with 15 or fewer the count grows by one. Cht maps
        /// to the zh_CHT file, and any other value uses its enum name in the file name.
        /// </summary>
        private void UpdateCulture(LanguageType languageType)
        {
            if (languageType != _languageType)
            {
                if (Application.Current.Resources.MergedDictionaries.Count > 15)
                {
                    ResourceDictionary oldResDict = Application.Current.Resources.MergedDictionaries.Last();
                    Application.Current.Resources.MergedDictionaries.Remove(oldResDict);
                }
                Uri uri = null;
                if (languageType == LanguageType.Cht)
                {
                    uri = new Uri(@".\Resources\Langs\LangResource.zh_CHT.xaml", UriKind.Relative);
                }
                else
                {
                    uri = new Uri(string.Format(@".\Resources\Langs\LangResource.{0}.xaml", languageType.ToString()), UriKind.Relative);
                }
                var dict = Application.LoadComponent(uri) as ResourceDictionary;
                Application.Current.Resources.MergedDictionaries.Add(dict);
                _languageType = languageType;

                // The updater's registry key follows the new language, and the default thread
                // cultures are then taken from CLocalization; a failure there is swallowed and the
                // previous defaults stay.
                IxtelinUpdaterLocalizationService.UpdateLocalizationRegistryKey(languageType);

                try
                {
                    var cultureInfo = Emily.Common.CLocalization.getInstance().getCulture();
                    CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
                    CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
                }
                catch
                { }
            }
        }

        private void RegisterMessage()
        {
            RegisterConfigChangedMessage();
            RegisterNativeDllCrashMessage();
        }

        public void RegisterConfigChangedMessage()
        {
            // Each language notification reloads the dictionaries through UpdateCulture.
            Messenger.Default.Register<NotificationMessage<LanguageType>>(this,
               (msg) =>
               {
                   UpdateCulture(msg.Content);
                   _languageType = msg.Content;
               });
        }

        private void RegisterNativeDllCrashMessage()
        {
            Messenger.Default.Register<NotificationMessage<NativeDllCrashMessage>>(this, HandleNativeDllCrash);
        }

        /// <summary>
        /// Wraps the crash in a new Exception that names the minidump path, and passes that path on
        /// so the report window adds it as a supplemental file.
        /// </summary>
        private void HandleNativeDllCrash(NotificationMessage<NativeDllCrashMessage> msg)
        {
            var ex = new Exception("Native dll is crashed. Log file path: " + msg.Content.MinidumpFilePath);

            InitExceptionHandleWindow(ex, msg.Content.MinidumpFilePath);
        }

        /// <summary>
        /// Reads log4net.config from the RelativeSearchPath when it is set, otherwise from the base
        /// directory, and then creates the KelLoggerError logger that LogError writes through.
        /// </summary>
        public void ConfigureLog()
        {
            var baseDir = AppDomain.CurrentDomain.RelativeSearchPath ?? AppDomain.CurrentDomain.BaseDirectory;
            var configPath = Path.Combine(baseDir, "log4net.config");
            Singleton<Log4netLogger>.Instance.Configure(configPath);
            Singleton<Log4netLogger>.Instance.CreateLogger("KelLoggerError");
        }

 
        #endregion private methods

        #region private event handler

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps WPF from ending the process, but closing the
            // report window still shuts the app down.
            e.Handled = true;
            InitExceptionHandleWindow(e.Exception, null);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, and in that case null is passed on.
            InitExceptionHandleWindow(e.ExceptionObject as Exception, null);

            // The runtime ends the process after this handler returns. ShutdownApp started when the
            // report window closed, so this call then returns at once.
            if (e.IsTerminating)
            {
                ShutdownApp();
            }
        }

        /// <summary>
        /// Runs synchronously on the UI dispatcher. ShowDialog blocks until the user closes the
        /// report, so exceptions raised during that time are dropped by the flag. After the window
        /// closes, the flag is reset and ShutdownApp is called, so every reported exception ends
        /// the application.
        /// </summary>
        private void InitExceptionHandleWindow(Exception exception, string logPath)
        {
            /// Prevent handling second exception
            if (Interlocked.Exchange(ref _isHandlingExceptionFlag, 1) == 1)
            {
                return;
            }

            this.Dispatcher.Invoke(() =>
            {
                _exceptionHandleWindow = new ExceptionHandleWindow();
                var exceptionHandleVM = ViewModelLocator.ExceptionHandleVM;
                exceptionHandleVM.WindowUI = _exceptionHandleWindow;
                if (!string.IsNullOrEmpty(logPath))
                {
                    exceptionHandleVM.SupplementalFiles.Add(logPath);
                }
                // MainWindow can still be null when the exception comes before InitBasicResources
                // creates it.
                _exceptionHandleWindow.Owner = this.MainWindow;
                _exceptionHandleWindow.DataContext = exceptionHandleVM;
                exceptionHandleVM.AppException = exception;
                _exceptionHandleWindow.ShowDialog();
                _exceptionHandleWindow = null;
                Interlocked.Exchange(ref _isHandlingExceptionFlag, 0);
                ShutdownApp();
            });
        }

        #endregion private event handler

        /// <summary>
        /// Each of the eight required names found directly in the config directory or in its opt
        /// subfolder is removed from the list, and subfolders below those are not searched. Names
        /// must match exactly, case included. If even one name is left, for example only
        /// SystemTweaks.db missing from both folders, or if the directory itself is absent, an
        /// error box is shown, Shutdown is requested and false is returned.
        /// </summary>
        private bool CheckCoreConfigFile()
        {
            string tipMessage = UtilityHelper.GetStringResources("LoseCoreConfigFileTip");
            string caption = UtilityHelper.GetStringResources("InformationTitle");
            if (Directory.Exists(ConstantResource.ConfigDirectory))
            {
                List<string> fileList = new List<string>()
                {
                    "DocumentApps.xml",
                    "DriverData.db",
                    "ProcessBlackList.txt",
                    "ProcessWhiteList.txt",
                    "Service.ini",
                    "ServiceWhiteList.txt",
                    "default.db",
                    "SystemTweaks.db"
                };

                DirectoryInfo dirInfo = new DirectoryInfo(ConstantResource.ConfigDirectory);
                var files = dirInfo.EnumerateFiles("*", SearchOption.TopDirectoryOnly);
                foreach (var file in files)
                {
                    if (fileList.Contains(file.Name))
                        fileList.Remove(file.Name);
                }

                dirInfo = new DirectoryInfo(ConstantResource.ConfigDirectory + @"\opt");
                if (dirInfo.Exists)
                {
                    files = dirInfo.EnumerateFiles("*", SearchOption.TopDirectoryOnly);
                    foreach (var file in files)
                    {
                        if (fileList.Contains(file.Name))
                            fileList.Remove(file.Name);
                    }
                }

                if (fileList.Count != 0)
                {
                    MessageBox.Show(tipMessage, caption, MessageBoxButton.OK, MessageBoxImage.Error);
                    Application.Current.Shutdown();
                    return false;
                }
            }
            else
            {
                MessageBox.Show(tipMessage, caption, MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Switches the embedded browser to the standards mode of the installed IE version (IE9 to IE11).
        /// </summary>
        public void ForceLatestIEVersionStandardMode()
        {
            // Versions other than 9, 10 or 11 leave the registry untouched.
            int currentVersion = UtilityHelper.GetCurrentIEMajorVersion();
            switch (currentVersion)
            {
                case 9:
                    SetBrowserEmulation(9999);
                    break;
                case 10:
                    SetBrowserEmulation(10001);
                    break;
                case 11:
                    SetBrowserEmulation(11001);
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Writes under HKEY_LOCAL_MACHINE, so it needs write access there. If the key does not
        /// exist, OpenSubKey returns null and nothing is written, and any exception is swallowed.
        /// The value is named after the entry assembly, for example an assembly Foo gives Foo.exe,
        /// and passing an int makes SetValue store a DWORD.
        /// </summary>
        private void SetBrowserEmulation(object ieVersion)
        {
            try
            {
                var keyString = @"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION";
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(keyString, true))
                {
                    if (registryKey != null)
                    {
                        var executableName = Assembly.GetEntryAssembly().GetName().Name;
                        registryKey.SetValue(string.Format("{0}.exe", executableName), ieVersion);
                    }
                }
            }
            catch
            {
            }
        }
    }
}
