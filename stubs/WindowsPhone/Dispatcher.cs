// Stand-in: the UI thread's dispatcher (runs the action at once) and the app's deployment.
using System;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        public void BeginInvoke(Action action)
        {
            action();
        }

        public void BeginInvoke(Delegate method, params object[] args)
        {
            method.DynamicInvoke(args);
        }

        public bool CheckAccess()
        {
            // Always true, whatever thread calls; Silverlight's gives false when called off the UI
            // thread.
            return true;
        }
    }
}

namespace System.Windows
{
    public class Deployment
    {
        private static readonly Deployment current = new Deployment();

        public static Deployment Current
        {
            get { return current; }
        }

        public Threading.Dispatcher Dispatcher { get; } = new Threading.Dispatcher();
    }
}
