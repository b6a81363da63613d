// Stand-in: the WinRT thread pool (Windows.System.Threading): a work item runs at once on the caller's thread, as Dispatcher.BeginInvoke does here.
using Windows.Foundation;

namespace Windows.Foundation
{
    public interface IAsyncAction
    {
    }
}

namespace Windows.System.Threading
{
    public delegate void WorkItemHandler(IAsyncAction operation);

    public static class ThreadPool
    {
        private class Done : IAsyncAction
        {
        }

        public static IAsyncAction RunAsync(WorkItemHandler handler)
        {
            var action = new Done();
            handler(action);
            return action;
        }
    }
}
