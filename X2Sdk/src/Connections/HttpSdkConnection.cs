using System;
using System.Net;
using System.Threading;
using System.Windows.Threading;
using NLog;
using X2Sdk.Exceptions;
using X2Sdk.Interfaces;

namespace X2Sdk.Connections
{
    /// <summary>
    /// Represents a connection to a single base unit over HTTP.
    /// </summary>
    
    public class HttpSdkConnection : ISdkConnection
    {
        /// <summary>
        /// Creates a connection to the base unit at the specified URI.
        /// </summary>
        /// <param name="uri">The URI to connect to.</param>
        /// 
        /// <remarks>The URI has to include the IP address (or hostname) and port (normally 8080) and is formatted as http://1.2.3.4:8080.
        /// Make sure that the IP address does not begin with 0 unless the destination is some kind of localhost.</remarks>
        public HttpSdkConnection(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }
            this.uri = uri;
            // Relative paths such as "/events" and file names resolve against this base address.
            client.BaseAddress = uri.ToString();
            // Created but not started; Open starts it. A thread can be started only once, so this
            // instance supports a single Open.
            asyncThread = new Thread(AsyncThreadMain) { IsBackground = true };
        }

        /// <summary>
        /// Creates a connection with the base unit at the specified IP address.
        /// </summary>
        /// <param name="address">The IP address of the base unit.</param>
        /// 
        /// <remarks>Make sure that the IP address does not begin with 0 unless the destination is some kind of localhost.</remarks>
        public HttpSdkConnection(IPAddress address)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }
            // Port 8080 is always used with this constructor.
            uri = new Uri(string.Format("http://{0}:8080", address));
            client.BaseAddress = uri.ToString();
            asyncThread = new Thread(AsyncThreadMain) { IsBackground = true };
        }

        /// <summary>
        /// Polls "/events" while open. An empty response is skipped and requested again. The file
        /// name comes from the Location header of the same response.
        /// </summary>
        private void AsyncThreadMain()
        {
            while (IsOpen)
            {
                try
                {
                    byte[] fileData;
                    string fileName;
                    // Holding the lock across the request makes ReadFile and WriteFile wait for
                    // the current poll to finish.
                    lock(lockObject)
                    {
                        fileData = client.DownloadData("/events");
                        if (fileData.Length <= 0)
                        {
                            continue;
                        }
                        // ResponseHeaders belong to the last request on the shared client, so they
                        // are read before the lock is released.
                        fileName = client.ResponseHeaders[HttpResponseHeader.Location];
                        log.Debug("Received file {0}.", fileName);

                        // Raise event if there is any listeners
                        if (FileReceived != null)
                        {
                            dispatcher.BeginInvoke(DispatcherPriority.Normal, FileReceived, fileName, fileData);
                        }
                    }
                }
                catch(WebException)
                {
                    log.Warn("Could not read from event file, closing connection to {0}.", uri);
                    // Close aborts and joins this thread, so it is queued to the dispatcher
                    // instead of being called from here.
                    dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(Close));
                }
            }
        }

        private class TimeoutWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address);
                // Every request through this client, including the event poll, fails with
                // WebException after 5000 ms.
                request.Timeout = timeout;
                return request;
            }

            private const int timeout = 5000;
        }

        /// <summary>
        /// Opens the connection to the base unit. This method is required before any other methods are called. 
        /// Threads on the same dispatcher can use the connection to read and write files.
        /// 
        /// <para>Use <a href="General/DispatcherHelper.html">DispatcherHelper</a> to create a new Dispatcher.</para>
        /// </summary>
        /// <param name="dispatcher">A Dispatcher object that calls to this class will dispatch messages to.</param>

        public void Open(Dispatcher dispatcher)
        {
            log.Info("Attempting to connect to {0}.", uri);
            this.dispatcher = dispatcher;
            // To check that the base unit is connected to, just read a few bytes from the identity file
            try
            {
                // Reading the identity file confirms the unit answers before polling starts. The
                // content is discarded.
                ReadFile("/meta/BaseUnit/identity.xml");
                IsOpen = true;
                asyncThread.Start();
                log.Info("Connected to {0}.", uri);
            }
            catch(Exception err)
            {
                // If there is an error, pass it along
                string message = string.Format("Unable to connect to {0}: {1}.", uri, err);
                log.Error(message);
                // The cause appears only in the message text, not as an inner exception.
                throw new ConnectionException(this, message, ConnectionError.Unknown);
            }

            if (Opened != null)
            {
                dispatcher.BeginInvoke(DispatcherPriority.Normal, Opened, this);
            }
        }

        /// <summary>
        /// Closes the connection to the base unit.
        /// </summary>
        /// <remarks>This might raise the Closed event.</remarks>
        public void Close()
        {
            // Cleared first so the poll loop stops at its next check.
            IsOpen = false;
            log.Info("Closing connection to {0}.", uri);
            // Abort interrupts a poll in progress. Join waits for the thread to end before Closed
            // is raised; a thread that never started (Open not called or failed) is not joined.
            asyncThread.Abort();
            if (asyncThread.IsAlive)
            {
                asyncThread.Join();
            }
            if (Closed != null && dispatcher != null)
            {
                // Raised on every Close after Open was called, whether or not the connection was open.
                dispatcher.BeginInvoke(DispatcherPriority.Normal, Closed, this);
            }
        }

        /// <summary>
        /// Writes a file to the base unit. The file name and path has to be valid.
        /// </summary>
        /// <param name="fileName">The name and path of the file as it should be written.</param>
        /// <param name="fileData">The content of the file.</param>
        /// <param name="progressCallback">Optional progress callback. Use Disptacher.Invoke for synchronous operation or Dispatcher.BeginInvoke for asynchronous operation in this callback.</param>
        /// <param name="messageTimeouts">Message timeout (not used).</param>
        public void WriteFile(string fileName, byte[] fileData, FileProgressEventHandler progressCallback = null, long? messageTimeouts = null)
        {
            // HTTP gives no partial progress, so progress is reported as 0 of length before the
            // upload and length of length after.
            if (progressCallback != null)
            {
                dispatcher.BeginInvoke(DispatcherPriority.Normal, progressCallback, fileName, 0, fileData.Length);
            }
            try
            {
                lock (lockObject)
                {
                    // With a string address, WebClient.UploadData sends a POST.
                    client.UploadData(fileName, fileData);
                }
            }
            catch (WebException e)
            {
                string message = string.Format("An unknown error occured when writing {0}.", fileName);
                log.Error(message);
                throw new FileException(message, FileError.Unknown, e);
            }
            log.Debug("Wrote file {0}.", fileName);
            if (progressCallback != null)
            {
                dispatcher.BeginInvoke(DispatcherPriority.Normal, progressCallback, fileName, fileData.Length, fileData.Length);
            }
        }

        /// <summary>
        /// Reads a file from the base unit. Throws FileException if the file does not exist or could not be read.
        /// </summary>
        /// <param name="fileName">Will read the file with the specified name and path.</param>
        /// <param name="progressCallback">Optional progress callback. Use Disptacher.Invoke for synchronous operation or Dispatcher.BeginInvoke for asynchronous operation in this callback.</param>
        /// <returns>The content of the file received from the base unit.</returns>
        public byte[] ReadFile(string fileName, FileProgressEventHandler progressCallback = null)
        {
            byte[] fileData;
            if (progressCallback != null)
            {
                // Reads use a fixed 0 to 100 scale, since the size is unknown until the download
                // ends.
                dispatcher.BeginInvoke(DispatcherPriority.Normal, progressCallback, fileName, 0, 100);
            }
            try
            {
                lock(lockObject)
                {
                    fileData = client.DownloadData(fileName);
                    log.Debug("Read file {0}.", fileName);
                    if (progressCallback != null)
                    {
                        dispatcher.BeginInvoke(DispatcherPriority.Normal, progressCallback, fileName, 100, 100);
                    }
                    return fileData;
                }
            }
            catch (WebException e)
            {
                string message = string.Format("An error occured reading {0}.", fileName);
                log.Error(message);
                throw new FileException(message, FileError.Unknown, e);
            }
        }

        /// <summary>
        /// Event that is raised whenever a file is asynchronously received.
        /// </summary>
        public event FileReceivedEventHandler FileReceived;

        /// <summary>
        /// Event that is raised when the connection is successfully opened.
        /// </summary>
        public event Action<ISdkConnection> Opened;

        /// <summary>
        /// Event that is raised when the connection is closed.
        /// </summary>
        public event Action<ISdkConnection> Closed;

        /// <summary>
        /// The name of the connection. Base unit-identifier for USB and IP-address for HTTP.
        /// </summary>
        public string Address => uri?.ToString();

        /// <summary>
        /// Event that is raised when an exception is thrown on a background thread, i.e. is not thrown on the same thread
        /// as method calls are called on. This will also close the connection.
        /// </summary>
        /// <remarks>
        /// This event can be triggered even if the methods called by the caller did not throw an exception, but only
        /// if it was a background exception thrown from an asynchronous operation, e.g. to receive an async file. This is
        /// caused by the host being disconnected or the host application being closed.
        /// </remarks>
        public event Action<Exception> BackgroundException;

        /// <summary>
        /// Returns true if the connection to the base unit is open.
        /// </summary>
        public bool IsOpen { get; private set; }

        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private readonly Uri uri;
        private readonly WebClient client = new TimeoutWebClient();
        private readonly Thread asyncThread;

        private Dispatcher dispatcher;

        /// <summary>
        /// One lock serializes every request, because a single WebClient cannot run two operations
        /// at once.
        /// </summary>
        private readonly object lockObject = new object();
    }
}
