using System;
using System.Windows.Threading;

namespace X2Sdk.Interfaces
{
    /// <summary>
    /// A connection to a base unit over HTTP, USB or Bluetooth.
    /// </summary>
    public interface ISdkConnection
    {
        /// <summary>
        /// Raised on the dispatcher for every file the base unit pushes.
        /// </summary>
        event FileReceivedEventHandler FileReceived;

        event Action<ISdkConnection> Opened;

        event Action<ISdkConnection> Closed;

        event Action<Exception> BackgroundException;

        bool IsOpen { get; }

        /// <summary>
        /// Base unit-identifier for USB and IP-address for HTTP.
        /// </summary>
        string Address { get; }

        void Open(Dispatcher dispatcher);

        void Close();

        void WriteFile(string fileName, byte[] fileData, FileProgressEventHandler progressCallback = null, long? messageTimeouts = null);

        byte[] ReadFile(string fileName, FileProgressEventHandler progressCallback = null);
    }
}
