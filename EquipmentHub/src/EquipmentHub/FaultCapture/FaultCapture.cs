/*
 * Checks a machine's configured folder on request and reports the outcome to the UI over a
 * Socket.IO connection. Each instance builds one reply dictionary, seeded with the socket id in
 * the constructor. CheckFolder adds the matching file count, and the file names if asked, before
 * emitting it. CheckAuditFolder proves write access by creating and deleting a temporary file.
 * Every failure path goes through sendError, which puts an "error" key into that same dictionary,
 * emits it as "appError", and writes the message to the console log and the local log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Text;
using SocketIOClient;

namespace EquipmentHub.FaultCapture
{
    class FaultCapture
    {
        public string Folder { get; set; }
        public string Wildcard { get; set; }
        public int Machine { get; set; }

        /// <summary>
        /// One reply payload is reused by every emit of this instance, so an error reply also
        /// carries the "socket" id and any keys added before the failure, such as fileCount.
        /// </summary>
        Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        SocketIOClient.SocketIO WebSocket = null;
        StringBuilder sb = new StringBuilder();
        private string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        public FaultCapture(string folder, string wildcard, int machine, SocketIO socket, string socketId)
        {
            this.Folder = folder;
            this.Wildcard = wildcard;
            this.Machine = machine;
            WebSocket = socket;
            jsonAnswer.Add("socket", socketId);
        }

        public void CheckFolder(Boolean listFiles)
        {
            try
            {
                // Create a DirectoryInfo object for the given directory
                DirectoryInfo directoryInfo = new DirectoryInfo(this.Folder);

                // Check if the directory exists
                if (!directoryInfo.Exists)
                {
                    // DirectoryInfo.Exists is false both for a missing folder and for one the
                    // process cannot see, which is why the message names both causes.
                    sendError("Either the directory, (" + this.Folder + ") does not exist or the sevice does not have permissions to access it", "");
                    return;
                }
                // Get the matching files in the directory
                FileInfo[] files = directoryInfo.GetFiles(this.Wildcard);

                int fileCount = files.Length;

                Console.WriteLine($"Number of files matching '{this.Wildcard}': {fileCount}");

                jsonAnswer.Add("fileCount", fileCount.ToString());

                if (listFiles)
                {
                    List<string> listFile = new List<string>();
                    foreach (FileInfo file in files)
                    {
                        listFile.Add(file.Name);
                    }
                    jsonAnswer.Add("files", listFile);
                }
                // The returned task is not awaited, so the method returns without waiting for the
                // send to finish.
                this.WebSocket.EmitAsync("EhCheckFaultCaptureFolder", new Object[] { jsonAnswer });

            }
            catch (UnauthorizedAccessException)
            {
                sendError("The service does not have permission to access the directory, " + this.Folder, "");
            }
            catch (Exception ex)
            {
                sendError("Error while locating given folder, " + this.Folder, ex.Message);
            }
        }

        public void CheckAuditFolder()
        {
            try
            {
                if (Directory.Exists(this.Folder))
                {
                    Console.WriteLine("The folder exists.");

                    // Check write access by attempting to create a temporary file
                    try
                    {
                        // File.Create overwrites any existing file with this name, and the delete
                        // that follows removes it.
                        string testFilePath = Path.Combine(this.Folder, "testaudit.tmp");
                        // The empty using block closes the handle so that the delete is not
                        // blocked by this process's own open stream.
                        using (FileStream fs = File.Create(testFilePath)) { }
                        File.Delete(testFilePath); // Clean up the temporary file
                        // Success is emitted only after both the create and the delete have gone
                        // through.
                        this.WebSocket.EmitAsync("EhCheckFaultCaptureAuditFolder", new Object[] { jsonAnswer });

                    }
                    catch (UnauthorizedAccessException)
                    {
                        sendError("The service does not have permission to create files in the directory, " + this.Folder, "");
                    }
                    catch (Exception ex)
                    {
                        sendError("An error occurred while testing write access: to folder, " + this.Folder, ex.Message);
                    }
                }
                else
                {
                    sendError("Either the directory, (" + this.Folder + ") does not exist or does not have permissions to access it", "");
                    return;
                }
            }
            catch (UnauthorizedAccessException)
            {
                sendError("The service does not have permission to access the directory, " + this.Folder, "");
            }
            catch (Exception ex)
            {
                sendError("Error while locating given folder, " + this.Folder, ex.Message);
            }
        }


        /// <summary>
        /// The error text is stored first, then the UI is notified, then the message is logged; the
        /// "error" key stays in jsonAnswer for any later emit from this instance.
        /// </summary>
        private void sendError(string msg, string exception) //taking care of errors here, post message to UI and write to logs
        {
            jsonAnswer["error"] = msg;
            this.WebSocket.EmitAsync("appError", new Object[] { jsonAnswer });  // -->post to UI
            SocketConsoleLog.Log("machineId: " + this.Machine, msg + ". " + exception);
            WriteToLog(msg, exception);
        }


        private void WriteToLog(string msg, string exception) //format err message and append it to the local log
        {
            try
            {
                // The entry is the UTC time in brackets, then the message, a period and the
                // exception text; with an empty exception string it ends in just the period.
                string timestamp = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] "; //timestamp UTC
                // sb is cleared after each append, failed or not, so every log entry holds exactly one line.
                sb.AppendLine(timestamp + msg + "." + exception);
                LocalLog.Append(sb.ToString());
                sb.Clear();
            }
            catch (Exception e)
            {
                // A log write failure is only printed to the console and never rethrown, so
                // sendError always runs to its end.
                Console.WriteLine("Error while appending to log file. " + e.ToString());
                sb.Clear();
                return;
            }
        }
    }
}
