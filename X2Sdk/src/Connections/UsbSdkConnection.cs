using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using HidLib;
using HidLib.Bth;
using NLog;
using X2Sdk.Communication;
using X2Sdk.Communication.Commands;
using X2Sdk.Communication.Files;
using X2Sdk.Communication.General;
using X2Sdk.Communication.Hid;
using X2Sdk.Exceptions;
using X2Sdk.Interfaces;

namespace X2Sdk.Connections
{
    /// <summary>
    /// The connection to a base unit.
    /// </summary>
    /// 
    /// <remarks>Use <a href="UsbDeviceFactory.html">UsbDeviceFactory</a> to create an instance of this class. Alternatively, a
    /// <a href="BtDeviceFactory.html">BtDeviceFactory</a> can also create an instance of this class, but only for USB devices.</remarks>
    public class UsbSdkConnection : ISdkConnection
    {
        /// <summary>
        /// Only stores the device. No communication happens until Open.
        /// </summary>
        internal UsbSdkConnection(ILinkDevice device)
        {
            Device = device;
        }

        /// <summary>
        /// After a normal Close the socket field is already null, so this finalizer only
        /// disconnects a socket that Close never released.
        /// </summary>
        ~UsbSdkConnection()
        {
            // Just in case, although in normal case this destructor should not be called, since we should always clean up
            if (messageSocket != null)
            {
                messageSocket.Disconnect();
            }
        }
        
        /// <summary>
        /// Gets the connection type (USB or Bluetooth).
        /// </summary>
        
        private string DeviceTypeName => Device == null ?"BT/USB":(Device is BthDevice?"Bluetooth":"USB");

        /// <summary>
        /// When this is a BthDevice, the log text in Open and DeviceTypeName change, but the
        /// protocol used is the same.
        /// </summary>
        protected readonly ILinkDevice Device;

        /// <summary>
        /// Opens the connection to the base unit. This method is required before any other methods are called. 
        /// Threads on the same dispatcher can use the connection to read and write files.
        /// 
        /// <para>Use <a href="General/DispatcherHelper.html">DispatcherHelper</a> to create a new Dispatcher.</para>
        /// </summary>
        /// <param name="dispatcher">A Dispatcher object that calls to this class will dispatch messages to.</param>
        
        public void Open(Dispatcher dispatcher)
        {
            if (dispatcher == null)
            {
                throw new ArgumentNullException("dispatcher");
            }

            // Must be set before the ready wait. IsOpen is still false at that point, so without
            // it WaitForDeviceReadyMessage would return false immediately.
            isOpening = true;

            log.Info("Attempting to connect to base unit over {0}.",DeviceTypeName);
            if (Device is BthDevice)
            {
                log.Debug("Opens for device id {0}", (Device as BthDevice).Id);  
            }
            
            // The device is not already in use by another instance of this SDK, so we know we can connect
            alreadyConnected = false;
            myDispatcher = dispatcher;
            // The socket, command queue, event handler and commands are rebuilt on each Open, so
            // nothing from a previous session is reused.
            messageSocket = new MessageSocket(Device, 541);
            var commandQueue = new CommandQueue(messageSocket);
            
            eventHandler = new BuEventHandler(commandQueue);
            commands = new BuCommands(commandQueue, eventHandler, dispatcher);
            
            // Handlers are attached before the handshake. An AlreadyConnected message or a socket
            // error during the ready wait is then already seen.
            messageSocket.SocketException += MessageSocketSocketException;
            eventHandler.AsyncFileReceived += EventHandler_AsyncFileReceived;
            eventHandler.AsyncFileProgress += EventHandler_AsyncFileProgress;
            eventHandler.AlreadyConnected += EventHandler_AlreadyConnected;
            
            bool status;
            try
            {
                // Returns false without throwing when Close runs during the wait. SetAckAndMode is
                // then skipped, IsOpen stays false and Opened is not raised.
                status = WaitForDeviceReadyMessage();
                if (status)
                {
                    SetAckAndMode();
                }
            }
            catch (Exception e)
            {
                // In case of an exception here should always be an exception because no response
                try
                {
                    // Close releases the socket and handlers created above. Its own failure is
                    // ignored so the original exception is the one reported.
                    Close();
                }
                catch (Exception ex)
                {
                    
                }
                // alreadyConnected may have been set by the event handler during the handshake,
                // and it picks the error code.
                throw new ConnectionException(this, string.Format("An exception was thrown when opening {0} connection.", DeviceTypeName), alreadyConnected ? ConnectionError.AlreadyConnected : ConnectionError.Unknown, e);
            }
            finally
            {
                // Cleared on every path so the ready wait's exit test depends on IsOpen alone from
                // here on.
                isOpening = false;
            }

            IsOpen = status && !alreadyConnected;

            // Raising any necessary events
            // Special treatment for already connected
            if (alreadyConnected)
            {
                // An already-connected unit makes Open throw even if the handshake returned true,
                // and Opened is then never raised. Close releases the socket and handlers first,
                // as on the error path above.
                Close();
                throw new ConnectionException(this, string.Format("Base unit was already connected when trying to open {0} connection.", DeviceTypeName), ConnectionError.AlreadyConnected);
            }
            else if (Opened != null)
            {
                if (status)
                {
                    // Opened is queued on the dispatcher, not run inline, so handlers run after
                    // this call has been dispatched.
                    dispatcher.BeginInvoke(DispatcherPriority.Normal, Opened, this);
                }
            }
        }

        /// <summary>
        /// Closes the connection to the base unit.
        /// </summary>
        /// <remarks>This might raise the Closed event.</remarks>
        public void Close()
        {
            // Close can be entered from Open's error path, from a socket exception on another
            // thread, and by the caller. The flag turns a second entry into a no-op while one is
            // running.
            lock(isClosingLock)
            {
                if(isClosing)
                {
                    return;
                }
                isClosing = true;
            }
            
            // StackFrame(1) is the method that called Close, logged to show which path closed the
            // connection.
            log.Info("Closing connection to base unit over {0}. (Called by " + new StackFrame(1).GetMethod().Name + ")", DeviceTypeName);

            // Removing event handlers
            if (eventHandler != null)
            {
                // Detaching here means events from this handler no longer reach this instance. A
                // later Open attaches to a fresh handler.
                eventHandler.AsyncFileReceived -= EventHandler_AsyncFileReceived;
                eventHandler.AsyncFileProgress -= EventHandler_AsyncFileProgress;
                eventHandler.AlreadyConnected -= EventHandler_AlreadyConnected;
                eventHandler = null;
            }

            // Closing message socket
            if (messageSocket != null)
            {
                // Unsubscribed before Disconnect so an exception raised while disconnecting does
                // not reach MessageSocketSocketException.
                messageSocket.SocketException -= MessageSocketSocketException;
                messageSocket.Disconnect();
                messageSocket = null;
            }

            // Raising event
            var _isOpen = IsOpen;
            IsOpen = false;
            if (Closed != null)
            {
                if (_isOpen)
                {
                    // Closed handlers finish before Close returns: run here on the dispatcher's
                    // own thread, otherwise queued and waited for (as Dispatcher.Invoke does).
                    if (myDispatcher.CheckAccess())
                    {
                        Closed(this);
                    }
                    else
                    {
                        var closedOperation = myDispatcher.BeginInvoke(DispatcherPriority.Normal, Closed, this);
                        while (closedOperation.Status == DispatcherOperationStatus.Pending || closedOperation.Status == DispatcherOperationStatus.Executing)
                        {
                            Thread.Sleep(1);
                        }
                    }
                }
            }

            // Reset so the instance can be closed again after a later Open.
            isClosing = false;

            // The already-connected error is queued after Closed, so subscribers see the
            // connection closed first.
            if (alreadyConnected && BackgroundException != null)
            {
                myDispatcher.BeginInvoke(DispatcherPriority.Normal, BackgroundException, new ConnectionException(this, string.Format("Base unit was connected to other PC", DeviceTypeName), ConnectionError.AlreadyConnected));
            }
        }
        
        // Used to prevent multiple simultaneous reads and writes
        private readonly object lockObjectRead = new object();
        /// <summary>
        /// Reads and writes have separate locks. One read and one write can run at the same time;
        /// only calls of the same kind wait for each other.
        /// </summary>
        private readonly object lockObjectWrite = new object();
        /// <summary>
        /// Protects only the test-and-set of isClosing.
        /// </summary>
        private readonly object isClosingLock = new object();
        
        /// <summary>
        /// Writes a file to the base unit. The file name and path has to be valid.
        /// </summary>
        /// <param name="fileName">The name and path of the file as it should be written.</param>
        /// <param name="fileData">The content of the file.</param>
        /// <param name="progressCallback">Optional progress callback. Use Disptacher.Invoke for synchronous operation or Dispatcher.BeginInvoke for asynchronous operation in this callback.</param>
        /// <param name="messageTimeouts">Message timeout in milliseconds.</param>
        public void WriteFile(string fileName, byte[] fileData, FileProgressEventHandler progressCallback = null, long? messageTimeouts = null)
        {
            // OnWriteProgress reads this field. It is set and cleared under the write lock, so a
            // concurrent write cannot replace it; it is cleared only when the write succeeds.
            try
            {
                lock (lockObjectWrite)
                {
                    myWriteProgressCallback = progressCallback;
                    // The file name is passed as user state, so it comes back as the first
                    // argument of the progress callback.
                    commands.WriteFile(fileName, fileData, OnWriteProgress, fileName, messageTimeouts);
                    myWriteProgressCallback = null;
                }
            }
            catch (Exception e)
            {
                // Every failure becomes FileError.WriteError, with the cause kept as the inner
                // exception.
                throw new FileException(string.Format("An exception occured while writing file {0}.", fileName), FileError.WriteError, e);
            }
            log.Debug("Wrote file {0}.", fileName);
        }

        /// <summary>
        /// Reads a file from the base unit. Throws FileException if the file does not exist or could not be read.
        /// </summary>
        /// <param name="fileName">Will read the file with the specified name and path.</param>
        /// <param name="progressCallback">Optional progress callback. Use Disptacher.Invoke for synchronous operation or Dispatcher.BeginInvoke for asynchronous operation in this callback.</param>
        /// <returns>The content of the file received from the base unit.</returns>
        public byte[] ReadFile(string fileName, FileProgressEventHandler progressCallback = null)
        {
            // The empty-file error is thrown after the try, because the generic catch would
            // otherwise rewrap it as FileError.Unknown and lose FileError.EmptyFile.
            Exception delayedException = null;
            byte[] fileData;
            try
            {
                lock (lockObjectRead)    
                {
                    myReadProgressCallback = progressCallback;
                    fileData = commands.ReadFile(fileName, OnReadProgress, fileName);
                    myReadProgressCallback = null;
                    if (fileData.Length == 0)
                    {
                        delayedException = new FileException(string.Format("The file {0} is empty.", fileName), FileError.EmptyFile);
                    }
                }
            }
            catch (IOException e)
            {
                // An IOException wrapping a ReadFileException keeps that exception's error code.
                // Any other IOException maps to ReadError.
                FileError error = FileError.ReadError;
                var readException = e.InnerException as ReadFileException;
                if (readException != null)
                {
                    error = readException.Error;
                }
                throw new FileException(string.Format("An IO exception occured while reading file {0}.", fileName), error);
            }
            catch (Exception e)
            {
                throw new FileException(string.Format("An unknown exception occured while reading file {0}.", fileName), FileError.Unknown, e);
            }

            if (delayedException != null)
            {
                throw delayedException;
            }

            return fileData;
        }

        /// <summary>
        /// Progress is queued on the dispatcher as (file name, current, max), so the callback never
        /// runs on the thread doing the transfer.
        /// </summary>
        private void OnReadProgress(ProgressEventArgs args)
        {
            if (myReadProgressCallback != null)
            {
                myDispatcher.BeginInvoke(DispatcherPriority.Normal, myReadProgressCallback, args.UserState, args.CurrentProgress, args.MaxProgress);
            }
        }

        private void OnWriteProgress(ProgressEventArgs args)
        {
            if (myWriteProgressCallback != null)
            {
                myDispatcher.BeginInvoke(DispatcherPriority.Normal, myWriteProgressCallback, args.UserState, args.CurrentProgress, args.MaxProgress);
            }
        }

        /// <summary>
        /// Files pushed by the unit go to FileReceived on the dispatcher. With no subscriber they
        /// are not passed on.
        /// </summary>
        private void EventHandler_AsyncFileReceived(object sender, AsyncFileReceivedEventArgs e)
        {
            if (FileReceived != null)
            {
                myDispatcher.BeginInvoke(DispatcherPriority.Normal, FileReceived, e.FileName, e.FileData);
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
        public string Address => Device.Address;

        /// <summary>
        /// Checks every 1000 ms up to 10 times, sending HostReady after each pause. After about 10
        /// s without a ready message it throws TimeoutException. It returns false once closing has
        /// started or Open is no longer in progress.
        /// </summary>
        private bool WaitForDeviceReadyMessage()
        {
            const int timeout = 10000;
            const int step = 1000;
            for (int i = 0; i < timeout; i += step)
            {
                if (isClosing || eventHandler == null || (!IsOpen && !isOpening))
                {
                    return false;
                }

                if (eventHandler.DeviceIsReady)
                {
                    return true;
                }
                Thread.Sleep(step);
                commands.HostReady();
            }
            throw new TimeoutException("No device ready message was received from the base unit.");
        }
        
        /// <summary>
        /// Up to 8 attempts: tries runs 0 to 7 and the eighth timeout is rethrown. Only
        /// TimeoutException is retried; other exceptions leave at once.
        /// </summary>
        private void SetAckAndMode()
        {
            // Sending SetAck causes a lot of communication errors with some unit types, so we try multiple times
            int tries = 0;
            SetAckParameters setAckParameters = new SetAckParameters(28); // 28 seconds
            do
            {
                log.Debug("Sends SetAck");
                try
                {
                    commands.SetAck(setAckParameters);
                    
                    // SetAccessMode is unsupported by units before X3, so we just ignore if it was not these supported
                    try
                    {
                        // This sits inside the retry, so a timeout here also repeats SetAck.
                        commands.SetAccessMode(new SetAccessModeParameters(SetAccessModeParameters.Offline));
                    }
                    catch (KirbyResponseErrorException)
                    {    
                    }
                }
                catch (TimeoutException)
                {
                    if (tries == 7) 
                    { 
                        throw;
                    }
                    tries++;
                    continue;
                }
                break;
            }
            while (tries <= 7);
            log.Debug("SetAck done");
        }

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
        /// Runs on whatever thread raised the socket error. Subscribers are notified via the
        /// dispatcher, then the connection is closed.
        /// </summary>
        private void MessageSocketSocketException(object sender, SocketExceptionEventArgs e)
        {
            // Raise the event BackgroundException to all subscribers (this can be raised without the main program
            // initiating a method call)
            if (BackgroundException != null)
            {
                myDispatcher.BeginInvoke(DispatcherPriority.Normal, BackgroundException, e.Exception);
            }
            Close();
        }

        /// <summary>
        /// Only records the state. Open and Close decide what to raise from it.
        /// </summary>
        private void EventHandler_AlreadyConnected()
        {
            log.Debug("AlreadyConnected");
            alreadyConnected = true;
        }

        private void EventHandler_AsyncFileProgress(object sender, FileProgressEventArgs e)
        {            
            // Only transfers that end with an exception are reported. Unlike a socket error, this
            // does not close the connection.
            if (e.Exception != null && BackgroundException != null)
            {
                myDispatcher.BeginInvoke(DispatcherPriority.Normal, BackgroundException, new FileException("A background exception was thrown during an asynchronous operation.", FileError.Unknown, e.Exception));
                log.Debug("Inner BackgroundException: " + e.Exception.Message);
            }
        }

        /// <summary>
        /// Returns true if the connection to the base unit is open.
        /// </summary>
        public bool IsOpen { get; private set; }

        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private BuCommands commands;
        private BuEventHandler eventHandler;
        private IMessageSocket messageSocket;
        private Dispatcher myDispatcher;
        private FileProgressEventHandler myReadProgressCallback;
        private FileProgressEventHandler myWriteProgressCallback;
        /// <summary>
        /// Set by the AlreadyConnected event and reset by Open. It selects the error code in Open
        /// and the extra error raised in Close.
        /// </summary>
        private bool alreadyConnected;
        /// <summary>
        /// True only while Open is waiting for the unit.
        /// </summary>
        private bool isOpening;
        private bool isClosing;
    }
} 
