/*
 * Runs each built hub program against the platform and a python script that serves a serial meter
 * as COM7 in the hub's folder. It checks that a connection check answers the caller and closes the
 * port, and that a reset request writes 'Z' to the port. The script's stdout lines collect in
 * received, and PulseAll wakes the printed helper. Commands are sent only after the script reports
 * ready and the hub announces its version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace EquipmentHub.Tests
{
    public class FlukeTests
    {
        [Theory]
        [InlineData("EquipmentHub")]
        [InlineData("EquipmentHub.Older")]
        public void HubOpensTheFlukePortAndResetsTheMeter(string program)
        {
            // The preloaded library goes into the hub's environment only, so it affects the hub
            // process and not the script.
            var shim = new Dictionary<string, string> { ["LD_PRELOAD"] = Path.Combine(Repo.Root, "stubs", "serial", "ptyshim.so") };
            var received = new List<string>();
            var errors = new StringBuilder();
            using (var platform = new Platform())
            using (var hub = new Hub(program, platform, null, shim))
            {
                // the meter's port appears as COM7 in the hub's working folder
                var fluke = Repo.Start("python3", "fluke.py \"" + hub.Folder + "\" --port 7", Path.Combine(Repo.Root, "stubs", "serial"),
                    line => { lock (received) { received.Add(line); Monitor.PulseAll(received); } }, errors);
                try
                {
                    // printed waits up to 10 s for an exact stdout line and returns false once the
                    // deadline passes. Monitor.Wait releases the lock while waiting, so the reader
                    // thread can add lines meanwhile.
                    Func<string, bool> printed = what =>
                    {
                        var deadline = DateTime.UtcNow.AddSeconds(10);
                        lock (received)
                            while (!received.Contains(what))
                                if (DateTime.UtcNow > deadline || !Monitor.Wait(received, deadline - DateTime.UtcNow)) return false;
                        return true;
                    };
                    Assert.True(printed("ready " + Path.Combine(hub.Folder, "COM7")), "fluke stand-in: " + errors);
                    platform.WaitFor("ehVersion");

                    platform.Send("CheckFlukeConnection", new { socket = "ui-1", serialPort = "7" });
                    Assert.Equal("ui-1", (string)platform.WaitFor("EhCheckFlukeConnection")["socket"]);
                    platform.WaitFor("appLog", m => (string)m["log"] == "Serial port COM7 closed");

                    platform.Send("ResetFluke", new { socket = "ui-2", serialPort = "7" });
                    Assert.Equal("Device reset", (string)platform.WaitFor("sendReset", m => (string)m["socket"] == "ui-2")["results"]);
                    // The script prints what it reads from the port, so the reset must arrive
                    // there as the single character Z.
                    Assert.True(printed("received 'Z'"), string.Join("\n", received));
                    Assert.Empty(platform.Lines(l => (string)l["event"] == "appError"));
                }
                finally
                {
                    // SIGTERM lets the stand-in end its socat
                    using (var kill = Process.Start("kill", "-TERM " + fluke.Id)) kill.WaitForExit();
                    // Repo.Stop then kills the script if it is still running after these 5 s.
                    fluke.WaitForExit(5000);
                    Repo.Stop(fluke);
                }
            }
        }
    }
}
