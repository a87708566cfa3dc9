using System;

namespace Ixtelin.UpdateManagerUI
{
    /// <summary>
    /// Arguments used for the SetProgressInfoEventHandler in IUpdateManagerUI
    /// </summary>
    public class ProgressInfoEventArgs : EventArgs
    {
        /// <summary>
        /// The value is passed as it is to the window's ProgressInfo, with no check for null or
        /// empty text.
        /// </summary>
        private string _progressInfo;

        /// <summary>
        /// Constructor to set the needed arguments
        /// </summary>
        /// <param name="s">Updated status text</param>
        public ProgressInfoEventArgs(string s)
        {
            _progressInfo = s;
        }

        /// <summary>
        /// Updated status text
        /// </summary>
        public string ProgressInfo
        {
            get { return _progressInfo; }
            set { _progressInfo = value; }
        }
    }
}
