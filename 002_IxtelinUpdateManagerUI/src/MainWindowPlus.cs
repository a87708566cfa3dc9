using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ixtelin.UpdateManagerUI
{
    /// <summary>
    /// The updater window that UpdaterMainForm drives: the caption shows the title, the
    /// description the progress info, the percentage the progress.
    /// </summary>
    public class MainWindowPlus : Form
    {
        public MainWindowControl mainWindowControl;

        private UpdaterLocation windowLocation;

        /// <summary>
        /// Styled: no system frame, own colours, the title in the caption label. Plain: the
        /// system frame and colours, the caption label shown only where a layout asks for it.
        /// </summary>
        public MainWindowPlus(bool ixtelinStyle)
        {
            mainWindowControl = new MainWindowControl();
            ClientSize = new Size(362, 140);
            ShowInTaskbar = true;
            MaximizeBox = false;
            MinimizeBox = false;
            BackgroundImageLayout = ImageLayout.Stretch;

            if (ixtelinStyle)
            {
                FormBorderStyle = FormBorderStyle.None;
                BackColor = Color.FromArgb(34, 34, 34);
                ForeColor = Color.FromArgb(68, 214, 44);
            }
            else
            {
                FormBorderStyle = FormBorderStyle.FixedDialog;
                mainWindowControl.windowCaption.Visible = false;
            }
            Controls.Add(mainWindowControl);
        }

        #region Properties

        /// <summary>
        /// Center lets the system center the window; BottomRight leaves the position to the caller.
        /// </summary>
        public UpdaterLocation WindowLocation
        {
            get { return windowLocation; }
            set
            {
                windowLocation = value;
                StartPosition = value == UpdaterLocation.Center ? FormStartPosition.CenterScreen : FormStartPosition.Manual;
            }
        }

        public string WindowTitle
        {
            get { return mainWindowControl.windowCaption.Text; }
            set { mainWindowControl.windowCaption.Text = value; }
        }

        public string ProgressInfo
        {
            set { mainWindowControl.labelDescription.Text = value; }
        }

        public int Progress
        {
            get { return mainWindowControl.overallProgress.Value; }
            set
            {
                mainWindowControl.overallProgress.Value = value;
                mainWindowControl.labelPercentage.Text = value + "%";
            }
        }

        public int DownloadProgress
        {
            set
            {
                mainWindowControl.downloadProgress.Value = value;
                mainWindowControl.downloadProgress.Visible = true;
            }
        }

        #endregion

        /// <summary>
        /// Waiting turns the bar into a marquee; false turns it back into the plain bar.
        /// </summary>
        public void ProgressWaiting(bool waiting)
        {
            SetWaiting(mainWindowControl.overallProgress, waiting);
        }

        public void DownloadProgressWaiting(bool waiting)
        {
            SetWaiting(mainWindowControl.downloadProgress, waiting);
            mainWindowControl.downloadProgress.Visible = true;
        }

        private static void SetWaiting(ProgressBar bar, bool waiting)
        {
            bar.Style = waiting ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
        }
    }
}
