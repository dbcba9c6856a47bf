/*
 * Builds Daily QA 3 databases in three schema shapes (the older and newer Firebird versions and
 * the SQL Server version), fills them with the same templates and runs, and checks the hub's
 * answers to the connection check, template list, photon download and proton download. TestTables
 * turns column lists and anonymous objects into CREATE TABLE and parameterised INSERT statements
 * on any DbConnection. FirebirdDatabase and SqlServerStandIn each create an empty database, hand
 * out open connections and remove everything on Dispose. Every test fills its databases before the
 * hub starts. It then sends commands through TestTables.Ask, which gives each command its own
 * socket id and waits for the reply that carries it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using FirebirdSql.Data.FirebirdClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EquipmentHub.Tests
{
    /// <summary>
    /// Test data for the database jobs: CREATE TABLE from column names (each column's type from the
    /// first row that gives it a value) and parameterised INSERTs, on Firebird or the SQL Server stand-in.
    /// </summary>
    static class TestTables
    {
        /// <summary>
        /// All trend times are offsets from this day through At, so the runs counted as the QA day
        /// fall inside it and the next-day run does not.
        /// </summary>
        public static readonly DateTime QaDay = new DateTime(2024, 3, 10);
        // noon of the QA day, as the platform sends dates (Unix ms)
        public static readonly string QaDayMs = ((long)(QaDay.AddHours(12) - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString();

        /// <summary>Column names: prefix + each word of names + suffix ("DOSE AXSYM", "RESULTS_").</summary>
        public static string Cols(string names, string prefix = "", string suffix = "") => string.Join(" ", names.Split(' ').Select(n => prefix + n + suffix));

        /// <summary>A row with value for every column in names.</summary>
        public static Dictionary<string, object> Fill(string names, object value) => names.Split(' ').ToDictionary(n => n, n => value);

        /// <summary>A row from an anonymous object or a dictionary; both may be given, the later wins.</summary>
        public static Dictionary<string, object> Row(object values, IDictionary<string, object> more = null)
        {
            // A dictionary is copied and any other object is read through its public properties,
            // so anonymous objects work; copying also leaves the caller's dictionary untouched
            // when more is merged in.
            var row = new Dictionary<string, object>(values as IDictionary<string, object>
                ?? values.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(values)));
            // Later keys overwrite earlier ones, so more can both add and replace columns; a null
            // more adds nothing.
            foreach (var pair in more ?? new Dictionary<string, object>()) row[pair.Key] = pair.Value;
            return row;
        }

        /// <summary>
        /// The table's columns come from the columns string, but each INSERT lists its row's own
        /// keys, so every key of every row must be one of the columns.
        /// </summary>
        public static void Table(DbConnection conn, string table, string columns, params object[] rows)
        {
            // RemoveEmptyEntries tolerates doubled or trailing spaces in the joined column string.
            var names = columns.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var data = rows.Select(r => Row(r)).ToList();
            bool firebird = conn is FbConnection;
            // Each column's type comes from the first row with a non-null value for it: DATA_KEY
            // given as an int becomes INTEGER or INT, and a column that no row sets falls to the
            // floating type.
            Execute(conn, "CREATE TABLE " + table + " (" + string.Join(", ", names.Select(n =>
                n + " " + SqlType(data.Select(r => r.TryGetValue(n, out var v) ? v : null).FirstOrDefault(v => v != null), firebird))) + ")", null);
            // Each row inserts only its own keys, so columns it omits stay NULL; for example,
            // DQA3_DATA rows other than the ninth leave the _COUNTS columns NULL.
            foreach (var row in data)
                Execute(conn, "INSERT INTO " + table + " (" + string.Join(", ", row.Keys) + ") VALUES ("
                    + string.Join(", ", row.Keys.Select(k => "@" + k)) + ")", row);
        }

        /// <summary>
        /// Maps a .NET value to a column type for Firebird or SQL Server; double and null both
        /// reach the default floating type.
        /// </summary>
        static string SqlType(object value, bool firebird)
        {
            switch (value)
            {
                case string _: return firebird ? "VARCHAR(80)" : "NVARCHAR(80)";
                case int _: return firebird ? "INTEGER" : "INT";
                case long _: return "BIGINT";
                case bool _: return firebird ? "BOOLEAN" : "BIT";
                case DateTime _: return firebird ? "TIMESTAMP" : "DATETIME";
                case Guid _: return "UNIQUEIDENTIFIER";
                default: return firebird ? "DOUBLE PRECISION" : "FLOAT";
            }
        }

        static void Execute(DbConnection conn, string sql, Dictionary<string, object> values)
        {
            using (var command = conn.CreateCommand())
            {
                command.CommandText = sql;
                // Parameters are named @ plus the column to match the INSERT text; a null value is
                // sent as DBNull.Value, which ADO.NET needs in order to pass SQL NULL.
                foreach (var pair in values ?? new Dictionary<string, object>())
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "@" + pair.Key;
                    parameter.Value = pair.Value ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Starts the hub and waits for its introduction, then runs the job.</summary>
        public static void WithHub(string program, Action<Platform> job)
        {
            using (var platform = new Platform())
            using (var hub = new Hub(program, platform))
            {
                // The job runs only after ehVersion arrives, so the first command is not sent
                // before the hub has introduced itself.
                platform.WaitFor("ehVersion");
                job(platform);
            }
        }

        /// <summary>Sends command with a socket id of its own and returns the reply (reply or appError) that carries it.</summary>
        public static JToken Ask(Platform platform, string command, string reply, object fields)
        {
            // Six hex digits of a fresh GUID after the command name keep repeated calls apart,
            // such as the two CheckDailyQA3Connection asks in one test.
            var socket = command + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var data = JObject.FromObject(fields);
            data["socket"] = socket;
            platform.Send(command, data);
            // The caller names the expected reply, including appError, so a failing command is
            // awaited the same way as a succeeding one.
            return platform.WaitFor(reply, m => (string)m["socket"] == socket);
        }

        /// <summary>"results" of a reply: a JSON string in the reply; dates stay text as sent.</summary>
        public static JToken Results(JToken reply) =>
            JToken.ReadFrom(new JsonTextReader(new StringReader((string)reply["results"])) { DateParseHandling = DateParseHandling.None });
    }

    /// <summary>
    /// stubs/sqlserver/tds_server.py on a free loopback port with a data folder of its own; each
    /// name given is a database (Name) or a schema of one (Name.schema), created empty.
    /// </summary>
    sealed class SqlServerStandIn : IDisposable
    {
        /// <summary>
        /// Passed to tds_server.py and used by Open; the user name also appears in the
        /// login-failure message asserted in the SQL Server test.
        /// </summary>
        public const string User = "qa", Password = "qa-pass";
        readonly Process process;
        readonly StringBuilder errors = new StringBuilder();
        /// <summary>
        /// Set by the output callback on another thread and read by the constructor's wait loop;
        /// volatile makes each loop read see the latest value, and 0 means the server is not
        /// listening yet.
        /// </summary>
        volatile int port;
        /// <summary>
        /// A fresh folder per instance, so tests running at the same time do not share database
        /// files.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "tds-" + Guid.NewGuid().ToString("N"));
        public string Server => "127.0.0.1," + port;

        public SqlServerStandIn(params string[] databases)
        {
            Directory.CreateDirectory(Folder);
            // Each name becomes an empty .sqlite file in the folder; for example, DQA3 gives
            // DQA3.sqlite.
            foreach (var name in databases) File.WriteAllBytes(Path.Combine(Folder, name + ".sqlite"), new byte[0]);
            // Port 0 lets the server choose; the callback reads the port back from the line
            // starting "tds_server listening on", taking the digits after its last colon.
            process = Repo.Start("python3", "tds_server.py 0 \"" + Folder + "\" " + User + " " + Password, Path.Combine(Repo.Root, "stubs", "sqlserver"),
                line => { if (line.StartsWith("tds_server listening on")) port = int.Parse(line.Substring(line.LastIndexOf(':') + 1)); }, errors);
            // Waits up to 20 s, checking every 50 ms; on timeout the server's error output goes
            // into the exception.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (port == 0)
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("tds_server did not listen: " + errors);
                Thread.Sleep(50);
            }
        }

        public SqlConnection Open(string database)
        {
            // Pooling is off, so closing the connection ends the session and no pooled connection
            // stays open on the server.
            var conn = new SqlConnection("Data Source=" + Server + ";Initial Catalog=" + database + ";User ID=" + User + ";Password=" + Password + ";Pooling=false");
            conn.Open();
            return conn;
        }

        public void Dispose()
        {
            // The process is stopped first so that it no longer uses the files being deleted.
            Repo.Stop(process);
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>A Firebird database on the local server (firebird3.0-server), created empty and dropped at the end.</summary>
    sealed class FirebirdDatabase : IDisposable
    {
        public const string User = "SYSDBA", Password = "masterkey", Server = "127.0.0.1";
        // the server process writes the file: /tmp is writable by user firebird
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dqa3-" + Guid.NewGuid().ToString("N") + ".fdb");
        /// <summary>
        /// Pooling=false here too, so connections the test opens are closed for real and do not
        /// keep the database attached.
        /// </summary>
        string ConnectionString => "User=" + User + ";Password=" + Password + ";Database=" + Path + ";DataSource=" + Server + ";Pooling=false";

        /// <summary>
        /// The database file is created in the constructor, so Open can be called at once.
        /// </summary>
        public FirebirdDatabase() { FbConnection.CreateDatabase(ConnectionString); }

        public FbConnection Open()
        {
            var conn = new FbConnection(ConnectionString);
            conn.Open();
            return conn;
        }

        public void Dispose()
        {
            // the hub's pooled attachment may outlive its process for a moment
            try { FbConnection.DropDatabase(ConnectionString); } catch (FbException) { File.Delete(Path); }
        }
    }

    /// <summary>
    /// Daily QA 3: the Firebird database (DailyQA3Handler, DB versions 01.03.00.00 and 01.04.03.00)
    /// and SQL Server (version "3.1.1", DailyQA3.SQLServerHandler), each program from its start.
    /// </summary>
    public class DailyQA3Tests
    {
        /// <summary>
        /// Version strings that pick the schema in CreateDqa3: Old and New are Firebird DB_VERSION
        /// values, and Sql is both the command's version and the marker for the SQL Server schema.
        /// </summary>
        const string Old = "01.03.00.00", New = "01.04.03.00", Sql = "3.1.1";
        const string Metrics = "DOSE AXSYM TRSYM QAFLAT XENERGY EENERGY XSIZE XSHIFT YSIZE YSHIFT";
        /// <summary>
        /// The 01.03 naming, where AXIALSYM, PENERGY and ENERGY stand in the places that AXSYM,
        /// XENERGY and EENERGY hold in Metrics.
        /// </summary>
        const string OldMetrics = "DOSE AXIALSYM TRSYM QAFLAT PENERGY ENERGY XSIZE XSHIFT YSIZE YSHIFT";
        /// <summary>
        /// Sixteen columns, from C_COUNTS to B3_COUNTS; their order matters, because CreateDqa3
        /// gives column i the value 1000 + i.
        /// </summary>
        static readonly string Counts = TestTables.Cols("C E_BR E_TL E_BL R1 R2 R3 L1 L2 L3 T1 T2 T3 B1 B2 B3", "", "_COUNTS");

        /// <summary>
        /// At(8, 30) is 08:30 of the QA day; day 1 moves to the following day.
        /// </summary>
        static DateTime At(int hour, int minute = 0, int day = 0) => TestTables.QaDay.AddDays(day).AddHours(hour).AddMinutes(minute);

        /// <summary>
        /// Templates 1 (photon, baseline mode A), 2 (FFF, R), 3 (electron), 4 (inactive photon), 5 (proton, not in 01.03).
        /// QA day: template 1 at 08:00 and 09:00 (the later is taken; 01.04 also has a later FLAGS 9 run), template 2 at 08:30
        /// and a failed run (negative dose) at 10:00, template 3 and 4 once, template 1 again the next day.
        /// </summary>
        static void CreateDqa3(DbConnection conn, string version)
        {
            // Only the Firebird versions get ATLAS_MASTER and, when newer, a FLAGS column; the SQL
            // Server schema has neither.
            bool old = version == Old, firebird = version != Sql;
            if (firebird)
            {
                // Two version rows; the later DATETIME holds the version under test, and for New
                // the test expects that one as databaseVersion.
                TestTables.Table(conn, "ATLAS_MASTER", "DB_VERSION DATETIME",
                    new { DB_VERSION = "01.02.00.00", DATETIME = At(0, 0, -400) }, new { DB_VERSION = version, DATETIME = At(0, 0, -100) });
            }
            TestTables.Table(conn, "ROOM", "ROOM_KEY TREE_NAME", new { ROOM_KEY = 1, TREE_NAME = "Bunker A" });
            // Both machines are in room 1, which gives labels such as "TrueBeam 1 - Bunker A -
            // 6X".
            TestTables.Table(conn, "DQA3_MACHINE", "MACH_KEY ROOM_KEY TREE_NAME",
                new { MACH_KEY = 1, ROOM_KEY = 1, TREE_NAME = "TrueBeam 1" }, new { MACH_KEY = 2, ROOM_KEY = 1, TREE_NAME = "Linac 2" });

            // Every version gets a _LIM column for each of these, and only newer ones get _WARN;
            // Template fills the CADOSE, PENERGY and ENERGY limits and the CADOSE and PENERGY
            // warnings, and the rest stay NULL.
            string limits = "CADOSE QAFLAT AXSYM TRSYM ENERGY PENERGY FSIZE FSHIFT";
            // For newer versions the warnings and BASELINE_MODE are merged in through Row's more
            // argument; for 01.03 nothing is added.
            object Template(int key, string type, string energy, string name, string active, int machine, string mode) => TestTables.Row(new
            {
                SET_KEY = key, BEAMTYPE = type, BEAMENERGY = energy, TREE_NAME = name, ACTIVE_TEMPLATE = active, MACH_KEY = machine,
                SSD = 100.0, DOSERATE = 600.0, COLLIMATORX = 20.0, COLLIMATORY = 15.0, CADOSE_LIM = 3.0, PENERGY_LIM = 1.5, ENERGY_LIM = 2.5
            }, old ? null : new Dictionary<string, object> { ["CADOSE_WARN"] = 2.0, ["PENERGY_WARN"] = 1.0, ["BASELINE_MODE"] = mode });
            var templates = new List<object>
            {
                Template(1, "Photon", "6", "6X", "Y", 1, "A"), Template(2, "FFF", "10", "10FFF", "Y", 1, "R"),
                Template(3, "Electron", "9", "9E", "Y", 2, "A"), Template(4, "Photon", "15", "15X", "N", 1, "A")
            };
            // The proton template exists only after 01.03, so template key 5 and the proton
            // download are checked only against New and Sql.
            if (!old) templates.Add(Template(5, "Proton", "150", "P150", "Y", 2, "R"));
            TestTables.Table(conn, "DQA3_TEMPLATE", "SET_KEY BEAMTYPE BEAMENERGY TREE_NAME ACTIVE_TEMPLATE MACH_KEY SSD DOSERATE COLLIMATORX COLLIMATORY "
                + TestTables.Cols(limits, "", "_LIM") + (old ? "" : " " + TestTables.Cols(limits, "", "_WARN") + " BASELINE_MODE"), templates.ToArray());

            // dose, photon energy and their relative (01.03: AB_x - x) and absolute baselines
            var trends = new List<object>();
            void Trend(int dataKey, int setKey, DateTime when, double dose, double xenergy, double relative, double absolute, int flags = 0)
            {
                var row = TestTables.Row(new { DATA_KEY = dataKey, SET_KEY = setKey, DATETIME = when });
                if (old)
                {
                    // For the 09:00 run: AB_DOSE is 0.5 and DOSE 0.25, and AB_PENERGY is 0.75 and
                    // PENERGY 0.25, so AB_x minus x gives the baselines 0.25 and 0.5 that
                    // AssertPhotonResults expects for 01.03.
                    row["AB_DOSE"] = dose; row["DOSE"] = dose - relative; row["AB_PENERGY"] = xenergy; row["PENERGY"] = xenergy - 2 * relative;
                }
                else
                {
                    // Newer versions store results and both baselines directly; the 09:00 run's
                    // absolute baselines, 1.5 and 3.0, are the ones expected for a mode A
                    // template.
                    row["RESULTS_DOSE"] = dose; row["REL_BASELINE_DOSE"] = relative; row["ABS_BASELINE_DOSE"] = absolute;
                    row["RESULTS_XENERGY"] = xenergy; row["REL_BASELINE_XENERGY"] = 2 * relative; row["ABS_BASELINE_XENERGY"] = 2 * absolute;
                    // FLAGS exists only in the newer Firebird schema, and it is 0 for ordinary
                    // runs.
                    if (firebird) row["FLAGS"] = flags;
                }
                trends.Add(row);
            }
            Trend(1, 1, At(8), 1.0, 0.5, 0.5, 1.25);
            // Template 1 runs at 08:00 and 09:00; the asserted dose 0.5 and xenergy 0.75 belong to
            // the 09:00 run.
            Trend(2, 1, At(9), 0.5, 0.75, 0.25, 1.5);
            Trend(3, 2, At(8, 30), 0.75, 0.25, 0.125, 1.75);
            // The negative dose marks the failed run; the FFF dose expected is 0.75 from 08:30, so
            // this later run must be passed over.
            Trend(4, 2, At(10), -1.0, 0.0, 0.0, 0.0);
            Trend(5, 3, At(8, 40), 0.3, 0.0, 0.0, 0.0);
            Trend(6, 4, At(8, 50), 0.4, 0.0, 0.0, 0.0);
            // Template 1 on the next day must not replace the QA day's run.
            Trend(7, 1, At(8, 0, 1), 0.9, 0.0, 0.0, 0.0);
            // Proton run with dose 0.125; DATA_KEY 9 links it to the DQA3_DATA row that holds the
            // count columns.
            if (!old) Trend(9, 5, At(8, 45), 0.125, 0.0, 0.0, 0.0);
            // A later template 1 run with FLAGS 9; the expected dose stays 0.5, so this run must
            // not be taken.
            if (!old && firebird) Trend(8, 1, At(11), 0.6, 0.0, 0.0, 0.0, 9);
            // 01.03 has AB_ and plain metric pairs, while newer versions have RESULTS_,
            // REL_BASELINE_ and ABS_BASELINE_ triples, plus FLAGS on Firebird.
            TestTables.Table(conn, "DQA3_TREND", "DATA_KEY SET_KEY DATETIME " + (old
                ? TestTables.Cols(OldMetrics, "AB_") + " " + OldMetrics
                : TestTables.Cols(Metrics, "RESULTS_") + " " + TestTables.Cols(Metrics, "REL_BASELINE_") + " " + TestTables.Cols(Metrics, "ABS_BASELINE_") + (firebird ? " FLAGS" : "")),
                trends.ToArray());

            // One DQA3_DATA row for each DATA_KEY from 1 to 9, with temperature 20 + k, so the
            // 09:00 run (key 2) gives the 22.0 expected for 6X.
            var data = Enumerable.Range(1, 9).Select(k => (object)TestTables.Row(new { DATA_KEY = k, TEMPERATURE = 20.0 + k, PRESSURE = 1000.0 + k })).ToList();
            // In newer versions row 9 (the proton run's key) also gets each count column, set to
            // 1000 plus its index in Counts.
            if (!old) data[8] = TestTables.Row(data[8], Counts.Split(' ').Select((c, i) => new { c, i }).ToDictionary(x => x.c, x => (object)(1000.0 + x.i)));
            TestTables.Table(conn, "DQA3_DATA", "DATA_KEY TEMPERATURE PRESSURE" + (old ? "" : " " + Counts), data.ToArray());
        }

        /// <summary>
        /// Fields shared by every Daily QA 3 command, merged over the connection fields; date is
        /// noon of the QA day in Unix ms.
        /// </summary>
        static object Command(string version, object database) => TestTables.Row(database, new Dictionary<string, object>
        {
            ["serial"] = "DQA3-1", ["serverType"] = "", ["version"] = version, ["variable"] = "v-1", ["date"] = TestTables.QaDayMs, ["baselineMode"] = "2"
        });

        /// <summary>
        /// Adds fields for one command, such as radiationType; later keys win, as in Row.
        /// </summary>
        static object With(object command, object more) => TestTables.Row(command, TestTables.Row(more));

        static void AssertPhotonResults(JToken reply, string version)
        {
            bool old = version == Old;
            var results = TestTables.Results(reply)["templateObjects"].ToDictionary(t => (string)t["beam_id"]);
            // Only templates 1 and 2 are expected: 3 is electron, 4 is inactive and 5 is proton.
            Assert.Equal(new[] { "1", "2" }, results.Keys.OrderBy(k => k));
            var six = results["1"];
            // fieldsize joins COLLIMATORX and COLLIMATORY as 20x15; temperature 22.0 comes from
            // the DQA3_DATA row of the 09:00 run.
            Assert.Equal(new object[] { "photon", 6.0, 0.5, 0.75, 22.0, 100.0, 600.0, "20x15" },
                new object[] { (string)six["beam_type"], (double)six["beam_energy"], (double)six["dose"], (double)six["xenergy"], (double)six["temperature"],
                    (double)six["ssd"], (double)six["doserate"], (string)six["fieldsize"] });
            var limits = six["limits"];
            Assert.Equal(new[] { 3.0, 1.5 }, new[] { (double)limits["action"]["dose"], (double)limits["action"]["xenergy"] });
            // 01.03 has no warnings and uses the relative baselines; later ones take the absolute
            // ones when the template's baseline mode is A
            Assert.Equal(old ? new[] { 0.25, 0.5 } : new[] { 1.5, 3.0 }, new[] { (double)limits["baseline"]["dose"], (double)limits["baseline"]["xenergy"] });
            Assert.Equal("1", (string)limits["baseline"]["baselineMode"]);
            if (old) Assert.Equal(JTokenType.Null, limits["warning"].Type);
            else Assert.Equal(new[] { 2.0, 1.0 }, new[] { (double)limits["warning"]["dose"], (double)limits["warning"]["xenergy"] });

            var fff = results["2"];
            // For the R-mode FFF template the baseline stays the relative 0.125 of the 08:30 run
            // in every version; baselineMode is 0 except in 01.03, which has no BASELINE_MODE
            // column.
            Assert.Equal(new object[] { "fff", 0.75, 0.125, old ? "1" : "0" },
                new object[] { (string)fff["beam_type"], (double)fff["dose"], (double)fff["limits"]["baseline"]["dose"], (string)fff["limits"]["baseline"]["baselineMode"] });
        }

        static void AssertProtonResults(JToken reply)
        {
            // Template 5 is the only proton template, so exactly one object is expected.
            var proton = Assert.Single(TestTables.Results(reply)["templateObjects"]);
            Assert.Equal("5", (string)proton["beam_id"]);
            Assert.Equal(0.125, (double)proton["dose"]);
            // cax, ebr and b3 come from C_COUNTS, E_BR_COUNTS and B3_COUNTS: 1000 plus the indices
            // 0, 1 and 15.
            Assert.Equal(new[] { 1000.0, 1001.0, 1015.0 }, new[] { (double)proton["proton"]["cax"], (double)proton["proton"]["ebr"], (double)proton["proton"]["b3"] });
        }

        static void AssertTemplates(JToken reply)
        {
            Assert.Equal("v-1", (string)reply["variable"]);
            var templates = TestTables.Results(reply)["templates"].ToDictionary(t => (string)t["templateKey"]);
            // Inactive template 4 must be left out; key 5 is expected, so this check is used only
            // on schemas that have the proton template.
            Assert.Equal(new[] { "1", "2", "3", "5" }, templates.Keys.OrderBy(k => k));
            Assert.Equal(new object[] { "photon", 6.0, "TrueBeam 1 - Bunker A - 6X" },
                new object[] { (string)templates["1"]["energyType"], (double)templates["1"]["energyValue"], (string)templates["1"]["label"] });
            Assert.Equal("Linac 2 - Bunker A - 9E", (string)templates["3"]["label"]);
        }

        [Theory]
        [InlineData("EquipmentHub")]
        [InlineData("EquipmentHub.Older")]
        public void FirebirdDatabasesOfBothVersionsAnswerEveryDailyQA3Command(string program)
        {
            // Both Firebird databases are created before the hub starts and dropped after it has
            // stopped.
            using (var oldDb = new FirebirdDatabase())
            using (var newDb = new FirebirdDatabase())
            {
                using (var conn = oldDb.Open()) CreateDqa3(conn, Old);
                using (var conn = newDb.Open()) CreateDqa3(conn, New);
                // Firebird commands send version 3.0 with the file path, user and server; the
                // password parameter lets a wrong value be tried.
                object Fb(FirebirdDatabase db, string password = FirebirdDatabase.Password) => Command("3.0", new
                {
                    databasePath = db.Path, databasePassword = password, externalUser = FirebirdDatabase.User, server = FirebirdDatabase.Server
                });
                TestTables.WithHub(program, platform =>
                {
                    // Only the arrival of the reply is needed here.
                    TestTables.Ask(platform, "CheckDailyQA3Connection", "EhCheckDailyQA3Connection", Fb(newDb));
                    var error = TestTables.Ask(platform, "CheckDailyQA3Connection", "appError", Fb(newDb, "wrong"));
                    Assert.Equal("Unable to connect to database", (string)error["error"]);

                    var templates = TestTables.Ask(platform, "GetAvailableTemplates", "EhGetAvailableTemplates", Fb(newDb));
                    AssertTemplates(templates);
                    // New is the later of the two ATLAS_MASTER rows, so the version reported must
                    // be that one and not the earlier one.
                    Assert.Equal(New, (string)templates["databaseVersion"]);

                    // The same photon download runs on both databases, and each is checked with
                    // its own version's expected baselines.
                    foreach (var db in new[] { oldDb, newDb })
                        AssertPhotonResults(TestTables.Ask(platform, "DownloadDailyQA3", "EhDownloadDailyQA3", With(Fb(db), new { radiationType = "photon" })),
                            db == oldDb ? Old : New);
                    AssertProtonResults(TestTables.Ask(platform, "DownloadProtonDQA3", "EhDownloadProtonDQA3", With(Fb(newDb), new { radiationType = "proton" })));
                });
            }
        }

        [Theory]
        [InlineData("EquipmentHub")]
        [InlineData("EquipmentHub.Older")]
        public void SqlServerVersion311AnswersEveryDailyQA3Command(string program)
        {
            // Creates one empty database named DQA3 on tds_server.py.
            using (var server = new SqlServerStandIn("DQA3"))
            {
                using (var conn = server.Open("DQA3")) CreateDqa3(conn, Sql);
                // For SQL Server, server and databaseName select the database and databasePath is
                // empty.
                object Db(string password = SqlServerStandIn.Password) => Command(Sql, new
                {
                    server = server.Server, databaseName = "DQA3", databasePath = "", databasePassword = password, externalUser = SqlServerStandIn.User
                });
                TestTables.WithHub(program, platform =>
                {
                    TestTables.Ask(platform, "CheckDailyQA3Connection", "EhCheckDailyQA3Connection", Db());
                    // (a missing database would do too, but SqlClient retries error 4060 after 10 s)
                    var error = TestTables.Ask(platform, "CheckDailyQA3Connection", "appError", Db("wrong"));
                    // StartsWith, because only the start of the login-failure text is checked.
                    Assert.StartsWith("Unable to connect to SQL Server (Login failed for user 'qa'.", (string)error["error"]);

                    AssertTemplates(TestTables.Ask(platform, "GetAvailableTemplates", "EhGetAvailableTemplates", Db()));
                    AssertPhotonResults(TestTables.Ask(platform, "DownloadDailyQA3", "EhDownloadDailyQA3", With(Db(), new { radiationType = "photon" })), Sql);
                    AssertProtonResults(TestTables.Ask(platform, "DownloadProtonDQA3", "EhDownloadProtonDQA3", With(Db(), new { radiationType = "proton" })));
                });
            }
        }
    }
}
