/*
 * Connects this process to a Socket.IO server, greets it with the hub id, and turns each named
 * server event into work on a device, database, folder or log file. Replies go back on the same
 * socket and carry the requesting client's socket id. Run builds the client, registers its event
 * handlers and an activity watchdog, then connects. The watchdog exits the process after five
 * minutes without connection activity. Folder pollers are kept per machine id in one dictionary
 * that three handlers add to, read and remove from. Slow jobs run on their own threads, and small
 * helpers build replies, read optional fields and gather host details.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using SocketIOClient;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;


namespace AllaLix
{
    /// <summary>
    /// One instance drives one Socket.IO client. The id given to the constructor identifies this
    /// hub in the greeting, the version reply, the log-file reply and the logged server
    /// information.
    /// </summary>
    class WebSocket
    {
        /// <summary>
        /// Held in a field so the timer stays referenced for the life of this object; a
        /// System.Threading.Timer with no live reference can be garbage-collected and stop firing.
        /// </summary>
        private Timer _connectionWatchdog;
        /// <summary>
        /// Hub id from the constructor. It is the argument of the hi greeting sent on every
        /// connect, and it is echoed as guid in the version and log-file replies.
        /// </summary>
        private string Guid = "";
        /// <summary>
        /// Scratch buffer for WriteToLog. It is cleared straight after each write, so it never
        /// holds more than one pending entry.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        private String ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Set by the first successful WriteToLog call. After that, WriteToLog writes nothing more
        /// for this instance.
        /// </summary>
        private bool hasLogged = false;

        /// <summary>
        /// Running pollers keyed by machine id, with at most one per id because both add paths skip
        /// ids already present. FolderWatchers and TurnOnFaultCapture fill it, and
        /// TurnOffFaultCapture stops and removes entries one at a time.
        /// </summary>
        private Dictionary<int, EquipmentHub.MachineListener.FilePollingService> _watcherDictionary = new Dictionary<int, EquipmentHub.MachineListener.FilePollingService>();
        /// <summary>
        /// Stopwatch timestamp of the last connection activity. It is read and written through
        /// Interlocked because the watchdog timer thread and the socket event threads both touch
        /// it, and a plain 64-bit access is not atomic on a 32-bit runtime. Because it starts at
        /// construction time, a client that never raises any event still trips the watchdog roughly
        /// five minutes after the object was made.
        /// </summary>
        private long _lastConnectionActivity = Stopwatch.GetTimestamp();

        /// <summary>
        /// Stores the id only; nothing connects until Run is called.
        /// </summary>
        public WebSocket(String guid)
        {
            Guid = guid;
        }

        // This is the run method, a typical event driven socket
        public async void Run(String url, SocketIOClient.Transport.TransportProtocol transport)
        {

            // Captured by the hi handler and set to false after the first greeting. The server
            // information is therefore logged once per Run call, even when reconnects bring
            // further hi events.
            bool firstStart = true;
            // Transport comes from the caller. The hi handler reports it as websocket for the
            // WebSocket protocol and as polling for anything else.
            var socket = new SocketIO(url, new SocketIOOptions
            {
                Transport = transport
            });
            // Handlers emit JTokens and field-only classes, which only a Newtonsoft serializer writes out
            socket.JsonSerializer = new SocketIOClient.Newtonsoft.Json.NewtonsoftJsonSerializer();
            Console.WriteLine("HERE");
            // Assigned before any handler is registered or the socket connects, so handlers that
            // log through SocketConsoleLog find this socket already set.
            SocketConsoleLog.WebSocket = socket;
            // Handles the server's answer to the hi greeting sent from OnConnected. It sends the
            // version reply first, then parses the payload. On the first greeting only, it logs a
            // JSON block of host details.
            socket.On("hi", (data) =>
            {

                Console.WriteLine(data);
                // Runs before the payload is parsed, so the version reply goes out even when the
                // payload is not a JSON array holding an object.
                SendVersion(socket);
                // Event arguments arrive as a JSON array, and the first element must be an object
                // or the cast throws. The handlers below read their arguments the same way, from
                // that first element.
                JArray jsonArray = JArray.Parse(data.ToString());
                JObject jsonObject = (JObject)jsonArray[0]; // Access the first object in the array

                Console.WriteLine(jsonObject.GetValue("result").ToString());
                if (firstStart)
                {
                    // Each getter used in the dictionary catches its own exceptions and returns a
                    // text in place of the value, so one failed lookup still lets the block be
                    // logged. This catch covers serialization and the log call.
                    try
                    {
                        // Prepare the data as a dictionary
                        var information = new Dictionary<string, object>
                        {
                            ["version"] = GetAssemblyVersion(),
                            ["hostname"] = GetHostName(),
                            ["ipAddress"] = GetLocalIPAddress(),
                            ["username"] = GetUserName(),
                            ["windowsVersion"] = GetWindowsVersion(),
                            [".NET"] = GetDotNetVersion(),
                            ["transport"] = transport == SocketIOClient.Transport.TransportProtocol.WebSocket ? "websocket" : "polling",
                            ["serverUrl"] = url,
                            ["eqHubUID"] = Guid
                        };

                        // Serialize the dictionary to an indented JSON string
                        string jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(information, Newtonsoft.Json.Formatting.Indented);

                        // Print the JSON string
                        SocketConsoleLog.Log("Server Information", jsonString);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.ToString());
                        SocketConsoleLog.Log("No Information", e.ToString());
                    }

                    firstStart = false;
                }

            });
            // Connection errors are written through WriteToLog, which keeps only the first entry
            // per instance. Later errors reach only the console line above it.
            socket.OnError += async (sender, e) =>
            {
                Console.WriteLine("EVENT_CONNECT_ERROR!!!");

                WriteToLog("OnError: ",e.ToString());
            };
            socket.OnDisconnected += (sender, e) =>
            {
                Console.WriteLine("DISCONECTED");
            };
            // Runs on every connect, including reconnects, and greets the server with the hub id;
            // the server's hi reply is handled above. A failed emit is only printed to the
            // console, and no retry is made here.
            socket.OnConnected += async (sender, e) =>
            {
                Console.WriteLine("OnConnected");
                // Counts as activity, so a fresh connection restarts the five-minute stall window.
                MarkConnectionActivity();
                try
                {
                    await socket.EmitAsync("hi", Guid);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Unable to send hi: " + ex.ToString());
                }
            };
            // Pings and pongs count as activity only while the socket reports connected.
            socket.OnPing += (sender, e) =>
            {
                if (socket.Connected)
                {
                    MarkConnectionActivity();
                }
            };
            socket.OnPong += (sender, e) =>
            {
                if (socket.Connected)
                {
                    MarkConnectionActivity();
                }
            };
            // Disconnect and reconnect events also refresh the activity time. While the client
            // keeps retrying, the watchdog never fires; it fires only once every one of these
            // events has stopped for the full stall limit.
            socket.OnDisconnected += (sender, e) => MarkConnectionActivity();
            socket.OnReconnectAttempt += (sender, e) => MarkConnectionActivity();
            socket.OnReconnectError += (sender, e) => MarkConnectionActivity();

            // Watchdog: every 30 seconds checks when connection activity was last seen, and
            // exits the process (so the service restarts it with a new connection) once no
            // activity has been seen for ConnectionStallLimit.
            _connectionWatchdog = new Timer(_ => CheckConnectionActivity(socket), null,
                TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));

            // Second handler on the same event. The one above refreshes the activity time; this
            // one prints and logs, and the log entry is kept only if it is this instance's first
            // WriteToLog call.
            socket.OnReconnectError += (sender, e) => {
                Console.WriteLine("OnReconnectError: Unable to connect");
                WriteToLog("Unable to connect to web service", e.ToString());
            };

            // Subscribes to a folder watcher. Expected message: 
            /*[
                {
             "folders": [
             {"id": 1, 
             "folder" : "C:/Program Files", 
             "wildcard" : "*.txt", 
             "date" : "2023-02-02 11:49:10",
             "logo" : {   "x" : 0, "y" : 0, "width":0, "height":0},
             "info" : { "x" : 0, "y" : 0, "width":0, "height":0},
             "searchHeight" : 40,
             "auditFolder" : "c:\<audit folder>",
             "url" : "http://127.0.0.1:8000/machine/file/upload", 
             "key" : "upload-key",
             "subFileName" : ""

             }
         ]
     }]
             */
            socket.On("FolderWatchers", (data) =>
            {
                // Expects a folders array, and a message without one does nothing. Ids already in
                // the dictionary are skipped, so receiving the same list again after a reconnect
                // starts no second poller for a machine.
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                if (jsonObject.ContainsKey("folders"))
                {
                    JArray jsonFolders = (JArray)jsonObject["folders"];
                    foreach (JObject folder in jsonFolders)
                    {
                        int id = (int)folder["id"];

                        if (_watcherDictionary.ContainsKey(id))
                        {
                            // DO NOTHING
                        }
                        else
                        {
                            // Each folder has its own try, so a malformed entry is logged and the
                            // loop goes on to the next folder. A missing logo or info object, or a
                            // missing searchHeight, makes the casts or indexing throw and lands in
                            // the catch below.
                            try
                            {
                                String folderString = (String)folder["folder"];
                                String wildcard = (String)folder["wildcard"];
                                String date = (String)folder["date"];

                                JObject jsonLogo = (JObject)folder["logo"];

                                // Both rectangles are passed as four-element arrays in the order
                                // x, y, width, height.
                                int[] logo = { (int)jsonLogo["x"], (int)jsonLogo["y"], (int)jsonLogo["width"], (int)jsonLogo["height"] };


                                JObject jsonInfo = (JObject)folder["info"];

                                int[] info = { (int)jsonInfo["x"], (int)jsonInfo["y"], (int)jsonInfo["width"], (int)jsonInfo["height"] };
                                int searchHeight = (int)folder["searchHeight"];

                                String auditFolder = (String)folder["auditFolder"];
                                String uploadUrl = (String)folder["url"];
                                String key = (String)folder["key"];

                                String subFileName = (String)folder["subFileName"];

                                // ISO format: 
                              
                                string format = "yyyy-MM-dd HH:mm:ss";
                                // Stays at DateTime.MinValue unless the date parses. Parsing needs
                                // exactly four-digit year, month, day, a space, then hours,
                                // minutes and seconds; a T separator or missing seconds fails and
                                // keeps the default. An empty string also keeps the default. A
                                // missing date field makes date.Length throw, which the catch
                                // reports.
                                DateTime lastDateModified = new DateTime();

                                // The Length test runs first, so an empty string never reaches
                                // TryParseExact.
                                if (date.Length > 0 && DateTime.TryParseExact(date, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateTime))
                                {
                                    lastDateModified = dateTime;
                                }


                                SocketConsoleLog.Log("machineId: "+id.ToString(),"Equipment Hub has started polling for new files in folder: "+ folderString);
                                // Create handler and poller
                                EquipmentHub.MachineListener.FileCreatedHandler fileCreatedHandler = new EquipmentHub.MachineListener.FileCreatedHandler(id, logo, info, searchHeight, auditFolder, uploadUrl, key, subFileName);
                                // A new handler and polling service are made per machine.
                                // StartPolling receives the folder, the wildcard, the handler and
                                // the starting modification time.
                                var pollingService = new EquipmentHub.MachineListener.FilePollingService();

                                // Start polling
                                 pollingService.StartPolling(folderString, wildcard, fileCreatedHandler,lastDateModified);

                                // Added only after StartPolling returns. A folder that failed to
                                // start is not recorded, so a later message with the same id tries
                                // again.
                                _watcherDictionary.Add(id, pollingService);

                            }
                            catch (Exception e)
                            {
                                // Only e.Message is kept, and through WriteToLog, so only the
                                // first failure per instance reaches the log file.
                                WriteToLog("Error adding folder watchers", e.Message);
                            }
                        }
                    }
                }

            });

            // Turns on fault capture. Expected message: {"id": 1, "folder" : "C:/Program Files"} 
            socket.On("TurnOnFaultCapture", (data) =>
            {
                // Single-folder counterpart of the loop above, but with replies. The socket field
                // is read before anything else, so each outcome below can be addressed to the
                // requesting client.
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                // A message without id gets an appError reply rather than being dropped silently.
                if (jsonObject.ContainsKey("id"))
                {
                    int id = (int)jsonObject["id"];
                    if (_watcherDictionary.ContainsKey(id))
                    {
                        // An id already being polled gets a reply of type w and leaves the running
                        // poller untouched. Any new settings in this message are ignored.
                        sendCaptureFaultMessage(socket, socketId, id, "Equipment Hub is already listening for folder", "w");
                    }
                    else
                    {
                        try
                        {
                            String folderString = (String)jsonObject["folder"];
                            String wildcard = (String)jsonObject["wildcard"];
                            String date = (String)jsonObject["date"];

                            JObject jsonLogo = (JObject)jsonObject["logo"];

                            int[] logo = { (int)jsonLogo["x"], (int)jsonLogo["y"], (int)jsonLogo["width"], (int)jsonLogo["height"] };


                            JObject jsonInfo = (JObject)jsonObject["info"];

                            int[] info = { (int)jsonInfo["x"], (int)jsonInfo["y"], (int)jsonInfo["width"], (int)jsonInfo["height"] };
                            int searchHeight = (int)jsonObject["searchHeight"];

                            String auditFolder = (String)jsonObject["auditFolder"];
                            String uploadUrl = (String)jsonObject["url"];
                            String key = (String)jsonObject["key"];

                            String subFileName = (String)jsonObject["subFileName"];

                            // ISO format: 
                            string format = "yyyy-MM-dd HH:mm:ss";
                            DateTime lastDateModified = new DateTime();

                            if (date.Length > 0 && DateTime.TryParseExact(date, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateTime))
                            {
                                lastDateModified = dateTime;
                            }
                            SocketConsoleLog.Log("machineId: "+id.ToString(),"Equipment Hub has started polling for new files in folder: "+ folderString);
                            // Create handler and poller
                            EquipmentHub.MachineListener.FileCreatedHandler fileCreatedHandler = new EquipmentHub.MachineListener.FileCreatedHandler(id, logo, info, searchHeight, auditFolder, uploadUrl, key, subFileName);
                            var pollingService = new EquipmentHub.MachineListener.FilePollingService();

                            // Start polling
                            pollingService.StartPolling(folderString, wildcard, fileCreatedHandler,lastDateModified);

                            _watcherDictionary.Add(id, pollingService);
                            // The success reply of type s is sent only after the poller is stored.
                            sendCaptureFaultMessage(socket, socketId, id, "Equipment Hub has started polling for new files in folder", "s");

                        }
                        catch (Exception e)
                        {
                            // Any parse or start failure goes back to the client as appError, and
                            // sendError also copies it to SocketConsoleLog and the local log.
                            sendError(socket, socketId, e.Message);
                        }
                    }
                }
                else
                {
                    sendError(socket, socketId, "Machine Id is missing");

                }



            });

            // Turns off fault capture. Expected message: {"id": 1} 
            socket.On("TurnOffFaultCapture", (data) =>
            {

                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                if (jsonObject.ContainsKey("id"))
                {
                    int id = (int)jsonObject["id"];
                    // Stops the poller and forgets the id, so a later TurnOnFaultCapture for the
                    // same machine starts a fresh one.
                    if (_watcherDictionary.ContainsKey(id))
                    {
                        // The path is taken before the entry is removed, because the log line
                        // below still needs it and the dictionary lookup would throw after
                        // removal.
                        String folderString = _watcherDictionary[id].GetFolderPath();
                        _watcherDictionary[id].StopPolling();
                        _watcherDictionary.Remove(id);
                        sendCaptureFaultMessage(socket, socketId, id, "Equipment Hub has stopped listening for new files in folder", "s");
                        SocketConsoleLog.Log("machineId: "+id.ToString(),"Equipment Hub has stopped listening for new files in folder: "+ folderString);
                    }
                    else
                    {
                        // Turning off a machine that was not being polled is not treated as an
                        // error; the reply type is still s.
                        sendCaptureFaultMessage(socket, socketId, id, "Equipment Hub was not listening for new files in folder", "s");
                        SocketConsoleLog.Log("machineId: "+id.ToString(),"Turn off fault capture requested, but no folder was being polled for this machine");
                    }
                }
                else
                {
                    sendError(socket, socketId, "Machine Id is missing");

                }



            });

            // Checks the connection to BeamChecker (database) or BeamChecker Pro (version "pro").
            socket.On("CheckBeamcheckerConnection", (data) =>
            {
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0];
                var socketId = jsonObject.GetValue("socket").ToString();
                // An absent, null or blank version reads as null, which IsBeamCheckerPro treats as
                // not pro.
                string version = ReadOptionalString(jsonObject, "version");

                // Version pro, in any letter case and with surrounding spaces, takes this branch.
                // The check runs on a new thread, and the handler gets the socket and client id;
                // this lambda sends nothing itself.
                if (IsBeamCheckerPro(version))
                {
                    // Pro reuses the databasePath field for the website URL,
                    // and databasePassword for the API key.
                    var beamCheckerUrl = jsonObject.GetValue("databasePath").ToString();
                    var apiKey = jsonObject.GetValue("databasePassword").ToString();

                    Thread connectionThread = new Thread(() =>
                    {
                        var handler = new BeamCheckerProHandler(beamCheckerUrl, apiKey, socket, socketId);
                        handler.CheckConnection();
                    });
                    connectionThread.Start();
                }
                else
                {
                    // The other branch runs synchronously on the event thread. It sends the reply
                    // itself, wrapping the results with the client socket id.
                    var serialsString = jsonObject.GetValue("serial").ToString();
                    var databasePath = jsonObject.GetValue("databasePath").ToString();
                    var databasePassword = jsonObject.GetValue("databasePassword").ToString();

                    var dbHandler = new BeamCheckerDBHandler(databasePath, databasePassword, socket, socketId);
                    var results = dbHandler.CheckConnection(serialsString);

                    var jsonAnswer = new Dictionary<string, object>();

                    jsonAnswer.Add("socket", socketId);
                    jsonAnswer.Add("results", results);
                    // The emit is not awaited, so the handler returns while the send is still in
                    // progress.
                    socket.EmitAsync("EhCheckBeamcheckerConnection", jsonAnswer);
                }
            });

            // Lists BeamChecker rooms and energies. Expected payload:
            // socket, Serial, databasePath, databasePassword, variable.
            socket.On("ListRoomsAndEnergies", (data) =>
            {
                // Every field here is required. GetValue returns null for a missing key and the
                // following ToString throws, which ends the handler before any handler object is
                // made.
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0];
                var socketId = jsonObject.GetValue("socket").ToString();
                var serial = jsonObject.GetValue("Serial").ToString();
                var databasePath = jsonObject.GetValue("databasePath").ToString();
                var databasePassword = jsonObject.GetValue("databasePassword").ToString();
                var variable = jsonObject.GetValue("variable").ToString();

                var dbHandler = new BeamCheckerDBHandler(databasePath, databasePassword, socket, socketId);
                dbHandler.ListRoomsAndEnergies(serial, variable);
            });

            // Lists BeamChecker Pro baselines for a machine.
            // Optional: Serial, databasePassword (API key), variable, endDate, daysBack.
            socket.On("ListBeamCheckerProBaselines", (data) =>
            {
                // Only socket and databasePath are required. Serial, variable, endDate and
                // daysBack default to empty strings, while a missing databasePassword is passed on
                // as null.
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0];
                var socketId = jsonObject.GetValue("socket").ToString();
                string serial = ReadOptionalString(jsonObject, "Serial") ?? "";
                var beamCheckerUrl = jsonObject.GetValue("databasePath").ToString();
                var apiKey = ReadOptionalString(jsonObject, "databasePassword");
                var variable = ReadOptionalString(jsonObject, "variable") ?? "";
                var endDate = ReadOptionalString(jsonObject, "endDate") ?? "";
                var daysBack = ReadOptionalString(jsonObject, "daysBack") ?? "";

                // A foreground thread, unlike the IsBackground threads further down, so a normal
                // process shutdown waits for it. The event handler itself returns as soon as the
                // thread starts.
                Thread baselinesThread = new Thread(() =>
                {
                    var handler = new BeamCheckerProHandler(beamCheckerUrl, apiKey, socket, socketId);
                    handler.ListBaselines(serial, endDate, daysBack, variable);
                });
                baselinesThread.Start();
            });

            // Gets the Dynamic QA BeamChecker delivery for one machine.
            // See BeamCheckerDBHandler.GetDynamicDelivery.
            socket.On("GetDynamicQABCDelivery", (data) =>
            {
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0];
                var socketId = jsonObject.GetValue("socket").ToString();
                var serial = jsonObject.GetValue("Serial").ToString();
                var databasePath = jsonObject.GetValue("databasePath").ToString();
                var databasePassword = jsonObject.GetValue("databasePassword").ToString();
                var variable = jsonObject.GetValue("variable").ToString();

                var dbHandler = new BeamCheckerDBHandler(databasePath, databasePassword, socket, socketId);
                dbHandler.GetDynamicDelivery(serial, variable);
            });

            // Downloads BeamChecker or BeamChecker Pro measurements for a machine.
            // Pro sends startDate and endDate; the database version sends a single date.
            socket.On("DownloadBeamChecker", (data) =>
            {
                // Parsed with DateParseHandling.None so date-like strings such as startDate,
                // endDate and date stay exactly as sent. With the default handling, Json.NET turns
                // ISO-looking strings into Date tokens, and ToString would then render them in a
                // different format.
                JObject jsonObject = (JObject)JsonConvert.DeserializeObject<JArray>(data.ToString(), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                var serial = jsonObject.GetValue("serialNumber").ToString();
                var version = ReadOptionalString(jsonObject, "version");

                if (IsBeamCheckerPro(version))
                {
                    var beamCheckerUrl = jsonObject.GetValue("databasePath").ToString();
                    var apiKey = jsonObject.GetValue("databasePassword").ToString();
                    var startDate = jsonObject.GetValue("startDate").ToString();
                    var endDate = jsonObject.GetValue("endDate").ToString();

                    Thread downloadThread = new Thread(() =>
                    {
                        var downloader = new BeamCheckerProHandler(beamCheckerUrl, apiKey, socket, socketId);
                        downloader.DownloadBeamCheckerPro(serial, startDate, endDate);
                    });
                    downloadThread.Start();
                }
                else
                {
                    var date = jsonObject.GetValue("date").ToString();
                    var databasePath = jsonObject.GetValue("databasePath").ToString();
                    var databasePassword = jsonObject.GetValue("databasePassword").ToString();
                    // ignoreOmit defaults to true, and only an explicit ignoreOmit field,
                    // converted with ToObject<bool>, changes it.
                    var ignoreOmit = true;
                    if (jsonObject.ContainsKey("ignoreOmit"))
                    {
                        ignoreOmit = jsonObject.GetValue("ignoreOmit").ToObject<bool>();
                    }

                    var dbHandler = new BeamCheckerDBHandler(databasePath, databasePassword, socket, socketId);
                    dbHandler.DownloadBeamChecker(serial, date, ignoreOmit);
                }
            });


            // Downloads Dynamic QA BeamChecker measurements.
            // socket, serialNumber, date, databasePath, databasePassword.
            socket.On("DownloadDynamicQABC",  (data) =>
            {
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                var serial = jsonObject.GetValue("serialNumber").ToString();
                var date = jsonObject.GetValue("date").ToString();
                var databasePath = jsonObject.GetValue("databasePath").ToString();
                var databasePassword = jsonObject.GetValue("databasePassword").ToString();

                var dbHandler = new BeamCheckerDBHandler(databasePath, databasePassword, socket, socketId);
                dbHandler.DownloadDynamicQABC(serial, date);
            });



            // Checks the DQA3 database connection
            socket.On("CheckDailyQA3Connection", (data) =>
            {

                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                var serial = jsonObject.GetValue("serial").ToString();
                var databasePath = jsonObject.GetValue("databasePath").ToString();
                var databasePassword = jsonObject.GetValue("databasePassword").ToString();
                var externalUser = jsonObject.GetValue("externalUser").ToString();

                var server = jsonObject.GetValue("server").ToString();
                var dbServerType = jsonObject.GetValue("serverType").ToString();
                var version = jsonObject.GetValue("version").ToString();

                // Exactly 3.1.1 selects SQLServerHandler, which also needs databaseName. Any other
                // version string uses the path-based handler, and databaseName is never read, so
                // it may be absent.
                if (version == "3.1.1")
                {
                    var databaseName = jsonObject.GetValue("databaseName").ToString();
                    var dbHandler = new DailyQA3.SQLServerHandler(server, databaseName, externalUser, databasePassword, dbServerType, socket, socketId);
                    dbHandler.CheckConnection();
                }
                else
                {
                    var dbHandler = new DailyQA3Handler(externalUser, databasePassword, databasePath, server, dbServerType, socket, socketId);
                    dbHandler.CheckConnection();
                }

            });

            // StarTrack: lists the QA protocols in a single StarTrack database.
            socket.On("StarTrackGetProtocols", (data) =>
            {
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0];
                var socketId = jsonObject.GetValue("socket").ToString();
                var databaseName = jsonObject.GetValue("databaseName").ToString();
                var databasePassword = jsonObject.GetValue("databasePassword").ToString();
                var externalUser = jsonObject.GetValue("externalUser").ToString();
                var server = jsonObject.GetValue("server").ToString();
                var dbServerType = jsonObject.GetValue("serverType").ToString();

                // The query runs on a background thread through the runner at the end of this
                // class. Field reading still happens here, so a missing field throws before any
                // thread starts.
                RunStarTrackInBackground("StarTrackGetProtocols", () =>
                    StarTrackCombinedHandler.GetProtocolsSingle(server, databaseName, externalUser,
                        databasePassword, dbServerType, socket, socketId));
            });

            // StarTrack: results from the combined measurement and test databases for a date.
            socket.On("StarTrackGetCombinedResults", (data) =>
            {
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0];
                // The client id comes from socket, or from guid when socket is absent. With
                // neither present, GetValue returns null and ToString throws.
                var socketId = jsonObject.ContainsKey("socket") ? jsonObject.GetValue("socket").ToString() : jsonObject.GetValue("guid").ToString();
                var date = jsonObject.GetValue("date").ToString();
                // linacUid is optional and is passed on as null when missing or blank.
                var linacUid = ReadOptionalString(jsonObject, "linacUid");

                // The handler is built on the event thread, so a missing database field throws
                // here and no background work starts. Only the query itself runs in the
                // background.
                var handler = BuildCombinedHandler(jsonObject, socket, socketId);
                RunStarTrackInBackground("StarTrackGetCombinedResults", () => handler.GetCombinedResults(date, linacUid));
            });

            // StarTrack: checks the connection to a single database.
            socket.On("CheckStarTrackConnection", (data) =>
            {
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0];
                var socketId = jsonObject.GetValue("socket").ToString();
                var databaseName = jsonObject.GetValue("databaseName").ToString();
                var databasePassword = jsonObject.GetValue("databasePassword").ToString();
                var externalUser = jsonObject.GetValue("externalUser").ToString();
                var server = jsonObject.GetValue("server").ToString();
                var dbServerType = jsonObject.GetValue("serverType").ToString();

                RunStarTrackInBackground("CheckStarTrackConnection", () =>
                    StarTrackCombinedHandler.CheckSingleConnection(server, databaseName, externalUser,
                        databasePassword, dbServerType, socket, socketId));
            });

            // StarTrack: checks the connection to both the measurement and test databases.
            socket.On("CheckStarTrackCombinedConnection", (data) =>
            {
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0];
                var socketId = jsonObject.ContainsKey("socket") ? jsonObject.GetValue("socket").ToString() : jsonObject.GetValue("guid").ToString();

                var handler = BuildCombinedHandler(jsonObject, socket, socketId);
                RunStarTrackInBackground("CheckStarTrackCombinedConnection", () => handler.CheckConnection());
            });

            // StarTrack: equipment from the combined databases.
            socket.On("StarTrackGetCombinedEquipment", (data) =>
            {
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0];
                var socketId = jsonObject.ContainsKey("socket") ? jsonObject.GetValue("socket").ToString() : jsonObject.GetValue("guid").ToString();

                var handler = BuildCombinedHandler(jsonObject, socket, socketId);
                RunStarTrackInBackground("StarTrackGetCombinedEquipment", () => handler.GetEquipment());
            });

            // StarTrack: recent beam shots, limited per energy, optionally for one linac.
            socket.On("StarTrackGetRecentBeamShots", (data) =>
            {
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0];
                var socketId = jsonObject.ContainsKey("socket") ? jsonObject.GetValue("socket").ToString() : jsonObject.GetValue("guid").ToString();
                // TryParse leaves limitPerEnergy at 0 when the field is missing, blank or not an
                // integer. For example, 5 gives 5, abc gives 0, and a missing field gives 0
                // because a null string fails to parse.
                int.TryParse(ReadOptionalString(jsonObject, "limitPerEnergy"), out int limitPerEnergy);
                var linacUid = ReadOptionalString(jsonObject, "linacUid");

                var handler = BuildCombinedHandler(jsonObject, socket, socketId);
                RunStarTrackInBackground("StarTrackGetRecentBeamShots", () => handler.GetRecentBeamShots(limitPerEnergy, linacUid));
            });

            // StarTrack: equipment from a single database.
            socket.On("StarTrackGetEquipment", (data) =>
            {
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0];
                var socketId = jsonObject.GetValue("socket").ToString();
                var databaseName = jsonObject.GetValue("databaseName").ToString();
                var databasePassword = jsonObject.GetValue("databasePassword").ToString();
                var externalUser = jsonObject.GetValue("externalUser").ToString();
                var server = jsonObject.GetValue("server").ToString();
                var dbServerType = jsonObject.GetValue("serverType").ToString();

                RunStarTrackInBackground("StarTrackGetEquipment", () =>
                    StarTrackCombinedHandler.GetEquipmentSingle(server, databaseName, externalUser,
                        databasePassword, dbServerType, socket, socketId));
            });

            // IF SQL server version = 3.1.1 then it should use SQLServerHandler to get available rooms...
            socket.On("GetAvailableTemplates", (data) =>
            {
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                var databasePath = jsonObject.GetValue("databasePath").ToString();
                var databasePassword = jsonObject.GetValue("databasePassword").ToString();
                var externalUser = jsonObject.GetValue("externalUser").ToString();

                var server = jsonObject.GetValue("server").ToString();
                var dbServerType = jsonObject.GetValue("serverType").ToString();
                var version = jsonObject.GetValue("version").ToString();
                var variable = jsonObject.GetValue("variable").ToString();
                // The 3.1.1 branch calls GetAvailableRooms, while any other version calls
                // getAvailableTemplates; both receive variable.
                if (version == "3.1.1")
                {
                    var databaseName = jsonObject.GetValue("databaseName").ToString();
                    var dbHandler = new DailyQA3.SQLServerHandler(server, databaseName, externalUser, databasePassword, dbServerType, socket, socketId);
                    dbHandler.GetAvailableRooms(variable);
                }
                else
                {
                    var dbHandler = new DailyQA3Handler(externalUser, databasePassword, databasePath, server, dbServerType, socket, socketId);
                    dbHandler.getAvailableTemplates(variable);
                }

            });



            // Downloads DQA3 Measurements
            // version, date (yyyy-MM-dd), radiationType, baselineMode, socket. 
            socket.On("DownloadDailyQA3", (data) =>
            {
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                var databasePath = jsonObject.GetValue("databasePath").ToString();
                var databasePassword = jsonObject.GetValue("databasePassword").ToString();
                var externalUser = jsonObject.GetValue("externalUser").ToString();

                var server = jsonObject.GetValue("server").ToString();
                var dbServerType = jsonObject.GetValue("serverType").ToString();

                var date = jsonObject.GetValue("date").ToString();
                var radiationType = jsonObject.GetValue("radiationType").ToString();
                var version = jsonObject.GetValue("version").ToString();
                var baselineMode = jsonObject.GetValue("baselineMode").ToString();

                // baselineMode is passed on in both branches. The 3.1.1 branch calls
                // GetMeasurements and other versions call DownloadMultiDailyQA3.
                if (version == "3.1.1")
                {
                    var databaseName = jsonObject.GetValue("databaseName").ToString();
                    var dbHandler = new DailyQA3.SQLServerHandler(server, databaseName, externalUser, databasePassword, dbServerType, socket, socketId);
                    dbHandler.GetMeasurements(date, radiationType, baselineMode);
                }
                else
                {
                    var dbHandler = new DailyQA3Handler(externalUser, databasePassword, databasePath, server, dbServerType, socket, socketId);
                    dbHandler.DownloadMultiDailyQA3(date, radiationType, baselineMode);
                }


            });

            // Downloads Proton DQA3 Measurements
            // version, date (yyyy-MM-dd), radiationType, socket. 
            socket.On("DownloadProtonDQA3", (data) =>
            {
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                var databasePath = jsonObject.GetValue("databasePath").ToString();
                var databasePassword = jsonObject.GetValue("databasePassword").ToString();
                var externalUser = jsonObject.GetValue("externalUser").ToString();

                var server = jsonObject.GetValue("server").ToString();
                var dbServerType = jsonObject.GetValue("serverType").ToString();

                var date = jsonObject.GetValue("date").ToString();
                var radiationType = jsonObject.GetValue("radiationType").ToString();
                var version = jsonObject.GetValue("version").ToString();

                // Same version split as above, without baselineMode.
                if (version == "3.1.1")
                {
                    var databaseName = jsonObject.GetValue("databaseName").ToString();
                    var dbHandler = new DailyQA3.SQLServerHandler(server, databaseName, externalUser, databasePassword, dbServerType, socket, socketId);
                    dbHandler.DownloadProtonDQA3(date, radiationType);
                }
                else
                {
                    var dbHandler = new DailyQA3Handler(externalUser, databasePassword, databasePath, server, dbServerType, socket, socketId);
                    dbHandler.DownloadProtonDQA3(date, radiationType);
                }


            });

            // Checks that the Fluke is connected
            // serialPort, socket. 
            socket.On("CheckFlukeConnection", (data) =>
            {
                Console.WriteLine(data);
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                var serialPort = jsonObject.GetValue("serialPort").ToString();
                // The port field is a bare number that gets the COM prefix, so 3 becomes COM3.
                var dbHandler = new FlukeHandler("COM" + serialPort, socket, socketId);
                dbHandler.CheckConnection();

            });

            socket.On("DownloadFluke",  (data) =>
            {
                Console.WriteLine(data);
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                var serialPort = jsonObject.GetValue("serialPort").ToString();
                var dbHandler = new FlukeHandler("COM" + serialPort, socket, socketId);
                // Same port handling as the check above. The string given to GetResults selects
                // the action and differs from the one in the next handler.
                dbHandler.GetResults("DownloadFluke");

            });

            socket.On("ResetFluke", (data) =>
            {
                Console.WriteLine(data);
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                var serialPort = jsonObject.GetValue("serialPort").ToString();
                var dbHandler = new FlukeHandler("COM" + serialPort, socket, socketId);
                dbHandler.GetResults("Reset");

            });

            // Get a list of machines from PIPSpro
            socket.On("GetMachineList", (data) =>
            {
                // No databasePath is read here. The handler is reached by server, user, password
                // and server type only.
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                var databasePassword = jsonObject.GetValue("databasePassword").ToString();
                var externalUser = jsonObject.GetValue("externalUser").ToString();

                var server = jsonObject.GetValue("server").ToString();
                var dbServerType = jsonObject.GetValue("serverType").ToString();

                var dbHandler = new PIPSpro.PIPSProHandler(server, externalUser, databasePassword, dbServerType, socket, socketId);
                dbHandler.GetMachineList();
            });

            // Download results from PIPSpro
            socket.On("DownloadPIPSPro", (data) =>
            {
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                var databasePassword = jsonObject.GetValue("databasePassword").ToString();
                var externalUser = jsonObject.GetValue("externalUser").ToString();

                var server = jsonObject.GetValue("server").ToString();
                var dbServerType = jsonObject.GetValue("serverType").ToString();

                var date = jsonObject.GetValue("date").ToString();
                var room = jsonObject.GetValue("room").ToString();

                var dbHandler = new PIPSpro.PIPSProHandler(server, externalUser, databasePassword, dbServerType, socket, socketId);
                dbHandler.DownloadPIPSPro(room, date);
            });

            // Checks that SQLServer instance of PIPSpro is connected and works
            socket.On("CheckPIPSProConnection", (data) =>
            {
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                var databasePassword = jsonObject.GetValue("databasePassword").ToString();
                var externalUser = jsonObject.GetValue("externalUser").ToString();

                var server = jsonObject.GetValue("server").ToString();
                var dbServerType = jsonObject.GetValue("serverType").ToString();
                var dbHandler = new PIPSpro.PIPSProHandler(server, externalUser, databasePassword, dbServerType, socket, socketId);

                dbHandler.CheckConnection();

            });

            // Downloads PTW Quickcheck - MPC Import. 
            // room is a numeric room id; recursiveSearch "1" searches recursively.

            socket.On("DownloadMPCImport", (data) =>
            {
                Console.WriteLine(data);
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                var databasePath = jsonObject.GetValue("databasePath").ToString();

                var server = jsonObject.GetValue("server").ToString();
                var date = jsonObject.GetValue("date").ToString();
                var room = jsonObject.GetValue("room").ToString();
                Boolean recursive = false;
                // A missing recursiveSearch leaves the search non-recursive. Only a value whose
                // text is 1 turns it on, so a JSON number 1 or the string 1 both work, while JSON
                // true renders as True and does not.
                var recursiveToken = jsonObject.GetValue("recursiveSearch");
                if (recursiveToken != null)
                {
                    recursive = (recursiveToken.ToString() == "1"); // returns true or false
                }

                int roomId = -1;
                // An empty room gives -1. Any other value must be an integer: 12 gives 12, and a
                // non-numeric room throws FormatException and ends the handler.
                if (room != "" && room != null) roomId = int.Parse(room);
                var dbHandler = new MPCImportHandler(socket, socketId);
                dbHandler.DownloadMPCImport(databasePath, server, roomId, date, recursive);

            });

            // Downloads PTW Quickcheck - Settings. 

            socket.On("GetAllTreatmentUnitsPTWQuickcheck", (data) =>
            {
                Console.WriteLine(data);
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                var databasePath = jsonObject.GetValue("databasePath").ToString();
                var server = jsonObject.GetValue("server").ToString();

                var variable = jsonObject.GetValue("variable").ToString();

                var dbHandler = new PTWQuickcheckHandler(socket, socketId);
                dbHandler.GetSettings(databasePath, server, variable);

            });

            // Request fields are read on the event thread, so a missing one throws before any
            // upload starts. The upload itself runs on a background thread that blocks on the
            // async getFiles call.
            socket.On("ImageFileUpload", (data) =>
            {
                JObject jsonData = (JObject)JArray.Parse(data.ToString())[0];
                string socketId = jsonData.GetValue("socket").ToString();
                string s3Bucket = jsonData.GetValue("s3Bucket").ToString();
                string lambdaKey = jsonData.GetValue("lambdaKey").ToString();
                string uploadUrl = jsonData.GetValue("uploadUrl").ToString();
                string presignedS3Url = jsonData.GetValue("presignedS3Url").ToString();
                string startProcessingSNC = jsonData.GetValue("startProcessingSNC").ToString();
                Thread fileExtractThread = new Thread(() =>
                {
                    try
                    {
                        FileUploadHandler fileUploadHandler = new FileUploadHandler(socket, socketId);
                        // GetAwaiter().GetResult() rethrows the task's own exception rather than
                        // an AggregateException, so the catch below logs the original error.
                        fileUploadHandler.getFiles(jsonData, s3Bucket, lambdaKey, presignedS3Url, startProcessingSNC)
                            .GetAwaiter()
                            .GetResult();
                    }
                    catch (Exception e)
                    {
                        SocketConsoleLog.Log("FileUploader", "File upload failed: " + e.ToString());
                    }
                });
                // As a background thread, it does not keep the process running once the foreground
                // threads have ended.
                fileExtractThread.IsBackground = true;
                fileExtractThread.Start();


            });

            // Downloads PTW Quickcheck results
            // socket, databasePath, server, roomLabel, date.

            socket.On("DownloadPTWQuickcheck", (data) =>
            {
                Console.WriteLine(data);
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                var databasePath = jsonObject.GetValue("databasePath").ToString();

                var server = jsonObject.GetValue("server").ToString();
                var room = jsonObject.GetValue("roomLabel").ToString();
                var date = jsonObject.GetValue("date").ToString();

                // roomLabel is passed as a string, unlike the numeric room id of the import
                // handler above.
                var dbHandler = new PTWQuickcheckHandler(socket, socketId);
                dbHandler.GetTrends(databasePath, server, date, room);

            });

            // Check IBA myQA connection
            socket.On("CheckIBAmyQAConnection", (data) =>
            {
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                var databasePath = jsonObject.GetValue("databasePath").ToString();

                // Each of the three handlers in this group builds a fresh IBAHandler from
                // databasePath alone.
                var dbHandler = new IBAHandler(databasePath, socket, socketId);
                dbHandler.checkConnection();

            });

            // Get available energies from IBA myQA
            socket.On("GetIBAmyQAAvailableEnergies", (data) =>
            {
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                var databasePath = jsonObject.GetValue("databasePath").ToString();
                var variable = jsonObject.GetValue("variable").ToString();

                var dbHandler = new IBAHandler(databasePath, socket, socketId);
                dbHandler.getAvailableEnergies(variable);

            });

            // Download IBA Measurements
            // date, socket. 
            socket.On("GetIBAmyQAResults", (data) =>
            {
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                var databasePath = jsonObject.GetValue("databasePath").ToString();
                var date = jsonObject.GetValue("date").ToString();

                var dbHandler = new IBAHandler(databasePath, socket, socketId);
                dbHandler.getResults(date);
            });

            // Checks a fault capture folder. Expected payload:
            // { "socket", "folder", "wildcard", "machine" (optional), "listFiles" }
            socket.On("CheckFaultCaptureFolder", (data) =>
            {
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                var folder = jsonObject.GetValue("folder").ToString();
                var wildcard = jsonObject.GetValue("wildcard").ToString();
                // machine defaults to -1 when the field is absent. listFiles is required: a
                // missing one leaves GetValue returning null, and ToObject then throws.
                var machine = -1;
                if (jsonObject.ContainsKey("machine"))
                {
                    machine = (int)jsonObject["machine"];
                }
                var listFiles = jsonObject.GetValue("listFiles").ToObject<bool>();

                var folderChecker = new EquipmentHub.FaultCapture.FaultCapture(folder, wildcard, machine, socket, socketId);
                folderChecker.CheckFolder(listFiles);
            });

            // Lists the files in a folder on a background thread.
            // Expected payload: { "socket" (or "guid"), "requestId", "folder", "wildcard", "recursive" }
            socket.On("ListFolderFiles", (data) =>
            {
                // The whole handler sits in one try, so a malformed payload only produces a log
                // line. A missing folder, wildcard or requestId goes on to FileListHandler as
                // null.
                try
                {
                    JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                    string socketId = ReadOptionalString(jsonObject, "socket") ?? ReadOptionalString(jsonObject, "guid");
                    string folder = ReadOptionalString(jsonObject, "folder");
                    string wildcard = ReadOptionalString(jsonObject, "wildcard");
                    string requestId = ReadOptionalString(jsonObject, "requestId");

                    // Only a JSON boolean true turns on the recursive search.

                    JToken recursiveJson = jsonObject["recursive"];
                    // For example, the string true or the number 1 both leave recursion off.
                    bool recursive = recursiveJson != null && recursiveJson.Type == JTokenType.Boolean && (bool)recursiveJson;

                    // Without a client id there is nowhere to send a reply, so the request is
                    // dropped after a log line.
                    if (socketId == null)
                    {
                        SocketConsoleLog.Log("ListFolderFiles", "Request without a socket id ignored");
                        return;
                    }

                    Thread listFilesThread = new Thread(() =>
                    {
                        try
                        {
                            var listHandler = new EquipmentHub.FileList.FileListHandler(folder, wildcard, recursive, requestId, socket, socketId);
                            listHandler.ListFiles();
                        }
                        catch (Exception ex)
                        {
                            SocketConsoleLog.Log("ListFolderFiles", "Listing failed: " + ex.ToString());
                        }
                    });
                    listFilesThread.IsBackground = true;
                    listFilesThread.Start();
                }
                catch (Exception ex)
                {
                    // Malformed payload - nothing to reply with
                    SocketConsoleLog.Log("ListFolderFiles", "Malformed request ignored: " + ex.Message);
                }
            });

            // Returns the Equipment Hub's own log file to the requesting client.
            // Expected payload: { "socket", "requestId" (optional - echoed back when present) }
            socket.On("DownloadLogFile", (data) =>
            {
                try
                {
                    JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                    string socketId = ReadOptionalString(jsonObject, "socket");
                    string requestId = ReadOptionalString(jsonObject, "requestId");

                    if (socketId == null)
                    {
                        SocketConsoleLog.Log("DownloadLogFile", "Request without a socket id ignored");
                        return;
                    }

                    // Run on its own background thread
                    Thread logFileThread = new Thread(() =>
                    {
                        try
                        {
                            // SendLogFile reports read failures to the client itself. This catch
                            // only logs locally, so other failures get no reply.
                            SendLogFile(socket, socketId, requestId);
                        }
                        catch (Exception ex)
                        {
                            SocketConsoleLog.Log("DownloadLogFile", "Failed: " + ex.ToString());
                        }
                    });
                    logFileThread.IsBackground = true;
                    logFileThread.Start();
                }
                catch (Exception ex)
                {
                    // Malformed payload - nothing to reply with
                    SocketConsoleLog.Log("DownloadLogFile", "Malformed request ignored: " + ex.Message);
                }
            });

            // Checks the audit folder is present. Expected payload:
            // { "socket", "folder", "machine" (optional) }
            socket.On("CheckFaultCaptureAuditFolder", (data) =>
            {
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                var folder = jsonObject.GetValue("folder").ToString();
                var machine = -1;
                if (jsonObject.ContainsKey("machine"))
                {
                    machine = (int)jsonObject["machine"];
                }

                // Passes an empty wildcard. machine defaults to -1 when the field is absent.
                var folderChecker = new EquipmentHub.FaultCapture.FaultCapture(folder, "", machine, socket, socketId);
                folderChecker.CheckAuditFolder();
            });


            // Check if the Hub is active and reachable. 
            socket.On("alive", async (data) =>
            {
                // Replies with HubAlive carrying only the requester's socket id. Unlike most emits
                // in this class, this reply is awaited.
                Console.WriteLine(data);
                JObject jsonData = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array
                Console.WriteLine(jsonData);
                var socketId = jsonData.GetValue("socket").ToString();


                Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();

                jsonAnswer.Add("socket", socketId);

                await socket.EmitAsync("HubAlive", jsonAnswer);
            });


            // Downloads X2 Report
            // date, socket. 
            socket.On("DownloadX2", (data) =>
            {
                Console.WriteLine(data);
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array

                var socketId = jsonObject.GetValue("socket").ToString();
                var date = jsonObject.GetValue("date").ToString();


                var dbHandler = new X2Handler(socket, socketId, date);

            });

            // Handle any StartX2 emits
            socket.On("StartX2", (data) =>
            {
                JObject jsonObject = (JObject)JArray.Parse(data.ToString())[0]; // Access the first object in the array
                var socketId = jsonObject.GetValue("socket").ToString();


                Thread x2Thread = new Thread(() =>
                {
                    var handler = new X2Handler(socket, socketId);


                   
                    handler.SetSocketId(socketId);
                    
                });
                x2Thread.Start();


            });

            // #### Connect the Web Socket to the actual server ####
            await socket.ConnectAsync();
        }

        /// <summary>
        /// Records that some client activity was observed on the web socket connection.
        /// </summary>
        private void MarkConnectionActivity()
        {
            // Exchange writes the 64-bit timestamp atomically, pairing with Interlocked.Read in
            // CheckConnectionActivity.
            Interlocked.Exchange(ref _lastConnectionActivity, Stopwatch.GetTimestamp());
        }

        /// <summary>
        /// Exits the process if the web socket connection has appeared dead for too long, so the
        /// Windows service (which restarts the Equipment Hub whenever it exits) gets a new connection.
        /// </summary>
        private void CheckConnectionActivity(SocketIO socket)
        {
            // Elapsed time uses the Stopwatch clock, which does not move with changes to the
            // system clock. Ticks become seconds by dividing by Stopwatch.Frequency: 3,000,000,000
            // ticks at 10,000,000 per second is 300 seconds, exactly the five-minute limit.
            var elapsedTicks = Stopwatch.GetTimestamp() - Interlocked.Read(ref _lastConnectionActivity);
            var timeSinceActivity = TimeSpan.FromSeconds(elapsedTicks / (double)Stopwatch.Frequency);

            // Below the limit nothing happens. The timer checks every 30 seconds, so with the last
            // activity at 10 s after a tick, the check at 300 s sees 290 s and returns, and the
            // check at 330 s sees 320 s and exits. Exit therefore comes between 5:00 and 5:30
            // after the last activity.
            if (timeSinceActivity < ConnectionStallLimit)
            {
                return;
            }

            // Connected means pings stopped arriving. Not connected means reconnect events stopped
            // too, since any of them would have refreshed the activity time.
            string state = socket.Connected ? "reports connected but has received no ping from the server" : "is not connected and has stopped trying to reconnect";

            // The int cast truncates TotalMinutes, so 5 minutes 50 seconds is reported as 5.
            string message = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] The socket client " + state + " for " + (int)timeSinceActivity.TotalMinutes + " minutes. Exiting so the service is restarted with a new connection.";

            // Console and file only: the web socket is exactly what has died, so
            // SocketConsoleLog could not deliver it anyway.
            Console.WriteLine(message);
            try
            {
                // Written through LocalLog directly rather than WriteToLog, so this line is stored
                // even after WriteToLog has used its single entry.
                LocalLog.Append(message + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while writing log file. " + ex.ToString());
            }

            // Exit code 1 ends the whole process at once, pollers and background threads included.
            Environment.Exit(1);
        }

        /// <summary>
        /// Appends one line to the local log, but only on the first successful call for this
        /// instance; later calls return without writing. A msg of OnError: with exception text X
        /// produces the UTC timestamp in brackets, a space, then OnError: .X.
        /// </summary>
        private void WriteToLog(String msg, String exception)
        {
            try
            {
                // Only writing to log once per session

                if (!hasLogged)
                {
                    String timeString = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                    sb.AppendLine(timeString + msg + "." + exception);
                    LocalLog.Append(sb.ToString());
                    sb.Clear();
                    // Set only after Append succeeds, so a failed write leaves the single allowed
                    // entry for the next call.
                    hasLogged = true;

                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while appending to log file. " + e.ToString());
            }

        }

        /// <summary>
        /// Sent on every hi from the server. The emit is not awaited, so a send failure does not
        /// surface here.
        /// </summary>
        private void SendVersion(SocketIO socket)
        {
            Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();

            // Read from the executing assembly's metadata, the same value GetAssemblyVersion
            // reports in the server information.
            System.Version version = Assembly.GetExecutingAssembly().GetName().Version;

            jsonAnswer["version"] = version.ToString();
            jsonAnswer["guid"] = Guid;

            socket.EmitAsync("ehVersion", jsonAnswer);
        }

        /// <summary>
        /// Sends the Equipment Hub's own log file back to the asking client via EhDownloadLogFile,
        /// or an appError when the log file cannot be read.
        /// </summary>
        private void SendLogFile(SocketIO socket, string socketId, string requestId)
        {
            Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
            jsonAnswer["socket"] = socketId;

            // requestId is echoed only when the request carried one, letting the client match the
            // reply; socket is set in every case.
            if (requestId != null)
            {
                jsonAnswer["requestId"] = requestId;
            }

            string logContents;
            try
            {
                // The whole file is read into one string and sent in a single reply, so the log's
                // size sets the message size.
                logContents = LocalLog.ReadAll();
            }
            catch (Exception ex)
            {
                // Tell the client, rather than sending a success reply with empty contents
                jsonAnswer["error"] = "The Equipment Hub could not read its log file: " + ex.Message;
                // The error reply carries socket and requestId but not guid, version or log.
                socket.EmitAsync("appError", jsonAnswer);
                SocketConsoleLog.Log("DownloadLogFile", "Could not read the log file: " + ex.ToString());
                return;
            }

            jsonAnswer["guid"] = Guid;
            jsonAnswer["version"] = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            jsonAnswer["log"] = logContents;

            socket.EmitAsync("EhDownloadLogFile", jsonAnswer);
        }

        /// <summary>
        /// Shared reply builder for the three folder-polling handlers. type carries the caller's
        /// code, which is s or w in this class.
        /// </summary>
        private void sendCaptureFaultMessage(SocketIO socket, String socketId, int id, String message, String msgType)
        {
            var jsonAnswer = new Dictionary<string, object>();

            jsonAnswer["socket"] = socketId;
            jsonAnswer["message"] = message;
            jsonAnswer["type"] = msgType;
            jsonAnswer["id"] = id;

            socket.EmitAsync("EhFaultCaptureReply", jsonAnswer);

        }

        /// <summary>
        /// Reports an error to the current web socket client and
        /// mirrors it to the local log, so it is still captured when the client is unavailable.
        /// </summary>
        private void sendError(SocketIO socket, String socketId, String message)
        {
            var jsonAnswer = new Dictionary<string, object>();

            jsonAnswer["socket"] = socketId;
            jsonAnswer["error"] = message;

            socket.EmitAsync("appError", jsonAnswer);
            SocketConsoleLog.Log("FaultCapture", message);
            // WriteToLog keeps only the first entry per instance, so once anything has been logged
            // this message reaches only the client and SocketConsoleLog.
            WriteToLog(message, "");
        }

        /// <summary>
        /// True when the client asks for BeamChecker Pro (version "pro", case-insensitive).
        /// All other versions use the database path.
        /// </summary>
        private static bool IsBeamCheckerPro(string version)
        {
            // Trims, then compares ignoring case: Pro, PRO and a padded pro all match, while null
            // and pros do not.
            return version != null && version.Trim().Equals("pro", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads an optional string property from the inbound JSON, returning null when the
        /// property is absent or empty.
        /// </summary>
        private static string ReadOptionalString(JObject jsonObject, string key)
        {
            if (!jsonObject.ContainsKey(key)) return null;

            JToken token = jsonObject[key];
            // An explicit JSON null is a Null token rather than a C# null, so both cases are
            // tested.
            if (token == null || token.Type == JTokenType.Null) return null;

            var value = token.ToString();
            // Whitespace-only values also count as absent, so three spaces return null. A value
            // such as a padded x is returned untrimmed.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        /// <summary>
        /// Runs StarTrack's possibly slow third-party database work away from the shared Socket.IO
        /// command loop. Exceptions are logged and swallowed so a failed query cannot kill the service.
        /// </summary>
        private static void RunStarTrackInBackground(string command, Action work)
        {
            // Static, so it touches no instance state. The command name only tags the log line
            // written on failure.
            var starTrackThread = new Thread(() =>
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    SocketConsoleLog.Log(command, "Failed: " + ex.ToString());
                }
            });
            // Background threads do not hold the process open at exit.
            starTrackThread.IsBackground = true;
            starTrackThread.Start();
        }

        /// <summary>
        /// Builds the combined StarTrack handler from the measurement and test database fields.
        /// </summary>
        private StarTrackCombinedHandler BuildCombinedHandler(JObject jsonData, SocketIO socket, string socketId)
        {
            // All ten fields are required. The first missing one makes GetValue return null and
            // ToString throw, before any handler exists.
            var measurementServer = jsonData.GetValue("measurementServer").ToString();
            var measurementDatabaseName = jsonData.GetValue("measurementDatabaseName").ToString();
            var measurementUser = jsonData.GetValue("measurementUser").ToString();
            var measurementPassword = jsonData.GetValue("measurementPassword").ToString();
            var measurementServerType = jsonData.GetValue("measurementServerType").ToString();

            var testServer = jsonData.GetValue("testServer").ToString();
            var testDatabaseName = jsonData.GetValue("testDatabaseName").ToString();
            var testUser = jsonData.GetValue("testUser").ToString();
            var testPassword = jsonData.GetValue("testPassword").ToString();
            var testServerType = jsonData.GetValue("testServerType").ToString();

            return new StarTrackCombinedHandler(
                measurementServer, measurementDatabaseName, measurementUser, measurementPassword, measurementServerType,
                testServer, testDatabaseName, testUser, testPassword, testServerType,
                socket, socketId);
        }

        public string GetDotNetVersion()
        {
            try
            {
                string dotNetVersion = "Unknown";

                // Opens the 32-bit registry view under the local machine hive. A missing key or
                // missing Release value leaves Unknown.
                using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                    .OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
                {
                    if (ndpKey != null && ndpKey.GetValue("Release") != null)
                    {
                        // The Release value is cast to int, which works only for a DWORD value;
                        // any other stored type throws, and the catch returns Unknown .NET
                        // Version.
                        dotNetVersion = CheckFor45PlusVersion((int)ndpKey.GetValue("Release"));
                    }
                }

                return dotNetVersion;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error getting .NET version: " + ex.Message);
                return "Unknown .NET Version";
            }
        }

        private string CheckFor45PlusVersion(int releaseKey)
        {
            // Thresholds run from highest to lowest, so the first one met gives the newest level
            // reached. A key of 461900 fails the first test, passes 461808 and returns 4.7.2; a
            // key below the last threshold gets the no-4.5 text.
            if (releaseKey >= 528040)
                return "4.8 or later";
            if (releaseKey >= 461808)
                return "4.7.2";
            if (releaseKey >= 461308)
                return "4.7.1";
            if (releaseKey >= 460798)
                return "4.7";
            if (releaseKey >= 394802)
                return "4.6.2";
            if (releaseKey >= 394254)
                return "4.6.1";
            if (releaseKey >= 393295)
                return "4.6";
            if (releaseKey >= 379893)
                return "4.5.2";
            if (releaseKey >= 378675)
                return "4.5.1";
            if (releaseKey >= 378389)
                return "4.5";
            return "No 4.5 or later version detected";
        }

        public string GetLocalIPAddress()
        {
            try
            {
                // Returns the first IPv4 address in the host entry's list order and skips IPv6
                // entries.
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ip.ToString();
                    }
                }
                // This throw is caught by the catch below, so a host with no IPv4 address reports
                // Unknown IP.
                throw new Exception("No network adapters with an IPv4 address in the system!");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error getting local IP address: " + ex.Message);
                return "Unknown IP";
            }
        }

        public static string GetWindowsVersion()
        {
            try
            {
                // Only Windows reads the registry product name; other platforms return Unknown OS
                // without touching the registry.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    string windowsVersion = GetWindowsProductName();
                    // Environment.OSVersion supplies the numeric version that follows the product
                    // name in parentheses.
                    string osVersion = Environment.OSVersion.Version.ToString();
                    return $"{windowsVersion} (Version {osVersion})";
                }

                return "Unknown OS";
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error getting Windows version: " + ex.Message);
                return "Unknown OS";
            }
        }

        private static string GetWindowsProductName()
        {
            try
            {
                string productName = "Unknown";

                // A missing key or ProductName value leaves Unknown, while an exception returns
                // Unknown Product Name, so the two texts tell the cases apart.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        var value = key.GetValue("ProductName");
                        if (value != null)
                        {
                            productName = value.ToString();
                        }
                    }
                }

                return productName;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error getting Windows product name: " + ex.Message);
                return "Unknown Product Name";
            }
        }

        /// <summary>
        /// This getter and the two below return Error: plus the message instead of throwing, so the
        /// server information dictionary can still be built.
        /// </summary>
        private static string GetAssemblyVersion()
        {
            try
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message;
            }
        }

        private static string GetHostName()
        {
            try
            {
                return Dns.GetHostName();
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message;
            }
        }

        private static string GetUserName()
        {
            try
            {
                return Environment.UserName;
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message;
            }
        }

        // How long no connection activity may be seen before the Equipment Hub exits
        // so that the service restarts it.
        private static readonly TimeSpan ConnectionStallLimit = TimeSpan.FromMinutes(5);



    }
}
