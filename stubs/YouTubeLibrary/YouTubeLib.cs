// Stand-in for YouTubeLibrary, the maker's YouTube client library: an HTTP client of Google's OAuth 2.0
// endpoints and the YouTube Data API v3, with only the members that the plug-in calls. The environment
// variable YOUTUBE_SERVICE_URL, when set, replaces Google's addresses with one base address (the service
// stand-in in stubs/youtube_service.py).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;

namespace YouTubeLibrary
{
    public enum Privacy { Public, Unlisted, Private }

    public class AuthenticationFailedException : Exception { }
    public class GetUrlFailedException : Exception { }
    public class GetEmbedCodeFailedException : Exception { }

    public class UploadFailedException : Exception
    {
        public UploadFailedException(Exception inner) : base(inner.Message, inner) { }
    }

    public class YouTubeLib
    {
        public delegate void UploadProgress(double percentProgress);
        public delegate void UploadCompleted(YouTubeLib lib, Exception error, bool wasCancelled);

        /// <summary>Called with the percent sent after each piece of an upload.</summary>
        public UploadProgress UploadProgressHandler;
        public UploadCompleted UploadCompletedHandler;

        const int UploadPieceSize = 256 * 1024;
        const string Scopes = "https://www.googleapis.com/auth/youtube.upload https://www.googleapis.com/auth/youtube.readonly";

        static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        readonly string _clientId;
        readonly string _clientSecret;
        volatile bool _cancelRequested;
        string _videoId;

        public YouTubeLib(string applicationName, string clientId, string clientSecret)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
        }

        public string AccessToken { get; private set; }
        public string RefreshToken { get; private set; }
        public bool IsAuthenticated { get; private set; }

        static string Url(string googleBase, string path)
        {
            string service = Environment.GetEnvironmentVariable("YOUTUBE_SERVICE_URL");
            return (string.IsNullOrEmpty(service) ? googleBase : service.TrimEnd('/')) + path;
        }

        public string GetOAuthUrl(string callbackUrl)
        {
            return Url("https://accounts.google.com", "/o/oauth2/v2/auth") + "?" + Form(
                "client_id", _clientId, "redirect_uri", callbackUrl, "response_type", "code",
                "scope", Scopes, "access_type", "offline", "prompt", "consent");
        }

        public void ExchangeCodeForToken(string code, string callbackUrl)
        {
            JObject token = PostForm("/token", "grant_type", "authorization_code", "code", code, "redirect_uri", callbackUrl);
            AccessToken = (string)token["access_token"];
            RefreshToken = (string)token["refresh_token"];
            IsAuthenticated = true;
        }

        /// <summary>
        /// Checks the tokens with the service and refreshes the access token when the service refuses it.
        /// </summary>
        public bool AuthenticateUser(string accessToken, string refreshToken)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            IsAuthenticated = false;
            if (string.IsNullOrEmpty(accessToken) && string.IsNullOrEmpty(refreshToken))
            {
                return false;
            }
            try
            {
                try
                {
                    GetChannels();
                }
                catch (AuthenticationFailedException)
                {
                    AccessToken = (string)PostForm("/token", "grant_type", "refresh_token", "refresh_token", refreshToken)["access_token"];
                    GetChannels();
                }
                IsAuthenticated = true;
            }
            catch (Exception)
            {
            }
            return IsAuthenticated;
        }

        public void ClearAuthentication()
        {
            try
            {
                PostForm("/revoke", "token", RefreshToken);
            }
            catch (Exception)
            {
            }
            AccessToken = null;
            RefreshToken = null;
            IsAuthenticated = false;
        }

        public string GetUserName()
        {
            return (string)GetChannels()[0]["snippet"]["title"];
        }

        public bool IsUnlinkedAccount()
        {
            return !GetChannels().Any();
        }

        public List<KeyValuePair<string, string>> GetCategories()
        {
            return GetJson(Url("https://www.googleapis.com", "/youtube/v3/videoCategories?part=snippet&regionCode=US"))["items"]
                .Where(c => (bool)c["snippet"]["assignable"])
                .Select(c => new KeyValuePair<string, string>((string)c["id"], (string)c["snippet"]["title"]))
                .ToList();
        }

        /// <summary>
        /// Opens a resumable upload session with the metadata, then sends the file in pieces; blocks until the
        /// upload ends.
        /// </summary>
        public void UploadVideo(string path, string title, string description, string keywords, string category,
                                Privacy privacy, string contentType)
        {
            if (!IsAuthenticated)
            {
                throw new ArgumentNullException("AccessToken", "The user is not authenticated.");
            }
            try
            {
                byte[] video = File.ReadAllBytes(path);
                var metadata = new JObject(
                    new JProperty("snippet", new JObject(
                        new JProperty("title", title),
                        new JProperty("description", description),
                        new JProperty("tags", new JArray((keywords ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(k => k.Trim()))),
                        new JProperty("categoryId", category))),
                    new JProperty("status", new JObject(new JProperty("privacyStatus", privacy.ToString().ToLowerInvariant()))));
                var open = new HttpRequestMessage(HttpMethod.Post, Url("https://www.googleapis.com", "/upload/youtube/v3/videos?uploadType=resumable&part=snippet,status"))
                {
                    Content = new StringContent(metadata.ToString(), Encoding.UTF8, "application/json")
                };
                open.Headers.Add("X-Upload-Content-Type", contentType);
                open.Headers.Add("X-Upload-Content-Length", video.Length.ToString());
                Uri session = Send(open).Headers.Location;

                for (int sent = 0; _videoId == null;)
                {
                    if (_cancelRequested)
                    {
                        throw new OperationCanceledException();
                    }
                    int length = Math.Min(UploadPieceSize, video.Length - sent);
                    var piece = new HttpRequestMessage(HttpMethod.Put, session) { Content = new ByteArrayContent(video, sent, length) };
                    piece.Content.Headers.ContentRange = new ContentRangeHeaderValue(sent, sent + length - 1, video.Length);
                    HttpResponseMessage response = Send(piece);
                    sent += length;
                    if ((int)response.StatusCode != 308)
                    {
                        _videoId = (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["id"];
                    }
                    UploadProgressHandler?.Invoke(100.0 * sent / video.Length);
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException || ex is AuthenticationFailedException))
            {
                throw new UploadFailedException(ex);
            }
            UploadCompletedHandler?.Invoke(this, null, false);
        }

        public void CancelUpload()
        {
            _cancelRequested = true;
        }

        public string GetUploadUrl(bool hd, bool autoplay, bool loop, bool fullscreen)
        {
            if (_videoId == null)
            {
                throw new GetUrlFailedException();
            }
            return "https://www.youtube.com/watch?v=" + _videoId + Tags(hd, autoplay, loop, fullscreen);
        }

        public string GetEmbedCode(bool hd, bool autoplay, bool loop)
        {
            if (_videoId == null)
            {
                throw new GetEmbedCodeFailedException();
            }
            // The loop player parameter works for one video only when that video is also its playlist.
            string tags = Tags(hd, autoplay, loop, false) + (loop ? "&playlist=" + _videoId : string.Empty);
            return string.Format("<iframe width=\"560\" height=\"315\" src=\"https://www.youtube.com/embed/{0}{1}\" frameborder=\"0\" allowfullscreen></iframe>",
                                 _videoId, tags.Length > 0 ? "?" + tags.Substring(1) : string.Empty);
        }

        static string Tags(bool hd, bool autoplay, bool loop, bool fullscreen)
        {
            return (hd ? "&vq=hd720" : string.Empty) + (autoplay ? "&autoplay=1" : string.Empty)
                 + (loop ? "&loop=1" : string.Empty) + (fullscreen ? "&fs=1" : string.Empty);
        }

        static string Form(params string[] pairs)
        {
            var form = new StringBuilder();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                form.Append(i == 0 ? string.Empty : "&").Append(pairs[i]).Append('=').Append(Uri.EscapeDataString(pairs[i + 1] ?? string.Empty));
            }
            return form.ToString();
        }

        /// <summary>Posts a form with the client's credentials to Google's OAuth endpoint at path.</summary>
        JObject PostForm(string path, params string[] pairs)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Url("https://oauth2.googleapis.com", path))
            {
                Content = new StringContent(Form(pairs.Concat(new[] { "client_id", _clientId, "client_secret", _clientSecret }).ToArray()),
                                            Encoding.ASCII, "application/x-www-form-urlencoded")
            };
            return JObject.Parse(Send(request).Content.ReadAsStringAsync().Result);
        }

        JToken GetChannels()
        {
            return GetJson(Url("https://www.googleapis.com", "/youtube/v3/channels?part=snippet&mine=true"))["items"];
        }

        JObject GetJson(string url)
        {
            return JObject.Parse(Send(new HttpRequestMessage(HttpMethod.Get, url)).Content.ReadAsStringAsync().Result);
        }

        /// <summary>Sends with the access token; a refused token throws AuthenticationFailedException.</summary>
        HttpResponseMessage Send(HttpRequestMessage request)
        {
            if (!string.IsNullOrEmpty(AccessToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            }
            HttpResponseMessage response = Client.SendAsync(request).Result;
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new AuthenticationFailedException();
            }
            if ((int)response.StatusCode >= 400)
            {
                throw new WebException(string.Format("{0} {1}: {2}", request.Method, request.RequestUri.AbsolutePath, response.StatusCode));
            }
            return response;
        }
    }
}
