/*
 * Builds child controls at fixed positions in one column, 16 pixels from the left edge. It also
 * makes a timer that cycles the last label through one to three dots every half second. The timer
 * is created stopped and nothing here starts it; the owner reaches it and every label and bar
 * through the public fields. Dispose releases the timer along with the control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ixtelin.UpdateManagerUI
{
    /// <summary>
    /// The content of the updater window: caption, description, percentage, progress bars and the
    /// cycling text. The factory methods in UpdaterMainForm move and hide these controls.
    /// </summary>
    public class MainWindowControl : UserControl
    {
        private static readonly string[] cycleTexts = { ".", "..", "..." };
        /// <summary>
        /// Index of the dots last shown; it starts at 0, but the first tick shows "..", because the
        /// index advances before the text is set.
        /// </summary>
        private int cycleIndex;

        public Label windowCaption;
        public Label labelDescription;
        public Label labelPercentage;
        public Label labelCycleText;
        public ProgressBar overallProgress;
        public ProgressBar downloadProgress;
        public Timer timerCycleText;

        public MainWindowControl()
        {
            windowCaption = new Label() { Location = new Point(16, 12), AutoSize = true, BackColor = Color.Transparent };
            // Builds a bold font from the label's current font.
            windowCaption.Font = new Font(windowCaption.Font, FontStyle.Bold);
            labelDescription = new Label() { Location = new Point(16, 40), Size = new Size(330, 20), BackColor = Color.Transparent };
            labelPercentage = new Label() { Location = new Point(16, 64), Size = new Size(330, 18), BackColor = Color.Transparent };
            overallProgress = new ProgressBar() { Location = new Point(16, 84), Size = new Size(330, 16) };
            // Hidden until the first download progress arrives.
            downloadProgress = new ProgressBar() { Location = new Point(16, 104), Size = new Size(330, 8), Visible = false };
            labelCycleText = new Label() { Location = new Point(16, 116), Size = new Size(330, 18), BackColor = Color.Transparent };

            timerCycleText = new Timer() { Interval = 500 };
            timerCycleText.Tick += timerCycleText_Tick;

            BackColor = Color.Transparent;
            Dock = DockStyle.Fill;
            Controls.AddRange(new Control[] { windowCaption, labelDescription, labelPercentage, overallProgress, downloadProgress, labelCycleText });
        }

        void timerCycleText_Tick(object sender, EventArgs e)
        {
            // Wraps 2 back to 0, so successive ticks show "..", "...", ".", ".." and so on.
            cycleIndex = (cycleIndex + 1) % cycleTexts.Length;
            labelCycleText.Text = cycleTexts[cycleIndex];
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is not one of the child controls, so the base Dispose would not
                // dispose it.
                timerCycleText.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
