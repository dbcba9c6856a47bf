/*
 * Reads a SQLite database file named by DataSource and reports the outcome over Socket.IO. Each
 * public method first checks that the file exists, then opens a connection, runs one query and
 * emits the rows under its own event name. Each row becomes a dictionary keyed by "table_column",
 * and rows are stored under their zero-based position. getValue turns binary id columns into
 * hyphenated hex strings. Failures are sent as appError, written to the socket console log and
 * appended to log.txt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using EvilDICOM.Core.Helpers;
using Newtonsoft.Json;
using System.Linq;
using System.Data.SQLite;
using System.Data;
using SocketIOClient;
using FirebirdSql.Data.FirebirdClient;

namespace AllaLix
{
    class IBAHandler
    {
        public string DBUser { get; set; }

        public string DBPassword { get; set; }

        public string Database { get; set; }

        public string DataSource { get; set; }

        public string ServerType { get; set; }

        private FbConnection dbConnection = null;

        /// <summary>
        /// Shared payload for every emit. Its "socket" key is set once in the constructor; results
        /// and error are overwritten per call.
        /// </summary>
        Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        private SocketIO WebSocket = null;
        StringBuilder sb = new StringBuilder();
        private string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        public IBAHandler(string dataSource, SocketIO socket, string socketId)
        {
            this.DataSource = dataSource;
            this.WebSocket = socket;
            jsonAnswer["socket"] = socketId;
        }

        public void checkConnection()
        {
            Dictionary<int, object> result = new Dictionary<int, object>();
            try
            {
                // Checked first because opening a System.Data.SQLite connection to a missing path
                // creates a new empty file rather than failing.
                if (!File.Exists(this.DataSource))
                {
                    sendError(this.DataSource + " was not found or the Equipment Hub doesn't have access to  the database file.", this.DataSource + " was not found or Equipment Hub doesn't have access to database file");
                    return;
                }

                using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + this.DataSource))
                {
                    try
                    {
                        connection.Open();
                    }
                    catch (SQLiteException e)
                    {
                        // Open failures are reported here and return early. Query failures fall
                        // through to the outer catch with a different message.
                        sendError("Error while connecting to IBA myQA Daily. " + e.ToString(), e.ToString());
                        return;
                    }
                    string sql = "SELECT * FROM BEAMS ";
                    using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                    {
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            // Rows are only read, not stored, so a successful check emits an empty
                            // results dictionary. Reaching this point means the BEAMS query ran.
                            while (reader.Read())
                            {
                            }

                            jsonAnswer["results"] = result;
                            WebSocket.EmitAsync("EhCheckIBAmyQAConnection", jsonAnswer);
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception e)
            {
                sendError("Error while fetching data from IBA myQA Daily. " + e.ToString(), e.ToString());
            }
        }

        /// <summary>
        /// Returns every BEAMS row joined with its MACHINES row. A beam without a machine still
        /// appears, with empty machine columns.
        /// </summary>
        public void getAvailableEnergies(string requestDateFilter)
        {
            Dictionary<int, object> result = new Dictionary<int, object>();
            try
            {
                if (!File.Exists(this.DataSource))
                {
                    sendError(this.DataSource + " was not found or the Equipment Hub doesn't have access to the database file.", this.DataSource + " was not found or Equipment Hub doesn't have access to database file");
                    return;
                }

                using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + this.DataSource))
                {
                    try
                    {
                        connection.Open();
                    }
                    catch (SQLiteException e)
                    {
                        sendError("Error while connecting to IBA myQA Daily. " + e.ToString(), e.ToString());
                        return;
                    }
                    string sql = "SELECT * FROM BEAMS  LEFT JOIN MACHINES on MACHINES.Id = BEAMS.Machine_Id";
                    
                    using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                    {
                        
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            // i is the row index used as the dictionary key. Newtonsoft serializes
                            // integer keys as strings, so the client sees keys "0", "1" and so on.
                            int i = 0;
                            while (reader.Read())
                            {
                                Dictionary<string, object> table_row = new Dictionary<string, object>();
                                for (int j = 0; j < reader.FieldCount; j++)
                                {

                                    var colName = reader.GetName(j);
                                    var value = getValue(reader, j, colName);
                                    // Prefixing the column with its source table keeps same-named
                                    // columns of the joined tables, such as each table's Id, under
                                    // separate keys instead of overwriting each other.
                                    table_row[reader.GetTableName(j) + "_" + reader.GetName(j)] = value;
                              
                                }
                                result[i] = table_row;
                                i++;
                            }
                            
                            jsonAnswer["results"] = result;
                            WebSocket.EmitAsync("EhGetIBAmyQAAvailableEnergies", jsonAnswer);
                        }
                    }

                    connection.Close();
                }
            }
            catch (Exception e)
            {
                sendError("Error while fetching data from IBA myQA Daily. " + e.ToString(), e.ToString());
            }
        }
        /// <summary>
        /// date is a count of milliseconds since the Unix epoch, given as text. A non-numeric value
        /// makes long.Parse throw, which the outer catch reports as a fetch error.
        /// </summary>
        public void getResults(string date)
        {
            Dictionary<int, object> result = new Dictionary<int, object>();
            try
            {
                DateTime epoch_time = new DateTime(1970, 1, 1, 0, 0, 0);
                // The result has an unspecified DateTimeKind; no time-zone conversion is done on
                // it.
                DateTime recovery_date = epoch_time.AddMilliseconds(long.Parse(date));
                // Drops the time of day. A value pointing to 13:00 on some day gives filterStart
                // at 00:00 that day and filterEnd at 00:00 the next, a half-open one-day window.
                DateTime filterStart = new DateTime(recovery_date.Year, recovery_date.Month, recovery_date.Day, 0, 0, 0);
                DateTime filterEnd = filterStart.AddDays(1);

                if (!File.Exists(this.DataSource))
                {
                    sendError(this.DataSource + " was not found or the Equipment Hub doesn't have access to  the database file.", this.DataSource + " was not found or Equipment Hub doesn't have access to database file");
                    return;
                }

                using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + this.DataSource))
                {
                    try
                    {
                        connection.Open();
                    }
                    catch (SQLiteException e)
                    {
                        sendError("Error while connecting to IBA myQA Daily. " + e.ToString(), e.ToString());
                        return;
                    }
                    // Select only results with executed date (of the treatment that results are observed on) for retrieving the recovery date
                    string sql = "SELECT * FROM BeamResults " +
                        " LEFT JOIN DoseOutputConstancyTestResults on DoseOutputConstancyTestResults.BeamResult_Id = BeamResults.Id " +
                        " LEFT JOIN ProfileConstancyTestResults on ProfileConstancyTestResults.BeamResult_Id = BeamResults.Id " +
                        " LEFT JOIN EnergyConstancyTestResults on EnergyConstancyTestResults.BeamResult_Id = BeamResults.Id " +
                        " LEFT JOIN AnalysisParameterResults on AnalysisParameterResults.ProfileConstancyTestResult_Id = ProfileConstancyTestResults.Id " +
                        " LEFT JOIN Beams on Beams.Id = BeamResults.Beam_Id " +
                        " WHERE BeamResults.Executed >= @filterStart AND BeamResults.Executed < @filterEnd";
                    using SQLiteCommand command = new SQLiteCommand(sql, connection);
                    // Bound as parameters rather than pasted into the SQL. The end bound is
                    // exclusive, so a result executed exactly at the next midnight belongs to the
                    // following day.
                    command.Parameters.AddWithValue("@filterStart", filterStart);
                    command.Parameters.AddWithValue("@filterEnd", filterEnd);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        int i = 0;
                        while (reader.Read())
                        {
                            Dictionary<string, object> table_row = new Dictionary<string, object>();
                            for (int j = 0; j < reader.FieldCount; j++)
                            {

                                var colName = reader.GetName(j);
                                var value = getValue(reader, j, colName);
                                table_row[reader.GetTableName(j) + "_" + reader.GetName(j)] = value;
                            }
                            result[i] = table_row;
                            i++;
                        }

                        // Emitted even when no rows matched, in which case results is an empty
                        // dictionary.
                        jsonAnswer["results"] = result;
                        WebSocket.EmitAsync("EhGetIBAmyQAResults", jsonAnswer);

                        // i equals the number of rows read; it only affects the console message.
                        if (i > 0)
                        {
                            SocketConsoleLog.Log("IBA", "Found " + i + " results on " + recovery_date.ToString("yyyy-MM-dd"));
                        }
                        else {
                            SocketConsoleLog.Log("IBA", "No results found for given date " + recovery_date.ToString("yyyy-MM-dd"));
                        }
                    }

                    connection.Close();
                }
            }
            catch (Exception e)
            {
                sendError("Error while fetching data from IBA myQA Daily. " + e.ToString(), e.ToString());
            }
        }

        /// <summary>
        /// Returns text for one column. Id columns are read as raw bytes and written as lowercase
        /// hex in 8-4-4-4-12 groups, in stored byte order; this differs from Guid.ToString, which
        /// reorders the first three groups. All other columns use their ToString form.
        /// </summary>
        private string getValue(SQLiteDataReader reader, int i, string columnName)
        {//() within the query JSON can conataint a "&" which caused malformed XML, Removed background
            if (columnName == "Background_Id")
                return "";

            string value = "";
            // Matches "Id" itself and any column containing "_Id", such as BeamResult_Id or
            // Machine_Id.
            if (columnName == "Id" || columnName.Contains("_Id"))
            {
                try
                {
                    // With a null buffer, GetBytes returns the field's length in bytes. A value
                    // that cannot be read as bytes lands in the catch and falls back to ToString.
                    long length = reader.GetBytes(i, 0, null, 0, 0);
                    byte[] byteValue = new byte[length];
                    reader.GetBytes(i, 0, byteValue, 0, (int)length);

                    StringBuilder sb = new StringBuilder(byteValue.Length * 2);
                    foreach (byte b in byteValue)
                        sb.AppendFormat("{0:x2}", b);

                    var ID = sb.ToString();
                    // 16 bytes give 32 hex characters and the full grouping. Fewer bytes leave
                    // value as the empty string it started with. With more bytes, the last group
                    // takes all remaining characters.
                    if (ID.Length >= 32)
                    {
                        var parsed_ID = ID.Substring(0, 8) + "-" + ID.Substring(8, 4) + "-" + ID.Substring(12, 4) + "-" + ID.Substring(16, 4) + "-" + ID.Substring(20);
                        System.Console.WriteLine(parsed_ID);
                        value = parsed_ID;
                    }
                }
                catch (Exception)
                {
                    value = reader[i].ToString();
                }
            }
            else
            {
                value = reader[i].ToString();
            }
            return value;
        }

        private void sendError(string msg, string exception)
        {
            jsonAnswer["error"] = msg;
            WebSocket.EmitAsync("appError", jsonAnswer);
            // Besides the socket event, the message is echoed to the socket console log and then
            // written to log.txt.
            SocketConsoleLog.Log("IBAmyQA", msg + ". " + exception);
            WriteToLog(msg, exception);
        }

        private void WriteToLog(string msg, string exception)
        {
            try
            {
                string timeStamp = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                sb.AppendLine(timeStamp + msg + "." + exception);
                // As in the other handlers, sb is cleared only after a successful append, so a
                // failed write is repeated with the next entry.
                System.IO.File.AppendAllText(ProjectFilePath + "log.txt", sb.ToString());
                sb.Clear();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while appending to log file. " + e.ToString());
            }
        }
    }
}
