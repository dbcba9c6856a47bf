// Stand-in for the InTheHand 32feet Bluetooth library (InTheHand.Net.Personal), which is not served:
// only the types and members HidLib.Bth calls, over a simulated radio. The setting (environment
// variable) INSTRUMENT_FRAME_PORT names the instrument stand-in's frame socket on 127.0.0.1: with it
// the machine has one radio and, while that socket accepts, one device in range, the base unit named
// "X2 Base Unit – <port>" at address 02:00:00:00:<port as two bytes>. An RFCOMM connection to it is a TCP
// connection to that socket carrying records (2-byte big-endian length, then the bytes): each
// 1024-byte frame the host writes, and each device frame, padded to 1024 bytes on the way in.
// Without the setting there is no radio: nothing is found and a connect fails as with the radio off.
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace InTheHand.Net
{
    /// <summary>
    /// A 48-bit Bluetooth device address. ToString gives 12 upper-case hex digits, e.g. "001122AABBCC".
    /// </summary>
    public sealed class BluetoothAddress
    {
        private readonly long value;

        internal BluetoothAddress(long value)
        {
            this.value = value;
        }

        /// <summary>
        /// Accepts "00:11:22:AA:BB:CC", "00-11-22-AA-BB-CC" or "001122AABBCC".
        /// </summary>
        public static BluetoothAddress Parse(string bluetoothString)
        {
            if (bluetoothString == null)
            {
                throw new ArgumentNullException("bluetoothString");
            }
            var hex = bluetoothString.Replace(":", "").Replace("-", "");
            long value;
            if (hex.Length != 12 || !long.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
            {
                throw new FormatException("Not a Bluetooth address: " + bluetoothString);
            }
            return new BluetoothAddress(value);
        }

        /// <summary>
        /// As Parse, but false (and a null result) for a null string or one that is no address.
        /// </summary>
        public static bool TryParse(string bluetoothString, out BluetoothAddress result)
        {
            var hex = bluetoothString == null ? "" : bluetoothString.Replace(":", "").Replace("-", "");
            long value;
            result = hex.Length == 12 && long.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value)
                ? new BluetoothAddress(value) : null;
            return result != null;
        }

        public override string ToString()
        {
            return value.ToString("X12", CultureInfo.InvariantCulture);
        }

        public override bool Equals(object obj)
        {
            var other = obj as BluetoothAddress;
            return other != null && other.value == value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }

    public class BluetoothEndPoint
    {
        public BluetoothAddress Address { get; private set; }
        public Guid Service { get; private set; }
        public int Port { get; private set; }

        public BluetoothEndPoint(BluetoothAddress address, Guid service, int port)
        {
            Address = address;
            Service = service;
            Port = port;
        }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        /// <summary>
        /// Serial Port Profile (RFCOMM), Bluetooth base UUID with short id 0x1101.
        /// </summary>
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public sealed class BluetoothRadio
    {
        private BluetoothRadio()
        {
        }

        /// <summary>
        /// The instrument's frame port from INSTRUMENT_FRAME_PORT, 0 when it is not set (no radio).
        /// </summary>
        internal static int FramePort
        {
            get
            {
                int port;
                return int.TryParse(Environment.GetEnvironmentVariable("INSTRUMENT_FRAME_PORT"), out port) ? port : 0;
            }
        }

        /// <summary>
        /// The base unit's address: 02:00:00:00 (a locally administered range), then the frame port.
        /// </summary>
        internal static BluetoothAddress BaseUnitAddress
        {
            get { return new BluetoothAddress(0x020000000000L + FramePort); }
        }

        /// <summary>
        /// The radios of this machine: one while the frame port is set, else none.
        /// </summary>
        public static BluetoothRadio[] GetAllRadios()
        {
            return FramePort == 0 ? new BluetoothRadio[0] : new[] { new BluetoothRadio() };
        }
    }
}

namespace InTheHand.Net.Sockets
{
    using InTheHand.Net.Bluetooth;

    public class BluetoothDeviceInfo
    {
        public BluetoothAddress DeviceAddress { get; private set; }

        /// <summary>
        /// The address text until a name is known.
        /// </summary>
        public string DeviceName { get; set; }

        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }
            DeviceAddress = address;
            DeviceName = address.ToString();
        }

        public override bool Equals(object obj)
        {
            var other = obj as BluetoothDeviceInfo;
            return other != null && other.DeviceAddress.Equals(DeviceAddress);
        }

        public override int GetHashCode()
        {
            return DeviceAddress.GetHashCode();
        }
    }

    /// <summary>
    /// An RFCOMM client. Connected is true while it holds a stream to a remote device.
    /// </summary>
    public class BluetoothClient : IDisposable
    {
        private Stream stream;

        public bool Connected
        {
            get { return stream != null; }
        }

        /// <summary>
        /// The connection's socket, null while not connected.
        /// </summary>
        public Socket Client
        {
            get
            {
                var open = stream as RecordStream;
                return open == null ? null : open.Client;
            }
        }

        /// <summary>
        /// Devices in range that answered an inquiry, at most maxDevices: the base unit while its
        /// frame socket accepts, none without a radio.
        /// </summary>
        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices)
        {
            int port = BluetoothRadio.FramePort;
            if (port == 0 || maxDevices < 1)
            {
                return new BluetoothDeviceInfo[0];
            }
            try
            {
                new TcpClient("127.0.0.1", port).Close();
            }
            catch (SocketException)
            {
                return new BluetoothDeviceInfo[0];
            }
            return new[] { new BluetoothDeviceInfo(BluetoothRadio.BaseUnitAddress) { DeviceName = "X2 Base Unit – " + port } };
        }

        /// <summary>
        /// Connects on a worker thread. The stream is set before requestCallback runs; a failure
        /// is thrown by EndConnect. AsyncState of the result is state.
        /// </summary>
        public IAsyncResult BeginConnect(BluetoothEndPoint remoteEP, AsyncCallback requestCallback, object state)
        {
            var task = Task.Factory.StartNew(s => { stream = Open(remoteEP); }, state);
            if (requestCallback != null)
            {
                task.ContinueWith(t => requestCallback(t));
            }
            return task;
        }

        public void EndConnect(IAsyncResult asyncResult)
        {
            ((Task)asyncResult).GetAwaiter().GetResult();
        }

        public Stream GetStream()
        {
            if (stream == null)
            {
                throw new InvalidOperationException("Not connected.");
            }
            return stream;
        }

        /// <summary>
        /// Connected turns false before the stream closes, so a Read blocked on it ends in an
        /// exception that its caller sees as a closed link.
        /// </summary>
        public void Close()
        {
            var open = stream;
            stream = null;
            if (open != null)
            {
                open.Dispose();
            }
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Opens the RFCOMM channel to the remote service. Without a radio the network is down
        /// (WSAENETDOWN); a device not in range does not answer (WSAETIMEDOUT).
        /// </summary>
        private static Stream Open(BluetoothEndPoint remoteEP)
        {
            if (BluetoothRadio.FramePort == 0)
            {
                throw new SocketException(10050);
            }
            if (!remoteEP.Address.Equals(BluetoothRadio.BaseUnitAddress))
            {
                throw new SocketException(10060);
            }
            return new RecordStream(new TcpClient("127.0.0.1", BluetoothRadio.FramePort));
        }

        /// <summary>
        /// The RFCOMM channel over the frame socket: a Write goes out as one record; the records
        /// that come in are read as 1024-byte frames.
        /// </summary>
        private sealed class RecordStream : Stream
        {
            private const int frameLength = 1024;
            private readonly TcpClient tcp;
            private readonly NetworkStream net;
            private byte[] frame = new byte[0];
            private int position;

            public RecordStream(TcpClient tcp)
            {
                this.tcp = tcp;
                net = tcp.GetStream();
            }

            public Socket Client
            {
                get { return tcp.Client; }
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                var record = new byte[count + 2];
                record[0] = (byte)(count >> 8);
                record[1] = (byte)count;
                Array.Copy(buffer, offset, record, 2, count);
                net.Write(record, 0, record.Length);
            }

            /// <summary>
            /// Returns 0 once the device has closed the link.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (position == frame.Length)
                {
                    var header = new byte[2];
                    if (!Fill(header, 2))
                    {
                        return 0;
                    }
                    int length = header[0] << 8 | header[1];
                    frame = new byte[Math.Max(length, frameLength)];
                    position = 0;
                    if (!Fill(frame, length))
                    {
                        return 0;
                    }
                }
                int n = Math.Min(count, frame.Length - position);
                Array.Copy(frame, position, buffer, offset, n);
                position += n;
                return n;
            }

            private bool Fill(byte[] buffer, int count)
            {
                for (int done = 0, n; done < count; done += n)
                {
                    n = net.Read(buffer, done, count - done);
                    if (n == 0)
                    {
                        return false;
                    }
                }
                return true;
            }

            protected override void Dispose(bool disposing)
            {
                tcp.Close();
                base.Dispose(disposing);
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }
    }
}
