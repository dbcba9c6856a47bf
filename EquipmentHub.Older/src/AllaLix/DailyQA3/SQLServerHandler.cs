/*
 * Serves daily QA data from a SQL Server database to a Socket.IO client. Each public method opens
 * its own connection, runs fixed queries, shapes the rows into response objects, serialises them
 * to JSON and emits them on a named event. The constructor builds the connection string and stores
 * the socket and the caller's socket id. Every payload is the same shared dictionary, so keys
 * written by one call are still present in later calls. The measurement downloads run in two
 * passes: first they collect the active templates that match the requested radiation type, then
 * they walk the day's trend rows newest first and keep only the first row for each collected
 * template. Failures go through one error path that emits an error event, logs to the socket
 * console and appends to a local log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Timers;
using SocketIOClient;
using System.Data.SqlClient;
using Newtonsoft.Json;

namespace AllaLix.DailyQA3
{
    class SQLServerHandler
    {
        /// <summary>
        /// Payload sent with every emit, including errors. It is created once, and its entries are
        /// only overwritten, never removed. The constructor sets "socket", GetAvailableRooms sets
        /// "variable" and "databaseVersion", the data methods set "results" and sendError sets
        /// "error". An error text set once therefore still travels in later successful payloads.
        /// </summary>
        private Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();

        /// <summary>
        /// Connection string, assembled once in the constructor and reused by every method; each
        /// call opens and disposes its own SqlConnection with it.
        /// </summary>
        private string ConnectionParam { get; set; }

        /// <summary>
        /// Socket that results and errors are emitted on. No EmitAsync call in this class is
        /// awaited, so a method can return before its message has been sent.
        /// </summary>
        private SocketIO WebSocket = null;
        /// <summary>
        /// Buffer for WriteToLog. It is cleared only after a successful file append, so a line that
        /// failed to be written is kept and written again together with the next one.
        /// </summary>
        private StringBuilder sb = new StringBuilder();

        /// <summary>
        /// Directory the log file is written into. It is concatenated directly with "log.txt", so
        /// the path relies on BaseDirectory ending in a separator.
        /// </summary>
        private string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Builds the connection string from its parts. User ID and Password are added together
        /// when either is non-empty, so a user with an empty password still writes "Password=;".
        /// Otherwise only the server and catalog are set. A non-empty trustedConnection is appended
        /// as written as the Integrated Security value; for example, "true" gives "...;Integrated
        /// Security=true;".
        /// </summary>
        public SQLServerHandler(string dbURI, string dbName, string dbUser, string dbPassword, string trustedConnection, SocketIO socket, string socketId)
        {
            this.WebSocket = socket;

            // Stored under "socket" once; every later emit, success or error, carries it.
            jsonAnswer["socket"] = socketId;

            if (dbUser != "" || dbPassword != "")
            {
                ConnectionParam = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};",
                dbURI, dbName, dbUser, dbPassword);
            } else
            {
                ConnectionParam = string.Format("Data Source={0};Initial Catalog={1};",
                dbURI, dbName);
            }

            if (trustedConnection != "")
            {
                ConnectionParam = string.Format("{0}Integrated Security={1};",
                    ConnectionParam, trustedConnection);
            }
        }

        /// <summary>
        /// Tests reachability by opening a connection and letting the using block close it again.
        /// On success it emits the shared payload, with whatever keys earlier calls left in it, on
        /// EhCheckDailyQA3Connection. On any failure the exception message is embedded in the error
        /// text and no success event is sent.
        /// </summary>
        public void CheckConnection()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionParam))
                {
                    conn.Open();
                    WebSocket.EmitAsync("EhCheckDailyQA3Connection", jsonAnswer);
                }
            }
            catch (Exception ex)
            {
                this.sendError("Unable to connect to SQL Server (" + ex.Message + ")", "");
            }
        }

        /// <summary>
        /// Emits the list of active templates, each labelled "machine - room - template" from the
        /// three TREE_NAME columns. The caller's variable is stored in the payload and returned
        /// unchanged with the answer, and a fixed databaseVersion string is added before sending.
        /// </summary>
        public void GetAvailableRooms(string variable)
        {
            jsonAnswer["variable"] = variable;
            JsonResponse response = new JsonResponse();
            response.errorCode = "";
            response.templates = new List<Template>();

            try
            {
                // Parses the connection string only to print it with the password replaced by
                // asterisks; the masked builder is never used to connect. When no password is set,
                // Password reads as empty and nothing is masked.
                SqlConnectionStringBuilder logParam = new SqlConnectionStringBuilder(ConnectionParam);
                if (logParam.Password != "") logParam.Password = "*****";
                Console.WriteLine(logParam.ConnectionString);
                using (SqlConnection conn = new SqlConnection(ConnectionParam))
                {
                    conn.Open();
                    // Joins each active template to its machine, and the machine to its room. Both
                    // joins are inner joins, so a template whose machine or room row is missing
                    // drops out. Column order matters: indexes 0 to 2 are beam type, energy and
                    // key, and 3 to 5 are the template, room and machine names.
                    SqlCommand command = new SqlCommand("SELECT dqat.BEAMTYPE, dqat.BEAMENERGY, dqat.SET_KEY, dqat.TREE_NAME, r.TREE_NAME, dqam.TREE_NAME FROM DQA3_TEMPLATE AS dqat INNER JOIN DQA3_MACHINE dqam ON(dqat.MACH_KEY = dqam.MACH_KEY) INNER JOIN ROOM r ON(dqam.ROOM_KEY = r.ROOM_KEY) WHERE dqat.ACTIVE_TEMPLATE = 'Y'", conn);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // GetString throws if any of the three names is NULL, which ends the
                            // loop in the catch below and keeps the rows read so far.
                            string label = reader.GetString(5) + " - " + reader.GetString(4) + " - " + reader.GetString(3);
                            Template te = new Template();
                            // Beam type is lower-cased, matching the lower-case radiation types
                            // that the measurement methods compare against.
                            te.energyType = reader.GetString(0).ToLower();
                            // BEAMENERGY is read as text and parsed with the current culture;
                            // unparseable or NULL values become 0 instead of failing.
                            te.energyValue = this.ConvertValueToDouble(reader[1].ToString());
                            te.templateKey = reader[2].ToString();
                            te.label = label;
                            response.templates.Add(te);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The error is reported but the method does not return. Execution continues to the
                // emit below, so the client still gets a templates payload holding the rows read
                // before the failure, possibly none.
                this.sendError("Error while fetching data from SQL Server", e.ToString());
            }

            // Fixed string sent unchanged with every call; it is not read from the database.
            jsonAnswer["databaseVersion"] = "01.04.03.00";
            // The response is serialised to a JSON string and stored as a string value. The
            // emitted payload therefore carries JSON nested inside JSON, and the receiver has to
            // parse "results" a second time.
            jsonAnswer["results"] = JsonConvert.SerializeObject(response);
            
            WebSocket.EmitAsync("EhGetAvailableTemplates", jsonAnswer);
        }

        /// <summary>
        /// Parameterless overload that runs the same active-template query as GetAvailableRooms and
        /// emits on the same EhGetAvailableTemplates event. It sets neither "variable" nor
        /// "databaseVersion" itself, so those keys carry whatever a previous GetAvailableRooms call
        /// left in the shared payload.
        /// </summary>
        public void GetMeasurements()
        {
            JsonResponse response = new JsonResponse();
            response.errorCode = "";
            response.templates = new List<Template>();

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionParam))
                {
                    conn.Open();
                    SqlCommand command = new SqlCommand("SELECT dqat.BEAMTYPE, dqat.BEAMENERGY, dqat.SET_KEY, dqat.TREE_NAME, r.TREE_NAME, dqam.TREE_NAME FROM DQA3_TEMPLATE AS dqat INNER JOIN DQA3_MACHINE dqam ON(dqat.MACH_KEY = dqam.MACH_KEY) INNER JOIN ROOM r ON(dqam.ROOM_KEY = r.ROOM_KEY) WHERE dqat.ACTIVE_TEMPLATE = 'Y'", conn);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string label = reader.GetString(5) + " - " + reader.GetString(4) + " - " + reader.GetString(3);
                            Template te = new Template();
                            te.energyType = reader.GetString(0).ToLower();
                            te.energyValue = this.ConvertValueToDouble(reader[1].ToString());
                            te.templateKey = reader[2].ToString();
                            te.label = label;
                            response.templates.Add(te);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // As in GetAvailableRooms, the error is reported and the partial template list is
                // still emitted afterwards.
                this.sendError("Error while fetching data from SQL Server", e.ToString());
            }

            jsonAnswer["results"] = JsonConvert.SerializeObject(response);

            WebSocket.EmitAsync("EhGetAvailableTemplates", jsonAnswer);
        }

        /// <summary>
        /// Downloads, for one calendar day, the latest measurement of each active template of the
        /// requested radiation type, with its baseline, action and warning limits. radiationType is
        /// compared with the lower-cased BEAMTYPE, and "photon" also accepts "fff" templates. For
        /// baselineMode, "1" selects absolute baselines, "2" defers to each template's
        /// BASELINE_MODE, and any other value keeps the relative ones. When no measurement
        /// qualifies or an error occurs, only the error event is sent and nothing goes out on
        /// EhDownloadDailyQA3.
        /// </summary>
        public void GetMeasurements(string requestDateFilter, string radiationType, string baselineMode)
        {
            PerfomResponse response = new PerfomResponse();
  
            try
            {
                response.templateObjects = new List<TemplateObject>();
                // Maps each matching active template key to 0 (no measurement taken yet) or 1
                // (latest measurement already taken). A key missing from it belongs to an inactive
                // template or one of another type, and that key's rows are skipped.
                Dictionary<string, int> limiter = new Dictionary<string, int>();

                string reqEnergyType = "";
                string energyType = "";
                string energyValue = "";
                string reqTemplateKey = "";
                DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0);
                // requestDateFilter is milliseconds since the Unix epoch, added to an origin with
                // no time zone conversion. For example, 86400000 lands exactly one day after
                // origin at midnight, so the window covers that whole next day, while 86399999
                // lands at 23:59:59.999 of the first day and selects the first day. A non-numeric
                // value makes long.Parse throw, which the catch reports as a fetch error.
                DateTime nDate = origin.AddMilliseconds(long.Parse(requestDateFilter));
                // The day window runs from midnight to 23:59:59. Because the query adds one second
                // to fromDate, the effective range is 00:00:01 to 23:59:59 inclusive, so rows
                // stamped exactly 00:00:00, or after 23:59:59 within the last second, are not
                // selected.
                DateTime fromDate = new DateTime(nDate.Year, nDate.Month, nDate.Day, 0, 0, 0);
                DateTime toDate = new DateTime(nDate.Year, nDate.Month, nDate.Day, 23, 59, 59);
                // Collects one text per matching template into a single console log line. It is
                // emptied before the second pass reuses it for the measurements found.
                string messageFlag = "";
                string tempKey = "";
                using (SqlConnection conn = new SqlConnection(ConnectionParam))
                {
                    conn.Open();
                    // First pass: every active template, without joins; only those passing the
                    // type check are kept in limiter.
                    SqlCommand command = new SqlCommand("SELECT BEAMTYPE, BEAMENERGY, SET_KEY, TREE_NAME FROM DQA3_TEMPLATE WHERE ACTIVE_TEMPLATE = 'Y'", conn);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            energyType = reader.GetString(0).ToLower();
                            energyValue = reader[1].ToString();
                            tempKey= reader[2].ToString();
                            string label = reader[3].ToString();

                            // Type rule shared with the second pass: an exact match, or an "fff"
                            // template when photons are requested. For example, radiationType
                            // "photon" accepts BEAMTYPE "Photon" and "FFF" after lower-casing, but
                            // not "Electron".
                            if (energyType == radiationType || (energyType == "fff" && radiationType == "photon"))
                            {
                                reqEnergyType = energyType + "_" + energyValue;
                                messageFlag = messageFlag + "(Found active energy template: " + reqEnergyType + ", Template key: " + tempKey + ", Label: " + label + ") ";

                                // Guards against the same key appearing twice in the result, where
                                // Add would throw.
                                if (!limiter.ContainsKey(tempKey))
                                {
                                    limiter.Add(tempKey, 0);
                                }
                            }
                        }
                    }

                    // An empty template list is only logged, not treated as an error. The second
                    // pass still runs and then reports "No matching measurements found".
                    if (messageFlag == "")
                    {
                        SocketConsoleLog.Log("DQA3-SQL", "No active energy templates found");
                    } else
                    {
                        SocketConsoleLog.Log("DQA3-SQL", messageFlag);
                    }

                    // Second pass: every trend row of the day, joined to its raw data and its
                    // template, newest first. The reader indexes below depend on this column
                    // order. 0 is the date, 1 to 10 the results, 11 and 12 temperature and
                    // pressure, and 13 to 19 the template beam settings, with 15 the set key. 20
                    // to 29 are relative baselines, 30 to 37 action limits, 38 to 45 warning
                    // limits, 46 the template's baseline mode and 47 to 56 absolute baselines.
                    // Adding or moving a column shifts them all.
                    string sql = " SELECT dqat.DATETIME, dqat.RESULTS_DOSE, dqat.RESULTS_AXSYM, dqat.RESULTS_TRSYM, dqat.RESULTS_QAFLAT,  dqat.RESULTS_XENERGY, dqat.RESULTS_EENERGY, dqat.RESULTS_XSIZE, dqat.RESULTS_XSHIFT,  dqat.RESULTS_YSIZE, dqat.RESULTS_YSHIFT, dqad.TEMPERATURE, dqad.PRESSURE, dqatpl.BEAMTYPE, dqatpl.BEAMENERGY,  dqat.SET_KEY, dqatpl.SSD, dqatpl.DOSERATE, dqatpl.COLLIMATORX, dqatpl.COLLIMATORY,  dqat.REL_BASELINE_DOSE, dqat.REL_BASELINE_AXSYM, dqat.REL_BASELINE_TRSYM, dqat.REL_BASELINE_QAFLAT,  dqat.REL_BASELINE_EENERGY, dqat.REL_BASELINE_XENERGY, dqat.REL_BASELINE_XSIZE, dqat.REL_BASELINE_XSHIFT,  dqat.REL_BASELINE_YSIZE, dqat.REL_BASELINE_YSHIFT,  dqatpl.CADOSE_LIM, dqatpl.QAFLAT_LIM, dqatpl.AXSYM_LIM, dqatpl.TRSYM_LIM, dqatpl.ENERGY_LIM, dqatpl.PENERGY_LIM,  dqatpl.FSIZE_LIM, dqatpl.FSHIFT_LIM,  dqatpl.CADOSE_WARN, dqatpl.QAFLAT_WARN, dqatpl.AXSYM_WARN, dqatpl.TRSYM_WARN, dqatpl.ENERGY_WARN, dqatpl.PENERGY_WARN,  dqatpl.FSIZE_WARN, dqatpl.FSHIFT_WARN, dqatpl.BASELINE_MODE,   dqat.ABS_BASELINE_DOSE, dqat.ABS_BASELINE_AXSYM, dqat.ABS_BASELINE_TRSYM, dqat.ABS_BASELINE_QAFLAT,  dqat.ABS_BASELINE_EENERGY, dqat.ABS_BASELINE_XENERGY, dqat.ABS_BASELINE_XSIZE, dqat.ABS_BASELINE_XSHIFT,  dqat.ABS_BASELINE_YSIZE, dqat.ABS_BASELINE_YSHIFT  FROM DQA3_TREND dqat INNER JOIN DQA3_DATA dqad ON (dqat.DATA_KEY = dqad.DATA_KEY)  INNER JOIN DQA3_TEMPLATE dqatpl ON (dqat.SET_KEY = dqatpl.SET_KEY)  WHERE dqat.DATETIME <= @toDate AND dqat.DATETIME >= @fromDate  ORDER BY dqat.DATETIME DESC; ";

                    command = new SqlCommand(sql, conn);
                    command.Parameters.AddWithValue("@toDate", toDate);
                    // Dates are bound as typed parameters, so the comparison does not depend on
                    // how the current culture formats dates.
                    command.Parameters.AddWithValue("@fromDate", fromDate.AddSeconds(1));

                    bool found = false;

                    messageFlag = "";

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Rows whose dose is NULL or negative are skipped before the type
                            // check, so they never claim a template's slot and the next older row
                            // of that template can still be taken. An unparseable non-empty dose
                            // becomes 0 and passes.
                            double? val = this.ConvertValueToDoubleOrNull(reader[1].ToString());

                            if (val == null || val < 0) { continue; }

                            energyType = reader.GetString(13).ToLower();
                            energyValue = reader[14].ToString();
                            reqTemplateKey = reader[15].ToString();

                            // Rows arrive newest first, so the first qualifying row for a template
                            // is its latest of the day. Its limiter entry flips to 1 and every
                            // older row for that key is skipped, giving at most one measurement
                            // per active template. For example, rows at 14:00 and 08:00 with the
                            // same key return only the 14:00 one.
                            if (energyType == radiationType || (energyType == "fff" && radiationType == "photon"))
                            {
                                if (limiter.ContainsKey(reqTemplateKey))
                                {
                                    if (limiter[reqTemplateKey] == 0)
                                    {
                                        limiter[reqTemplateKey] = 1;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                } else
                                {
                                    continue;
                                }

                                found = true;


                                messageFlag = messageFlag + "(Measurement found for: " + energyType + ", " + energyValue + ". Date: " + reader[0].ToString() + ", Template: " + reqTemplateKey + ") ";

                                TemplateObject to = new TemplateObject();

                                to.dose = this.ConvertValueToDoubleOrNull(reader[1].ToString());
                                to.symmetry_axial = this.ConvertValueToDoubleOrNull(reader[2].ToString());
                                to.symmetry_trans = this.ConvertValueToDoubleOrNull(reader[3].ToString());
                                to.flatness = this.ConvertValueToDoubleOrNull(reader[4].ToString());
                                to.xenergy = this.ConvertValueToDoubleOrNull(reader[5].ToString());
                                to.eenergy = this.ConvertValueToDoubleOrNull(reader[6].ToString());
                                to.xsize = this.ConvertValueToDoubleOrNull(reader[7].ToString());
                                to.xshift = this.ConvertValueToDoubleOrNull(reader[8].ToString());
                                to.ysize = this.ConvertValueToDoubleOrNull(reader[9].ToString());
                                to.yshift = this.ConvertValueToDoubleOrNull(reader[10].ToString());
                                to.temperature = this.ConvertValueToDoubleOrNull(reader[11].ToString());
                                to.pressure = this.ConvertValueToDoubleOrNull(reader[12].ToString());
                                // Beam type and id are copied from the row as text. Beam energy is
                                // the only field parsed with ConvertValueToDouble, so a missing
                                // energy becomes 0 instead of null.
                                to.beam_type = reader[13].ToString().ToLower();
                                to.beam_energy = this.ConvertValueToDouble(reader[14].ToString());
                                to.ssd = this.ConvertValueToDoubleOrNull(reader[16].ToString());
                                to.doserate = this.ConvertValueToDoubleOrNull(reader[17].ToString());
                                // Field size is the two collimator values as text joined with "x";
                                // for example, "10" and "10" give "10x10".
                                to.fieldsize = reader[18].ToString() + "x" + reader[19].ToString();
                                to.beam_id = reader[15].ToString();
                                to.date = reader[0].ToString();

                                Limits lim = new Limits();
                                Baseline b = new Baseline();
                                Action a = new Action();
                                Warning w = new Warning();

                                // Relative baselines are filled first as the default; they are
                                // replaced below only when the resolved baseline mode is "1".
                                b.dose = this.ConvertValueToDoubleOrNull(reader[20].ToString());
                                b.symmetry_axial = this.ConvertValueToDoubleOrNull(reader[21].ToString());
                                b.symmetry_trans = this.ConvertValueToDoubleOrNull(reader[22].ToString());
                                b.flatness = this.ConvertValueToDoubleOrNull(reader[23].ToString());
                                // For photons the energy baseline comes from the X-energy column
                                // (25), and for any other type from the E-energy column (24);
                                // either way it is stored in xenergy. The absolute-baseline,
                                // action and warning blocks make the same choice between their own
                                // pair of columns.
                                if (radiationType== "photon")
                                {
                                    b.xenergy = this.ConvertValueToDoubleOrNull(reader[25].ToString());
                                }
                                else
                                {
                                    b.xenergy = this.ConvertValueToDoubleOrNull(reader[24].ToString());
                                }
                                b.xsize = this.ConvertValueToDoubleOrNull(reader[26].ToString());
                                b.xshift = this.ConvertValueToDoubleOrNull(reader[27].ToString());
                                b.ysize = this.ConvertValueToDoubleOrNull(reader[28].ToString());
                                b.yshift = this.ConvertValueToDoubleOrNull(reader[29].ToString());


                                // BASELINE_MODE of the measurement's template; it only matters
                                // when the caller requests mode "2".
                                string baselineFlag = reader[46].ToString();
                                string reqBaselineFlag = baselineMode;


                                // Mode "2" is resolved from the template: "A" becomes "1" and "R"
                                // becomes "0". Any other template value leaves it "2", which keeps
                                // the relative baselines. The resolved value, not the requested
                                // one, is sent back in b.baselineMode.
                                if (baselineMode == "2")
                                {
                                    if (baselineFlag == "A") reqBaselineFlag = "1";
                                    if (baselineFlag == "R") reqBaselineFlag = "0";
                                }
                                b.baselineMode = reqBaselineFlag;

                                // Absolute baselines overwrite all nine fields, so a NULL absolute
                                // column yields null even where a relative value existed.
                                if (reqBaselineFlag == "1")
                                {
                                    b.dose = this.ConvertValueToDoubleOrNull(reader[47].ToString());
                                    b.symmetry_axial = this.ConvertValueToDoubleOrNull(reader[48].ToString());
                                    b.symmetry_trans = this.ConvertValueToDoubleOrNull(reader[49].ToString());
                                    b.flatness = this.ConvertValueToDoubleOrNull(reader[50].ToString());
                                    if (radiationType == "photon")
                                    {
                                        b.xenergy = this.ConvertValueToDoubleOrNull(reader[52].ToString());
                                    }
                                    else
                                    {
                                        b.xenergy = this.ConvertValueToDoubleOrNull(reader[51].ToString());
                                    }
                                    b.xsize = this.ConvertValueToDoubleOrNull(reader[53].ToString());
                                    b.xshift = this.ConvertValueToDoubleOrNull(reader[54].ToString());
                                    b.ysize = this.ConvertValueToDoubleOrNull(reader[55].ToString());
                                    b.yshift = this.ConvertValueToDoubleOrNull(reader[56].ToString());
                                }

                                // Action limits come from the template's _LIM columns. Photons use
                                // PENERGY_LIM (35) for the energy limit and other types use
                                // ENERGY_LIM (34).
                                a.dose = this.ConvertValueToDoubleOrNull(reader[30].ToString());
                                a.flatness = this.ConvertValueToDoubleOrNull(reader[31].ToString());
                                a.symmetry_axial = this.ConvertValueToDoubleOrNull(reader[32].ToString());
                                a.symmetry_trans = this.ConvertValueToDoubleOrNull(reader[33].ToString());
                                if (radiationType == "photon")
                                {
                                    a.xenergy = this.ConvertValueToDoubleOrNull(reader[35].ToString());
                                } else
                                {
                                    a.xenergy = this.ConvertValueToDoubleOrNull(reader[34].ToString());
                                }
                                a.fieldsize = this.ConvertValueToDoubleOrNull(reader[36].ToString());
                                a.fieldshift = this.ConvertValueToDoubleOrNull(reader[37].ToString());

                                lim.baseline = b;
                                lim.action = a;

                                // Warning limits mirror the action limits using the _WARN columns,
                                // with PENERGY_WARN (43) for photons and ENERGY_WARN (42)
                                // otherwise.
                                w.dose = this.ConvertValueToDoubleOrNull(reader[38].ToString());
                                w.flatness = this.ConvertValueToDoubleOrNull(reader[39].ToString());
                                w.symmetry_axial = this.ConvertValueToDoubleOrNull(reader[40].ToString());
                                w.symmetry_trans = this.ConvertValueToDoubleOrNull(reader[41].ToString());
                                if (radiationType == "photon")
                                {
                                    w.xenergy = this.ConvertValueToDoubleOrNull(reader[43].ToString());
                                } else
                                {
                                    w.xenergy = this.ConvertValueToDoubleOrNull(reader[42].ToString());
                                }
                                w.fieldsize = this.ConvertValueToDoubleOrNull(reader[44].ToString());
                                w.fieldshift = this.ConvertValueToDoubleOrNull(reader[45].ToString());

                                lim.warning = w;

                                to.limits = lim;

                                response.templateObjects.Add(to);
                            }
                        }
                    }

                    // With no qualifying row, the method reports an error and returns before the
                    // emit. The client then receives only appError, not an empty
                    // EhDownloadDailyQA3 list.
                    if (!found)
                    {
                        this.sendError("No matching measurements found", "");
                        return;
                    }

                    SocketConsoleLog.Log("DQA3-SQL", messageFlag);
                }
            }
            catch (Exception e)
            {
                // Any failure ends here, including a non-numeric date or a NULL BEAMTYPE read with
                // GetString. The partly built list is discarded and nothing is emitted on the
                // download event.
                this.sendError("Error while fetching data from SQL Server", e.ToString());
                return;
            }

            // Reached only on success; the response is serialised into a string value, as in
            // GetAvailableRooms.
            jsonAnswer["results"] = JsonConvert.SerializeObject(response);

            WebSocket.EmitAsync("EhDownloadDailyQA3", jsonAnswer);
        }




        /// <summary>
        /// Proton variant of the download, with the same day window, template filter and
        /// newest-first, one-per-template selection. It always uses relative baselines, does not
        /// skip rows by dose, and adds sixteen detector count columns per measurement in a Proton
        /// object. Unlike the other methods, a failure is reported and then rethrown to the caller.
        /// </summary>
        public void DownloadProtonDQA3(string requestDateFilter, string radiationType)
        {
            PerfomResponse response = new PerfomResponse();

            try
            {
                response.templateObjects = new List<TemplateObject>();
                Dictionary<string, int> limiter = new Dictionary<string, int>();

                string reqEnergyType = "";
                string energyType = "";
                string energyValue = "";
                string reqTemplateKey = "";
                DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0);
                DateTime nDate = origin.AddMilliseconds(long.Parse(requestDateFilter));
                DateTime fromDate = new DateTime(nDate.Year, nDate.Month, nDate.Day, 0, 0, 0);
                DateTime toDate = new DateTime(nDate.Year, nDate.Month, nDate.Day, 23, 59, 59);

                using (SqlConnection conn = new SqlConnection(ConnectionParam))
                {
                    conn.Open();
                    // Same first pass as GetMeasurements, except that reqTemplateKey holds each
                    // template key and matches are printed to the process console instead of the
                    // socket log.
                    SqlCommand command = new SqlCommand("SELECT BEAMTYPE, BEAMENERGY, SET_KEY, TREE_NAME FROM DQA3_TEMPLATE WHERE ACTIVE_TEMPLATE = 'Y'", conn);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            energyType = reader.GetString(0).ToLower();
                            energyValue = reader[1].ToString();
                            reqTemplateKey = reader[2].ToString();
                            string label = reader[3].ToString();

                            if (energyType == radiationType || (energyType == "fff" && radiationType == "photon"))
                            {
                                reqEnergyType = energyType + "_" + energyValue;
                                Console.WriteLine("Found active energy template: " + reqEnergyType + ", Template key: " + reqTemplateKey + ", Label: " + label);

                                if (!limiter.ContainsKey(reqTemplateKey))
                                {
                                    limiter.Add(reqTemplateKey, 0);
                                }
                            }
                        }
                    }

                    // Columns 0 to 45 match the other measurement query. From 46 on come the
                    // sixteen count columns of the raw data row instead of the baseline mode and
                    // absolute baselines, so index 46 means something different here.
                    string sql = "SELECT dqat.DATETIME, dqat.RESULTS_DOSE, dqat.RESULTS_AXSYM,  dqat.RESULTS_TRSYM, dqat.RESULTS_QAFLAT, dqat.RESULTS_XENERGY, dqat.RESULTS_EENERGY,  dqat.RESULTS_XSIZE, dqat.RESULTS_XSHIFT, dqat.RESULTS_YSIZE, dqat.RESULTS_YSHIFT, dqad.TEMPERATURE, dqad.PRESSURE,  dqatpl.BEAMTYPE, dqatpl.BEAMENERGY, dqat.SET_KEY, dqatpl.SSD, dqatpl.DOSERATE, dqatpl.COLLIMATORX, dqatpl.COLLIMATORY,  dqat.REL_BASELINE_DOSE, dqat.REL_BASELINE_AXSYM, dqat.REL_BASELINE_TRSYM, dqat.REL_BASELINE_QAFLAT,  dqat.REL_BASELINE_EENERGY, dqat.REL_BASELINE_XENERGY, dqat.REL_BASELINE_XSIZE, dqat.REL_BASELINE_XSHIFT,  dqat.REL_BASELINE_YSIZE, dqat.REL_BASELINE_YSHIFT,  dqatpl.CADOSE_LIM, dqatpl.QAFLAT_LIM, dqatpl.AXSYM_LIM, dqatpl.TRSYM_LIM, dqatpl.ENERGY_LIM, dqatpl.PENERGY_LIM,  dqatpl.FSIZE_LIM, dqatpl.FSHIFT_LIM,  dqatpl.CADOSE_WARN, dqatpl.QAFLAT_WARN, dqatpl.AXSYM_WARN, dqatpl.TRSYM_WARN, dqatpl.ENERGY_WARN, dqatpl.PENERGY_WARN,  dqatpl.FSIZE_WARN, dqatpl.FSHIFT_WARN,  dqad.C_COUNTS, dqad.E_BR_COUNTS, dqad.E_TL_COUNTS, dqad.E_BL_COUNTS, dqad.R1_COUNTS, dqad.R2_COUNTS, dqad.R3_COUNTS,  dqad.L1_COUNTS, dqad.L2_COUNTS, dqad.L3_COUNTS, dqad.T1_COUNTS, dqad.T2_COUNTS, dqad.T3_COUNTS,  dqad.B1_COUNTS, dqad.B2_COUNTS, dqad.B3_COUNTS  FROM DQA3_TREND dqat INNER JOIN DQA3_DATA dqad ON(dqat.DATA_KEY = dqad.DATA_KEY)  INNER JOIN DQA3_TEMPLATE dqatpl ON(dqat.SET_KEY = dqatpl.SET_KEY)  WHERE dqat.DATETIME <= @toDate AND dqat.DATETIME >= @fromDate  ORDER BY dqat.DATETIME DESC; ";
                    
                    command = new SqlCommand(sql, conn);
                    command.Parameters.AddWithValue("@toDate", toDate);
                    command.Parameters.AddWithValue("@fromDate", fromDate.AddSeconds(1));

                    bool found = false;

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {

                            // There is no dose filter here, so a row with a NULL or negative dose
                            // still claims its template's slot.
                            energyType = reader.GetString(13).ToLower();
                            energyValue = reader[14].ToString();
                            reqTemplateKey = reader[15].ToString();

                            if (energyType == radiationType || (energyType == "fff" && radiationType == "photon"))
                            {
                                if (limiter.ContainsKey(reqTemplateKey))
                                {
                                    if (limiter[reqTemplateKey] == 0)
                                    {
                                        limiter[reqTemplateKey] = 1;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    continue;
                                }

                                found = true;

                                // Logged per measurement, not collected into one combined line.
                                SocketConsoleLog.Log("DQA3-SQL", "Measurement found for: " + energyType + ", " + energyValue + ". Date: " + reader[0].ToString() + ", Template: " + reqTemplateKey);

                                TemplateObject to = new TemplateObject();

                                to.dose = this.ConvertValueToDoubleOrNull(reader[1].ToString());
                                to.symmetry_axial = this.ConvertValueToDoubleOrNull(reader[2].ToString());
                                to.symmetry_trans = this.ConvertValueToDoubleOrNull(reader[3].ToString());
                                to.flatness = this.ConvertValueToDoubleOrNull(reader[4].ToString());
                                to.xenergy = this.ConvertValueToDoubleOrNull(reader[5].ToString());
                                to.eenergy = this.ConvertValueToDoubleOrNull(reader[6].ToString());
                                to.xsize = this.ConvertValueToDoubleOrNull(reader[7].ToString());
                                to.xshift = this.ConvertValueToDoubleOrNull(reader[8].ToString());
                                to.ysize = this.ConvertValueToDoubleOrNull(reader[9].ToString());
                                to.yshift = this.ConvertValueToDoubleOrNull(reader[10].ToString());
                                to.temperature = this.ConvertValueToDoubleOrNull(reader[11].ToString());
                                to.pressure = this.ConvertValueToDoubleOrNull(reader[12].ToString());
                                to.beam_type = reader[13].ToString().ToLower();
                                to.beam_energy = this.ConvertValueToDouble(reader[14].ToString());
                                to.ssd = this.ConvertValueToDoubleOrNull(reader[16].ToString());
                                to.doserate = this.ConvertValueToDoubleOrNull(reader[17].ToString());
                                to.fieldsize = reader[18].ToString() + "x" + reader[19].ToString();
                                to.beam_id = reader[15].ToString();
                                to.date = reader[0].ToString();

                                Limits lim = new Limits();
                                Baseline b = new Baseline();
                                Action a = new Action();
                                Warning w = new Warning();

                                b.dose = this.ConvertValueToDoubleOrNull(reader[20].ToString());
                                b.symmetry_axial = this.ConvertValueToDoubleOrNull(reader[21].ToString());
                                b.symmetry_trans = this.ConvertValueToDoubleOrNull(reader[22].ToString());
                                b.flatness = this.ConvertValueToDoubleOrNull(reader[23].ToString());
                                if (radiationType == "photon")
                                {
                                    b.xenergy = this.ConvertValueToDoubleOrNull(reader[25].ToString());
                                }
                                else
                                {
                                    b.xenergy = this.ConvertValueToDoubleOrNull(reader[24].ToString());
                                }
                                b.xsize = this.ConvertValueToDoubleOrNull(reader[26].ToString());
                                b.xshift = this.ConvertValueToDoubleOrNull(reader[27].ToString());
                                b.ysize = this.ConvertValueToDoubleOrNull(reader[28].ToString());
                                b.yshift = this.ConvertValueToDoubleOrNull(reader[29].ToString());

                                a.dose = this.ConvertValueToDoubleOrNull(reader[30].ToString());
                                a.flatness = this.ConvertValueToDoubleOrNull(reader[31].ToString());
                                a.symmetry_axial = this.ConvertValueToDoubleOrNull(reader[32].ToString());
                                a.symmetry_trans = this.ConvertValueToDoubleOrNull(reader[33].ToString());
                                if (radiationType == "photon")
                                {
                                    a.xenergy = this.ConvertValueToDoubleOrNull(reader[35].ToString());
                                }
                                else
                                {
                                    a.xenergy = this.ConvertValueToDoubleOrNull(reader[34].ToString());
                                }
                                a.fieldsize = this.ConvertValueToDoubleOrNull(reader[36].ToString());
                                a.fieldshift = this.ConvertValueToDoubleOrNull(reader[37].ToString());

                                lim.baseline = b;
                                lim.action = a;

                                w.dose = this.ConvertValueToDoubleOrNull(reader[38].ToString());
                                w.flatness = this.ConvertValueToDoubleOrNull(reader[39].ToString());
                                w.symmetry_axial = this.ConvertValueToDoubleOrNull(reader[40].ToString());
                                w.symmetry_trans = this.ConvertValueToDoubleOrNull(reader[41].ToString());
                                if (radiationType == "photon")
                                {
                                    w.xenergy = this.ConvertValueToDoubleOrNull(reader[43].ToString());
                                }
                                else
                                {
                                    w.xenergy = this.ConvertValueToDoubleOrNull(reader[42].ToString());
                                }
                                w.fieldsize = this.ConvertValueToDoubleOrNull(reader[44].ToString());
                                w.fieldshift = this.ConvertValueToDoubleOrNull(reader[45].ToString());

                                lim.warning = w;

                                to.limits = lim;

                                // Count columns 46 to 61 map one to one, in query order, onto the
                                // Proton fields: C, E_BR, E_TL, E_BL, then R, L, T and B at 1 to
                                // 3. NULL counts become null.
                                Proton prot = new Proton();

                                prot.cax = this.ConvertValueToDoubleOrNull(reader[46].ToString());
                                prot.ebr = this.ConvertValueToDoubleOrNull(reader[47].ToString());
                                prot.etl = this.ConvertValueToDoubleOrNull(reader[48].ToString());
                                prot.ebl = this.ConvertValueToDoubleOrNull(reader[49].ToString());
                                prot.r1 = this.ConvertValueToDoubleOrNull(reader[50].ToString());
                                prot.r2 = this.ConvertValueToDoubleOrNull(reader[51].ToString());
                                prot.r3 = this.ConvertValueToDoubleOrNull(reader[52].ToString());
                                prot.l1 = this.ConvertValueToDoubleOrNull(reader[53].ToString());
                                prot.l2 = this.ConvertValueToDoubleOrNull(reader[54].ToString());
                                prot.l3 = this.ConvertValueToDoubleOrNull(reader[55].ToString());
                                prot.t1 = this.ConvertValueToDoubleOrNull(reader[56].ToString());
                                prot.t2 = this.ConvertValueToDoubleOrNull(reader[57].ToString());
                                prot.t3 = this.ConvertValueToDoubleOrNull(reader[58].ToString());
                                prot.b1 = this.ConvertValueToDoubleOrNull(reader[59].ToString());
                                prot.b2 = this.ConvertValueToDoubleOrNull(reader[60].ToString());
                                prot.b3 = this.ConvertValueToDoubleOrNull(reader[61].ToString());

                                to.proton = prot;


                                response.templateObjects.Add(to);
                            }
                        }

                        // Checked while the reader is still open; returning here skips the emit,
                        // so only appError reaches the client.
                        if (!found)
                        {
                            this.sendError("No matching measurements found", "");
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // After reporting, the exception is rethrown as a new Exception whose message is
                // the full original text. The original type and stack survive only inside that
                // text, and the caller must handle it.
                this.sendError("Error while fetching data from SQL Server", e.ToString());
                throw new Exception(e.ToString());
            }

            jsonAnswer["results"] = JsonConvert.SerializeObject(response);

            WebSocket.EmitAsync("EhDownloadProtonDQA3", jsonAnswer);
        }

        /// <summary>
        /// Shared error path. It stores msg under "error" in the shared payload and emits the whole
        /// payload on appError, so the client also receives the socket id and any earlier results.
        /// The message and exception text then go to the socket console log and the log file. The
        /// "error" key is not cleared afterwards.
        /// </summary>
        private void sendError(string msg, string exception)
        {
            jsonAnswer["error"] = msg;
            WebSocket.EmitAsync("appError", jsonAnswer);
            SocketConsoleLog.Log("DQA3-SQL", msg + ". " + exception);
            WriteToLog(msg, exception);
        }

        private void WriteToLog(string msg, string exception)
        {
            try
            {
                // Each line is a UTC ISO 8601 timestamp in brackets, then the message, a dot and
                // the exception text; with an empty exception the line ends at the dot.
                string timestamp = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                sb.AppendLine(timestamp + msg + "." + exception);

                // Appends to log.txt in the application directory, creating it if absent.
                // Everything in the buffer is written, including lines left over from an earlier
                // failed append.
                File.AppendAllText(ProjectFilePath + "log.txt", sb.ToString());

                sb.Clear();
            }
            catch (Exception e)
            {
                // A logging failure is only printed and never propagates, so reporting an error
                // cannot itself throw from here.
                Console.WriteLine("Error while appending to log file. " + e.ToString());
            }
        }

        /// <summary>
        /// Lenient parse for values that must be numeric. NumberStyles.Any accepts signs, group
        /// separators, currency symbols and exponents in the current culture. TryParse leaves val
        /// at 0 on failure, so unparseable or empty input returns 0; for example, "6" gives 6.0 and
        /// "" gives 0.
        /// </summary>
        private double ConvertValueToDouble(string data)
        {
            double val;

            Double.TryParse(data, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out val);

            return val;
        }
        /// <summary>
        /// Nullable parse: empty input, which DBNull.ToString() returns for SQL NULL, becomes null.
        /// Otherwise it behaves like ConvertValueToDouble, so non-empty text that does not parse
        /// becomes 0, not null. The database values were turned into text with the same current
        /// culture, so the decimal separator matches on the way back.
        /// </summary>
        private double? ConvertValueToDoubleOrNull(string data)
        {
            double val;

            if (String.IsNullOrEmpty(data)) return null;
            Double.TryParse(data, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out val);

            return val;
        }
    }
}
