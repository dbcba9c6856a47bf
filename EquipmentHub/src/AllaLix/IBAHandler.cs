/*
 * Reads a SQLite database file named by DataSource and sends its rows to a socket client. Each
 * public method checks that the file exists, opens a connection, runs one query and emits one
 * result event. A missing file, a failed open or any other exception is reported through sendError
 * instead of being thrown. Rows are returned as a dictionary keyed by row number; each row maps
 * "table_column" to a string built by getValue, which turns Id columns holding bytes into dashed
 * hex text and formats other values with the invariant culture. jsonAnswer is reused across calls,
 * so keys from earlier emits remain.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Text;
using SocketIOClient;
using System.IO;
using System.Globalization;

namespace AllaLix
{
    class IBAHandler
    {
        public string DBUser { get; set; }
        public string DBPassword { get; set; }
        public string Database { get; set; }
        /// <summary>
        /// Path of the database file, used both for the existence check and as the Data Source in
        /// each connection string.
        /// </summary>
        public string DataSource { get; set; }
        public string ServerType { get; set; }

        /// <summary>
        /// Always holds the socket id; results and error are overwritten on each emit but never
        /// removed.
        /// </summary>
        private Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        private SocketIO WebSocket = null;
        private StringBuilder sb = new StringBuilder();
        private string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        public IBAHandler(string dataSource, SocketIO socket, string socketId)
        {
            DataSource = dataSource;
            WebSocket = socket;
            jsonAnswer["socket"] = socketId;
        }

        // check that the beam table can be read
        public void checkConnection()
        {
            Dictionary<Int32, Object> machineResults = new Dictionary<Int32, Object>();


            try
            {
                // File.Exists returns false both for a missing file and for one this process
                // cannot access, so either case gets this message and no connection is attempted.
                // Opening a missing path would otherwise create a new empty database, because the
                // connection string does not set FailIfMissing.
                if (File.Exists(DataSource) == false)
                {
                    sendError(DataSource + " was not found or the Equipment Hub doesn't have access to  the database file.", DataSource + " was not found or Equipment Hub doesn't have access to database file");
                    return;
                }

                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + DataSource))
                {
                    try
                    {
                        conn.Open();
                    }
                    catch (SQLiteException ex)
                    {
                        // The full exception text, including the stack trace, is passed both
                        // inside the message and as the exception argument.
                        sendError("Error while connecting to IBA myQA Daily. " + ex.ToString(), ex.ToString());
                        return;
                    }

                    string sql = "SELECT * FROM BEAMS ";
                    using (SQLiteCommand command = new SQLiteCommand(sql, conn))
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        // Rows are only stepped through, so the query runs to the end;
                        // machineResults stays empty, and the event carries an empty results
                        // dictionary.
                        while (reader.Read())
                        {
                        }

                        jsonAnswer["results"] = machineResults;
                        WebSocket.EmitAsync("EhCheckIBAmyQAConnection", jsonAnswer);
                    }

                    conn.Close();
                }
            }
            catch (System.Exception e)
            {
                sendError("Error while fetching data from IBA myQA Daily. " + e.ToString(), e.ToString());
            }
        }

        // collect data from beam table
        public void getAvailableEnergies(string requestDateFilter)
        {
            Dictionary<Int32, Object> machineResults = new Dictionary<Int32, Object>();


            try { 

            if (File.Exists(DataSource) == false)
            {
                sendError(DataSource + " was not found or the Equipment Hub doesn't have access to the database file.", DataSource + " was not found or Equipment Hub doesn't have access to database file");
                return;
            }

            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + DataSource))
            {
                // Open the connection:
                try
                {
                    conn.Open();
                }
                catch (SQLiteException ex)
                {
                    sendError("Error while connecting to IBA myQA Daily. " + ex.ToString(), ex.ToString());
                    return;
                }

                // The LEFT JOIN keeps beams whose Machine_Id has no match. Their machine columns
                // come back as DBNull and end up as empty strings.
                string sql = "SELECT * FROM BEAMS  LEFT JOIN MACHINES on MACHINES.Id = BEAMS.Machine_Id";
                using (SQLiteCommand command = new SQLiteCommand(sql, conn))                

                using (SQLiteDataReader reader = command.ExecuteReader())
                {                      

                    // Row numbers start at 0 and become the keys of machineResults, so rows arrive
                    // as 0, 1, 2 in read order.
                    int currRow = 0;

                    // Iterate through each results
                    while (reader.Read())
                    {
                        Dictionary<String, Object> res = new Dictionary<String, Object>();

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string name = reader.GetName(i);//ex) MyTable_DataIntColumn
                            string value = getValue(reader,i,name);
                            
                            // The table-name prefix keeps joined columns apart: the Id of each
                            // table gets its own key instead of one overwriting another in res.
                            res[reader.GetTableName(i) + "_" + reader.GetName(i)] = value;// GetValue shows the error for DateTime.

                        }

                        machineResults[currRow] = res;
                        currRow += 1;
                    }

                    jsonAnswer["results"] = machineResults;
                    WebSocket.EmitAsync("EhGetIBAmyQAAvailableEnergies", jsonAnswer);
                };

                    conn.Close();

                }
            }
            catch (System.Exception e)
            {
                sendError("Error while fetching data from IBA myQA Daily. " + e.ToString(), e.ToString());
            }

        }

        // collect data from beam table
        public void getResults(string date)
        {
            Dictionary<Int32, Object> machineResults = new Dictionary<Int32, Object>();


            try
            {
                // The epoch has DateTimeKind.Unspecified, so the millisecond value is turned into
                // a calendar date without any time-zone conversion.
                DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0);
                // A non-numeric date throws into the catch below and is reported on the socket.
                DateTime dt = epoch.AddMilliseconds(long.Parse(date));
                // Example: 90000000 ms is one day and one hour after the epoch. The floor drops
                // the hour, and the window then covers that whole second day.
                DateTime floorDateTime = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0);
                // The query uses a half-open window, from the floor inclusive to the next midnight
                // exclusive, so a result exactly at midnight belongs only to the new day.
                DateTime ceilingDateTimePlusOne = floorDateTime.AddDays(1);

                if (File.Exists(DataSource) == false)
                {
                    sendError(DataSource + " was not found or the Equipment Hub doesn't have access to  the database file.", DataSource + " was not found or Equipment Hub doesn't have access to database file");
                    return;
                }

                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + DataSource))
                {                    
                    try
                    {
                        conn.Open();
                    }
                    catch (SQLiteException ex)
                    {
                        sendError("Error while connecting to IBA myQA Daily. " + ex.ToString(), ex.ToString());
                        return;
                    }

                    // Each BeamResults row is joined with its dose, profile and energy test
                    // results and its beam. A profile result with several analysis parameter rows
                    // yields one output row per parameter, so the same beam result can appear more
                    // than once.
                    string sql = "SELECT * FROM BeamResults " +
                        " LEFT JOIN DoseOutputConstancyTestResults on DoseOutputConstancyTestResults.BeamResult_Id = BeamResults.Id " +
                        " LEFT JOIN ProfileConstancyTestResults on ProfileConstancyTestResults.BeamResult_Id = BeamResults.Id " +
                        " LEFT JOIN EnergyConstancyTestResults on EnergyConstancyTestResults.BeamResult_Id = BeamResults.Id " +
                        " LEFT JOIN AnalysisParameterResults on AnalysisParameterResults.ProfileConstancyTestResult_Id = ProfileConstancyTestResults.Id " +
                        " LEFT JOIN Beams on Beams.Id = BeamResults.Beam_Id " +
                        " WHERE BeamResults.Executed >= @filterStart AND BeamResults.Executed < @filterEnd";

                    using SQLiteCommand command = new SQLiteCommand(sql, conn);
                    command.Parameters.AddWithValue("@filterStart", floorDateTime);
                    command.Parameters.AddWithValue("@filterEnd", ceilingDateTimePlusOne);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {                       

                    int currRow = 0;

                    // Iterate through each results
                    while (reader.Read())
                    {
                        Dictionary<String, Object> res = new Dictionary<String, Object>();

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string name = reader.GetName(i);//ex) MyTable_DataIntColumn

                            string value = getValue(reader, i, name); 
                            
                            res[reader.GetTableName(i) + "_" + reader.GetName(i)] = value;// GetValue shows the error for DateTime.

                        }

                        machineResults[currRow] = res;
                        currRow += 1;
                    }

                    jsonAnswer["results"] = machineResults;
                    WebSocket.EmitAsync("EhGetIBAmyQAResults", jsonAnswer);
                        // currRow counts joined rows, and the console log reports that count as
                        // the number of results.
                        if (currRow > 0)
                        {
                        SocketConsoleLog.Log("IBA", "Found " + currRow.ToString() + " results on " + dt.ToString("yyyy-MM-dd"));
                        }
                        else {
                        SocketConsoleLog.Log("IBA", "No results found for given date " + dt.ToString("yyyy-MM-dd"));
                        }

                    };
                    
                    conn.Close();
                }
            }
            catch (System.Exception e)
            {
                sendError("Error while fetching data from IBA myQA Daily. " + e.ToString(), e.ToString());
            }

        }

        /// <summary>
        /// Background_Id is always sent as an empty string. Other columns named Id, or containing
        /// _Id, are read as raw bytes and written as lowercase hex. When that hex has at least 32
        /// characters, dashes are added in 8-4-4-4-12 form; shorter hex leaves the value empty.
        /// Bytes appear in stored order, without the reordering of the first three groups that
        /// System.Guid applies.
        /// </summary>
        private string getValue(SQLiteDataReader reader, int i, string columnName)
        {
            if (columnName == "Background_Id") {
                return "";
            }

            string value = "";
            if(columnName == "Id" || columnName.Contains("_Id")) {
                try {
                    // GetBytes with a null buffer returns the field length, which sizes the buffer
                    // for the second call.
                    Int64 reqLength = reader.GetBytes(i, 0, null, 0, 0);
                    byte[] buffer = new byte[reqLength];
                    reader.GetBytes(i, 0, buffer, 0, (int)reqLength);
                    StringBuilder sb     = new StringBuilder(buffer.Length * 2);
                    foreach (byte b in buffer)
                        sb.AppendFormat("{0:x2}", b);

                    string gs = sb.ToString();
                    // For a 16-byte id, the hex has 32 characters. The dashes go in at 8, 13, 18
                    // and 23 because each insert shifts the later positions by one, which gives 36
                    // characters in total.
                    if (gs.Length >= 32) {
                        string guid = new StringBuilder(gs)
                            .Insert(8,  "-")
                            .Insert(13, "-")
                            .Insert(18, "-")
                            .Insert(23, "-")
                            .ToString();
                        Console.WriteLine(guid);
                        value = guid;
                    }
                } catch (System.Exception) {
                    // If reading bytes throws, the column is formatted like any other value.
                    value = FormatInvariant(reader[i]);
                }

            } else {
                value = FormatInvariant(reader[i]);
            }

            return value;            
        }
        /// <summary>
        /// Null and DBNull become empty strings. Dates use a fixed pattern with no zone. Numbers
        /// and other formattable values use the invariant culture, so decimals always use a period
        /// whatever the machine's locale.
        /// </summary>
        private static string FormatInvariant(object v)
        {
            if (v == null || v == DBNull.Value) return "";
            if (v is DateTime dt)
                return dt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            if (v is IFormattable f)
                return f.ToString(null, CultureInfo.InvariantCulture);
            return v.ToString();
        }

        /// <summary>
        /// Besides the socket event and the local log, also writes the message and exception to
        /// SocketConsoleLog under this handler's tag.
        /// </summary>
        private void sendError(string msg, string exception)
        {
            jsonAnswer["error"] = msg;
            WebSocket.EmitAsync("appError", jsonAnswer);
            SocketConsoleLog.Log("IBAmyQA", msg + ". " + exception);
            WriteToLog(msg, exception);
        }

       
        /// <summary>
        /// Same line format as the other handlers: bracketed UTC time, message, period, exception
        /// text. A failed append goes only to the console.
        /// </summary>
        private void WriteToLog(string msg, string exception)
        {
            try
            {
                string time = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                sb.AppendLine(time + msg + "." + exception);
                LocalLog.Append(sb.ToString());
                sb.Clear();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while appending to log file. " + e.ToString());                
            }
        }
    }
}
