using System;
using System.Threading;
using NLog;
using X2Sdk.Exceptions;
using X2Sdk.Interfaces;
using X2Sdk.Translators;

namespace X2Sdk.Connections
{
    /// <summary>
    /// Helper class to signal keep alive to base unit. To use this class, create an object, start the background
    /// signalling using Start() and terminate it with a call to Stop().
    /// </summary>
    public class KeepAlive
    {
        /// <summary>
        /// Creates a new object to signal keep alive messages to the specified connection.
        /// </summary>
        /// <param name="connection">The connection where keep alive should be signalled.</param>
        public KeepAlive(ISdkConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            this.connection = connection;
        }

        /// <summary>
        /// Returns true if keep alive is running, i.e. Start() has been called and Stop() has not been called.
        /// </summary>
        public bool IsRunning => thread != null;

        /// <summary>
        /// Starts a background thread that regularly sends keep alive messages to the base unit, a bit before the
        /// timeout occurs.
        /// </summary>
        /// <param name="timeout">
        /// A time span; the background thread sends keep alive messages at intervals so that not even one is missed at
        /// the timeout. </param>
        public void Start(TimeSpan timeout)
        {
            // Start may be called only once until Stop.
            if (thread != null)
            {
                throw new InvalidOperationException("Keep alive is already running.");
            }
            this.timeout = timeout;
            // The message is encoded once. A different timeout needs Stop and Start.
            keepAliveMessage = translator.WriteBytes(timeout);
            thread = new Thread(ThreadMain) {IsBackground = true};
            thread.Start();
            log.Info("Keep alive thread is running with a timeout of {0}.", timeout);
        }

        /// <summary>
        /// Stops the background thread that signals keep alive to the base unit. It also sends a message that stops
        /// further keep alive signalling from the base unit.
        /// </summary>
        public void Stop()
        {
            if (thread == null)
            {
                throw new InvalidOperationException("Keep alive is not running.");
            }

            log.Info("Stopping keep alive thread and sending final keep alive message.");
            
            // Forcefully stop and join the background thread
            thread.Abort();
            // Joined before clearing the field, so a following Start cannot overlap the old
            // thread.
            thread.Join();
            thread = null;

            // Send a final negative timespan
            try
            {
                // A negative time span is the final message. Only FileException is ignored; other
                // exceptions reach the caller.
                connection.WriteFile(filePath, translator.WriteBytes(TimeSpan.FromSeconds(-1)));
            }
            catch (FileException)
            {
                // Error sending final keep alive signalling; just ignore it
            }
        }

        /// <summary>
        /// The interval is (timeout - 5 s) / 3, or timeout / 3 for 5 s or less. For example, 35 s
        /// gives 10000 ms and 3 s gives 1000 ms. The cast to int drops fractions.
        /// </summary>
        private void ThreadMain()
        {
            while (true)
            {
                // Keep alive signalling needs to occur when there is 5 seconds remaining on the timeout, so that
                // keep alive works even if there is some kind of communication problem for a while.
                // Also, sometimes a keep alive packet is dropped, so it is safer to send more frequent messages, just a
                // few before the final timeout, as long as it does not drain the
                // battery, so let's sent keep alive three times before it may time out
                double timeoutMilliseconds;
                if (timeout.TotalSeconds > 5)
                {
                    timeoutMilliseconds = (timeout.TotalMilliseconds - 5 * 1000) / 3.0;
                }
                else
                {
                    timeoutMilliseconds = timeout.TotalMilliseconds / 3.0;
                }
                Thread.Sleep((int) timeoutMilliseconds);
                SendKeepAlive(keepAliveMessage);
            }
        }

        private void SendKeepAlive(byte[] message)
        {
            // Up to 5 attempts with a 1000 ms message timeout and a 3 s pause after each failure.
            // After the last failure nothing is sent until the next interval. Only FileException
            // is retried.
            for (int retries = 0; retries < 5; retries++)
            {
                try
                {
                    connection.WriteFile(filePath, message, null, 1000);
                }
                catch (FileException e)
                {
                    log.Error("FileException thrown during keep alive signalling: {0}.", e);
                    Thread.Sleep(3000);
                    continue;
                }
                break;
            }
        }

        private readonly ISdkConnection connection;
        private const string filePath = "/keepalive.xml";
        private Thread thread;
        private TimeSpan timeout;
        private byte[] keepAliveMessage;
        private readonly KeepAliveTranslator translator = new KeepAliveTranslator();
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
    }
} 
