using System;
using Eto.Forms;
using Eto.Drawing;

namespace MacPatcher
{
    /// <summary>
    /// Main window, showing the progress of the patching process
    /// </summary>
    class CrossPlatformMain : Form
    {
        private ProgressBar progressBar = new ProgressBar();
        private UITimer progressTimer = new UITimer();

        public CrossPlatformMain()
        {
            Title = "Update";
            ClientSize = new Size(400, 80);

            var layout = new DynamicLayout();
            layout.Add(new Label { Text = "Updating, please wait..." });
            layout.Add(progressBar);
            Content = layout;

            // Move the bar along with the patcher thread
            progressTimer.Interval = 0.1;
            progressTimer.Elapsed += (sender, e) => progressBar.Value = Program.PatchingProgress;
        }

        // The number of patch actions
        public void SetMaximumPatchProgress(int maximum)
        {
            progressBar.MaxValue = maximum;
        }

        public void StartUpdates()
        {
            progressTimer.Start();
        }

        public void StopUpdates()
        {
            progressTimer.Stop();
        }
    }
}
