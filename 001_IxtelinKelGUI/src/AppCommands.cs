using System.Windows.Input;

namespace Ixtelin.Kel.GUI
{
    public static class AppCommands
    {
        /// <summary>
        /// Brings the main window back from the tray or the taskbar and activates it.
        /// </summary>
        public static readonly RoutedCommand Show = new RoutedCommand("Show", typeof(AppCommands));
    }
}
