using System.Threading;
using System.Windows.Threading;

namespace X2Sdk.Utils
{
    /// <summary>
    /// Creates dispatchers for ISdkConnection.Open and base unit discovery.
    /// </summary>
    public static class DispatcherHelper
    {
        /// <summary>
        /// Starts a background thread that runs a dispatcher loop and returns its dispatcher.
        /// </summary>
        public static Dispatcher CreateDispatcher()
        {
            Dispatcher dispatcher = null;
            var created = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                dispatcher = Dispatcher.CurrentDispatcher;
                created.Set();
                // A frame of its own: Mono's Dispatcher.Run shares one frame across the process
                Dispatcher.PushFrame(new DispatcherFrame());
            })
            {
                IsBackground = true,
                Name = "DispatcherHelper"
            };
            thread.Start();
            created.WaitOne();
            return dispatcher;
        }
    }
}
