/*
 * Plain data holders passed with the communication layer's events.
 */
using System;
using X2Sdk.Communication.General;

namespace X2Sdk.Communication
{
    internal class MessageReceivedEventArgs : EventArgs
    {
        public Message Message { get; set; }
    }

    internal class SocketExceptionEventArgs : EventArgs
    {
        public Exception Exception { get; set; }
    }

    internal class FileReceivedEventArgs : EventArgs
    {
        public byte[] FileData { get; set; }
    }

    internal class AsyncFileReceivedEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public byte[] FileData { get; set; }
    }

    internal class FileProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Bytes sent or received so far, against TotalBytes; AsyncFileHandler fills these on
        /// progress and leaves both at 0 when it reports a failure.
        /// </summary>
        public int BytesTranceived { get; set; }
        public int TotalBytes { get; set; }
        /// <summary>
        /// Set on a failure report instead of a progress count, so listeners check it before
        /// reading the counts.
        /// </summary>
        public Exception Exception { get; set; }
    }

    internal class DebugMessageReceivedEventArgs : EventArgs
    {
        public string DebugMessage { get; set; }
    }

}
