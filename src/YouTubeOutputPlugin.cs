/*
 * Host entry point. Initialize points the settings at a YouTubeOutput folder under the roaming
 * application data, loads them, and records the calling thread's dispatcher on the YouTubeManager
 * singleton. Output shows the upload dialog and, only on OK, prepares the manager and hands the
 * upload to a BackgroundWorker.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Threading;
using SNAGITLib;

namespace YouTubeOutput
{
    /// <summary>
    /// The output class that the host creates. Initialize loads the settings on the host's UI thread; Output
    /// shows the upload dialog and, on Send, starts the upload on a BackgroundWorker.
    /// </summary>
    [ComVisible(true)]
    [Guid("6C1B0E55-3F0A-4D8C-9B7E-2A9E5D4C8F21")]
    [ClassInterface(ClassInterfaceType.None)]
    public class YouTubeOutputPlugin : ISnagItOutput
    {
        ISnagItOutputHost _host;

        public void Initialize(ISnagItOutputHost host)
        {
            _host = host;
            YouTubeUserSettings.SettingsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "YouTubeOutput");
            YouTubeUserSettings.LoadSettings();
            // CurrentDispatcher belongs to the calling thread, so Initialize must run on the
            // thread that runs the message loop.
            YouTubeManager.Instance().UiDispatcher = Dispatcher.CurrentDispatcher;
        }

        public void SetStatusReporter(ISnagitStatusReporterOutput statusReporter, bool outputFromEditor)
        {
            YouTubeManager.Instance().SetStatusReporter(statusReporter, outputFromEditor);
        }

        public void Output()
        {
            using (var uploadForm = new UploadForm())
            {
                // Any result but OK returns before the host is told of any output. The form is
                // disposed either way.
                if (uploadForm.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
            }

            YouTubeManager.Instance().SetupAsync(_host);
            YouTubeManager.Instance().StartOutputProgress();
            var uploadWorker = new BackgroundWorker();
            uploadWorker.DoWork += YouTubeManager.Instance().BeginUpload;
            // The host's file path reaches BeginUpload as DoWorkEventArgs.Argument. BeginUpload
            // runs on a thread-pool thread, so Output returns at once.
            uploadWorker.RunWorkerAsync(_host.OutputFile);
        }
    }
}
