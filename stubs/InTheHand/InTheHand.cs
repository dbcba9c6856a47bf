// Stand-in for the InTheHand 32feet Bluetooth library (InTheHand.Net.Personal), which is not served:
// only the types and members HidLib.Bth calls. This machine has no Bluetooth radio: GetAllRadios and
// DiscoverDevices find nothing, and a connect fails on its callback as with the radio off.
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

        private BluetoothAddress(long value)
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
        /// The radios of this machine: none.
        /// </summary>
        public static BluetoothRadio[] GetAllRadios()
        {
            return new BluetoothRadio[0];
        }
    }
}

namespace InTheHand.Net.Sockets
{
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
        /// Devices in range that answered an inquiry, at most maxDevices: none without a radio.
        /// </summary>
        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices)
        {
            return new BluetoothDeviceInfo[0];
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

        public void Close()
        {
            if (stream != null)
            {
                stream.Dispose();
                stream = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Opens the RFCOMM channel to the remote service. Without a radio the network is down
        /// (WSAENETDOWN).
        /// </summary>
        private static Stream Open(BluetoothEndPoint remoteEP)
        {
            throw new SocketException(10050);
        }
    }
}
