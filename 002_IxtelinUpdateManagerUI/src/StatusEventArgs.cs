using System;

namespace Ixtelin.UpdateManagerUI
{
    /// <summary>
    /// Arguments used for the SetStatusEventHandler in IUpdateManagerUI
    /// </summary>
    public class StatusEventArgs : EventArgs
    {
        /// <summary>
        /// Null is stored as it is; this class does not check or replace it.
        /// </summary>
        private string status;

        /// <summary>
        /// Constructor to set the needed arguments
        /// </summary>
        /// <param name="s">Updated status text</param>
        public StatusEventArgs(string s)
        {
            status = s;
        }

        /// <summary>
        /// Updated status text
        /// </summary>
        public string Status
        {
            get { return status; }
            set { status = value; }
        }
    }
}
