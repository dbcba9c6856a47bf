/*
 * Appends text to log.txt in the application folder and rotates it once it reaches 3 MB, keeping
 * one older copy in log.1.txt. One lock serialises writes, rotation and reads within the process,
 * and ReadAll returns both segments joined oldest first.
 */
using System;
using System.IO;

public static class LocalLog
{
    private static readonly object FileLock = new object();
    private static readonly string LogPath = AppDomain.CurrentDomain.BaseDirectory + "log.txt";
    private static readonly string PreviousLogPath = AppDomain.CurrentDomain.BaseDirectory + "log.1.txt";
    private const long MaxBytes = 3 * 1024 * 1024;          // rotate at 3 MB
    private const long HardLimitBytes = 2 * MaxBytes;   // stop writing live if still over this

    public static void Append(string text)
    {
        try
        {
            lock (FileLock)
            {
                var file = new FileInfo(LogPath);
                // Rotation is checked before each append, so the file can pass 3 MB by the size of
                // the last text written.
                if (file.Exists && file.Length >= MaxBytes)
                {
                    try
                    {
                        // Copy then truncate: log.1.txt is overwritten each time, so at most two
                        // segments exist.
                        File.Copy(LogPath, PreviousLogPath, true);  // keep one previous segment
                        File.WriteAllText(LogPath, "");
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine("Error while rotating log file. " + ex);
                        // If rotation fails, appending goes on until the file reaches 6 MB, after
                        // which new text is dropped.
                        if (file.Length >= HardLimitBytes) return;   // can't rotate and already oversized
                    }
                }
                File.AppendAllText(LogPath, text);
            }
        }
        catch (Exception e)
        {
            System.Console.WriteLine("Error while writing log file. " + e);
        }
    }

    public static string ReadAll()
    {
        lock (FileLock)
        {
            string older = ReadIfExists(PreviousLogPath);
            string current = ReadIfExists(LogPath);
            // With no older segment the current text is returned without any headers.
            if (older.Length == 0) return current;
            // Makes sure the current-segment header starts on its own line.
            if (!older.EndsWith("\n")) older += Environment.NewLine;
            return "===== log.1.txt (older) =====" + Environment.NewLine
                 + older
                 + "===== log.txt (current) =====" + Environment.NewLine
                 + current;
        }
    }

    private static string ReadIfExists(string path)
    {
        if (!File.Exists(path)) return "";
        // Share read/write/delete so other writers don't block this read
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                            FileShare.ReadWrite | FileShare.Delete))
        using (var sr = new StreamReader(fs))
            return sr.ReadToEnd();
    }
}
