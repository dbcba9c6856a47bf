/*
 * Rebuilds files that the device sends on its own, in three stages: a start message with name and
 * length, data messages, and an end message with a CRC32. A ReadFileBuilder made at start collects
 * the data and checks it at the end. The finished file is raised through AsyncFileReceived, and
 * progress and builder failures are raised through AsyncFileProgress instead of being thrown.
 */
using X2Sdk.Communication.Commands;
using X2Sdk.Communication.General;
using X2Sdk.Communication.Hid;
using System;

namespace X2Sdk.Communication.Files
{
    class AsyncFileHandler
    {
        public event EventHandler<AsyncFileReceivedEventArgs> AsyncFileReceived;
        public event EventHandler<FileProgressEventArgs> AsyncFileProgress;

        /// <summary>
        /// Null until the first start message; later starts replace it, and it stays in place after
        /// an end message until the next start.
        /// </summary>
        private ReadFileBuilder readFileBuilder;
        private string nameOfReceivedFile;

        public void OnStartOfFile(Message message)
        {
            var startOfFileParameters = new AsyncStartOfFileParameters();
            KirbyEventMessage.GetParameters(message, startOfFileParameters);
            // A new builder per start message drops any partial file from an earlier transfer.
            readFileBuilder = new ReadFileBuilder();
            readFileBuilder.OnStartOfFile(startOfFileParameters.FileLength);
            nameOfReceivedFile = startOfFileParameters.FileName;
        }

        public void OnFileData(Message message)
        {
            // Data that arrives before any start message is ignored.
            if (readFileBuilder == null)
                return;
            var fileDataParameters = new AsyncFileDataParameters();
            KirbyEventMessage.GetParameters(message, fileDataParameters);
            try
            {
                readFileBuilder.OnFileData(fileDataParameters.Data);
            }
            catch (Exception ex)
            {
                // A builder failure is reported, not thrown, and the progress report below still
                // follows it.
                OnFileException(ex);
            }
            OnFileProgress(readFileBuilder);
        }

        public void OnEndOfFile(Message message)
        {
            if (readFileBuilder == null)
                return;
            var endOfFileParameters = new AsyncEndOfFileParameters();
            KirbyEventMessage.GetParameters(message, endOfFileParameters);
            try
            {
                // The builder's end step gets the device's CRC32; if it throws, listeners get the
                // exception through AsyncFileProgress and no AsyncFileReceived is raised.
                var fileData = readFileBuilder.OnEndOfFile(endOfFileParameters.Crc32);

                // Notify file receive completed:
                if (AsyncFileReceived != null)
                    AsyncFileReceived(this, new AsyncFileReceivedEventArgs()
                    {
                        FileName = nameOfReceivedFile,
                        FileData = fileData
                    });
            }
            catch (Exception ex)
            {
                OnFileException(ex);
            }
        }

        void OnFileProgress(ReadFileBuilder readFileBuilder)
        {
            if (AsyncFileProgress != null)
            {
                AsyncFileProgress(this, new FileProgressEventArgs()
                {
                    BytesTranceived = readFileBuilder.BytesReceived,
                    TotalBytes = readFileBuilder.FileLength,
                    Exception = null
                });
            }
        }

        /// <summary>
        /// TotalBytes is left at 0 in failure reports, so the counts carry no progress.
        /// </summary>
        void OnFileException(Exception ex)
        {
            if (AsyncFileProgress != null)
            {
                AsyncFileProgress(this, new FileProgressEventArgs()
                {
                    BytesTranceived = 0,
                    Exception = ex
                });
            }
        }
    }
}
