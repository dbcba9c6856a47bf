/*
 * Builds three kinds of input in a temporary folder: a SQLite QA database, per-run result folders
 * and XML trend files. It then checks what each hub program sends back for them. Run starts the
 * platform and a hub, waits for ehVersion so the hub is connected before any command, and hands
 * both to the test body. Each request carries its own socket name, which Reply uses to find its
 * answer. Every data set mixes entries for the asked day with entries from another day, another
 * serial or another unit, so the hub's filters are exercised.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EquipmentHub.Tests
{
    /// <summary>IBA myQA (SQLite), MPC import and PTW Quickcheck, each program from its start with the platform stand-in.</summary>
    public class IbaMpcPtwTests
    {
        // 2024-01-15 12:00 UTC, as the platform sends dates (Unix ms)
        const string Day = "1705320000000";

        /// <summary>
        /// The using blocks stop the hub and the platform before the finally deletes dir, so no
        /// process still holds files in it.
        /// </summary>
        static void Run(string program, Action<Platform, string> job)
        {
            var dir = Path.Combine(Path.GetTempPath(), "ibampcptw-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                using (var platform = new Platform())
                using (var hub = new Hub(program, platform))
                {
                    platform.WaitFor("ehVersion");
                    job(platform, dir);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// WaitFor returns the first matching event printed so far, not the next one, so socket
        /// names must not repeat within a test.
        /// </summary>
        static JToken Reply(Platform platform, string eventName, string socket) =>
            platform.WaitFor(eventName, m => (string)m["socket"] == socket);

        // myQA keeps ids as 16-byte blobs; the hub sends them as GUID text
        static byte[] Id(int n) { var id = new byte[16]; id[15] = (byte)n; return id; }
        /// <summary>
        /// The tests expect the hub to print Id(n) as this text: zeros, then n as two hex digits at
        /// the end, so Id(10) ends in 0a.
        /// </summary>
        static string Guid16(int n) => "00000000-0000-0000-0000-0000000000" + n.ToString("x2");

        static void Sql(SQLiteConnection conn, string sql, params object[] values)
        {
            using (var command = new SQLiteCommand(sql, conn))
            {
                for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }

        static void CreateMyQA(string path)
        {
            using (var conn = new SQLiteConnection("Data Source=" + path))
            {
                conn.Open();
                // The tables link by id: beams to a machine, beam results to a beam, each test
                // result to a beam result, and analysis parameters to a profile result.
                Sql(conn, "CREATE TABLE Machines (Id BLOB, Name TEXT);" +
                    "CREATE TABLE Beams (Id BLOB, Machine_Id BLOB, Modality TEXT, Energy REAL);" +
                    "CREATE TABLE BeamResults (Id BLOB, Beam_Id BLOB, Executed DATETIME);" +
                    "CREATE TABLE DoseOutputConstancyTestResults (Id BLOB, BeamResult_Id BLOB, Deviation REAL);" +
                    "CREATE TABLE ProfileConstancyTestResults (Id BLOB, BeamResult_Id BLOB, Flatness REAL);" +
                    "CREATE TABLE EnergyConstancyTestResults (Id BLOB, BeamResult_Id BLOB, Deviation REAL);" +
                    "CREATE TABLE AnalysisParameterResults (Id BLOB, ProfileConstancyTestResult_Id BLOB, Name TEXT, Value REAL)");
                Sql(conn, "INSERT INTO Machines VALUES (@p0, @p1)", Id(1), "TrueBeam 1");
                Sql(conn, "INSERT INTO Beams VALUES (@p0, @p1, @p2, @p3)", Id(2), Id(1), "Photon", 6.0);
                Sql(conn, "INSERT INTO Beams VALUES (@p0, @p1, @p2, @p3)", Id(3), Id(1), "Electron", 9.0);
                // the day asked for, the evening before and the next midnight
                Sql(conn, "INSERT INTO BeamResults VALUES (@p0, @p1, @p2)", Id(10), Id(2), new DateTime(2024, 1, 15, 8, 30, 0));
                Sql(conn, "INSERT INTO BeamResults VALUES (@p0, @p1, @p2)", Id(11), Id(3), new DateTime(2024, 1, 14, 23, 0, 0));
                Sql(conn, "INSERT INTO BeamResults VALUES (@p0, @p1, @p2)", Id(12), Id(2), new DateTime(2024, 1, 16, 0, 0, 0));
                // Each beam result r gets one row per test table, with ids offset by 10, 20, 30
                // and 40 so none collide. The analysis row points at profile row r+20. Dose
                // deviation is 0.4 + r, so result 10 carries 10.4.
                for (int r = 10; r <= 12; r++)
                {
                    Sql(conn, "INSERT INTO DoseOutputConstancyTestResults VALUES (@p0, @p1, @p2)", Id(r + 10), Id(r), 0.4 + r);
                    Sql(conn, "INSERT INTO ProfileConstancyTestResults VALUES (@p0, @p1, @p2)", Id(r + 20), Id(r), 101.2);
                    Sql(conn, "INSERT INTO EnergyConstancyTestResults VALUES (@p0, @p1, @p2)", Id(r + 30), Id(r), -0.1);
                    Sql(conn, "INSERT INTO AnalysisParameterResults VALUES (@p0, @p1, @p2, @p3)", Id(r + 40), Id(r + 20), "Symmetry", 100.8);
                }
            }
        }

        [Theory]
        [InlineData("EquipmentHub")]
        [InlineData("EquipmentHub.Older")]
        public void IbaMyQAChecksListsEnergiesAndReadsOneDaysResults(string program) => Run(program, (platform, dir) =>
        {
            var db = Path.Combine(dir, "myQA.db");
            CreateMyQA(db);

            platform.Send("CheckIBAmyQAConnection", new { socket = "ui-check", databasePath = db });
            // A database that opens must answer with an empty results array.
            Assert.Empty(Reply(platform, "EhCheckIBAmyQAConnection", "ui-check")["results"]);

            platform.Send("GetIBAmyQAAvailableEnergies", new { socket = "ui-energies", databasePath = db, variable = "v" });
            // Both beams must come back in insert order, with ids as GUID text and the energies
            // 6.0 and 9.0 printed as 6 and 9.
            var beams = Reply(platform, "EhGetIBAmyQAAvailableEnergies", "ui-energies")["results"].Values().ToList();
            Assert.Equal(new[] { Guid16(2) + " 6 Photon", Guid16(3) + " 9 Electron" },
                beams.Select(b => b["Beams_Id"] + " " + b["Beams_Energy"] + " " + b["Beams_Modality"]));
            Assert.All(beams, b => Assert.Equal("TrueBeam 1", (string)b["Machines_Name"]));

            platform.Send("GetIBAmyQAResults", new { socket = "ui-results", databasePath = db, date = Day });
            // Only result 10 counts: the result from the evening before and the one at the next
            // midnight both lie outside the asked day.
            var row = Assert.Single(Reply(platform, "EhGetIBAmyQAResults", "ui-results")["results"].Values());
            Assert.Equal(Guid16(10), (string)row["BeamResults_Id"]);
            Assert.Equal(new DateTime(2024, 1, 15, 8, 30, 0), DateTime.Parse((string)row["BeamResults_Executed"], CultureInfo.InvariantCulture));
            Assert.Equal("10.4", (string)row["DoseOutputConstancyTestResults_Deviation"]);
            // The joined analysis row is the one whose profile result is Id(30), which is the
            // profile row of beam result 10.
            Assert.Equal(Guid16(30), (string)row["AnalysisParameterResults_ProfileConstancyTestResult_Id"]);
            Assert.Equal("6", (string)row["Beams_Energy"]);

            var missing = Path.Combine(dir, "absent.db");
            platform.Send("GetIBAmyQAResults", new { socket = "ui-missing", databasePath = missing, date = Day });
            // A database file that does not exist must give an appError that names the path.
            Assert.StartsWith(missing + " was not found", (string)Reply(platform, "appError", "ui-missing")["error"]);
        });

        [Theory]
        [InlineData("EquipmentHub")]
        [InlineData("EquipmentHub.Older")]
        public void MpcImportSendsTheDaysResultFilesOfTheSerial(string program) => Run(program, (platform, dir) =>
        {
            // Each folder gets one CSV whose content is "beam," plus the folder's name. Files
            // later checks each returned file's data against this.
            void Result(string folder, string file = "Results.csv")
            {
                Directory.CreateDirectory(Path.Combine(dir, folder));
                File.WriteAllText(Path.Combine(dir, folder, file), "beam," + Path.GetFileName(folder));
            }
            // The folder names come in several forms: the serial inside a longer name, a compact
            // timestamp and dashed timestamps. Room 1234 and the asked day must pick the expected
            // ones. The earlier day, the other serial and Other.csv must be left out.
            Result("NDS-WKS-SN1234-2024-01-15-08-30-00-0000-BeamCheckTemplate6x");
            Result("SN1234-20240115140000");
            Result("SN1234-20240115140000", "Other.csv");
            Result("SN1234-2024-01-14-08-30-00");
            Result("SN9999-2024-01-15-08-30-00");
            // This folder sits one level down, so it is expected only when recursiveSearch is 1.
            Result(Path.Combine("archive", "SN1234-2024-01-15-10-00-00"));

            // Requests the import for room 1234 on the asked day and returns the file names
            // sorted. Each file is named after its folder plus .csv, and its base64 data must
            // decode to what Result wrote there.
            string[] Files(string socket, string recursive)
            {
                platform.Send("DownloadMPCImport", new { socket, databasePath = "Results.csv", server = dir, room = "1234", date = Day, recursiveSearch = recursive });
                // results is JSON text, so it is parsed a second time into an array of filename
                // and filedata objects.
                var files = JArray.Parse((string)Reply(platform, "EhDownloadMPCImport", socket)["results"]);
                Assert.All(files, f => Assert.Equal("beam," + Path.GetFileNameWithoutExtension((string)f["filename"]),
                    Encoding.UTF8.GetString(Convert.FromBase64String((string)f["filedata"]))));
                return files.Select(f => (string)f["filename"]).OrderBy(n => n, StringComparer.Ordinal).ToArray();
            }
            Assert.Equal(new[] { "NDS-WKS-SN1234-2024-01-15-08-30-00-0000-BeamCheckTemplate6x.csv", "SN1234-20240115140000.csv" }, Files("ui-top", "0"));
            Assert.Equal(new[] { "NDS-WKS-SN1234-2024-01-15-08-30-00-0000-BeamCheckTemplate6x.csv", "SN1234-2024-01-15-10-00-00.csv", "SN1234-20240115140000.csv" },
                Files("ui-all", "1"));

            platform.Send("DownloadMPCImport", new { socket = "ui-nofolder", databasePath = "Results.csv", server = Path.Combine(dir, "absent"), room = "1234", date = Day });
            Assert.StartsWith("Error while looking up MPC Import files.", (string)Reply(platform, "appError", "ui-nofolder")["error"]);
        });

        /// <summary>
        /// Builds one trend entry with a date attribute, worklist name, unit, modality and energy.
        /// CAX is 100 plus the energy, so an energy-6 entry carries 106.
        /// </summary>
        static string Trend(string date, string unit, string worklist, string modality, int energy) =>
            "<TrendData date=\"" + date + "\"><Worklist><Name>" + worklist + "</Name><AdminData><AdminValues><TreatmentUnit>" + unit +
            "</TreatmentUnit><Modality>" + modality + "</Modality><Energy>" + energy + "</Energy><Wedge>0</Wedge></AdminValues></AdminData></Worklist>" +
            "<MeasData><CAX>" + (100 + energy) + "</CAX></MeasData></TrendData>";

        [Theory]
        [InlineData("EquipmentHub")]
        [InlineData("EquipmentHub.Older")]
        public void PtwQuickcheckListsRoomsAndUnitsAndSendsTheDaysTrendsOfARoom(string program) => Run(program, (platform, dir) =>
        {
            // Only two entries are for Linac1 on the asked day, one in each .qcw file. c.txt holds
            // a third, but its name does not match *.qcw.
            File.WriteAllText(Path.Combine(dir, "a.qcw"), "<QuickCheck><TrendDataList>" +
                Trend("2024-01-15T08:00:00", "Linac1", "Daily 6X", "Photons", 6) +
                Trend("2024-01-14T08:00:00", "Linac1", "Daily 9E", "Electrons", 9) +
                Trend("2024-01-15T08:10:00", "Linac2", "Daily 6X", "Photons", 6) + "</TrendDataList></QuickCheck>");
            File.WriteAllText(Path.Combine(dir, "b.qcw"), "<QuickCheck><TrendDataList>" +
                Trend("2024-01-15T09:00:00", "Linac1", "Daily 6X", "Photons", 6) +
                Trend("2024-01-13T09:00:00", "Linac3", "Weekly 15X", "Photons", 15) + "</TrendDataList></QuickCheck>");
            File.WriteAllText(Path.Combine(dir, "c.txt"), "<QuickCheck>" + Trend("2024-01-15T10:00:00", "Linac1", "Daily 6X", "Photons", 6) + "</QuickCheck>");

            platform.Send("GetAllTreatmentUnitsPTWQuickcheck", new { socket = "ui-units", databasePath = "*.qcw", server = dir, variable = "v1" });
            var settings = Reply(platform, "EhGetAllTreatmentUnitsPTWQuickcheck", "ui-units");
            Assert.Equal("v1", (string)settings["variable"]);
            var message = JObject.Parse((string)settings["results"]);
            // Units come from all matching files whatever their date, so Linac3, which appears
            // only on an earlier day, is still listed.
            Assert.Equal(new[] { "Linac1", "Linac2", "Linac3" }, message["units"].Values<string>().OrderBy(u => u));
            // Modalities are expected in lower-case singular form, so Photons becomes photon.
            // Linac1's two Daily 6X entries must collapse into one energy.
            Assert.Equal(new[] { "Linac1: electron 9 Daily 9E, photon 6 Daily 6X", "Linac2: photon 6 Daily 6X", "Linac3: photon 15 Weekly 15X" },
                message["rooms"].Select(r => r["roomName"] + ": " + string.Join(", ", r["energies"]
                    .Select(e => e["type"] + " " + e["energy"] + " " + e["worklist"]).OrderBy(e => e))).OrderBy(r => r));

            platform.Send("DownloadPTWQuickcheck", new { socket = "ui-trends", databasePath = "*.qcw", server = dir, roomLabel = "Linac1", date = Day });
            // Each trend entry arrives in an event of its own, so each one is found by socket plus
            // its time rather than by arrival order.
            foreach (var time in new[] { "T08:00", "T09:00" })
            {
                // results is JSON text of a one-element array that wraps the entry as TrendData,
                // with the date attribute under @date.
                var trend = Assert.Single(JArray.Parse((string)platform.WaitFor("EhDownloadPTWQuickcheck",
                    m => (string)m["socket"] == "ui-trends" && ((string)m["results"]).Contains(time))["results"]))["TrendData"];
                Assert.Equal(DateTime.Parse("2024-01-15" + time, CultureInfo.InvariantCulture), (DateTime)trend["@date"]);
                Assert.Equal("Linac1", (string)trend["Worklist"]["AdminData"]["AdminValues"]["TreatmentUnit"]);
                Assert.Equal("106", (string)trend["MeasData"]["CAX"]);
            }

            platform.Send("DownloadPTWQuickcheck", new { socket = "ui-nodate", databasePath = "*.qcw", server = dir, roomLabel = "Linac3", date = Day });
            // A unit with no entry on the asked day gets one reply with empty results, not an
            // error.
            Assert.Equal("", (string)Reply(platform, "EhDownloadPTWQuickcheck", "ui-nodate")["results"]);

            platform.Send("DownloadPTWQuickcheck", new { socket = "ui-nofolder", databasePath = "*.qcw", server = Path.Combine(dir, "absent"), roomLabel = "Linac1", date = Day });
            Assert.StartsWith("Error while looking up trend data for PTW Quickcheck.", (string)Reply(platform, "appError", "ui-nofolder")["error"]);
        });

        [Theory]
        [InlineData("EquipmentHub")]
        [InlineData("EquipmentHub.Older")]
        public void PtwQuickcheckListsAUnitWhoseModalityIsNeitherPhotonsNorElectrons(string program) => Run(program, (platform, dir) =>
        {
            // Both entries share unit, worklist and energy but fall on different days. So one room
            // with a single energy of 200 is expected, even though the modality is neither photons
            // nor electrons.
            File.WriteAllText(Path.Combine(dir, "p.qcw"), "<QuickCheck><TrendDataList>" +
                Trend("2024-01-15T08:00:00", "Proton1", "Daily P", "Protons", 200) +
                Trend("2024-01-16T08:00:00", "Proton1", "Daily P", "Protons", 200) + "</TrendDataList></QuickCheck>");

            platform.Send("GetAllTreatmentUnitsPTWQuickcheck", new { socket = "ui-protons", databasePath = "*.qcw", server = dir, variable = "v1" });
            var rooms = JObject.Parse((string)Reply(platform, "EhGetAllTreatmentUnitsPTWQuickcheck", "ui-protons")["results"])["rooms"];
            Assert.Equal(200, (int)Assert.Single(Assert.Single(rooms)["energies"])["energy"]);
        });

        [Theory]
        [InlineData("EquipmentHub")]
        [InlineData("EquipmentHub.Older")]
        public void PtwQuickcheckTakesFractionalMillisecondsAndReportsAMissingSettingsFolder(string program) => Run(program, (platform, dir) =>
        {
            File.WriteAllText(Path.Combine(dir, "a.qcw"), "<QuickCheck><TrendDataList>" +
                Trend("2024-01-15T08:00:00", "Linac1", "Daily 6X", "Photons", 6) + "</TrendDataList></QuickCheck>");

            // JavaScript milliseconds as documented, e.g. "1615460937341.41"
            platform.Send("DownloadPTWQuickcheck", new { socket = "ui-fraction", databasePath = "*.qcw", server = dir, roomLabel = "Linac1", date = Day + ".41" });
            // Fractional milliseconds must still select the same day, so the 08:00 entry comes
            // back.
            Assert.Contains("T08:00", (string)Reply(platform, "EhDownloadPTWQuickcheck", "ui-fraction")["results"]);

            platform.Send("GetAllTreatmentUnitsPTWQuickcheck", new { socket = "ui-nofolder", databasePath = "*.qcw", server = Path.Combine(dir, "absent"), variable = "v1" });
            // A missing folder for the unit list gives an appError with a message of its own.
            Assert.StartsWith("Error while looking up units or energies for PTW Quickcheck.", (string)Reply(platform, "appError", "ui-nofolder")["error"]);
        });
    }
}
