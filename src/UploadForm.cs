/*
 * Collects the upload's title, description, keywords, privacy and category, and manages sign-in
 * through the YouTubeManager singleton. The constructor builds a two-column table and wires the
 * buttons. OnLoad fills the fields from YouTubeUserSettings, checks any stored sign-in and calls
 * ShowAccount, which each later sign-in change calls again. _signedIn is the state that these
 * steps and Send's checks share. Send saves the fields and closes with OK only when every check
 * passes.
 */
using System;
using System.Windows.Forms;
using YouTubeLibrary;

namespace YouTubeOutput
{
    /// <summary>
    /// The upload dialog: title, description, keywords, privacy and category, the account line with sign in
    /// and sign out, and the options. Send checks the fields, keeps them in YouTubeUserSettings and closes with
    /// OK.
    /// </summary>
    class UploadForm : DialogForm
    {
        internal readonly TextBox titleTextBox = new TextBox { Width = 320 };
        internal readonly TextBox descriptionTextBox = new TextBox { Width = 320, Height = 80, Multiline = true, ScrollBars = ScrollBars.Vertical };
        internal readonly TextBox keywordsTextBox = new TextBox { Width = 320 };
        internal readonly ComboBox privacyComboBox = new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// Items are shown by Value and selected by Key, so SelectedValue is the key, and the key
        /// is what Send saves as Category and ShowAccount restores.
        /// </summary>
        internal readonly ComboBox categoryComboBox = new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Value", ValueMember = "Key" };
        internal readonly Label accountLabel = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
        internal readonly Button signInButton = new Button { AutoSize = true };
        internal readonly Button sendButton = new Button { Text = Properties.Resources.SEND_BUTTON };
        bool _signedIn;

        public UploadForm()
            : base("YouTube")
        {
            var optionsButton = new Button { Text = Properties.Resources.OPTIONS_BUTTON, AutoSize = true };
            var cancelButton = new Button { Text = Properties.Resources.CANCEL_BTN_TEXT, DialogResult = DialogResult.Cancel };
            // Send and Cancel share one right-anchored panel, so together they fill the last cell.
            var buttons = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right };
            buttons.Controls.AddRange(new Control[] { sendButton, cancelButton });

            // With two columns, the table fills row by row, left cell then right cell. The
            // controls below therefore go in caption-and-field pairs, and adding or removing one
            // control shifts every later pair.
            var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
            layout.Controls.AddRange(new Control[]
            {
                Caption("Title:"), titleTextBox,
                Caption("Description:"), descriptionTextBox,
                Caption("Keywords:"), keywordsTextBox,
                Caption("Privacy:"), privacyComboBox,
                Caption("Category:"), categoryComboBox,
                accountLabel, signInButton,
                optionsButton, buttons
            });
            Controls.Add(layout);
            // Escape closes with Cancel. No AcceptButton is set, so Enter does not trigger Send.
            CancelButton = cancelButton;

            signInButton.Click += SignInButton_Click;
            // OptionsForm saves its own settings on OK, so nothing here reads its result.
            optionsButton.Click += delegate
            {
                using (var optionsForm = new OptionsForm())
                {
                    optionsForm.ShowDialog(this);
                }
            };
            sendButton.Click += SendButton_Click;
        }

        static Label Caption(string text)
        {
            return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            titleTextBox.Text = YouTubeUserSettings.Title;
            descriptionTextBox.Text = YouTubeUserSettings.Description;
            keywordsTextBox.Text = YouTubeUserSettings.Keywords;
            privacyComboBox.DataSource = Enum.GetValues(typeof(Privacy));
            // DataSource lists every Privacy value, so the stored value is always among the items.
            privacyComboBox.SelectedItem = YouTubeUserSettings.PrivacySetting;

            // A stored sign-in is checked with the service before the account line is shown.
            if (!string.IsNullOrEmpty(YouTubeUserSettings.RefreshToken) && YouTubeManager.Instance().SetCredentials())
            {
                // CheckUnlinkedAccount runs only after the stored credentials were accepted.
                _signedIn = true;
                YouTubeManager.Instance().CheckUnlinkedAccount();
            }
            ShowAccount();
        }

        /// <summary>
        /// Shows the channel name or NOT_SIGNED_IN, the matching sign in or sign out text, and the categories.
        /// </summary>
        void ShowAccount()
        {
            signInButton.Text = _signedIn ? Properties.Resources.SIGN_OUT_BTN_TEXT : Properties.Resources.SIGN_IN_BTN_TEXT;
            // The method resets to the signed-out state first, so signing out or a failed sign-in
            // leaves no stale channel name or categories behind.
            accountLabel.Text = Properties.Resources.NOT_SIGNED_IN;
            categoryComboBox.DataSource = null;
            if (!_signedIn)
            {
                return;
            }

            // If either service call throws, the label shows ERROR_USERNAME, even when
            // GetCategories fails after the name was shown. _signedIn stays true, so Send is still
            // allowed.
            try
            {
                accountLabel.Text = YouTubeManager.Instance().GetUserName();
                categoryComboBox.DataSource = YouTubeManager.Instance().GetCategories();
                categoryComboBox.SelectedValue = YouTubeUserSettings.Category ?? string.Empty;
            }
            catch (Exception)
            {
                accountLabel.Text = Properties.Resources.ERROR_USERNAME;
            }
        }

        void SignInButton_Click(object sender, EventArgs e)
        {
            // When signed in, the button signs out: credentials are cleared and the signed-out
            // state is shown.
            if (_signedIn)
            {
                YouTubeManager.Instance().ClearCredentials();
                _signedIn = false;
                ShowAccount();
                return;
            }

            // The button stays disabled until the callback runs, so a second click cannot start
            // another sign-in while one is pending.
            signInButton.Enabled = false;
            YouTubeManager.Instance().AuthenticateAndSetCredentialsAsync(authenticated =>
            {
                signInButton.Enabled = true;
                // The callback's result alone decides the new state, and a failed attempt leaves
                // the form signed out.
                _signedIn = authenticated;
                if (authenticated)
                {
                    YouTubeManager.Instance().CheckUnlinkedAccount();
                }
                ShowAccount();
            });
        }

        void SendButton_Click(object sender, EventArgs e)
        {
            var privacy = (Privacy)privacyComboBox.SelectedItem;
            bool isPublic = privacy == Privacy.Public;
            // Checks run in order and the first failure wins. For example, Public privacy with an
            // empty title and an empty description shows only TITLE_REQUIRED. Description and
            // keywords are required only for Public, and sign-in is checked last.
            string problem = string.IsNullOrWhiteSpace(titleTextBox.Text) ? Properties.Resources.TITLE_REQUIRED
                           : isPublic && string.IsNullOrWhiteSpace(descriptionTextBox.Text) ? Properties.Resources.DESCRIPTION_REQUIRED
                           : isPublic && string.IsNullOrWhiteSpace(keywordsTextBox.Text) ? Properties.Resources.KEYWORDS_REQUIRED
                           : !_signedIn ? Properties.Resources.NOT_SIGNED_IN
                           : null;
            if (problem != null)
            {
                // The dialog stays open so the field can be corrected.
                TopMostMessageBox.Show(problem, Properties.Resources.WARNING_TITLE);
                return;
            }

            YouTubeUserSettings.Title = titleTextBox.Text;
            YouTubeUserSettings.Description = descriptionTextBox.Text;
            YouTubeUserSettings.Keywords = keywordsTextBox.Text;
            YouTubeUserSettings.PrivacySetting = privacy;
            // SelectedValue is null when no categories are bound, such as after ShowAccount
            // failed, and Category is then saved as null.
            YouTubeUserSettings.Category = (string)categoryComboBox.SelectedValue;
            YouTubeUserSettings.SaveSettings();
            // This closes the modal dialog with OK, and Output starts the upload only on that
            // result. Everything entered has been saved before this point.
            DialogResult = DialogResult.OK;
        }
    }
}
