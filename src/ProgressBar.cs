/*
 * A standalone progress window whose bar runs from 0 to 100 and whose Cancel button notifies
 * OnCancelProgress subscribers. ControlBox is off, so the user cannot close it from its title bar.
 */
using System;
using System.Windows.Forms;

namespace YouTubeOutput
{
    /// <summary>
    /// The standalone upload progress window. Cancel raises OnCancelProgress.
    /// </summary>
    class ProgressBar : DialogForm
    {
        public delegate void ReportProgressEvent(double progress);
        public delegate void CancelProgressEvent();

        public event CancelProgressEvent OnCancelProgress;

        internal readonly System.Windows.Forms.ProgressBar progressBar = new System.Windows.Forms.ProgressBar { Width = 320, Maximum = 100 };
        internal readonly Button cancelButton = new Button { Text = Properties.Resources.CANCEL_BTN_TEXT };

        public ProgressBar()
            : base("YouTube")
        {
            ControlBox = false;
            Stack(progressBar, cancelButton);

            cancelButton.Click += delegate
            {
                // Disabled first, so a second click cannot raise OnCancelProgress again.
                cancelButton.Enabled = false;
                OnCancelProgress?.Invoke();
            };
        }

        /// <summary>
        /// progress is a fraction from 0 to 1.
        /// </summary>
        public void ReportProgress(double progress)
        {
            // This rounds to even, so 0.456 gives 46 and 0.125 gives 12. A fraction outside 0 to 1
            // gives a value that the WinForms ProgressBar rejects with
            // ArgumentOutOfRangeException.
            progressBar.Value = (int)Math.Round(progress * progressBar.Maximum);
        }
    }
}
