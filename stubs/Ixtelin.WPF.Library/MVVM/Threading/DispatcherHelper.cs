// Stand-in for the maker's WPF library (Ixtelin.WPF.Library.MVVM.Threading): runs work on the UI thread.
using System;
using System.Windows.Threading;

namespace Ixtelin.WPF.Library.MVVM.Threading
{
    public static class DispatcherHelper
    {
        private static Dispatcher UIDispatcher { get; set; }

        /// <summary>Called on the UI thread: its dispatcher takes the later Invoke calls.</summary>
        public static void Initialize()
        {
            UIDispatcher = Dispatcher.CurrentDispatcher;
        }

        public static void Invoke(Action action)
        {
            if (UIDispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                UIDispatcher.Invoke(action);
            }
        }
    }
}
