using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Ixtelin.Kel.Model.Core;
using Ixtelin.Kel.ViewModel;
using Ixtelin.WPF.Library;
using Ixtelin.WPF.Library.MVVM.Messaging;

namespace Ixtelin.Kel.GUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The tray icon; a double click on it brings the window back, and its menu switches the
        /// language or quits.
        /// </summary>
        public System.Windows.Forms.NotifyIcon appNotifyIcon;

        public MainWindow()
        {
            InitializeComponent();
            DataContext = ViewModelLocator.MainWindowVM;

            appNotifyIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetEntryAssembly().Location),
                Text = UtilityHelper.GetStringResources("MainWindowTitle"),
                Visible = true
            };
            appNotifyIcon.DoubleClick += (s, e) => AppCommands.Show.Execute(null, this);

            // Each menu item keeps its string resource key in Tag; the texts are read on opening,
            // so they follow the current language.
            var trayMenu = new System.Windows.Forms.ContextMenuStrip();
            foreach (LanguageType language in Enum.GetValues(typeof(LanguageType)))
            {
                trayMenu.Items.Add(new System.Windows.Forms.ToolStripMenuItem(null, null, (s, e) => ChangeLanguage(language)) { Tag = "Tray_Language_" + language });
            }
            trayMenu.Items.Add(new System.Windows.Forms.ToolStripMenuItem(null, null, (s, e) => App.ShutdownApp()) { Tag = "Tray_Exit" });
            trayMenu.Opening += (s, e) =>
            {
                foreach (System.Windows.Forms.ToolStripItem item in trayMenu.Items)
                {
                    item.Text = UtilityHelper.GetStringResources((string)item.Tag);
                }
            };
            appNotifyIcon.ContextMenuStrip = trayMenu;

            // A start with Windows into the tray shows the window minimized; it is hidden then,
            // leaving only the tray icon.
            Loaded += (s, e) =>
            {
                if (WindowState == WindowState.Minimized && true.Equals(DataRepository.Default["KeepInSystemTray"]))
                {
                    Hide();
                }
            };
        }

        /// <summary>
        /// Closing only hides the window to the tray, until ShutdownApp sets App.UserExit.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!App.UserExit)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            appNotifyIcon.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// App swaps the language dictionary on the message; ShutdownApp saves the user config
        /// with the language set here.
        /// </summary>
        private static void ChangeLanguage(LanguageType language)
        {
            UserConfig userConfig = DataRepository.Default["UserConfig"] as UserConfig;
            if (userConfig != null)
            {
                userConfig.Language = language;
            }
            Messenger.Default.Send(new NotificationMessage<LanguageType>(language));
        }

        private void ShowCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Show();
            ShowInTaskbar = true;
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }
    }
}
