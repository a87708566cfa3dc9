/*
 * Main picks a factory by the first argument and passes it this object. It then starts Update on a
 * background thread while the UI thread runs a message loop with no main form. Update raises the
 * events in a fixed order: show, a waiting check, a download counted in steps of five, a waiting
 * download bar, and then close. Sleeps between the stages keep each one on screen long enough to
 * see. The loop ends only when the window's FormClosed fires.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Ixtelin.UpdateManagerUI;

namespace UpdaterExample
{
    /// <summary>
    /// Plays the update manager: builds the window that the argument names (updater, setup or
    /// installer) and drives it from a worker thread.
    /// </summary>
    class Program : IUpdateManagerUI
    {
        /// <summary>
        /// Each event is raised only from Update, on the worker thread; an event with no subscriber
        /// is skipped by the null check.
        /// </summary>
        public event EventHandler<ShowWindowEventArgs> ShowEventHandler;
        public event EventHandler HideEventHandler;
        public event EventHandler CloseEventHandler;
        public event EventHandler<ProgressInfoEventArgs> SetProgressInfoEventHandler;
        public event EventHandler<StatusEventArgs> SetStatusEventHandler;
        public event EventHandler<ProgressEventArgs> SetProgressEventHandler;
        public event EventHandler<ProgressWaitingEventArgs> SetProgressWaitingEventHandler;
        public event EventHandler<ProgressEventArgs> SetDownloadProgressEventHandler;
        public event EventHandler<ProgressWaitingEventArgs> SetDownloadProgressWaitingEventHandler;

        [STAThread]
        static void Main(string[] args)
        {
            var manager = new Program();
            // No argument, or any argument other than setup or installer (for example "foo"),
            // gives the updater window.
            string kind = args.Length > 0 ? args[0] : "updater";
            UpdaterMainForm form =
                kind == "setup" ? UpdaterMainForm.GetSetupFactoryWindow(manager, "Example setup", null, null) :
                kind == "installer" ? UpdaterMainForm.GetInstallerWindow(manager, "Example installer", null, null) :
                UpdaterMainForm.GetUpdaterWindow(manager, "Example updater", null);
            // Reading Handle forces the native window to be created here, on the UI thread, before
            // the worker raises any event.
            IntPtr handle = form.window.Handle;
            // Application.Run is called without a form, so closing the window would not end the
            // loop without this handler.
            form.window.FormClosed += (s, e) => Application.ExitThread();
            // Marked as background so that the process can exit even if Update is still sleeping
            // when the loop ends.
            new Thread(manager.Update) { IsBackground = true }.Start();
            Application.Run();
        }

        void Update()
        {
            ShowEventHandler?.Invoke(this, new ShowWindowEventArgs(true));
            SetProgressInfoEventHandler?.Invoke(this, new ProgressInfoEventArgs("Checking for updates"));
            SetProgressWaitingEventHandler?.Invoke(this, new ProgressWaitingEventArgs(true));
            Thread.Sleep(1500);
            SetProgressWaitingEventHandler?.Invoke(this, new ProgressWaitingEventArgs(false));
            SetProgressInfoEventHandler?.Invoke(this, new ProgressInfoEventArgs("Downloading"));
            // Reports 0, 5, … 100, which is 21 steps in about 3.15 seconds, with the same value
            // sent to both bars.
            for (int progress = 0; progress <= 100; progress += 5)
            {
                SetProgressEventHandler?.Invoke(this, new ProgressEventArgs(progress));
                SetDownloadProgressEventHandler?.Invoke(this, new ProgressEventArgs(progress));
                Thread.Sleep(150);
            }
            // After the download finishes, the download bar is put into its waiting state while
            // installing is shown.
            SetDownloadProgressWaitingEventHandler?.Invoke(this, new ProgressWaitingEventArgs(true));
            SetProgressInfoEventHandler?.Invoke(this, new ProgressInfoEventArgs("Installing"));
            Thread.Sleep(1500);
            // This is the last event; the message loop ends only once the window's FormClosed
            // fires.
            CloseEventHandler?.Invoke(this, EventArgs.Empty);
        }
    }
}
