/*
 * Serves QA BeamChecker Plus requests that arrive over a Socket.IO connection. Each public method
 * opens a new AccessReader on the stored database path and password and asks it for a connection
 * check, measurements or rooms, then emits the serialized result under an event name specific to
 * that request. One jsonAnswer dictionary is kept across calls and carries the socket id added in
 * the constructor. On success the methods drop any earlier "error" key and set "results"; on
 * failure they go through sendError, which sets "error", emits "appError" and writes log.txt.
 * Emits are started with EmitAsync and not awaited, so a method returns before delivery.
 */
using FirebirdSql.Data.FirebirdClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using AllaLix.BeamChecker;
using SocketIOClient;
using System.IO;

namespace AllaLix
{
    class BeamCheckerDBHandler
    {
        public string DBFilePath { get; set; }
        public string DBFilePassword { get; set; }

        /// <summary>
        /// Payload reused for every emit from this instance; keys such as "variable" and "results"
        /// stay from one call to the next until they are overwritten.
        /// </summary>
        private Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();

        //socket
        private SocketIOClient.SocketIO WebSocket = null;

        //log file;
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// log.txt is appended to this path without a separator, so the file lands directly inside
        /// the application's base directory.
        /// </summary>
        private string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        public BeamCheckerDBHandler(string databasePath, string databasePassword, SocketIOClient.SocketIO socket, string socketId)
        {
            this.DBFilePath = databasePath;
            this.DBFilePassword = databasePassword;

            this.WebSocket = socket;
            // Added once per instance, so every payload this object emits carries the same socket
            // id.
            jsonAnswer.Add("socket", socketId);
        }

        /// <summary>
        /// Returns the reader's confirmation string as is; nothing is emitted or logged here, so
        /// reporting is left to the caller.
        /// </summary>
        public string CheckConnection(string serial)
        {
            AccessReader reader = new AccessReader(this.DBFilePath, this.DBFilePassword);
            return reader.ConfirmConnetion(serial);
        }

        public void DownloadBeamChecker(string serial, string requestDateFilter, bool ignoreOmit)
        {
            DateTime date = new DateTime(1970, 1, 1);
            // requestDateFilter is Unix time in milliseconds, e.g. "86400000" gives 1970-01-02
            // 00:00:00; Int64.Parse throws on empty or non-numeric text and nothing in this method
            // catches it.
            DateTime dateFilter = date.AddMilliseconds(Int64.Parse(requestDateFilter));            
            AccessReader reader = new AccessReader(this.DBFilePath, this.DBFilePassword);
            JsonResponse jsonResponse = new JsonResponse();

            // The Z is literal text in the format; the DateTime is not converted, so the computed
            // time is printed unchanged and labelled as UTC.
            jsonResponse.dateTime = dateFilter.ToString("yyyy-MM-ddTHH:mm:ssZ");
            jsonResponse.errorCode = "";
            jsonResponse.responseId = 1;
            jsonResponse.requestId = 1;
            jsonResponse.machines = new List<Machine>();

            // Replaces the empty list set just above; ignoreOmit is passed to the reader
            // unchanged.
            jsonResponse.machines = reader.getMultiMachineMeasurements(serial, dateFilter, ignoreOmit);            

            // An empty list is handled like null, so a filter date with no later measurements
            // produces an error rather than an empty result.
            if (jsonResponse.machines == null || !jsonResponse.machines.Any())
            {
                this.sendError("Unable to get data from QA BeamChecker Plus (" + reader.Error + ")", "");
                return;
            }

            // Drops an error left in the shared payload by an earlier failed call, so this success
            // is not sent with a stale message.
            jsonAnswer.Remove("error");
            jsonAnswer["results"] = JsonConvert.SerializeObject(jsonResponse);
            WebSocket.EmitAsync("EhDownloadBeamChecker", jsonAnswer);
        }

        /// <summary>
        /// Same flow as DownloadBeamChecker, but it reads dynamic measurement results, takes no
        /// omit flag and emits on its own event.
        /// </summary>
        public void DownloadDynamicQABC(string serial, string requestDateFilter)
        {
            DateTime date = new DateTime(1970, 1, 1);
            DateTime dateFilter = date.AddMilliseconds(Int64.Parse(requestDateFilter));            
            AccessReader reader = new AccessReader(this.DBFilePath, this.DBFilePassword);
            JsonResponse jsonResponse = new JsonResponse();

            jsonResponse.dateTime = dateFilter.ToString("yyyy-MM-ddTHH:mm:ssZ");
            jsonResponse.errorCode = "";
            jsonResponse.responseId = 1;
            jsonResponse.requestId = 1;
            jsonResponse.machines = new List<Machine>();

            jsonResponse.machines = reader.getDynamicMeasurementResults(serial, dateFilter);

            if (jsonResponse.machines == null || !jsonResponse.machines.Any())
            {
                this.sendError("Unable to get data from QA BeamChecker Plus (" + reader.Error + ")", "");
                return;
            }

            jsonAnswer.Remove("error");
            jsonAnswer["results"] = JsonConvert.SerializeObject(jsonResponse);
            WebSocket.EmitAsync("EhDownloadDynamicQABC", jsonAnswer);
        }

        public void ListRoomsAndEnergies(string serial, string variable)
        {
            // Stored first so the value is echoed back in both the success payload and the error
            // payload.
            jsonAnswer["variable"] = variable;
            AccessReader reader = new AccessReader(this.DBFilePath, this.DBFilePassword);
            RoomsEnergiesResponse jsonResponse = new RoomsEnergiesResponse();

            jsonResponse.errorCode = "";
            jsonResponse.rooms = new List<Room>();

            // Unlike the download methods, exceptions from the reader are caught here and their
            // full text goes to the log.
            try
            {
                jsonResponse.rooms = reader.getRoomsAndEnergies(serial);
            }
            catch (Exception ex)
            {
                jsonResponse.errorCode = "Unable to retrieve list of rooms and energies from Beamchecker";
                this.sendError("Unable to get data from QA BeamChecker Plus (" + reader.Error + ")", ex.ToString());
                return;
            }

            // Only null counts as failure; an empty room list is emitted as a normal result.
            if (jsonResponse.rooms == null)
            {
                this.sendError("Unable to get data from QA BeamChecker Plus (" + reader.Error + ")", "");
                return;
            }

            jsonAnswer.Remove("error");
            jsonAnswer["results"] = JsonConvert.SerializeObject(jsonResponse);
            WebSocket.EmitAsync("EhListRoomsAndEnergies", jsonAnswer);
        }

        /// <summary>
        /// Mirrors ListRoomsAndEnergies and reuses its response type, but reads dynamic-delivery
        /// rooms and emits EhGetDynamicQABCDelivery.
        /// </summary>
        public void GetDynamicDelivery(string serial, string variable)
        {
            jsonAnswer["variable"] = variable;
            AccessReader reader = new AccessReader(this.DBFilePath, this.DBFilePassword);
            RoomsEnergiesResponse jsonResponse = new RoomsEnergiesResponse();

            jsonResponse.errorCode = "";
            jsonResponse.rooms = new List<Room>();

            try
            {
                jsonResponse.rooms = reader.getDynamicDeliveryRooms(serial);
            }
            catch (Exception ex)
            {

                jsonResponse.errorCode = "Unable to retrieve list of rooms and energies from Beamchecker";
                this.sendError("Unable to get data from QA BeamChecker Plus (" + reader.Error + ")", ex.ToString());
                return;
            }

            if (jsonResponse.rooms == null)
            {
                this.sendError("Unable to get data from QA BeamChecker Plus (" + reader.Error + ")", "");
                return;
            }

            jsonAnswer.Remove("error");
            jsonAnswer["results"] = JsonConvert.SerializeObject(jsonResponse);
            WebSocket.EmitAsync("EhGetDynamicQABCDelivery", jsonAnswer);
        }

        private void sendError(string msg, string exception)
        {
            // The error stays in jsonAnswer after this call and is removed by the next successful
            // call.
            jsonAnswer["error"] = msg;

            WebSocket.EmitAsync("appError", jsonAnswer);
            WriteToLog(msg, exception);
        }

        private void WriteToLog(string msg, string exception)
        {
            try
            {
                string now = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";

                // WriteAllText replaces the file's contents, so log.txt holds only the newest
                // entry; if the write throws, sb is not cleared and the line is written again with
                // the next entry.
                sb.AppendLine(now + msg + "." + exception);
                System.IO.File.WriteAllText(ProjectFilePath + "log.txt", sb.ToString());
                sb.Clear();

                // Reached only when the file write succeeded; console entries are tagged "QABC".
                SocketConsoleLog.Log("QABC", msg + ". " + exception);
            }
            catch (Exception er)
            {
                Console.WriteLine("Error while appending to log file. " + er.ToString());
            }
        }
    }
}
