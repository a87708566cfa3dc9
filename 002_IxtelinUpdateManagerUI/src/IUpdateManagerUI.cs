using System;

namespace Ixtelin.UpdateManagerUI
{
    /// <summary>
    /// UI interface that the Update Manager Lib will expect to exist
    /// </summary>
    public interface IUpdateManagerUI
    {
        /// <summary>
        /// Show the main UI window
        /// </summary>
        event System.EventHandler<ShowWindowEventArgs> ShowEventHandler;

        /// <summary>
        /// Hides the main UI window
        /// </summary>
        event System.EventHandler HideEventHandler;

        /// <summary>
        /// Closes the main UI window
        /// </summary>
        event System.EventHandler CloseEventHandler;

        /// <summary>
        /// Sets the text for progress bar description
        /// </summary>
        event System.EventHandler<ProgressInfoEventArgs> SetProgressInfoEventHandler;

        /// <summary>
        /// Sets the current status to display
        /// </summary>
        event System.EventHandler<StatusEventArgs> SetStatusEventHandler;

        /// <summary>
        /// Sets the progress to display. Note this is used for on going progress if download progress is also shown
        /// </summary>
        event System.EventHandler<ProgressEventArgs> SetProgressEventHandler;
        
        /// <summary>
        /// Sets the progress bar into a marquee progress bar for looking as if its in the middle of some progress
        /// </summary>
        event System.EventHandler<ProgressWaitingEventArgs> SetProgressWaitingEventHandler;

        /// <summary>
        /// Sets the progress to display. Note that this any ongoing progress is shown int the SetProgress call
        /// </summary>
        event System.EventHandler<ProgressEventArgs> SetDownloadProgressEventHandler;

        /// <summary>
        /// Sets the progress bar into a marquee progress bar for looking as if its in the middle of some progress
        /// </summary>
        event System.EventHandler<ProgressWaitingEventArgs> SetDownloadProgressWaitingEventHandler;
    }
}
