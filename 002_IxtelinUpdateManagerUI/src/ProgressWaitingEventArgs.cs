using System;

namespace Ixtelin.UpdateManagerUI
{
    /// <summary>
    /// Arguments used for the SetProgressWaitingEventHandler and SetDownloadProgressWaitingEventHandler in IUpdateManagerUI
    /// </summary>
    public class ProgressWaitingEventArgs : EventArgs
    {
        /// <summary>
        /// The value is mutable, so it is shared by every handler that receives the same event
        /// instance.
        /// </summary>
        private bool progressWaiting;

        /// <summary>
        /// Constructor to set the needed arguments
        /// </summary>
        /// <param name="newValue">Whether the progress bar should show a waiting state</param>
        public ProgressWaitingEventArgs(bool newValue)
        {
            progressWaiting = newValue;
        }

        /// <summary>
        /// Updated value
        /// </summary>
        public bool ProgressWaiting
        {
            get { return progressWaiting; }
            set { progressWaiting = value; }
        }
    }
}
