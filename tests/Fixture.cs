/*
 * Sets up, once per test run, the state every test shares: a locally started Python service on a
 * free loopback port, environment variables pointing at that port, a browser script and a
 * temporary config folder, and a background STA thread whose message loop hosts all UI work. Tests
 * run code on that thread through Ui and UiLater. They poll with WaitFor and answer the forms it
 * shows with WaitForForm and CloseMessageBox. FakeHost records what the plugin reports through the
 * host interfaces and lets a test block until the asynchronous output finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Threading;
using SNAGITLib;
using WebUtil;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YouTubeOutput.Tests
{
    /// <summary>
    /// What the tests share, as the program joins it: the service stand-in on a free port, the browser
    /// stand-in, a UI thread running a message loop that owns YouTubeManager.UiDispatcher, and a settings
    /// folder of their own.
    /// </summary>
    static class Fixture
    {
        public const string Channel = "My Channel";
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// The GUID makes the folder new for each run, so settings and stored videos from an
        /// earlier run are never seen.
        /// </summary>
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "youtube-output-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string SettingsFile = Path.Combine(Data, "config", "YouTubeOutput", "YouTubeOutputSettingsV3.xml");
        /// <summary>
        /// Chosen once, because the service is restarted on the same port and the environment
        /// variable set in the static constructor must stay valid.
        /// </summary>
        static readonly int Port = Helpers.FindRandomPort(IPAddress.Loopback);
        static Process _service;
        /// <summary>
        /// Remembers the channel argument of the running service, so SignIn can tell when a test
        /// left it in another mode such as "--no-channel".
        /// </summary>
        static string _serviceChannel;
        static Control _ui;

        static Fixture()
        {
            Environment.SetEnvironmentVariable("YOUTUBE_SERVICE_URL", "http://127.0.0.1:" + Port);
            Environment.SetEnvironmentVariable("BROWSER", Path.Combine(Root, "stubs", "browser"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Data, "config"));
            // Creates the folder and gives its full path straight to the settings class, so saves
            // land in the same file the tests read through SettingsFile.
            YouTubeUserSettings.SettingsDirectory = Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)).FullName;
            AppDomain.CurrentDomain.DomainUnload += delegate { StopService(); };

            // The thread must not touch Fixture's statics while this initializer runs.
            var ready = new ManualResetEvent(false);
            // The thread stores into this local, not into _ui. Touching a Fixture static from the
            // thread would block until this initializer finished, while the initializer waits on
            // ready, which would deadlock both threads.
            Control ui = null;
            var uiThread = new Thread(() =>
            {
                ui = new Control();
                // Reading Handle creates the window handle on this thread; Invoke and BeginInvoke
                // need it to know which thread to marshal to.
                GC.KeepAlive(ui.Handle);
                YouTubeManager.Instance().UiDispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                // With no form given, the loop runs for the life of the process; IsBackground lets
                // the test process exit without stopping it.
                Application.Run();
            }) { IsBackground = true };
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            ready.WaitOne();
            _ui = ui;
        }

        static string FindRoot(string folder)
        {
            // Strips a trailing '/' so GetDirectoryName yields the parent folder rather than the
            // same folder minus its slash.
            return Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
        }

        /// <summary>(Re)starts the service with the given channel, keeping its data folder.</summary>
        public static void StartService(string channel = Channel)
        {
            // Ends the old process first so the new one can bind the same port; the same
            // Data/service folder is passed again, so earlier stored videos and sign-ins remain.
            StopService();
            _service = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" {1} \"{2}\" \"{3}\"",
                Path.Combine(Root, "stubs", "youtube_service.py"), Port, Path.Combine(Data, "service"), channel)) { UseShellExecute = false });
            _serviceChannel = channel;
            // Returns once a TCP connect to the port succeeds, so the first request does not race
            // the script's startup; after 30 seconds WaitFor throws TimeoutException.
            WaitFor(() =>
            {
                try
                {
                    new TcpClient("127.0.0.1", Port).Close();
                    return "up";
                }
                catch (SocketException)
                {
                    return null;
                }
            });
        }

        static void StopService()
        {
            if (_service != null && !_service.HasExited)
            {
                _service.Kill();
                _service.WaitForExit();
            }
        }

        public static string[] StoredVideos()
        {
            string folder = Path.Combine(Data, "service", "videos");
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json").Select(File.ReadAllText).ToArray() : new string[0];
        }

        public static void Ui(Action action)
        {
            _ui.Invoke(action);
        }

        public static T Ui<T>(Func<T> func)
        {
            return (T)_ui.Invoke(func);
        }

        /// <summary>Runs an action that shows a modal dialog, without waiting for it.</summary>
        public static void UiLater(Action action)
        {
            // BeginInvoke posts and returns at once, so the test thread stays free to find and
            // close the dialog while ShowDialog holds the UI thread.
            _ui.BeginInvoke(action);
        }

        public static T WaitFor<T>(Func<T> probe) where T : class
        {
            // Polls every 10 ms for up to 30 seconds; a probe that first returns non-null at about
            // 250 ms ends the loop after roughly 25 tries.
            for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(10))
            {
                try
                {
                    // An InvalidOperationException from the probe, such as OpenForms changing
                    // while it is enumerated, counts as "not yet", and polling goes on; other
                    // exceptions propagate.
                    T found = probe();
                    if (found != null)
                    {
                        return found;
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }
            throw new TimeoutException();
        }

        public static T WaitForForm<T>() where T : Form
        {
            return WaitFor(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible));
        }

        /// <summary>Presses OK on the message box that is up, as a user would, and returns its text.</summary>
        public static string CloseMessageBox()
        {
            TopMostMessageBox box = WaitForForm<TopMostMessageBox>();
            return (string)box.Invoke(new Func<string>(() =>
            {
                ((Button)box.AcceptButton).PerformClick();
                return box.messageLabel.Text;
            }));
        }

        /// <summary>Signs in from the start, through the browser stand-in, as "Sign in..." does.</summary>
        public static bool SignIn()
        {
            if (_serviceChannel != Channel)
            {
                StartService();
            }
            var signedIn = new TaskCompletionSource<bool>();
            Ui(() => YouTubeManager.Instance().AuthenticateAndSetCredentialsAsync(signedIn.SetResult));
            return signedIn.Task.Wait(TimeSpan.FromSeconds(30)) && signedIn.Task.Result;
        }

        public static string MakeVideo(int pieces)
        {
            string path = Path.Combine(Data, "video" + pieces + ".mp4");
            // Pieces of 256 KiB less 1000 bytes make the last piece partial: 3 gives 786,432 −
            // 1,000 = 785,432 bytes, with the third piece 1,000 bytes short.
            var bytes = new byte[pieces * 256 * 1024 - 1000];
            // Seeding with the piece count makes the bytes the same on every run.
            new Random(pieces).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }
    }

    /// <summary>The host's part: the video file, the async output and a status reporter that record what they get.</summary>
    class FakeHost : ISnagItOutputHost, ISnagitStatusReporterOutput
    {
        public readonly List<string> Reported = new List<string>();
        public readonly TaskCompletionSource<bool> Finished = new TaskCompletionSource<bool>();

        public string OutputFile { get; set; }

        public bool WaitForFinish()
        {
            Assert.True(Finished.Task.Wait(TimeSpan.FromSeconds(60)), "the async output did not finish");
            // The upload drops its library just after this, which the next test's sign-in must not race.
            Thread.Sleep(200);
            return Finished.Task.Result;
        }

        public void StartAsyncOutput()
        {
        }

        public void FinishAsyncOutput(bool success)
        {
            Finished.SetResult(success);
        }

        public void StartOutputProgress(bool showProgress, bool canCancel)
        {
            Reported.Add("start");
        }

        public void ReportOutputProgress(int percent)
        {
            Reported.Add(percent.ToString());
        }

        /// <summary>
        /// outputUrl is passed by ref but left unchanged; the recorded value is what the plugin
        /// passed in.
        /// </summary>
        public void FinishOutputProgress(bool success, ref string outputUrl)
        {
            Reported.Add("finish " + success + " " + outputUrl);
        }
    }
}
