using System;

namespace Ixtelin.UpdateManagerUI
{
    /// <summary>
    /// Arguments used for the ShowEventHandler in IUpdateManagerUI
    /// </summary>
    public class ShowWindowEventArgs : EventArgs
    {
        /// <summary>
        /// The value is mutable after construction, so any handler can change it before later
        /// handlers read it.
        /// </summary>
        private bool activateWindow;

        /// <summary>
        /// Constructor to set the needed arguments
        /// </summary>
        /// <param name="bActivate">Whether to show and activate the window, false to just show the window</param>
        public ShowWindowEventArgs(bool bActivate)
        {
            activateWindow = bActivate;
        }

        /// <summary>
        /// Whether to show and activate the window, false to just show the window
        /// </summary>
        public bool ActivateWindow
        {
            get { return activateWindow; }
            set { activateWindow = value; }
        }
    }
}
