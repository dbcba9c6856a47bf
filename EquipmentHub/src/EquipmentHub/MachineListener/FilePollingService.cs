using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EquipmentHub.FaultCapture;

namespace EquipmentHub.MachineListener
{
    /// <summary>
    /// Polls one folder every 30 seconds and hands each matching file to the handler once, in date
    /// order, tracked by a date watermark.
    /// </summary>
    public class FilePollingService
    {
        DateTime _lastChecked;
        // Files we've already handed off that are dated exactly _lastChecked
        // (covers multiple files sharing one timestamp). Matched by full
        // path so each file is emitted exactly once even when many share a date.
        // Empty and harmless when dates are strictly increasing (the normal case).
        private readonly HashSet<string> _seenAtWatermark =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool _primed;
        string _folderPath;
        string _wildcard;
        private FileCreatedHandler _handler; // Store handler as a class member
        private CancellationTokenSource _cancellationTokenSource;

        // Method to start polling
        public void StartPolling(string folderPath, string wildcard, FileCreatedHandler handler, DateTime lastChecked)
        {
            // A non-null token source marks a running poll; StopPolling sets it back to null so
            // polling can start again.
            if (_cancellationTokenSource == null) // Ensure polling isn't already running
            {
                this._folderPath = folderPath;
                this._wildcard = wildcard;
                _handler = handler; // Store the handler instance   
                _lastChecked = lastChecked;
                _seenAtWatermark.Clear(); // new session -> start "seen at watermark" set empty
                _primed = false;

                // Create a new CancellationTokenSource for the polling loop
                _cancellationTokenSource = new CancellationTokenSource();
                var token = _cancellationTokenSource.Token;

                // Start the polling task
                Task.Run(() => PollFolder(token));
            }
            else
            {
                Console.WriteLine("Polling is already running for folder: " + folderPath);
            }
        }

        // Method to poll the folder
        private async Task PollFolder(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    Console.WriteLine("checking: " + _folderPath + " lastChecked: " + _lastChecked.ToString());

                    // Get the list of files in the folder
                    DirectoryInfo dirInfo = new DirectoryInfo(_folderPath);
                    if (dirInfo.Exists)
                    {
                        // Fetch all files and their dates
                        var dated = dirInfo.GetFiles(_wildcard)
                                           .Select(f => new { File = f, Date = ExtractDate.GetDate(f.Name) })
                                           .OrderBy(x => x.Date)
                                           .ToList();

                        // FIRST POLL AFTER (RE)START ONLY: everything *strictly newer*
                        // than the persisted watermark is unseen -> handle it. But first,
                        // pre-mark the already-handled files that share the watermark's
                        // exact timestamp as seen, so a restart can't re-emit a fault we
                        // already handled (two files can share one second).
                        if (!_primed)
                        {
                            // Files dated exactly at the starting watermark are taken as already
                            // handled, so a restart does not send them again.
                            foreach (var e in dated)
                            {
                                if (e.Date.CompareTo(_lastChecked) == 0)
                                    _seenAtWatermark.Add(e.File.FullName);
                            }
                            _primed = true;
                        }

                        foreach (var entry in dated) // earliest -> latest
                        {
                            Console.WriteLine($"File: {entry.File.Name}, Date: {entry.Date}");
                            // Dates come from file names; names without a date get 1970 and so are
                            // skipped once the watermark is later.
                            int cmp = entry.Date.CompareTo(_lastChecked);
                            if (cmp < 0) continue; // older than what we've handled
                            if (cmp == 0 && _seenAtWatermark.Contains(entry.File.FullName))
                                continue; // already processed this exact file at the watermark

                            _handler.addFileToQueue(entry.File.FullName);

                            // Advancing the watermark to each newer date keeps files that share a
                            // later second from being sent twice.
                            if (cmp > 0)
                            {
                                _lastChecked = entry.Date;   // strictly newer -> advance the watermark
                                _seenAtWatermark.Clear();    // new watermark -> nothing dated there yet
                            }
                            _seenAtWatermark.Add(entry.File.FullName); // remember it for the rest of this timestamp group
                        }
                    }
                    else
                    {
                        Console.WriteLine("Directory does not exist: " + _folderPath);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error while polling folder: " + ex.Message);
                }

                // Wait for the next poll
                await Task.Delay(30000, cancellationToken); //30 seconds
            }

            Console.WriteLine("Polling stopped for folder: " + _folderPath);
        }

        // Method to stop polling
        public void StopPolling()
        {
            if (_cancellationTokenSource != null)
            {
                try
                {
                    _cancellationTokenSource.Cancel(); // Cancel the polling task
                    _cancellationTokenSource = null;  // Reset the token source to indicate that polling is stopped
                }
                catch (Exception e)
                {
                    Console.WriteLine("CATCH - cancel polling. " + e.Message);
                }
               
                Console.WriteLine("Polling stopped for folder: " + _folderPath);
            }
            else
            {
                Console.WriteLine("No polling task is currently running.");
            }
        }

        // Optionally, get the current folder path
        public string GetFolderPath()
        {
            return _folderPath;
        }
    }
}
