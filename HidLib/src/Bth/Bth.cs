/*
 * Wraps one Bluetooth serial-port link to a base unit as a device with fixed-size reports. Connect
 * starts an asynchronous connect and then blocks on a shared reset event until the connect
 * callback fires. Write pads each outgoing message into a 1024-byte frame, and Read polls the
 * socket and then fills a 1025-byte input buffer from the stream. Changes of the Connected state
 * are announced through PropertyChanged, and connect failures seen in the callback go out through
 * ConnectionFailed. Dispose closes the link and clears Baseunit, after which Connect throws
 * ObjectDisposedException and GetHashCode returns -1.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using NLog;

using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace HidLib.Bth
{
    [SuppressMessage("ReSharper", "UnusedMemberInSuper.Global")]
    public sealed class Bth : INotifyPropertyChanged, IDisposable
    {
        // ReSharper disable once InconsistentNaming
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Property name raised by OnPropertyChanged whenever the link is opened or closed;
        /// BthDevice matches on it to choose its link events.
        /// </summary>
        internal const string PropertyConnected = "Connected";
        
        /// <summary>
        /// Static, so every Bth instance shares this one event: BeginConnectAsync resets it and
        /// waits on it, and OnConnectionEnded sets it to release the waiting caller.
        /// </summary>
        private static readonly ManualResetEvent manualResetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Size in bytes of every frame written and read; Write always sends exactly this many
        /// bytes.
        /// </summary>
        private const int frameLength = 1024;
        private byte[] inputReportBuffer;

        private BluetoothClient bthClient;

        internal BluetoothDeviceInfo Baseunit { get; private set; }

        internal event EventHandler<EventArgsConnectFailure> ConnectionFailed;

        public ushort VendorId { get; private set; }
        public ushort ProductId { get; private set; }
        /// <summary>
        /// One byte longer than a frame: Read stores the received frame from index 1 on, leaving
        /// index 0 as zero.
        /// </summary>
        public short InputReportByteLength { get { return 1025; } }
        public short OutputReportByteLength { get { return frameLength; } }
        public byte[] InputReportBuffer { get { return inputReportBuffer; } private set { inputReportBuffer = value; } }
        /// <summary>
        /// True only while a client exists and reports itself connected; Disconnect drops the
        /// client, so this reads false right after it.
        /// </summary>
        public bool Connected { get { return bthClient != null && bthClient.Connected; } }

        public Bth(BluetoothDeviceInfo baseunit, ushort vid, ushort pid)
        {
            Validate(baseunit, vid, pid);

            VendorId = vid;
            ProductId = pid;
            Baseunit = baseunit;
        }
        
        /// <summary>
        /// A vid or pid of 0 is rejected; since both are unsigned, the &lt;= 0 checks match only
        /// zero.
        /// </summary>
        private static void Validate(BluetoothDeviceInfo baseunit, ushort vid, ushort pid)
        {
            if (baseunit == null)
            {
                throw new ArgumentNullException("baseunit");
            }

            if (vid <= 0)
            {
                throw new ArgumentNullException("vid");
            }

            if (pid <= 0)
            {
                throw new ArgumentNullException("pid");
            }
        }

        /// <summary>
        /// Opens the high level BluetoothClient channel.
        /// </summary>
        public void Connect()
        {
            CheckDisposedDevice();

            // The client is kept across calls and is only replaced after Disconnect has dropped
            // it.
            if (bthClient == null)
            {
                bthClient = new BluetoothClient();
                log.Debug("bthClient created in Connect");
            }

            if (Connected)
            {
                return;
            }

            // If starting the connect throws but the client reports connected anyway, the
            // exception is dropped and the connected notice below is still raised.
            try
            {
                BeginConnectAsync();
            }
            catch (Exception)
            {
                connecting = false;

                if (!Connected)
                {
                    throw;
                }
                
                // else workaround this connection exception
            }

            // The connected notice is raised only here, after the wait ends; a connect that fails
            // in the callback leaves Connected false and raises nothing here.
            if (Connected)
            {
                OnPropertyChanged(PropertyConnected);
            }
        }

        /// <summary>
        /// Dispose clears Baseunit, so a null Baseunit marks a disposed instance.
        /// </summary>
        private void CheckDisposedDevice()
        {
            if (Baseunit != null)
            {
                return;
            }

            connecting = false;
            throw new ObjectDisposedException("'BluetoothDeviceInfo' already disposed(null)!");
        }

        private bool connecting;

        private void BeginConnectAsync()
        {
            manualResetEvent.Reset();

            BluetoothAddress address = Baseunit.DeviceAddress;
            Guid service = BluetoothService.SerialPort;

            // Endpoint on the device's serial-port service, with 1 passed as the port argument.
            var endpoint = new BluetoothEndPoint(address, service, 1);

            connecting = true;
            try
            {
                // The client itself is passed as state so OnConnectionEnded can finish the connect
                // on it.
                bthClient.BeginConnect(endpoint, OnConnectionEnded, bthClient);
            }
            catch (Exception)
            {
                // No callback comes for a connect that did not start, so nothing would end the
                // wait below; Connect gets the exception instead.
                connecting = false;
                throw;
            }

            // Blocks with no timeout until OnConnectionEnded sets the event.
            manualResetEvent.WaitOne();
        }

        /// <summary>
        /// The event is set before EndConnect runs, so the waiting Connect resumes while the
        /// connect is still being finished; an error from EndConnect goes to ConnectionFailed
        /// rather than being thrown to the caller of Connect.
        /// </summary>
        private void OnConnectionEnded(IAsyncResult ar)
        {
            connecting = false;
            manualResetEvent.Set();

            var client = ar.AsyncState as BluetoothClient;
            if (client == null)
            {
                return;
            }
            try
            {
                client.EndConnect(ar);
            }
            catch (Exception ex)
            {
                connecting = false;
                NotifyConnectionFailed(ex);
            }
        }

        /// <summary>
        /// Terminates the BluetoothClient session and frees up resources.
        /// </summary>
        public void Disconnect()
        {
            // With no client there is nothing to close, and no PropertyChanged notice is raised.
            try
            {
                if (bthClient == null)
                {
                    return;
                }

                bthClient.Close();
                bthClient.Dispose();
            }
            catch (Exception)
            {
            }

            // Errors while closing are ignored; the client is dropped and the Connected notice
            // raised in any case, with Connected now reading false.
            bthClient = null;

            OnPropertyChanged(PropertyConnected);
        }

        public bool Write(byte[] data)
        {
            if (bthClient == null)
            {
                return false;
            }

            if (data == null)
            {
                return false;
            }

            // Data must leave room in the frame, so at most 1023 bytes are accepted.
            if (data.Length >= frameLength)
            {
                return false;
            }

            // Data is padded with zeros to a full frame; for example, 10 bytes of data are sent as
            // those 10 bytes followed by 1014 zeros.
            var report = new byte[frameLength];
            data.CopyTo(report, 0);

            Stream writer = null;
            try
            {
                writer = bthClient.GetStream();
            }
            catch (Exception)
            {
                // usually happens when baseunit unexpectedly power off
                // if device is powered off normally then device state changes to not present
                Disconnect();
                return false;
            }

            if (writer == null)
            {
                return false;
            }

            // Returns true once the full frame is handed to the stream; errors from the write
            // itself reach the caller.
            writer.Write(report, 0, frameLength);

            return true;
        }

        public bool Read(int timeout)
        {
            bool success = false;

            if (bthClient == null)
            {
                return false;
            }

            // Each call replaces the buffer, so a reference taken from InputReportBuffer earlier
            // keeps the older frame.
            InputReportBuffer = new byte[InputReportByteLength];
            // The timeout is in milliseconds while Poll takes microseconds, so a timeout of 250
            // becomes 250000.
            try
            {
                // A frame that has not begun within the timeout leaves the read unsuccessful.
                if (bthClient.Client.Poll(timeout * 1000, SelectMode.SelectRead))
                {
                    Read(ref inputReportBuffer, ref success);
                }
            }
            catch (Exception)
            {
                // error occured but when not in connecting state, then this 
                // must be an unexpected error indeed, 
                // otherwise ignore connecting state error
                if (Connected || connecting)
                {
                    throw;
                }
            }

            return success;
        }

        /// <summary>
        /// Reads until a whole frame has arrived or the stream returns no bytes, writing at offset
        /// received + 1 so the frame lands in indices 1 to 1024; for example, after 600 bytes the
        /// next read may take up to 424 bytes starting at index 601.
        /// </summary>
        private int Read(ref byte[] data, ref bool success)
        {
            int received = 0;

            Stream reader = bthClient.GetStream();

            while (received < frameLength)
            {
                int count = reader.Read(data, received + 1, frameLength - received);
                if (count == 0)
                {
                    break;
                }

                received += count;
            }

            if (received == frameLength)
            {
                success = true;
            }

            // A read that yields no bytes at all is taken as a closed link and disconnects, which
            // raises the Connected notice.
            if (received != 0)
            {
                return received;
            }

            Disconnect();

            return received;
        }

        #region property changed

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion property changed

        #region notify listeners

        /// <summary>
        /// Raised from OnConnectionEnded, so listeners run inside the connect callback.
        /// </summary>
        private void NotifyConnectionFailed(Exception exception)
        {
            if (ConnectionFailed == null)
            {
                return;
            }

            ConnectionFailed(this, new EventArgsConnectFailure(Baseunit.DeviceName, exception));
        }

        #endregion notify listeners

        public override bool Equals(object other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (other.GetType() != GetType())
            {
                return false;
            }

            return Equals((Bth)other);
        }


        /// <summary>
        /// Disconnect runs first, so PropertyChanged listeners still get the Connected notice
        /// before they are cleared.
        /// </summary>
        public void Dispose()
        {
            Disconnect();

            Baseunit = null;
            PropertyChanged = null;
        }

        /// <summary>
        /// Two instances are equal when their base units are equal; vendor and product ids take no
        /// part.
        /// </summary>
        private bool Equals(Bth other)
        {
            return Baseunit.Equals(other.Baseunit);
        }

        /// <summary>
        /// After Dispose the base unit is null and the hash is -1.
        /// </summary>
        public override int GetHashCode()
        {
            if (Baseunit == null)
            {
                return -1;
            }

            return Baseunit.GetHashCode();
        }
    }
}
