/*
 * Sends folder check and listing commands to each hub program and checks the replies against
 * temporary folders that the tests fill and then delete. WaitFor returns the first matching event
 * ever printed, and several replies of one event arrive. So replies are picked out by socket in
 * the first test and by requestId in the second. The first test covers counts with and without a
 * file list, the audit check and missing folders. The second covers recursive listing, the
 * 2000-file cap and a request that names its caller with guid instead of socket.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EquipmentHub.Tests
{
    public class FolderTests
    {
        [Theory]
        [InlineData("EquipmentHub")]
        [InlineData("EquipmentHub.Older")]
        public void ChecksFaultCaptureAndAuditFolders(string program)
        {
            var dir = Path.Combine(Path.GetTempPath(), "folders-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Two of the three files match *.png, so the *.png check expects 2 and the * check
            // expects 3.
            foreach (var name in new[] { "a_2024_01_01 10_00_00.png", "b.png", "c.txt" }) File.WriteAllText(Path.Combine(dir, name), "");
            // missing is never created, so every request for it must fail.
            var missing = Path.Combine(dir, "missing");
            try
            {
                using (var platform = new Platform())
                using (var hub = new Hub(program, platform))
                {
                    platform.WaitFor("ehVersion");
                    Func<string, string, JToken> reply = (eventName, socket) => platform.WaitFor(eventName, m => (string)m["socket"] == socket);

                    platform.Send("CheckFaultCaptureFolder", new { socket = "ui-1", folder = dir, wildcard = "*.png", machine = 4, listFiles = true });
                    var listed = reply("EhCheckFaultCaptureFolder", "ui-1");
                    Assert.Equal("2", (string)listed["fileCount"]);
                    Assert.Equal(new[] { "a_2024_01_01 10_00_00.png", "b.png" }, listed["files"].Select(f => (string)f).OrderBy(f => f));
                    platform.Send("CheckFaultCaptureFolder", new { socket = "ui-2", folder = dir, wildcard = "*", listFiles = false });
                    var counted = reply("EhCheckFaultCaptureFolder", "ui-2");
                    Assert.Equal("3", (string)counted["fileCount"]);
                    // With listFiles false the reply carries the count but no files field at all.
                    Assert.Null(counted["files"]);

                    platform.Send("CheckFaultCaptureAuditFolder", new { socket = "ui-3", folder = dir, machine = 4 });
                    reply("EhCheckFaultCaptureAuditFolder", "ui-3");
                    // The audit check must leave no testaudit.tmp in the folder it checked.
                    Assert.False(File.Exists(Path.Combine(dir, "testaudit.tmp")));

                    platform.Send("CheckFaultCaptureFolder", new { socket = "ui-4", folder = missing, wildcard = "*.png", machine = 4, listFiles = true });
                    Assert.StartsWith("Either the directory, (" + missing + ") does not exist", (string)reply("appError", "ui-4")["error"]);
                    // The same error must also reach the platform as a LogError message, prefixed
                    // with the machine id that the request sent.
                    platform.WaitFor("LogError", m => ((string)m["message"]).StartsWith("[machineId: 4] Either the directory, (" + missing + ")"));
                    platform.Send("CheckFaultCaptureAuditFolder", new { socket = "ui-5", folder = missing });
                    Assert.StartsWith("Either the directory, (" + missing + ") does not exist", (string)reply("appError", "ui-5")["error"]);
                }
            }
            finally
            {
                // Runs whatever the outcome, and deletes the folder with every file the test made.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ListsFolderFilesWithRequestIdAndTruncation()
        {
            var dir = Path.Combine(Path.GetTempPath(), "list-" + Guid.NewGuid().ToString("N"));
            string small = Path.Combine(dir, "small"), many = Path.Combine(dir, "many");
            Directory.CreateDirectory(Path.Combine(small, "sub"));
            Directory.CreateDirectory(many);
            foreach (var name in new[] { "a.png", "b.png", "c.txt", Path.Combine("sub", "d.png") }) File.WriteAllText(Path.Combine(small, name), "");
            // 2001 files is one more than the 2000 the reply may list, so fileCount still says
            // 2001, files holds 2000 and truncated is true.
            for (int i = 0; i < 2001; i++) File.WriteAllText(Path.Combine(many, "f" + i + ".png"), "");
            try
            {
                using (var platform = new Platform())
                using (var hub = new Hub("EquipmentHub", platform))
                {
                    platform.WaitFor("ehVersion");
                    Func<string, string, JToken> reply = (eventName, requestId) => platform.WaitFor(eventName, m => (string)m["requestId"] == requestId);

                    platform.Send("ListFolderFiles", new { socket = "ui-1", requestId = "r-1", folder = small, wildcard = "*.png", recursive = true });
                    var listed = reply("EhListFolderFiles", "r-1");
                    Assert.Equal("ui-1", (string)listed["socket"]);
                    Assert.Equal("3", (string)listed["fileCount"]);
                    // Files in subfolders come back as paths relative to the folder with a
                    // backslash separator. Ordinal order puts sub\d.png after b.png.
                    Assert.Equal(new[] { "a.png", "b.png", "sub\\d.png" }, listed["files"].Select(f => (string)f).OrderBy(f => f, StringComparer.Ordinal));
                    Assert.False((bool)listed["truncated"]);
                    Assert.False((bool)listed["incomplete"]);

                    // This request names its caller with guid only, and the reply must still carry
                    // that name back as socket.
                    platform.Send("ListFolderFiles", new { guid = "ui-2", requestId = "r-2", folder = many, wildcard = "*.png" });
                    var capped = reply("EhListFolderFiles", "r-2");
                    Assert.Equal("ui-2", (string)capped["socket"]);
                    Assert.Equal("2001", (string)capped["fileCount"]);
                    Assert.Equal(2000, capped["files"].Count());
                    Assert.True((bool)capped["truncated"]);
                    Assert.False((bool)capped["incomplete"]);

                    var missing = Path.Combine(dir, "missing");
                    platform.Send("ListFolderFiles", new { socket = "ui-3", requestId = "r-3", folder = missing });
                    // The error reply is matched by requestId, so it must carry the request's id.
                    Assert.StartsWith("Either the directory, (" + missing + ") does not exist", (string)reply("appError", "r-3")["error"]);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
