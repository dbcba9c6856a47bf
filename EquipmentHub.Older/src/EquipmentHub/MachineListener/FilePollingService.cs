/*
 * Polls one folder every 30 seconds on a background task and passes files whose name date is later
 * than the last seen date to a FileCreatedHandler. StartPolling stores the folder, wildcard,
 * handler and starting date in fields and launches PollFolder. StopPolling cancels the token and
 * clears the source so that StartPolling can run again. The polling task reads all of its settings
 * from these instance fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EquipmentHub.FaultCapture;

namespace EquipmentHub.MachineListener
{
    public class FilePollingService
    {
        /// <summary>
        /// Only strictly later name dates pass, so of two files stamped with the same second, only
        /// the first is queued.
        /// </summary>
        private DateTime _lastChecked;
        private string _folderPath;
        private string _wildcard;
        private FileCreatedHandler _handler;
        private CancellationTokenSource _cancellationTokenSource;

        public void StartPolling(string folderPath, string wildcard, FileCreatedHandler handler, DateTime lastChecked)
        {
            // A non-null source means polling is running; a second call only prints a message and
            // leaves the running settings unchanged.
            if (_cancellationTokenSource == null)
            {
                _folderPath = folderPath;
                _wildcard = wildcard;
                _handler = handler;
                _lastChecked = lastChecked;
                _cancellationTokenSource = new CancellationTokenSource();
                var token = _cancellationTokenSource.Token;

                _ = Task.Run(() => PollFolder(token));
            }
            else
            {
                Console.WriteLine($"Polling is already running for folder: {folderPath}");
            }
        }
        private async Task PollFolder(CancellationToken cancellationToken)
        {

            // Cancelling during the 30-second delay makes Task.Delay throw TaskCanceledException
            // outside the try, which ends the task before the final message. That message prints
            // only when cancellation is seen at this loop test.
            while (!cancellationToken.IsCancellationRequested)
            {
                // An exception during one pass, such as an unreadable folder, is printed, and the
                // next pass still runs after the delay.
                try
                {
                    Console.WriteLine("checking: " + _folderPath + " lastChecked: " + _lastChecked.ToString());
                    var dirInfo = new DirectoryInfo(_folderPath);
                    if (dirInfo.Exists)
                    {

                        // A file is queued only when its name date is later than _lastChecked.
                        // Names without a date parse to the epoch and are never queued once
                        // _lastChecked is later. _lastChecked advances inside this loop, so the
                        // files are taken in name-date order, earliest first.
                        var files = dirInfo.GetFiles(_wildcard).OrderBy(f => ExtractDate.GetDate(f.Name));
                        foreach (var file in files)
                        {


                            var filedate = ExtractDate.GetDate(file.Name);
                            Console.WriteLine($"File: {file.Name}, Date: {filedate}");
                            if ((filedate).CompareTo(_lastChecked) > 0)
                            {
                                // Queuing returns at once, so _lastChecked moves forward even if
                                // processing the file fails later.
                                _handler.addFileToQueue(file.FullName);
                                _lastChecked = filedate;
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine($"Directory does not exist: {_folderPath}");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error while polling folder: {ex.Message}");
                }

                // Wait for 30 seconds before polling again
                await Task.Delay(30_000, cancellationToken);
            }

            Console.WriteLine($"Polling stopped for folder: {_folderPath}");
        }

        public void StopPolling()
        {
            if (_cancellationTokenSource != null)
            {
                try
                {
                    _cancellationTokenSource.Cancel();
                    // Clearing the source lets a later StartPolling begin a new task with new
                    // settings.
                    _cancellationTokenSource = null;
                }
                catch (Exception ex) { 
                    Console.WriteLine("CATCH - cancel polling. "+ex.Message);
                }


                Console.WriteLine($"Polling stopped for folder: {_folderPath}");
            }
            else
            {
                Console.WriteLine("No polling task is currently running.");
            }
        }

        public string GetFolderPath()
        {
            return _folderPath;
        }
    }
}
