using System.Windows.Forms;

namespace YouTubeOutput
{
    /// <summary>
    /// A fixed dialog that sizes itself to its controls, which Stack lays out top down.
    /// </summary>
    class DialogForm : Form
    {
        protected DialogForm(string caption)
        {
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }

        protected void Stack(params Control[] controls)
        {
            var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
            layout.Controls.AddRange(controls);
            Controls.Add(layout);
        }
    }
}
