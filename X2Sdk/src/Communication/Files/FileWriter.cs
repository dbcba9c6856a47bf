using System;
using HidLib;
using X2Sdk.Communication.Commands;
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Files
{
    /// <summary>
    /// Buster device utility class containing commands for sending a file to the buster device 
    /// </summary>
    internal class FileWriter
    {
        /// <summary>
        /// Frame overhead subtracted from the report length; e.g. a 64 byte report leaves 64 - 6 -
        /// 1 = 57 data bytes per chunk.
        /// </summary>
        private const int headerBytes = 6;
        private const int extraBytes = 1;
        private readonly int maxDataBytesPerFrame;
        private readonly BuCommands buCommands;
        private readonly object lockObject = new object();

        /// <summary>
        /// Occurs when the write file progress has changed.
        /// </summary>
        public event EventHandler<FileProgressEventArgs> WriteFileProgress;

        /// <summary>
        /// Creates a new file writer.
        /// </summary>
        /// <param name="linkDevice">The link device to create the writer for.</param>
        /// <param name="buCommands">An instance of the commands object.</param>
        public FileWriter( ILinkDevice linkDevice, BuCommands buCommands)
        {
            this.buCommands = buCommands;
            // An output report length of 7 or less gives zero or fewer bytes per chunk, and the
            // chunk loop would never advance.
            maxDataBytesPerFrame = linkDevice.OutputReportByteLength - headerBytes - extraBytes;
        }

        /// <summary>
        /// Writes a byte array with to the device as a file
        /// </summary>
        /// <param name="fileName">The name of the file, files location and the internal memory for the file where to store it</param>
        /// <param name="fileData">The data to be written in the file</param>
        /// <param name="progressCallback">Callback for progress.</param>
        /// <param name="userState">The user state that will be included in the progress event args.</param>
        /// <param name="messageTimeouts">Extended commands timeouts.</param>
        public void WriteFile(string fileName, byte[] fileData, Action<ProgressEventArgs> progressCallback, object userState, long? messageTimeouts = null)
        {
            lock (lockObject)
            {
                byte[] chunk;

                if (!messageTimeouts.HasValue)
                {
                    // Without an override, opening the file waits up to 10 s for the reply.
                    var openWriteCommand = new OpenWriteParameters(fileName, (uint)fileData.Length);
                    buCommands.OpenWrite(openWriteCommand, 10000L);
                }
                else
                {
                    var openWriteCommand = new OpenWriteParameters(fileName, (uint)fileData.Length);
                    buCommands.OpenWrite(openWriteCommand, messageTimeouts.Value);
                }

                // Send file in chunks
                for (int currentIndex = 0; currentIndex < fileData.Length; currentIndex += maxDataBytesPerFrame)
                {
                    // The last chunk holds only the remainder; e.g. 130 bytes at 57 per frame go
                    // as 57, 57, 16.
                    int numBytesToWrite = Math.Min(maxDataBytesPerFrame, fileData.Length - currentIndex);
                    chunk = new byte[numBytesToWrite];
                    Array.Copy(fileData, currentIndex, chunk, 0, numBytesToWrite);
                    var writeNextCommand = new WriteNextParameters(chunk);
                    buCommands.WriteNext(writeNextCommand);

                    // Progress is reported as cumulative bytes after each chunk is acknowledged.
                    OnFileProgress(currentIndex + numBytesToWrite, fileData.Length, progressCallback, userState);
                }

                // Calculate CRC32-checksum and transmit it in the command CloseFile.
                uint crc32 = CrcCalculator.CalculateCrc32(fileData);

                try
                {
                    if (!messageTimeouts.HasValue)
                    {
                        var closeFileCommand = new CloseFileParameters(crc32);
                        // Closing waits up to 180 s by default, as the device may need time to
                        // check and store the file.
                        buCommands.CloseFile(closeFileCommand, 180000L);
                    }
                    else
                    {
                        var closeFileCommand = new CloseFileParameters(crc32);
                        buCommands.CloseFile(closeFileCommand, messageTimeouts.Value);
                    }
                }
                catch (TimeoutException)
                {
                    // A timeout on closing an empty file is swallowed; for any non-empty file it
                    // propagates.
                    if (fileData.Length > 0)
                    {
                        throw;
                    }
                }
            }
        }

        private void OnFileProgress(int numBytesWritten, int totalBytes, Action<ProgressEventArgs> progressCallback, object userState)
        {
            if (WriteFileProgress != null)
            {
                WriteFileProgress(this, new FileProgressEventArgs{ BytesTranceived = numBytesWritten, TotalBytes = totalBytes, Exception = null });
            }
            
            if (progressCallback != null)
            {
                var progressEvent = new ProgressEventArgs(numBytesWritten, totalBytes, userState);
                buCommands.EventDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, progressCallback, progressEvent);
            }
        }
    }
}
