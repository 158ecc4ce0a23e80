// Stand-in for WebUtil, the maker's web utility library: a loopback listener that receives the OAuth redirect,
// and the browser launch. Only the members that the plug-in calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using WebUtil;
using WebUtil.Interfaces;

namespace WebUtil.Interfaces
{
    public interface IAuthorizationCallback
    {
        void SignInCompleted(string authCode);
        void SignInFailed(AggregateException ex);
        void SignInCanceled();
        void SignInTimedOut();
    }
}

namespace WebUtil
{
    public static class Helpers
    {
        public static int FindRandomPort(IPAddress address)
        {
            var listener = new TcpListener(address, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Opens the user's browser. Process.Start of a URL fails under Mono, so elsewhere than Windows
        /// xdg-open is run, which honours $BROWSER.
        /// </summary>
        public static void OpenBrowser(string url)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                Process.Start(url);
            }
            else
            {
                Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false });
            }
        }
    }
}

// Outside the WebUtil namespace: the plug-in imports both System.Net and WebUtil, and a global type is found
// before System.Net.Authorization.
public class Authorization
{
    public enum ResponseType { Success, Error, NoPermission }

    static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

    readonly IAuthorizationCallback _callback;
    readonly IPEndPoint _endpoint;

    public Authorization(IAuthorizationCallback callback, IPEndPoint endpoint)
    {
        _callback = callback;
        _endpoint = endpoint;
    }

    /// <summary>The raw HTTP reply that the browser gets for each outcome.</summary>
    public Func<ResponseType, string> GetResponseHtml { get; set; }

    /// <summary>
    /// Listens on the endpoint, opens the browser at uri and waits for the browser's request to the
    /// callback address; the task ends after the callback has run.
    /// </summary>
    public Task SignInAsync(Uri uri)
    {
        return Task.Run(() =>
        {
            var listener = new TcpListener(_endpoint);
            listener.Start();
            try
            {
                Helpers.OpenBrowser(uri.AbsoluteUri);
                Task<TcpClient> accept = listener.AcceptTcpClientAsync();
                if (!accept.Wait(SignInTimeout))
                {
                    _callback.SignInTimedOut();
                    return;
                }
                using (TcpClient client = accept.Result)
                {
                    HandleRedirect(client.GetStream());
                }
            }
            catch (Exception ex)
            {
                _callback.SignInFailed(new AggregateException(ex));
            }
            finally
            {
                listener.Stop();
            }
        });
    }

    void HandleRedirect(Stream stream)
    {
        var reader = new StreamReader(stream, Encoding.ASCII);
        // "GET /?code=...&state=... HTTP/1.1", then headers up to a blank line.
        string target = reader.ReadLine().Split(' ')[1];
        while (!string.IsNullOrEmpty(reader.ReadLine()))
        {
        }

        Dictionary<string, string> query = new Uri(new Uri("http://localhost"), target).Query.TrimStart('?')
            .Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));

        string code, error;
        query.TryGetValue("code", out code);
        query.TryGetValue("error", out error);
        ResponseType type = code != null ? ResponseType.Success
                          : error == "access_denied" ? ResponseType.NoPermission
                          : ResponseType.Error;

        byte[] reply = Encoding.UTF8.GetBytes(GetResponseHtml?.Invoke(type) ?? string.Empty);
        stream.Write(reply, 0, reply.Length);
        stream.Close();

        switch (type)
        {
            case ResponseType.Success:
                _callback.SignInCompleted(code);
                break;
            case ResponseType.NoPermission:
                _callback.SignInCanceled();
                break;
            default:
                _callback.SignInFailed(new AggregateException(new WebException(error ?? "No code in the redirect")));
                break;
        }
    }
}
