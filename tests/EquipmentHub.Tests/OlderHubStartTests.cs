/*
 * Starts the older hub program and checks that it sends hi and ehVersion carrying its Uid, then
 * answers alive with HubAlive echoing the socket.
 */
using Xunit;

namespace EquipmentHub.Tests
{
    public class OlderHubStartTests
    {
        [Fact]
        public void OlderHubConnectsIntroducesItselfAndAnswersAlive()
        {
            using (var platform = new Platform())
            using (var hub = new Hub("EquipmentHub.Older", platform))
            {
                // hi carries the bare Uid as its whole payload, while ehVersion wraps it in a guid
                // field.
                Assert.Equal(hub.Uid, (string)platform.WaitFor("hi"));
                Assert.Equal(hub.Uid, (string)platform.WaitFor("ehVersion")["guid"]);

                platform.Send("alive", new { socket = "ui-1" });
                Assert.Equal("ui-1", (string)platform.WaitFor("HubAlive")["socket"]);
            }
        }
    }
}
