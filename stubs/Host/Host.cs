// Stand-in for the screen-capture host: creates the output class, hands it a video file, an async output and
// (with --editor) a status reporter that print what they are told, then runs the message loop until the async
// output finishes. Usage: Host VIDEO [--editor]
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SNAGITLib;

class Host : ISnagItOutputHost, ISnagitStatusReporterOutput
{
    bool _started;
    bool? _succeeded;

    public string OutputFile { get; private set; }

    public void StartAsyncOutput()
    {
        Console.WriteLine("StartAsyncOutput");
        _started = true;
    }

    public void FinishAsyncOutput(bool success)
    {
        Console.WriteLine("FinishAsyncOutput " + success);
        _succeeded = success;
    }

    public void StartOutputProgress(bool showProgress, bool canCancel)
    {
        Console.WriteLine("StartOutputProgress " + showProgress + " " + canCancel);
    }

    public void ReportOutputProgress(int percent)
    {
        Console.WriteLine("ReportOutputProgress " + percent);
    }

    public void FinishOutputProgress(bool success, ref string outputUrl)
    {
        Console.WriteLine("FinishOutputProgress " + success + " " + outputUrl);
    }

    [STAThread]
    static int Main(string[] args)
    {
        var host = new Host { OutputFile = args[0] };
        var output = (ISnagItOutput)Activator.CreateInstance(Type.GetType("YouTubeOutput.YouTubeOutputPlugin, YouTubeOutput", true));
        output.Initialize(host);
        if (args.Contains("--editor"))
        {
            output.SetStatusReporter(host, true);
        }
        output.Output();

        // The loop runs until the output finishes and its windows (the toaster) have closed.
        while (host._started && (host._succeeded == null || Application.OpenForms.Count > 0))
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return host._succeeded == true ? 0 : 1;
    }
}
