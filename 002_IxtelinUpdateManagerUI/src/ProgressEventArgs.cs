using System;

namespace Ixtelin.UpdateManagerUI
{
    /// <summary>
    /// Arguments used for the SetProgressEventHandler and SetDownloadProgressEventHandler in IUpdateManagerUI
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        /// <summary>
        /// No range check is done here; any int is passed on as it is to the progress bar.
        /// </summary>
        private int progress;

        /// <summary>
        /// Constructor to set the needed arguments
        /// </summary>
        /// <param name="newValue">New value to update the progress bar to</param>
        public ProgressEventArgs(int newValue)
        {
            progress = newValue;
        }

        /// <summary>
        /// Updated value
        /// </summary>
        public int Progress
        {
            get { return progress; }
            set { progress = value; }
        }
    }
}
