using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SocketIOClient;

namespace AllaLix.PIPSpro
{
    /// <summary>
    /// Answers the PIPSpro commands from SQLServerReader and emits each answer to the socket.
    /// The payload has no database name: the results tables are read from SISoftware, the
    /// database that getMachines names itself.
    /// </summary>
    class PIPSProHandler
    {
        private const string DatabaseName = "SISoftware";
        private Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        private SocketIO WebSocket = null;
        private SQLServerReader Reader;

        public PIPSProHandler(string server, string externalUser, string databasePassword, string serverType, SocketIO socket, string socketId)
        {
            WebSocket = socket;
            jsonAnswer["socket"] = socketId;
            Reader = new SQLServerReader(server, DatabaseName, externalUser, databasePassword, serverType);
        }

        public void GetMachineList()
        {
            List<Machine> machines;
            try
            {
                machines = Reader.getMachines();
            }
            catch (Exception ex)
            {
                sendError(ex.Message, "");
                return;
            }
            jsonAnswer["results"] = JsonConvert.SerializeObject(machines);
            WebSocket.EmitAsync("EhGetMachineList", jsonAnswer);
        }

        /// <summary>
        /// room is a machine ID from GetMachineList; date is milliseconds since 1970-01-01, and
        /// the whole day it falls on is read, as the other handlers do.
        /// </summary>
        public void DownloadPIPSPro(string room, string date)
        {
            int linacID;
            DateTime start;
            try
            {
                linacID = int.Parse(room);
                start = new DateTime(1970, 1, 1, 0, 0, 0).AddMilliseconds(long.Parse(date)).Date;
            }
            catch (Exception ex)
            {
                sendError("Invalid room or date for PIPSpro", ex.ToString());
                return;
            }
            // The reader's bounds are inclusive; 23:59:59.997 is the last SQL Server datetime of the day.
            DateTime end = start.AddDays(1).AddMilliseconds(-3);

            var results = new Dictionary<string, object>();
            results["stereotactic"] = Reader.getStereotacticResult(linacID, start, end);
            results["radiationLight"] = Reader.getRadiationLightFieldResult(linacID, start, end);
            results["starshot"] = Reader.getStarshotResults(linacID, start, end);
            if (Reader.Error != null)
            {
                sendError(Reader.Error, "");
                return;
            }
            jsonAnswer["results"] = JsonConvert.SerializeObject(results);
            WebSocket.EmitAsync("EhDownloadPIPSPro", jsonAnswer);
        }

        public void CheckConnection()
        {
            if (Reader.CheckConnection())
            {
                WebSocket.EmitAsync("EhCheckPIPSProConnection", jsonAnswer);
            }
            else
            {
                sendError(Reader.Error, "");
            }
        }

        private void sendError(string msg, string exception)
        {
            jsonAnswer["error"] = msg;
            WebSocket.EmitAsync("appError", jsonAnswer);
            SocketConsoleLog.Log("PIPSpro", msg + ". " + exception);
        }
    }
}
