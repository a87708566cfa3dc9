/*
 * Wraps a MainWindowPlus form as the on-screen side of an update or install run, driven by events
 * from an IUpdateManagerUI source. One of three static factories builds the wrapper: the private
 * Initialize creates the form hidden, sets its location and title and subscribes to the source's
 * nine events, then the factory restyles the form's controls for its layout. Each event handler
 * passes its argument to a matching method, which re-runs itself on the form's UI thread through
 * Control.Invoke when called from another thread, so the source may raise events from a worker
 * thread. Closing the form unsubscribes those handlers, and a close caused by Task Manager or
 * Windows shutdown ends the process with exit code -1.
 */
using System;
using System.Diagnostics;
using System.Resources;
using System.Windows.Forms;
using System.Drawing;
using Ixtelin.Emily.Common;
using System.Reflection;

namespace Ixtelin.UpdateManagerUI
{
    public class UpdaterMainForm
    {
        public delegate void ShowCallback();
        /// <summary>
        /// Delegate types that match the UI-updating methods below, so each method can wrap itself
        /// and pass that to Control.Invoke when it is called off the UI thread.
        /// </summary>
        public delegate void doCloseDelegate();
        public delegate string doGetWindowTitleDelegate();
        public delegate void doHideDelegate();
        public delegate void doSetDownloadProgressDelegate(int v);
        public delegate void doSetDownloadProgressWaitingDelegate(bool v);
        public delegate void doSetProgressDelegate(int v);
        public delegate void doSetProgressInfoDelegate(string s);
        public delegate void doSetProgressWaitingDelegate(bool v);
        public delegate void doSetWindowTitleDelegate(string s);
        public delegate void doShowDelegate(bool bActivate);

        /// <summary>
        /// Used by theWindow_FormClosed to record an aborted run before the process exits.
        /// </summary>
        private static readonly ILogger Logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The wrapped form, created in Initialize; nearly every member reads it, so it must be set
        /// before anything else runs.
        /// </summary>
        private MainWindowPlus theWindow = null;
        /// <summary>
        /// Source of the show, hide, close, status and progress events; may be null, in which case
        /// no handlers are subscribed and the form is only driven through the public methods.
        /// </summary>
        private IUpdateManagerUI RUMWindow = null;

        /// <summary>
        /// Reads and writes WindowLocation on the form; Show checks it to decide whether to move
        /// the form to the bottom right before showing it.
        /// </summary>
        public UpdaterLocation Location
        {
            get
            {
                return window.WindowLocation;
            }
            set
            {
                window.WindowLocation = value;
            }
        }

        #region Static methods for constructing various types of Updater windows
        /// <summary>
        /// Ixtelin-styled window anchored to the bottom right, keeping the default control layout
        /// with the cycling text label hidden and disabled. A null icon keeps the icon that
        /// Initialize loaded from the embedded resource.
        /// </summary>
        public static UpdaterMainForm GetUpdaterWindow(IUpdateManagerUI ui, string windowTitle, Icon icon)
        {
            // The icon assignment below runs after the constructor, so a caller-supplied icon
            // replaces the one Initialize set.
            var mainForm = new UpdaterMainForm(ixtelinStyle: true, ui: ui, windowTitle : windowTitle, location : UpdaterLocation.BottomRight);

            mainForm.theWindow.mainWindowControl.labelCycleText.Visible = false;
            mainForm.theWindow.mainWindowControl.labelCycleText.Enabled = false;

            if (icon != null)
            {
                mainForm.theWindow.Icon = icon;
            }
            return mainForm;
        }

        /// <summary>
        /// Plain-styled, centered 400x200 window with system colours over the given background
        /// image; only the caption and the overall progress bar stay visible, at x 34 and y 125 and
        /// 150, and the cycling text timer is switched off.
        /// </summary>
        public static UpdaterMainForm GetSetupFactoryWindow(IUpdateManagerUI ui, string windowTitle, Icon icon, Image image)
        {
            var mainForm = new UpdaterMainForm(ixtelinStyle: false, ui: ui, windowTitle: windowTitle, location : UpdaterLocation.Center);

            if (icon != null)
            {
                mainForm.theWindow.Icon = icon;
            }

            // hack to make the form a little bigger to accommodate the general setup layout delivered from developers
            mainForm.theWindow.BackgroundImage = image;
            mainForm.theWindow.ClientSize = new Size(400, 200);
            mainForm.theWindow.ForeColor = SystemColors.ControlText;
            mainForm.theWindow.BackColor = SystemColors.Control;
            mainForm.theWindow.mainWindowControl.windowCaption.ForeColor = Color.White;
            
            mainForm.theWindow.mainWindowControl.windowCaption.Visible = true;
            mainForm.theWindow.mainWindowControl.windowCaption.Location = new Point() { X = 34, Y = 125 };

            mainForm.theWindow.mainWindowControl.overallProgress.Visible = true;
            mainForm.theWindow.mainWindowControl.overallProgress.Location = new Point() { X = 34, Y = 150 };

            mainForm.theWindow.mainWindowControl.labelDescription.Visible = false;
            mainForm.theWindow.mainWindowControl.labelPercentage.Visible = false;

            mainForm.theWindow.mainWindowControl.labelCycleText.Visible = false;
            mainForm.theWindow.mainWindowControl.timerCycleText.Enabled = false;
            return mainForm;
        }

        /// <summary>
        /// Ixtelin-styled, centered 401x264 window whose controls are stacked at x 34: percentage
        /// at y 170, progress bar at 190, cycling text at 210. The description label is hidden, and
        /// the cycle timer is started here, so the text begins cycling even while the form is still
        /// hidden.
        /// </summary>
        public static UpdaterMainForm GetInstallerWindow(IUpdateManagerUI ui, string windowTitle, Icon icon, Image image)
        {
            var mainForm = new UpdaterMainForm(ixtelinStyle: true, ui: ui, windowTitle: windowTitle, location : UpdaterLocation.Center);

            if (icon != null)
            {
                mainForm.theWindow.Icon = icon;
            }

            // hack to make the form a little bigger to accommodate the general setup layout delivered from developers
            mainForm.theWindow.BackgroundImage = image;
            mainForm.theWindow.ClientSize = new Size(401, 264);

            mainForm.theWindow.mainWindowControl.windowCaption.Text = windowTitle;

            mainForm.theWindow.mainWindowControl.labelDescription.Location = new Point() { X = 34, Y = 90};
            mainForm.theWindow.mainWindowControl.labelDescription.Height = 70;
            mainForm.theWindow.mainWindowControl.labelDescription.Visible = false;
            mainForm.theWindow.mainWindowControl.labelDescription.Enabled = false;

            mainForm.theWindow.mainWindowControl.labelPercentage.Location = new Point() { X = 34, Y = 170 };
            mainForm.theWindow.mainWindowControl.overallProgress.Location = new Point() { X = 34, Y = 190 };

            mainForm.theWindow.mainWindowControl.labelCycleText.Location = new Point() { X = 34, Y = 210 };
            mainForm.theWindow.mainWindowControl.labelCycleText.Visible = true;
            mainForm.theWindow.mainWindowControl.labelCycleText.Enabled = true;
            mainForm.theWindow.mainWindowControl.timerCycleText.Enabled = true;
            mainForm.theWindow.mainWindowControl.timerCycleText.Start();
            return mainForm;
        }
        #endregion

        /// <summary>
        /// Private, so instances come only from the three factories, which restyle the form after
        /// Initialize returns.
        /// </summary>
        private UpdaterMainForm(bool ixtelinStyle, IUpdateManagerUI ui, string windowTitle, UpdaterLocation location)
        {
            Initialize(ixtelinStyle, ui, windowTitle, location);
        }

        /// <summary>
        /// Order matters: the form must exist before Location is set, because the Location setter
        /// writes to the form. Every handler added here is removed in theWindow_FormClosing, so the
        /// two lists must stay in step.
        /// </summary>
        private void Initialize(bool ixtelinStyle, IUpdateManagerUI ui, string windowTitle, UpdaterLocation location = UpdaterLocation.Center)
        { 
            theWindow = new MainWindowPlus(ixtelinStyle);
            RUMWindow = ui;
            Location = location;

            if (RUMWindow != null)
            {
                RUMWindow.ShowEventHandler += doShowWindow;
                RUMWindow.HideEventHandler += doHideWindow;
                RUMWindow.CloseEventHandler += doCloseWindow;
                RUMWindow.SetStatusEventHandler += doSetStatus;
                RUMWindow.SetProgressEventHandler += doSetProgress;
                RUMWindow.SetProgressInfoEventHandler += doSetProgressInfo;
                RUMWindow.SetProgressWaitingEventHandler += doSetProgressWaiting;
                RUMWindow.SetDownloadProgressEventHandler += doSetDownloadProgress;
                RUMWindow.SetDownloadProgressWaitingEventHandler += doSetDownloadProgressWaiting;
            }

            theWindow.FormClosing += new FormClosingEventHandler(theWindow_FormClosing);
            theWindow.FormClosed += new FormClosedEventHandler(theWindow_FormClosed);

            // GetAssemblyIcon returns null if the embedded icon cannot be loaded, leaving the form
            // without an icon unless the factory passes one.
            theWindow.Icon = Utilities.GetAssemblyIcon();

            // The form starts hidden and only appears when Show is called directly or through the
            // ShowEventHandler event.
            theWindow.Hide();

            // A null title leaves the form's own default caption in place.
            if (null != windowTitle)
            {
                theWindow.WindowTitle = windowTitle;
                theWindow.Text = windowTitle;
            }

        }

        public void SetUserCancelledDelegate(EventHandler send)
        {
        }

        /// <summary>
        /// Runs on every close and takes back every handler that Initialize subscribed; a window
        /// built with a null ui has none.
        /// </summary>
        void theWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (RUMWindow == null)
            {
                return;
            }
            RUMWindow.ShowEventHandler -= doShowWindow;
            RUMWindow.HideEventHandler -= doHideWindow;
            RUMWindow.CloseEventHandler -= doCloseWindow;
            RUMWindow.SetStatusEventHandler -= doSetStatus;
            RUMWindow.SetProgressEventHandler -= doSetProgress;
            RUMWindow.SetProgressInfoEventHandler -= doSetProgressInfo;
            RUMWindow.SetProgressWaitingEventHandler -= doSetProgressWaiting;
            RUMWindow.SetDownloadProgressEventHandler -= doSetDownloadProgress;
            RUMWindow.SetDownloadProgressWaitingEventHandler -= doSetDownloadProgressWaiting;
            
        }

        /// <summary>
        /// Runs after theWindow_FormClosing. Only a close from Task Manager or Windows shutdown
        /// ends the process with -1; closes by the user or by code leave the process running.
        /// </summary>
        void theWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (e.CloseReason == CloseReason.TaskManagerClosing ||
                e.CloseReason == CloseReason.WindowsShutDown)
            {
                Logger.Debug("Update Process aborted.");
                System.Environment.Exit(-1);  
            }        
        }

        #region Public Methods

        /// <summary>
        /// Exposes the form so the factories and callers can reach its controls directly; changes
        /// made this way bypass the Invoke marshalling below.
        /// </summary>
        public MainWindowPlus window
        {
            get { return theWindow; }
        }

        /// <summary>
        /// The event handlers run on whatever thread the source raises the event from; each one
        /// only forwards its argument to the method that does the thread switch.
        /// </summary>
        protected void doShowWindow(object sender, ShowWindowEventArgs e)
        {
            Show(e.ActivateWindow);
        }

        protected void doHideWindow(object sender, EventArgs e)
        {
            Hide();
        }

        protected void doCloseWindow(object sender, EventArgs e)
        {
            Close();
        }

        protected string doGetStatus(Object sender, EventArgs e)
        {
            return Status;
        }

        protected void doSetStatus(Object sender, StatusEventArgs e)
        {
            Status = e.Status;
        }

        protected void doSetProgress(Object sender, ProgressEventArgs e)
        {
            SetProgress(e.Progress);
        }

        protected void doSetProgressInfo(Object sender, ProgressInfoEventArgs e)
        {
            SetProgressInfo(e.ProgressInfo);
        }

        protected void doSetProgressWaiting(Object sender, ProgressWaitingEventArgs e)
        {
            SetProgressWaiting(e.ProgressWaiting);
        }

        protected void doSetDownloadProgress(Object sender, ProgressEventArgs e)
        {
            SetDownloadProgress(e.Progress);
        }

        protected void doSetDownloadProgressWaiting(Object sender, ProgressWaitingEventArgs e)
        {
            SetDownloadProgressWaiting(e.ProgressWaiting);
        }

        /// <summary>
        /// When called from a worker thread, Invoke runs this same method on the form's thread and
        /// blocks the caller until it returns; on that second pass InvokeRequired is false and the
        /// else branch does the work. The other update methods follow the same pattern.
        /// </summary>
        public void Show(bool bActivate)
        {
            if (theWindow.InvokeRequired)
            {
                var d = new doShowDelegate(Show);
                this.theWindow.Invoke(d, new object[] { bActivate });
            }
            else
            {
                // The position is recomputed on every Show, so a change to the screen's working
                // area between shows is picked up.
                if (theWindow.WindowLocation == UpdaterLocation.BottomRight)
                {
                    PositionAndSizeWindow();
                }
                theWindow.Show();
                // With bActivate false the form appears without taking focus from the current
                // window.
                if(bActivate)
                {
                    theWindow.Activate();
                    theWindow.BringToFront();
                }
            } 
        }

        /// <summary>
        /// Rectangle.Right minus Left is the working area's width, and DesktopLocation is measured
        /// from the working area's origin, so the form lands in the bottom-right corner. Example:
        /// working area 1920x1040 at (0,0) and a 400x200 form give (1520, 840).
        /// </summary>
        private void PositionAndSizeWindow()
        {
            System.Drawing.Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;

            theWindow.DesktopLocation = new Point(workingArea.Right - theWindow.Size.Width - workingArea.Left,
                                                  workingArea.Bottom - theWindow.Size.Height - workingArea.Top);
        }

        public void Hide()
        {
            if (theWindow.InvokeRequired)
            {
                var d = new doHideDelegate(Hide);
                this.theWindow.Invoke(d);
            }
            else
            {
                theWindow.Hide(); 
            }
        }

        /// <summary>
        /// Closing the form raises FormClosing, which unsubscribes every source handler, so later
        /// events from the source no longer reach this window.
        /// </summary>
        public void Close()
        {
            if (theWindow.InvokeRequired)
            {
                var d = new doCloseDelegate(Close);
                this.theWindow.Invoke(d);
            }
            else
            {
                theWindow.Close(); 
            }
        }

        #endregion


        #region Update GUI

        private string GetWindowTitle()
        {
            string ret;
            if (theWindow.InvokeRequired)
            {
                doGetWindowTitleDelegate d = GetWindowTitle;
                // Invoke returns the delegate's result as object, so it is cast back to the string
                // that the UI-thread call produced.
                ret = (string)this.theWindow.Invoke(d);
            }
            else
            {
                ret = theWindow.WindowTitle;
            }
            return ret;
        }

        private void SetProgressInfo(string s)
        {
            if (theWindow.InvokeRequired)
            {
                var d = new doSetProgressInfoDelegate(SetProgressInfo);
                this.theWindow.Invoke(d, new object[] { s });
            }
            else
            {
                theWindow.ProgressInfo = s;
            }
        }

        private void SetWindowTitle(string s)
        {
            if (theWindow.InvokeRequired)
            {
                var d = new doSetWindowTitleDelegate(SetWindowTitle);
                this.theWindow.Invoke(d, new object[] { s });
            }
            else
            {
                theWindow.WindowTitle = s;
            }
        }

        private void SetProgress(int v)
        {
            if (theWindow.InvokeRequired)
            {
                var d = new doSetProgressDelegate(SetProgress);
                this.theWindow.Invoke(d, new object[] { v });
            }
            else
            {
                theWindow.Progress = v;
            }
        }

        private void SetProgressWaiting(bool v)
        {
            if (theWindow.InvokeRequired)
            {
                var d = new doSetProgressWaitingDelegate(SetProgressWaiting);
                this.theWindow.Invoke(d, new object[] { v });
            }
            else
            {
                // ProgressWaiting on the form is a method call, unlike Progress, which is a
                // property.
                theWindow.ProgressWaiting(v);
            }
        }
        private void SetDownloadProgress(int v)
        {
            if (theWindow.InvokeRequired)
            {
                var d = new doSetDownloadProgressDelegate(SetDownloadProgress);
                this.theWindow.Invoke(d, new object[] { v });
            }
            else
            {
                theWindow.DownloadProgress = v;
            }
        }

        private void SetDownloadProgressWaiting(bool v)
        {
            if (theWindow.InvokeRequired)
            {
                var d = new doSetDownloadProgressWaitingDelegate(SetDownloadProgressWaiting);
                this.theWindow.Invoke(d, new object[] { v });
            }
            else
            {
                theWindow.DownloadProgressWaiting(v);
            }
        }
        #endregion
        #region Properties
        public string Status
        {
            get { return String.Empty; }
            set
            {
            }
        }

        /// <summary>
        /// The setter goes through SetProgress and is marshalled to the UI thread; the getter reads
        /// the form's Progress directly.
        /// </summary>
        public int Progress
        {
            get
            {
                return theWindow.Progress;
            }
            set
            {
                SetProgress(value);
            }
        }

        /// <summary>
        /// Write-only; the value goes through SetProgressWaiting to the form's thread.
        /// </summary>
        public bool ProgressWaiting
        {
            set
            {
                SetProgressWaiting(value);
            }
        }

        /// <summary>
        /// Write-only; the text goes through SetProgressInfo to the form's thread.
        /// </summary>
        public string ProgressInfo
        {
            set
            {
                SetProgressInfo(value);
            }
        }

        #endregion
    }
}
