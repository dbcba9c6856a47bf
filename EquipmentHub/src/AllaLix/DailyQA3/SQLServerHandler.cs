/*
 * Reads daily QA measurement records from a SQL Server database and pushes them as JSON over a
 * Socket.IO connection. The constructor builds a connection string and stores the socket and
 * socket id. Each public method opens its own connection, runs its queries, fills response
 * objects, serializes them into the shared `jsonAnswer` dictionary and emits it under a
 * method-specific event name. On any exception, or when no measurement matches, `sendError` emits
 * "appError" on the same socket and writes the message to two logs. The helper converters turn raw
 * column values into nullable doubles and invariant-formatted strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using SocketIOClient;

namespace AllaLix.DailyQA3
{
    /// <summary>
    /// Each instance is bound to one database and one socket id. Every method reuses the same
    /// `jsonAnswer` dictionary, so keys set by one call stay in it for the next calls.
    /// </summary>
    class SQLServerHandler
    {
        /// <summary>
        /// Built once in the constructor. Every method passes it to a new `SqlConnection`, so the
        /// credentials cannot change for the life of the instance.
        /// </summary>
        private string ConnectionParam { get; set; } = "";
        /// <summary>
        /// Payload sent with every emit. Its "socket" key is set once in the constructor. The
        /// "variable", "databaseVersion", "results" and "error" keys are overwritten, not removed,
        /// by later calls.
        /// </summary>
        private Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        /// <summary>
        /// Target of every `EmitAsync` call. The call is made without awaiting, so each method
        /// returns before the emit completes.
        /// </summary>
        SocketIO WebSocket = null;
        /// <summary>
        /// Scratch buffer for `WriteToLog`. It holds one line at a time and is cleared after that
        /// line is appended.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        private string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Credentials are only added when the user or the password is non-empty. Otherwise only
        /// the server and the database are set. A ";" is appended so a further key can be
        /// concatenated directly.
        /// </summary>
        public SQLServerHandler(string dbURI, string dbName, string dbUser, string dbPassword, string trustedConnection, SocketIO socket, string socketId)
        {
            WebSocket = socket;
            jsonAnswer["socket"] = socketId;
            // Either field alone being non-empty is enough to take this branch. For example, a
            // user with an empty password still sets both UserID and an empty Password.
            if(dbUser != "" || dbPassword != "")
            {
                ConnectionParam = new SqlConnectionStringBuilder { DataSource = dbURI, InitialCatalog = dbName, UserID = dbUser, Password = dbPassword }.ConnectionString + ";";
            } else
            {
                ConnectionParam = new SqlConnectionStringBuilder { DataSource = dbURI, InitialCatalog = dbName }.ConnectionString + ";";
            }

            // The value is inserted verbatim as the Integrated Security setting. For example,
            // "true" turns "...;" into "...;Integrated Security=true;". An empty string adds
            // nothing.
            if(trustedConnection != "")
            {
                ConnectionParam = String.Format("{0}Integrated Security={1};", ConnectionParam, trustedConnection);
            }
            
        }

        /// <summary>
        /// Reports success only by opening a connection; no query is run. On success it emits
        /// "EhCheckDailyQA3Connection" with the current `jsonAnswer`. A failed Open goes to
        /// `sendError`, with the exception message folded into the error text.
        /// </summary>
        public void CheckConnection()
        {
            try
            {
                // The `using` block closes the connection as soon as the check is emitted.
                using (SqlConnection connection = new SqlConnection(ConnectionParam))
                {
                    connection.Open();
                    WebSocket.EmitAsync("EhCheckDailyQA3Connection", jsonAnswer);
                }
            } catch (Exception ex)
            {
                sendError("Unable to connect to SQL Server (" + ex.Message + ")", "");
            }
        }

        /// <summary>
        /// Lists every active template together with its machine and room names, and emits the list
        /// as "EhGetAvailableTemplates". The caller's `variable` string is echoed back in the
        /// payload, so the receiver can match the answer to its request.
        /// </summary>
        public void GetAvailableRooms(string variable)
        {
            // Set before the try block, so "variable" is present even when the query fails and
            // "appError" is emitted instead.
            jsonAnswer["variable"] = variable;
            JsonResponse json = new JsonResponse();
            json.errorCode = "";
            json.templates = new List<Template>();


            try
            {
                // The regex masks everything after "Password=" up to the next ";" before the
                // string is printed. When no password was given, the string is printed unchanged.
                Console.WriteLine(Regex.Replace(ConnectionParam, "Password=[^;]*", "Password=*****"));
                // Connectamos ao SQL
                using (SqlConnection connection = new SqlConnection(ConnectionParam))
                {
                    connection.Open();
                    // Executamos a query que nos devolve a lista dos ultimos resultados do SQL
                    SqlCommand command = new SqlCommand("SELECT dqat.BEAMTYPE, dqat.BEAMENERGY, dqat.SET_KEY, dqat.TREE_NAME, r.TREE_NAME, dqam.TREE_NAME FROM DQA3_TEMPLATE AS dqat "
                        + "INNER JOIN DQA3_MACHINE dqam "
                        + "ON(dqat.MACH_KEY = dqam.MACH_KEY)"
                        + " INNER JOIN ROOM r "
                        + "ON(dqam.ROOM_KEY = r.ROOM_KEY)"
                        + " WHERE dqat.ACTIVE_TEMPLATE = 'Y'", connection);
                    // `GetString` throws on a NULL in columns 0, 3, 4 or 5. That aborts the whole
                    // list, and the catch block sends an error instead of a partial result.
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // Lemos a queue recebida
                        while (reader.Read())
                        {
                            // Registamos a informação no array de respostas JSON
                            String templateLabel = reader.GetString(5) + " - " + reader.GetString(4) + " - " + reader.GetString(3);
                            // The label is ordered machine, room, template (columns 5, 4, 3), each
                            // part separated by " - ".
                            Template data = new Template();
                            data.energyType = reader.GetString(0).ToLower();
                            // `ConvertValueToDouble` yields 0 for a NULL or unparsable energy, so
                            // such a template is listed with energy 0 rather than dropped.
                            data.energyValue = ConvertValueToDouble(reader[1].ToString());
                            data.templateKey = reader[2].ToString();
                            data.label = templateLabel;
                            json.templates.Add(data);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The return skips the emit below, so the caller receives only "appError" for this
                // request.
                sendError("Error while fetching data from SQL Server", ex.ToString());
                return;
            }
            // A fixed string that is sent with every successful reply from this method.
            jsonAnswer["databaseVersion"] = "01.04.03.00";
            // The response object is serialized to a JSON string and stored as a string value. The
            // receiver therefore gets JSON nested inside the emitted dictionary.
            jsonAnswer["results"] = JsonConvert.SerializeObject(json);
            WebSocket.EmitAsync("EhGetAvailableTemplates", jsonAnswer);
        }

        /// <summary>
        /// Runs the same template query as GetAvailableRooms. After an error only "appError" is
        /// sent.
        /// </summary>
        public void GetMeasurements()
        {
            // Neither "variable" nor "databaseVersion" is set here, so the reply carries whatever
            // values an earlier `GetAvailableRooms` call left in `jsonAnswer`.
            JsonResponse json = new JsonResponse();
            json.errorCode = "";
            json.templates = new List<Template>();
            


            try
            {
                // Connectamos ao SQL
                using (SqlConnection connection = new SqlConnection(ConnectionParam))
                {
                    connection.Open();
                    // Executamos a query que nos devolve a lista dos ultimos resultados do SQL
                    SqlCommand command = new SqlCommand("SELECT dqat.BEAMTYPE, dqat.BEAMENERGY, dqat.SET_KEY, dqat.TREE_NAME, r.TREE_NAME, dqam.TREE_NAME FROM DQA3_TEMPLATE AS dqat "
                        + "INNER JOIN DQA3_MACHINE dqam "
                        + "ON(dqat.MACH_KEY = dqam.MACH_KEY)"
                        + " INNER JOIN ROOM r "
                        + "ON(dqam.ROOM_KEY = r.ROOM_KEY)"
                        + " WHERE dqat.ACTIVE_TEMPLATE = 'Y'", connection);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // Lemos a queue recebida
                        while (reader.Read())
                        {
                            // Registamos a informação no array de respostas JSON
                            String templateLabel = reader.GetString(5) + " - " + reader.GetString(4) + " - " + reader.GetString(3);

                            Template data = new Template();
                            data.energyType = reader.GetString(0).ToLower();
                            data.energyValue = ConvertValueToDouble(reader[1].ToString());
                            data.templateKey = reader[2].ToString();
                            data.label = templateLabel;
                            json.templates.Add(data);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                sendError("Error while fetching data from SQL Server", ex.ToString());
                return;
            }
            jsonAnswer["results"] = JsonConvert.SerializeObject(json);
            WebSocket.EmitAsync("EhGetAvailableTemplates", jsonAnswer);
        }

        /// <summary>
        /// Sends one measurement per active template of the requested radiation type, for a single
        /// calendar day. `requestDateFilter` is a millisecond count since 1970-01-01 as a string.
        /// Active templates are collected first. Then all measurements of that day are read newest
        /// first, and only the first valid one per template is kept, with its baselines, action
        /// limits and warning limits. The result is emitted as "EhDownloadDailyQA3". If nothing
        /// matches, only "appError" is emitted.
        /// </summary>
        public void GetMeasurements(string requestDateFilter, string radiationType, string baselineMode)
        {
            PerfomResponse json = new PerfomResponse();


            try
            {
                json.templateObjects = new List<TemplateObject>();
                // Maps each active template key to 0 (no measurement taken yet) or 1 (already
                // taken). This lets the second loop keep only the newest row per template.
                Dictionary<string, int> activeTemplatesKeys = new Dictionary<string, int>();
                string currentEnergy = "";
                String beamType = "";
                String beamEnergy = "";
                String templateKey = "";
                String templateLabel = "";
                //Equal or grater [if filter=31-10-2020 'from 31-10-2020 00h00m00s']
                DateTime dtDateTime1970 = new DateTime(1970, 1, 1, 0, 0, 0);
                // `long.Parse` throws on a non-numeric or empty filter, and the catch block
                // reports it as an SQL Server error. No time-zone conversion is applied.
                DateTime dateTimeConverted = dtDateTime1970.AddMilliseconds(long.Parse(requestDateFilter));
                // Truncated to midnight. For example, 86,400,000 × n + 3,600,000 ms (one hour into
                // day n) gives a start at midnight of day n.
                DateTime selectedDateFilterStart = new DateTime(dateTimeConverted.Year, dateTimeConverted.Month, dateTimeConverted.Day, 0, 0, 0);
                // The query uses >= start and < end, so the window covers exactly one day, and a
                // record stamped at the next midnight falls into the next day.
                DateTime selectedDateFilterEnd = selectedDateFilterStart.AddDays(1);
                string statusMessage = "";

                using (SqlConnection connection = new SqlConnection(ConnectionParam))
                {
                    connection.Open();
                    SqlCommand command = new SqlCommand("SELECT BEAMTYPE, BEAMENERGY, SET_KEY, TREE_NAME FROM DQA3_TEMPLATE "
                        + "WHERE ACTIVE_TEMPLATE = 'Y'", connection);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            beamType = reader.GetString(0).ToLower();
                            beamEnergy = reader[1].ToString();
                            templateKey = reader[2].ToString();
                            templateLabel = reader[3].ToString();
                            // `beamType` is lower-cased but `radiationType` is not, so the caller
                            // must pass lower-case values. A "photon" request also accepts "fff"
                            // templates.
                            if (beamType == radiationType || (beamType == "fff" && radiationType == "photon"))
                            {
                                currentEnergy = beamType + "_" + beamEnergy;
                                statusMessage += "(Found active energy template: " + currentEnergy + ", Template key: " + templateKey + ", Label: " + templateLabel + ") ";
                                // The check skips a repeated SET_KEY that would otherwise make
                                // `Add` throw.
                                if (!activeTemplatesKeys.ContainsKey(templateKey))
                                {
                                    activeTemplatesKeys.Add(templateKey, 0);
                                }
                            }
                        }
                    }
                    // `statusMessage` only grows for matching templates, so an empty string means
                    // no active template of this type was found. The method still goes on to run
                    // the measurement query.
                    if (statusMessage == "")
                    {
                        SocketConsoleLog.Log("DQA3-SQL", "No active energy templates found");
                    }
                    else
                    {
                        SocketConsoleLog.Log("DQA3-SQL", statusMessage);
                    }

                    // Column positions in this SELECT list are what the numeric `reader` indexes
                    // below depend on. Inserting or reordering a column shifts every later index,
                    // including the baseline-mode column at 46 and the absolute baselines at
                    // 47–56.
                    string query = " SELECT dqat.DATETIME, dqat.RESULTS_DOSE, dqat.RESULTS_AXSYM, dqat.RESULTS_TRSYM, dqat.RESULTS_QAFLAT, "
                            + " dqat.RESULTS_XENERGY, dqat.RESULTS_EENERGY, dqat.RESULTS_XSIZE, dqat.RESULTS_XSHIFT, "
                            + " dqat.RESULTS_YSIZE, dqat.RESULTS_YSHIFT, dqad.TEMPERATURE, dqad.PRESSURE, "
                            + " dqatpl.BEAMTYPE, dqatpl.BEAMENERGY, "
                            + " dqat.SET_KEY, dqatpl.SSD, dqatpl.DOSERATE, dqatpl.COLLIMATORX, dqatpl.COLLIMATORY, "
                            + " dqat.REL_BASELINE_DOSE, dqat.REL_BASELINE_AXSYM, dqat.REL_BASELINE_TRSYM, dqat.REL_BASELINE_QAFLAT, "
                            + " dqat.REL_BASELINE_EENERGY, dqat.REL_BASELINE_XENERGY, dqat.REL_BASELINE_XSIZE, dqat.REL_BASELINE_XSHIFT, "
                            + " dqat.REL_BASELINE_YSIZE, dqat.REL_BASELINE_YSHIFT, "
                            + " dqatpl.CADOSE_LIM, dqatpl.QAFLAT_LIM, dqatpl.AXSYM_LIM, dqatpl.TRSYM_LIM, dqatpl.ENERGY_LIM, dqatpl.PENERGY_LIM, "
                            + " dqatpl.FSIZE_LIM, dqatpl.FSHIFT_LIM, "
                            + " dqatpl.CADOSE_WARN, dqatpl.QAFLAT_WARN, dqatpl.AXSYM_WARN, dqatpl.TRSYM_WARN, dqatpl.ENERGY_WARN, dqatpl.PENERGY_WARN, "
                            + " dqatpl.FSIZE_WARN, dqatpl.FSHIFT_WARN, dqatpl.BASELINE_MODE,  "
                            + " dqat.ABS_BASELINE_DOSE, dqat.ABS_BASELINE_AXSYM, dqat.ABS_BASELINE_TRSYM, dqat.ABS_BASELINE_QAFLAT, "
                            + " dqat.ABS_BASELINE_EENERGY, dqat.ABS_BASELINE_XENERGY, dqat.ABS_BASELINE_XSIZE, dqat.ABS_BASELINE_XSHIFT, "
                            + " dqat.ABS_BASELINE_YSIZE, dqat.ABS_BASELINE_YSHIFT "
                            + " FROM DQA3_TREND dqat INNER JOIN DQA3_DATA dqad "
                            + " ON (dqat.DATA_KEY = dqad.DATA_KEY) "
                            + " INNER JOIN DQA3_TEMPLATE dqatpl "
                            + " ON (dqat.SET_KEY = dqatpl.SET_KEY) "
                            + " WHERE dqat.DATETIME >= @filterStart AND dqat.DATETIME < @filterEnd "
                            + " ORDER BY dqat.DATETIME DESC; ";


                    // Parameters are typed as DateTime, so the day boundaries reach the server as
                    // date values rather than as text.
                    command = new SqlCommand(query, connection);
                    command.Parameters.Add("@filterStart", SqlDbType.DateTime).Value = selectedDateFilterStart;
                    command.Parameters.Add("@filterEnd", SqlDbType.DateTime).Value = selectedDateFilterEnd;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        bool foundMatches = false;
                        statusMessage = "";
                        while (reader.Read())
                        {
                            // A NULL dose becomes an empty string and then null, so failed
                            // measurements (NULL or negative dose) are skipped. They are skipped
                            // before the template is marked, which lets an older valid row of the
                            // same template still be chosen.
                            Double? measurementDose = ConvertValueToDoubleOrNull(reader[1].ToString());
                            if (measurementDose == null || measurementDose < 0)//Failed Measurements
                            {
                                continue;
                            }
                            beamType = reader.GetString(13).ToLower();
                            beamEnergy = reader[14].ToString();
                            templateKey = reader[15].ToString();
                            // Same type rule as the template loop. A measurement of another beam
                            // type is ignored even if its template is active.
                            if (beamType == radiationType || (beamType == "fff" && radiationType == "photon"))
                            { //IMPORTANT
                                // Rows whose template is not active, or not of the requested type,
                                // are dropped here.
                                if (activeTemplatesKeys.ContainsKey(templateKey))
                                {
                                    // Rows arrive in DATETIME descending order, so the first row
                                    // to reach this point for a template is its latest valid
                                    // measurement of the day. Later rows for the same key hit the
                                    // `continue` below.
                                    if (activeTemplatesKeys[templateKey] == 0)
                                    {
                                        activeTemplatesKeys[templateKey] = 1;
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
                                foundMatches = true;
                                // `reader[0].ToString()` formats the date with the current
                                // culture. It is only used for this log text; the payload date
                                // comes from `ReadIsoDate`.
                                statusMessage += "(Measurement found for: " + beamType + ", " + beamEnergy + ". Date: " + reader[0].ToString() + ", Template: " + templateKey + ") ";
                                TemplateObject templateObject = new TemplateObject();
                                templateObject.dose = ConvertValueToDoubleOrNull(reader[1].ToString());
                                templateObject.symmetry_axial = ConvertValueToDoubleOrNull(reader[2].ToString());
                                templateObject.symmetry_trans = ConvertValueToDoubleOrNull(reader[3].ToString());
                                templateObject.flatness = ConvertValueToDoubleOrNull(reader[4].ToString());
                                templateObject.xenergy = ConvertValueToDoubleOrNull(reader[5].ToString());
                                templateObject.eenergy = ConvertValueToDoubleOrNull(reader[6].ToString());
                                templateObject.xsize = ConvertValueToDoubleOrNull(reader[7].ToString());
                                templateObject.xshift = ConvertValueToDoubleOrNull(reader[8].ToString());
                                templateObject.ysize = ConvertValueToDoubleOrNull(reader[9].ToString());
                                templateObject.yshift = ConvertValueToDoubleOrNull(reader[10].ToString());
                                templateObject.temperature = ConvertValueToDoubleOrNull(reader[11].ToString());
                                templateObject.pressure = ConvertValueToDoubleOrNull(reader[12].ToString());
                                templateObject.beam_type = reader[13].ToString().ToLower();
                                // Unlike the other measurement fields, beam energy uses the
                                // non-null converter, so a missing or unparsable energy is sent as
                                // 0.
                                templateObject.beam_energy = ConvertValueToDouble(reader[14].ToString());
                                templateObject.ssd = ConvertValueToDoubleOrNull(reader[16].ToString());
                                templateObject.doserate = ConvertValueToDoubleOrNull(reader[17].ToString());
                                // Joins the two collimator values with "x". For example, 10 and 10
                                // give "10x10", and 10.5 and 10 give "10.5x10" in any culture. A
                                // NULL side becomes empty, as in "x10".
                                templateObject.fieldsize = ReadInvariantNumber(reader, 18) + "x" + ReadInvariantNumber(reader, 19);
                                templateObject.beam_id = reader[15].ToString();
                                // The date is sent as an invariant "yyyy-MM-ddTHH:mm:ss" string,
                                // or as an empty string when the column is NULL.
                                templateObject.date = ReadIsoDate(reader, 0);


                                Limits Limits = new Limits();
                                Baseline baseline = new Baseline();
                                Action action = new Action();
                                Warning warning = new Warning();

                                // The relative baselines (columns 20–29) are read first. They
                                // remain in place unless the evaluated mode below is "1".
                                baseline.dose = ConvertValueToDoubleOrNull(reader[20].ToString());
                                baseline.symmetry_axial = ConvertValueToDoubleOrNull(reader[21].ToString());
                                baseline.symmetry_trans = ConvertValueToDoubleOrNull(reader[22].ToString());
                                baseline.flatness = ConvertValueToDoubleOrNull(reader[23].ToString());
                                // For a photon request (this also covers "fff" rows) the baseline
                                // energy is taken from REL_BASELINE_XENERGY (25). Otherwise it
                                // comes from REL_BASELINE_EENERGY (24). The action and warning
                                // limits below apply the same choice to their own energy columns.
                                if (radiationType == "photon")
                                {
                                    baseline.xenergy = ConvertValueToDoubleOrNull(reader[25].ToString());
                                }
                                else
                                {
                                    baseline.xenergy = ConvertValueToDoubleOrNull(reader[24].ToString());
                                }
                                baseline.xsize = ConvertValueToDoubleOrNull(reader[26].ToString());
                                baseline.xshift = ConvertValueToDoubleOrNull(reader[27].ToString());
                                baseline.ysize = ConvertValueToDoubleOrNull(reader[28].ToString());
                                baseline.yshift = ConvertValueToDoubleOrNull(reader[29].ToString());


                                // Column 46 exists only in this query, not in the proton query, so
                                // this mode handling has no counterpart in `DownloadProtonDQA3`.
                                String baselineModeFromTemplate = reader[46].ToString();
                                String evaluatedBaselineMode = baselineMode;

                                //from template "A" means "autoupdate" should be sent to Total QA Hub as "1"
                                //"R" means "fixed" should be sent to Total QA Hub as "0"
                                //these values should keep the same on the server side
                                if (baselineMode == "2")
                                {
                                    // Only when the caller passes "2" does the template decide the
                                    // mode. For any other template value the mode stays "2" and
                                    // the relative baselines are kept. A caller value of "0" or
                                    // "1" is used as given.
                                    if (baselineModeFromTemplate == "A")
                                    {
                                        evaluatedBaselineMode = "1";
                                    }
                                    else if (baselineModeFromTemplate == "R")
                                    {
                                        evaluatedBaselineMode = "0";
                                    }
                                }
                                // For example, caller "2" with template "A" gives "1": the
                                // absolute columns replace every relative baseline set above.
                                if (evaluatedBaselineMode == "1")
                                {
                                    //for autoupdate use the baseline values from columns 47 - 56
                                    baseline.dose = ConvertValueToDoubleOrNull(reader[47].ToString());
                                    baseline.symmetry_axial = ConvertValueToDoubleOrNull(reader[48].ToString());
                                    baseline.symmetry_trans = ConvertValueToDoubleOrNull(reader[49].ToString());
                                    baseline.flatness = ConvertValueToDoubleOrNull(reader[50].ToString());
                                    if (radiationType == "photon")
                                    {
                                        baseline.xenergy = ConvertValueToDoubleOrNull(reader[52].ToString());
                                    }
                                    else
                                    {
                                        baseline.xenergy = ConvertValueToDoubleOrNull(reader[51].ToString());
                                    }
                                    baseline.xsize = ConvertValueToDoubleOrNull(reader[53].ToString());
                                    baseline.xshift = ConvertValueToDoubleOrNull(reader[54].ToString());
                                    baseline.ysize = ConvertValueToDoubleOrNull(reader[55].ToString());
                                    baseline.yshift = ConvertValueToDoubleOrNull(reader[56].ToString());
                                }
                                // 0 would mean fixed, from the template we get a "1" when autoupdate is enabled
                                baseline.baselineMode = evaluatedBaselineMode;


                                action.dose = ConvertValueToDoubleOrNull(reader[30].ToString());
                                action.flatness = ConvertValueToDoubleOrNull(reader[31].ToString());
                                action.symmetry_axial = ConvertValueToDoubleOrNull(reader[32].ToString());
                                action.symmetry_trans = ConvertValueToDoubleOrNull(reader[33].ToString());
                                // Photon requests read PENERGY_LIM (35), others read ENERGY_LIM
                                // (34). Field size and shift limits are shared by both axes.
                                if (radiationType == "photon")
                                {
                                    action.xenergy = ConvertValueToDoubleOrNull(reader[35].ToString());
                                }
                                else
                                {
                                    action.xenergy = ConvertValueToDoubleOrNull(reader[34].ToString());
                                }
                                action.fieldsize = ConvertValueToDoubleOrNull(reader[36].ToString());
                                action.fieldshift = ConvertValueToDoubleOrNull(reader[37].ToString());

                                Limits.baseline = baseline;
                                Limits.action = action;

                                warning.dose = ConvertValueToDoubleOrNull(reader[38].ToString());
                                warning.flatness = ConvertValueToDoubleOrNull(reader[39].ToString());
                                warning.symmetry_axial = ConvertValueToDoubleOrNull(reader[40].ToString());
                                warning.symmetry_trans = ConvertValueToDoubleOrNull(reader[41].ToString());
                                // Photon requests read PENERGY_WARN (43), others read ENERGY_WARN
                                // (42).
                                if (radiationType == "photon")
                                {
                                    warning.xenergy = ConvertValueToDoubleOrNull(reader[43].ToString());
                                }
                                else
                                {
                                    warning.xenergy = ConvertValueToDoubleOrNull(reader[42].ToString());
                                }
                                warning.fieldsize = ConvertValueToDoubleOrNull(reader[44].ToString());
                                warning.fieldshift = ConvertValueToDoubleOrNull(reader[45].ToString());

                                Limits.warning = warning;

                                templateObject.limits = Limits;
                                json.templateObjects.Add(templateObject);
                            }
                        }
                        // When no row passes the filters, only "appError" is emitted. The early
                        // return skips the "EhDownloadDailyQA3" emit, even if the day had rows of
                        // other types.
                        if (foundMatches == false)
                        {
                            sendError("No matching measurements found", "");
                            return;
                        }
                        else
                        {
                            SocketConsoleLog.Log("DQA3-SQL", statusMessage);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                sendError("Error while fetching data from SQL Server", ex.ToString());
                return;
            }
            // Reached only when at least one measurement was added. "results" overwrites any value
            // left by an earlier call.
            jsonAnswer["results"] = JsonConvert.SerializeObject(json);
            WebSocket.EmitAsync("EhDownloadDailyQA3", jsonAnswer);
        }

        /// <summary>
        /// Same flow as the three-argument `GetMeasurements`, with two differences: every row also
        /// carries the sixteen detector counts, and the result is emitted as
        /// "EhDownloadProtonDQA3". Only the relative baselines are sent, and no baseline-mode
        /// column is read. Rows are not screened for a failed dose, so the newest row per template
        /// is used even if its dose is NULL or negative.
        /// </summary>
        public void DownloadProtonDQA3(string requestDateFilter, string radiationType)
        {
            PerfomResponse json = new PerfomResponse();


            try
            {
                json.templateObjects = new List<TemplateObject>();
                Dictionary<string, int> activeTemplatesKeys = new Dictionary<string, int>();
                string currentEnergy = "";
                String beamType = "";
                String beamEnergy = "";
                String templateKey = "";
                String templateLabel = "";
                //Equal or grater [if filter=31-10-2020 'from 31-10-2020 00h00m00s']
                DateTime dtDateTime1970 = new DateTime(1970, 1, 1, 0, 0, 0);
                // As in `GetMeasurements`, this is the day window counted from 1970-01-01 in
                // milliseconds. A non-numeric filter throws, and the catch block reports it.
                DateTime dateTimeConverted = dtDateTime1970.AddMilliseconds(long.Parse(requestDateFilter));
                DateTime selectedDateFilterStart = new DateTime(dateTimeConverted.Year, dateTimeConverted.Month, dateTimeConverted.Day, 0, 0, 0);
                DateTime selectedDateFilterEnd = selectedDateFilterStart.AddDays(1);

                using (SqlConnection connection = new SqlConnection(ConnectionParam))
                {
                    connection.Open();
                    SqlCommand command = new SqlCommand("SELECT BEAMTYPE, BEAMENERGY, SET_KEY, TREE_NAME FROM DQA3_TEMPLATE "
                        + "WHERE ACTIVE_TEMPLATE = 'Y'", connection);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            beamType = reader.GetString(0).ToLower();
                            beamEnergy = reader[1].ToString();
                            templateKey = reader[2].ToString();
                            templateLabel = reader[3].ToString();
                            // Matching templates are only printed to the console here. The
                            // three-argument version collects them into a single log message
                            // instead.
                            if (beamType == radiationType || (beamType == "fff" && radiationType == "photon"))
                            {
                                currentEnergy = beamType + "_" + beamEnergy;
                                Console.WriteLine("Found active energy template: " + currentEnergy + ", Template key: " + templateKey + ", Label: " + templateLabel);
                                if (!activeTemplatesKeys.ContainsKey(templateKey))
                                {
                                    activeTemplatesKeys.Add(templateKey, 0);
                                }
                            }
                        }
                    }

                    // Indexes 0–45 match the other measurement query. Indexes 46–61 here are the
                    // detector count columns, in the order the `Proton` fields read them.
                    String query = "SELECT dqat.DATETIME, dqat.RESULTS_DOSE, dqat.RESULTS_AXSYM, ";
                    query += " dqat.RESULTS_TRSYM, dqat.RESULTS_QAFLAT, dqat.RESULTS_XENERGY, dqat.RESULTS_EENERGY, ";
                    query += " dqat.RESULTS_XSIZE, dqat.RESULTS_XSHIFT, dqat.RESULTS_YSIZE, dqat.RESULTS_YSHIFT, dqad.TEMPERATURE, dqad.PRESSURE, ";
                    query += " dqatpl.BEAMTYPE, dqatpl.BEAMENERGY, dqat.SET_KEY, dqatpl.SSD, dqatpl.DOSERATE, dqatpl.COLLIMATORX, dqatpl.COLLIMATORY, ";
                    query += " dqat.REL_BASELINE_DOSE, dqat.REL_BASELINE_AXSYM, dqat.REL_BASELINE_TRSYM, dqat.REL_BASELINE_QAFLAT, ";
                    query += " dqat.REL_BASELINE_EENERGY, dqat.REL_BASELINE_XENERGY, dqat.REL_BASELINE_XSIZE, dqat.REL_BASELINE_XSHIFT, ";
                    query += " dqat.REL_BASELINE_YSIZE, dqat.REL_BASELINE_YSHIFT, ";
                    query += " dqatpl.CADOSE_LIM, dqatpl.QAFLAT_LIM, dqatpl.AXSYM_LIM, dqatpl.TRSYM_LIM, dqatpl.ENERGY_LIM, dqatpl.PENERGY_LIM, ";
                    query += " dqatpl.FSIZE_LIM, dqatpl.FSHIFT_LIM, ";
                    query += " dqatpl.CADOSE_WARN, dqatpl.QAFLAT_WARN, dqatpl.AXSYM_WARN, dqatpl.TRSYM_WARN, dqatpl.ENERGY_WARN, dqatpl.PENERGY_WARN, ";
                    query += " dqatpl.FSIZE_WARN, dqatpl.FSHIFT_WARN, ";
                    query += " dqad.C_COUNTS, dqad.E_BR_COUNTS, dqad.E_TL_COUNTS, dqad.E_BL_COUNTS, dqad.R1_COUNTS, dqad.R2_COUNTS, dqad.R3_COUNTS, ";
                    query += " dqad.L1_COUNTS, dqad.L2_COUNTS, dqad.L3_COUNTS, dqad.T1_COUNTS, dqad.T2_COUNTS, dqad.T3_COUNTS, ";
                    query += " dqad.B1_COUNTS, dqad.B2_COUNTS, dqad.B3_COUNTS ";
                    query += " FROM DQA3_TREND dqat INNER JOIN DQA3_DATA dqad ";
                    query += " ON(dqat.DATA_KEY = dqad.DATA_KEY) ";
                    query += " INNER JOIN DQA3_TEMPLATE dqatpl ";
                    query += " ON(dqat.SET_KEY = dqatpl.SET_KEY) ";
                    query += " WHERE dqat.DATETIME >= @filterStart AND dqat.DATETIME < @filterEnd ";
                    query += " ORDER BY dqat.DATETIME DESC; ";


                    command = new SqlCommand(query, connection);
                    command.Parameters.Add("@filterStart", SqlDbType.DateTime).Value = selectedDateFilterStart;
                    command.Parameters.Add("@filterEnd", SqlDbType.DateTime).Value = selectedDateFilterEnd;
                    // Newest-first ordering again makes the first accepted row per template the
                    // latest of the day.
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        bool foundMatches = false;
                        while (reader.Read())
                        {
                            // A NULL BEAMTYPE makes `GetString` throw, which ends the whole
                            // request with an error.
                            beamType = reader.GetString(13).ToLower();
                            beamEnergy = reader[14].ToString();
                            templateKey = reader[15].ToString();
                            if (beamType == radiationType || (beamType == "fff" && radiationType == "photon"))
                            { //IMPORTANT
                                if (activeTemplatesKeys.ContainsKey(templateKey))
                                {
                                    // The 0→1 flag keeps one row per template, as in
                                    // `GetMeasurements`.
                                    if (activeTemplatesKeys[templateKey] == 0)
                                    {
                                        activeTemplatesKeys[templateKey] = 1;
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
                                foundMatches = true;
                                // A log entry is written for each accepted measurement, not once
                                // at the end.
                                SocketConsoleLog.Log("DQA3-SQL", "Measurement found for: " + beamType + ", " + beamEnergy + ". Date: " + reader[0].ToString() + ", Template: " + templateKey);
                                TemplateObject templateObject = new TemplateObject();
                                templateObject.dose = ConvertValueToDoubleOrNull(reader[1].ToString());
                                templateObject.symmetry_axial = ConvertValueToDoubleOrNull(reader[2].ToString());
                                templateObject.symmetry_trans = ConvertValueToDoubleOrNull(reader[3].ToString());
                                templateObject.flatness = ConvertValueToDoubleOrNull(reader[4].ToString());
                                templateObject.xenergy = ConvertValueToDoubleOrNull(reader[5].ToString());
                                templateObject.eenergy = ConvertValueToDoubleOrNull(reader[6].ToString());
                                templateObject.xsize = ConvertValueToDoubleOrNull(reader[7].ToString());
                                templateObject.xshift = ConvertValueToDoubleOrNull(reader[8].ToString());
                                templateObject.ysize = ConvertValueToDoubleOrNull(reader[9].ToString());
                                templateObject.yshift = ConvertValueToDoubleOrNull(reader[10].ToString());
                                templateObject.temperature = ConvertValueToDoubleOrNull(reader[11].ToString());
                                templateObject.pressure = ConvertValueToDoubleOrNull(reader[12].ToString());
                                templateObject.beam_type = reader[13].ToString().ToLower();
                                templateObject.beam_energy = ConvertValueToDouble(reader[14].ToString());
                                templateObject.ssd = ConvertValueToDoubleOrNull(reader[16].ToString());
                                templateObject.doserate = ConvertValueToDoubleOrNull(reader[17].ToString());
                                templateObject.fieldsize = ReadInvariantNumber(reader, 18) + "x" + ReadInvariantNumber(reader, 19);
                                templateObject.beam_id = reader[15].ToString();
                                templateObject.date = ReadIsoDate(reader, 0);

                                Limits Limits = new Limits();
                                Baseline baseline = new Baseline();
                                Action action = new Action();
                                Warning warning = new Warning();

                                baseline.dose = ConvertValueToDoubleOrNull(reader[20].ToString());
                                baseline.symmetry_axial = ConvertValueToDoubleOrNull(reader[21].ToString());
                                baseline.symmetry_trans = ConvertValueToDoubleOrNull(reader[22].ToString());
                                baseline.flatness = ConvertValueToDoubleOrNull(reader[23].ToString());
                                // The photon branch reads the X-energy columns (25, 35, 43), and
                                // the other branch reads the E-energy columns (24, 34, 42).
                                if (radiationType == "photon")
                                {
                                    baseline.xenergy = ConvertValueToDoubleOrNull(reader[25].ToString());
                                }
                                else
                                {
                                    baseline.xenergy = ConvertValueToDoubleOrNull(reader[24].ToString());
                                }
                                baseline.xsize = ConvertValueToDoubleOrNull(reader[26].ToString());
                                baseline.xshift = ConvertValueToDoubleOrNull(reader[27].ToString());
                                baseline.ysize = ConvertValueToDoubleOrNull(reader[28].ToString());
                                baseline.yshift = ConvertValueToDoubleOrNull(reader[29].ToString());

                                action.dose = ConvertValueToDoubleOrNull(reader[30].ToString());
                                action.flatness = ConvertValueToDoubleOrNull(reader[31].ToString());
                                action.symmetry_axial = ConvertValueToDoubleOrNull(reader[32].ToString());
                                action.symmetry_trans = ConvertValueToDoubleOrNull(reader[33].ToString());
                                if (radiationType == "photon")
                                {
                                    action.xenergy = ConvertValueToDoubleOrNull(reader[35].ToString());
                                }
                                else
                                {
                                    action.xenergy = ConvertValueToDoubleOrNull(reader[34].ToString());
                                }
                                action.fieldsize = ConvertValueToDoubleOrNull(reader[36].ToString());
                                action.fieldshift = ConvertValueToDoubleOrNull(reader[37].ToString());

                                Limits.baseline = baseline;
                                Limits.action = action;

                                warning.dose = ConvertValueToDoubleOrNull(reader[38].ToString());
                                warning.flatness = ConvertValueToDoubleOrNull(reader[39].ToString());
                                warning.symmetry_axial = ConvertValueToDoubleOrNull(reader[40].ToString());
                                warning.symmetry_trans = ConvertValueToDoubleOrNull(reader[41].ToString());
                                if (radiationType == "photon")
                                {
                                    warning.xenergy = ConvertValueToDoubleOrNull(reader[43].ToString());
                                }
                                else
                                {
                                    warning.xenergy = ConvertValueToDoubleOrNull(reader[42].ToString());
                                }
                                warning.fieldsize = ConvertValueToDoubleOrNull(reader[44].ToString());
                                warning.fieldshift = ConvertValueToDoubleOrNull(reader[45].ToString());

                                Limits.warning = warning;

                                templateObject.limits = Limits;

                                // Columns 46–61 are mapped in order to cax, ebr, etl, ebl, r1–r3,
                                // l1–l3, t1–t3 and b1–b3. A NULL count becomes null.
                                Proton proton = new Proton();
                                // These detector counts are required to perform calculations on Proton.
                                proton.cax = ConvertValueToDoubleOrNull(reader[46].ToString());
                                proton.ebr = ConvertValueToDoubleOrNull(reader[47].ToString());
                                proton.etl = ConvertValueToDoubleOrNull(reader[48].ToString());
                                proton.ebl = ConvertValueToDoubleOrNull(reader[49].ToString());
                                proton.r1 = ConvertValueToDoubleOrNull(reader[50].ToString());
                                proton.r2 = ConvertValueToDoubleOrNull(reader[51].ToString());
                                proton.r3 = ConvertValueToDoubleOrNull(reader[52].ToString());
                                proton.l1 = ConvertValueToDoubleOrNull(reader[53].ToString());
                                proton.l2 = ConvertValueToDoubleOrNull(reader[54].ToString());
                                proton.l3 = ConvertValueToDoubleOrNull(reader[55].ToString());
                                proton.t1 = ConvertValueToDoubleOrNull(reader[56].ToString());
                                proton.t2 = ConvertValueToDoubleOrNull(reader[57].ToString());
                                proton.t3 = ConvertValueToDoubleOrNull(reader[58].ToString());
                                proton.b1 = ConvertValueToDoubleOrNull(reader[59].ToString());
                                proton.b2 = ConvertValueToDoubleOrNull(reader[60].ToString());
                                proton.b3 = ConvertValueToDoubleOrNull(reader[61].ToString());
                                templateObject.proton = proton;
                                json.templateObjects.Add(templateObject);
                            }
                        }
                        // No summary log follows a successful read; the per-row log entries above
                        // take its place.
                        if (foundMatches == false)
                        {
                            sendError("No matching measurements found", "");
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                sendError("Error while fetching data from SQL Server", ex.ToString());
                return;
            }
            // The serialized list replaces any "results" value left by an earlier call on this
            // instance.
            jsonAnswer["results"] = JsonConvert.SerializeObject(json);
            WebSocket.EmitAsync("EhDownloadProtonDQA3", jsonAnswer);
        }

        /// <summary>
        /// Sends `msg` to the client and logs it together with the exception text. `exception` may
        /// be empty, as when no match is found or the connection check fails.
        /// </summary>
        private void sendError(string msg, string exception)
        {
            // The "error" key is never cleared, so later successful emits from this instance also
            // carry the last error message.
            jsonAnswer["error"] = msg;
            WebSocket.EmitAsync("appError", jsonAnswer);
            SocketConsoleLog.Log("DQA3-SQL", msg + ". " + exception);
            // Writes to the socket console log first, then appends a timestamped line to the local
            // log file.
            WriteToLog(msg, exception);
        }

        /// <summary>
        /// Prefixes a UTC timestamp in "[yyyy-MM-ddTHH:mm:ssZ] " form and joins the message and
        /// exception with a ".". Any failure of the file append is caught and printed to the
        /// console, so logging never raises into `sendError`.
        /// </summary>
        private void WriteToLog(string msg, string exception)
        {
            try
            {
                string timeStamp = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                sb.AppendLine(timeStamp + msg + "." + exception);
                // `sb` holds exactly one line here, because it is cleared right after each append.
                LocalLog.Append(sb.ToString());
                sb.Clear();
            }
            catch (Exception error)
            {
                Console.WriteLine("Error while appending to log file. " + error.ToString());
            }
        }

        /// <summary>
        /// Converts a date column to a culture-independent string and returns "" for NULL.
        /// </summary>
        private static string ReadIsoDate(SqlDataReader reader, int index)
        {
            if (reader.IsDBNull(index))
            {
                return "";
            }

            object value = reader[index];
            // A plain DateTime is formatted without an offset or "Z". For example, 8:15:30 in the
            // morning is written as "…T08:15:30".
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }
            // A DateTimeOffset keeps its offset through the round-trip "o" format.
            if (value is DateTimeOffset)
            {
                return ((DateTimeOffset)value).ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            }

            // Any other type is returned using its own `ToString`.
            return value.ToString();
        }

        /// <summary>
        /// Returns a number column as text using the invariant culture, so the decimal separator is
        /// always "." whatever the machine settings. NULL returns "".
        /// </summary>
        private static string ReadInvariantNumber(SqlDataReader reader, int index)
        {
            if (reader.IsDBNull(index))
            {
                return "";
            }

            object value = reader[index];
            // Numeric SQL types such as int, decimal and float all implement IFormattable, so they
            // take this branch.
            IFormattable formattable = value as IFormattable;
            if (formattable != null)
            {
                // A null format with the invariant culture gives the general format, as in "10.5".
                return formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
            }

            return value.ToString();
        }

        /// <summary>
        /// The result of TryParse is ignored, so an empty, NULL-derived or unparsable string
        /// returns 0.
        /// </summary>
        private double ConvertValueToDouble(string data)
        {
            double num;
            // Parsing uses the current culture, the same one `reader[i].ToString()` used to format
            // the value, so decimals round-trip on the same machine. `NumberStyles.Any` also
            // accepts thousands separators, currency symbols and exponents.
            double.TryParse(data, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out num);
            return num;
        }

        /// <summary>
        /// Returns null rather than 0 for missing data, so the receiver can tell an absent value
        /// from a zero.
        /// </summary>
        private double? ConvertValueToDoubleOrNull(string data)
        {
            // `reader[i].ToString()` on a database NULL gives "", so NULL columns return null
            // here.
            if (string.IsNullOrEmpty(data))
            {
                return null;
            }
            // Text that is non-empty but not a number also yields null.
            if (!double.TryParse(data, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out double num))
            {
                return null;
            }
            return num;
        }
    }
}
