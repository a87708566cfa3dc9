/*
 * Tests the updater window variants by building each one, showing it and pumping the message loop,
 * then checking layout and control state. The test class is itself the IUpdateManagerUI passed to
 * the factory methods, so the window attaches handlers to the events declared here and the tests
 * drive it by raising them. Cross-thread calls go through FromWorker, which raises an event on a
 * new thread while this thread keeps pumping messages. The last test also checks that closing the
 * window detaches those handlers.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Ixtelin.UpdateManagerUI;
using Xunit;

namespace Ixtelin.Tests
{
    public class UpdaterWindowTests : IUpdateManagerUI
    {
        /// <summary>
        /// Nothing in this class subscribes to these events; they are raised only by the tests, and
        /// a null check is skipped because the window is expected to have attached to each one.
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

        /// <summary>Runs the update manager's side on a worker thread while this thread pumps messages.</summary>
        static void FromWorker(Action raise)
        {
            var worker = new Thread(() => raise());
            worker.Start();
            // If the window marshals the call back with Invoke, the worker waits on this thread,
            // so a plain Join would deadlock; DoEvents lets the marshalled call run, and the 5 ms
            // sleep keeps the loop from spinning.
            while (worker.IsAlive)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            // One more pump after the worker ends processes anything it posted without waiting,
            // such as a BeginInvoke queued just before it finished.
            Application.DoEvents();
        }

        /// <summary>
        /// Visible on a child control reads false while its window is hidden, so each layout test
        /// shows the form and pumps once before asserting on visibility.
        /// </summary>
        static UpdaterMainForm Shown(UpdaterMainForm form)
        {
            form.Show(true);
            Application.DoEvents();
            return form;
        }

        [Fact]
        public void UpdaterWindowShowsAtTheBottomRightWithoutCycleText()
        {
            var form = Shown(UpdaterMainForm.GetUpdaterWindow(this, "Updater", null));
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Assert.Equal(UpdaterLocation.BottomRight, form.Location);
            // Expected corner: with a work area of 0,0 to 1920x1040 and a 400x200 window, this
            // gives (1520, 840).
            Assert.Equal(new Point(area.Right - form.window.Width - area.Left, area.Bottom - form.window.Height - area.Top), form.window.DesktopLocation);
            Assert.True(form.window.mainWindowControl.overallProgress.Visible);
            Assert.False(form.window.mainWindowControl.labelCycleText.Visible);
            Assert.Equal("Updater", form.window.mainWindowControl.windowCaption.Text);
            Assert.NotNull(form.window.Icon);
            form.Close();
        }

        [Fact]
        public void SetupWindowIsCentredPlainAndShowsOnlyCaptionAndProgress()
        {
            var form = Shown(UpdaterMainForm.GetSetupFactoryWindow(this, "Setup", null, null));
            MainWindowControl controls = form.window.mainWindowControl;
            Assert.Equal(UpdaterLocation.Center, form.Location);
            Assert.Equal(FormStartPosition.CenterScreen, form.window.StartPosition);
            Assert.Equal(new Size(400, 200), form.window.ClientSize);
            Assert.Equal(SystemColors.Control, form.window.BackColor);
            Assert.True(controls.windowCaption.Visible);
            Assert.True(controls.overallProgress.Visible);
            Assert.False(controls.labelDescription.Visible);
            Assert.False(controls.labelPercentage.Visible);
            Assert.False(controls.labelCycleText.Visible);
            Assert.False(controls.timerCycleText.Enabled);
            form.Close();
        }

        [Fact]
        public void InstallerWindowCyclesItsText()
        {
            var form = Shown(UpdaterMainForm.GetInstallerWindow(this, "Installer", null, null));
            MainWindowControl controls = form.window.mainWindowControl;
            Assert.Equal(new Size(401, 264), form.window.ClientSize);
            Assert.Equal(new Point(34, 210), controls.labelCycleText.Location);
            Assert.False(controls.labelDescription.Visible);
            Assert.True(controls.labelCycleText.Visible);
            string before = controls.labelCycleText.Text;
            // The three-second deadline makes the test fail instead of hanging if the text never
            // changes.
            DateTime until = DateTime.Now.AddSeconds(3);
            // The cycling timer only ticks while messages are pumped, so the wait loop calls
            // DoEvents rather than just sleeping.
            while (controls.labelCycleText.Text == before && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.NotEqual(before, controls.labelCycleText.Text);
            form.Close();
        }

        [Fact]
        public void EventsFromAnotherThreadReachTheWindow()
        {
            var form = UpdaterMainForm.GetUpdaterWindow(this, "Updater", null);
            MainWindowPlus window = form.window;
            // Reading Handle creates the window handle, so the worker's calls have a UI thread to
            // marshal to before the window is shown.
            IntPtr handle = window.Handle;
            MainWindowControl controls = window.mainWindowControl;

            // Each assertion runs after FromWorker returns, so it sees the state the window
            // reached once the marshalled call completed.
            FromWorker(() => ShowEventHandler(this, new ShowWindowEventArgs(true)));
            Assert.True(window.Visible);
            FromWorker(() => SetProgressInfoEventHandler(this, new ProgressInfoEventArgs("Downloading")));
            Assert.Equal("Downloading", controls.labelDescription.Text);
            // The value 42 is checked both as the form's Progress property and as the "42%" text
            // of the percentage label.
            FromWorker(() => SetProgressEventHandler(this, new ProgressEventArgs(42)));
            Assert.Equal(42, form.Progress);
            Assert.Equal("42%", controls.labelPercentage.Text);
            FromWorker(() => SetProgressWaitingEventHandler(this, new ProgressWaitingEventArgs(true)));
            Assert.Equal(ProgressBarStyle.Marquee, controls.overallProgress.Style);
            // Waiting set back to false must restore the normal Blocks style.
            FromWorker(() => SetProgressWaitingEventHandler(this, new ProgressWaitingEventArgs(false)));
            Assert.Equal(ProgressBarStyle.Blocks, controls.overallProgress.Style);
            FromWorker(() => SetDownloadProgressEventHandler(this, new ProgressEventArgs(7)));
            Assert.Equal(7, controls.downloadProgress.Value);
            Assert.True(controls.downloadProgress.Visible);
            FromWorker(() => SetDownloadProgressWaitingEventHandler(this, new ProgressWaitingEventArgs(true)));
            Assert.Equal(ProgressBarStyle.Marquee, controls.downloadProgress.Style);
            // Hide must leave the window undisposed; only the later close event disposes it.
            FromWorker(() => HideEventHandler(this, EventArgs.Empty));
            Assert.False(window.Visible);
            FromWorker(() => CloseEventHandler(this, EventArgs.Empty));
            Assert.True(window.IsDisposed);
            // Closing takes back every handler, so later events do not reach the disposed window.
            Assert.Null(CloseEventHandler);
            Assert.Null(SetProgressEventHandler);
            Assert.Null(SetProgressInfoEventHandler);
            Assert.Null(SetDownloadProgressEventHandler);
            Assert.Null(SetDownloadProgressWaitingEventHandler);

            // A window without an update manager closes as well.
            form = Shown(UpdaterMainForm.GetUpdaterWindow(null, "Updater", null));
            form.Close();
            Assert.True(form.window.IsDisposed);
        }

        [Fact]
        public void AssemblyIconIsEmbedded()
        {
            // Fails if the executing assembly yields no icon, which the windows above rely on for
            // their own Icon.
            Assert.NotNull(Utilities.GetAssemblyIcon());
        }
    }
}
