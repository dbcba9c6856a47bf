/*
 * Connects to a Socket.IO server, identifies itself with a GUID, and routes each named server
 * event to a handler object built for that one request. Most handlers get the socket and the
 * requester's socket id so they can reply on their own. Run registers the connection lifecycle
 * handlers and the "hi" handler, awaits ConnectAsync, and only then registers the request
 * handlers. Every request handler reads its arguments from the first element of the event's
 * payload array. The folder-polling handlers share _watcherDictionary, which keeps one polling
 * service per machine id until TurnOffFaultCapture stops and removes it. Helper methods collect
 * host details for a one-time information entry and build the reply events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SocketIOClient;
using SocketIOClient.Transport;
using AllaLix.DailyQA3;
using AllaLix.PIPSpro;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using System.IO;


namespace AllaLix
{
    /// <summary>
    /// One instance owns one connection's handlers. It also owns the set of active folder pollers
    /// and the log-once state that WriteToLog uses.
    /// </summary>
    internal class WebSocket
    {
        /// <summary>
        /// Identifier sent in the "hi" emit on every connect, in each ehVersion reply and in the
        /// first-start information entry.
        /// </summary>
        private string Guid = "";
        /// <summary>
        /// Holds the line that WriteToLog writes. It is cleared after a successful write, so the
        /// file gets a single line.
        /// </summary>
        private System.Text.StringBuilder sb = new System.Text.StringBuilder();
        /// <summary>
        /// Log file location. WriteToLog appends "log.txt" to this string with no separator, so the
        /// path is correct only when the base directory ends in a separator.
        /// </summary>
        private String ProjectFilePath = System.AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Set after WriteToLog's first successful write. Later calls on the same instance then
        /// write nothing.
        /// </summary>
        private bool hasLogged = false;
        /// <summary>
        /// Active pollers keyed by machine id. FolderWatchers and TurnOnFaultCapture add to it,
        /// TurnOffFaultCapture removes from it, and the ContainsKey checks keep a machine from
        /// getting a second poller.
        /// </summary>
        private Dictionary<int, global::EquipmentHub.MachineListener.FilePollingService> _watcherDictionary = new Dictionary<int, global::EquipmentHub.MachineListener.FilePollingService>();
        public WebSocket(string guid)
        {
            this.Guid = guid;
        }
        /// <summary>
        /// Callers cannot await Run because it is async void. It returns to the caller at the
        /// ConnectAsync await, and any exception after that point is not delivered to the caller.
        /// The request handlers further down take effect only after the connection attempt
        /// completes.
        /// </summary>
        public async void Run(string url, TransportProtocol transport)
        {
            // Captured by the "hi" handler. The host information entry is therefore logged once
            // per Run, even if the server sends "hi" again after a reconnect.
            bool firstStart = true;
            SocketIO socket = new SocketIO(url, new SocketIOOptions
            {
                Transport = transport
            });
            // Handlers emit JTokens and field-only classes, which only a Newtonsoft serializer writes out
            socket.JsonSerializer = new SocketIOClient.Newtonsoft.Json.NewtonsoftJsonSerializer();
            Console.WriteLine("HERE");

            // Shared static socket. It is assigned before any handler runs, so the
            // SocketConsoleLog.Log calls below have a socket to use.
            SocketConsoleLog.WebSocket = socket;
            // Registered before ConnectAsync, so it is already in place for a "hi" that arrives
            // right after the "hi" emitted in OnConnected.
            socket.On("hi", data =>
            {
                Console.WriteLine(data);
                // Sent on every "hi", not only the first, so the server gets the version again
                // after each reconnect.
                SendVersion(socket);
                // Socket.IO delivers event arguments as an array, and the object needed is the
                // first argument. If that element is not an object, the cast throws.
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                // If "result" is missing, GetValue returns null and ToString throws. The lambda
                // then ends before the first-start block below.
                Console.WriteLine(jObj.GetValue("result").ToString());
                if (firstStart == true)
                {
                    try
                    {
                        // Every value comes from a helper that catches its own errors and returns
                        // text, so the dictionary always gets all nine keys. The catch below
                        // covers only serializing and logging.
                        Dictionary<string, object> information = new Dictionary<string, object>();
                        information["version"] = GetAssemblyVersion();
                        information["hostname"] = GetHostName();
                        information["ipAddress"] = GetLocalIPAddress();
                        information["username"] = GetUserName();
                        information["windowsVersion"] = GetWindowsVersion();
                        information[".NET"] = GetDotNetVersion();
                        // Only TransportProtocol.WebSocket is reported as "websocket". Any other
                        // transport value is reported as "polling".
                        information["transport"] = (transport == TransportProtocol.WebSocket) ? "websocket" : "polling";
                        information["serverUrl"] = url;
                        information["eqHubUID"] = this.Guid;
                        SocketConsoleLog.Log("Server Information", JsonConvert.SerializeObject(information, Newtonsoft.Json.Formatting.Indented));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                        SocketConsoleLog.Log("No Information", ex.ToString());
                    }
                    // Cleared even when the try block failed, so a failed information entry is not
                    // tried again on the next "hi".
                    firstStart = false;
                }
            });
            // WriteToLog writes only once per instance. After the first logged error or reconnect
            // error, later ones go only to the console.
            socket.OnError += async (sender, e) =>
            {
                Console.WriteLine("EVENT_CONNECT_ERROR!!!");
                WriteToLog("OnError: ", e.ToString());
            };
            socket.OnDisconnected += async (sender, e) =>
            {
                Console.WriteLine("DISCONECTED");
            };
            // Runs on every connect, reconnects included, and announces this hub's GUID with a
            // "hi" emit.
            socket.OnConnected += async (sender, e) =>
            {
                Console.WriteLine("OnConnected");
                await socket.EmitAsync("hi", Guid);
            };
            socket.OnReconnectError += async (sender, e) =>
            {
                Console.WriteLine("OnReconnectError: Unable to connect");
                WriteToLog("Unable to connect to web service", e.ToString());
            };

            // Handlers registered after this line are not yet in place while the connection is
            // being set up.
            await socket.ConnectAsync();
            
            // Bulk start of folder polling. Machine ids that are already watched are skipped
            // without a reply. A failure in one entry is logged and the loop moves on to the next
            // entry. A payload without "folders" does nothing.
            socket.On("FolderWatchers", data =>
            {
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                Console.WriteLine(jObj.ToString());
                if (jObj.ContainsKey("folders"))
                {
                    var folders = (JArray)jObj["folders"];
                    // Each entry is cast to JObject, and its "id" is read before the try below. A
                    // non-object entry or a missing or non-integer id therefore throws out of the
                    // handler and stops the remaining entries.
                    foreach (var folderToken in folders)
                    {
                        // Assuming each item in the array is a JObject
                        JObject folder = (JObject)folderToken;

                        // Extract properties
                        int machineId = (Int32)folder["id"];
                        // check to see if this Machine Id is already being watched
                        if (_watcherDictionary.ContainsKey(machineId))
                        {
                            // we allready have this folder in the watcher Dictionary, so we can skip this
                        }
                        else
                        {
                            // we don't have this machine Id in the Directory, we need to add it to the directory
                            try
                            {
                                // All of these keys are read by exact name. A missing object such
                                // as "logo" or "info" makes the indexer on a null JObject throw,
                                // which the catch logs, and the machine is not added.
                                string folderPath = (string)folder["folder"];
                                string fileName = (string)folder["wildcard"];
                                string creationDate = (string)folder["date"];
                                JObject logoSearchAreaJson = (JObject)folder["logo"];
                                // Search areas are passed in the order x, y, width, height. For
                                // example, {"x":10,"y":20,"width":100,"height":50} becomes
                                // {10,20,100,50}.
                                int[] logoSearchArea = new int[]
                                    {(Int32)logoSearchAreaJson["x"], (Int32)logoSearchAreaJson["y"], (Int32)logoSearchAreaJson["width"], (Int32)logoSearchAreaJson["height"]};
                                JObject infoSearchAreaJson = (JObject)folder["info"];
                                int[] infoSearchArea = new int[]
                                    { (Int32)infoSearchAreaJson["x"], (Int32)infoSearchAreaJson["y"], (Int32)infoSearchAreaJson["width"], (Int32)infoSearchAreaJson["height"] };
                                int searchHeight = (Int32)folder["searchHeight"];
                                string auditFolder = (string)folder["auditFolder"];
                                string folderUrl = (string)folder["url"];
                                string key = (string)folder["key"];
                                string subFileName = (string)folder["subFileName"];

                                // Exact format with a 24-hour clock and seconds. A value without
                                // the time part does not match.
                                string dateFormat = "yyyy-MM-dd HH:mm:ss";
                                // default(DateTime) is the minimum DateTime. TryParseExact also
                                // sets its out value to this minimum when parsing fails, so an
                                // empty or unmatched "date" hands StartPolling the minimum date
                                // either way.
                                DateTime parsedDate = new DateTime(); // Set a default minimum date
                                // The Length check runs first, so an empty string skips parsing. A
                                // null "date" throws here and lands in the catch.
                                if (creationDate.Length > 0 && DateTime.TryParseExact(creationDate, dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
                                {
                                    // parsedDate now contains the DateTime representation of the input string
                                }
                                SocketConsoleLog.Log("machineId: " + machineId, "Equipment Hub has started polling for new files in folder: " + folderPath);
                                // The handler object carries the machine's search areas, audit
                                // folder, url, key and sub-file name. The polling service gets it
                                // along with the folder, wildcard and start date.
                                EquipmentHub.MachineListener.FileCreatedHandler myFileHandler = new EquipmentHub.MachineListener.FileCreatedHandler(machineId, logoSearchArea, infoSearchArea, searchHeight, auditFolder, folderUrl, key, subFileName);
                                EquipmentHub.MachineListener.FilePollingService filePollingService = new EquipmentHub.MachineListener.FilePollingService();
                                filePollingService.StartPolling(folderPath, fileName, myFileHandler, parsedDate);
                                // Added only after StartPolling returns. A poller that fails to
                                // start is never recorded, so a later request can try that machine
                                // id again.
                                _watcherDictionary.Add(machineId, filePollingService);
                            }
                            catch (Exception ex)
                            {
                                WriteToLog("Error adding folder watchers", ex.Message);
                            }

                        }
                        
                        
                    }
                }
            });


            // Starts polling for a single machine and replies to the requesting client. The reply
            // is type "w" if the machine is already watched and type "s" once polling has started.
            // An exception or a missing "id" is reported through appError.
            socket.On("TurnOnFaultCapture", data =>
            { 
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                Console.WriteLine(jObj.ToString());
                // Read before the "id" check. A payload without "socket" throws here, and the
                // requester gets no reply at all.
                String socketId = jObj.GetValue("socket").ToString();
                if (jObj.ContainsKey("id"))
                {
                    // This cast is outside the try, so a non-integer "id" throws without an
                    // appError reply.
                    int machineId = (Int32)jObj["id"];
                    // check to see if this Machine Id is already being watched
                    if (_watcherDictionary.ContainsKey(machineId))
                    {
                        //this machine id is already being watch
                        sendCaptureFaultMessage(socket, socketId, machineId, "Equipment Hub is already listening for folder", "w");
                    }
                    else
                    {

                        // Same extraction and start-up steps as FolderWatchers. The difference is
                        // that a failure here is reported to the requester instead of the log
                        // file.
                        try
                        {
                            string folderPath = (string)jObj["folder"];
                            string fileName = (string)jObj["wildcard"];
                            string creationDate = (string)jObj["date"];
                            JObject logoSearchAreaJson = (JObject)jObj["logo"];
                            int[] logoSearchArea = new int[]
                                {(Int32)logoSearchAreaJson["x"], (Int32)logoSearchAreaJson["y"], (Int32)logoSearchAreaJson["width"], (Int32)logoSearchAreaJson["height"]};
                            JObject infoSearchAreaJson = (JObject)jObj["info"];
                            int[] infoSearchArea = new int[]
                                { (Int32)infoSearchAreaJson["x"], (Int32)infoSearchAreaJson["y"], (Int32)infoSearchAreaJson["width"], (Int32)infoSearchAreaJson["height"] };
                            int searchHeight = (Int32)jObj["searchHeight"];
                            string auditFolder = (string)jObj["auditFolder"];
                            string folderUrl = (string) jObj["url"];
                            string key = (string) jObj["key"];
                            string subFileName = (string) jObj["subFileName"];
                            
                            string dateFormat = "yyyy-MM-dd HH:mm:ss";
                            // An empty or unmatched "date" leaves the minimum DateTime, as in
                            // FolderWatchers.
                            DateTime parsedDate = new DateTime(); // Set a default minimum date
                            if (creationDate.Length > 0 && DateTime.TryParseExact(creationDate, dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
                            {
                                // parsedDate now contains the DateTime representation of the input string
                            }


                            // lets now add the watcher
                            SocketConsoleLog.Log("machineId: " + machineId, "Equipment Hub has started polling for new files in folder: " + folderPath);
                            EquipmentHub.MachineListener.FileCreatedHandler myFileHandler = new EquipmentHub.MachineListener.FileCreatedHandler(machineId, logoSearchArea, infoSearchArea, searchHeight, auditFolder, folderUrl, key, subFileName);
                            EquipmentHub.MachineListener.FilePollingService filePollingService = new EquipmentHub.MachineListener.FilePollingService();
                            // The poller starts before it is recorded and before the success
                            // reply. If StartPolling throws, the client gets appError and the id
                            // stays free.
                            filePollingService.StartPolling(folderPath, fileName, myFileHandler, parsedDate);
                            _watcherDictionary.Add(machineId, filePollingService);
                            // Sent only after the dictionary holds the machine, so a TurnOff that
                            // follows this reply finds it.
                            sendCaptureFaultMessage(socket, socketId, machineId, "Equipment Hub has started polling for new files in folder", "s");
                        }
                        catch (Exception ex)
                        {
                            // Only the exception message is sent to the client, not the stack
                            // trace.
                            sendError(socket, socketId, ex.Message);
                        }
                        
                    }
                }
                else
                {
                    // Reached when the payload has "socket" but no "id".
                    sendError(socket, socketId, "Machine Id is missing");
                }

            });

            // Stops one machine's poller. A missing "id" or an id that is not being watched
            // produces no reply at all.
            socket.On("TurnOffFaultCapture", data =>
            {
                
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                String socketId = jObj.GetValue("socket").ToString();
                if (jObj.ContainsKey("id"))
                {
                    int machineId = (Int32)jObj["id"];
                    // check to see if this Machine Id is already being watched
                    if (_watcherDictionary.ContainsKey(machineId))
                    {
                        //this machine id is already being watched, we can stop it and return that we have stopped it
                        string path = _watcherDictionary[machineId].GetFolderPath();
                        // The folder path is read before stopping, for the log line. Stopping
                        // comes before removal so the running service is not dropped from the
                        // dictionary while still polling. Removal frees the id for a later
                        // TurnOnFaultCapture.
                        _watcherDictionary[machineId].StopPolling();
                        _watcherDictionary.Remove(machineId);
                        sendCaptureFaultMessage(socket, socketId, machineId, "Equipment Hub has stopped listening for new files in folder", "s");
                        SocketConsoleLog.Log("machineId: " + machineId, "Equipment Hub has stopped listening for new files in folder: " + path);
                    }
                }
                
            });


            // Unlike the other database requests, this one takes the connection check result back
            // as a string and emits the reply here. The reply carries the requester's socket id.
            socket.On("CheckBeamcheckerConnection", data =>
                {
                    JArray datAr = JArray.Parse(data.ToString());
                    JObject jObj = (JObject)datAr[0];
                    String socketId = jObj.GetValue("socket").ToString();
                    String serial = jObj.GetValue("serial").ToString();
                    string databasePath = jObj.GetValue("databasePath").ToString();
                    string databasePassword = jObj.GetValue("databasePassword").ToString();
                    // A new handler is built for each request. Nothing is kept between events.
                    BeamCheckerDBHandler BeamCheckerDBHandler = new BeamCheckerDBHandler(databasePath, databasePassword, socket, socketId);
                    string results = BeamCheckerDBHandler.CheckConnection(serial);
                    Dictionary<string, object> dict = new Dictionary<string, object>();
                    dict.Add("socket", socketId);
                    dict.Add("results", results);

                    // Not awaited, so the handler returns before the emit finishes.
                    socket.EmitAsync("EhCheckBeamcheckerConnection", dict);
                }
            );
            // The serial is read from the key "Serial" with a capital S, while the connection
            // check uses "serial". GetValue with one argument matches names exactly, so the
            // payload must use this spelling.
            socket.On("ListRoomsAndEnergies", data =>
                {
                    Console.WriteLine(data);
                    JArray datAr = JArray.Parse(data.ToString());
                    JObject jObj = (JObject)datAr[0];
                    String socketId = jObj.GetValue("socket").ToString();
                    String Serial = jObj.GetValue("Serial").ToString();
                    string databasePath = jObj.GetValue("databasePath").ToString();
                    string databasePassword = jObj.GetValue("databasePassword").ToString();
                    string variable = jObj.GetValue("variable").ToString();
                    BeamCheckerDBHandler BeamCheckerDBHandler = new BeamCheckerDBHandler(databasePath, databasePassword, socket, socketId);
                    // This call sends no reply here. It relies on the handler having been given
                    // the socket and socket id.
                    BeamCheckerDBHandler.ListRoomsAndEnergies(Serial, variable);
                }
            );
            // Same argument set as ListRoomsAndEnergies, including the capitalised "Serial" key.
            socket.On("GetDynamicQABCDelivery", data =>
            {
                Console.WriteLine(data);
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                String socketId = jObj.GetValue("socket").ToString();
                String Serial = jObj.GetValue("Serial").ToString();
                string databasePath = jObj.GetValue("databasePath").ToString();
                string databasePassword = jObj.GetValue("databasePassword").ToString();
                string variable = jObj.GetValue("variable").ToString();
                BeamCheckerDBHandler BeamCheckerDBHandler = new BeamCheckerDBHandler(databasePath, databasePassword, socket, socketId);
                BeamCheckerDBHandler.GetDynamicDelivery(Serial, variable);
            }
            );

            // Every key except "ignoreOmit" is required. GetValue returns null for a missing key,
            // and the ToString call then throws.
            socket.On("DownloadBeamChecker", data =>
                {
                    Console.WriteLine(data);
                    JArray datAr = JArray.Parse(data.ToString());
                    JObject jObj = (JObject)datAr[0];
                    string socketId = jObj.GetValue("socket").ToString();
                    string serialNumber = jObj.GetValue("serialNumber").ToString();
                    string date = jObj.GetValue("date").ToString();
                    string databasePath = jObj.GetValue("databasePath").ToString();
                    string databasePassword = jObj.GetValue("databasePassword").ToString();
                    // Defaults to true when "ignoreOmit" is absent. When it is present,
                    // ToObject<bool> converts it and throws if the value is not convertible.
                    bool ignoreOmit = true;
                    if (jObj.ContainsKey("ignoreOmit"))
                    {
                        ignoreOmit = jObj.GetValue("ignoreOmit").ToObject<bool>();
                    }
                    
                    BeamCheckerDBHandler BeamCheckerDBHandler = new BeamCheckerDBHandler(databasePath, databasePassword, socket, socketId);
                    BeamCheckerDBHandler.DownloadBeamChecker(serialNumber, date, ignoreOmit);
                }
            );
            // Same connection arguments as DownloadBeamChecker, with no omit flag.
            socket.On("DownloadDynamicQABC", data =>
            {
                Console.WriteLine(data);
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                String socketId = jObj.GetValue("socket").ToString();
                string serialNumber = jObj.GetValue("serialNumber").ToString();
                string date = jObj.GetValue("date").ToString();
                string databasePath = jObj.GetValue("databasePath").ToString();
                string databasePassword = jObj.GetValue("databasePassword").ToString();
                BeamCheckerDBHandler BeamCheckerDBHandler = new BeamCheckerDBHandler(databasePath, databasePassword, socket, socketId);
                BeamCheckerDBHandler.DownloadDynamicQABC(serialNumber, date);
            }
            );



            // When version is exactly "3.1.1", the SQL server handler built from server and
            // databaseName is chosen. Any other version string uses the older handler built from
            // databasePath. "databasePath" is read before the branch, so it is required for both.
            socket.On("CheckDailyQA3Connection", data =>
            {
                Console.WriteLine(data);
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                String socketId = jObj.GetValue("socket").ToString();
                string serial = jObj.GetValue("serial").ToString();
                string databasePath = jObj.GetValue("databasePath").ToString();
                string databasePassword = jObj.GetValue("databasePassword").ToString();
                string externalUser = jObj.GetValue("externalUser").ToString();
                string server = jObj.GetValue("server").ToString();
                string serverType = jObj.GetValue("serverType").ToString();
                string version = jObj.GetValue("version").ToString();
                if (version == "3.1.1")
                {
                    // Read only in this branch, so other versions may leave "databaseName" out.
                    string databaseName = jObj.GetValue("databaseName").ToString();
                    AllaLix.DailyQA3.SQLServerHandler SQLServerHandler = new AllaLix.DailyQA3.SQLServerHandler(server, databaseName, externalUser, databasePassword, serverType, socket, socketId);
                    SQLServerHandler.CheckConnection();
                }
                else
                {
                    DailyQA3Handler DailyQA3Handler = new DailyQA3Handler(externalUser, databasePassword, databasePath, server, serverType, socket, socketId);
                    DailyQA3Handler.CheckConnection();
                }
            });

            // "variable" goes to GetAvailableRooms on version "3.1.1" and to getAvailableTemplates
            // otherwise. The same version switch applies as in the connection check.
            socket.On("GetAvailableTemplates", data =>
            {
                Console.WriteLine(data);
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                String socketId = jObj.GetValue("socket").ToString();
                string databasePath = jObj.GetValue("databasePath").ToString();
                string databasePassword = jObj.GetValue("databasePassword").ToString();
                string externalUser = jObj.GetValue("externalUser").ToString();
                string server = jObj.GetValue("server").ToString();
                string serverType = jObj.GetValue("serverType").ToString();
                string version = jObj.GetValue("version").ToString();
                string variable = jObj.GetValue("variable").ToString();
                if (version == "3.1.1")
                {
                    string databaseName = jObj.GetValue("databaseName").ToString();
                    AllaLix.DailyQA3.SQLServerHandler SQLServerHandler = new AllaLix.DailyQA3.SQLServerHandler(server, databaseName, externalUser, databasePassword, serverType, socket, socketId);
                    SQLServerHandler.GetAvailableRooms(variable);
                }
                else
                {
                    DailyQA3Handler DailyQA3Handler = new DailyQA3Handler(externalUser, databasePassword, databasePath, server, serverType, socket, socketId);
                    DailyQA3Handler.getAvailableTemplates(variable);
                }
            }
            );

            // Date, radiation type and baseline mode are passed through unchanged to whichever
            // handler the version selects.
            socket.On("DownloadDailyQA3", data =>
            {
                Console.WriteLine(data);
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                String socketId = jObj.GetValue("socket").ToString();
                string databasePath = jObj.GetValue("databasePath").ToString();
                string databasePassword = jObj.GetValue("databasePassword").ToString();
                string externalUser = jObj.GetValue("externalUser").ToString();
                string server = jObj.GetValue("server").ToString();
                string serverType = jObj.GetValue("serverType").ToString();
                string date = jObj.GetValue("date").ToString();
                string radiationType = jObj.GetValue("radiationType").ToString();
                string version = jObj.GetValue("version").ToString();
                string baselineMode = jObj.GetValue("baselineMode").ToString();
                if (version == "3.1.1")
                {
                    string databaseName = jObj.GetValue("databaseName").ToString();
                    AllaLix.DailyQA3.SQLServerHandler SQLServerHandler = new AllaLix.DailyQA3.SQLServerHandler(server, databaseName, externalUser, databasePassword, serverType, socket, socketId);
                    SQLServerHandler.GetMeasurements(date, radiationType, baselineMode);
                }
                else
                {
                    DailyQA3Handler DailyQA3Handler = new DailyQA3Handler(externalUser, databasePassword, databasePath, server, serverType, socket, socketId);
                    DailyQA3Handler.DownloadMultiDailyQA3(date, radiationType, baselineMode);
                }
            }
            );

            // Same version switch with no baseline mode.
            socket.On("DownloadProtonDQA3", data =>
            {
                Console.WriteLine(data);
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                String socketId = jObj.GetValue("socket").ToString();
                string databasePath = jObj.GetValue("databasePath").ToString();
                string databasePassword = jObj.GetValue("databasePassword").ToString();
                string externalUser = jObj.GetValue("externalUser").ToString();
                string server = jObj.GetValue("server").ToString();
                string serverType = jObj.GetValue("serverType").ToString();
                string date = jObj.GetValue("date").ToString();
                string radiationType = jObj.GetValue("radiationType").ToString();
                string version = jObj.GetValue("version").ToString();
                if (version == "3.1.1")
                {
                    string databaseName = jObj.GetValue("databaseName").ToString();

                    AllaLix.DailyQA3.SQLServerHandler SQLServerHandler = new AllaLix.DailyQA3.SQLServerHandler(server, databaseName, externalUser, databasePassword, serverType, socket, socketId);
                    SQLServerHandler.DownloadProtonDQA3(date, radiationType);
                }
                else
                {
                    DailyQA3Handler DailyQA3Handler = new DailyQA3Handler(externalUser, databasePassword, databasePath, server, serverType, socket, socketId);
                    DailyQA3Handler.DownloadProtonDQA3(date, radiationType);
                }
            }
            );

            // The port name is built by prefixing the number, so "serialPort": "3" opens "COM3". A
            // value that already contains "COM" would become "COMCOM3".
            socket.On("CheckFlukeConnection", data =>
            {
                Console.WriteLine(data);
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                String socketId = jObj.GetValue("socket").ToString();
                string serialPort = jObj.GetValue("serialPort").ToString();

                FlukeHandler FlukeHandler = new FlukeHandler("COM" + serialPort, socket, socketId);
                FlukeHandler.CheckConnection();
            });

            // The same handler class and port naming as the connection check. The mode string
            // passed to GetResults picks the operation.
            socket.On("DownloadFluke", data =>
            {
                Console.WriteLine(data);
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                String socketId = jObj.GetValue("socket").ToString();
                string serialPort = jObj.GetValue("serialPort").ToString();

                FlukeHandler FlukeHandler = new FlukeHandler("COM" + serialPort, socket, socketId);
                FlukeHandler.GetResults("DownloadFluke");
            });

            // The same handler as DownloadFluke, with a different mode string for GetResults.
            socket.On("ResetFluke", data =>
            {
                Console.WriteLine(data);
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                String socketId = jObj.GetValue("socket").ToString();
                string serialPort = jObj.GetValue("serialPort").ToString();

                FlukeHandler FlukeHandler = new FlukeHandler("COM" + serialPort, socket, socketId);
                FlukeHandler.GetResults("Reset");
            });
            // Needs server credentials and server type but no database path.
            socket.On("GetMachineList", data =>
            {
                Console.WriteLine(data);
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                String socketId = jObj.GetValue("socket").ToString();
                string databasePassword = jObj.GetValue("databasePassword").ToString();
                string externalUser = jObj.GetValue("externalUser").ToString();
                string server = jObj.GetValue("server").ToString();
                string serverType = jObj.GetValue("serverType").ToString();
                PIPSProHandler PIPSProHandler = new PIPSProHandler(server, externalUser, databasePassword, serverType, socket, socketId);
                PIPSProHandler.GetMachineList();
            });

            // The room and date are passed in the order room, date, which is the reverse of how
            // they are read.
            socket.On("DownloadPIPSPro", data =>
            {
                Console.WriteLine(data);
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                String socketId = jObj.GetValue("socket").ToString();
                string databasePassword = jObj.GetValue("databasePassword").ToString();
                string externalUser = jObj.GetValue("externalUser").ToString();
                string server = jObj.GetValue("server").ToString();
                string serverType = jObj.GetValue("serverType").ToString();
                string date = jObj.GetValue("date").ToString();
                string room = jObj.GetValue("room").ToString();
                PIPSProHandler PIPSProHandler = new PIPSProHandler(server, externalUser, databasePassword, serverType, socket, socketId);
                PIPSProHandler.DownloadPIPSPro(room, date);
            });
            // Same constructor arguments as GetMachineList.
            socket.On("CheckPIPSProConnection", data =>
            {
                Console.WriteLine(data);
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                String socketId = jObj.GetValue("socket").ToString();
                string databasePassword = jObj.GetValue("databasePassword").ToString();
                string externalUser = jObj.GetValue("externalUser").ToString();
                string server = jObj.GetValue("server").ToString();
                string serverType = jObj.GetValue("serverType").ToString();
                PIPSProHandler PIPSProHandler = new PIPSProHandler(server, externalUser, databasePassword, serverType, socket, socketId);
                PIPSProHandler.CheckConnection();
            });
            // "databasePath", "server", "date" and "room" are required. "recursiveSearch" is
            // optional.
            socket.On("DownloadMPCImport", data =>
            {
                Console.WriteLine(data);
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                String socketId = jObj.GetValue("socket").ToString();
                string databasePath = jObj.GetValue("databasePath").ToString();
                string server = jObj.GetValue("server").ToString();
                string date = jObj.GetValue("date").ToString();
                string room = jObj.GetValue("room").ToString();
                bool recursiveSearch = false;
                JToken recursiveSearchJToken = jObj.GetValue("recursiveSearch");
                if (recursiveSearchJToken != null)
                {
                    // True only when the text is exactly "1". A JSON true turns into "True" here
                    // and gives false.
                    recursiveSearch = recursiveSearchJToken.ToString() == "1";
                }

                // -1 is passed when no room is given.
                int room_id = -1;

                if (room != "" && room != null)
                {
                    // An empty room keeps -1. A non-numeric room such as "A1" makes int.Parse
                    // throw FormatException, and the handler stops before the request is made.
                    room_id = int.Parse(room);
                }

                MPCImportHandler MPCImportHandler = new MPCImportHandler(socket, socketId);
                MPCImportHandler.DownloadMPCImport(databasePath, server, room_id, date, recursiveSearch);
            }
            );
            // The room label is read from the key "variable" here, while DownloadPTWQuickcheck
            // reads it from "roomLabel".
            socket.On("GetAllTreatmentUnitsPTWQuickcheck", data =>
            {
                Console.WriteLine(data);
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                string socketId = jObj.GetValue("socket").ToString();
                string databasePath = jObj.GetValue("databasePath").ToString();
                string server = jObj.GetValue("server").ToString();
                string roomLabel = jObj.GetValue("variable").ToString();
                PTWQuickcheckHandler PTWQuickcheckHandler = new PTWQuickcheckHandler(socket, socketId);
                PTWQuickcheckHandler.GetSettings(databasePath, server, roomLabel);
            }
            );

            // The lambda is async but awaits nothing. The whole payload object goes to getFiles
            // together with the values read out of it.
            socket.On("ImageFileUpload", async data =>
            {
                JArray datAr = JArray.Parse(data.ToString());
                JObject jsonData = (JObject)datAr[0];
                String socketId = jsonData.GetValue("socket").ToString();
                string s3Bucket = jsonData.GetValue("s3Bucket").ToString();
                string lambdaKey = jsonData.GetValue("lambdaKey").ToString();
                string uploadUrl = jsonData.GetValue("uploadUrl").ToString();
                string presignedS3Url = jsonData.GetValue("presignedS3Url").ToString();
                string startProcessingSNC = jsonData.GetValue("startProcessingSNC").ToString();
                FileUploadHandler fileUploadHandler = new FileUploadHandler(socket, socketId);
                fileUploadHandler.getFiles(jsonData, s3Bucket, lambdaKey, presignedS3Url, startProcessingSNC);
            });

            // The date is passed before the room label, which is the reverse of the order they are
            // read.
            socket.On("DownloadPTWQuickcheck", data =>
            {
                Console.WriteLine(data);
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                string socketId = jObj.GetValue("socket").ToString();
                string databasePath = jObj.GetValue("databasePath").ToString();
                string server = jObj.GetValue("server").ToString();
                string roomLabel = jObj.GetValue("roomLabel").ToString();
                string date = jObj.GetValue("date").ToString();
                PTWQuickcheckHandler PTWQuickcheckHandler = new PTWQuickcheckHandler(socket, socketId);
                PTWQuickcheckHandler.GetTrends(databasePath, server, date, roomLabel);
            }
            );

            // Needs only the database path and the requester's socket id.
            socket.On("CheckIBAmyQAConnection", data =>
            {
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                string socketId = jObj.GetValue("socket").ToString();
                string databasePath = jObj.GetValue("databasePath").ToString();
                IBAHandler IBAHandler = new IBAHandler(databasePath, socket, socketId);
                IBAHandler.checkConnection();
            });

            // "variable" is passed unchanged to getAvailableEnergies.
            socket.On("GetIBAmyQAAvailableEnergies", data =>
            {
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                string socketId = jObj.GetValue("socket").ToString();
                string databasePath = jObj.GetValue("databasePath").ToString();
                string variable = jObj.GetValue("variable").ToString();
                IBAHandler IBAHandler = new IBAHandler(databasePath, socket, socketId);
                IBAHandler.getAvailableEnergies(variable);
            });

            // One date string selects the results to fetch.
            socket.On("GetIBAmyQAResults", data =>
            {
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                string socketId = jObj.GetValue("socket").ToString();
                string databasePath = jObj.GetValue("databasePath").ToString();
                string date = jObj.GetValue("date").ToString();
                IBAHandler IBAHandler = new IBAHandler(databasePath, socket, socketId);
                IBAHandler.getResults(date);
            });

            // "machine" is optional and defaults to -1. "listFiles" is required: a missing key
            // throws, and a non-boolean value fails in ToObject<bool>.
            socket.On("CheckFaultCaptureFolder", data =>
            {
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                string socketId = jObj.GetValue("socket").ToString();
                string folder = jObj.GetValue("folder").ToString();
                string wildcard = jObj.GetValue("wildcard").ToString();
                int machineId = -1;
                if (jObj.ContainsKey("machine"))
                {
                    machineId = (int)jObj["machine"];
                }
                bool listFiles = jObj.GetValue("listFiles").ToObject<bool>();
                
                // Only checks the folder and wildcard. Unlike TurnOnFaultCapture, it does not
                // touch _watcherDictionary.
                EquipmentHub.FaultCapture.FaultCapture FaultCapture = new EquipmentHub.FaultCapture.FaultCapture(folder, wildcard, machineId, socket, socketId);
                FaultCapture.CheckFolder(listFiles);
            });

            // The wildcard is passed as an empty string because only the audit folder is checked.
            socket.On("CheckFaultCaptureAuditFolder", data =>
            {
                JArray datAr = JArray.Parse(data.ToString());
                JObject jObj = (JObject)datAr[0];
                string socketId = jObj.GetValue("socket").ToString();
                string folder = jObj.GetValue("folder").ToString();
                int machineId = -1;
                if (jObj.ContainsKey("machine"))
                {
                    machineId = (int)jObj["machine"];
                }

                EquipmentHub.FaultCapture.FaultCapture FaultCapture = new EquipmentHub.FaultCapture.FaultCapture(folder, "", machineId, socket, socketId);
                FaultCapture.CheckAuditFolder();
            });

            // Liveness probe. It echoes the requester's socket id back as "HubAlive", and this
            // emit is awaited before the handler ends.
            socket.On("alive", async data =>
            {
                Console.WriteLine(data);
                JArray datAr = JArray.Parse(data.ToString());
                JObject jsonData = (JObject)datAr[0];
                Console.WriteLine(jsonData);
                String socketId = jsonData.GetValue("socket").ToString();
                Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
                jsonAnswer.Add("socket", socketId);
                await socket.EmitAsync("HubAlive", jsonAnswer);
            });

            socket.On("DownloadX2", data =>
            {
                Console.WriteLine(data);
                JArray datAr = JArray.Parse(data.ToString());
                JObject jsonData = (JObject)datAr[0];
                String socketId = jsonData.GetValue("socket").ToString();
                string date = jsonData.GetValue("date").ToString();
                // All of this request's work is handed to the X2Handler constructor. No method is
                // called on the handler afterwards.
                X2Handler X2Handler = new X2Handler(socket, socketId, date);
            });

            // The handler is created on a new thread, so the socket event callback returns at
            // once. A new Thread is a foreground thread by default, so it keeps the process alive
            // until it finishes.
            socket.On("StartX2", data =>
            {
                JArray datAr = JArray.Parse(data.ToString());
                JObject jsonData = (JObject)datAr[0];
                String socketId = jsonData.GetValue("socket").ToString();
                System.Threading.Thread x2Thread = new System.Threading.Thread(() =>
                {
                    X2Handler X2Handler = new X2Handler(socket, socketId);
                    X2Handler.SetSocketId(socketId);
                });
                x2Thread.Start();

            });
        }

        /// <summary>
        /// Writes only while hasLogged is false. The file is replaced, not appended to, so it holds
        /// the first logged line of this instance. If the write throws, hasLogged stays false and
        /// the line stays in sb, so the next call writes both lines.
        /// </summary>
        private void WriteToLog(String msg, String exception)
        {
            try
            {
                if (this.hasLogged == false)
                {
                    // UTC timestamp in brackets. msg and exception are joined with a period, so
                    // WriteToLog("OnError: ", "X") writes "[<timestamp>] OnError: .X".
                    string log = "[" + System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                    sb.AppendLine(log + msg + "." + exception);
                    // WriteAllText overwrites any existing log.txt.
                    System.IO.File.WriteAllText(ProjectFilePath + "log.txt", sb.ToString());
                    sb.Clear();
                    this.hasLogged = true;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while appending to log file. " + e.ToString());
            }
        }

        /// <summary>
        /// Sends the executing assembly's version and this hub's GUID as "ehVersion". The emit is
        /// not awaited, so the "hi" handler goes on at once.
        /// </summary>
        private void SendVersion(SocketIO socket)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            System.Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            parameters["version"] = version.ToString();
            parameters["guid"] = this.Guid;
            socket.EmitAsync("ehVersion", parameters);
        }

        /// <summary>
        /// The reply is tagged with the requester's socket id and the machine id. The "type" field
        /// takes "s" or "w" in the callers above.
        /// </summary>
        private void sendCaptureFaultMessage(SocketIO socket, string socketId, int id, String message, String msgType)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["socket"] = socketId;
            parameters["message"] = message;
            parameters["type"] = msgType;
            parameters["id"] = id;
            socket.EmitAsync("EhFaultCaptureReply", parameters);
        }
        /// <summary>
        /// Error reply with the requester's socket id and the message text. It is not awaited.
        /// </summary>
        private void sendError(SocketIO socket, string socketId, String message)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["socket"] = socketId;
            parameters["error"] = message;
            socket.EmitAsync("appError", parameters);
        }

        /// <summary>
        /// Reads the 32-bit registry view. A missing key or missing "Release" value returns
        /// "Unknown". A value that cannot be cast to int throws, and the catch returns "Unknown
        /// .NET Version".
        /// </summary>
        public string GetDotNetVersion()
        {
            try
            {
                string result = "Unknown";

                // Specify the registry view as Registry32
                using (Microsoft.Win32.RegistryKey ndpKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32)
                                                               .OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
                {
                    if (ndpKey?.GetValue("Release") != null)
                    {
                        result = CheckFor45PlusVersion((int)ndpKey.GetValue("Release"));
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error getting .NET version: " + ex.Message);
                return "Unknown .NET Version";
            }
        }

        /// <summary>
        /// Thresholds are checked from highest to lowest, and the first match wins. For example,
        /// 461814 is below 528040 but at least 461808, so the result is "4.7.2". Anything below
        /// 378389 gives the fallback text.
        /// </summary>
        private string CheckFor45PlusVersion(int releaseKey)
        {
            // Checking the version using >= will enable forward compatibility
            if (releaseKey >= 528040) return "4.8 or later";
            if (releaseKey >= 461808) return "4.7.2";
            if (releaseKey >= 461308) return "4.7.1";
            if (releaseKey >= 460798) return "4.7";
            if (releaseKey >= 394802) return "4.6.2";
            if (releaseKey >= 394254) return "4.6.1";
            if (releaseKey >= 393295) return "4.6";
            if (releaseKey >= 379893) return "4.5.2";
            if (releaseKey >= 378675) return "4.5.1";
            if (releaseKey >= 378389) return "4.5";
            return "No 4.5 or later version detected";
        }

        /// <summary>
        /// Returns the first IPv4 address in the order DNS lists them for this host's name. With
        /// only IPv6 addresses, the throw below is caught and "Unknown IP" is returned.
        /// </summary>
        public string GetLocalIPAddress()
        {
            try
            {
                var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        return ip.ToString();
                    }
                }

                throw new Exception("No network adapters with an IPv4 address in the system!");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error getting local IP address: " + ex.Message);
                return "Unknown IP";
            }
        }

        /// <summary>
        /// Produces text like "&lt;product name&gt; (Version &lt;OSVersion&gt;)". It returns
        /// "Unknown OS" on other platforms or when anything throws.
        /// </summary>
        public static string GetWindowsVersion()
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Get Windows product name from the registry
                    string productName = GetWindowsProductName();

                    // Get Windows version
                    string version = Environment.OSVersion.Version.ToString();

                    return $"{productName} (Version {version})";
                }

                return "Unknown OS";
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error getting Windows version: " + ex.Message);
                return "Unknown OS";
            }
        }

        /// <summary>
        /// Uses the process's default registry view. A missing key or missing "ProductName" gives
        /// "Unknown", and an exception gives "Unknown Product Name".
        /// </summary>
        private static string GetWindowsProductName()
        {
            try
            {
                string productName = "Unknown";

                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        object productNameObj = key.GetValue("ProductName");
                        if (productNameObj != null)
                        {
                            productName = productNameObj.ToString();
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
        /// Returns the error text instead of throwing, so the information dictionary always gets a
        /// string.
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

        /// <summary>
        /// Returns the error text instead of throwing, as the other information helpers do.
        /// </summary>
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

        /// <summary>
        /// Environment.UserName gives the account the process runs under. Any error comes back as
        /// text.
        /// </summary>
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



    }
}
