// Stand-in for SNAGITLib, the screen-capture host's type library: only the members that the plug-in and the
// host stand-in call. The real library comes with the host.
namespace SNAGITLib
{
    public interface ISnagItAsyncOutput
    {
        void StartAsyncOutput();
        void FinishAsyncOutput(bool success);
    }

    public interface ISnagitStatusReporterOutput
    {
        void StartOutputProgress(bool showProgress, bool canCancel);
        void ReportOutputProgress(int percent);
        void FinishOutputProgress(bool success, ref string outputUrl);
    }

    /// <summary>The host object handed to an output: the file to send and the async output.</summary>
    public interface ISnagItOutputHost : ISnagItAsyncOutput
    {
        string OutputFile { get; }
    }

    /// <summary>What the host calls on an output class that it has created.</summary>
    public interface ISnagItOutput
    {
        void Initialize(ISnagItOutputHost host);
        void SetStatusReporter(ISnagitStatusReporterOutput statusReporter, bool outputFromEditor);
        void Output();
    }
}
