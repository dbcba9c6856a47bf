/*
 * Finds result files under a folder tree for one day and one device serial number, and returns
 * them to a socket client as a JSON array of name and Base64 content pairs. DownloadMPCImport
 * turns the Unix-millisecond date into a DateTime and calls SerializeMPCFilesByDirectory. That
 * method lists folders whose names contain SN, reads the date and serial number out of each name,
 * and packs every file matching the requested name in the folders that match. A folder that fails
 * is counted and skipped. A failure of the whole search is reported on the socket and returns
 * null, and DownloadMPCImport then emits nothing.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Text;
using SocketIOClient;
using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;

namespace AllaLix
{
    class MPCImportHandler
    {
       
        private Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        private SocketIO WebSocket = null;
        private StringBuilder sb = new StringBuilder();
        private string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;
               
        public MPCImportHandler(SocketIO socket, string socketId)
        {
            WebSocket = socket;
            jsonAnswer["socket"] = socketId;
        }


        public void DownloadMPCImport(string fileName, string mpcDirectory, int serialNumber, string dateString, bool recursiveSearch)
        {

            DirectoryInfo dir = new DirectoryInfo(mpcDirectory);
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0);
            // Unix milliseconds as in the IBA handler; a bad string is reported like a failed
            // lookup.
            DateTime dt;
            try
            {
                dt = epoch.AddMilliseconds(long.Parse(dateString));
            }
            catch (Exception exc)
            {
                sendError("Error while looking up MPC Import files.", exc.Message);
                return;
            }
            // recursiveSearch decides whether folders below the first level are searched as well.
            string serializedFile = SerializeMPCFilesByDirectory(dir, fileName, dt, serialNumber, recursiveSearch);

            // Null means the error has already been reported. An empty search still emits, with an
            // empty JSON array as results.
            if (serializedFile == null)
            {
                return;
            }
            jsonAnswer["results"] = serializedFile;
            WebSocket.EmitAsync("EhDownloadMPCImport", jsonAnswer);
        }



        // Serialize alternate/derived monitoring system + constancy results
        public string SerializeMPCFilesByDirectory(DirectoryInfo masterFolder, string resultFileName, DateTime recoveryDate, int serialNumber, bool recurse=false)
        {
            try
            {
                int numberOfFilesFound = 0;
                int numberOfSkippedFolders = 0;
                DirectoryInfo d = new DirectoryInfo(masterFolder.FullName);
                List<SerializedFile> serializedFiles = new List<SerializedFile>();

                SearchOption so;

                if (recurse == true)
                {
                    so = SearchOption.AllDirectories;
                }
                else
                {
                    so = SearchOption.TopDirectoryOnly;
                }

                //Results folders are named according to the following pattern: [SN#####]-YYYYMMDDHHmmss, where SN##### is the serial number and YYYY-MM-DD-HH-mm-ss is the date+time the test was run.
                //Pattern check
                var directories = EnumerateReadableDirectories(d, "*SN*", so);

                foreach (DirectoryInfo f in directories)
                {
                    //Parse DATE from folder name + check it matches the requested date
                    try
                    {
                        // A name without a parsable date yields DateTime(1,1,1). That fails the
                        // comparison for any later request date, so the folder is passed over
                        // without being counted as skipped.
                        DateTime results_date = ParseDirectoryNameForDate(f.Name);

                        // .Date drops the time of day on both sides, so a run at any time on the
                        // requested day matches.
                        if (results_date.Date == recoveryDate.Date)
                        {
                            //Parse SERIAL NUMBER from folder name + check it matches the requested serial number
                            int results_sn = ParseDirectoryNameForSN(f.Name);

                            // ParseDirectoryNameForSN returns -1 when no number can be read after
                            // SN.
                            if (results_sn == serialNumber)
                            {

                                //Inside this directory, we take the first file [connot be more than one] matching the MPC import file name
                                foreach (FileInfo fileInfo in f.EnumerateFiles(resultFileName, SearchOption.TopDirectoryOnly))
                                {
                                    // Each matching file is read whole into memory and counted.
                                    serializedFiles.Add(SerializeFile(fileInfo));
                                    numberOfFilesFound = numberOfFilesFound + 1;
                                }

                            }
                        }

                    }
                    catch (Exception exc)
                    {
                        // An exception for one folder, for example a read failure in
                        // SerializeFile, skips only that folder; files already added from it stay
                        // in the list.
                        numberOfSkippedFolders++;
                        SocketConsoleLog.Log("MPC", "Skipped MPC result folder " + f.Name + ": " + exc.Message);
                    }
                }

                if (numberOfSkippedFolders > 0)
                {
                    SocketConsoleLog.Log("MPC", numberOfSkippedFolders.ToString() + " MPC result folder(s) could not be read and are NOT included in this import");
                }

                if (numberOfFilesFound > 0)
                {
                    SocketConsoleLog.Log("MPC", numberOfFilesFound.ToString() + " " + resultFileName + " files found for date " + recoveryDate.ToString("yyyy-MM-dd") + " with serial number: " + serialNumber.ToString());
                }
                else
                {
                    SocketConsoleLog.Log("MPC", "No " + resultFileName + " files found for date " + recoveryDate.ToString("yyyy-MM-dd") + " with serial number: " + serialNumber.ToString());
                }

                // Indented JSON of filename and filedata objects, named after SerializedFile's
                // public fields.
                return Newtonsoft.Json.JsonConvert.SerializeObject(serializedFiles, Newtonsoft.Json.Formatting.Indented);
            }
            catch(Exception exc)
            {
                sendError("Error while looking up MPC Import files.", exc.Message);
                return null;
            }
        }

        // Like DirectoryInfo.EnumerateDirectories, but a subfolder that cannot be read is skipped
        // instead of ending the whole search.
        private static List<DirectoryInfo> EnumerateReadableDirectories(DirectoryInfo folder, string pattern, SearchOption so)
        {
            // GetDirectories(pattern) checks only the direct children of folder. Each child is
            // then searched in turn, so matching folders at any depth are collected, including
            // folders inside other matches. An access error on the starting folder itself is not
            // caught here and reaches the caller's outer catch.
            List<DirectoryInfo> found = new List<DirectoryInfo>(folder.GetDirectories(pattern));
            if (so == SearchOption.AllDirectories)
            {
                foreach (DirectoryInfo subFolder in folder.GetDirectories())
                {
                    try
                    {
                        found.AddRange(EnumerateReadableDirectories(subFolder, pattern, so));
                    }
                    catch (UnauthorizedAccessException exc)
                    {
                        SocketConsoleLog.Log("MPC", "Skipped folder " + subFolder.FullName + ": " + exc.Message);
                    }
                }
            }
            return found;
        }

        private static string GetParentFolderName(FileInfo f)
        {
            return f.Directory.Name;
        }
        private static int ParseDirectoryNameForSN(string parentFolderName)
        {
            // Takes the first SN followed by digits. For example, "X_SN00123-..." gives 123, since
            // int.TryParse drops leading zeros. A run of digits too long for an int gives -1.
            Match match = Regex.Match(parentFolderName, @"SN[\d]+");
            if (match.Success)
            {
                var result = match.Value;
                bool success = int.TryParse(result.Substring(2, result.Length - 2), out int sn);
                if (success)
                {
                    return sn;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                return -1;
            }
        }
        private static DateTime ParseDirectoryNameForDate(string parentFolderName)
        {
            // The leading dash ties the match to the timestamp part of the name. The optional
            // dashes accept both fourteen packed digits and the same fields separated by dashes.
            // The first character is then cut off and the inner dashes removed before exact
            // parsing, so impossible values such as a thirteenth month give DateTime(1,1,1).
            Match match = Regex.Match(parentFolderName, @"\-\d{4}-?\d{2}-?\d{2}-?\d{2}-?\d{2}-?\d{2}");
            if (match.Success)
            {
                DateTime dateTime;
                string test = match.Value.Substring(1, match.Value.Length - 1);
                bool success = DateTime.TryParseExact(test.Replace("-", ""), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime);
                if (success)
                {
                    return dateTime;
                }
                else
                {
                    return new DateTime(1, 1, 1);
                }
            }
            else
            {
                return new DateTime(1, 1, 1);
            }
        }


        private static SerializedFile SerializeFile(FileInfo f)
        {
            //Because the IBA import file just has its user-chosen name, and there are sometimes multiple files from the same MPC per day, we record the parent folder in the name
            string fileName = GetParentFolderName(f) + ".csv";
            byte[] bytes = File.ReadAllBytes(f.FullName);
            // Base64 lets any bytes travel unchanged inside a JSON string; the encoded text is
            // about four thirds of the file size.
            string encodedFile = System.Convert.ToBase64String(bytes);
            SerializedFile serializedFile = new SerializedFile()
            {
                filename = fileName,
                filedata = encodedFile
            };
            return serializedFile;
        }



        /// <summary>
        /// Unlike the other handlers, the error key here carries the message and the exception text
        /// together.
        /// </summary>
        private void sendError(string msg, string exception)
        {
            jsonAnswer["error"] = msg + " " + exception;
            WebSocket.EmitAsync("appError", jsonAnswer);
            SocketConsoleLog.Log("MPC", msg + ". " + exception);
            WriteToLog(msg, exception);
        }

        /// <summary>
        /// Same line format as the other handlers; a failed append goes only to the console.
        /// </summary>
        private void WriteToLog(string msg, string exception)
        {
            try
            {
                string time = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                sb.AppendLine(time + msg + "." + exception);
                LocalLog.Append(sb.ToString());
                sb.Clear();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while appending to log file. " + e.ToString());
            }
        }
    }
}
