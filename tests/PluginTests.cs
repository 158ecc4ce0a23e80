/*
 * Drives the plugin end to end against the local service. Each test signs in through Fixture and
 * sets upload options either directly in YouTubeUserSettings or through UploadForm. It then starts
 * an upload as the output class does and checks the stored video JSON, the clipboard, the progress
 * FakeHost recorded, or the message box text. Calls into YouTubeManager and the forms go through
 * the UI thread, and dialogs are opened with UiLater so the test thread can find and answer them.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SNAGITLib;
using Xunit;
using YouTubeLibrary;

namespace YouTubeOutput.Tests
{
    /// <summary>Sign-in, upload, cancel, errors and options, through YouTubeManager and the forms as the program joins them.</summary>
    public class PluginTests
    {
        /// <summary>
        /// Created once when the class is first used and shared by all its tests.
        /// </summary>
        static readonly string Video = Fixture.MakeVideo(3);

        public PluginTests()
        {
            // xUnit makes a new instance for each test, so this runs before every test and undoes
            // clipboard options an earlier test, such as the embed test, turned on.
            YouTubeUserSettings.ClipboardContentsSetting = YouTubeUserSettings.ClipboardContents.Url;
            YouTubeUserSettings.ClipboardHDTag = YouTubeUserSettings.ClipboardAutoplayTag = false;
            YouTubeUserSettings.ClipboardLoopTag = YouTubeUserSettings.ClipboardFullWindow = false;
            // The manager is a singleton, so a reporter left by an earlier editor upload would
            // otherwise stay attached.
            YouTubeManager.Instance().SetStatusReporter(null, false);
        }

        /// <summary>What the output class does on Send.</summary>
        static FakeHost Upload(string file, bool fromEditor = false)
        {
            var host = new FakeHost { OutputFile = file };
            Fixture.Ui(() =>
            {
                // Only editor uploads pass the host as reporter; standalone uploads pass null,
                // which is the case in which the cancel test finds the progress window.
                YouTubeManager.Instance().SetStatusReporter(fromEditor ? host : null, fromEditor);
                YouTubeManager.Instance().SetupAsync(host);
                YouTubeManager.Instance().StartOutputProgress();
                // BeginUpload runs as DoWork on a thread-pool thread with the file path as its
                // argument, so the UI thread stays free to show progress and message boxes.
                var uploadWorker = new BackgroundWorker();
                uploadWorker.DoWork += YouTubeManager.Instance().BeginUpload;
                uploadWorker.RunWorkerAsync(file);
            });
            return host;
        }

        /// <summary>
        /// Writes the options straight into the static settings, without going through the dialog.
        /// </summary>
        static void SetUpload(string title, string description, string keywords, string category, Privacy privacy)
        {
            YouTubeUserSettings.Title = title;
            YouTubeUserSettings.Description = description;
            YouTubeUserSettings.Keywords = keywords;
            YouTubeUserSettings.Category = category;
            YouTubeUserSettings.PrivacySetting = privacy;
        }

        static void FillIn(UploadForm form, string title, string description, Privacy privacy, string category = null)
        {
            Fixture.Ui(() =>
            {
                form.titleTextBox.Text = title;
                form.descriptionTextBox.Text = description;
                form.keywordsTextBox.Text = "one, two";
                form.privacyComboBox.SelectedItem = privacy;
                form.categoryComboBox.SelectedValue = category ?? string.Empty;
            });
            // Posted, not invoked: Send may show a modal message box or close the dialog, and
            // Invoke would wait until that box was dismissed.
            Fixture.UiLater(form.sendButton.PerformClick);
        }

        [Fact]
        public void SignInSavesBothTokensAndShowsTheChannel()
        {
            Assert.True(Fixture.SignIn());

            string settings = File.ReadAllText(Fixture.SettingsFile);
            Assert.Contains("<accessToken value=\"at-", settings);
            Assert.Contains("<refreshToken value=\"rt-", settings);
            Assert.Equal(Fixture.Channel, YouTubeManager.Instance().GetUserName());
        }

        [Fact]
        public void SignOutRevokesAndEmptiesBothTokens()
        {
            Assert.True(Fixture.SignIn());
            string refreshToken = YouTubeUserSettings.RefreshToken;

            Fixture.Ui(YouTubeManager.Instance().ClearCredentials);

            string settings = File.ReadAllText(Fixture.SettingsFile);
            Assert.Contains("<accessToken value=\"\" />", settings);
            Assert.Contains("<refreshToken value=\"\" />", settings);
            // A separate library instance tries the old refresh token against the service; false
            // shows it is no longer accepted.
            Assert.False(new YouTubeLib("test", "id", "secret").AuthenticateUser("", refreshToken));
        }

        [Fact]
        public void StoredSignInIsRefreshedAfterARestartAndAnAccountWithoutChannelIsShown()
        {
            Assert.True(Fixture.SignIn());
            // The restart keeps the service data folder, and LoadSettings rereads the tokens from
            // the file, as after a restart of the program, so SetCredentials has only stored
            // values to work from.
            Fixture.StartService();
            YouTubeUserSettings.LoadSettings();

            Assert.True(YouTubeManager.Instance().SetCredentials());
            Assert.Equal(Fixture.Channel, YouTubeManager.Instance().GetUserName());

            // "--no-channel" is passed as the channel argument, so the service runs with an
            // account that has no channel.
            Fixture.StartService("--no-channel");
            Assert.True(YouTubeManager.Instance().SetCredentials());
            object unlinked = null;
            // The check does not return while its form is up, so it is posted; its result is
            // captured as a boxed object because WaitFor only takes reference types and treats
            // null as "not yet".
            Fixture.UiLater(() => unlinked = YouTubeManager.Instance().CheckUnlinkedAccount());
            Fixture.WaitForForm<UnlinkedAccountForm>();
            Fixture.CloseMessageBox();
            Assert.Equal(true, Fixture.WaitFor(() => unlinked));
        }

        [Fact]
        public void StandaloneUploadStoresTheVideoAndPutsTheUrlOnTheClipboard()
        {
            Assert.True(Fixture.SignIn());
            SetUpload("Standalone", "A description", "one, two", "27", Privacy.Private);
            // The data folder lasts for the whole run, so the count taken first lets the test
            // prove that exactly one new file was added.
            int before = Fixture.StoredVideos().Length;

            Assert.True(Upload(Video).WaitForFinish());

            string stored = Fixture.StoredVideos().Single(v => v.Contains("\"Standalone\""));
            // Checks that the keywords "one, two" became two tags and that category "27" was
            // passed on unchanged.
            Assert.Contains("\"description\": \"A description\", \"tags\": [\"one\", \"two\"], \"categoryId\": \"27\"", stored);
            Assert.Contains("\"privacyStatus\": \"private\"", stored);
            Assert.Equal(before + 1, Fixture.StoredVideos().Length);
            Assert.Matches("^https://www\\.youtube\\.com/watch\\?v=[0-9a-f]+$", Fixture.Ui(() => Clipboard.GetText()));
        }

        [Fact]
        public void UploadFromTheEditorReportsWholePercentsAndTheUrl()
        {
            Assert.True(Fixture.SignIn());
            SetUpload("From the editor", "", "", "22", Privacy.Unlisted);

            FakeHost host = Upload(Video, true);

            Assert.True(host.WaitForFinish());
            // One report per piece, cut to whole percents: 1/3 gives 33, 2/3 gives 66 and 3/3
            // gives 100. Only the first five entries are compared, and the last entry must be the
            // finish call with the URL.
            Assert.Equal(new[] { "start", "33", "66", "100", "100" }, host.Reported.Take(5));
            Assert.Matches("^finish True https://www\\.youtube\\.com/watch\\?v=[0-9a-f]+$", host.Reported.Last());
        }

        [Fact]
        public void CancelInTheProgressWindowStopsTheUpload()
        {
            Assert.True(Fixture.SignIn());
            SetUpload("Cancelled", "", "", "22", Privacy.Private);

            // 40 pieces, about 10 MB, so the upload is still running when the click arrives.
            FakeHost host = Upload(Fixture.MakeVideo(40));
            ProgressBar progressWindow = Fixture.WaitForForm<ProgressBar>();
            // Waits until the bar has moved past 0, so the cancel hits an upload that is already
            // sending; the inner Ui call is needed because the bar may only be read on its own
            // thread.
            Fixture.WaitFor(() => Fixture.Ui(() => progressWindow.progressBar.Value > 0 ? progressWindow : null));
            Fixture.Ui(progressWindow.cancelButton.PerformClick);

            Assert.False(host.WaitForFinish());
            Assert.DoesNotContain(Fixture.StoredVideos(), v => v.Contains("\"Cancelled\""));
        }

        [Theory]
        [InlineData(false, "video3.mp4", "ERROR_UNINITIALIZED_ACCOUNT")]
        [InlineData(true, "missing.mp4", "ERROR_UPLOAD_FAILED")]
        public void UploadErrorsAreShownAndTheOutputFails(bool signedIn, string file, string message)
        {
            // Both cases sign in; the first then blanks both tokens in memory.
            Assert.True(Fixture.SignIn());
            if (!signedIn)
            {
                YouTubeUserSettings.AccessToken = YouTubeUserSettings.RefreshToken = "";
            }
            SetUpload("Error", "", "", "22", Privacy.Private);

            // "video3.mp4" exists because the class field made it with MakeVideo(3), while
            // "missing.mp4" does not, so the signed-in case fails on the file itself.
            FakeHost host = Upload(Path.Combine(Fixture.Data, file));

            // The expected text is looked up by resource name, so the check holds for whatever
            // language the resources carry.
            Assert.Equal(Properties.Resources.ResourceManager.GetString(message), Fixture.CloseMessageBox());
            Assert.False(host.WaitForFinish());
        }

        [Fact]
        public void EmbedOptionPutsTheEmbedCodeWithItsTagsOnTheClipboard()
        {
            Assert.True(Fixture.SignIn());
            SetUpload("Embedded", "", "", "22", Privacy.Unlisted);
            YouTubeUserSettings.ClipboardContentsSetting = YouTubeUserSettings.ClipboardContents.Embed;
            YouTubeUserSettings.ClipboardHDTag = YouTubeUserSettings.ClipboardLoopTag = true;

            Assert.True(Upload(Video).WaitForFinish());

            // The \1 back-reference requires the playlist value to equal the video id in the embed
            // path; vq=hd720 and loop=1 come from the two tags switched on above.
            Assert.Matches("^<iframe .*src=\"https://www\\.youtube\\.com/embed/([0-9a-f]+)\\?vq=hd720&loop=1&playlist=\\1\"",
                           Fixture.Ui(() => Clipboard.GetText()));
        }

        [Fact]
        public void SendChecksTheFieldsAndKeepsTheDialogOpen()
        {
            Assert.True(Fixture.SignIn());
            // ShowDialog runs a nested message loop, so later Ui calls still get through while the
            // dialog is open.
            Fixture.UiLater(() => new UploadForm().ShowDialog());
            UploadForm form = Fixture.WaitForForm<UploadForm>();

            FillIn(form, "", "A description", Privacy.Public);
            Assert.Equal(Properties.Resources.TITLE_REQUIRED, Fixture.CloseMessageBox());
            FillIn(form, "Title", "", Privacy.Public);
            Assert.Equal(Properties.Resources.DESCRIPTION_REQUIRED, Fixture.CloseMessageBox());
            Assert.True(Fixture.Ui(() => form.Visible));

            // The same empty description is accepted once privacy is Private, so the description
            // check depends on the chosen privacy.
            FillIn(form, "Title", "", Privacy.Private, "28");
            // Returns null while the form is visible so that WaitFor keeps polling, then returns
            // the boxed DialogResult once the form is hidden.
            Assert.Equal(DialogResult.OK, Fixture.WaitFor(() => Fixture.Ui(() => form.Visible ? (object)null : form.DialogResult)));
            string settings = File.ReadAllText(Fixture.SettingsFile);
            Assert.Contains("<privacy value=\"Private\" />", settings);
            Assert.Contains("<category value=\"28\" />", settings);
        }

        [Fact]
        public void TheOutputClassUploadsWhatTheDialogIsGiven()
        {
            Assert.True(Fixture.SignIn());
            var host = new FakeHost { OutputFile = Video };
            // The plugin is called through ISnagItOutput, as the host calls it.
            var output = (ISnagItOutput)new YouTubeOutputPlugin();
            Fixture.Ui(() => output.Initialize(host));
            // Output opens the upload dialog modally, so it is posted and the test fills in the
            // form from its own thread.
            Fixture.UiLater(output.Output);

            FillIn(Fixture.WaitForForm<UploadForm>(), "From the start", "", Privacy.Unlisted, "27");

            Assert.True(host.WaitForFinish());
            string stored = Fixture.StoredVideos().Single(v => v.Contains("\"From the start\""));
            Assert.Contains("\"categoryId\": \"27\"", stored);
            Assert.Contains("\"privacyStatus\": \"unlisted\"", stored);
        }
    }
}
