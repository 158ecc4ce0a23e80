/*
 * Uploads one video file to YouTube and runs the OAuth sign-in around it, through a single shared
 * instance from Instance. BeginUpload runs on a BackgroundWorker thread. It builds a fresh library
 * object, authenticates with the tokens held in YouTubeUserSettings and starts the upload. The
 * library calls back UploadProgress and UploadCompleted, which marshal onto UiDispatcher to update
 * either the host's status reporter or a standalone ProgressBar window, and to finish the host's
 * async output. Sign-in listens on a loopback endpoint and sends the browser through a logout URL
 * that continues to the OAuth page; the returned code reaches SignInCompleted, which stores the
 * exchanged tokens.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using SNAGITLib;
using WebUtil;
using WebUtil.Interfaces;

namespace YouTubeOutput
{
    public class YouTubeManager : IAuthorizationCallback
    {
        /// <summary>
        /// Dispatcher of the UI thread. Progress, clipboard and finish work coming from the upload
        /// thread is invoked through it without a null check, so it must be assigned before an
        /// upload starts.
        /// </summary>
        public Dispatcher UiDispatcher;

        /// <summary>
        /// When true and a status reporter is set, progress goes to the host's reporter instead of
        /// the ProgressBar window.
        /// </summary>
        bool _isFromEditor;
        ISnagitStatusReporterOutput _statusReporter;

        const string ApplicationName = "Snagit YouTube Output";
        const string OAuthClientId = "YOUR_OAUTH_CLIENT_ID.apps.googleusercontent.com";
        const string OAuthClientSecret = "YOUR_OAUTH_CLIENT_SECRET";
        const string MP4ContentType = "video/mp4";

        /// <summary>
        /// Host handle that FinishAsync reports the outcome to; while it is null, StartAsync and
        /// FinishAsync do nothing.
        /// </summary>
        ISnagItAsyncOutput _asyncOutput;
        ProgressBar _uploadProgressBar;
        /// <summary>
        /// Replaced by CreateYTLibrary for each upload or sign-in and set to null after completion,
        /// failure or ClearCredentials, which is why most members check it for null.
        /// </summary>
        YouTubeLibrary.YouTubeLib _youTubeLibrary;

        public void SetStatusReporter(ISnagitStatusReporterOutput statusReporter, bool bOutputFromEditor)
        {
            _statusReporter = statusReporter;
            _isFromEditor = bOutputFromEditor;
        }

        /// <summary>
        /// In the window branch only one window exists at a time; a call while _uploadProgressBar
        /// is set does nothing.
        /// </summary>
        public void StartOutputProgress()
        {
            if (_statusReporter != null && _isFromEditor)
            {
                _statusReporter.StartOutputProgress(true, true);
            }
            else if (_uploadProgressBar == null)
            {
                _uploadProgressBar = new ProgressBar();
                // The window's cancel action goes to CancelUpload, which forwards to whatever
                // library object is current.
                _uploadProgressBar.OnCancelProgress += CancelUpload;
                _uploadProgressBar.Show();
            }
        }
        /// <summary>
        /// progress is a fraction from 0 to 1; the host reporter gets a truncated integer percent,
        /// e.g. 0.457 gives (int)45.7 = 45.
        /// </summary>
        public void ReportOutputProgress(double progress)
        {
            if (_statusReporter != null && _isFromEditor)
            {
                _statusReporter.ReportOutputProgress((int)(progress * 100.0));
            }
            else if (_uploadProgressBar != null)
            {
                ProgressBar.ReportProgressEvent reportProgressEvent = _uploadProgressBar.ReportProgress;
                // Invoke runs ReportProgress on the thread that owns the window.
                _uploadProgressBar.Invoke(reportProgressEvent, new object[] { progress });
            }
        }
        /// <summary>
        /// The host reporter is told the result whenever it is set, even when progress was shown in
        /// the window instead.
        /// </summary>
        public void FinishOutputProgress(bool success, string outputUrl = "")
        {
            if (_statusReporter != null)
            {
                _statusReporter.FinishOutputProgress(success, ref outputUrl);
            }
            if (_uploadProgressBar != null)
            {
                // Closing and clearing run on the window's thread; clearing the field lets the
                // next StartOutputProgress create a new window.
                _uploadProgressBar.Invoke(new MethodInvoker(delegate()
                {
                    _uploadProgressBar.Close();
                    _uploadProgressBar = null;
                }));
            }
        }

        static YouTubeManager _theInstance;
        /// <summary>
        /// Creates the instance on the first call; later calls return that same object.
        /// </summary>
        public static YouTubeManager Instance()
        {
            return _theInstance ?? (_theInstance = new YouTubeManager());
        }

        /// <summary>
        /// Private, so Instance is the only way to get an object.
        /// </summary>
        YouTubeManager()
        {
            _asyncOutput = null;
            _uploadProgressBar = null;
        }

        /// <summary>
        /// Builds a new library with the application's client values and subscribes the progress
        /// and completion callbacks; each call replaces the previous object in _youTubeLibrary.
        /// </summary>
        void CreateYTLibrary()
        {
            _youTubeLibrary = new YouTubeLibrary.YouTubeLib(ApplicationName, OAuthClientId, OAuthClientSecret);
            _youTubeLibrary.UploadProgressHandler += UploadProgress;
            _youTubeLibrary.UploadCompletedHandler += UploadCompleted;
        }

        /// <summary>
        /// Has the DoWork signature, so it runs on a worker thread; e.Argument carries the path of
        /// the MP4 file, and a null argument leaves the path empty.
        /// </summary>
        public void BeginUpload(object sender, DoWorkEventArgs e)
        {
            CreateYTLibrary();

            string mediaFilePath = string.Empty;
            if (e.Argument != null)
            {
                mediaFilePath = (string)e.Argument;
            }

            try
            {
                // Uses the tokens last saved by SignInCompleted or loaded from the settings file;
                // the success path ends in UploadCompleted.
                _youTubeLibrary.AuthenticateUser(YouTubeUserSettings.AccessToken, YouTubeUserSettings.RefreshToken);
                _youTubeLibrary.UploadVideo(mediaFilePath,
                                            YouTubeUserSettings.Title,
                                            YouTubeUserSettings.Description,
                                            YouTubeUserSettings.Keywords,
                                            YouTubeUserSettings.Category,
                                            YouTubeUserSettings.PrivacySetting,
                                            MP4ContentType);
            }
            catch (OperationCanceledException) // Upload is cancelled, clean up to be ready for new upload
            {
                // Every catch branch ends in CleanUpFailure, which closes progress, reports
                // failure to the host and drops the library.
                CleanUpFailure();
            }
            catch (YouTubeLibrary.AuthenticationFailedException) // Authentication Failed
            {
                TopMostMessageBox.Show(Properties.Resources.ERROR_AUTHENTICATION_FAILED, Properties.Resources.ERROR_TITLE);
                CleanUpFailure();
            }
            catch (ArgumentNullException) // Failed to initialize YouTubeLib
            {
                TopMostMessageBox.Show(Properties.Resources.ERROR_UNINITIALIZED_ACCOUNT, Properties.Resources.ERROR_TITLE);
                CleanUpFailure();
            }
            catch (YouTubeLibrary.UploadFailedException)
            {
                TopMostMessageBox.Show(Properties.Resources.ERROR_UPLOAD_FAILED, Properties.Resources.ERROR_TITLE);
                CleanUpFailure();
            }
            catch (Exception ex)
            {
                // Any other error shows its own message text, without the error title.
                TopMostMessageBox.Show(ex.Message);
                CleanUpFailure();
            }
        }

        /// <summary>
        /// Does nothing when no library exists, for example after completion has already cleared
        /// it.
        /// </summary>
        public void CancelUpload()
        {
            if (_youTubeLibrary != null)
            {
                _youTubeLibrary.CancelUpload();
            }
        }

        /// <summary>
        /// Synchronous check: builds a new library and returns whether the saved tokens
        /// authenticate.
        /// </summary>
        public bool SetCredentials()
        {
            CreateYTLibrary();
            return _youTubeLibrary.AuthenticateUser(YouTubeUserSettings.AccessToken, YouTubeUserSettings.RefreshToken);
        }

        string _callbackUrl;
        /// <summary>
        /// completion receives the library's IsAuthenticated value once the worker has ended; with
        /// a null completion nothing is reported.
        /// </summary>
        public void AuthenticateAndSetCredentialsAsync(Action<bool> completion)
        {
            CreateYTLibrary();

            // The callback URL is kept in a field because ExchangeCodeForToken in SignInCompleted
            // must send the same URL that was used to build the OAuth URL.
            var endpoint = new IPEndPoint(IPAddress.Loopback, Helpers.FindRandomPort(IPAddress.Loopback));
            _callbackUrl = string.Format("http://{0}:{1}/", endpoint.Address, endpoint.Port);

            var bgWorker = new BackgroundWorker();
            bgWorker.DoWork += (sender, e) =>
            {
                var authorizationUri = new Uri(_youTubeLibrary.GetOAuthUrl(_callbackUrl));
                var authorization = new Authorization(this, endpoint);
                // Each text is a complete raw HTTP response for the local listener to send to the
                // browser: status line, header, blank line, then the localized HTML; any other
                // response type gives null.
                authorization.GetResponseHtml = delegate(Authorization.ResponseType type)
                {
                    switch (type)
                    {
                        case Authorization.ResponseType.Success:
                            return "HTTP/1.1 200 Okay\r\nContent-Type: text/html; charset=UTF-8 \r\n\r\n" + string.Format(CultureInfo.CurrentCulture, Properties.Resources.SIGNIN_RESPONSE_HTML);
                        case Authorization.ResponseType.Error:
                            return "HTTP/1.1 200 Okay\r\nContent-Type: text/html; charset=UTF-8 \r\n\r\n" + string.Format(CultureInfo.CurrentCulture, Properties.Resources.ERROR_RESPONSE_HTML);
                        case Authorization.ResponseType.NoPermission:
                            return "HTTP/1.1 200 Okay\r\nContent-Type: text/html; charset=UTF-8 \r\n\r\n" + string.Format(CultureInfo.CurrentCulture, Properties.Resources.NOPERMISSION_RESPONSE_HTML);
                    }

                    return null;
                };

                // The browser first opens the Google logout page, and its continue parameter leads
                // on to the OAuth URL; escaping keeps that whole URL, including any & or =, as one
                // query value.
                var uriBuilder = new UriBuilder()
                {
                    Scheme = "https",
                    Host = "accounts.google.com",
                    Path = "Logout",
                    Query = string.Format("continue={0}", Uri.EscapeDataString(authorizationUri.AbsoluteUri))
                };

                // Wait blocks the worker until the sign-in task ends, so RunWorkerCompleted cannot
                // report before then.
                authorization.SignInAsync(uriBuilder.Uri).Wait();
            };

            bgWorker.RunWorkerCompleted += (sender, e) =>
            {
                completion?.Invoke(_youTubeLibrary.IsAuthenticated);
            };

            bgWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Returns true only when a library exists and reports an unlinked account, after the modal
        /// form closes; otherwise false.
        /// </summary>
        public bool CheckUnlinkedAccount()
        {
            if (_youTubeLibrary != null && _youTubeLibrary.IsUnlinkedAccount())
            {
                UnlinkedAccountForm unlinkAccountForm = new UnlinkedAccountForm();
                unlinkAccountForm.ShowDialog();
                return true;
            }

            return false;
        }

        /// <summary>
        /// With no library nothing happens and the saved tokens stay; otherwise the library is
        /// cleared, the stored tokens are emptied and written to the file, and the library is
        /// dropped.
        /// </summary>
        public void ClearCredentials()
        {
            if (_youTubeLibrary == null)
            {
                return;
            }

            _youTubeLibrary.ClearAuthentication();

            YouTubeUserSettings.AccessToken = string.Empty;
            YouTubeUserSettings.RefreshToken = string.Empty;
            YouTubeUserSettings.SaveSettings();

            _youTubeLibrary = null;
        }

        /// <summary>
        /// Without a library, these getters return an empty name or an empty list instead of
        /// calling into it.
        /// </summary>
        public string GetUserName()
        {
            if (_youTubeLibrary == null)
            {
                return string.Empty;
            }

            return _youTubeLibrary.GetUserName();
        }

        public List<KeyValuePair<string, string>> GetCategories()
        {
            if (_youTubeLibrary == null)
            {
                return new List<KeyValuePair<string, string>>();
            }

            return _youTubeLibrary.GetCategories();
        }

        /// <summary>
        /// Failure path shared by the catch branches of BeginUpload; clearing the field makes
        /// CancelUpload and the getters see no library.
        /// </summary>
        void CleanUpFailure()
        {
            FinishOutputProgress(false);
            FinishAsync(false);

            _youTubeLibrary = null; // Free resources
        }

        /// <summary>
        /// Stores the host handle and starts async output straight away.
        /// </summary>
        public void SetupAsync(ISnagItAsyncOutput asyncSnagitOutput)
        {
            _asyncOutput = asyncSnagitOutput;
            StartAsync();
        }
        public void StartAsync()
        {
            if (_asyncOutput != null)
            {
                _asyncOutput.StartAsyncOutput();
            }
        }
        /// <summary>
        /// Invoke runs synchronously on the UI thread, so the host gets the result there even when
        /// this is called from the upload thread.
        /// </summary>
        public void FinishAsync(bool success)
        {
            UiDispatcher.Invoke(new Action(delegate()
            {
                if (_asyncOutput != null)
                {
                    _asyncOutput.FinishAsyncOutput(success);
                }
            }));
        }

        /// <summary>
        /// Library callback at the end of an upload. Success needs no error and no cancel. On
        /// success the URL and embed code are built from the clipboard tag settings, progress is
        /// forced to 100 percent, and the clipboard and toaster work runs on the UI thread.
        /// </summary>
        void UploadCompleted(YouTubeLibrary.YouTubeLib lib, Exception error, bool wasCancelled)
        {
            // A cancelled upload is not a success, so no stale URL from an earlier upload is reported.
            bool success = error == null && !wasCancelled;

            if (success)
            {
                try
                {
                    bool includeHDTag = YouTubeUserSettings.ClipboardHDTag;
                    bool includeAutoplayTag = YouTubeUserSettings.ClipboardAutoplayTag;
                    bool includeLoopTag = YouTubeUserSettings.ClipboardLoopTag;
                    bool includeAutoFullscreenTag = YouTubeUserSettings.ClipboardFullWindow;

                    ToasterAndClipboardManager.UploadUrl = lib.GetUploadUrl(includeHDTag, includeAutoplayTag, includeLoopTag, includeAutoFullscreenTag);
                    ToasterAndClipboardManager.EmbedCode = lib.GetEmbedCode(includeHDTag, includeAutoplayTag, includeLoopTag);

                    // The bar is set to 100 percent before the handler is detached, so later
                    // progress events from the library no longer reach it.
                    UploadProgress(100.0);
                    _youTubeLibrary.UploadProgressHandler = null;

                    UiDispatcher.Invoke(new Action(ToasterAndClipboardManager.PutContentOnClipboard));
                    UiDispatcher.Invoke(new Action(delegate()
                    {
                        ToasterAndClipboardManager.ShowToaster(_statusReporter);
                    }));
                }
                catch (YouTubeLibrary.GetUrlFailedException)
                {
                    // If the URL or the embed code cannot be fetched, the outcome is reported as
                    // failed.
                    success = false;
                }
                catch (YouTubeLibrary.GetEmbedCodeFailedException)
                {
                    success = false;
                }
            }

            if (!success)
            {
                // A cancel was the user's choice, so like the cancel in BeginUpload it shows no error.
                if (!wasCancelled)
                {
                    TopMostMessageBox.Show(Properties.Resources.ERROR_UPLOAD_FAILED, Properties.Resources.ERROR_TITLE);
                }
                // Failure closes progress without a URL; success passes the upload URL to the host
                // reporter.
                UiDispatcher.Invoke(new Action(delegate()
                {
                    FinishOutputProgress(false);
                }));
            }
            else
            {
                UiDispatcher.Invoke(new Action(delegate()
                {
                    FinishOutputProgress(true, ToasterAndClipboardManager.UploadUrl);
                }));
            }

            // The host's async output is finished on both paths before the library is dropped.
            FinishAsync(success);

            _youTubeLibrary = null; // Free up resources
        }

        /// <summary>
        /// Clamps the percent to 0..100, then scales it to a fraction, e.g. 120 gives 100 and then
        /// 1.0, -5 gives 0.0, and 37.5 gives 0.375.
        /// </summary>
        void UploadProgress(double percentProgress)
        {
            percentProgress = Math.Max(Math.Min(percentProgress, 100.0), 0.0);
            double dProgress = percentProgress / 100.0;
            UiDispatcher.Invoke(new Action(delegate()
            {
                ReportOutputProgress(dProgress);
            }));
        }

        public void SignInCompleted(string authCode)
        {
            try
            {
                // The user is authenticated and ready to have resources accessed on their behalf.
                // Exchange auth code for a refresh token and an access token so that the user remains signed in
                if (!string.IsNullOrEmpty(authCode))
                {
                    // Passes the same _callbackUrl that was used to request the OAuth URL.
                    _youTubeLibrary.ExchangeCodeForToken(authCode, _callbackUrl);
                    YouTubeUserSettings.AccessToken = _youTubeLibrary.AccessToken;
                    YouTubeUserSettings.RefreshToken = _youTubeLibrary.RefreshToken;
                    YouTubeUserSettings.SaveSettings();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// These callbacks do nothing; the caller learns the outcome only through IsAuthenticated
        /// in the completion of AuthenticateAndSetCredentialsAsync.
        /// </summary>
        public void SignInFailed(AggregateException ex)
        {
        }

        public void SignInCanceled()
        {
        }

        public void SignInTimedOut()
        {
        }
    }
}
