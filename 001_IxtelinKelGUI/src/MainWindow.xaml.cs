using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Ixtelin.Kel.ViewModel;
using Ixtelin.WPF.Library;

namespace Ixtelin.Kel.GUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The tray icon; a double click on it brings the window back.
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
