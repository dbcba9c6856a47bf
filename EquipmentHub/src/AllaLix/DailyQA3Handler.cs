/*
 * Answers Daily QA3 requests that arrive over a Socket.IO connection by reading a Firebird
 * database and sending the results back as JSON events. Each public request method opens its own
 * connection through connect and runs its SQL through executeDBCommand. It maps the reader columns
 * into the DailyQA3 model objects, serialises them into jsonAnswer and emits a named event before
 * calling close. Failures go through sendError, which emits "appError" with the same jsonAnswer
 * dictionary and writes a log line through WriteToLog. The state shared by all methods is the
 * current FbConnection, the jsonAnswer dictionary that carries the socket id, and a StringBuilder
 * used only for log lines.
 */
using Newtonsoft.Json.Linq;
using SocketIOClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AllaLix.DailyQA3;
using Newtonsoft.Json;
using FirebirdSql.Data.FirebirdClient;
using System.Data.Common;

namespace AllaLix
{
    /// <summary>
    /// One instance serves one socket id. Keys written into jsonAnswer by one request stay there
    /// for any later request on the same instance, so an "error" key set earlier is still present
    /// in a later successful emit.
    /// </summary>
    class DailyQA3Handler
    {
        /// <summary>
        /// Built once in the constructor from the five settings. Later changes to the public
        /// properties do not reach it, so connect keeps using the values that were present at
        /// construction.
        /// </summary>
        private string connectionString;

        /// <summary>
        /// These five properties are copied from the constructor arguments and are read only while
        /// connectionString is built.
        /// </summary>
        public string DBUser { get; set; }
        public string DBPassword { get; set; }
        public string Database { get; set; }
        public string DataSource { get; set; }
        public string ServerType { get; set; }

        /// <summary>
        /// Replaced by a new FbConnection on every connect call. It stays null until the first
        /// call, and close checks for that.
        /// </summary>
        private FbConnection dbConnection = null;
        /// <summary>
        /// The payload for every emit, error events included. The constructor stores the socket id
        /// under "socket" so each event carries the id of its requester, and each request adds its
        /// own keys such as "results", "variable" or "databaseVersion".
        /// </summary>
        private Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        /// <summary>
        /// Every emit calls this client directly, so it must be non-null for any request method to
        /// complete.
        /// </summary>
        private SocketIO WebSocket = null;
        /// <summary>
        /// Scratch buffer for WriteToLog. It is cleared after each line, so it holds at most one
        /// pending line between calls.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// The application's base directory, captured when the handler is created.
        /// </summary>
        private string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Stores the settings and the socket, records socketId in jsonAnswer, fills defaults for
        /// empty settings and builds connectionString. No database work happens until connect is
        /// called.
        /// </summary>
        public DailyQA3Handler(string dbUser, string dbPassword, string database, string dataSource, string serverType, 
            SocketIO socket, string socketId)
        {
            this.DBUser = dbUser;
            this.DBPassword = dbPassword;
            this.Database = database;
            this.DataSource = dataSource;
            this.ServerType = serverType;
            this.WebSocket = socket;

            jsonAnswer["socket"] = socketId;

            // An empty string is replaced by a default here. A null argument is not, and its key is
            // left out of the connection string.
            if (this.Database == "") { this.Database = "SNCData"; }
            if (this.DataSource == "") { this.DataSource = "localhost"; }
            if (this.ServerType == "") { this.ServerType = "0"; }

            // The builder quotes the values, so a ';' inside one of them stays part of that value.
            this.connectionString = new FbConnectionStringBuilder { UserID = DBUser, Password = DBPassword, Database = Database, DataSource = DataSource, ["ServerType"] = ServerType }.ConnectionString;
        }

        /// <summary>
        /// Opens a fresh connection from connectionString and returns true. On failure it emits
        /// "appError" with the exception text and returns false. dbConnection then still refers to
        /// the unopened object, so a later close calls Close on it.
        /// </summary>
        public bool connect()
        {
            this.dbConnection = new FbConnection(connectionString);

            try
            {
                // Any exception from Open lands in the single catch below, whether the cause is
                // credentials, host or database path.
                this.dbConnection.Open();
                SocketConsoleLog.Log("DQA3", "Firebird database connected");
            }
            catch (Exception ex)
            {
                sendError("Unable to connect to database", ex.ToString());
                return false;
            }

            return true;

        }

        /// <summary>
        /// Closes the current connection if connect has created one, and logs either the close or
        /// the exception. It never throws, so the request methods call it on their exit paths
        /// without their own handling.
        /// </summary>
        public void close()
        {
            try
            {
                if (this.dbConnection != null)
                {
                    this.dbConnection.Close();
                    // WriteToLog is given an empty exception text, so the logged line ends with
                    // "closed.".
                    WriteToLog("Connection to database closed", "");
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error closing DailyQA3 db");
                WriteToLog("Error closing DailyQA3 db", ex.ToString());
            }
        }

        /// <summary>
        /// Download Daily QA3 for photons or electrons 
        /// </summary>
        public void DownloadMultiDailyQA3(string requestDateFilter, string radiationType, string baselineMode)
        {
            // Runs the whole request in order. It connects, reads the database version, collects
            // the active templates matching radiationType, queries the day's trend rows in that
            // version's column layout, keeps the newest usable row per template and emits
            // "EhDownloadDailyQA3". Every failure branch sends one "appError" and closes before
            // returning, and only the success path reaches the emit.
            PerfomResponse response = new PerfomResponse();
            

            try
            {
                // A failed connect has already sent its error and opened nothing, so the method
                // returns without calling close.
                if (!this.connect()) { return; }

                response.templateObjects = new List<TemplateObject>();

                // Maps each matching active template's SET_KEY to 0 until a measurement for it has
                // been taken, then to 1. Trend rows whose key never entered this map are skipped.
                Dictionary<string, int> dict = new Dictionary<string, int>();
                // energyType, energyValue and energyName are reused by both loops below and only
                // hold values for the row being read.
                string energyName = "";
                string energyType = "";
                string energyValue = "";
                // Collects one note per accepted measurement and is written to the console log
                // once at the end.
                string statusMessage = "";

                // Convert request date to DateTime object
                DateTime requestDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0).AddMilliseconds(long.Parse(requestDateFilter));
                // Get start of the date
                DateTime startOfDay = new DateTime(requestDateTime.Year, requestDateTime.Month, requestDateTime.Day, 0, 0, 0);
                // Get end of the date
                DateTime endOfDay = startOfDay.AddDays(1);

                // The dates above come from requestDateFilter, read with long.Parse as
                // milliseconds since the Unix epoch. A null or non-numeric value throws there, and
                // the outer catch reports it as a fetch error.
                string setKey = "";


                // Find version of database					

                FbDataReader readerDbVersion = executeDBCommand(" SELECT am.DB_VERSION FROM ATLAS_MASTER am ORDER BY am.DATETIME DESC;");

                // If the version query fails, database_version stays "", and the version branch
                // further down treats that as unsupported and ends the request.
                string database_version = "";
                if (readerDbVersion != null)
                {
                    // The query orders by DATETIME descending, so the one row read here is the
                    // newest ATLAS_MASTER entry's version.
                    readerDbVersion.Read();
                    database_version = readerDbVersion.GetString(0);
                }
                // Find the active templates
                FbDataReader readerTemplate = executeDBCommand(" SELECT BEAMTYPE, BEAMENERGY, SET_KEY, TREE_NAME FROM DQA3_TEMPLATE WHERE ACTIVE_TEMPLATE = 'Y';");

                string activeTemplateAndLabel = "";
                // BEAMTYPE is lower-cased but radiationType is compared as given, so only a
                // lower-case radiationType can match. A template whose type is "fff" is also
                // accepted when radiationType is "photon". A SET_KEY appearing twice is added to
                // dict once.
                while (readerTemplate.Read())
                {
                    energyType = readerTemplate.GetString(0).ToLower();
                    energyValue = readerTemplate.GetString(1);
                    setKey = readerTemplate.GetString(2);
                    string label = readerTemplate.GetString(3);

                    // With radiationType "photon", a template with BEAMTYPE "PHOTON" or "FFF" is
                    // accepted. With any other radiationType, only templates whose lower-cased
                    // type equals it exactly are accepted.
                    if (energyType == radiationType || (energyType == "fff" && radiationType == "photon"))
                    {
                        energyName = energyType + "_" + energyValue;
                        activeTemplateAndLabel += "(Found active energy template: " + energyName +
                            ", Template key: " + setKey +
                            ", Label: " + label + ") ";

                        if (!dict.ContainsKey(setKey))
                        {
                            dict.Add(setKey, 0);
                        }
                    }
                }
                // This only logs. An empty template set does not end the request here; the "No
                // matching measurements found" branch does later.
                if (activeTemplateAndLabel == "")
                {
                    SocketConsoleLog.Log("DQA3", "No active energy templates found");
                }
                else
                {
                    SocketConsoleLog.Log("DQA3", activeTemplateAndLabel);
                }

                if (database_version == "01.03.00.00")
                {
                    // The date filter is half-open: from the requested day's midnight inclusive to
                    // the next midnight exclusive. For requestDateFilter 90000000 (25 hours), the
                    // start is midnight one day after the epoch and the end is two days after.
                    // Both are written as dd.MM.yyyy followed by a literal 00:00:00 inside the SQL
                    // text. Rows come newest first, which the per-template selection below depends
                    // on.
                    readerDbVersion = executeDBCommand(" SELECT dqat.DATETIME, dqat.AB_DOSE, dqat.AB_AXIALSYM, dqat.AB_TRSYM, dqat.AB_QAFLAT, " +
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
                        " INNER JOIN DQA3_TEMPLATE dqatpl ON (dqat.SET_KEY = dqatpl.SET_KEY) WHERE dqat.DATETIME >= '" + startOfDay.ToString("dd.MM.yyyy") + " 00:00:00' AND dqat.DATETIME < '" + endOfDay.ToString("dd.MM.yyyy") + " 00:00:00' " +
                        " ORDER BY dqat.DATETIME DESC;");
                }
                else if (database_version == "01.04.03.00" || database_version == "01.04.04.00")
                {
                    readerDbVersion = executeDBCommand(" SELECT dqat.DATETIME, dqat.RESULTS_DOSE, dqat.RESULTS_AXSYM, dqat.RESULTS_TRSYM, dqat.RESULTS_QAFLAT, " +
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
                        " INNER JOIN DQA3_TEMPLATE dqatpl ON (dqat.SET_KEY = dqatpl.SET_KEY) WHERE dqat.DATETIME >= '" + startOfDay.ToString("dd.MM.yyyy") + " 00:00:00' AND dqat.DATETIME < '" + endOfDay.ToString("dd.MM.yyyy") + " 00:00:00' " +
                        " AND dqat.FLAGS != 9 " +
                        " ORDER BY dqat.DATETIME DESC;");

                }
                else{
                    // Sends the error, closes and returns without emitting "EhDownloadDailyQA3".
                    this.sendError("This database version is unfortunately not supported. Please contact technical support", "");
                    this.close();
                    return;
                }
                

                statusMessage = "";
                // readerDbVersion now holds the trend query's reader, or null if executeDBCommand
                // caught an exception.
                if (readerDbVersion != null)
                {
                    // Set only when a row passes every filter, and checked after the loop to tell
                    // an empty day from a successful one.
                    bool anyMatchingMeasurements = false;

                    // Iterate over the daily QA entries
                    while (readerDbVersion.Read())
                    {
                        // Column 1 is the dose result. An empty value gives null and the row is
                        // skipped, and a negative value is skipped too. Text that fails to parse
                        // becomes 0 and the row is kept. For example, "" and "-0.5" are dropped
                        // and "1.02" is used.
                        double? checkValue = ConvertValueToDoubleOrNull(readerDbVersion.GetString(1));
                        if (checkValue == null || checkValue < 0)
                        {
                            // ignore measurement where dose is missing or negative
                            continue;
                        }

                        // Columns 13–15 are BEAMTYPE, BEAMENERGY and SET_KEY from the joined
                        // template.
                        energyType = readerDbVersion.GetString(13).ToLower();
                        energyValue = readerDbVersion.GetString(14);
                        setKey = readerDbVersion.GetString(15);

                        // Applies the same type rule as the template loop, so a row is only
                        // considered if a template of that type could have entered dict.
                        if (energyType == radiationType || (energyType == "fff" && radiationType == "photon"))
                        {
                            // This template is in our list of active templates
                            if (dict.ContainsKey(setKey))
                            {
                                // Rows arrive newest first, so the first accepted row for a key is
                                // its latest measurement of the day. With rows for key K at 09:00
                                // and 07:00, the 09:00 row sets dict[K] to 1 and the 07:00 row
                                // then skips.
                                if (dict[setKey] == 0)
                                {
                                    // Add to dictionary so the latest measurement for this template is found
                                    dict[setKey] = 1;
                                }
                                else
                                {
                                    // ignore measurement
                                    continue;
                                }

                            }
                            else
                            {
                                // ignore and go to next iteration
                                continue;
                            }
                            // Reaching here means the row is the newest usable one for an active,
                            // matching template.
                            anyMatchingMeasurements = true;
            
                            statusMessage += "(Measurement found for: " + energyType + ", " + energyValue + ". " +
                                "Date: " + readerDbVersion.GetString(0) + ", " +
                                "Template: " + setKey + ") ";

                            // Fills the measured values from columns 0–19. Column 15 (SET_KEY)
                            // becomes beam_id. beam_energy goes through ConvertValueToDouble, so
                            // an empty energy gives 0 rather than null, unlike the other numeric
                            // fields.
                            TemplateObject templateObject = new TemplateObject();

                            templateObject.dose = ConvertValueToDoubleOrNull(readerDbVersion.GetString(1));
                            templateObject.symmetry_axial = ConvertValueToDoubleOrNull(readerDbVersion.GetString(2));
                            templateObject.symmetry_trans = ConvertValueToDoubleOrNull(readerDbVersion.GetString(3));
                            templateObject.flatness = ConvertValueToDoubleOrNull(readerDbVersion.GetString(4));
                            templateObject.xenergy = ConvertValueToDoubleOrNull(readerDbVersion.GetString(5));
                            templateObject.eenergy = ConvertValueToDoubleOrNull(readerDbVersion.GetString(6));
                            templateObject.xsize = ConvertValueToDoubleOrNull(readerDbVersion.GetString(7));
                            templateObject.xshift = ConvertValueToDoubleOrNull(readerDbVersion.GetString(8));
                            templateObject.ysize = ConvertValueToDoubleOrNull(readerDbVersion.GetString(9));
                            templateObject.yshift = ConvertValueToDoubleOrNull(readerDbVersion.GetString(10));
                            templateObject.temperature = ConvertValueToDoubleOrNull(readerDbVersion.GetString(11));
                            templateObject.pressure = ConvertValueToDoubleOrNull(readerDbVersion.GetString(12));
                            templateObject.beam_type = readerDbVersion.GetString(13).ToLower();
                            templateObject.beam_energy = ConvertValueToDouble(readerDbVersion.GetString(14));
                            templateObject.ssd = ConvertValueToDoubleOrNull(readerDbVersion.GetString(16));
                            templateObject.doserate = ConvertValueToDoubleOrNull(readerDbVersion.GetString(17));
                            // Joins collimator X and Y with "x", so values "10" and "15" give
                            // "10x15".
                            templateObject.fieldsize = readerDbVersion.GetString(18) + "x" + readerDbVersion.GetString(19);
                            templateObject.beam_id = readerDbVersion.GetString(15);
                            templateObject.date = readerDbVersion.GetString(0);


                            // Limits and warnings
                            Limits limits = new Limits();
                            // These four objects are built for every accepted row and attached
                            // under limits. warning is attached only when its columns exist in the
                            // layout.
                            Baseline baseline = new Baseline();
                            DailyQA3.Action action = new DailyQA3.Action();
                            Warning warning = new Warning();

                            // Baseline
                            baseline.dose = ConvertValueToDoubleOrNull(readerDbVersion.GetString(20));
                            baseline.symmetry_axial = ConvertValueToDoubleOrNull(readerDbVersion.GetString(21));
                            baseline.symmetry_trans = ConvertValueToDoubleOrNull(readerDbVersion.GetString(22));
                            baseline.flatness = ConvertValueToDoubleOrNull(readerDbVersion.GetString(23));
                            // For photons, column 25 is used, which is the X energy baseline in
                            // 01.04 and the PENERGY difference in 01.03. For other types, column
                            // 24 is used, which is the E energy baseline or the ENERGY difference.
                            // Both land in baseline.xenergy.
                            if (radiationType == "photon")
                            {
                                baseline.xenergy = ConvertValueToDoubleOrNull(readerDbVersion.GetString(25));
                            } else
                            {
                                baseline.xenergy = ConvertValueToDoubleOrNull(readerDbVersion.GetString(24));
                            }
                            baseline.xsize = ConvertValueToDoubleOrNull(readerDbVersion.GetString(26));
                            baseline.xshift = ConvertValueToDoubleOrNull(readerDbVersion.GetString(27));
                            baseline.ysize = ConvertValueToDoubleOrNull(readerDbVersion.GetString(28));
                            baseline.yshift = ConvertValueToDoubleOrNull(readerDbVersion.GetString(29));

                            string baselineModeTemplateSetting = baselineMode;
                            string baselineModeMeasurementDone = "";
                            if (database_version == "01.03.00.00")
                            {
                                // The older layout has no BASELINE_MODE column, so
                                // baselineModeMeasurementDone stays "" and mode "2" is not refined
                                // below.
                                baselineModeTemplateSetting = "1";

                            } else
                            {
                                // Column 46 exists only in the 01.04 layout and holds the
                                // template's BASELINE_MODE.
                                baselineModeMeasurementDone = readerDbVersion.GetString(46);
                            }

                            // With the caller's "2", a row value of "A" gives "1" and "R" gives
                            // "0". Any other row value leaves "2". A caller value of "0" or "1" is
                            // kept whatever the row says.
                            if (baselineMode == "2")
                            {
                                if (baselineModeMeasurementDone == "A")
                                {
                                    baselineModeTemplateSetting = "1";
                                } else if (baselineModeMeasurementDone == "R")
                                {
                                    baselineModeTemplateSetting = "0";
                                }
                            }


                            // The resolved mode is sent with the baseline so the receiver knows
                            // which set of values it holds.
                            baseline.baselineMode = baselineModeTemplateSetting;

                            if (baselineModeTemplateSetting == "1" && database_version != "01.03.00.00")
                            {
                                baseline.dose = ConvertValueToDoubleOrNull(readerDbVersion.GetString(47));
                                baseline.symmetry_axial = ConvertValueToDoubleOrNull(readerDbVersion.GetString(48));
                                baseline.symmetry_trans = ConvertValueToDoubleOrNull(readerDbVersion.GetString(49));
                                baseline.flatness = ConvertValueToDoubleOrNull(readerDbVersion.GetString(50));
                                // Same photon rule as above: column 52 is the absolute X energy
                                // baseline and column 51 the absolute E energy baseline.
                                if (radiationType == "photon")
                                {
                                    baseline.xenergy = ConvertValueToDoubleOrNull(readerDbVersion.GetString(52));
                                }
                                else
                                {
                                    baseline.xenergy = ConvertValueToDoubleOrNull(readerDbVersion.GetString(51));
                                }
                                baseline.xsize = ConvertValueToDoubleOrNull(readerDbVersion.GetString(53));
                                baseline.xshift = ConvertValueToDoubleOrNull(readerDbVersion.GetString(54));
                                baseline.ysize = ConvertValueToDoubleOrNull(readerDbVersion.GetString(55));
                                baseline.yshift = ConvertValueToDoubleOrNull(readerDbVersion.GetString(56));
                            }


                            // Action

                            action.dose = ConvertValueToDoubleOrNull(readerDbVersion.GetString(30));
                            // Columns 30–37 are the template's action limits. Field size and field
                            // shift each have one limit shared by the X and Y axes.
                            action.flatness = ConvertValueToDoubleOrNull(readerDbVersion.GetString(31));
                            action.symmetry_axial = ConvertValueToDoubleOrNull(readerDbVersion.GetString(32));
                            action.symmetry_trans = ConvertValueToDoubleOrNull(readerDbVersion.GetString(33));
                            // Photons take PENERGY_LIM (35) and other types ENERGY_LIM (34),
                            // stored in action.xenergy.
                            if (radiationType == "photon")
                            {
                                action.xenergy = ConvertValueToDoubleOrNull(readerDbVersion.GetString(35));
                            } else
                            {
                                action.xenergy = ConvertValueToDoubleOrNull(readerDbVersion.GetString(34));
                            }
                            action.fieldsize = ConvertValueToDoubleOrNull(readerDbVersion.GetString(36));
                            action.fieldshift = ConvertValueToDoubleOrNull(readerDbVersion.GetString(37));



                            // Baseline and action are always attached. Warning depends on the
                            // version check below.
                            limits.baseline = baseline;
                            limits.action = action;

                            // Warning
                            if (database_version == "01.04.03.00" || database_version == "01.04.04.00")
                            {
                                warning.dose = ConvertValueToDoubleOrNull(readerDbVersion.GetString(38));
                                warning.flatness = ConvertValueToDoubleOrNull(readerDbVersion.GetString(39));
                                warning.symmetry_axial = ConvertValueToDoubleOrNull(readerDbVersion.GetString(40));
                                warning.symmetry_trans = ConvertValueToDoubleOrNull(readerDbVersion.GetString(41));
                                if (radiationType == "photon")
                                {
                                    // Photons take PENERGY_WARN (43) and other types ENERGY_WARN
                                    // (42).
                                    warning.xenergy = ConvertValueToDoubleOrNull(readerDbVersion.GetString(43));
                                }
                                else
                                {
                                    warning.xenergy = ConvertValueToDoubleOrNull(readerDbVersion.GetString(42));
                                }
                                warning.fieldsize = ConvertValueToDoubleOrNull(readerDbVersion.GetString(44));
                                warning.fieldshift = ConvertValueToDoubleOrNull(readerDbVersion.GetString(45));

                                limits.warning = warning;
                            }

                            // The completed limits go onto the template object before it is added
                            // to the response.
                            templateObject.limits = limits;

                            // Each template contributes at most one object, in newest-first row
                            // order.
                            response.templateObjects.Add(templateObject);
                        }
                    }

                    // Every row was filtered out, or the day had none. The error is sent instead
                    // of an empty result.
                    if (!anyMatchingMeasurements)
                    {
                        this.sendError("No matching measurements found", "");
                        this.close();
                        return;
                    }


                    // Logs the accumulated notes in one line only on success.
                    SocketConsoleLog.Log("DQA3", statusMessage);
                }
                else if (readerDbVersion == null)
                {
                    // Reached when the trend query failed inside executeDBCommand, which caught
                    // the exception and returned null.
                    sendError("Error while communicating with Daily QA3 database", "");
                    this.close();
                    return;
                }

            }
            catch (Exception ex)
            {
                // Catches any exception in the block, such as a bad requestDateFilter, a null
                // template reader or a column read failure, and reports it with its full text
                // before closing.
                sendError("Error while fetching data from Daily QA3 database", ex.ToString());
                this.close();
                return;
            }

            // The response is serialised to a JSON string and stored as a string value, so
            // "results" arrives as text nested inside the emitted object.
            jsonAnswer["results"] = JsonConvert.SerializeObject(response);

            // The returned task is not awaited, so close runs without waiting for the send to
            // finish.
            this.WebSocket.EmitAsync("EhDownloadDailyQA3", jsonAnswer);

            this.close();
            return;

        }

        /// <summary>
        /// Download proton Daily QA3
        /// </summary>
        public void DownloadProtonDQA3(string requestDateFilter, string radiationType)
        {
            PerfomResponse response = new PerfomResponse();

            try
            {
                
                // A failed connect has already sent "appError", so the method returns without
                // close.
                if (!this.connect()) { return; }
                response.templateObjects = new List<TemplateObject>();

                // Same per-template marker as in the other download: 0 while untaken, 1 once the
                // newest row for that key has been used.
                Dictionary<string, int> dict = new Dictionary<string, int>();
                string energyName = "";
                string energyType = "";
                string energyValue = "";

                // Convert request date to DateTime object
                DateTime requestDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0).AddMilliseconds(long.Parse(requestDateFilter));
                // Get start of the date
                DateTime startOfDay = new DateTime(requestDateTime.Year, requestDateTime.Month, requestDateTime.Day, 0, 0, 0);
                // Get end of the date
                DateTime endOfDay = startOfDay.AddDays(1);

                string setKey = "";


                // Find version of database					

                FbDataReader readerDbVersion = executeDBCommand(" SELECT am.DB_VERSION FROM ATLAS_MASTER am ORDER BY am.DATETIME DESC;");

                // If the version query fails, the version stays "" and the request ends below as
                // unsupported.
                string database_version = "";
                if (readerDbVersion != null)
                {
                    readerDbVersion.Read();
                    database_version = readerDbVersion.GetString(0);
                }
                // Find the active templates
                FbDataReader readerTemplate = executeDBCommand(" SELECT BEAMTYPE, BEAMENERGY, SET_KEY, TREE_NAME FROM DQA3_TEMPLATE WHERE ACTIVE_TEMPLATE = 'Y';");


                // Only templates whose lower-cased BEAMTYPE equals radiationType enter dict. The
                // "fff" rule applies only when radiationType is "photon".
                while (readerTemplate.Read())
                {
                    energyType = readerTemplate.GetString(0).ToLower();
                    energyValue = readerTemplate.GetString(1);
                    setKey = readerTemplate.GetString(2);
                    string label = readerTemplate.GetString(3);

                    if (energyType == radiationType || (energyType == "fff" && radiationType == "photon"))
                    {
                        energyName = energyType + "_" + energyValue;
                        // Console output only; nothing here reaches the socket.
                        Console.WriteLine("Found active energy template: " + energyName +
                            ", Template key: " + setKey +
                            ", Label: " + label);

                        if (!dict.ContainsKey(setKey))
                        {
                            dict.Add(setKey, 0);
                        }
                    }
                }

                // Returns 62 columns. Positions 0–45 match the newer multi-energy layout, and
                // 46–61 are the sixteen count columns from DQA3_DATA. There is no BASELINE_MODE or
                // absolute baseline column, so the positions do not match the other method's
                // 46–56.
                if (database_version == "01.04.03.00" || database_version == "01.04.04.00")
                {
                    readerDbVersion = executeDBCommand(" SELECT dqat.DATETIME, dqat.RESULTS_DOSE, dqat.RESULTS_AXSYM, dqat.RESULTS_TRSYM, dqat.RESULTS_QAFLAT, " +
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
                        " INNER JOIN DQA3_TEMPLATE dqatpl ON (dqat.SET_KEY = dqatpl.SET_KEY) WHERE dqat.DATETIME >= '" + startOfDay.ToString("dd.MM.yyyy") + " 00:00:00' AND dqat.DATETIME < '" + endOfDay.ToString("dd.MM.yyyy") + " 00:00:00' " +
                        " AND dqat.FLAGS != 9 " +
                        " ORDER BY dqat.DATETIME DESC;");

                }
                else {
                    this.sendError("This database version is unfortunately not supported. Please contact technical support", "");
                    this.close();
                    return;
                }


                // Holds the trend query's reader, or null if executeDBCommand caught an exception.
                if (readerDbVersion != null)
                {
                    bool anyMatchingMeasurements = false;

                    // Iterate over the daily QA entries
                    while (readerDbVersion.Read())
                    {
                        // Rows with an empty or negative dose in column 1 are skipped. Unparseable
                        // text becomes 0 and is kept.
                        double? checkValue = ConvertValueToDoubleOrNull(readerDbVersion.GetString(1));
                        if (checkValue == null || checkValue < 0)
                        {
                            // ignore measurement where dose is missing or negative
                            continue;
                        }

                        energyType = readerDbVersion.GetString(13).ToLower();
                        energyValue = readerDbVersion.GetString(14);
                        setKey = readerDbVersion.GetString(15);

                        if (energyType == radiationType || (energyType == "fff" && radiationType == "photon"))
                        {
                            // This template is in our list of active templates
                            if (dict.ContainsKey(setKey))
                            {
                                // Newest-first order makes the first accepted row per key the
                                // latest of the day; later rows for that key are skipped.
                                if (dict[setKey] == 0)
                                {
                                    // Add to dictionary so the latest measurement for this template is found
                                    dict[setKey] = 1;
                                } else
                                {
                                    // ignore measurement
                                    continue;
                                }
                                
                            }
                            else
                            {
                                // ignore and go to next iteration
                                continue;
                            }

                            // Marks that at least one row passed the filters, so the empty-result
                            // error is not sent.
                            anyMatchingMeasurements = true;
                            // Debug
                            Console.WriteLine("Measurement found for: " + energyType + ", " + energyValue + ". " +
                                "Date: " + readerDbVersion.GetString(0) + ", " +
                                "Template: " + setKey);



                            // Same column mapping for 0–19 as the multi-energy download.
                            // beam_energy is 0 when empty, and the other fields are null.
                            TemplateObject templateObject = new TemplateObject();

                            templateObject.dose = ConvertValueToDoubleOrNull(readerDbVersion.GetString(1));
                            templateObject.symmetry_axial = ConvertValueToDoubleOrNull(readerDbVersion.GetString(2));
                            templateObject.symmetry_trans = ConvertValueToDoubleOrNull(readerDbVersion.GetString(3));
                            templateObject.flatness = ConvertValueToDoubleOrNull(readerDbVersion.GetString(4));
                            templateObject.xenergy = ConvertValueToDoubleOrNull(readerDbVersion.GetString(5));
                            templateObject.eenergy = ConvertValueToDoubleOrNull(readerDbVersion.GetString(6));
                            templateObject.xsize = ConvertValueToDoubleOrNull(readerDbVersion.GetString(7));
                            templateObject.xshift = ConvertValueToDoubleOrNull(readerDbVersion.GetString(8));
                            templateObject.ysize = ConvertValueToDoubleOrNull(readerDbVersion.GetString(9));
                            templateObject.yshift = ConvertValueToDoubleOrNull(readerDbVersion.GetString(10));
                            templateObject.temperature = ConvertValueToDoubleOrNull(readerDbVersion.GetString(11));
                            templateObject.pressure = ConvertValueToDoubleOrNull(readerDbVersion.GetString(12));
                            templateObject.beam_type = readerDbVersion.GetString(13).ToLower();
                            templateObject.beam_energy = ConvertValueToDouble(readerDbVersion.GetString(14));
                            templateObject.ssd = ConvertValueToDoubleOrNull(readerDbVersion.GetString(16));
                            templateObject.doserate = ConvertValueToDoubleOrNull(readerDbVersion.GetString(17));
                            templateObject.fieldsize = readerDbVersion.GetString(18) + "x" + readerDbVersion.GetString(19);
                            templateObject.beam_id = readerDbVersion.GetString(15);
                            templateObject.date = readerDbVersion.GetString(0);


                            // Limits and warnings
                            Limits limits = new Limits();
                            // The warning object is only attached when its version check passes.
                            Baseline baseline = new Baseline();
                            DailyQA3.Action action = new DailyQA3.Action();
                            Warning warning = new Warning();

                            // Baseline
                            baseline.dose = ConvertValueToDoubleOrNull(readerDbVersion.GetString(20));
                            baseline.symmetry_axial = ConvertValueToDoubleOrNull(readerDbVersion.GetString(21));
                            baseline.symmetry_trans = ConvertValueToDoubleOrNull(readerDbVersion.GetString(22));
                            baseline.flatness = ConvertValueToDoubleOrNull(readerDbVersion.GetString(23));
                            // Photons use column 25 and other types column 24 for
                            // baseline.xenergy. No baseline-mode switch follows, so the relative
                            // values are always sent.
                            if (radiationType == "photon")
                            {
                                baseline.xenergy = ConvertValueToDoubleOrNull(readerDbVersion.GetString(25));
                            } else
                            {
                                baseline.xenergy = ConvertValueToDoubleOrNull(readerDbVersion.GetString(24));
                            }
                            baseline.xsize = ConvertValueToDoubleOrNull(readerDbVersion.GetString(26));
                            baseline.xshift = ConvertValueToDoubleOrNull(readerDbVersion.GetString(27));
                            baseline.ysize = ConvertValueToDoubleOrNull(readerDbVersion.GetString(28));
                            baseline.yshift = ConvertValueToDoubleOrNull(readerDbVersion.GetString(29));

                            // Action

                            action.dose = ConvertValueToDoubleOrNull(readerDbVersion.GetString(30));
                            // Action limits are columns 30–37, in the same order as in the other
                            // download.
                            action.flatness = ConvertValueToDoubleOrNull(readerDbVersion.GetString(31));
                            action.symmetry_axial = ConvertValueToDoubleOrNull(readerDbVersion.GetString(32));
                            action.symmetry_trans = ConvertValueToDoubleOrNull(readerDbVersion.GetString(33));
                            // Photons take PENERGY_LIM (35) and other types ENERGY_LIM (34).
                            if (radiationType == "photon")
                            {
                                action.xenergy = ConvertValueToDoubleOrNull(readerDbVersion.GetString(35));
                            } else
                            {
                                action.xenergy = ConvertValueToDoubleOrNull(readerDbVersion.GetString(34));
                            }
                            action.fieldsize = ConvertValueToDoubleOrNull(readerDbVersion.GetString(36));
                            action.fieldshift = ConvertValueToDoubleOrNull(readerDbVersion.GetString(37));

                            limits.baseline = baseline;
                            limits.action = action;

                            // Warning
                            if (database_version == "01.04.03.00" || database_version == "01.04.04.00")
                            {
                                // Only the two versions accepted above reach this loop, so warning
                                // columns 38–45 are always read here.
                                warning.dose = ConvertValueToDoubleOrNull(readerDbVersion.GetString(38));
                                warning.flatness = ConvertValueToDoubleOrNull(readerDbVersion.GetString(39));
                                warning.symmetry_axial = ConvertValueToDoubleOrNull(readerDbVersion.GetString(40));
                                warning.symmetry_trans = ConvertValueToDoubleOrNull(readerDbVersion.GetString(41));
                                if (radiationType == "photon")
                                {
                                    // Photons take PENERGY_WARN (43) and other types ENERGY_WARN
                                    // (42).
                                    warning.xenergy = ConvertValueToDoubleOrNull(readerDbVersion.GetString(43));
                                }
                                else
                                {
                                    warning.xenergy = ConvertValueToDoubleOrNull(readerDbVersion.GetString(42));
                                }
                                warning.fieldsize = ConvertValueToDoubleOrNull(readerDbVersion.GetString(44));
                                warning.fieldshift = ConvertValueToDoubleOrNull(readerDbVersion.GetString(45));

                                limits.warning = warning;
                            }

                            templateObject.limits = limits;

                            // Proton specific data

                            Proton proton = new Proton();
                            // Columns 46–61 map in order to C, E_BR, E_TL, E_BL, R1–R3, L1–L3,
                            // T1–T3 and B1–B3 counts. An empty count gives null.
                            proton.cax = ConvertValueToDoubleOrNull(readerDbVersion.GetString(46));
                            proton.ebr = ConvertValueToDoubleOrNull(readerDbVersion.GetString(47));
                            proton.etl = ConvertValueToDoubleOrNull(readerDbVersion.GetString(48));
                            proton.ebl = ConvertValueToDoubleOrNull(readerDbVersion.GetString(49));
                            proton.r1 = ConvertValueToDoubleOrNull(readerDbVersion.GetString(50));
                            proton.r2 = ConvertValueToDoubleOrNull(readerDbVersion.GetString(51));
                            proton.r3 = ConvertValueToDoubleOrNull(readerDbVersion.GetString(52));
                            proton.l1 = ConvertValueToDoubleOrNull(readerDbVersion.GetString(53));
                            proton.l2 = ConvertValueToDoubleOrNull(readerDbVersion.GetString(54));
                            proton.l3 = ConvertValueToDoubleOrNull(readerDbVersion.GetString(55));
                            proton.t1 = ConvertValueToDoubleOrNull(readerDbVersion.GetString(56));
                            proton.t2 = ConvertValueToDoubleOrNull(readerDbVersion.GetString(57));
                            proton.t3 = ConvertValueToDoubleOrNull(readerDbVersion.GetString(58));
                            proton.b1 = ConvertValueToDoubleOrNull(readerDbVersion.GetString(59));
                            proton.b2 = ConvertValueToDoubleOrNull(readerDbVersion.GetString(60));
                            proton.b3 = ConvertValueToDoubleOrNull(readerDbVersion.GetString(61));

                            // The proton block goes onto the template object alongside the limits.
                            templateObject.proton = proton;

                            response.templateObjects.Add(templateObject);
                        }
                    }

                    // Sends the error instead of an empty result when no row survived the filters.
                    if (!anyMatchingMeasurements)
                    {
                        this.sendError("No matching measurements found", "");
                        this.close();
                        return;
                    }
                }
                else if (readerDbVersion == null)
                {
                    // The trend query failed inside executeDBCommand, so there is nothing to read.
                    sendError("Error while communicating with Daily QA3 database", "");
                    this.close();
                    return;
                }

            }
            catch (Exception ex)
            {
                // Any exception in the block is reported with its full text and the connection is
                // closed.
                sendError("Error while fetching data from Daily QA3 database", ex.ToString());
                this.close();
                return;
            }

            

            // Stored as a JSON string inside jsonAnswer, as in the other download.
            jsonAnswer["results"] = JsonConvert.SerializeObject(response);

            

            // Not awaited, so close follows immediately.
            this.WebSocket.EmitAsync("EhDownloadProtonDQA3", jsonAnswer);

            this.close();
            return;

        }

        /// <summary>
        /// Lists every active template with its machine and room names, and emits
        /// "EhGetAvailableTemplates" together with the database version. Unlike the downloads, it
        /// does not filter by beam type and reads no measurements.
        /// </summary>
        public void getAvailableTemplates(string variable)
        {
            // Echoed back unchanged so the receiver can match the answer to its request.
            jsonAnswer["variable"] = variable;

            // errorCode stays "" because errors are sent separately through sendError instead.
            JsonResponse response = new JsonResponse();
            response.errorCode = "";
            response.templates = new List<Template>();
            
            try
            {
                // A failed connect has already sent "appError". Nothing is emitted on this event.
                if (!this.connect()) { return; }

                // Inner joins drop any active template whose machine or room row is missing.
                FbDataReader reader = executeDBCommand(" SELECT dqat.BEAMTYPE, dqat.BEAMENERGY, dqat.SET_KEY, dqat.TREE_NAME, r.TREE_NAME, dqam.TREE_NAME " +
                    " FROM DQA3_TEMPLATE dqat INNER JOIN DQA3_MACHINE dqam " +
                    " ON (dqat.MACH_KEY = dqam.MACH_KEY) INNER JOIN ROOM r ON " +
                    " (dqam.ROOM_KEY = r.ROOM_KEY) WHERE dqat.ACTIVE_TEMPLATE = 'Y';");

                while (reader.Read())
                {
                    // Column 5 is the machine name, 4 the room name and 3 the template name.
                    // Machine "M", room "R" and template "T" give "M - R - T".
                    string label = reader.GetString(5) + " - " + reader.GetString(4) + " - " + reader.GetString(3);

                    Template template = new Template();
                    template.energyType = reader.GetString(0).ToLower();
                    // An empty or unparseable BEAMENERGY becomes 0 here, not null.
                    template.energyValue = ConvertValueToDouble(reader.GetString(1));
                    template.templateKey = reader.GetString(2);
                    template.label = label;
                    response.templates.Add(template);
                }
            }
            catch (Exception ex)
            {
                // The error is logged here and again inside sendError, so it appears twice in the
                // log.
                sendError("Error while fetching data from Daily QA3 database", ex.ToString());
                this.WriteToLog("Error while fetching data from Daily QA3 database", ex.ToString());
                this.close();
                return;
            }

            // Runs on the connection still open from the loop. A failed query gives "" rather than
            // an exception.
            string databaseVersion = getDatabaseVersion();
            
            jsonAnswer["databaseVersion"] = databaseVersion;
            jsonAnswer["results"] = JsonConvert.SerializeObject(response);

            // The templates are sent as a JSON string under "results", with the version beside
            // them.
            this.WebSocket.EmitAsync("EhGetAvailableTemplates", jsonAnswer);

            this.close();

        }

        /// <summary>
        /// Reads the newest ATLAS_MASTER version string over the open connection. It returns ""
        /// when the query fails or any exception occurs, so the caller always gets a string.
        /// </summary>
        private string getDatabaseVersion()
        {
            try
            {
                FbDataReader readerDbVersion = executeDBCommand(" SELECT am.DB_VERSION FROM ATLAS_MASTER am ORDER BY am.DATETIME DESC;");
                string database_version = "";
                if (readerDbVersion != null)
                {
                    readerDbVersion.Read();
                    // With rows ordered by DATETIME descending, column 0 of the first row is the
                    // latest version.
                    database_version = readerDbVersion.GetString(0);
                }

                return database_version;
            }
            catch (Exception)
            {
                return "";
            }

        }

        /// <summary>
        /// Opens and closes a connection as a reachability test. Success emits
        /// "EhCheckDailyQA3Connection" with jsonAnswer, and failure leaves only the "appError" sent
        /// by connect.
        /// </summary>
        public void CheckConnection()
        {
            if (!this.connect()) { return; }

            this.WebSocket.EmitAsync("EhCheckDailyQA3Connection", jsonAnswer);

            // Close connections
            this.close();
        }

        /// <summary>
        /// Runs a query on dbConnection, which connect must have opened, and returns its reader.
        /// Any exception from building or running the command is printed to the console and turned
        /// into a null return, so callers see failure only as null.
        /// </summary>
        private FbDataReader executeDBCommand(string sqlCmd)
        {
            FbDataReader reader = null;

            try
            {

                FbCommand command = new FbCommand(sqlCmd, this.dbConnection);
                reader = command.ExecuteReader();

            }
            catch (Exception ex)
            {
                Console.WriteLine("SQL Error. Message:");
                Console.WriteLine(ex.Message);
                Console.WriteLine("");
                reader = null;
            }
            return reader;
        }

        /// <summary>
        /// Writes msg under "error" in the shared jsonAnswer before emitting "appError", then logs
        /// msg with the exception text. That key is not removed afterwards.
        /// </summary>
        private void sendError(string msg, string exception)
        {
            jsonAnswer["error"] = msg;

            this.WebSocket.EmitAsync("appError", jsonAnswer);

            this.WriteToLog(msg, exception);
        }

        /// <summary>
        /// Appends one timestamped line, "[yyyy-MM-ddTHH:mm:ssZ] " followed by msg, "." and the
        /// exception text, to LocalLog and sends the same text without the timestamp to
        /// SocketConsoleLog. With msg "Connection to database closed" and an empty exception, the
        /// line ends in "closed.".
        /// </summary>
        private void WriteToLog(string msg, string exception)
        {
            try
            {
                // The time is taken from UtcNow, so the literal Z matches the value.
                string ts = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";

                sb.AppendLine(ts + msg + "." + exception);

                LocalLog.Append(sb.ToString());

                // Clearing keeps each call's LocalLog.Append text to the single line built here.
                sb.Clear();

                SocketConsoleLog.Log("DQA3", msg + "." + exception);
            }
            catch (Exception exc)
            {
                // Logging failures are only printed, so a log problem never interrupts a request
                // or close.
                Console.WriteLine("Error while appending to log file. " + exc.ToString());
            }
        }

        /// <summary>
        /// Parses with NumberStyles.Any under the current culture and returns the parsed value. An
        /// empty or unparseable input gives 0, because TryParse sets the output to 0 on failure.
        /// Under a culture whose group separator is ".", the text "6.5" parses as 65.
        /// </summary>
        private double ConvertValueToDouble(string data)
        {
            double output;
            double.TryParse(data, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out output);

            return output;
        }

        /// <summary>
        /// Returns null for null or empty text. Any other text is parsed like ConvertValueToDouble,
        /// so unparseable text gives 0 rather than null. For example, "" gives null, "abc" gives 0
        /// and "1.5" gives 1.5 under a culture using "." as the decimal separator.
        /// </summary>
        private double? ConvertValueToDoubleOrNull(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return null;
            } else
            {
                double output;
                double.TryParse(data, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out output);
                return output;
            }
        }
    }
}
