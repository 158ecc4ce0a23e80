using System.Drawing;
using System.Windows.Forms;

namespace YouTubeOutput
{
    /// <summary>
    /// A message box that stays above other windows. It may be shown from the upload's worker thread, where it
    /// runs its own modal loop.
    /// </summary>
    class TopMostMessageBox : DialogForm
    {
        internal readonly Label messageLabel = new Label { AutoSize = true, MaximumSize = new Size(420, 0) };

        protected TopMostMessageBox(string text, string caption)
            : base(caption)
        {
            TopMost = true;
            messageLabel.Text = text;
            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
            Stack(messageLabel, okButton);
            AcceptButton = okButton;
        }

        public static void Show(string text)
        {
            Show(text, string.Empty);
        }

        public static void Show(string text, string caption)
        {
            using (var messageBox = new TopMostMessageBox(text, caption))
            {
                messageBox.ShowDialog();
            }
        }
    }
}
