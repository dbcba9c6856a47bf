 using System;
using X2Sdk.Communication.Commands;
using X2Sdk.Communication.General;

#pragma warning disable 67

namespace X2Sdk.Communication.Files
{
    /// <summary>
    /// Wrapper class for events arrivin from the device.
    /// </summary>
    internal class BuEventHandler
    {
        #region Event handling

        /// <summary>
        /// Both handlers live as long as this wrapper; their events are forwarded so callers only
        /// subscribe here.
        /// </summary>
        private readonly ReadFileHandler readFileHandler;
        private readonly AsyncFileHandler asyncFileHandler;

        /// <summary>
        /// Occurs when a file has been transfered from the device (by the application triggered)
        /// </summary>
        public event EventHandler<FileReceivedEventArgs> FileReceived;

        /// <summary>
        /// Occurs when the read file progress has changed.
        /// </summary>
        public event EventHandler<FileProgressEventArgs> ReadFileProgress;

        /// <summary>
        /// Occurs when a file has been transfered from the device (caused by pressing a button on the device)
        /// </summary>
        public event EventHandler<AsyncFileReceivedEventArgs> AsyncFileReceived;

        /// <summary>
        /// Occurs when the async file progress has changed.
        /// </summary>
        public event EventHandler<FileProgressEventArgs> AsyncFileProgress;

        /// <summary>
        /// Occurs when a host was already connected while a new host is trying to connect 
        /// </summary>
        public event Action AlreadyConnected;

        #endregion

        /// <summary>
        /// True if the device is ready for communication. 
        /// </summary>
        public bool DeviceIsReady { get; private set; }

        /// <summary>
        /// Creates a new bu event handler, registering for the correspondig events
        /// </summary>
        /// <param name="commandQueue">The command queue where to register for the unknown messages.</param>
        public BuEventHandler(CommandQueue commandQueue)
        {
            readFileHandler = new ReadFileHandler();
            asyncFileHandler = new AsyncFileHandler();

            // Every non-echoed message from the queue arrives here, including replies that also
            // complete a pending command.
            commandQueue.MessageReceived += CommandQueueMessageReceived;
            readFileHandler.FileReceived += ReadFileHandlerFileReceived;
            readFileHandler.ReadFileProgress += ReadFileHandlerReadFileProgress;
            asyncFileHandler.AsyncFileReceived += AsyncFileHandlerAsyncFileReceived;
            asyncFileHandler.AsyncFileProgress += AsyncFileHandlerAsyncFileProgress;
        }

        /// <summary>
        /// Handlers are re-raised with this wrapper as sender, not the inner handler.
        /// </summary>
        private void ReadFileHandlerFileReceived(object sender, FileReceivedEventArgs e)
        {
            if (FileReceived != null)
            {
                FileReceived(this, e);
            }
        }

        private void ReadFileHandlerReadFileProgress(object sender, FileProgressEventArgs e)
        {
            if (ReadFileProgress != null)
            {
                ReadFileProgress(this, e);
            }
        }

        private void AsyncFileHandlerAsyncFileReceived(object sender, AsyncFileReceivedEventArgs e)
        {
            if (AsyncFileReceived != null)
            {
                AsyncFileReceived(this, e);
            }
        }

        private void AsyncFileHandlerAsyncFileProgress(object sender, FileProgressEventArgs e)
        {
            if (AsyncFileProgress != null)
            {
                AsyncFileProgress(this, e);
            }
        }
        
        /// <summary>
        /// Dispatches device messages by key; keys not listed in the switch are ignored without
        /// error.
        /// </summary>
        private void CommandQueueMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            var msg = e.Message;
            // The key is assumed to be a value that converts to BuCommandIds; a key of another
            // boxed type throws InvalidCastException here.
            var buCommandId = (BuCommandIds) msg.Key;

            switch (buCommandId)
            {
                    #region File reception (buCommandId = BuCommandIds.StartOfFile)

                // StartOfFile, FileData and EndOfFile must arrive in that order; the read handler
                // reports out-of-order data through its progress event.
                case BuCommandIds.StartOfFile:
                    readFileHandler.OnStartOfFile(msg);
                    break;
                case BuCommandIds.FileData:
                    readFileHandler.OnFileData(msg);
                    break;
                case BuCommandIds.EndOfFile:
                    readFileHandler.OnEndOfFile(msg);
                    break;

                    #endregion

                    #region Async file reception (buCommandId = BuCommandIds.AsyncStartOfFile)

                // Device-initiated transfers use a separate handler, so they do not disturb a read
                // the application started.
                case BuCommandIds.AsyncStartOfFile:
                    asyncFileHandler.OnStartOfFile(msg);
                    break;
                case BuCommandIds.AsyncFileData:
                    asyncFileHandler.OnFileData(msg);
                    break;
                case BuCommandIds.AsyncEndOfFile:
                    asyncFileHandler.OnEndOfFile(msg);
                    break;

                    #endregion

                    #region Message handling (buCommandId = BuCommandIds.LinkedOther)
                    
                case BuCommandIds.LinkedOther:
                    if (AlreadyConnected != null)
                    {
                        AlreadyConnected();
                    }
                    break;

                #endregion

                // Device is ready to communicate.
                case BuCommandIds.DeviceReady:
                    // Once set, this flag is never cleared by this class.
                    DeviceIsReady = true;
                    break;

                // These keys are replies to commands sent by the host; they are matched in the
                // command queue, so nothing more is done here.
                case BuCommandIds.OpenWrite:
                    break;
                case BuCommandIds.WriteNext:
                    break;
                case BuCommandIds.CloseFile:
                    break;

                case BuCommandIds.HostReady:
                    break;
            }
        }
    }
}
