/*
 * Lets the user choose whether the clipboard gets the video URL or the embed code, and which of
 * four player tags apply. The constructor copies the current YouTubeUserSettings into the
 * controls. Only the OK button's Click handler writes them back; Cancel, Escape or closing the
 * window leaves the settings as they were. UploadForm opens this dialog modally, so a choice saved
 * here stays saved even if that upload is later cancelled.
 */
using System.Windows.Forms;

namespace YouTubeOutput
{
    /// <summary>
    /// What goes on the clipboard after an upload, the URL or the embed code, and the tags that shape both.
    /// OK saves them.
    /// </summary>
    class OptionsForm : DialogForm
    {
        /// <summary>
        /// Stack puts both radio buttons in the same FlowLayoutPanel, so WinForms keeps exactly one
        /// of them checked as the user clicks.
        /// </summary>
        internal readonly RadioButton urlRadioButton = new RadioButton { Text = "Video URL", AutoSize = true };
        internal readonly RadioButton embedRadioButton = new RadioButton { Text = "Embed code", AutoSize = true };
        internal readonly CheckBox hdCheckBox = new CheckBox { Text = "HD", AutoSize = true };
        internal readonly CheckBox autoplayCheckBox = new CheckBox { Text = "Autoplay", AutoSize = true };
        internal readonly CheckBox loopCheckBox = new CheckBox { Text = "Loop", AutoSize = true };
        internal readonly CheckBox fullWindowCheckBox = new CheckBox { Text = "Full window", AutoSize = true };

        public OptionsForm()
            : base("YouTube")
        {
            urlRadioButton.Checked = YouTubeUserSettings.ClipboardContentsSetting == YouTubeUserSettings.ClipboardContents.Url;
            // Embed is checked whenever the stored setting is anything but Url, so one of the two
            // always starts checked.
            embedRadioButton.Checked = !urlRadioButton.Checked;
            hdCheckBox.Checked = YouTubeUserSettings.ClipboardHDTag;
            autoplayCheckBox.Checked = YouTubeUserSettings.ClipboardAutoplayTag;
            loopCheckBox.Checked = YouTubeUserSettings.ClipboardLoopTag;
            fullWindowCheckBox.Checked = YouTubeUserSettings.ClipboardFullWindow;

            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancelButton = new Button { Text = Properties.Resources.CANCEL_BTN_TEXT, DialogResult = DialogResult.Cancel };
            Stack(new Label { Text = "Put on the clipboard:", AutoSize = true }, urlRadioButton, embedRadioButton,
                  hdCheckBox, autoplayCheckBox, loopCheckBox, fullWindowCheckBox, okButton, cancelButton);
            // Enter clicks OK and so saves; Escape clicks Cancel, which only closes the dialog.
            AcceptButton = okButton;
            CancelButton = cancelButton;

            // OK also carries DialogResult.OK, so the modal dialog closes after this handler
            // returns, and all saving must happen here.
            okButton.Click += delegate
            {
                YouTubeUserSettings.ClipboardContentsSetting = embedRadioButton.Checked ? YouTubeUserSettings.ClipboardContents.Embed
                                                                                        : YouTubeUserSettings.ClipboardContents.Url;
                YouTubeUserSettings.ClipboardHDTag = hdCheckBox.Checked;
                YouTubeUserSettings.ClipboardAutoplayTag = autoplayCheckBox.Checked;
                YouTubeUserSettings.ClipboardLoopTag = loopCheckBox.Checked;
                YouTubeUserSettings.ClipboardFullWindow = fullWindowCheckBox.Checked;
                YouTubeUserSettings.SaveSettings();
            };
        }
    }
}
