/*
 * Starts the Python instrument script from stubs/instrument, then a Platform and a Hub process
 * whose INSTRUMENT_FRAME_PORT points at the instrument's frame socket, and drives the X2 commands
 * for both hub programs. Instrument blocks in its constructor until the script prints "ready", and
 * Control triggers unit actions over HTTP. WithUnit fixes the start order as instrument, platform,
 * hub, and waits for ehVersion before the job runs. The last test gives the hub an unused port, so
 * no base unit answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EquipmentHub.Tests
{
    /// <summary>
    /// X2 over USB, each program from its start: the hub's HidLib reaches the USB stand-in (libwinstub.so),
    /// which carries the reports to the instrument stand-in's frame socket named by the hub's
    /// INSTRUMENT_FRAME_PORT. HidLib's device window needs a display (xvfb-run).
    /// </summary>
    public class X2Tests
    {
        /// <summary>stubs/instrument/http_front.py on a temporary copy of its files, with its frame socket.</summary>
        sealed class Instrument : IDisposable
        {
            readonly System.Diagnostics.Process process;
            readonly StringBuilder errors = new StringBuilder();
            /// <summary>
            /// Set by the output callback passed to Repo.Start and polled by the constructor loop,
            /// so it is volatile.
            /// </summary>
            volatile bool ready;
            /// <summary>
            /// Uses two separate free ports: one for HTTP control and one for the frame socket.
            /// </summary>
            public int Port { get; } = Repo.FreePort();
            public int FramePort { get; } = Repo.FreePort();

            public Instrument()
            {
                // The callback ORs in readiness, so a later line cannot clear it. errors is handed
                // to Repo.Start and quoted if startup times out.
                process = Repo.Start("python3", "http_front.py --port " + Port + " --udp-port 0 --frame-port " + FramePort,
                    Path.Combine(Repo.Root, "stubs", "instrument"), line => ready |= line == "ready", errors);
                // Polls every 50 ms and throws after 20 s.
                var deadline = DateTime.UtcNow.AddSeconds(20);
                while (!ready)
                {
                    if (DateTime.UtcNow > deadline) throw new TimeoutException("instrument stand-in not ready: " + errors);
                    System.Threading.Thread.Sleep(50);
                }
            }

            /// <summary>Makes the unit act, e.g. "/_control/measure?Dose=1.25%20mGy".</summary>
            public void Control(string pathAndQuery)
            {
                // UploadData posts an empty body, because the action is carried entirely by the
                // path and query.
                using (var client = new WebClient()) client.UploadData("http://127.0.0.1:" + Port + pathAndQuery, new byte[0]);
            }

            public void Dispose() => Repo.Stop(process);
        }

        static void WithUnit(string program, Action<Platform, Instrument> job)
        {
            // Disposal runs in reverse order: hub, then platform, then instrument.
            using (var instrument = new Instrument())
            using (var platform = new Platform())
            using (new Hub(program, platform, environment: new Dictionary<string, string> { ["INSTRUMENT_FRAME_PORT"] = instrument.FramePort.ToString() }))
            {
                // Waits for the hub's version announcement, so commands are sent only once the hub
                // is up.
                platform.WaitFor("ehVersion");
                job(platform, instrument);
            }
        }

        /// <summary>
        /// Measures until the hub forwards a measurement to socket (StartX2 answers nothing, so the
        /// test cannot tell when the unit is open or the socket id set).
        /// </summary>
        static void MeasureTo(Platform platform, Instrument instrument, string socket)
        {
            // Sends doses of 1.5, 2.5 and so on up to 10.5 mGy until one is forwarded to socket.
            // Each wait lasts 3 s, and the when (i < 10) filter lets the tenth timeout escape and
            // fail the test.
            for (int i = 1; ; i++)
            {
                instrument.Control("/_control/measure?Dose=" + i + ".5%20mGy");
                try
                {
                    var reply = platform.WaitFor("EhStartX2", m => (string)m["socket"] == socket, 3);
                    var measurement = JObject.Parse((string)reply["measurement"]);
                    Assert.Equal("Rf", (string)measurement["sensorKey"]);
                    // Every dose ends in .5, so Value % 1 is 0.5 whichever attempt got through.
                    Assert.Equal(0.5m, (decimal)measurement["items"].Single(item => (string)item["Key"] == "Dose")["ScaledValue"]["Value"] % 1);
                    return;
                }
                catch (TimeoutException) when (i < 10)
                {
                }
            }
        }

        [Theory]
        [InlineData("EquipmentHub")]
        [InlineData("EquipmentHub.Older")]
        public void StartX2ForwardsMeasurementsToTheLatestSocket(string program)
        {
            WithUnit(program, (platform, instrument) =>
            {
                platform.Send("StartX2", new { socket = "x2-first" });
                MeasureTo(platform, instrument, "x2-first");
                // The second StartX2 is expected to move forwarding to the new socket. MeasureTo
                // then waits only for replies tagged x2-second.
                platform.Send("StartX2", new { socket = "x2-second" });
                MeasureTo(platform, instrument, "x2-second");
            });
        }

        [Theory]
        [InlineData("EquipmentHub")]
        [InlineData("EquipmentHub.Older")]
        public void DownloadX2ReturnsTheDaysSessions(string program)
        {
            WithUnit(program, (platform, instrument) =>
            {
                // Returns milliseconds since the Unix epoch at noon of the given day of the month
                // in the code's fixed month and year, as a string.
                string Day(int day) => ((long)(new DateTime(2024, 3, day, 12, 0, 0) - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString();
                var session = Assert.Single(TestTables.Results(TestTables.Ask(platform, "DownloadX2", "EhDownloadX2", new { date = Day(4) })));
                Assert.Equal(new[] { "1", "Rf", "2024-03-04T09:15:00Z" }, new[] { (string)session["id"], (string)session["sensorKey"], (string)session["startDate"] });
                var measurement = Assert.Single(session["measurements"]);
                Assert.Equal("a17c03e2", (string)measurement["id"]);
                Assert.Equal(1.254m, (decimal)measurement["items"][0]["ScaledValue"]["Value"]);

                Assert.Empty(TestTables.Results(TestTables.Ask(platform, "DownloadX2", "EhDownloadX2", new { date = Day(5) })));
            });
        }

        [Theory]
        [InlineData("EquipmentHub")]
        [InlineData("EquipmentHub.Older")]
        public void WithoutBaseUnitX2GivesAppError(string program)
        {
            // A free port with nothing listening, so the hub finds no base unit.
            var unplugged = new Dictionary<string, string> { ["INSTRUMENT_FRAME_PORT"] = Repo.FreePort().ToString() };
            using (var platform = new Platform())
            using (new Hub(program, platform, environment: unplugged))
            {
                platform.WaitFor("ehVersion");
                // Without a unit, DownloadX2 must answer appError instead of EhDownloadX2.
                var error = TestTables.Ask(platform, "DownloadX2", "appError", new { date = "1709553600000" });
                Assert.Equal("No X2 base unit connected over USB", (string)error["error"]);
            }
        }
    }
}
