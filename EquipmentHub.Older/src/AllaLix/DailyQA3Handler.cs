/*
 * Serves Daily QA3 requests that arrive over a Socket.IO connection: it reads a Firebird database
 * and emits the results back on the same socket. Each public request opens its own connection
 * through connect and runs raw SQL through executeDBCommand. It turns the rows into TemplateObject
 * records, serializes them to a JSON string under "results" in the shared jsonAnswer dictionary,
 * emits that dictionary under a request-specific event, then calls close. Failures go through
 * sendError, which emits "appError" with the same dictionary and appends to a log file. The
 * download methods choose their query and column positions from the DB_VERSION of the newest
 * ATLAS_MASTER row, and answer any version they don't compare against with an error.
 */
using FirebirdSql.Data.FirebirdClient;
using Newtonsoft.Json;
using SocketIOClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using AllaLix.DailyQA3;

namespace AllaLix
{
#pragma warning disable CS1591


    /// <summary>
    /// Keeps one socket, one answer dictionary and one set of connection settings per instance.
    /// Every public method runs connect … close around its own work on the shared dbConnection and
    /// jsonAnswer. Overlapping calls on one instance would therefore replace each other's
    /// connection.
    /// </summary>
    class DailyQA3Handler
    {
        /// <summary>
        /// Replaced by a new connection on every connect call; close closes whichever one is
        /// current.
        /// </summary>
        FbConnection dbConnection = null;

        /// <summary>
        /// Shared payload for every emit from this instance. It starts with the socket id and gains
        /// keys such as "results", "error", "variable" and "databaseVersion" as methods run. Keys
        /// are never removed, so an "error" set by sendError is still present in any later emit
        /// from the same instance.
        /// </summary>
        Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();

        // Store websocket and socketId.
        SocketIO WebSocket = null;

        /// <summary>
        /// Buffer used only by WriteToLog. It is cleared after each successful file write, so an
        /// entry whose write failed stays and goes out again with the next entry.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Directory for the log file; WriteToLog appends "log.txt" directly to this string.
        /// </summary>
        string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Built once in the constructor from the properties below. Changing DBUser, Database or
        /// the others afterwards does not affect later connect calls.
        /// </summary>
        private string connectionString;

        public string DBUser { get; set; }
        public string DBPassword { get; set; }
        public string Database { get; set; }
        public string DataSource { get; set; }
        public string ServerType { get; set; }


        /// <summary>
        /// Stores the settings and the socket, fills in defaults for empty settings and builds the
        /// connection string; no database access happens here.
        /// </summary>
        public DailyQA3Handler(string dbUser, string dbPassword, string database, string dataSource, string serverType, SocketIO socket, string socketId)
        {
            DBUser = dbUser;
            DBPassword = dbPassword;
            Database = database;
            DataSource = dataSource;
            ServerType = serverType;
            WebSocket = socket;
            
            // Every later emit, including errors, sends this dictionary, so each one carries this
            // socket id.
            jsonAnswer["socket"] = socketId;

            // Only empty strings are replaced by the defaults below. A null argument is kept as it
            // is and its key is left out of the connection string.
            if (Database == "")
            {
                Database = "SNCData";
            }

            if (DataSource == "")
            {
                DataSource = "localhost";
            }

            if (ServerType == "")
            {
                ServerType = "0";
            }
            
            // The builder quotes the values, so a ';' inside any of them stays part of that value.
            connectionString = new FbConnectionStringBuilder { UserID = DBUser, Password = DBPassword, Database = Database, DataSource = DataSource, ["ServerType"] = ServerType }.ConnectionString;
        }

        /// <summary>
        /// Opens a fresh connection with the stored connection string. On failure it emits
        /// "appError" through sendError and returns false, and the calling methods then return at
        /// once without sending anything else.
        /// </summary>
        public bool connect()
        {
            dbConnection = new FbConnection(connectionString);
            try
            {
                dbConnection.Open();
                SocketConsoleLog.Log("DQA3", "Firebird database connected");
            }
            catch (Exception e)
            {
                sendError("Unable to connect to database", e.ToString());
                return false;
            }
            return true;
        }


        /// <summary>
        /// Closes the current connection if one was ever created and logs that. An exception from
        /// Close is logged and swallowed, so every exit path of the request methods can call this.
        /// </summary>
        public void close()
        {
            try
            {
                if (dbConnection != null)
                {
                    dbConnection.Close();
                    WriteToLog("Connection to database closed", "");
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Error closing DailyQA3 db");
                WriteToLog("Error closing DailyQA3 db", e.ToString());
            }
        }


        /// <summary>
        /// Sends, for each active template matching radiationType, the latest measurement of the
        /// requested day with its baseline, action limits and, on newer schemas, warning limits.
        /// requestDateFilter is milliseconds since the Unix epoch as text. radiationType is
        /// compared against the lowercased BEAMTYPE. baselineMode chooses relative or absolute
        /// baselines as traced below. Success emits "EhDownloadDailyQA3"; every error path emits
        /// "appError" instead and closes the connection.
        /// </summary>
        public void DownloadMultiDailyQA3(string requestDateFilter, string radiationType, string baselineMode)
        {
            PerfomResponse data = new PerfomResponse();

            try
            {
                // connect has already reported the failure, so nothing more is sent.
                if (!connect())
                    return;

                data.templateObjects = new List<TemplateObject>();

                // Maps each active matching template key to 0 until its first measurement has been
                // taken, then to 1. Rows whose key is missing from this map are skipped.
                Dictionary<string, int> templatesUsed = new Dictionary<string, int>();

                string measurementKey = "";
                string templateBeamType = "";
                string templateEnergyType = "";
                DateTime origin = new System.DateTime(1970, 1, 1, 0, 0, 0);
                // No time-zone conversion is applied: the epoch value is read as UTC and the day
                // below is that UTC day. A non-numeric value makes long.Parse throw; that lands in
                // the outer catch and is reported as a fetch error. Example: 90000000 ms is one
                // day and one hour after the epoch, so the window covers the second day from its
                // midnight to the next midnight.
                DateTime start = origin.AddMilliseconds(long.Parse(requestDateFilter));

                // Only the calendar day of the request is kept. The query below matches rows from
                // 00:00:00 of that day up to, not including, 00:00:00 of the next, written in
                // dd.MM.yyyy form.
                DateTime reqDateStart = new System.DateTime(start.Year, start.Month, start.Day, 0, 0, 0);
                // AddDays(1) handles month and year ends, so the last day of a month ends at
                // midnight on the first of the next.
                DateTime reqDateEnd = reqDateStart.AddDays(1);

                string templateKey = "";

                FbDataReader reader_output1;
                // The newest ATLAS_MASTER row by DATETIME gives the schema version that picks the
                // measurement query below. If this query fails, dbVersion stays empty and the
                // unsupported-version branch answers.
                FbDataReader reader_output0 = executeDBCommand(" SELECT am.DB_VERSION FROM ATLAS_MASTER am ORDER BY am.DATETIME DESC;");

                string dbVersion = "";
                if (reader_output0 != null)
                {
                    // Only the first row, the newest one, is read.
                    reader_output0.Read();
                    dbVersion = reader_output0.GetString(0);
                }

                // Collects the active templates that match radiationType. A failed query returns
                // null here, the Read call below then throws, and the outer catch reports it.
                reader_output1 = executeDBCommand(" SELECT BEAMTYPE, BEAMENERGY, SET_KEY, TREE_NAME FROM DQA3_TEMPLATE WHERE ACTIVE_TEMPLATE = 'Y';");


                // Gathers the template notes into one log line rather than one line per template.
                string logOutput = "";

                while (reader_output1.Read())
                {
                    templateBeamType = reader_output1.GetString(0).ToLower();
                    templateEnergyType = reader_output1.GetString(1);
                    templateKey = reader_output1.GetString(2);
                    
                    // Templates of type "fff" count as photon templates, so radiationType "photon"
                    // matches both "photon" and "fff". radiationType is compared as given, so it
                    // only matches when it is already lowercase.
                    if (templateBeamType == radiationType || (templateBeamType == "fff" && radiationType == "photon"))
                    {
                        measurementKey = templateBeamType + "_" + templateEnergyType;

                        logOutput += "(Found active energy template: " + measurementKey + ", Template key: " + templateKey + ", Label: " + reader_output1.GetString(3) + ") ";

                        if (!templatesUsed.ContainsKey(templateKey)) //Might not be needed, get RESULTS_DATE DESCENDING, as all energy templates should really only have had one measurement on that date.
                            templatesUsed.Add(templateKey, 0);
                    }
                }

                // The log line lists every matching active template or says none were found.
                // Measurements are queried in either case.
                if (logOutput == "")
                {
                    SocketConsoleLog.Log("DQA3", "No active energy templates found");
                }else
                {
                    SocketConsoleLog.Log("DQA3", logOutput);
                }

                if (dbVersion == "01.03.00.00")
                {
                    reader_output1 = executeDBCommand(" SELECT dqat.DATETIME, dqat.AB_DOSE, dqat.AB_AXIALSYM, dqat.AB_TRSYM, dqat.AB_QAFLAT, " +
                        " dqat.AB_PENERGY, dqat.AB_ENERGY, dqat.AB_XSIZE, dqat.AB_XSHIFT, " +
                        " dqat.AB_YSIZE, dqat.AB_YSHIFT, dqad.TEMPERATURE, dqad.PRESSURE, dqatpl.BEAMTYPE, dqatpl.BEAMENERGY, " +
                        " dqat.SET_KEY, dqatpl.SSD, dqatpl.DOSERATE, dqatpl.COLLIMATORX, dqatpl.COLLIMATORY, " +
                        " dqat.AB_DOSE + (-1 * dqat.DOSE), dqat.AB_AXIALSYM + (-1 * dqat.AXIALSYM), " +
                        " dqat.AB_TRSYM + (-1 * dqat.TRSYM), dqat.AB_QAFLAT + (-1 * dqat.QAFLAT), " +
                        " dqat.AB_ENERGY + (-1* dqat.ENERGY), dqat.AB_PENERGY + (-1* dqat.PENERGY), dqat.AB_XSIZE + (-1 * dqat.XSIZE), " +
                        " dqat.AB_XSHIFT + (-1 * dqat.XSHIFT), dqat.AB_YSIZE + (-1 * dqat.YSIZE), " +
                        " dqat.AB_YSHIFT + (-1 * dqat.YSHIFT), dqatpl.CADOSE_LIM, dqatpl.QAFLAT_LIM, dqatpl.AXSYM_LIM, dqatpl.TRSYM_LIM, dqatpl.ENERGY_LIM, dqatpl.PENERGY_LIM, " +
                        " dqatpl.FSIZE_LIM, dqatpl.FSHIFT_LIM " +
                        " FROM DQA3_TREND dqat INNER JOIN DQA3_DATA dqad ON (dqat.DATA_KEY = dqad.DATA_KEY) " +
                        " INNER JOIN DQA3_TEMPLATE dqatpl ON (dqat.SET_KEY = dqatpl.SET_KEY) WHERE dqat.DATETIME < '" + reqDateEnd.ToString("dd.MM.yyyy") + " 00:00:00' AND dqat.DATETIME >= '" + reqDateStart.ToString("dd.MM.yyyy") + " 00:00:00' " +
                        " ORDER BY dqat.DATETIME DESC;");
                }
                else if (dbVersion == "01.04.03.00" || dbVersion == "01.04.04.00")
                {

                    // Newer schemas: columns 0 to 19 line up with the older query. Columns 20 to
                    // 29 hold REL_BASELINE values, 30 to 37 action limits, 38 to 45 warning
                    // limits, 46 the template's BASELINE_MODE and 47 to 56 the ABS_BASELINE
                    // values. Column 5 is RESULTS_XENERGY and 6 is RESULTS_EENERGY, while among
                    // the baselines 24 is EENERGY and 25 is XENERGY. Rows whose FLAGS equal 9 are
                    // left out.
                    reader_output1 = executeDBCommand(" SELECT dqat.DATETIME, dqat.RESULTS_DOSE, dqat.RESULTS_AXSYM, dqat.RESULTS_TRSYM, dqat.RESULTS_QAFLAT, " +
                        " dqat.RESULTS_XENERGY, dqat.RESULTS_EENERGY, dqat.RESULTS_XSIZE, dqat.RESULTS_XSHIFT, " +
                        " dqat.RESULTS_YSIZE, dqat.RESULTS_YSHIFT, dqad.TEMPERATURE, dqad.PRESSURE, dqatpl.BEAMTYPE, dqatpl.BEAMENERGY, " +
                        " dqat.SET_KEY, dqatpl.SSD, dqatpl.DOSERATE, dqatpl.COLLIMATORX, dqatpl.COLLIMATORY, " +
                        " dqat.REL_BASELINE_DOSE, dqat.REL_BASELINE_AXSYM, dqat.REL_BASELINE_TRSYM, dqat.REL_BASELINE_QAFLAT, " +
                        " dqat.REL_BASELINE_EENERGY, dqat.REL_BASELINE_XENERGY, dqat.REL_BASELINE_XSIZE, dqat.REL_BASELINE_XSHIFT, " +
                        " dqat.REL_BASELINE_YSIZE, dqat.REL_BASELINE_YSHIFT, " +
                        " dqatpl.CADOSE_LIM, dqatpl.QAFLAT_LIM, dqatpl.AXSYM_LIM, dqatpl.TRSYM_LIM, dqatpl.ENERGY_LIM, dqatpl.PENERGY_LIM, " +
                        " dqatpl.FSIZE_LIM, dqatpl.FSHIFT_LIM, " +
                        " dqatpl.CADOSE_WARN, dqatpl.QAFLAT_WARN, dqatpl.AXSYM_WARN, dqatpl.TRSYM_WARN, dqatpl.ENERGY_WARN, dqatpl.PENERGY_WARN, " +
                        " dqatpl.FSIZE_WARN, dqatpl.FSHIFT_WARN, dqatpl.BASELINE_MODE, " +
                        " dqat.ABS_BASELINE_DOSE, dqat.ABS_BASELINE_AXSYM, dqat.ABS_BASELINE_TRSYM, dqat.ABS_BASELINE_QAFLAT, " +
                        " dqat.ABS_BASELINE_EENERGY, dqat.ABS_BASELINE_XENERGY, dqat.ABS_BASELINE_XSIZE, dqat.ABS_BASELINE_XSHIFT, " +
                        " dqat.ABS_BASELINE_YSIZE, dqat.ABS_BASELINE_YSHIFT " +
                        " FROM DQA3_TREND dqat INNER JOIN DQA3_DATA dqad ON (dqat.DATA_KEY = dqad.DATA_KEY) " +
                        " INNER JOIN DQA3_TEMPLATE dqatpl ON (dqat.SET_KEY = dqatpl.SET_KEY) WHERE dqat.DATETIME < '" + reqDateEnd.ToString("dd.MM.yyyy") + " 00:00:00' AND dqat.DATETIME >= '" + reqDateStart.ToString("dd.MM.yyyy") + " 00:00:00' " +
                        " AND dqat.FLAGS != 9 " +
                        " ORDER BY dqat.DATETIME DESC;");
                }
                else
                {
                    // Any other version string, including the empty one left by a failed version
                    // query, ends the request with this error.
                    sendError("This database version is unfortunately not supported. Please contact technical support", "");
                    close();
                    return;
                }

                // Reused to collect one log entry per measurement that is sent.
                logOutput = "";
                if (reader_output1 != null)
                {
                    // Set once any row becomes a TemplateObject; it decides between the success
                    // log and the "No matching measurements found" error.
                    bool found_match = false;
                    while (reader_output1.Read()) //Should get last known data for everything, and trend plot on everything.
                    {

                        // Column 1 is the dose result. A row whose dose text is empty or negative
                        // is skipped before any template check. Text that does not parse gives 0,
                        // so such a row is kept.
                        double? result_test = ConvertValueToDoubleOrNull(reader_output1.GetString(1));

                        if (result_test == null || result_test < 0)
                            continue;

                        templateBeamType = reader_output1.GetString(13).ToLower();
                        templateEnergyType = reader_output1.GetString(14);
                        templateKey = reader_output1.GetString(15);

                        if (templateBeamType == radiationType || (templateBeamType == "fff" && radiationType == "photon"))
                        {
                            // Keeps only the first row per active template key, which, with rows
                            // newest first, is the latest measurement of the day. For rows of one
                            // key at 14:00 and 09:00, the 14:00 row sets the flag to 1 and the
                            // 09:00 row is skipped. Keys of inactive or non-matching templates
                            // were never added and are skipped as well.
                            if (templatesUsed.ContainsKey(templateKey))
                            {
                                if (templatesUsed[templateKey] == 0)
                                    templatesUsed[templateKey] = 1;
                                else
                                    continue;
                            }
                            else
                            {
                                continue;
                            }

                            found_match = true;
                            logOutput += "(Measurement found for: " + templateBeamType + ", " + templateEnergyType + ". Date: " + reader_output1.GetString(0) + ", Template: " + templateKey + ") ";

                            // Columns 0 to 19 hold the measured values and the template setup.
                            TemplateObject obj = new TemplateObject();
                            obj.dose = ConvertValueToDoubleOrNull(reader_output1.GetString(1));
                            obj.symmetry_axial = ConvertValueToDoubleOrNull(reader_output1.GetString(2));
                            obj.symmetry_trans = ConvertValueToDoubleOrNull(reader_output1.GetString(3));
                            obj.flatness = ConvertValueToDoubleOrNull(reader_output1.GetString(4)); //flatness
                            obj.xenergy = ConvertValueToDoubleOrNull(reader_output1.GetString(5)); //xenergy, could be either of 5,6
                            obj.eenergy = ConvertValueToDoubleOrNull(reader_output1.GetString(6));
                            obj.xsize = ConvertValueToDoubleOrNull(reader_output1.GetString(7));
                            obj.xshift = ConvertValueToDoubleOrNull(reader_output1.GetString(8));
                            obj.ysize = ConvertValueToDoubleOrNull(reader_output1.GetString(9));
                            obj.yshift = ConvertValueToDoubleOrNull(reader_output1.GetString(10));
                            obj.temperature = ConvertValueToDoubleOrNull(reader_output1.GetString(11));
                            obj.pressure = ConvertValueToDoubleOrNull(reader_output1.GetString(12));
                            obj.beam_type = reader_output1.GetString(13).ToLower();
                            // beam_energy uses the non-nullable conversion, so an empty or
                            // unparsable BEAMENERGY becomes 0 rather than null.
                            obj.beam_energy = ConvertValueToDouble(reader_output1.GetString(14));
                            obj.ssd = ConvertValueToDoubleOrNull(reader_output1.GetString(16));
                            obj.doserate = ConvertValueToDoubleOrNull(reader_output1.GetString(17));
                            // Sent as text; collimator values 10 and 10 give "10x10".
                            obj.fieldsize = reader_output1.GetString(18) + "x" + reader_output1.GetString(19);
                            obj.beam_id = reader_output1.GetString(15);
                            obj.date = reader_output1.GetString(0);

                            Limits limits = new Limits();
                            Baseline bl = new Baseline();
                            DailyQA3.Action ac = new DailyQA3.Action();
                            Warning warning = new Warning();

                            // Relative baselines are read first. Further down they are replaced by
                            // absolute ones when the mode resolves to "1" on a newer schema.
                            bl.dose = ConvertValueToDoubleOrNull(reader_output1.GetString(20));
                            bl.symmetry_axial = ConvertValueToDoubleOrNull(reader_output1.GetString(21));
                            bl.symmetry_trans = ConvertValueToDoubleOrNull(reader_output1.GetString(22));
                            bl.flatness = ConvertValueToDoubleOrNull(reader_output1.GetString(23));
                            // Photon rows take column 25 and every other radiation type column 24.
                            // Action limits (35 or 34) and warning limits (43 or 42) follow the
                            // same split.
                            if (radiationType == "photon")
                            {
                                bl.xenergy = ConvertValueToDoubleOrNull(reader_output1.GetString(25));
                            }
                            else
                            {
                                bl.xenergy = ConvertValueToDoubleOrNull(reader_output1.GetString(24));
                            }
                            bl.xsize = ConvertValueToDoubleOrNull(reader_output1.GetString(26));
                            bl.xshift = ConvertValueToDoubleOrNull(reader_output1.GetString(27));
                            bl.ysize = ConvertValueToDoubleOrNull(reader_output1.GetString(28));
                            bl.yshift = ConvertValueToDoubleOrNull(reader_output1.GetString(29));

                            // Resolves the baseline mode, starting from the requested value. The
                            // old schema forces "1". On newer schemas a request of "2" defers to
                            // the template's BASELINE_MODE: "A" gives "1", "R" gives "0", and any
                            // other value leaves "2". Example: request "2" with template "R" gives
                            // "0", so the relative values stay. On the old schema a request of "2"
                            // stays "1", since no template value is read there.
                            string bm = baselineMode;
                            string baselineModeFromTemplate = "";
                            if (dbVersion == "01.03.00.00")
                            {
                                bm = "1";
                            }
                            else
                            {
                                // Column 46 exists only in the newer query, hence the version
                                // check before reading it.
                                baselineModeFromTemplate = reader_output1.GetString(46);
                            }
                            if (baselineMode == "2")
                            {
                                if (baselineModeFromTemplate == "A")
                                    bm = "1";
                                else if (baselineModeFromTemplate == "R")
                                    bm = "0";
                            }
                            

                            // The resolved mode, not the requested one, is what gets sent.
                            bl.baselineMode = bm;

                            // Only mode "1" on a newer schema swaps in the ABS_BASELINE columns 47
                            // to 56. On the old schema "1" keeps the derived differences from
                            // columns 20 to 29. Modes "0" and an unresolved "2" keep the relative
                            // values.
                            if (bm == "1" && dbVersion != "01.03.00.00")
                            {
                                //Update: ABS VALUES
                                bl.dose = ConvertValueToDoubleOrNull(reader_output1.GetString(47));
                                bl.symmetry_axial = ConvertValueToDoubleOrNull(reader_output1.GetString(48));
                                bl.symmetry_trans = ConvertValueToDoubleOrNull(reader_output1.GetString(49));
                                bl.flatness = ConvertValueToDoubleOrNull(reader_output1.GetString(50));
                                if (radiationType == "photon")
                                {
                                    bl.xenergy = ConvertValueToDoubleOrNull(reader_output1.GetString(52));
                                }
                                else
                                {
                                    bl.xenergy = ConvertValueToDoubleOrNull(reader_output1.GetString(51));
                                }
                                bl.xsize = ConvertValueToDoubleOrNull(reader_output1.GetString(53));
                                bl.xshift = ConvertValueToDoubleOrNull(reader_output1.GetString(54));
                                bl.ysize = ConvertValueToDoubleOrNull(reader_output1.GetString(55));
                                bl.yshift = ConvertValueToDoubleOrNull(reader_output1.GetString(56));
                            }

                            // Action limits come from the template in columns 30 to 37. Action has
                            // a single fieldsize and a single fieldshift limit, not separate X and
                            // Y ones.
                            ac.dose = ConvertValueToDoubleOrNull(reader_output1.GetString(30));
                            ac.flatness = ConvertValueToDoubleOrNull(reader_output1.GetString(31));
                            ac.symmetry_axial = ConvertValueToDoubleOrNull(reader_output1.GetString(32));
                            ac.symmetry_trans = ConvertValueToDoubleOrNull(reader_output1.GetString(33));

                            if (radiationType == "photon")
                            {
                                ac.xenergy = ConvertValueToDoubleOrNull(reader_output1.GetString(35));
                            }
                            else
                            {
                                ac.xenergy = ConvertValueToDoubleOrNull(reader_output1.GetString(34));
                            }

                            ac.fieldsize = ConvertValueToDoubleOrNull(reader_output1.GetString(36));
                            ac.fieldshift = ConvertValueToDoubleOrNull(reader_output1.GetString(37));

                            limits.baseline = bl;
                            limits.action = ac;

                            // Warning limits exist only in the newer query; for the old schema
                            // limits.warning is never assigned.
                            if (dbVersion == "01.04.03.00" || dbVersion == "01.04.04.00")
                            {

                                warning.dose = ConvertValueToDoubleOrNull(reader_output1.GetString(38));
                                warning.flatness = ConvertValueToDoubleOrNull(reader_output1.GetString(39));
                                warning.symmetry_axial = ConvertValueToDoubleOrNull(reader_output1.GetString(40));
                                warning.symmetry_trans = ConvertValueToDoubleOrNull(reader_output1.GetString(41));

                                if (radiationType == "photon")
                                {
                                    warning.xenergy = ConvertValueToDoubleOrNull(reader_output1.GetString(43));
                                }
                                else
                                {
                                    warning.xenergy = ConvertValueToDoubleOrNull(reader_output1.GetString(42));
                                }

                                warning.fieldsize = ConvertValueToDoubleOrNull(reader_output1.GetString(44));
                                warning.fieldshift = ConvertValueToDoubleOrNull(reader_output1.GetString(45));
                                limits.warning = warning;
                            }

                            // data is serialized only after the try block, so when a later row
                            // throws, the catch returns and no partial list is sent.
                            obj.limits = limits;

                            data.templateObjects.Add(obj);
                        }
                    }

                    // When no row passed every check, only the error is sent and no results event
                    // goes out for this request.
                    if (!found_match)
                    {
                        sendError("No matching measurements found", "");
                        close();
                        return;
                    }else
                    {
                        SocketConsoleLog.Log("DQA3", logOutput);
                    }
                }
                else if (reader_output1 == null)
                {
                    sendError("Error while communicating with Daily QA3 database", "");
                    close();
                    return;
                }
            }
            catch (Exception e)
            {
                // Parse errors, null readers and other database failures all land here. They share
                // one message, and the exception text goes to the log.
                sendError("Error while fetching data from Daily QA3 database", e.ToString());
                close();
                return;
            }


            // The payload is serialized to a JSON string first, so "results" travels as a string
            // inside the emitted object and the receiver has to parse it again.
            jsonAnswer["results"] = JsonConvert.SerializeObject(data);

            // EmitAsync is not awaited, so close below runs right after the emit has been started.
            WebSocket.EmitAsync("EhDownloadDailyQA3", jsonAnswer);

            close();
        }


        /// <summary>
        /// Proton counterpart of DownloadMultiDailyQA3, for the newer schemas only. It uses the
        /// same day window, template matching and newest-row-per-template rule, and adds the 16
        /// detector count columns 46 to 61 in a Proton object. Baselines always come from the
        /// relative columns, and there is no baseline-mode parameter. Success is emitted as
        /// "EhDownloadProtonDQA3".
        /// </summary>
        public void DownloadProtonDQA3(string requestDateFilter, string radiationType)
        {
            PerfomResponse data = new PerfomResponse();

            try
            {
                if (!connect())
                    return;


                data.templateObjects = new List<TemplateObject>();

                Dictionary<string, int> templatesUsed = new Dictionary<string, int>();

                string measurementKey = "";
                string templateBeamType = "";
                string templateEnergyType = "";
                DateTime origin = new System.DateTime(1970, 1, 1, 0, 0, 0);
                DateTime start = origin.AddMilliseconds(long.Parse(requestDateFilter));

                DateTime reqDateStart = new System.DateTime(start.Year, start.Month, start.Day, 0, 0, 0);
                DateTime reqDateEnd = reqDateStart.AddDays(1);

                string templateKey = "";

                FbDataReader reader_output1;
                FbDataReader reader_output0 = executeDBCommand(" SELECT am.DB_VERSION FROM ATLAS_MASTER am ORDER BY am.DATETIME DESC;");

                string dbVersion = "";
                if (reader_output0 != null)
                {
                    reader_output0.Read();
                    dbVersion = reader_output0.GetString(0);
                }

                // As in the other download, a null reader from a failed query makes Read throw
                // into the outer catch. Progress here goes to the console rather than to
                // SocketConsoleLog.
                reader_output1 = executeDBCommand(" SELECT BEAMTYPE, BEAMENERGY, SET_KEY, TREE_NAME FROM DQA3_TEMPLATE WHERE ACTIVE_TEMPLATE = 'Y';");

                while (reader_output1.Read())
                {
                    templateBeamType = reader_output1.GetString(0).ToLower();
                    templateEnergyType = reader_output1.GetString(1);
                    templateKey = reader_output1.GetString(2);

                    if (templateBeamType == radiationType || (templateBeamType == "fff" && radiationType == "photon"))
                    {
                        measurementKey = templateBeamType + "_" + templateEnergyType;

                        Console.WriteLine("Found active energy template: " + measurementKey + ", Template key: " + templateKey + ", Label: " + reader_output1.GetString(3));

                        if (!templatesUsed.ContainsKey(templateKey))
                            templatesUsed.Add(templateKey, 0);
                    }
                }


                // Only the newer schemas are served. Unlike the other method's query, this one
                // leaves out BASELINE_MODE and the ABS_BASELINE columns, so from column 46 on it
                // holds the DQA3_DATA count columns.
                if (dbVersion == "01.04.03.00" || dbVersion == "01.04.04.00")
                {

                    reader_output1 = executeDBCommand(" SELECT dqat.DATETIME, dqat.RESULTS_DOSE, dqat.RESULTS_AXSYM, dqat.RESULTS_TRSYM, dqat.RESULTS_QAFLAT, " +
                        " dqat.RESULTS_XENERGY, dqat.RESULTS_EENERGY, dqat.RESULTS_XSIZE, dqat.RESULTS_XSHIFT, " +
                        " dqat.RESULTS_YSIZE, dqat.RESULTS_YSHIFT, dqad.TEMPERATURE, dqad.PRESSURE, dqatpl.BEAMTYPE, dqatpl.BEAMENERGY, " +
                        " dqat.SET_KEY, dqatpl.SSD, dqatpl.DOSERATE, dqatpl.COLLIMATORX, dqatpl.COLLIMATORY, " +
                        " dqat.REL_BASELINE_DOSE, dqat.REL_BASELINE_AXSYM, dqat.REL_BASELINE_TRSYM, dqat.REL_BASELINE_QAFLAT, " +
                        " dqat.REL_BASELINE_EENERGY, dqat.REL_BASELINE_XENERGY, dqat.REL_BASELINE_XSIZE, dqat.REL_BASELINE_XSHIFT, " +
                        " dqat.REL_BASELINE_YSIZE, dqat.REL_BASELINE_YSHIFT, " +
                        " dqatpl.CADOSE_LIM, dqatpl.QAFLAT_LIM, dqatpl.AXSYM_LIM, dqatpl.TRSYM_LIM, dqatpl.ENERGY_LIM, dqatpl.PENERGY_LIM, " +
                        " dqatpl.FSIZE_LIM, dqatpl.FSHIFT_LIM, " +
                        " dqatpl.CADOSE_WARN, dqatpl.QAFLAT_WARN, dqatpl.AXSYM_WARN, dqatpl.TRSYM_WARN, dqatpl.ENERGY_WARN, dqatpl.PENERGY_WARN, " +
                        " dqatpl.FSIZE_WARN, dqatpl.FSHIFT_WARN, " +
                        " dqad.C_COUNTS, dqad.E_BR_COUNTS, dqad.E_TL_COUNTS, dqad.E_BL_COUNTS, dqad.R1_COUNTS, dqad.R2_COUNTS, dqad.R3_COUNTS, " +
                        " dqad.L1_COUNTS, dqad.L2_COUNTS, dqad.L3_COUNTS, dqad.T1_COUNTS, dqad.T2_COUNTS, dqad.T3_COUNTS, " +
                        " dqad.B1_COUNTS, dqad.B2_COUNTS, dqad.B3_COUNTS " +
                        " FROM DQA3_TREND dqat INNER JOIN DQA3_DATA dqad ON (dqat.DATA_KEY = dqad.DATA_KEY) " +
                        " INNER JOIN DQA3_TEMPLATE dqatpl ON (dqat.SET_KEY = dqatpl.SET_KEY) WHERE dqat.DATETIME < '" + reqDateEnd.ToString("dd.MM.yyyy") + " 00:00:00' AND dqat.DATETIME >= '" + reqDateStart.ToString("dd.MM.yyyy") + " 00:00:00' " +
                        " AND dqat.FLAGS != 9 " +
                        " ORDER BY dqat.DATETIME DESC;");
                }else
                {
                    sendError("This database version is unfortunately not supported. Please contact technical support", "");
                    close();
                    return;
                }

                if (reader_output1 != null)
                {
                    bool found_match = false;
                    while (reader_output1.Read()) //Should get last known data for everything, and trend plot on everything.
                    {

                        // Same dose filter: rows with an empty or negative dose are skipped.
                        double? result_test = ConvertValueToDoubleOrNull(reader_output1.GetString(1));

                        if (result_test == null || result_test < 0)
                            continue;

                        templateBeamType = reader_output1.GetString(13).ToLower();
                        templateEnergyType = reader_output1.GetString(14);
                        templateKey = reader_output1.GetString(15);

                        if (templateBeamType == radiationType || (templateBeamType == "fff" && radiationType == "photon"))
                        {
                            // Same first-row-per-template rule as in DownloadMultiDailyQA3,
                            // relying on the newest-first order.
                            if (templatesUsed.ContainsKey(templateKey))
                            {
                                if (templatesUsed[templateKey] == 0)
                                    templatesUsed[templateKey] = 1;
                                else
                                    continue;
                            }
                            else
                            {
                                continue;
                            }

                            found_match = true;
                            Console.WriteLine("Measurement found for: " + templateBeamType + ", " + templateEnergyType + ". Date: " + reader_output1.GetString(0) + ", Template: " + templateKey);

                            TemplateObject obj = new TemplateObject();
                            obj.dose = ConvertValueToDoubleOrNull(reader_output1.GetString(1));
                            obj.symmetry_axial = ConvertValueToDoubleOrNull(reader_output1.GetString(2));
                            obj.symmetry_trans = ConvertValueToDoubleOrNull(reader_output1.GetString(3));
                            obj.flatness = ConvertValueToDoubleOrNull(reader_output1.GetString(4)); //flatness
                            obj.xenergy = ConvertValueToDoubleOrNull(reader_output1.GetString(5)); //xenergy, could be either of 5,6
                            obj.eenergy = ConvertValueToDoubleOrNull(reader_output1.GetString(6));
                            obj.xsize = ConvertValueToDoubleOrNull(reader_output1.GetString(7));
                            obj.xshift = ConvertValueToDoubleOrNull(reader_output1.GetString(8));
                            obj.ysize = ConvertValueToDoubleOrNull(reader_output1.GetString(9));
                            obj.yshift = ConvertValueToDoubleOrNull(reader_output1.GetString(10));
                            obj.temperature = ConvertValueToDoubleOrNull(reader_output1.GetString(11));
                            obj.pressure = ConvertValueToDoubleOrNull(reader_output1.GetString(12));
                            obj.beam_type = reader_output1.GetString(13).ToLower();
                            obj.beam_energy = ConvertValueToDouble(reader_output1.GetString(14));
                            obj.ssd = ConvertValueToDoubleOrNull(reader_output1.GetString(16));
                            obj.doserate = ConvertValueToDoubleOrNull(reader_output1.GetString(17));
                            obj.fieldsize = reader_output1.GetString(18) + "x" + reader_output1.GetString(19);
                            obj.beam_id = reader_output1.GetString(15);
                            obj.date = reader_output1.GetString(0);

                            Limits limits = new Limits();
                            Baseline bl = new Baseline();
                            DailyQA3.Action ac = new DailyQA3.Action();
                            Warning warning = new Warning();

                            // Baselines come only from the REL_BASELINE columns; this method has
                            // no absolute option.
                            bl.dose = ConvertValueToDoubleOrNull(reader_output1.GetString(20));
                            bl.symmetry_axial = ConvertValueToDoubleOrNull(reader_output1.GetString(21));
                            bl.symmetry_trans = ConvertValueToDoubleOrNull(reader_output1.GetString(22));
                            bl.flatness = ConvertValueToDoubleOrNull(reader_output1.GetString(23));
                            if (radiationType == "photon")
                            {
                                bl.xenergy = ConvertValueToDoubleOrNull(reader_output1.GetString(25));
                            }
                            else
                            {
                                bl.xenergy = ConvertValueToDoubleOrNull(reader_output1.GetString(24));
                            }
                            bl.xsize = ConvertValueToDoubleOrNull(reader_output1.GetString(26));
                            bl.xshift = ConvertValueToDoubleOrNull(reader_output1.GetString(27));
                            bl.ysize = ConvertValueToDoubleOrNull(reader_output1.GetString(28));
                            bl.yshift = ConvertValueToDoubleOrNull(reader_output1.GetString(29));

                            ac.dose = ConvertValueToDoubleOrNull(reader_output1.GetString(30));
                            ac.flatness = ConvertValueToDoubleOrNull(reader_output1.GetString(31));
                            ac.symmetry_axial = ConvertValueToDoubleOrNull(reader_output1.GetString(32));
                            ac.symmetry_trans = ConvertValueToDoubleOrNull(reader_output1.GetString(33));

                            if (radiationType == "photon")
                            {
                                ac.xenergy = ConvertValueToDoubleOrNull(reader_output1.GetString(35));
                            }
                            else
                            {
                                ac.xenergy = ConvertValueToDoubleOrNull(reader_output1.GetString(34));
                            }

                            ac.fieldsize = ConvertValueToDoubleOrNull(reader_output1.GetString(36));
                            ac.fieldshift = ConvertValueToDoubleOrNull(reader_output1.GetString(37));

                            limits.baseline = bl;
                            limits.action = ac;

                            if (dbVersion == "01.04.03.00" || dbVersion == "01.04.04.00")
                            {

                                warning.dose = ConvertValueToDoubleOrNull(reader_output1.GetString(38));
                                warning.flatness = ConvertValueToDoubleOrNull(reader_output1.GetString(39));
                                warning.symmetry_axial = ConvertValueToDoubleOrNull(reader_output1.GetString(40));
                                warning.symmetry_trans = ConvertValueToDoubleOrNull(reader_output1.GetString(41));

                                if (radiationType == "photon")
                                {
                                    warning.xenergy = ConvertValueToDoubleOrNull(reader_output1.GetString(43));
                                }
                                else
                                {
                                    warning.xenergy = ConvertValueToDoubleOrNull(reader_output1.GetString(42));
                                }

                                warning.fieldsize = ConvertValueToDoubleOrNull(reader_output1.GetString(44));
                                warning.fieldshift = ConvertValueToDoubleOrNull(reader_output1.GetString(45));
                                limits.warning = warning;
                            }

                            obj.limits = limits;

                            // Counts are read from columns 46 to 61 in the order of the SELECT
                            // list.
                            Proton proton = new Proton();

                            proton.cax = ConvertValueToDoubleOrNull(reader_output1.GetString(46));
                            proton.ebr = ConvertValueToDoubleOrNull(reader_output1.GetString(47));
                            proton.etl = ConvertValueToDoubleOrNull(reader_output1.GetString(48));
                            proton.ebl = ConvertValueToDoubleOrNull(reader_output1.GetString(49));
                            proton.r1 = ConvertValueToDoubleOrNull(reader_output1.GetString(50));
                            proton.r2 = ConvertValueToDoubleOrNull(reader_output1.GetString(51));
                            proton.r3 = ConvertValueToDoubleOrNull(reader_output1.GetString(52));
                            proton.l1 = ConvertValueToDoubleOrNull(reader_output1.GetString(53));
                            proton.l2 = ConvertValueToDoubleOrNull(reader_output1.GetString(54));
                            proton.l3 = ConvertValueToDoubleOrNull(reader_output1.GetString(55));
                            proton.t1 = ConvertValueToDoubleOrNull(reader_output1.GetString(56));
                            proton.t2 = ConvertValueToDoubleOrNull(reader_output1.GetString(57));
                            proton.t3 = ConvertValueToDoubleOrNull(reader_output1.GetString(58));
                            proton.b1 = ConvertValueToDoubleOrNull(reader_output1.GetString(59));
                            proton.b2 = ConvertValueToDoubleOrNull(reader_output1.GetString(60));
                            proton.b3 = ConvertValueToDoubleOrNull(reader_output1.GetString(61));

                            obj.proton = proton;

                            data.templateObjects.Add(obj);
                        }
                    }

                    // Unlike the other download, a successful run logs nothing beyond the per-row
                    // console lines.
                    if (!found_match)
                    {
                        sendError("No matching measurements found", "");
                        close();
                        return;
                    }
                }
                else if (reader_output1 == null)
                {
                    sendError("Error while communicating with Daily QA3 database", "");
                    close();
                    return;
                }
            }
            catch (Exception e)
            {
                sendError("Error while fetching data from Daily QA3 database", e.ToString());
                close();
                return;
            }


            // Same string-inside-object encoding as the other download.
            jsonAnswer["results"] = JsonConvert.SerializeObject(data);

            WebSocket.EmitAsync("EhDownloadProtonDQA3", jsonAnswer);

            close();

        }




        /// <summary>
        /// Lists every active template with the machine and room it belongs to, echoing variable
        /// back under "variable". The list is emitted as "EhGetAvailableTemplates" together with
        /// the database version.
        /// </summary>
        public void getAvailableTemplates(string variable)
        {
            jsonAnswer["variable"] = variable;

            JsonResponse data = new JsonResponse();
            data.errorCode = "";
            // errorCode is only ever set to an empty string here; errors travel through sendError
            // instead.
            data.templates = new List<Template>();
            try
            {
                if (!connect())
                    return;


                // The inner joins leave out any active template whose machine or room row is
                // missing.
                FbDataReader reader_output1 = executeDBCommand(" SELECT dqat.BEAMTYPE, dqat.BEAMENERGY, dqat.SET_KEY, dqat.TREE_NAME, r.TREE_NAME, dqam.TREE_NAME " +
                    " FROM DQA3_TEMPLATE dqat INNER JOIN DQA3_MACHINE dqam " +
                    " ON (dqat.MACH_KEY = dqam.MACH_KEY) INNER JOIN ROOM r ON " +
                    " (dqam.ROOM_KEY = r.ROOM_KEY) WHERE dqat.ACTIVE_TEMPLATE = 'Y';");

                while (reader_output1.Read())
                {
                    // The label is ordered machine, room, template: tree names A for the machine,
                    // B for the room and C for the template give "A - B - C".
                    string label = reader_output1.GetString(5) + " - " + reader_output1.GetString(4) + " - " + reader_output1.GetString(3);
                    Template template = new Template();
                    template.energyType = reader_output1.GetString(0).ToLower();
                    // An empty or unparsable BEAMENERGY becomes 0.
                    template.energyValue = ConvertValueToDouble(reader_output1.GetString(1));
                    template.templateKey = reader_output1.GetString(2);
                    template.label = label;
                    data.templates.Add(template);
                }

            }
            catch (Exception e)
            {
                // A null reader from a failed query also ends up here, because the Read call
                // throws.
                sendError("Error while fetching data from Daily QA3 database", e.ToString());
                WriteToLog("Error while fetching data from Daily QA3 database", e.ToString());
                close();
                return;
            }

            // Read while the connection is still open; an empty string means the version could not
            // be read.
            jsonAnswer["databaseVersion"] = getDatabaseVersion();

            jsonAnswer["results"] = JsonConvert.SerializeObject(data);

            WebSocket.EmitAsync("EhGetAvailableTemplates", jsonAnswer);

            close();
        }

        /// <summary>
        /// Reads the newest DB_VERSION over the already open connection. It returns an empty string
        /// when the query fails or anything throws, so it never throws itself.
        /// </summary>
        private string getDatabaseVersion()
        {
            try
            {
                FbDataReader reader_output0 = executeDBCommand(" SELECT am.DB_VERSION FROM ATLAS_MASTER am ORDER BY am.DATETIME DESC;");
                string dbVersion = "";
                if (reader_output0 != null)
                {
                    reader_output0.Read();
                    dbVersion = reader_output0.GetString(0);
                }
                return dbVersion;
            }
            catch(Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// When the database opens, emits "EhCheckDailyQA3Connection" with the dictionary's current
        /// keys. On failure connect has already sent "appError" and no success event goes out.
        /// </summary>
        public void CheckConnection()
        {
            if (connect())
            {
                WebSocket.EmitAsync("EhCheckDailyQA3Connection", jsonAnswer);
                close();
            }
        }

        /// <summary>
        /// Runs sqlCmd on the current dbConnection, which must already be open, and returns a
        /// reader positioned before the first row. Any exception is printed to the console and
        /// turned into null, so callers have to check for null.
        /// </summary>
        private FbDataReader executeDBCommand(string sqlCmd)
        {
            FbDataReader reader_output = null;
            try
            {
                FbCommand fb = new FbCommand(sqlCmd, dbConnection);
                reader_output = fb.ExecuteReader();
            }
            catch (Exception e)
            {
                Console.WriteLine("SQL Error. Message:");
                Console.WriteLine(e.Message);
                Console.WriteLine("");
                reader_output = null;
            }
            return reader_output;
        }

        /// <summary>
        /// Sets "error" in the shared dictionary, emits the whole dictionary as "appError", then
        /// logs msg with the exception text. The "error" key stays in the dictionary afterwards.
        /// </summary>
        private void sendError(string msg, string exception)
        {
            jsonAnswer["error"] = msg;

            WebSocket.EmitAsync("appError", jsonAnswer);

            WriteToLog(msg, exception);
        }


        /// <summary>
        /// Appends one line of the form "[UTC time as yyyy-MM-ddTHH:mm:ssZ] msg.exception" to
        /// log.txt and mirrors "msg.exception" to SocketConsoleLog. With an empty exception the
        /// line ends in a bare period, as in "Connection to database closed.". Any failure here is
        /// only printed to the console.
        /// </summary>
        private void WriteToLog(string msg, string exception)
        {
            try
            {
                string ts = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                sb.AppendLine(ts + msg + "." + exception);

                // Writes everything buffered in sb. If this throws, sb is not cleared, so the line
                // is written again with the next call.
                System.IO.File.AppendAllText(ProjectFilePath + "log.txt", sb.ToString());
                sb.Clear();
                SocketConsoleLog.Log("DQA3", msg + "." + exception);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while appending to log file. " + e.ToString());
            }
        }

        /// <summary>
        /// Parses with the current culture and NumberStyles.Any. When TryParse fails, value is 0,
        /// so null, empty and unparsable text all give 0. The decimal separator follows the
        /// machine's regional settings, so the same text can parse differently on another machine.
        /// </summary>
        private double ConvertValueToDouble(string data)
        {
            double value;
            double.TryParse(data, NumberStyles.Any, CultureInfo.CurrentCulture, out value);
            return value;
        }

        /// <summary>
        /// Works like ConvertValueToDouble, except that null or empty text gives null. Non-empty
        /// text that does not parse still gives 0, not null: "abc" returns 0 and "" returns null.
        /// </summary>
        private double? ConvertValueToDoubleOrNull(string data)
        {
            if (string.IsNullOrEmpty(data))
                return null;

            double value;
            double.TryParse(data, NumberStyles.Any, CultureInfo.CurrentCulture, out value);
            return value;
        }


    }



#pragma warning restore CS1591
}
