/*
 * Finds result files in folders whose names carry a serial number and a timestamp, and sends their
 * contents over Socket.IO as base64 inside JSON. DownloadMPCImport turns an epoch-millisecond
 * string into a date and calls SerializeMPCFilesByDirectory. That method scans for "*SN*" folders,
 * optionally at every depth, and keeps those whose name date and SN number match the request. Each
 * matching file is read whole and labelled with its parent folder's name plus ".csv". Errors emit
 * appError, go to the socket console log and are appended to log.txt.
 */
using Newtonsoft.Json;
using SocketIOClient;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace AllaLix
{
    class MPCImportHandler
    {
        Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        private SocketIO WebSocket = null;
        StringBuilder sb = new StringBuilder();
        private string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        public MPCImportHandler(SocketIO socket, string socketId)
        {
            this.WebSocket = socket;
            jsonAnswer["socket"] = socketId;
        }

        /// <summary>
        /// A dateString that is not a number reports an error and returns before anything is
        /// searched or emitted.
        /// </summary>
        public void DownloadMPCImport(string fileName, string mpcDirectory, int serialNumber, string dateString, bool recursiveSearch)
        {
            // Fetch triggered
            DirectoryInfo inputDirectory = new DirectoryInfo(mpcDirectory);

            DateTime epoch_time = new DateTime(1970, 1, 1, 0, 0, 0);
            DateTime recovery_date;
            // The full timestamp is kept here, but only its date part is compared later.
            try { recovery_date = epoch_time.AddMilliseconds(long.Parse(dateString)); }
            catch (Exception e)
            {
                sendError("Error while looking up MPC Import files.", e.Message);
                return;
            }

            // On failure the serializer has already sent an error and returns an empty string,
            // which is still emitted below as results.
            string serialized = SerializeMPCFilesByDirectory(
                inputDirectory,
                fileName,
                recovery_date,
                serialNumber,
                recursiveSearch);


            // Send the collected data back over the socket
            jsonAnswer["results"] = serialized;
            WebSocket.EmitAsync("EhDownloadMPCImport", jsonAnswer);


        }

        public string SerializeMPCFilesByDirectory(DirectoryInfo masterFolder, string resultFileName, DateTime recoveryDate, int serialNumber, bool recurse = false)
{

            try {

                int counter = 0;
                var searchFolder = new DirectoryInfo(masterFolder.FullName);
                var ObjToSerialize = new List<SerializedFile>();
                // With recurse set, "*SN*" folders at any depth below the master folder are
                // checked.
                var searchOption = (recurse) ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

                // Look for directories with SN within the provided folder.
                foreach (var SN_folder in EnumerateReadableDirectories(searchFolder, "*SN*", searchOption))
                {
                    try {
                        // The try sits around each folder, so an error skips only that folder. A
                        // name without a parseable date yields 1 Jan year 1, which matches no real
                        // request.
                        if (ParseDirectoryNameForDate(SN_folder.Name).Date == recoveryDate.Date) // Compared dates without time
                        {

                            // Folder name is SN, check which SN it is.
                            int folder_SN = ParseDirectoryNameForSN(SN_folder.Name);

                            // If the serial number matches
                            if (folder_SN == serialNumber)
                            {
                                // Search for result files in the SN folder
                                foreach (var result_file in SN_folder.EnumerateFiles(resultFileName, SearchOption.TopDirectoryOnly))
                                {
                                    // Files are read inside the folder's try. A file that fails to
                                    // read makes the rest of that folder's files be skipped as
                                    // well.
                                    ObjToSerialize.Add(SerializeFile(result_file));
                                    counter++;
                                }
                            }

                        }
                    }

                    catch (Exception e) { SocketConsoleLog.Log("MPC", "Skipped MPC result folder " + SN_folder.Name + ": " + e.Message); }
                }
                if (counter > 0)
                {
                    SocketConsoleLog.Log("MPC", counter + " " + resultFileName + " files found for date " + recoveryDate.ToString("yyyy-MM-dd") + " with serial number: " + serialNumber);
                }
                else {
                    SocketConsoleLog.Log("MPC", "No " + resultFileName + " files found for date " + recoveryDate.ToString("yyyy-MM-dd") + " with serial number: "  + serialNumber);
                }
                 

                // A JSON array of {filename, filedata} objects; when nothing matched it is "[]".
                return JsonConvert.SerializeObject(ObjToSerialize, Formatting.Indented);
            }
            catch (Exception e)
            {
                sendError("Error while looking up MPC Import files.",e.Message);
                return "";
            }
}

// Like DirectoryInfo.EnumerateDirectories, but a subfolder that cannot be read is skipped
// instead of ending the whole search.
private static List<DirectoryInfo> EnumerateReadableDirectories(DirectoryInfo folder, string pattern, SearchOption searchOption)
{
    // Matches directly inside this folder come first. The recursion then descends into every
    // subfolder, matching or not, so an SN folder nested under any parent is found.
    var found = new List<DirectoryInfo>(folder.GetDirectories(pattern));
    if (searchOption == SearchOption.AllDirectories)
    {
        foreach (var subFolder in folder.GetDirectories())
        {
            try { found.AddRange(EnumerateReadableDirectories(subFolder, pattern, searchOption)); }
            catch (UnauthorizedAccessException e) { SocketConsoleLog.Log("MPC", "Skipped folder " + subFolder.FullName + ": " + e.Message); }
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
    // Takes the first "SN" followed by digits. For a name containing "SN1234", this gives
    // "SN1234", and the substring after the two letters parses to 1234.
    System.Text.RegularExpressions.Match m_SN = System.Text.RegularExpressions.Regex.Match(parentFolderName, @"SN[\d]+");
    if (m_SN.Success)
    {
        // Digits too large for an int make TryParse fail, and -1 is returned.
        bool result = int.TryParse(m_SN.Value.Substring(2, m_SN.Value.Length - 2), out int SNfromFolder);
        if (result)
        { return SNfromFolder; }
        else { return -1; }
    }
    else return -1;
}

private static DateTime ParseDirectoryNameForDate(string parentFolderName)
{
    // Needs a hyphen followed by 14 digits in pairs after the four-digit year, optionally
    // separated by hyphens, for example "-YYYYMMDDhhmmss" or "-YYYY-MM-DD-hh-mm-ss".
    System.Text.RegularExpressions.Match m_Date = System.Text.RegularExpressions.Regex.Match(parentFolderName, @"\-\d{4}-?\d{2}-?\d{2}-?\d{2}-?\d{2}-?\d{2}");
    if (m_Date.Success)
    {
        string dateInNameString = m_Date.Value.Substring(1, m_Date.Value.Length - 1);
        // After the hyphens are removed, the 14 digits must form a real date and time. A month of
        // 13, for example, fails and gives 1 Jan year 1.
        bool result = DateTime.TryParseExact(dateInNameString.Replace("-", ""), "yyyyMMddHHmmss", null, DateTimeStyles.None, out DateTime dateInNameValue);
        if (result)
        { return dateInNameValue; }
        else { return new DateTime(1, 1, 1); }
    }
    else return new DateTime(1, 1, 1);
}

private static SerializedFile SerializeFile(FileInfo f)
{
    // Named after the folder, not the file, so files with the same name in different SN folders
    // arrive under distinct names.
    var filename = GetParentFolderName(f) + ".csv";
    var contents = File.ReadAllBytes(f.FullName);
    var bstr = Convert.ToBase64String(contents);

    return new SerializedFile
    {
        filename = filename,
        filedata = bstr
    };
}

private void sendError(string msg, string exception)
{
    // Unlike the other handlers, the emitted error text includes the exception message.
    jsonAnswer["error"] = msg + " " + exception;
    WebSocket.EmitAsync("appError", jsonAnswer);
    SocketConsoleLog.Log("MPC", msg + ". " + exception);
    WriteToLog(msg, exception);
}

private void WriteToLog(string msg, string exception)
{
    try
    {
        string timeStamp = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
        sb.AppendLine(timeStamp + msg + "." + exception);
        System.IO.File.AppendAllText(ProjectFilePath + "log.txt", sb.ToString());
        sb.Clear();
    }
    catch (Exception e)
    {
        Console.WriteLine("Error while appending to log file. " + e.ToString());
    }
}
    }

/// <summary>
/// One file as sent to the client: a name and the base64 text of its bytes.
/// </summary>
public class SerializedFile
{
    public string filename;
    public string filedata;
}
}
