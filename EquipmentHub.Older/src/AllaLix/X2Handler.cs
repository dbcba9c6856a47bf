using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using SocketIOClient;
using X2Sdk.Connections;
using X2Sdk.Devices;
using X2Sdk.Models;
using X2Sdk.Utils;

namespace AllaLix
{
    /// <summary>
    /// Reads an X2 base unit on USB. The unit is opened once and shared by every handler: DownloadX2
    /// reads one day's stored sessions, StartX2 streams each new measurement to the socket id given
    /// last to SetSocketId. Without a base unit, the constructors answer appError.
    /// </summary>
    class X2Handler
    {
        private static readonly object UnitLock = new object();
        private static readonly TimeSpan InitializeTimeout = TimeSpan.FromSeconds(30);
        private static BaseUnit baseUnit;
        private static SocketIO streamSocket;
        private static string streamSocketId;

        private Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        private SocketIO WebSocket = null;
        private BaseUnit unit;

        /// <summary>
        /// Downloads the sessions of the day that date (milliseconds since 1970-01-01) falls on and
        /// emits them as EhDownloadX2.
        /// </summary>
        public X2Handler(SocketIO socket, string socketId, string date) : this(socket, socketId)
        {
            if (unit != null)
            {
                DownloadX2(date);
            }
        }

        public X2Handler(SocketIO socket, string socketId)
        {
            WebSocket = socket;
            jsonAnswer["socket"] = socketId;
            try
            {
                unit = Connect();
                if (unit == null)
                {
                    sendError("No X2 base unit connected over USB", "");
                }
            }
            catch (Exception ex)
            {
                sendError("Unable to connect to the X2 base unit (" + ex.Message + ")", ex.ToString());
            }
        }

        /// <summary>
        /// Measurements made on the base unit from now on go to this socket id as EhStartX2.
        /// </summary>
        public void SetSocketId(string socketId)
        {
            lock (UnitLock)
            {
                streamSocket = WebSocket;
                streamSocketId = socketId;
            }
        }

        // The connection's events are posted to the dispatcher given to Open, so it must be pumped:
        // DispatcherHelper runs one on its own thread. BaseUnit reads the unit's identity once the
        // connection has opened and then raises Initialized.
        private static BaseUnit Connect()
        {
            lock (UnitLock)
            {
                if (baseUnit != null)
                {
                    if (baseUnit.Connection.IsOpen)
                    {
                        return baseUnit;
                    }
                    // A unit whose connection closed (unplugged) is let go with its handlers.
                    baseUnit.Disconnect();
                    baseUnit = null;
                }
                UsbSdkConnection connection = UsbConnectionManager.Instance.AvailableConnections.FirstOrDefault();
                if (connection == null)
                {
                    return null;
                }
                var newUnit = new BaseUnit(connection);
                var initialized = new ManualResetEvent(false);
                newUnit.Initialized += () => initialized.Set();
                connection.Open(DispatcherHelper.CreateDispatcher());
                if (!initialized.WaitOne(InitializeTimeout))
                {
                    newUnit.Disconnect();
                    throw new TimeoutException("the base unit did not answer");
                }
                newUnit.MeasurementReceived += ForwardMeasurement;
                baseUnit = newUnit;
                return baseUnit;
            }
        }

        private static void ForwardMeasurement(Measurement measurement)
        {
            SocketIO socket;
            var answer = new Dictionary<string, object>();
            lock (UnitLock)
            {
                socket = streamSocket;
                answer["socket"] = streamSocketId;
            }
            if (socket == null)
            {
                return;
            }
            answer["measurement"] = JsonConvert.SerializeObject(ToJson(measurement));
            socket.EmitAsync("EhStartX2", answer);
        }

        private void DownloadX2(string date)
        {
            var sessions = new List<Dictionary<string, object>>();
            try
            {
                DateTime day = new DateTime(1970, 1, 1, 0, 0, 0).AddMilliseconds(long.Parse(date)).Date;
                foreach (KeyValuePair<string, DateTime> entry in unit.ReadSessionList().Where(s => s.Value.Date == day))
                {
                    MeasurementSession session = unit.ReadSession(entry.Key);
                    var measurements = session.Measurements.Select(id => ToJson(unit.ReadMeasurement(session.Id, id))).ToList();
                    sessions.Add(new Dictionary<string, object>
                    {
                        ["id"] = session.Id,
                        ["sensorKey"] = session.SensorKey,
                        ["sensorName"] = session.SensorName,
                        ["startDate"] = session.StartDate.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        ["stopDate"] = session.StopDate.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        ["measurements"] = measurements
                    });
                }
            }
            catch (Exception ex)
            {
                sendError("Error while reading sessions from the X2 base unit", ex.ToString());
                return;
            }
            jsonAnswer["results"] = JsonConvert.SerializeObject(sessions);
            WebSocket.EmitAsync("EhDownloadX2", jsonAnswer);
        }

        // Measurement enumerates its items, so it is turned into an object to keep its own fields.
        private static Dictionary<string, object> ToJson(Measurement measurement)
        {
            return new Dictionary<string, object>
            {
                ["id"] = measurement.Id,
                ["dateTime"] = measurement.DateTime.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                ["type"] = measurement.Type.ToString(),
                ["sensorKey"] = measurement.SensorKey,
                ["sensorName"] = measurement.SensorName,
                ["error"] = measurement.Error,
                ["items"] = measurement.Items
            };
        }

        private void sendError(string msg, string exception)
        {
            jsonAnswer["error"] = msg;
            WebSocket.EmitAsync("appError", jsonAnswer);
            SocketConsoleLog.Log("X2", msg + ". " + exception);
        }
    }
}
