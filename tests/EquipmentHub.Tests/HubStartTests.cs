/*
 * Starts the current hub against the platform and checks four things in order: its greeting (hi
 * with its uid, then ehVersion with the same uid), the server-information log line, the alive
 * answer and the log download. Each reply must echo the socket that its request sent.
 */
using Xunit;

namespace EquipmentHub.Tests
{
    public class HubStartTests
    {
        [Fact]
        public void HubConnectsIntroducesItselfAndAnswersAliveAndLogRequest()
        {
            using (var platform = new Platform())
            using (var hub = new Hub("EquipmentHub", platform))
            {
                Assert.Equal(hub.Uid, (string)platform.WaitFor("hi"));
                Assert.Equal(hub.Uid, (string)platform.WaitFor("ehVersion")["guid"]);
                // logged (to log.txt, then to the platform) after the server's hi answer
                platform.WaitFor("LogError", m => ((string)m["message"]).StartsWith("[Server Information]"));

                platform.Send("alive", new { socket = "ui-1" });
                Assert.Equal("ui-1", (string)platform.WaitFor("HubAlive")["socket"]);

                platform.Send("DownloadLogFile", new { socket = "ui-2", requestId = "r-7" });
                var reply = platform.WaitFor("EhDownloadLogFile");
                Assert.Equal("ui-2", (string)reply["socket"]);
                Assert.Equal("r-7", (string)reply["requestId"]);
                Assert.Equal(hub.Uid, (string)reply["guid"]);
                string log = (string)reply["log"];
                // The downloaded log must already hold the start message and the hub's uid,
                // together with the caller's socket and requestId.
                Assert.Contains("Websocket service started", log);
                Assert.Contains(hub.Uid, log);
            }
        }
    }
}
