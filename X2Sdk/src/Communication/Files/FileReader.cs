/*
 * Reads one file from the device synchronously: ReadFile subscribes to read events, sends the read
 * command, then polls every 25 ms until the file arrives, an error is reported, or ten seconds
 * pass without progress. The event handlers store their results in fields that the polling loop
 * checks, and the lock allows one read per instance at a time.
 */
using System;
using System.Threading;
using X2Sdk.Communication.Commands;
using X2Sdk.Communication.Hid;

namespace X2Sdk.Communication.Files
{
    internal class FileReader
    {
        private readonly BuEventHandler buEventHandler;
        private readonly BuCommands buCommands;
        private readonly object lockObject = new object();

        private byte[] receivedFileData;
        private Exception fileException;
        private DateTime timeoutTime;

        private Action<ProgressEventArgs> progressCallback;
        private object userState;

        public FileReader(BuEventHandler buEventHandler, BuCommands buCommands, Action<ProgressEventArgs> progressCallback = null, object userState = null)
        {
            this.buEventHandler = buEventHandler;
            this.buCommands = buCommands;

            this.progressCallback = progressCallback;
            this.userState = userState;
        }

        public byte[] ReadFile(string fileName, Action<ProgressEventArgs> progressCallback, object userState)
        {
            lock (lockObject)
            {
                // These are replaced before the handlers are subscribed, so the callbacks of this
                // call use these values.
                this.progressCallback = progressCallback;
                this.userState = userState;
                // This is an inactivity limit: each progress event pushes it ten seconds further,
                // so a long file times out only if the transfer stalls.
                timeoutTime = DateTime.Now.AddMilliseconds(10000);
                fileException = null;
                receivedFileData = null;

                // The handlers are subscribed before the command is sent so that an early reply is
                // not missed; the finally block unsubscribes them on every exit, including the
                // empty-file return.
                buEventHandler.ReadFileProgress += BuEventHandlerFileProgress;
                buEventHandler.FileReceived += BuEventHandlerFileReceived;

                try
                {
                    var msg = new ReadFileParameters(fileName);

                    try
                    {
                        buCommands.ReadFile(msg);
                    }
                    catch (KirbyResponseErrorException ex)
                    {
                        // A missing file yields a zero-length array; any other device error
                        // propagates.
                        if (ex.KirbyResponseMessage.ErrorCode == (byte)BuErrorCodes.FileNotFound)
                        {
                            // If file was not found on the device (error code 5) and empty file will be returned.
                            return new byte[0];
                        }
                        throw;
                    }

                    while (true)
                    {
                        if (DateTime.Now > timeoutTime)
                        {
                            throw new TimeoutException("FileReader.ReadFile timed out.");
                        }

                        if (fileException != null)
                        {
                            throw fileException;
                        }

                        if (receivedFileData != null)
                        {
                            return receivedFileData;
                        }
                        Thread.Sleep(25);
                    }
                }
                finally
                {
                    buEventHandler.ReadFileProgress -= BuEventHandlerFileProgress;
                    buEventHandler.FileReceived -= BuEventHandlerFileReceived;
                }
            }
        }

        private void BuEventHandlerFileReceived(object sender, FileReceivedEventArgs e)
        {
            receivedFileData = e.FileData;
        }

        private void BuEventHandlerFileProgress(object sender, FileProgressEventArgs e)
        {
            // Read errors arrive as progress events with Exception set, and storing it here makes
            // the polling loop throw it. Such events still reach the callback, with zero bytes.
            fileException = e.Exception;
            timeoutTime = DateTime.Now.AddMilliseconds(10000);

            if (progressCallback != null)
            {
                var progressEvent = new ProgressEventArgs(e.BytesTranceived, e.TotalBytes, userState);
                // This is posted with BeginInvoke, so the event handler does not wait for caller
                // code.
                buCommands.EventDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, progressCallback, progressEvent);
            }
        }
    }
}
