using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Threading;
using X2Sdk.Utils;
using Xunit;

namespace X2Sdk.Tests
{
    /// <summary>
    /// Runs the instrument stand-in (stubs/instrument, on a copy of its files) on a free loopback port.
    /// </summary>
    public sealed class Instrument : IDisposable
    {
        private readonly Process process;

        public Uri Uri { get; }

        /// <summary>One dispatcher for all tests: Mono runs one Dispatcher.Run loop per process.</summary>
        public Dispatcher Dispatcher { get; } = DispatcherHelper.CreateDispatcher();

        public Instrument()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "instrument")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            string script = Path.Combine(dir, "stubs", "instrument", "http_front.py");
            process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" --port {port} --udp-port 2014")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            Assert.Equal("ready", process.StandardOutput.ReadLine());
            Uri = new Uri($"http://127.0.0.1:{port}");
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

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
