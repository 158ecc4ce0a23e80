// Stand-in for WindowsBase's System.Windows.Threading.Dispatcher, compiled in off Windows because Mono's throws
// NotImplementedException from Invoke. It runs delegates on the thread that created it through a Windows
// Forms control; that thread must run a message loop.
using System.Windows.Forms;

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        [ThreadStatic]
        static Dispatcher _currentDispatcher;
        readonly Control _control = new Control();

        Dispatcher()
        {
            // Reading Handle creates the control's window, which Invoke needs.
            GC.KeepAlive(_control.Handle);
        }

        public static Dispatcher CurrentDispatcher
        {
            get { return _currentDispatcher ?? (_currentDispatcher = new Dispatcher()); }
        }

        public object Invoke(Delegate method, params object[] args)
        {
            return _control.Invoke(method, args);
        }
    }
}
