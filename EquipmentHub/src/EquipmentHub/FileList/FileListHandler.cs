using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using SocketIOClient;

namespace EquipmentHub.FileList
{
    /// <summary>
    /// Lists the files matching Wildcard under one folder and answers on the socket. Each instance
    /// holds per-request state (answer dictionary, stopwatch, stop flag), so use one instance per
    /// request.
    /// </summary>
    internal class FileListHandler
    {
        // Cap the number of file names returned over the socket. A folder matching the
        // wildcard but holding more files than this is flagged as truncated.
        private const int MaxFiles = 2000;
        // How deep to recurse. 0 = only this folder's direct files; 1 = also the
        // immediate subfolders.
        private const int RecursiveDepth = 1;
        private readonly int maxDepth;
        // Caps for the whole walk so one huge folder can't tie up the socket.
        private static readonly TimeSpan MaxDuration = TimeSpan.FromSeconds(45);
        private const int MaxFolders = 20000;

        // Directory enumeration reads from network shares/USB devices, so allow only a
        // small number of listings at once and answer with an error while exhausted.
        private const int MaxConcurrentListings = 2;
        /// <summary>
        /// Shared by every instance and only changed through Interlocked, so concurrent requests
        /// see one count.
        /// </summary>
        private static int runningListings = 0;

        private System.Diagnostics.Stopwatch elapsed;
        private bool stoppedEarly;

        public string Folder { get; set; }
        public string Wildcard { get; set; }

        private Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        private SocketIO WebSocket = null;
        private StringBuilder sb = new StringBuilder();
        private string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        public FileListHandler(string folder, string wildcard, bool recursive, string requestId, SocketIO socket, string socketId)
        {
            Folder = folder;
            // A recursive request gets depth 1: the root's files plus those of its direct
            // subfolders, never deeper.
            maxDepth = recursive ? RecursiveDepth : 0;
            // A blank wildcard lists every file.
            Wildcard = string.IsNullOrWhiteSpace(wildcard) ? "*.*" : wildcard;
            WebSocket = socket;
            jsonAnswer["socket"] = socketId;
            if (!string.IsNullOrEmpty(requestId)) jsonAnswer["requestId"] = requestId;
        }

        public void ListFiles()
        {
            // Increment first, then check. A request over the limit undoes its own increment and
            // returns before the try, so the finally never decrements it a second time.
            if (Interlocked.Increment(ref runningListings) > MaxConcurrentListings)
            {
                Interlocked.Decrement(ref runningListings);
                sendError("The Equipment Hub is already listing other folders. Please try again in a moment", "");
                return;
            }
            try
            {
                if (string.IsNullOrWhiteSpace(Folder))
                {
                    sendError("No folder was given to list", "");
                    return;
                }

                DirectoryInfo rootDirectory = new DirectoryInfo(Folder);
                if (!rootDirectory.Exists)
                {
                    sendError("Either the directory, (" + Folder + ") does not exist or the service does not have permissions to access it", "");
                    return;
                }

                List<string> fileList = new List<string>();
                int totalFiles = 0;
                int skippedFolders = 0;
                int foldersVisited = 0;
                elapsed = System.Diagnostics.Stopwatch.StartNew();
                stoppedEarly = false;

                // The root is passed with isRoot true, so an unreadable root reaches the catch
                // blocks below as an error instead of being counted as a skipped folder.
                collect(rootDirectory, "", 0, true, fileList, ref totalFiles, ref skippedFolders, ref foldersVisited);

                Console.WriteLine(string.Format("Number of files matching '{0}' in {1}: {2}", Wildcard, Folder, totalFiles));
                jsonAnswer["folder"] = Folder;
                // The count includes matches past MaxFiles. With 2500 matches, fileCount is "2500"
                // and files holds the first 2000.
                jsonAnswer["fileCount"] = totalFiles.ToString();
                jsonAnswer["files"] = fileList;
                // Truncated when the MaxFiles cap was exceeded or the walk was cut short.
                jsonAnswer["truncated"] = stoppedEarly || totalFiles > fileList.Count;
                jsonAnswer["incomplete"] = stoppedEarly;
                jsonAnswer["skippedFolders"] = skippedFolders;
                WebSocket.EmitAsync("EhListFolderFiles", jsonAnswer);
            }
            catch (UnauthorizedAccessException)
            {
                sendError("The service does not have permission to access the directory, " + Folder, "");
            }
            catch (Exception e)
            {
                sendError("Error while listing files in given folder, " + Folder, e.Message);
            }
            finally
            {
                Interlocked.Decrement(ref runningListings);
            }
        }

        // Collects matching file names, counting every match even after the MaxFiles
        // display cap. When recursing, each subdirectory contributes its own files
        // (prefixed with its relative path); folders that can't be read are skipped
        // and counted rather than failing the whole listing. Bails out once the walk
        // exceeds its folder count or time budget so it returns a partial result.
        private void collect(DirectoryInfo dir, string prefix, int depth, bool isRoot,
                             List<string> fileList, ref int fileCount, ref int skippedFolders, ref int foldersVisited)
        {
            // Counted before enumerating, so unreadable folders also count toward MaxFolders.
            foldersVisited++;
            IEnumerable<DirectoryInfo> subDirs;
            try
            {
                foreach (FileInfo file in dir.EnumerateFiles(Wildcard))
                {
                    fileCount++;
                    if (fileList.Count < MaxFiles)
                        fileList.Add(prefix + file.Name);
                    // Once time runs out, stoppedEarly stays set and every caller up the recursion
                    // stops at its next check.
                    if (outOfTime())
                        return;
                }
            }
            catch (Exception e) when (!isRoot && isUnreadableFolder(e))
            {
                skippedFolders++;   // one unreadable subfolder is skipped, not fatal
                return;
            }

            // The depth test comes after the file loop, so folders at the deepest level still list
            // their files.
            if (depth >= maxDepth)
                return;

            try
            {
                // Enumeration is lazy, so access errors can also surface inside the foreach below,
                // which has its own catch. Unlike the file catch, these catches apply to the root
                // too.
                subDirs = dir.EnumerateDirectories();
            }
            catch (Exception e) when (isUnreadableFolder(e))
            {
                skippedFolders++;
                return;
            }

            try
            {
                foreach (DirectoryInfo sub in subDirs)
                {
                    if (foldersVisited >= MaxFolders || outOfTime())
                    {
                        stoppedEarly = true;
                        return;
                    }
                    // Names are prefixed with their relative path: a.txt in subfolder Run1 becomes
                    // "Run1\a.txt".
                    collect(sub, prefix + sub.Name + "\\", depth + 1, false, fileList, ref fileCount, ref skippedFolders, ref foldersVisited);
                }
            }
            catch (Exception e) when (isUnreadableFolder(e))
            {
                // The remaining subfolders of this folder are not visited after a failure here.
                skippedFolders++;
            }
        }

        // Access, security and I/O problems on one folder are treated as unreadable.
        private static bool isUnreadableFolder(Exception e)
        {
            return e is UnauthorizedAccessException || e is SecurityException || e is IOException;
        }

        // Marks the walk as stopped once the time budget is used up.
        private bool outOfTime()
        {
            // The flag is sticky: once set, it never clears during this walk.
            if (!stoppedEarly && elapsed.Elapsed > MaxDuration)
                stoppedEarly = true;
            return stoppedEarly;
        }

        /// <summary>
        /// Reuses the answer dictionary, so the socket id and request id go out with the error
        /// under "appError".
        /// </summary>
        private void sendError(string msg, string exception)
        {
            jsonAnswer["error"] = msg;
            WebSocket.EmitAsync("appError", jsonAnswer);
            SocketConsoleLog.Log("ListFolderFiles", msg + ". " + exception);
            WriteToLog(msg, exception);
        }

        private void WriteToLog(string msg, string exception)
        {
            try
            {
                string timestamp = "[" + System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                // The builder is cleared after each write, so each call appends only its own line.
                sb.AppendLine(timestamp + msg + "." + exception);
                LocalLog.Append(sb.ToString());
                sb.Clear();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while appending to log file. " + e);
            }
        }
    }
}
