/*
 * Turns the device's start, data and end messages for a requested file into FileReceived and
 * ReadFileProgress events. Each message's parameters are parsed and then passed to a
 * ReadFileBuilder. Failures are not thrown to the caller but reported as a ReadFileProgress event
 * carrying the exception, and FileReceived is raised only for a file whose length and CRC check
 * out.
 */
using System;
using X2Sdk.Communication.Commands;
using X2Sdk.Communication.General;
using X2Sdk.Communication.Hid;

namespace X2Sdk.Communication.Files
{
    /// <summary>
    /// This class manages the reading of files from the device, including event subscription.
    /// </summary>
    internal class ReadFileHandler
    {
        private ReadFileBuilder readFileBuilder;

        /// <summary>
        /// Occurs when a file has been received from the device.
        /// </summary>
        public event EventHandler<FileReceivedEventArgs> FileReceived;

        /// <summary>
        /// Occurs when the progress of a read file has changed.
        /// </summary>
        public event EventHandler<FileProgressEventArgs> ReadFileProgress;

        public ReadFileHandler()
        {
            readFileBuilder = new ReadFileBuilder();
        }

        public void OnStartOfFile(Message message)
        {
            var param = new StartOfFileParameters();
            KirbyEventMessage.GetParameters(message, param);

            // A fresh builder for each start discards any unfinished earlier transfer.
            readFileBuilder = new ReadFileBuilder();
            readFileBuilder.OnStartOfFile(param.FileLength);
        }

        public void OnFileData(Message message)
        {
            var param = new FileDataParameters();
            KirbyEventMessage.GetParameters(message, param);

            try
            {
                // Data that arrives before any start reaches a builder that was never started, and
                // is reported as an error.
                readFileBuilder.OnFileData(param.Data);
            }
            catch (Exception ex)
            {
                OnFileException(ex);
            }

            // Progress is raised even after an error.
            OnFileProgress(readFileBuilder);
        }

        public void OnEndOfFile(Message message)
        {
            var param = new EndOfFileParameters();
            KirbyEventMessage.GetParameters(message, param);

            try
            {
                // This throws on a missing start, a length mismatch or a CRC mismatch.
                // FileReceived subscribers run inside this try, so their exceptions are also
                // reported as errors.
                byte[] fileData = readFileBuilder.OnEndOfFile(param.Crc32);

                if (FileReceived != null)
                {
                    FileReceived(this, new FileReceivedEventArgs { FileData = fileData });
                }
            }
            catch (Exception ex)
            {
                OnFileException(ex);
            }
        }

        private void OnFileProgress(ReadFileBuilder readFileBuilder)
        {
            if (ReadFileProgress != null)
            {
                ReadFileProgress(this, new FileProgressEventArgs { BytesTranceived = readFileBuilder.BytesReceived, TotalBytes = readFileBuilder.FileLength, Exception = null });
            }
        }

        private void OnFileException(Exception ex)
        {
            if (ReadFileProgress != null)
            {
                // The byte count is reported as zero, and TotalBytes is not set here.
                ReadFileProgress(this, new FileProgressEventArgs { BytesTranceived = 0, Exception = ex });
            }
        }
    }
}
