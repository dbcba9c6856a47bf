/*
 * Checks folders used for fault capture on behalf of a Socket.IO client. CheckFolder counts the
 * files in Folder that match a wildcard, and can also list them; CheckAuditFolder proves the
 * folder is writable by creating and deleting a temporary file. Both report success by emitting on
 * their own event with the shared jsonAnswer payload, which holds the socket id from the
 * constructor. Failures go through sendError, which emits "appError", logs to the socket console
 * tagged with the machine number, and appends a line to log.txt in the application directory.
 */
using EvilDICOM.Core;
using EvilDICOM.Core.Entities;
using FirebirdSql.Data.FirebirdClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Text;
using SocketIOClient;

namespace EquipmentHub.FaultCapture
{
    class FaultCapture
    {
        public string Folder { get; set; }
        public string Wildcard { get; set; }
        /// <summary>
        /// Used only to tag console log entries in sendError.
        /// </summary>
        public int Machine { get; set; }

        private Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        
        //socket
        private SocketIOClient.SocketIO WebSocket = null;

        //log file;
        private StringBuilder sb = new StringBuilder();
        private string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        public FaultCapture(string folder, string wildcard, int machine, SocketIOClient.SocketIO socket, string socketId)
        {
            Folder = folder;
            Wildcard = wildcard;
            Machine = machine;
            WebSocket = socket;

            jsonAnswer.Add("socket",socketId);
        }

        public void CheckFolder(bool listFiles) 
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(Folder);

                // Exists is false both for a missing path and for one the process cannot reach,
                // hence the combined message.
                if (!dir.Exists)
                {
                    this.sendError("Either the directory, (" + Folder + ") does not exist or the sevice does not have permissions to access it", "");
                    return;
                }

                // Wildcard uses GetFiles search-pattern syntax such as "*.txt", and only the top
                // directory is searched, not subfolders.
                FileInfo[] matchingFiles = dir.GetFiles(Wildcard);
                int fileCount = matchingFiles.Length;

                Console.WriteLine(string.Format("Number of files matching '{0}': {1}", Wildcard, fileCount));
                // Sent as a string. Add throws if "fileCount" is already present, as after an
                // earlier call on the same instance, and the general catch below then reports it
                // as a folder error.
                jsonAnswer.Add("fileCount", fileCount.ToString());

                if (listFiles)
                {
                    List<string> files = new List<string>();

                    foreach (FileInfo file in matchingFiles)
                    {
                        // Names only, without directory paths.
                        files.Add(file.Name);
                    }

                    jsonAnswer.Add("files", files);
                }

                WebSocket.EmitAsync("EhCheckFaultCaptureFolder", jsonAnswer);
            }           
            catch (UnauthorizedAccessException)
            {
                this.sendError("The service does not have permission to access the directory, " + Folder, "");
            }
            catch (Exception er)
            {
                this.sendError("Error while locating given folder, " + Folder, er.Message);
            }
        }

        public void CheckAuditFolder()
        {
            try
            {
                if (System.IO.Directory.Exists(Folder))
                {
                    Console.WriteLine("The folder exists.");

                    try
                    {
                        // Fixed name: File.Create truncates any existing testaudit.tmp, and the
                        // delete below then removes it.
                        string tempFileName = Path.Combine(Folder, "testaudit.tmp");

                        // Create a test file
                        using (FileStream fs = File.Create(tempFileName))
                        {
                            // File is automatically closed when using block ends
                        }

                        // Delete the test file immediately after creation
                        File.Delete(tempFileName);                        

                        // Emitted only after both the create and the delete succeeded, so delete
                        // permission is tested as well.
                        WebSocket.EmitAsync("EhCheckFaultCaptureAuditFolder", jsonAnswer);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        this.sendError("The service does not have permission to create files in the directory, " + Folder, "");
                    }
                    catch (Exception ex)
                    {
                        this.sendError("An error occurred while testing write access: to folder, " + Folder, ex.Message);
                    }
                }
                else
                {
                    this.sendError("Either the directory, (" + Folder + ") does not exist or does not have permissions to access it", "");
                    return;
                }
            }
            catch (UnauthorizedAccessException)
            {
                this.sendError("The service does not have permission to access the directory, " + Folder, "");
            }
            catch (Exception er)
            {
                this.sendError("Error while locating given folder, " + Folder, er.Message);
            }
        }

        private void sendError(string msg, string exception)
        {
            jsonAnswer["error"] = msg;

            WebSocket.EmitAsync("appError", jsonAnswer);
            // The machine number identifies the source in the console log, since the message
            // itself names only the folder.
            SocketConsoleLog.Log("machineId: " + Machine.ToString(), msg + ". " + exception);

            WriteToLog(msg, exception);
        }

        private void WriteToLog(string msg, string exception)
        {
            try
            {
                string now = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";

                sb.AppendLine(now + msg + "." + exception);
                // Appends, so log.txt grows across calls; sb is cleared on both paths, so a failed
                // write does not repeat the line next time.
                System.IO.File.AppendAllText(ProjectFilePath + "log.txt", sb.ToString());
                sb.Clear();
            }
            catch (Exception er)
            {
                Console.WriteLine("Error while appending to log file. " + er.ToString());
                sb.Clear();
            }
        }


    }
}
