using System.Drawing;
using System.Windows.Forms;
using SNAGITLib;
using WebUtil;

namespace YouTubeOutput
{
    /// <summary>
    /// Holds the uploaded video's URL and embed code, puts the one that the options choose on the clipboard
    /// and shows it in a toaster.
    /// </summary>
    static class ToasterAndClipboardManager
    {
        const int ToasterMilliseconds = 6000;

        public static string UploadUrl { get; set; }
        public static string EmbedCode { get; set; }

        static bool IsEmbed
        {
            get { return YouTubeUserSettings.ClipboardContentsSetting == YouTubeUserSettings.ClipboardContents.Embed; }
        }

        static string ClipboardContent
        {
            get { return IsEmbed ? EmbedCode : UploadUrl; }
        }

        public static void PutContentOnClipboard()
        {
            Clipboard.SetText(ClipboardContent);
        }

        /// <summary>
        /// A host with a status reporter is handed the URL through FinishOutputProgress, so the toaster shows
        /// only without one. It sits in the lower right corner of the screen and closes by itself.
        /// </summary>
        public static void ShowToaster(ISnagitStatusReporterOutput statusReporter)
        {
            if (statusReporter != null)
            {
                return;
            }

            var toaster = new Form
            {
                Text = IsEmbed ? Properties.Resources.TOASTER_TITLE_EMBED : Properties.Resources.TOASTER_TITLE_URL,
                TopMost = true,
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.FixedToolWindow,
                StartPosition = FormStartPosition.Manual,
                Size = new Size(380, 100)
            };
            var link = new LinkLabel { Text = Properties.Resources.TOASTER_LINK, Dock = DockStyle.Top };
            link.LinkClicked += delegate { Helpers.OpenBrowser(UploadUrl); };
            toaster.Controls.Add(link);
            toaster.Controls.Add(new TextBox { Text = ClipboardContent, ReadOnly = true, Dock = DockStyle.Top });

            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            toaster.Location = new Point(area.Right - toaster.Width, area.Bottom - toaster.Height);
            var closeTimer = new Timer { Interval = ToasterMilliseconds };
            closeTimer.Tick += delegate
            {
                closeTimer.Dispose();
                toaster.Close();
            };
            closeTimer.Start();
            toaster.Show();
        }
    }
}
