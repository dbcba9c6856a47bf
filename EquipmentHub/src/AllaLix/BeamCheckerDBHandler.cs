/*
 * Serves BeamChecker database requests arriving over a Socket.IO connection: each public method
 * builds a new AccessReader from the stored path and password, queries it for one serial, and
 * emits the JSON-serialized result under its own event name. On a failed or empty read it emits
 * "appError" instead and writes the message to the local log and the socket console log. Success
 * and error replies go out in the shared jsonAnswer dictionary. No database state is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Odbc;
using AllaLix.BeamChecker;
using Newtonsoft.Json;
using SocketIOClient;

namespace AllaLix
{
    /// <summary>
    /// One handler serves one socket client. Every reply reuses the same jsonAnswer, so keys set by
    /// an earlier call ("variable", "results") are still present in later emits; a successful reply
    /// drops an earlier "error".
    /// </summary>
    internal class BeamCheckerDBHandler
    {
        /// <summary>
        /// Reply payload shared by every emit of this handler; seeded with the socket id in the
        /// constructor, then given "variable", "results" and "error" keys by the request methods.
        /// </summary>
        private Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        private SocketIO WebSocket = null;
        /// <summary>
        /// Scratch buffer for a single log line; WriteToLog clears it after each append.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        private string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        public string DBFilePath { get; set; }

        public string DBFilePassword { get; set; }

        public BeamCheckerDBHandler(string databasePath, string databasePassword, SocketIO socket, string socketId)
        {
            DBFilePath = databasePath;
            DBFilePassword = databasePassword;
            WebSocket = socket;
            jsonAnswer.Add("socket", socketId);
        }

        /// <summary>
        /// Returns the reader's answer text unchanged; no socket emit or logging happens here.
        /// </summary>
        public string CheckConnection(string serial)
        {
            AccessReader accessReader = new AccessReader(DBFilePath, DBFilePassword);
            return accessReader.ConfirmConnetion(serial);
        }

        public void DownloadBeamChecker(string serial, string requestDateFilter, bool ignoreOmit)
        {
            DateTime dateTimeOrigin = new DateTime(1970, 1, 1, 0, 0, 0);
            // The filter is milliseconds since 1970-01-01, e.g. "86400000" gives 1970-01-02
            // 00:00:00; long.Parse throws on text that is not a whole number, and nothing here
            // catches it.
            DateTime dateFiltered = dateTimeOrigin.AddMilliseconds(long.Parse(requestDateFilter));

            AccessReader accessReader = new AccessReader(DBFilePath, DBFilePassword);

            // Now get all machines
            JsonResponse jsonResponse = new JsonResponse();
            // The "T" and "Z" in the pattern are written as literal characters; the value itself
            // is not converted to UTC.
            jsonResponse.dateTime = dateFiltered.ToString("yyyy-MM-ddTHH:mm:ssZ");
            jsonResponse.errorCode = "";
            jsonResponse.responseId = 1;
            jsonResponse.requestId = 1;
            jsonResponse.machines = new List<Machine>();

            // Replaces the empty list assigned just above with the reader's result.
            jsonResponse.machines = accessReader.getMultiMachineMeasurements(serial, dateFiltered, ignoreOmit);

            // A null list and an empty list are both failures, so a serial with no measurements
            // after the date gets "appError" rather than an empty result.
            if (jsonResponse.machines == null || !jsonResponse.machines.Any())
            {
                sendError(ReaderErrorMessage(accessReader), "");
            }
            else
            {
                jsonAnswer.Remove("error");
                jsonAnswer["results"] = JsonConvert.SerializeObject(jsonResponse);
                // EmitAsync is not awaited, so the method returns without waiting for the send to
                // finish.
                WebSocket.EmitAsync("EhDownloadBeamChecker", jsonAnswer);
            }
        }

        public void DownloadDynamicQABC(string serial, string requestDateFilter)
        {
            DateTime dateTimeOrigin = new DateTime(1970, 1, 1, 0, 0, 0);
            DateTime dateFiltered = dateTimeOrigin.AddMilliseconds(long.Parse(requestDateFilter));

            AccessReader accessReader = new AccessReader(DBFilePath, DBFilePassword);

            // Now get all machines
            JsonResponse jsonResponse = new JsonResponse();
            jsonResponse.dateTime = dateFiltered.ToString("yyyy-MM-ddTHH:mm:ssZ");
            jsonResponse.errorCode = "";
            jsonResponse.responseId = 1;
            jsonResponse.requestId = 1;
            jsonResponse.machines = new List<Machine>();

            // Same flow as DownloadBeamChecker, but reads dynamic measurement results and emits
            // them under "EhDownloadDynamicQABC".
            jsonResponse.machines = accessReader.getDynamicMeasurementResults(serial, dateFiltered);

            if (jsonResponse.machines == null || !jsonResponse.machines.Any())
            {
                sendError(ReaderErrorMessage(accessReader), "");
            }
            else
            {
                jsonAnswer.Remove("error");
                jsonAnswer["results"] = JsonConvert.SerializeObject(jsonResponse);
                WebSocket.EmitAsync("EhDownloadDynamicQABC", jsonAnswer);
            }
        }

        public void ListRoomsAndEnergies(string serial, string variable)
        {
            // Set before the read, so the caller's variable also goes out with an error reply.
            jsonAnswer["variable"] = variable;
            AccessReader accessReader = new AccessReader(DBFilePath, DBFilePassword);
            List<Room> rooms;
            RoomsEnergiesResponse jsonResponse = new RoomsEnergiesResponse();
            jsonResponse.errorCode = "";
            jsonResponse.rooms = new List<Room>();

            try
            {
                rooms = accessReader.getRoomsAndEnergies(serial);
                jsonResponse.rooms = rooms;
            }
            catch (Exception ex) 
            {
                jsonResponse.errorCode = "Unable to retrieve list of rooms and energies from Beamchecker";
                sendError(ReaderErrorMessage(accessReader), ex.ToString());
                return;
            }
            // Only null is a failure here; an empty room list is emitted as a successful reply.
            if (jsonResponse.rooms == null)
            {
                jsonResponse.errorCode = "Unable to retrieve list of rooms and energies from Beamchecker";
                sendError(ReaderErrorMessage(accessReader), "");
            }
            else
            {
                jsonAnswer.Remove("error");
                jsonAnswer["results"] = JsonConvert.SerializeObject(jsonResponse);

                WebSocket.EmitAsync("EhListRoomsAndEnergies", jsonAnswer);
            }
        }


        public void GetDynamicDelivery(string serial, string variable)
        {
            jsonAnswer["variable"] = variable;
            AccessReader accessReader = new AccessReader(DBFilePath, DBFilePassword);
            List<Room> rooms;
            RoomsEnergiesResponse jsonResponse = new RoomsEnergiesResponse();
            jsonResponse.errorCode = "";
            jsonResponse.rooms = new List<Room>();


            try
            {

                // Same flow as ListRoomsAndEnergies, but fetches dynamic delivery rooms and
                // replies on "EhGetDynamicQABCDelivery".
                rooms = accessReader.getDynamicDeliveryRooms(serial);
                jsonResponse.rooms = rooms;
            }
            catch (Exception ex)
            {
                jsonResponse.errorCode = "Unable to retrieve list of rooms and energies from Beamchecker";
                sendError(ReaderErrorMessage(accessReader), ex.ToString());
                return;
            }

            if (jsonResponse.rooms == null)
            {
                jsonResponse.errorCode = "Unable to retrieve list of rooms and energies from Beamchecker";
                sendError(ReaderErrorMessage(accessReader), "");
            }
            else
            {
                jsonAnswer.Remove("error");
                jsonAnswer["results"] = JsonConvert.SerializeObject(jsonResponse);

                WebSocket.EmitAsync("EhGetDynamicQABCDelivery", jsonAnswer);
            }

        }
        /// <summary>
        /// A locked database passes the reader's error through as is; any other failure wraps it in
        /// a generic message.
        /// </summary>
        private static string ReaderErrorMessage(AccessReader accessReader) =>
            accessReader.DatabaseLocked
                ? accessReader.Error
                : "Unable to get data from QA BeamChecker Plus (" + accessReader.Error + ")";

        private void sendError(string msg, string exception)
        {
            // The error is emitted to the client before it is logged, so a logging failure cannot
            // stop the reply.
            jsonAnswer["error"] = msg;
            WebSocket.EmitAsync("appError", jsonAnswer);
            WriteToLog(msg, exception);
        }

        private void WriteToLog(string msg, string exception)
        {
            try
            {
                // The timestamp is taken in UTC at the moment of logging.
                string header = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";

                // The local log joins message and exception with "." and no space, while the
                // console line below uses ". ".
                sb.AppendLine(header + msg + "." + exception);

                LocalLog.Append(sb.ToString());
                sb.Clear();

                SocketConsoleLog.Log("QABC", msg + ". " + exception);

            }
            catch (Exception writeEx)
            {
                Console.WriteLine("Error while appending to log file. " + writeEx.ToString());
            }
        }
    }
}
