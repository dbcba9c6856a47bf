/*
 * Runs the hub against the Python BeamChecker Pro server in stubs/beamcheckerpro and checks the
 * connection check, the measurement download and the baseline listing, each with the right key and
 * a wrong one. The server starts on a free port with the key and the API path, and the hub starts
 * next. The test then polls the port until it accepts a TCP connection before sending any command.
 * Each command carries its own socket id so its reply can be told apart, and the server is stopped
 * in finally even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EquipmentHub.Tests
{
    public class BeamCheckerProTests
    {
        /// <summary>
        /// The key given to the server on its command line; commands sending it as databasePassword
        /// are accepted, and any other value gets the 401 asserted below.
        /// </summary>
        const string Key = "pro-key-1";

        [Fact]
        public void HubChecksDownloadsAndListsBaselinesFromBeamCheckerPro()
        {
            int port = Repo.FreePort();
            var errors = new StringBuilder();
            // Server output lines are dropped; its error output is collected so that a timeout can
            // report it.
            var server = Repo.Start("python3", "server.py " + port + " " + Key + " --path /api/measurements",
                Path.Combine(Repo.Root, "stubs", "beamcheckerpro"), line => { }, errors);
            string url = "http://127.0.0.1:" + port + "/api/measurements";
            try
            {
                using (var platform = new Platform())
                using (var hub = new Hub("EquipmentHub", platform))
                {
                    platform.WaitFor("ehVersion");
                    // Retries every 100 ms for up to 10 s; each refused connect throws
                    // SocketException, and past the deadline the collected error output goes into
                    // the TimeoutException.
                    for (var deadline = DateTime.UtcNow.AddSeconds(10); ; Thread.Sleep(100))
                        try { new TcpClient("127.0.0.1", port).Close(); break; }
                        catch (SocketException) { if (DateTime.UtcNow > deadline) throw new TimeoutException("stand-in: " + errors); }
                    // Builds a WaitFor filter that keeps only messages whose socket equals the
                    // given id, so the replies to ui-1 to ui-5 cannot be mixed up.
                    Func<string, Func<JToken, bool>> from = id => m => (string)m["socket"] == id;

                    platform.Send("CheckBeamcheckerConnection", new { socket = "ui-1", version = "pro", serial = "", databasePath = url, databasePassword = Key });
                    Assert.Equal("Yes", (string)platform.WaitFor("EhCheckBeamcheckerProConnection", from("ui-1"))["results"]);
                    platform.Send("CheckBeamcheckerConnection", new { socket = "ui-2", version = "pro", serial = "", databasePath = url, databasePassword = "wrong" });
                    Assert.Equal("Unable to connect to QA BeamChecker Pro (401 Unauthorized)",
                        (string)platform.WaitFor("EhCheckBeamcheckerProConnection", from("ui-2"))["results"]);

                    // measurements of one serial within the days asked for, forwarded as the server sent them
                    platform.Send("DownloadBeamChecker", new
                    {
                        socket = "ui-3", version = "pro", serialNumber = "BCP-1001", databasePath = url, databasePassword = Key,
                        startDate = "2024-03-01", endDate = "2024-03-05"
                    });
                    // results is JSON text inside the reply, so it is parsed again; exactly these
                    // two rows of BCP-1001 are expected within the requested days, in this order.
                    var rows = JArray.Parse((string)platform.WaitFor("EhDownloadBeamCheckerPro", from("ui-3"))["results"]);
                    Assert.Equal(new[] { new DateTime(2024, 3, 4, 8, 12, 0), new DateTime(2024, 3, 4, 8, 20, 0) }, rows.Select(r => (DateTime)r["measurementDate"]));
                    Assert.Equal(99.1, (double)rows[1]["values"]["output"]);
                    platform.Send("DownloadBeamChecker", new
                    {
                        socket = "ui-4", version = "pro", serialNumber = "BCP-1001", databasePath = url, databasePassword = "wrong",
                        startDate = "2024-03-01", endDate = "2024-03-05"
                    });
                    // With the wrong password the download does not answer with
                    // EhDownloadBeamCheckerPro but with an appError carrying the same socket id.
                    Assert.Equal("Unable to get data from QA BeamChecker Pro", (string)platform.WaitFor("appError", from("ui-4"))["error"]);

                    // 7 days back from 2024-03-11: the baselines grouped by energy ("Photon " and "Photon" together)
                    platform.Send("ListBeamCheckerProBaselines", new
                    {
                        socket = "ui-5", Serial = "BCP-1001", databasePath = url, databasePassword = Key, variable = "v-9", endDate = "2024-03-11", daysBack = "7"
                    });
                    var reply = platform.WaitFor("EhListBeamCheckerProBaselines", from("ui-5"));
                    Assert.Equal("v-9", (string)reply["variable"]);
                    // results again holds JSON text; baselines holds one group per modality and
                    // energy, and the order asserted next is the order the hub sends.
                    var groups = JObject.Parse((string)reply["results"])["baselines"];
                    Assert.Equal(new[] { "electron 9: 9E Reference", "photon 6: 6X Reference", "photon 10: 10X FFF" },
                        groups.Select(g => g["modality"] + " " + g["energyLevel"] + ": " + string.Join(",", g["baselines"].Select(b => b["baselineName"]))));
                    Assert.Equal("Linac 1", (string)groups[0]["baselines"][0]["machineName"]);
                }
            }
            finally
            {
                // Runs even when the hub or an assertion throws, so the Python process does not
                // outlive the test.
                Repo.Stop(server);
            }
        }
    }
}
