using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EquipmentHub.Tests
{
    /// <summary>
    /// Finds the checkout from the test's folder: the built programs under out/, the stand-ins
    /// under stubs/.
    /// </summary>
    static class Repo
    {
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "stubs", "platform", "server.js"))) return dir.FullName;
            throw new DirectoryNotFoundException("checkout root (stubs/platform/server.js) not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts a program with its three streams redirected; stdout lines go to onLine, stderr is kept.
        /// environment adds variables to the ones the test runs with.</summary>
        public static Process Start(string file, string args, string workDir, Action<string> onLine, StringBuilder errors,
            IDictionary<string, string> environment = null)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(file, args)
                {
                    WorkingDirectory = workDir,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }
            };
            foreach (var pair in environment ?? new Dictionary<string, string>()) process.StartInfo.EnvironmentVariables[pair.Key] = pair.Value;
            process.Start();
            Read(process.StandardOutput, onLine);
            Read(process.StandardError, line => { lock (errors) errors.AppendLine(line); });
            return process;
        }

        /// <summary>Reads on a thread of its own: Mono's BeginOutputReadLine holds a thread-pool thread while the
        /// program runs, and the pool adds threads only slowly, which stalls every task of the test run.</summary>
        static void Read(StreamReader reader, Action<string> onLine)
        {
            new Thread(() =>
            {
                try
                {
                    for (string line; (line = reader.ReadLine()) != null;) onLine(line);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public static void Stop(Process process)
        {
            try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }

    /// <summary>
    /// The platform stand-in (stubs/platform/server.js) on a free loopback port: every line it
    /// prints (events from the hub, HTTP requests) is kept; Send emits a command to the hubs.
    /// </summary>
    sealed class Platform : IDisposable
    {
        readonly List<JObject> lines = new List<JObject>();
        readonly StringBuilder errors = new StringBuilder();
        readonly Process process;
        public int Port { get; }
        public string Url => "http://127.0.0.1:" + Port;
        public string UploadDir { get; } = Path.Combine(Path.GetTempPath(), "platform-uploads-" + Guid.NewGuid().ToString("N"));

        public Platform()
        {
            Port = Repo.FreePort();
            process = Repo.Start("node", "server.js " + Port + " \"" + UploadDir + "\"", Path.Combine(Repo.Root, "stubs", "platform"), Add, errors);
            Wait(() => Errors.Contains("listening on"), 20, "the platform stand-in to listen");
        }

        public string Errors { get { lock (errors) return errors.ToString(); } }

        void Add(string line)
        {
            JObject obj;
            try { obj = JObject.Parse(line); } catch (JsonException) { return; }
            lock (lines) { lines.Add(obj); Monitor.PulseAll(lines); }
        }

        /// <summary>Emits eventName with data as its first argument to every connected hub.</summary>
        public void Send(string eventName, object data)
        {
            process.StandardInput.WriteLine(JsonConvert.SerializeObject(new { @event = eventName, data }));
            process.StandardInput.Flush();
        }

        /// <summary>The first argument of the first event eventName from the hub that match accepts.</summary>
        public JToken WaitFor(string eventName, Func<JToken, bool> match = null, int seconds = 30)
        {
            return WaitForLine(l => (string)l["event"] == eventName && (match == null || match(l["data"][0])), seconds, "event " + eventName)["data"][0];
        }

        /// <summary>The first printed line (event or HTTP request) that match accepts.</summary>
        public JObject WaitForLine(Func<JObject, bool> match, int seconds, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            lock (lines)
            {
                while (true)
                {
                    var found = lines.FirstOrDefault(match);
                    if (found != null) return found;
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(lines, left))
                        throw new TimeoutException("No " + what + " within " + seconds + " s. Platform printed:\n"
                            + string.Join("\n", lines.Select(l => l.ToString(Formatting.None))) + "\n" + Errors);
                }
            }
        }

        /// <summary>The printed lines (events and HTTP requests) so far that match accepts.</summary>
        public List<JObject> Lines(Func<JObject, bool> match)
        {
            lock (lines) return lines.Where(match).ToList();
        }

        static void Wait(Func<bool> done, int seconds, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Repo.Stop(process);
            if (Directory.Exists(UploadDir)) Directory.Delete(UploadDir, true);
        }
    }

    /// <summary>
    /// A built EquipmentHub (out/&lt;program&gt;/) run under mono with the "console" switch from a
    /// temporary copy of its folder, with a settings.json that points at the platform.
    /// </summary>
    sealed class Hub : IDisposable
    {
        readonly StringBuilder output = new StringBuilder();
        readonly Process process;
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "hub-" + Guid.NewGuid().ToString("N"));
        public string Uid { get; } = "hub-test-" + Guid.NewGuid().ToString("N");

        public Hub(string program, Platform platform, IDictionary<string, object> extraSettings = null, IDictionary<string, string> environment = null)
        {
            var source = Path.Combine(Repo.Root, "out", program);
            if (!File.Exists(Path.Combine(source, "EquipmentHub.exe")))
                throw new FileNotFoundException("Build " + program + " first (dotnet build EquipmentSuite.sln)", Path.Combine(source, "EquipmentHub.exe"));
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(Folder, file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            var settings = new Dictionary<string, object> { ["uid"] = Uid, ["url"] = platform.Url, ["transport"] = "0" };
            foreach (var pair in extraSettings ?? new Dictionary<string, object>()) settings[pair.Key] = pair.Value;
            File.WriteAllText(Path.Combine(Folder, "settings.json"), JsonConvert.SerializeObject(settings));
            process = Repo.Start("mono", "EquipmentHub.exe console", Folder, line => { lock (output) output.AppendLine(line); }, output, environment);
        }

        /// <summary>What the hub printed so far (stdout and stderr).</summary>
        public string Output { get { lock (output) return output.ToString(); } }

        public void Dispose()
        {
            Repo.Stop(process);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
