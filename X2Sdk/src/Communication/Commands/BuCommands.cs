/*
 * Gives typed methods for the device's commands on top of KirbyCommands, each sending a command id
 * plus a parameters object through the shared CommandQueue, and builds higher-level file transfer
 * on top of them. Writing is handed to a FileWriter and reading to a FileReader, both given this
 * object so their own commands go out through these methods. WriteFile recovers once from a Busy
 * error response by closing any open file and retrying. WriteFileAndVerify reads the written file
 * back and compares it byte for byte. Progress reported by the writer is re-raised as this
 * object's WriteFileProgress event.
 */
using System;
using System.Linq;
using NLog;
using X2Sdk.Communication.Files;
using X2Sdk.Communication.General;
using X2Sdk.Communication.Hid;
using System.Windows.Threading;

namespace X2Sdk.Communication.Commands
{
    internal class BuCommands : KirbyCommands
    {
        /// <summary>
        /// Timeout for synchronous commands unless a caller passes its own; shortTimeout is used
        /// only by SetAck and SetAccessMode.
        /// </summary>
        private const long defaultTimeout = 10000;
        private const long shortTimeout = 2000;
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private readonly FileWriter fileWriter;
        private readonly FileReader fileReader;

        public BuCommands(CommandQueue commandQueue, BuEventHandler buEventHandler, 
            Dispatcher eventDispatcher)
            : base(commandQueue, typeof (BuErrorCodes))
        {
            EventDispatcher = eventDispatcher;
            // The writer gets the link device from the queue's socket, and this object so it can
            // send its commands through the methods below.
            fileWriter = new FileWriter(commandQueue.MessageSocket.LinkDevice, this);
            fileReader = new FileReader(buEventHandler, this, null, null);
            // Subscribed once here, so every write progress report from the writer is forwarded
            // for the life of this object.
            fileWriter.WriteFileProgress += FileWriterWriteFileProgress;
        }

        public Dispatcher EventDispatcher { get; private set; }

        #region Events

        public event EventHandler<FileProgressEventArgs> WriteFileProgress;


        #endregion


        #region Commands

        /// <summary>
        /// Sends only the read request and waits for the response; the file contents are collected
        /// by the ReadFile(string, ...) overload through fileReader.
        /// </summary>
        public void ReadFile(ReadFileParameters readFileParameters)
        {
            SendSyncedCommand(514, readFileParameters, defaultTimeout);
        }

        public void OpenWrite(OpenWriteParameters openWriteParameters, long openFileTimeout = defaultTimeout)
        {
            // Callers can lengthen the wait for the open response through openFileTimeout; it
            // defaults to defaultTimeout.
            SendSyncedCommand((ushort)BuCommandIds.OpenWrite, openWriteParameters, openFileTimeout);
        }

        public void WriteNext(WriteNextParameters writeNextParameters)
        {
            // Posted without waiting for a response, so an error code from the device for a chunk
            // is not checked here.
            SendAsyncCommand((ushort)BuCommandIds.WriteNext, writeNextParameters);
        }

        public void CloseFile(CloseFileParameters closeFileParameters, long closeFileTimeout = 180000)
        {
            // The default wait of 180000 is far longer than the 10000 used for other commands; the
            // Busy recovery in WriteFile passes 1000 instead.
            SendSyncedCommand((ushort)BuCommandIds.CloseFile, closeFileParameters, closeFileTimeout);
        }

        public void SetAck(SetAckParameters setAckParameters)
        {
            SendSyncedCommand(538, setAckParameters, shortTimeout);
        }

        public void SetAccessMode(SetAccessModeParameters setAccessModeParameters)
        {
            SendSyncedCommand(756, setAccessModeParameters, shortTimeout);
        }

        public VersionParameters GetVersion()
        {
            // The request carries only the command id, because null parameters add no bytes; the
            // response body is parsed into a new VersionParameters.
            return GetParameters<VersionParameters>(513, null, defaultTimeout);
        }

        public void HostReady()
        {
            // Posted without waiting, like WriteNext, so no response or error code is checked.
            SendAsyncCommand((ushort)BuCommandIds.HostReady, null);
        }

        public void ProbeMode(ProbeModeParameters parameters)
        {
            SendSyncedCommand(530, parameters, defaultTimeout);
        }

        #endregion

        #region Help methods

        public void WriteFile(string fileName, byte[] fileData, Action<ProgressEventArgs> progressCallback = null, 
            object userState = null,
            long? messageTimeouts = null)
        {
            try
            {
                fileWriter.WriteFile(fileName, fileData, progressCallback, userState, messageTimeouts);
            }
            catch (KirbyResponseErrorException ex)
            {
                // Only a Busy error code gets the recovery path; any other
                // KirbyResponseErrorException is rethrown unchanged, and the sibling catch below
                // does not wrap it.
                if (ex.KirbyResponseMessage.ErrorCode == (byte)BuErrorCodes.Busy)
                {
                    try
                    {
                        // make sure any open file on BU is closed
                        CloseFile(new CloseFileParameters(1u), 1000);
                    }
                    catch (Exception) { }
                    // The single retry runs inside the catch clause, so if it fails its exception
                    // propagates unwrapped rather than as an IOException.
                    fileWriter.WriteFile(fileName, fileData, progressCallback, userState, messageTimeouts);
                    log.Debug("SUCCEEDED WriteFile after unlocking Busy BU!");
                }
                else
                    throw;
            }
            catch (Exception exception)
            {
                // Any failure other than a KirbyResponseErrorException is wrapped with the file
                // name so callers see one exception type.
                throw new System.IO.IOException("Failed writing file \"" + fileName + "\".", exception);
            }
        }

        public void WriteFileAndVerify(string fileName, byte[] fileData, Action<ProgressEventArgs> progressCallback, 
            object userState)
        {
            WriteFile(fileName, fileData, progressCallback, userState);

            // The same progressCallback and userState serve both passes, so the callback sees the
            // write progress first and then the read progress.
            var readFile = ReadFile(fileName, progressCallback, userState);
            // verify result
            if (!fileData.SequenceEqual(readFile))
                throw new System.IO.IOException("Verification of file write failed.");
        }

        void FileWriterWriteFileProgress(object sender, FileProgressEventArgs e)
        {
            // The null check covers the case of no subscribers; the sender is replaced with this
            // object, so listeners never see the internal writer.
            if (WriteFileProgress != null)
                WriteFileProgress(this, e);
        }

        public byte[] ReadFile(string fileName, Action<ProgressEventArgs> progressCallback = null, object userState = null)
        {
            try
            {
                return fileReader.ReadFile(fileName, progressCallback, userState);
            }
            catch (Exception exception)
            {
                // Every failure, including response errors, is wrapped in an IOException naming
                // the file, with the original as the inner exception.
                throw new System.IO.IOException("Failed reading file \"" + fileName + "\".", exception);
            }
        }

        #endregion
    }
}
