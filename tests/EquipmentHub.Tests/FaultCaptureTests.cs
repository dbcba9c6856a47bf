/*
 * Draws PNG screenshots into watched folders and checks that the hub polls them and posts crops of
 * each new screenshot to the platform's fault-capture URL. It also checks the audit copies, the
 * answers to the turn-on and turn-off commands, and the logging of folder errors. Screenshot
 * writes each file under a .part name and then renames it, so a poll sees either no file or a
 * whole image. Watch builds the folder-watch object that TurnOnFaultCapture and FolderWatchers
 * both take. Posted bodies are read back from the platform's recorded HTTP lines and their images
 * measured with PngSize, and the differences between the two programs are checked only where
 * program is compared.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EquipmentHub.Tests
{
    public class FaultCaptureTests
    {
        /// <summary>
        /// Logo and Info are the crop rectangles sent in every watch; Logo covers the red rectangle
        /// that Screenshot draws, so logoCrop is 80x30.
        /// </summary>
        static readonly object Logo = new { x = 10, y = 10, width = 80, height = 30 };
        static readonly object Info = new { x = 20, y = 60, width = 120, height = 50 };

        /// <summary>A 400x200 screenshot: red logo at the logo rectangle, and with errorBox the pale
        /// yellow message box (60,120,150x40) bounded on its right by a grey line.</summary>
        internal static void Screenshot(string path, bool errorBox)
        {
            using (var bmp = new Bitmap(400, 200))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.FromArgb(30, 60, 120));
                    g.FillRectangle(Brushes.Red, 10, 10, 80, 30);
                    if (errorBox)
                    {
                        // The box spans x 60 to 209 and y 120 to 159; the 2-pixel grey strip
                        // starting at x 210 borders it on the right.
                        using (var yellow = new SolidBrush(Color.FromArgb(255, 255, 225))) g.FillRectangle(yellow, 60, 120, 150, 40);
                        using (var grey = new SolidBrush(Color.FromArgb(176, 176, 196))) g.FillRectangle(grey, 210, 120, 2, 40);
                    }
                }
                var part = Path.ChangeExtension(path, ".part"); // appears complete, as a device would write it
                bmp.Save(part, ImageFormat.Png);
                // File.Move throws if the target exists, so each name is written only once per
                // test.
                File.Move(part, path);
            }
        }

        /// <summary>Width x height from a PNG header.</summary>
        static string PngSize(byte[] png) =>
            ((png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]) + "x" + ((png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23]);
        /// <summary>
        /// Decodes the base64 text first, so it is used only on fields that hold an image and not
        /// on the empty ones.
        /// </summary>
        static string PngSize(JToken base64) => PngSize(Convert.FromBase64String((string)base64));

        /// <summary>
        /// date is the mark that name dates are compared against, and only screenshots named after
        /// it are posted; socket is added only when given, since FolderWatchers entries carry none.
        /// </summary>
        static JObject Watch(int id, string folder, string audit, string url, string key, string socket = null)
        {
            var watch = JObject.FromObject(new
            {
                id, folder, wildcard = "*.png", date = "2024-02-01 00:00:00", logo = Logo, info = Info,
                searchHeight = 100, auditFolder = audit, url, key, subFileName = ""
            });
            if (socket != null) watch["socket"] = socket;
            return watch;
        }

        [Theory]
        [InlineData("EquipmentHub")]
        [InlineData("EquipmentHub.Older")]
        public void WatchesFoldersCropsAndPostsFaultsUntilTurnedOff(string program)
        {
            var dir = Path.Combine(Path.GetTempPath(), "faults-" + Guid.NewGuid().ToString("N"));
            string watch1 = Path.Combine(dir, "m1"), watch2 = Path.Combine(dir, "m2"), audit = Path.Combine(dir, "audit");
            foreach (var d in new[] { watch1, watch2, audit }) Directory.CreateDirectory(d);
            Screenshot(Path.Combine(watch1, "screen_2024_01_01 10_00_00.png"), true); // before the watermark date
            Screenshot(Path.Combine(watch1, "screen_2024_03_05 14_03_22.png"), true);
            Screenshot(Path.Combine(watch2, "cam_2024_03_06 08_00_00.png"), false);
            try
            {
                using (var platform = new Platform())
                using (var hub = new Hub(program, platform))
                {
                    platform.WaitFor("ehVersion");
                    string url = platform.Url + "/fault-capture";
                    // Matches the platform's record of the POST whose body names the file, passing
                    // 45 to WaitForLine, which leaves room for a 30-second poll.
                    Func<string, JObject> post = name => platform.WaitForLine(l => (string)l["http"] == "POST /fault-capture" && (string)l["body"]["name"] == name, 45, "fault capture of " + name);
                    Func<string, JToken> reply = socket => platform.WaitFor("EhFaultCaptureReply", m => (string)m["socket"] == socket);

                    platform.Send("TurnOnFaultCapture", new { socket = "ui-id" }); // no id
                    var noId = platform.WaitFor("appError", m => (string)m["error"] == "Machine Id is missing");
                    if (program == "EquipmentHub") Assert.Equal("ui-id", (string)noId["socket"]); // the older program's appError carries no socket

                    // The first poll runs at once: the screenshot with a name date after "date" is posted.
                    // Machine 2 starts first, so its next poll would come before machine 1's.
                    platform.Send("TurnOnFaultCapture", Watch(2, watch2, audit, url, "key-2", "ui-on"));
                    // Type s answers a watch that starts polling; the later TurnOnFaultCapture for
                    // machine 1, which FolderWatchers already started, gets w.
                    var on = reply("ui-on");
                    Assert.Equal("s", (string)on["type"]);
                    Assert.Equal(2, (int)on["id"]);
                    // FolderWatchers starts machine 1 without a socket, so its start is awaited
                    // through the LogError message instead of a reply.
                    platform.Send("FolderWatchers", new { folders = new[] { Watch(1, watch1, "", url, "key-1") } });
                    platform.WaitFor("LogError", m => (string)m["message"] == "[machineId: 1] Equipment Hub has started polling for new files in folder: " + watch1);
                    platform.Send("TurnOnFaultCapture", Watch(1, watch1, "", url, "key-1", "ui-again"));
                    Assert.Equal("w", (string)reply("ui-again")["type"]);

                    // no yellow box: the info rectangle is sent, and the audit image saved
                    var info = post("cam_2024_03_06 08_00_00.png");
                    // authorization carries the watch's key, so the posts of the two machines
                    // differ as key-1 and key-2.
                    Assert.Equal("key-2", (string)info["authorization"]);
                    var body = info["body"];
                    Assert.Equal("2", (string)body["machine"]);
                    Assert.Equal("2024-03-06 08:00:00", (string)body["date"]);
                    Assert.Equal("80x30", PngSize(body["logoCrop"]));
                    Assert.Equal("120x50", PngSize(body["infoCrop"]));
                    // Without the yellow box errorMessage is empty and infoCrop is sent; the error
                    // screenshot below swaps the two.
                    Assert.Equal("", (string)body["errorMessage"]);
                    Assert.Equal("400x200", PngSize(body["base64Results"]));
                    // The audit copy is the whole screenshot under its own name; machine 1 has no
                    // audit folder.
                    Assert.Equal("400x200", PngSize(File.ReadAllBytes(Path.Combine(audit, "cam_2024_03_06 08_00_00.png"))));

                    var error = post("screen_2024_03_05 14_03_22.png");
                    Assert.Equal("key-1", (string)error["authorization"]);
                    body = error["body"];
                    Assert.Equal("1", (string)body["machine"]);
                    Assert.Equal("2024-03-05 14:03:22", (string)body["date"]);
                    Assert.Equal("80x30", PngSize(body["logoCrop"]));
                    Assert.Equal("150x40", PngSize(body["errorMessage"])); // the yellow box, found below searchHeight
                    // infoCrop is empty once an error box has been found.
                    Assert.Equal("", (string)body["infoCrop"]);
                    Assert.Equal("400x200", PngSize(body["base64Results"]));
                    platform.WaitFor("LogError", m => ((string)m["message"]).StartsWith("[machineId: 1] Data has been sent to cloud. Status: OK"));

                    // Only machine 2 is turned off; machine 1 keeps polling.
                    platform.Send("TurnOffFaultCapture", new { socket = "ui-off", id = 2 });
                    var off = reply("ui-off");
                    Assert.Equal("Equipment Hub has stopped listening for new files in folder", (string)off["message"]);
                    if (program == "EquipmentHub") // the older program does not answer for an id that is not polled
                    {
                        platform.Send("TurnOffFaultCapture", new { socket = "ui-off-again", id = 2 });
                        Assert.Equal("Equipment Hub was not listening for new files in folder", (string)reply("ui-off-again")["message"]);
                    }

                    // The next poll (30 s on) picks up machine 1's new screenshot, machine 2 is no longer polled
                    Screenshot(Path.Combine(watch2, "cam_2024_03_08 08_00_00.png"), false);
                    Screenshot(Path.Combine(watch1, "screen_2024_03_07 09_15_00.png"), true);
                    // Only machine 1's new file is posted.
                    Assert.Equal("1", (string)post("screen_2024_03_07 09_15_00.png")["body"]["machine"]);
                    // The hub's output must not mention the file dropped into the folder that is
                    // no longer polled.
                    Assert.DoesNotContain("cam_2024_03_08", hub.Output); // not even listed
                    // The screenshot named before the watch's date must never be queued.
                    Assert.DoesNotContain("screen_2024_01_01 10_00_00.png added to queue", hub.Output);
                }
            }
            finally
            {
                // The temporary folders are removed even after a failed assertion.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void OlderHubPostsEveryNewScreenshotOfOnePoll()
        {
            var dir = Path.Combine(Path.GetTempPath(), "faults-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Five names that differ only in the day digit, all after the date in Watch.
            var names = new[] { 1, 2, 3, 4, 5 }.Select(d => "screen_2024_04_0" + d + " 10_00_00.png").ToArray();
            foreach (var name in names) Screenshot(Path.Combine(dir, name), false);
            try
            {
                using (var platform = new Platform())
                using (var hub = new Hub("EquipmentHub.Older", platform))
                {
                    platform.WaitFor("ehVersion");
                    platform.Send("TurnOnFaultCapture", Watch(7, dir, "", platform.Url + "/fault-capture", "key-7", "ui-on"));
                    // one poll lists all five, in the folder's own order: each is posted once
                    foreach (var name in names)
                        platform.WaitForLine(l => (string)l["http"] == "POST /fault-capture" && (string)l["body"]["name"] == name, 45, "fault capture of " + name);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void OlderHubAppendsEachFolderErrorToItsLog()
        {
            using (var platform = new Platform())
            using (var hub = new Hub("EquipmentHub.Older", platform))
            {
                platform.WaitFor("ehVersion");
                // The older program keeps its log as log.txt in the hub's folder.
                string log = Path.Combine(hub.Folder, "log.txt");
                foreach (var socket in new[] { "ui-1", "ui-2" })
                {
                    // Each folder name differs, so the log must keep one error for each check and
                    // not only the last one.
                    platform.Send("CheckFaultCaptureFolder", new { socket, folder = "/missing-" + socket, wildcard = "*.png", machine = 4, listFiles = false });
                    platform.WaitFor("appError", m => (string)m["socket"] == socket);
                }
                // The log may be written after the appError arrives, so it is polled for up to 10
                // s until the second folder appears; the assertions after it run either way.
                var deadline = DateTime.UtcNow.AddSeconds(10);
                while (!(File.Exists(log) && File.ReadAllText(log).Contains("/missing-ui-2")) && DateTime.UtcNow < deadline) System.Threading.Thread.Sleep(100);
                string text = File.ReadAllText(log);
                Assert.Contains("Websocket service started", text);
                Assert.Contains("(/missing-ui-1) does not exist", text);
                Assert.Contains("(/missing-ui-2) does not exist", text);
            }
        }
    }
}
