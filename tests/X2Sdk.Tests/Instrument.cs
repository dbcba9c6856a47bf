using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using HidLib;
using Xunit;
#if !HIDLIB_TESTS
using System.Windows.Threading;
using X2Sdk.Utils;
#endif

namespace X2Sdk.Tests
{
    /// <summary>
    /// Runs the instrument stand-in (stubs/instrument, on a copy of its files) on a free loopback port.
    /// </summary>
    public class Instrument : IDisposable
    {
        private readonly Process process;

        public Uri Uri { get; }

        /// <summary>The port of the frame socket (USB/Bluetooth), 0 when it has none.</summary>
        public int FramePort { get; }

#if !HIDLIB_TESTS
        /// <summary>One dispatcher for all tests: Mono runs one Dispatcher.Run loop per process.</summary>
        public Dispatcher Dispatcher { get; } = DispatcherHelper.CreateDispatcher();
#endif

        public Instrument() : this(false)
        {
        }

        /// <summary>
        /// With frames the stand-in also serves the frame protocol, on a free port that this process's
        /// INSTRUMENT_FRAME_PORT names for the link stand-ins, and leaves UDP discovery (port 2014) to
        /// the HTTP-only instrument.
        /// </summary>
        protected Instrument(bool frames)
        {
            int port = FreePort();
            FramePort = frames ? FreePort() : 0;

            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "instrument")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            string script = Path.Combine(dir, "stubs", "instrument", "http_front.py");
            process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" --port {port} --udp-port {(frames ? 0 : 2014)} --frame-port {FramePort}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            Assert.Equal("ready", process.StandardOutput.ReadLine());
            Uri = new Uri($"http://127.0.0.1:{port}");
            if (frames)
                Environment.SetEnvironmentVariable("INSTRUMENT_FRAME_PORT", FramePort.ToString());
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Makes the unit act: e.g. "/_control/probe?status=Ready".</summary>
        public void Control(string pathAndQuery)
        {
            using (var client = new WebClient())
                client.UploadData(new Uri(Uri, pathAndQuery), new byte[0]);
        }

        public static T Wait<T>(TaskCompletionSource<T> done)
        {
            Assert.True(done.Task.Wait(10000), "timed out");
            return done.Task.Result;
        }

        /// <summary>
        /// Tells the manager that the USB device at path arrived (true) or was removed (false), with the
        /// WM_DEVICECHANGE message and DEV_BROADCAST_DEVICEINTERFACE block Windows sends; Mono sends none.
        /// </summary>
        public static void DeviceChange(HidDeviceManager manager, bool arrived, string path)
        {
            const int nameOffset = 28;
            byte[] name = (Marshal.SystemDefaultCharSize == 1 ? Encoding.UTF8 : Encoding.Unicode).GetBytes(path + "\0");
            IntPtr block = Marshal.AllocHGlobal(nameOffset + name.Length);
            try
            {
                Marshal.WriteInt32(block, 0, nameOffset + name.Length);
                Marshal.WriteInt32(block, 4, 5); // DBT_DEVTYP_DEVICEINTERFACE
                Marshal.WriteInt32(block, 8, 0);
                Marshal.Copy(new Guid("4d1e55b2-f16f-11cf-88cb-001111000030").ToByteArray(), 0, block + 12, 16); // HID
                Marshal.Copy(name, 0, block + nameOffset, name.Length);
                var message = Message.Create(IntPtr.Zero, 0x0219, (IntPtr)(arrived ? 0x8000 : 0x8004), block);
                manager.OnWndProcMessage(ref message);
            }
            finally
            {
                Marshal.FreeHGlobal(block);
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>The instrument with its frame socket, shared by the tests of the "Frames" collection.</summary>
    public sealed class FrameInstrument : Instrument
    {
        public FrameInstrument() : base(true)
        {
        }
    }

    /// <summary>
    /// USB and Bluetooth tests: one frame instrument for all of them, and run one after another, since
    /// INSTRUMENT_FRAME_PORT is one setting per process.
    /// </summary>
    [CollectionDefinition("Frames")]
    public class FramesCollection : ICollectionFixture<FrameInstrument>
    {
    }
}
