/*
 * Answers socket requests with JSON replies built from two SQL Server databases: one holds
 * integrals, their acquisition metadata and the equipment tables, the other holds test results and
 * protocols. The per-date path reads the integrals of one day and linac first, then loads every
 * test whose measurement is one of those integrals. The recent path runs the other way: it ranks
 * the newest test ids in the test database, loads those tests, then fetches the beam shots they
 * were measured on and hangs each test under its shot. All four test loaders share one query
 * driver and one mapper, which rely on every test query starting with the same 25 columns.
 * Instance methods reply through the shared jsonAnswer and report failures through sendError,
 * while the static *Single variants build their own connection string and reply dictionary from
 * the caller's parameters.
 */
using Newtonsoft.Json;
using SocketIOClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AllaLix
{
    class StarTrackCombinedHandler
    {
        /// <summary>
        /// Holds the select list and joins for one beam shot, with no SELECT keyword and no WHERE.
        /// Callers prepend " SELECT" and append their own filter. The column order (integral id
        /// first, linac name tenth) is the order ReadBeamShot reads by index, so both must change
        /// together.
        /// </summary>
        private const string BeamShotColumns = " i.Id, mm.Energy, mm.EnergyType, mm.FlatteningFilterFree, mm.WedgeInDegree,"
            + " mm.FieldSizeInlineInMm, mm.FieldSizeCrossLineInMm, mm.AcquisitionDate,"
            + " mm.TreatmentDeviceId, la.Name FROM measurement.MeasurementMetadata mm"
            + " INNER JOIN measurement.Integrals i ON i.MetadataId = mm.Id"
            + " LEFT JOIN equipment.LinearAccelerators la ON la.Id = mm.TreatmentDeviceId";
        /// <summary>
        /// Used by GetRecentBeamShots whenever the caller asks for zero or a negative count.
        /// </summary>
        private const int DefaultResultsPerEnergy = 5;
        /// <summary>
        /// Upper bound on results per energy. A request for 80 is cut to 50 before the ranking
        /// query runs.
        /// </summary>
        private const int MaxResultsPerEnergy = 50;
        /// <summary>
        /// Every id becomes one SQL parameter, so a chunk of 2000 ids stays under the
        /// 2100-parameter limit of a single statement.
        /// </summary>
        private const int MaxIdsPerInClause = 2000;

        private string MeasurementConnectionParam { get; set; }
        private string TestConnectionParam { get; set; }

        /// <summary>
        /// This one dictionary is reused for every reply of the instance. sendError puts its
        /// "error" key on a copy, so later replies do not carry it.
        /// </summary>
        Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        /// <summary>
        /// Set once by the constructor. Every reply and error of the instance is emitted on this
        /// socket.
        /// </summary>
        SocketIOClient.SocketIO WebSocket = null;
        /// <summary>
        /// Scratch buffer for WriteToLog. It is emptied after each successful append to the local
        /// log.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Only builds the two connection strings and stores the socket and socket id; no database
        /// is contacted until a request method runs.
        /// </summary>
        public StarTrackCombinedHandler(string measurementDbURI, string measurementDbName, string measurementDbUser, string measurementDbPassword, string measurementTrustedConnection,
            string testDbURI, string testDbName, string testDbUser, string testDbPassword, string testTrustedConnection,
            SocketIOClient.SocketIO socket, string socketId)
        {
            WebSocket = socket;
            jsonAnswer["socket"] = socketId;
            MeasurementConnectionParam = BuildConnectionString(measurementDbURI, measurementDbName, measurementDbUser, measurementDbPassword, measurementTrustedConnection);
            TestConnectionParam = BuildConnectionString(testDbURI, testDbName, testDbUser, testDbPassword, testTrustedConnection);
        }

        // trusted connection: a boolean value, or "SSPI" for Windows authentication
        private static string BuildConnectionString(string uri, string name, string user, string password, string trustedConnection)
        {
            // Server and database name go in first; authentication settings are added only when
            // their inputs are present.
            var builder = new SqlConnectionStringBuilder { DataSource = uri, InitialCatalog = name };
            // Credentials are set when at least one of user or password is given, and a missing
            // half becomes an empty string. With both empty the builder keeps its defaults.
            if (!string.IsNullOrEmpty(user) || !string.IsNullOrEmpty(password))
            {
                builder.UserID = user ?? "";
                builder.Password = password ?? "";
            }
            if (!string.IsNullOrEmpty(trustedConnection))
            {
                // bool.TryParse ignores case, so "true" and "False" both work. A value such as
                // "yes" is neither a boolean nor "SSPI" and is ignored, so integrated security
                // keeps the builder default.
                if (bool.TryParse(trustedConnection, out var trusted))
                    builder.IntegratedSecurity = trusted;
                else if (string.Equals(trustedConnection, "SSPI", StringComparison.OrdinalIgnoreCase))
                    builder.IntegratedSecurity = true;
            }
            return builder.ConnectionString;
        }

        // Collect (1) the integrals acquired on the selected date for the given linac, joined with measurement.MeasurementMetadata, and
        // (2) every test on the test DB whose measurement is one of those integrals, along with its result parameters.
        public void GetCombinedResults(string requestDateFilter, string linacUid)
        {
            // All lists start empty so a day without integrals still serializes as empty arrays
            // rather than nulls.
            var response = new StarTrackCombinedResponse
            {
                integrals = new List<ScanDataEntity>(),
                energyValidationTests = new List<EnergyValidationTestResult>(),
                outputConstancyTests = new List<OutputConstancyTestResult>(),
                lightRadiationFieldCoincidenceTests = new List<LightRadiationFieldCoincidenceTestResult>(),
                profileConstancyTests = new List<ProfileConstancyTestResult>()
            };

            try
            {
                // A malformed date or id throws here or in LoadIntegrals and ends in the catch
                // below, so no partial result is emitted.
                var dateFilter = ParseRequestDate(requestDateFilter);
                var integralIds = new List<string>();
                // Filled by LoadIntegrals and read by MapBaseTestFields, so the tests can carry
                // the linac name that only the measurement database knows.
                var linacNamesById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Fills three outputs at once: the integrals of the response, the ordered list of
                // integral ids, and the id-to-name map.
                LoadIntegrals(dateFilter, linacUid, response, integralIds, linacNamesById);
                SocketConsoleLog.Log("StarTrack", "Found " + response.integrals.Count + " integral(s) for date " + dateFilter.ToString("yyyy-MM-dd"));

                // Skipping the test database when no integral matched avoids building "IN ()",
                // which SQL Server rejects as a syntax error.
                if (integralIds.Count > 0)
                {
                    // One connection is shared by the four loaders. Each loader disposes its
                    // reader before the next command runs, which matters because a connection
                    // without multiple active result sets allows only one open reader.
                    using (var conn = new SqlConnection(TestConnectionParam))
                    {
                        conn.Open();
                        LoadEnergyValidationTests(conn, integralIds, linacNamesById, response.energyValidationTests);
                        LoadOutputConstancyTests(conn, integralIds, linacNamesById, response.outputConstancyTests);
                        LoadLightRadiationTests(conn, integralIds, linacNamesById, response.lightRadiationFieldCoincidenceTests);
                        LoadProfileConstancyTests(conn, integralIds, linacNamesById, response.profileConstancyTests);
                    }
                    SocketConsoleLog.Log("StarTrack", "Found " + response.energyValidationTests.Count + " energy validation, "
                        + response.outputConstancyTests.Count + " output constancy, "
                        + response.lightRadiationFieldCoincidenceTests.Count + " light radiation, "
                        + response.profileConstancyTests.Count + " profile constancy test(s) for date " + dateFilter.ToString("yyyy-MM-dd"));
                }
            }
            catch (Exception e)
            {
                // The exception text goes only to the logs; the client receives just the message.
                sendError("Error while fetching combined StarTrack results", e.ToString());
                return;
            }

            // The response is serialized to a JSON string and stored under "results", so the
            // socket payload carries JSON text inside its JSON object.
            jsonAnswer["results"] = JsonConvert.SerializeObject(response);
            WebSocket.EmitAsync("EhStarTrackGetCombinedResults", jsonAnswer);
        }

        // the date arrives either as a date string or as epoch milliseconds
        private static DateTime ParseRequestDate(string requestDateFilter)
        {
            // Any text that parses as a long, including a negative one or an all-digit compact
            // date, is treated as milliseconds since the Unix epoch.
            if (long.TryParse(requestDateFilter, out var epochMillis))
            {
                var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // The epoch is UTC, so the returned day is the UTC day. For example, 86400000 ms
                // is exactly one day after the epoch start, and .Date yields midnight of that
                // second day.
                return epoch.AddMilliseconds(epochMillis).Date;
            }
            // A string that carries an offset is converted to local time by DateTime.Parse before
            // .Date is taken. Unparseable text throws a FormatException, which the caller's catch
            // reports.
            return DateTime.Parse(requestDateFilter, CultureInfo.InvariantCulture).Date;
        }

        private void LoadIntegrals(DateTime dateFilter, string linacUid, StarTrackCombinedResponse response,
            List<string> integralIds, Dictionary<string, string> linacNamesById)
        {
            // The day is matched as the half-open range [day, next day), so acquisitions at any
            // time of that day are included and midnight of the following day is not.
            string query = " SELECT i.Id, mm.Energy, mm.EnergyType, mm.FlatteningFilterFree, mm.WedgeInDegree,"
                + " mm.FieldSizeInlineInMm, mm.FieldSizeCrossLineInMm, mm.AcquisitionDate,"
                + " mm.TreatmentDeviceId, la.Name FROM measurement.MeasurementMetadata mm"
                + " INNER JOIN measurement.Integrals i ON i.MetadataId = mm.Id"
                + " LEFT JOIN equipment.LinearAccelerators la ON la.Id = mm.TreatmentDeviceId"
                + " WHERE mm.AcquisitionDate >= @filterDate AND mm.AcquisitionDate < @nextDate"
                + " AND mm.TreatmentDeviceId = @linacUid"
                + " ORDER BY i.Id;";

            using (var conn = new SqlConnection(MeasurementConnectionParam))
            {
                conn.Open();
                using (var command = new SqlCommand(query, conn))
                {
                    // Both bounds are sent as SQL date values, which hold no time part.
                    command.Parameters.Add("@filterDate", SqlDbType.Date).Value = dateFilter;
                    command.Parameters.Add("@nextDate", SqlDbType.Date).Value = dateFilter.AddDays(1);
                    // Guid.Parse throws on a malformed linac id before the query runs.
                    command.Parameters.Add("@linacUid", SqlDbType.UniqueIdentifier).Value = Guid.Parse(linacUid);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var entity = new ScanDataEntity();
                            entity.integralId = reader[0].ToString();
                            // The energy stays text here but is normalized. The reader turns a
                            // decimal into text with the current culture, so "6,5" can appear and
                            // is rewritten to "6.5".
                            entity.energy = NormalizeNumericString(reader[1].ToString());
                            entity.energyType = reader[2].ToString();
                            entity.flatteningFilterFree = ConvertToBoolOrNull(reader[3].ToString());
                            entity.wedgeInDegree = ConvertToDoubleOrNull(reader[4].ToString());
                            entity.fieldSizeInlineInMm = ConvertToDoubleOrNull(reader[5].ToString());
                            entity.fieldSizeCrossLineInMm = ConvertToDoubleOrNull(reader[6].ToString());
                            // ReadIsoDate gives "" for a NULL acquisition date.
                            entity.acquisitionDate = ReadIsoDate(reader, 7);
                            string treatmentDeviceId = reader[8].ToString();
                            string treatmentDeviceName = reader[9].ToString();
                            entity.treatmentDeviceId = treatmentDeviceId;
                            entity.treatmentDeviceName = treatmentDeviceName;
                            // A name is recorded only when both id and name are present. A later
                            // row for the same linac overwrites an earlier one.
                            if (!string.IsNullOrEmpty(treatmentDeviceId) && !string.IsNullOrEmpty(treatmentDeviceName))
                                linacNamesById[treatmentDeviceId] = treatmentDeviceName;
                            // integralIds keeps the same ORDER BY i.Id order as response.integrals
                            // and is the list the test queries filter on.
                            integralIds.Add(entity.integralId);
                            response.integrals.Add(entity);
                        }
                    }
                }
            }
        }

        // the 25 base test columns come first (same order for all four queries), then the test-specific columns and
        // the result parameters: p.Id, p.Parameter, p.IsRelative, p.Unit, p.MeasuredValue, p.ExpectedValue,
        // p.WarningTolerance, p.ErrorTolerance, p.IsActive (and p.Direction, except for output constancy)
        private void LoadEnergyValidationTests(SqlConnection conn, List<string> ids,
            Dictionary<string, string> linacNamesById, List<EnergyValidationTestResult> sink, bool byTestId = false)
        {
            // With byTestId false the ids are integral ids matched against t.MeasurementId; with
            // true they are test ids matched against t.Id. The {0} placeholder is filled by
            // ExecuteTestQuery.
            string query = " SELECT t.Id, t.TestType, t.State, t.Completed, t.TreatmentDeviceId, t.TreatmentDeviceType,"
                + " t.Energy, t.EnergyType, t.FlatteningFilterFree, t.WedgeType, t.WedgeInDegree,"
                + " t.FieldSizeInlineInMm, t.FieldSizeCrossLineInMm, t.ElectronApplicatorType, t.CollimatorAngleInDegree,"
                + " t.GantryAngleInDegree, t.DeliveredMonitorUnits, t.SourceDetectorDistanceInMm, t.SourceSurfaceDistanceInMm,"
                + " t.PhantomName, t.DetectorPosition, t.DetectorRotation, t.Note, t.Created, t.MeasurementId,"
                + " p.Id, p.Parameter, p.IsRelative, p.Unit, p.MeasuredValue, p.ExpectedValue,"
                + " p.WarningTolerance, p.ErrorTolerance, p.IsActive, p.Direction"
                + " FROM startrack.EnergyValidationTests t"
                + " LEFT JOIN startrack.TestResultParameters p ON p.EnergyValidationTestEntityId = t.Id"
                + (byTestId ? " WHERE t.Id IN ({0})" : " WHERE t.MeasurementId IN ({0})") + " ORDER BY t.Id, p.Id;";

            // Rows come one per result parameter of a test. The first row of a test builds the
            // object, and later rows of the same test only add parameters.
            ExecuteTestQuery(conn, query, ids, sink, (reader, map, order) =>
            {
                string testId = reader[0].ToString();
                if (!map.ContainsKey(testId))
                {
                    var test = new EnergyValidationTestResult();
                    MapBaseTestFields(reader, test, linacNamesById);
                    map[testId] = test;
                    order.Add(testId);
                }
                // Column 25 is p.Id. The LEFT JOIN yields one row with NULL parameter columns for
                // a test that has no parameters, so the test is kept with an empty list.
                if (!reader.IsDBNull(25)) map[testId].parameters.Add(ReadParameter(reader, 25, hasDirection: true));
            });
        }

        private void LoadOutputConstancyTests(SqlConnection conn, List<string> ids,
            Dictionary<string, string> linacNamesById, List<OutputConstancyTestResult> sink, bool byTestId = false)
        {
            // Output constancy tests have no MeasurementId column of their own; they are linked to
            // measurements through the MeasurementsWithCax table.
            string query = " SELECT t.Id, t.TestType, t.State, t.Completed, t.TreatmentDeviceId, t.TreatmentDeviceType,"
                + " t.Energy, t.EnergyType, t.FlatteningFilterFree, t.WedgeType, t.WedgeInDegree,"
                + " t.FieldSizeInlineInMm, t.FieldSizeCrossLineInMm, t.ElectronApplicatorType, t.CollimatorAngleInDegree,"
                + " t.GantryAngleInDegree, t.DeliveredMonitorUnits, t.SourceDetectorDistanceInMm, t.SourceSurfaceDistanceInMm,"
                + " t.PhantomName, t.DetectorPosition, t.DetectorRotation, t.Note, t.Created,"
                + " CAST(NULL AS uniqueidentifier) AS MeasurementId,"
                + " p.Id, p.Parameter, p.IsRelative, p.Unit, p.MeasuredValue, p.ExpectedValue,"
                + " p.WarningTolerance, p.ErrorTolerance, p.IsActive"
                + " FROM startrack.OutputConstancyTests t"
                + " LEFT JOIN startrack.TestResultParameters p ON p.OutputConstancyTestEntityId = t.Id"
                + (byTestId
                    ? " WHERE t.Id IN ({0})"
                    : " WHERE t.Id IN (SELECT DISTINCT m.OutputConstancyTestEntityId"
                    + " FROM startrack.MeasurementsWithCax m"
                    + " WHERE m.OutputConstancyTestEntityId IS NOT NULL"
                    + " AND m.MeasurementId IN ({0}))")
                + " ORDER BY t.Id, p.Id;";

            // The returned list holds the ids of the tests added to the sink in this call, in
            // first-seen order.
            var testIds = ExecuteTestQuery(conn, query, ids, sink, (reader, map, order) =>
            {
                string testId = reader[0].ToString();
                if (!map.ContainsKey(testId))
                {
                    var test = new OutputConstancyTestResult();
                    MapBaseTestFields(reader, test, linacNamesById);
                    // Created empty here and filled by LoadOutputConstancyMeasurements after the
                    // test reader is closed.
                    test.measurements = new List<MeasurementWithCaxEntry>();
                    map[testId] = test;
                    order.Add(testId);
                }
                if (!reader.IsDBNull(25)) map[testId].parameters.Add(ReadParameter(reader, 25, hasDirection: false));
            });
            // The link query runs over every test in the sink, not only the requested ids. In the
            // combined path the sink starts empty, and in the chunked path it is the fresh
            // per-chunk list, so in both cases it holds only this call's tests.
            if (testIds.Count > 0) LoadOutputConstancyMeasurements(conn, sink);
        }

        // one or more CAX measurements can be linked to each Output Constancy test (startrack.MeasurementsWithCax)
        private void LoadOutputConstancyMeasurements(SqlConnection conn, List<OutputConstancyTestResult> tests)
        {
            // Case-insensitive keys let the link table's test ids find their test however each
            // side formats the GUID text.
            var testsById = new Dictionary<string, OutputConstancyTestResult>(StringComparer.OrdinalIgnoreCase);
            var testIds = new List<string>(tests.Count);
            foreach (var test in tests)
            {
                testsById[test.id] = test;
                testIds.Add(test.id);
            }

            using (var command = new SqlCommand("", conn))
            {
                // This command uses its own "tid" parameters, one per test in the sink.
                string inClause = AddGuidInClauseParams(command, testIds, "tid");
                command.CommandText = string.Format(
                    " SELECT m.Id, m.MeasurementId, m.CaxValueInCounts, m.OutputFactor, m.CaxValueInDose,"
                    + " m.OutputConstancyTestEntityId"
                    + " FROM startrack.MeasurementsWithCax m"
                    + " WHERE m.OutputConstancyTestEntityId IN ({0})"
                    + " ORDER BY m.OutputConstancyTestEntityId, m.Id;",
                    inClause);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var entry = new MeasurementWithCaxEntry
                        {
                            id = reader[0].ToString(),
                            measurementId = reader[1].ToString(),
                            caxValueInCounts = ConvertToDoubleOrNull(reader[2].ToString()),
                            outputFactor = ConvertToDoubleOrNull(reader[3].ToString()),
                            caxValueInDose = ConvertToDoubleOrNull(reader[4].ToString())
                        };
                        // Link rows are matched back to their test by the last column. A row whose
                        // test is not in the dictionary is skipped.
                        if (!testsById.TryGetValue(reader[5].ToString(), out var test)) continue;
                        // Rows are ordered by test and then by link id, so each test's
                        // measurements keep m.Id order. All links of the test are added, including
                        // ones to integrals that were not requested.
                        test.measurements.Add(entry);
                    }
                }
            }
        }

        private void LoadLightRadiationTests(SqlConnection conn, List<string> ids,
            Dictionary<string, string> linacNamesById, List<LightRadiationFieldCoincidenceTestResult> sink, bool byTestId = false)
        {
            // Same 25 base columns as the energy validation query, followed by four settings
            // columns at indices 25 to 28. The parameter columns therefore start at index 29.
            string query = " SELECT t.Id, t.TestType, t.State, t.Completed, t.TreatmentDeviceId, t.TreatmentDeviceType,"
                + " t.Energy, t.EnergyType, t.FlatteningFilterFree, t.WedgeType, t.WedgeInDegree,"
                + " t.FieldSizeInlineInMm, t.FieldSizeCrossLineInMm, t.ElectronApplicatorType, t.CollimatorAngleInDegree,"
                + " t.GantryAngleInDegree, t.DeliveredMonitorUnits, t.SourceDetectorDistanceInMm, t.SourceSurfaceDistanceInMm,"
                + " t.PhantomName, t.DetectorPosition, t.DetectorRotation, t.Note, t.Created, t.MeasurementId,"
                + " t.UseProjection, t.UseOffAxisPixels, t.FieldWidthAtLevel, t.FieldWidthAlgorithm,"
                + " p.Id, p.Parameter, p.IsRelative, p.Unit, p.MeasuredValue, p.ExpectedValue,"
                + " p.WarningTolerance, p.ErrorTolerance, p.IsActive, p.Direction"
                + " FROM startrack.LightRadiationFieldCoincidenceTests t"
                + " LEFT JOIN startrack.TestResultParameters p ON p.LightRadiationFieldCoincidenceTestEntityId = t.Id"
                + (byTestId ? " WHERE t.Id IN ({0})" : " WHERE t.MeasurementId IN ({0})") + " ORDER BY t.Id, p.Id;";

            ExecuteTestQuery(conn, query, ids, sink, (reader, map, order) =>
            {
                string testId = reader[0].ToString();
                if (!map.ContainsKey(testId))
                {
                    var test = new LightRadiationFieldCoincidenceTestResult();
                    MapBaseTestFields(reader, test, linacNamesById);
                    // Bit columns read as "True" or "False". NULL becomes "" and ConvertToBool
                    // turns it into false.
                    test.useProjection = ConvertToBool(reader[25].ToString());
                    test.useOffAxisPixels = ConvertToBool(reader[26].ToString());
                    test.fieldWidthAtLevel = ConvertToIntOrNull(reader[27].ToString());
                    // fieldWidthAtLevel may stay null, but a NULL or non-numeric algorithm value
                    // becomes 0.
                    test.fieldWidthAlgorithm = ConvertToIntOrNull(reader[28].ToString()) ?? 0;
                    map[testId] = test;
                    order.Add(testId);
                }
                // The parameters start four columns later than in the energy validation query,
                // hence index 29.
                if (!reader.IsDBNull(29)) map[testId].parameters.Add(ReadParameter(reader, 29, hasDirection: true));
            });
        }

        private void LoadProfileConstancyTests(SqlConnection conn, List<string> ids,
            Dictionary<string, string> linacNamesById, List<ProfileConstancyTestResult> sink, bool byTestId = false)
        {
            // Six flag columns (25 to 30) and four protocol columns (31 to 34) follow the base
            // columns, so the parameter columns start at index 35.
            string query = " SELECT t.Id, t.TestType, t.State, t.Completed, t.TreatmentDeviceId, t.TreatmentDeviceType,"
                + " t.Energy, t.EnergyType, t.FlatteningFilterFree, t.WedgeType, t.WedgeInDegree,"
                + " t.FieldSizeInlineInMm, t.FieldSizeCrossLineInMm, t.ElectronApplicatorType, t.CollimatorAngleInDegree,"
                + " t.GantryAngleInDegree, t.DeliveredMonitorUnits, t.SourceDetectorDistanceInMm, t.SourceSurfaceDistanceInMm,"
                + " t.PhantomName, t.DetectorPosition, t.DetectorRotation, t.Note, t.Created, t.MeasurementId,"
                + " t.Crossline, t.Inline, t.RisingDiagonal, t.FallingDiagonal, t.UseProjection, t.UseOffAxisPixels,"
                + " pr.Id, pr.Name, pr.Description, pr.EnergyType,"
                + " p.Id, p.Parameter, p.IsRelative, p.Unit, p.MeasuredValue, p.ExpectedValue,"
                + " p.WarningTolerance, p.ErrorTolerance, p.IsActive, p.Direction"
                + " FROM startrack.ProfileConstancyTests t"
                + " LEFT JOIN startrack.Protocols pr ON pr.Id = t.ProtocolId"
                + " LEFT JOIN startrack.TestResultParameters p ON p.ProfileConstancyTestEntityId = t.Id"
                + (byTestId ? " WHERE t.Id IN ({0})" : " WHERE t.MeasurementId IN ({0})") + " ORDER BY t.Id, p.Id;";

            ExecuteTestQuery(conn, query, ids, sink, (reader, map, order) =>
            {
                string testId = reader[0].ToString();
                if (!map.ContainsKey(testId))
                {
                    var test = new ProfileConstancyTestResult();
                    MapBaseTestFields(reader, test, linacNamesById);
                    // Like the light/radiation flags, each direction flag reads false when NULL.
                    test.crossline = ConvertToBool(reader[25].ToString());
                    test.inline = ConvertToBool(reader[26].ToString());
                    test.risingDiagonal = ConvertToBool(reader[27].ToString());
                    test.fallingDiagonal = ConvertToBool(reader[28].ToString());
                    test.useProjection = ConvertToBool(reader[29].ToString());
                    test.useOffAxisPixels = ConvertToBool(reader[30].ToString());
                    test.protocolId = reader[31].ToString();
                    test.protocolName = reader[32].ToString();
                    test.protocolDescription = reader[33].ToString();
                    test.protocolEnergyType = reader[34].ToString();
                    map[testId] = test;
                    order.Add(testId);
                }
                // Index 35 is p.Id, after 25 base columns, 6 flags and 4 protocol columns.
                if (!reader.IsDBNull(35)) map[testId].parameters.Add(ReadParameter(reader, 35, hasDirection: true));
            });
        }

        // shared driver for the four test queries; rowHandler maps every row, and each test is appended to the sink
        // in the order it first appears among the rows
        private List<string> ExecuteTestQuery<T>(SqlConnection conn, string queryTemplate, List<string> integralIds,
            List<T> sink, Action<SqlDataReader, Dictionary<string, T>, List<string>> rowHandler) where T : StarTrackTestBase
        {
            // map deduplicates the tests over their rows, and order records first appearance. The
            // query's ORDER BY t.Id only makes that order deterministic.
            var map = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            using (var command = new SqlCommand("", conn))
            {
                // The "mid" prefix is used whether the ids are integral ids or test ids. Each id
                // must be a valid GUID, or Guid.Parse throws.
                string inClause = AddGuidInClauseParams(command, integralIds, "mid");
                // string.Format puts the parameter list in place of {0}. The templates contain no
                // other braces, which Format would otherwise treat as placeholders.
                command.CommandText = string.Format(queryTemplate, inClause);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read()) rowHandler(reader, map, order);
                }
            }
            // Tests are appended after the reader has closed, so the sink never holds a test whose
            // later parameter rows are still unread.
            foreach (var key in order) sink.Add(map[key]);
            return order;
        }

        // GUIDs are passed as parameters (never concatenated); returns the IN-clause body
        private static string AddGuidInClauseParams(SqlCommand cmd, IReadOnlyList<string> ids, string prefix)
        {
            // For ids [a, b] and prefix "mid" the result is "@mid0,@mid1", and two
            // uniqueidentifier parameters with those names are added to cmd.
            var inClause = new StringBuilder();
            for (int i = 0; i < ids.Count; i++)
            {
                if (i > 0) inClause.Append(',');
                string paramName = "@" + prefix + i;
                inClause.Append(paramName);
                // A malformed id throws here. An empty list yields "" and therefore "IN ()", which
                // is why callers check for ids first.
                cmd.Parameters.Add(paramName, SqlDbType.UniqueIdentifier).Value = Guid.Parse(ids[i]);
            }
            return inClause.ToString();
        }

        // maps the 25 base columns shared by the four test queries (t.Id ... t.MeasurementId)
        private void MapBaseTestFields(SqlDataReader reader, StarTrackTestBase target, Dictionary<string, string> linacNamesById)
        {
            // Column indices must match the 25-column prefix of every test query. Adding a base
            // column means shifting the extra and parameter indices in all four loaders.
            target.id = reader[0].ToString();
            target.testType = reader[1].ToString();
            target.state = reader[2].ToString();
            target.completed = ReadIsoDate(reader, 3);
            string treatmentDeviceId = reader[4].ToString();
            target.treatmentDeviceId = treatmentDeviceId;
            // In the combined path the map already holds the names from the integrals. In the
            // recent path it is still empty at this point, so the name is "" until FillDeviceName
            // runs.
            target.treatmentDeviceName = linacNamesById.TryGetValue(treatmentDeviceId, out var linacName) ? linacName : "";
            target.treatmentDeviceType = reader[5].ToString();
            // Unlike ScanDataEntity, where energy stays text, tests carry energy as a nullable
            // double.
            target.energy = ConvertToDoubleOrNull(reader[6].ToString());
            target.energyType = reader[7].ToString();
            target.flatteningFilterFree = ConvertToBoolOrNull(reader[8].ToString());
            target.wedgeType = reader[9].ToString();
            target.wedgeInDegree = ConvertToDoubleOrNull(reader[10].ToString());
            target.fieldSizeInlineInMm = ConvertToDoubleOrNull(reader[11].ToString());
            target.fieldSizeCrossLineInMm = ConvertToDoubleOrNull(reader[12].ToString());
            target.electronApplicatorType = reader[13].ToString();
            target.collimatorAngleInDegree = ConvertToDoubleOrNull(reader[14].ToString());
            target.gantryAngleInDegree = ConvertToDoubleOrNull(reader[15].ToString());
            target.deliveredMonitorUnits = ConvertToIntOrNull(reader[16].ToString());
            target.sourceDetectorDistanceInMm = ConvertToDoubleOrNull(reader[17].ToString());
            target.sourceSurfaceDistanceInMm = ConvertToDoubleOrNull(reader[18].ToString());
            target.phantomName = reader[19].ToString();
            target.detectorPosition = reader[20].ToString();
            target.detectorRotation = reader[21].ToString();
            target.note = reader[22].ToString();
            target.created = ReadIsoDate(reader, 23);
            // GUID text for tests linked directly to a measurement, and "" for output constancy
            // tests because of the NULL placeholder column.
            target.measurementId = reader[24].ToString();
            // Each test gets its own list, which the row handlers append to.
            target.parameters = new List<TestResultParameterEntry>();
        }

        // result parameters shared by the queries: Id, Parameter, IsRelative, Unit, MeasuredValue, ExpectedValue,
        // WarningTolerance, ErrorTolerance, IsActive (+ Direction when the query selects it)
        private TestResultParameterEntry ReadParameter(SqlDataReader reader, int startIndex, bool hasDirection)
        {
            // Reads ten consecutive columns starting at startIndex, or nine when there is no
            // Direction column. Flags read as false and numbers as null when their column is NULL.
            return new TestResultParameterEntry
            {
                id = reader[startIndex].ToString(),
                parameter = reader[startIndex + 1].ToString(),
                isRelative = ConvertToBool(reader[startIndex + 2].ToString()),
                unit = reader[startIndex + 3].ToString(),
                measuredValue = ConvertToDoubleOrNull(reader[startIndex + 4].ToString()),
                expectedValue = ConvertToDoubleOrNull(reader[startIndex + 5].ToString()),
                warningTolerance = ConvertToDoubleOrNull(reader[startIndex + 6].ToString()),
                errorTolerance = ConvertToDoubleOrNull(reader[startIndex + 7].ToString()),
                isActive = ConvertToBool(reader[startIndex + 8].ToString()),
                direction = hasDirection ? reader[startIndex + 9].ToString() : ""
            };
        }

        private static BeamShotEntry ReadBeamShot(SqlDataReader reader, Dictionary<string, string> linacNamesById)
        {
            // Besides building the entry, this records the linac name in the shared map.
            // FillDeviceName later copies the name to the tests from that map.
            string treatmentDeviceId = reader[8].ToString();
            string treatmentDeviceName = reader[9].ToString();
            if (!string.IsNullOrEmpty(treatmentDeviceId) && !string.IsNullOrEmpty(treatmentDeviceName))
                linacNamesById[treatmentDeviceId] = treatmentDeviceName;
            return new BeamShotEntry
            {
                integralId = reader[0].ToString(),
                energy = NormalizeNumericString(reader[1].ToString()),
                energyType = reader[2].ToString(),
                flatteningFilterFree = ConvertToBoolOrNull(reader[3].ToString()),
                wedgeInDegree = ConvertToDoubleOrNull(reader[4].ToString()),
                fieldSizeInlineInMm = ConvertToDoubleOrNull(reader[5].ToString()),
                fieldSizeCrossLineInMm = ConvertToDoubleOrNull(reader[6].ToString()),
                acquisitionDate = ReadIsoDate(reader, 7),
                treatmentDeviceId = treatmentDeviceId,
                treatmentDeviceName = treatmentDeviceName,
                energyValidationTests = new List<EnergyValidationTestResult>(),
                outputConstancyTests = new List<OutputConstancyTestResult>(),
                lightRadiationFieldCoincidenceTests = new List<LightRadiationFieldCoincidenceTestResult>(),
                profileConstancyTests = new List<ProfileConstancyTestResult>()
            };
        }

        // Last test results per test type and energy, grouped by the beam shot (integral) they were measured on;
        // an output constancy test is attached to the latest of its measurements.
        public void GetRecentBeamShots(int perEnergy, string linacUid)
        {
            // Clamping example: 0 or -3 becomes 5, 12 stays 12, and 80 becomes 50. The clamped
            // value is echoed back in perEnergyLimit.
            if (perEnergy <= 0) perEnergy = DefaultResultsPerEnergy;
            perEnergy = Math.Min(perEnergy, MaxResultsPerEnergy);

            var response = new StarTrackBeamShotResponse
            {
                beamShots = new List<BeamShotEntry>(),
                perEnergyLimit = perEnergy
            };

            try
            {
                // Parsed before any connection opens, so a malformed id fails without touching
                // either database.
                var linacGuid = Guid.Parse(linacUid);
                var linacNamesById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var energyValidationTests = new List<EnergyValidationTestResult>();
                var outputConstancyTests = new List<OutputConstancyTestResult>();
                var lightRadiationTests = new List<LightRadiationFieldCoincidenceTestResult>();
                var profileConstancyTests = new List<ProfileConstancyTestResult>();

                // Test-database work finishes and the connection closes before the measurement
                // database is queried.
                using (var testConn = new SqlConnection(TestConnectionParam))
                {
                    testConn.Open();
                    // Always holds all four table keys, even when a table has no matches, so the
                    // lookups below cannot throw.
                    var ranked = RankRecentTestIds(testConn, linacGuid, perEnergy);
                    // Each chunk of ranked test ids is loaded by id. Tests come back in t.Id order
                    // within a chunk, not in recency order.
                    LoadInChunks(ranked["EnergyValidationTests"], energyValidationTests,
                        (ids, sink) => LoadEnergyValidationTests(testConn, ids, linacNamesById, sink, byTestId: true));
                    LoadInChunks(ranked["OutputConstancyTests"], outputConstancyTests,
                        (ids, sink) => LoadOutputConstancyTests(testConn, ids, linacNamesById, sink, byTestId: true));
                    LoadInChunks(ranked["LightRadiationFieldCoincidenceTests"], lightRadiationTests,
                        (ids, sink) => LoadLightRadiationTests(testConn, ids, linacNamesById, sink, byTestId: true));
                    LoadInChunks(ranked["ProfileConstancyTests"], profileConstancyTests,
                        (ids, sink) => LoadProfileConstancyTests(testConn, ids, linacNamesById, sink, byTestId: true));
                }

                // the beam shots come from the measurement DB
                var measurementIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The HashSet removes duplicates when several tests share one integral.
                foreach (var test in energyValidationTests)
                    if (!string.IsNullOrEmpty(test.measurementId)) measurementIds.Add(test.measurementId);
                foreach (var test in lightRadiationTests)
                    if (!string.IsNullOrEmpty(test.measurementId)) measurementIds.Add(test.measurementId);
                foreach (var test in profileConstancyTests)
                    if (!string.IsNullOrEmpty(test.measurementId)) measurementIds.Add(test.measurementId);
                // Output constancy tests contribute every linked measurement, since any of them
                // may turn out to be the latest shot.
                foreach (var test in outputConstancyTests)
                    foreach (var entry in test.measurements ?? new List<MeasurementWithCaxEntry>())
                        if (!string.IsNullOrEmpty(entry.measurementId)) measurementIds.Add(entry.measurementId);

                // Integrals missing from the measurement database are simply absent from the
                // result, and their tests are counted as omitted below.
                var beamShotsById = LoadBeamShotsById(measurementIds.ToList(), linacNamesById);

                // Counts tests whose measurement id has no beam shot. For output constancy, a test
                // counts only when none of its linked measurements was found.
                int omittedResults = 0;
                foreach (var test in energyValidationTests)
                    if (TryGetShot(beamShotsById, test.measurementId, out var shot)) shot.energyValidationTests.Add(test);
                    else omittedResults++;
                foreach (var test in lightRadiationTests)
                    if (TryGetShot(beamShotsById, test.measurementId, out var shot)) shot.lightRadiationFieldCoincidenceTests.Add(test);
                    else omittedResults++;
                foreach (var test in profileConstancyTests)
                    if (TryGetShot(beamShotsById, test.measurementId, out var shot)) shot.profileConstancyTests.Add(test);
                    else omittedResults++;
                foreach (var test in outputConstancyTests)
                {
                    // An output constancy test goes under exactly one shot, the found measurement
                    // with the latest acquisition date.
                    BeamShotEntry latestShot = null;
                    foreach (var entry in test.measurements ?? new List<MeasurementWithCaxEntry>())
                    {
                        // The comparison is strict, so on equal dates the measurement listed first
                        // keeps the test. Dates that fail to parse compare as the minimum value.
                        if (TryGetShot(beamShotsById, entry.measurementId, out var shot)
                            && (latestShot == null || ParseIsoDate(shot.acquisitionDate) > ParseIsoDate(latestShot.acquisitionDate)))
                            latestShot = shot;
                    }
                    if (latestShot != null) latestShot.outputConstancyTests.Add(test);
                    else omittedResults++;
                }

                // Runs after LoadBeamShotsById has collected the linac names, which were not yet
                // known when MapBaseTestFields ran.
                foreach (var test in energyValidationTests) FillDeviceName(test, linacNamesById);
                foreach (var test in outputConstancyTests) FillDeviceName(test, linacNamesById);
                foreach (var test in lightRadiationTests) FillDeviceName(test, linacNamesById);
                foreach (var test in profileConstancyTests) FillDeviceName(test, linacNamesById);

                // Shots that were fetched only as non-latest output constancy measurements hold no
                // tests and are dropped. The newest shot comes first, and shots with unparseable
                // dates sort last.
                response.beamShots = beamShotsById.Values
                    .Where(shot => shot.energyValidationTests.Count > 0 || shot.outputConstancyTests.Count > 0
                        || shot.lightRadiationFieldCoincidenceTests.Count > 0 || shot.profileConstancyTests.Count > 0)
                    .OrderByDescending(shot => ParseIsoDate(shot.acquisitionDate))
                    .ToList();
                response.omittedResults = omittedResults;
                if (omittedResults > 0)
                    SocketConsoleLog.Log("StarTrack", omittedResults + " recent test result(s) were left out because their measurement was not found in the measurement database");
                SocketConsoleLog.Log("StarTrack", "Returned " + response.beamShots.Count + " beam-shot(s) holding the last " + perEnergy
                    + " result(s) per test and energy (" + energyValidationTests.Count + " energy validation, "
                    + outputConstancyTests.Count + " output constancy, "
                    + lightRadiationTests.Count + " light radiation, "
                    + profileConstancyTests.Count + " profile constancy)");
            }
            catch (Exception e)
            {
                sendError("Error while fetching recent StarTrack results", e.ToString());
                return;
            }

            // Sent only when the whole try block succeeded.
            jsonAnswer["results"] = JsonConvert.SerializeObject(response);
            WebSocket.EmitAsync("EhStarTrackGetRecentBeamShots", jsonAnswer);
        }

        // test DB: the last perEnergy completed results of every test type per energy and flattening filter
        // (profile constancy split again per protocol) that are linked to a measurement
        private static Dictionary<string, List<string>> RankRecentTestIds(SqlConnection conn, Guid linacUid, int perEnergy)
        {
            // Each tuple holds a table name, extra PARTITION BY columns and an extra filter. Only
            // tests that are completed and linked to a measurement are ranked; output constancy
            // tests need at least one link row.
            var tables = new[]
            {
                Tuple.Create("EnergyValidationTests", "", " AND t.Completed IS NOT NULL AND t.MeasurementId IS NOT NULL"),
                Tuple.Create("OutputConstancyTests", "",
                    " AND t.Completed IS NOT NULL AND EXISTS (SELECT 1 FROM startrack.MeasurementsWithCax m"
                    + " WHERE m.OutputConstancyTestEntityId = t.Id AND m.MeasurementId IS NOT NULL)"),
                Tuple.Create("LightRadiationFieldCoincidenceTests", "", " AND t.Completed IS NOT NULL AND t.MeasurementId IS NOT NULL"),
                Tuple.Create("ProfileConstancyTests", ", t.ProtocolId", " AND t.Completed IS NOT NULL AND t.MeasurementId IS NOT NULL")
            };

            // Pre-seeding the keys means a table with no rows still maps to an empty list.
            var recentIds = new Dictionary<string, List<string>>();
            var sql = new StringBuilder();
            foreach (var table in tables)
            {
                recentIds[table.Item1] = new List<string>();
                if (sql.Length > 0) sql.Append(" UNION ALL");
                // One SELECT per table is joined with UNION ALL into one statement. The table name
                // is written as a literal label in the first column so rows can be routed back to
                // their list. Table names come from the fixed array, while the linac id and the
                // limit are parameters.
                sql.Append(" SELECT '" + table.Item1 + "', x.Id FROM ("
                    + " SELECT t.Id, ROW_NUMBER() OVER (PARTITION BY t.Energy, t.EnergyType, t.FlatteningFilterFree" + table.Item2
                    + " ORDER BY t.Created DESC) AS rn"
                    + " FROM startrack." + table.Item1 + " t"
                    + " WHERE t.TreatmentDeviceId = @linacUid" + table.Item3
                    + ") x WHERE x.rn <= @perEnergy");
            }

            using (var command = new SqlCommand(sql.ToString() + ";", conn))
            {
                // A single @linacUid and a single @perEnergy serve all four unioned parts.
                command.Parameters.Add("@linacUid", SqlDbType.UniqueIdentifier).Value = linacUid;
                command.Parameters.Add("@perEnergy", SqlDbType.Int).Value = perEnergy;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read()) recentIds[reader.GetString(0)].Add(reader[1].ToString());
                }
            }
            return recentIds;
        }

        // measurement DB: the beam shots (integral metadata + linac name) of the given integrals
        private Dictionary<string, BeamShotEntry> LoadBeamShotsById(List<string> integralIds, Dictionary<string, string> linacNamesById)
        {
            // Keys are integral ids, matched case-insensitively against the measurement ids stored
            // on the tests.
            var beamShotsById = new Dictionary<string, BeamShotEntry>(StringComparer.OrdinalIgnoreCase);
            // Returns before opening a connection, which also avoids an empty IN clause.
            if (integralIds.Count == 0) return beamShotsById;

            using (var conn = new SqlConnection(MeasurementConnectionParam))
            {
                conn.Open();
                // Example: 4500 ids are queried as ranges of 2000, 2000 and 500, each with its own
                // command and parameters.
                for (int offset = 0; offset < integralIds.Count; offset += MaxIdsPerInClause)
                {
                    var chunk = integralIds.GetRange(offset, Math.Min(MaxIdsPerInClause, integralIds.Count - offset));
                    using (var command = new SqlCommand("", conn))
                    {
                        string inClause = AddGuidInClauseParams(command, chunk, "iid");
                        // The same beam-shot column list as ReadBeamShot expects, filtered to the
                        // chunk's integral ids.
                        command.CommandText = " SELECT" + BeamShotColumns + " WHERE i.Id IN (" + inClause + ");";
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var shot = ReadBeamShot(reader, linacNamesById);
                                // Keyed by integral id; a repeated id overwrites the earlier
                                // entry.
                                beamShotsById[shot.integralId] = shot;
                            }
                        }
                    }
                }
            }
            return beamShotsById;
        }

        // caps the number of GUIDs per IN clause (SQL Server supports at most 2100 parameters per statement)
        private static void LoadInChunks<T>(List<string> ids, List<T> sink, Action<List<string>, List<T>> loader)
        {
            // Example: 2500 ids give chunks 0 to 1999 and 2000 to 2499; an empty list runs no
            // chunk and leaves the sink unchanged.
            for (int offset = 0; offset < ids.Count; offset += MaxIdsPerInClause)
            {
                var chunk = ids.GetRange(offset, Math.Min(MaxIdsPerInClause, ids.Count - offset));
                // Each chunk loads into a fresh list. LoadOutputConstancyTests works over its
                // whole sink, so a shared sink would make it reload the earlier chunks'
                // measurements.
                var chunkResults = new List<T>();
                loader(chunk, chunkResults);
                sink.AddRange(chunkResults);
            }
        }

        private static bool TryGetShot(Dictionary<string, BeamShotEntry> beamShotsById, string measurementId, out BeamShotEntry shot)
        {
            shot = null;
            // Empty or null ids return false before the lookup, since Dictionary.TryGetValue
            // throws on a null key.
            return !string.IsNullOrEmpty(measurementId) && beamShotsById.TryGetValue(measurementId, out shot);
        }

        // fills in the linac name from the names collected while loading the beam shots
        private static void FillDeviceName(StarTrackTestBase test, Dictionary<string, string> linacNamesById)
        {
            // Only an empty name is replaced, so a name set by MapBaseTestFields is kept.
            if (string.IsNullOrEmpty(test.treatmentDeviceName)
                && !string.IsNullOrEmpty(test.treatmentDeviceId)
                && linacNamesById.TryGetValue(test.treatmentDeviceId, out var linacName))
                test.treatmentDeviceName = linacName;
        }

        private static DateTimeOffset ParseIsoDate(string value)
        {
            // RoundtripKind keeps a stated offset or UTC marker. An empty or unparseable value
            // gives DateTimeOffset.MinValue, which sorts oldest.
            return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
                ? parsed : DateTimeOffset.MinValue;
        }

        /// <summary>
        /// Succeeds only when both databases accept a connection; the connections are opened and
        /// closed without running a query.
        /// </summary>
        public void CheckConnection()
        {
            try
            {
                // The measurement database is tried first. If it fails, the test database is not
                // tried and the error names only the first failure.
                using (SqlConnection conn = new SqlConnection(MeasurementConnectionParam))
                {
                    conn.Open();
                }
                using (SqlConnection conn = new SqlConnection(TestConnectionParam))
                {
                    conn.Open();
                }
                WebSocket.EmitAsync("EhCheckStarTrackConnection", jsonAnswer);
            }
            catch (Exception e)
            {
                // Only the exception message goes into the error text, and the logged exception
                // part is empty.
                sendError("Unable to connect to SQL Server (" + e.Message + ")", "");
            }
        }

        /// <summary>
        /// Tests one database from explicit parameters, without an instance, and replies on the
        /// given socket.
        /// </summary>
        public static void CheckSingleConnection(string dbURI, string dbName, string dbUser, string dbPassword, string trustedConnection,
            SocketIOClient.SocketIO socket, string socketId)
        {
            Dictionary<string, object> jsonData = new Dictionary<string, object>();
            jsonData["socket"] = socketId;

            string connectionParam = BuildConnectionString(dbURI, dbName, dbUser, dbPassword, trustedConnection);

            try
            {
                using (SqlConnection conn = new SqlConnection(connectionParam))
                {
                    conn.Open();
                    // The success event is sent while the connection is still open.
                    socket.EmitAsync("EhCheckStarTrackConnection", jsonData);
                }
            }
            catch (Exception e)
            {
                jsonData["error"] = "Unable to connect to SQL Server (" + e.Message + ")";
                socket.EmitAsync("appError", jsonData);
                // Logs to the console only; the local log file is written by the instance method
                // WriteToLog.
                SocketConsoleLog.Log("StarTrack", "Unable to connect to SQL Server (" + e.Message + ").");
            }
        }

        // All linear accelerators that are not deleted, with their machine details and conventional RT energies
        public void GetEquipment()
        {
            // Reads the linacs from the instance's measurement connection.
            StarTrackEquipmentResponse response;
            try
            {
                // Any failure, including while opening the connection, lands in the catch and goes
                // through sendError.
                response = LoadEquipment(MeasurementConnectionParam);
                SocketConsoleLog.Log("StarTrack", "Found " + response.linearAccelerators.Count + " linear accelerator(s)");
            }
            catch (Exception e)
            {
                sendError("Error while fetching equipment from StarTrack database", e.ToString());
                return;
            }

            jsonAnswer["results"] = JsonConvert.SerializeObject(response);
            WebSocket.EmitAsync("EhStarTrackGetEquipment", jsonAnswer);
        }

        /// <summary>
        /// Same result as GetEquipment, but it uses a connection string built from the arguments
        /// and replies in its own dictionary.
        /// </summary>
        public static void GetEquipmentSingle(string dbURI, string dbName, string dbUser, string dbPassword, string trustedConnection,
            SocketIOClient.SocketIO socket, string socketId)
        {
            Dictionary<string, object> jsonData = new Dictionary<string, object>();
            jsonData["socket"] = socketId;

            string connectionParam = BuildConnectionString(dbURI, dbName, dbUser, dbPassword, trustedConnection);

            StarTrackEquipmentResponse response;
            try
            {
                response = LoadEquipment(connectionParam);
                SocketConsoleLog.Log("StarTrack", "Found " + response.linearAccelerators.Count + " linear accelerator(s)");
            }
            catch (Exception e)
            {
                // The client receives a fixed message; the exception text goes only to the
                // console.
                jsonData["error"] = "Error while fetching equipment from StarTrack database";
                socket.EmitAsync("appError", jsonData);
                SocketConsoleLog.Log("StarTrack", "Error while fetching equipment from StarTrack database. " + e.ToString());
                return;
            }

            jsonData["results"] = JsonConvert.SerializeObject(response);
            socket.EmitAsync("EhStarTrackGetEquipment", jsonData);
        }

        /// <summary>
        /// Builds the linac list from one joined query, keyed by linac id and kept in first-seen
        /// order.
        /// </summary>
        private static StarTrackEquipmentResponse LoadEquipment(string connectionParam)
        {
            var response = new StarTrackEquipmentResponse { linearAccelerators = new List<LinearAcceleratorEntry>() };
            var linearAccelerators = new Dictionary<string, LinearAcceleratorEntry>(StringComparer.OrdinalIgnoreCase);
            var orderedIds = new List<string>();

            using (var conn = new SqlConnection(connectionParam))
            {
                conn.Open();
                // The LEFT JOIN gives one row per energy, or one row with NULL energy columns for
                // a linac without energies. Deleted linacs are excluded. Rows are ordered by name
                // and then by energy value.
                string query = " SELECT la.Id, la.Name, la.LocationId, la.IsActive, la.HasMeasurements, la.IsConfigured,"
                    + " la.DeviceType, la.Vendor, la.Model, la.Description, la.DicomName,"
                    + " la.MultiLeafCollimator, la.Imaging, la.SourceAxisDistance,"
                    + " la.MaximumFieldSizeX, la.MaximumFieldSizeY, la.IsDeleted,"
                    + " e.Id, e.IsFlatteningFilterFree, e.EnergyValue, e.RadiationType"
                    + " FROM equipment.LinearAccelerators la"
                    + " LEFT JOIN equipment.ConventionalRtEnergies e ON e.LinearAcceleratorEntityId = la.Id"
                    + " WHERE la.IsDeleted = 0"
                    + " ORDER BY la.Name, e.EnergyValue;";
                using (var command = new SqlCommand(query, conn))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string id = reader[0].ToString();
                        // The first row of each linac builds the entry. The linac columns on the
                        // later rows repeat it and are ignored.
                        if (!linearAccelerators.ContainsKey(id))
                        {
                            linearAccelerators[id] = ReadLinearAccelerator(reader);
                            orderedIds.Add(id);
                        }
                        // The NULL energy id of a linac without energies reads as "", so that
                        // linac keeps an empty energies list.
                        string energyId = reader[17].ToString();
                        if (!string.IsNullOrEmpty(energyId))
                            linearAccelerators[id].energies.Add(ReadConventionalRtEnergy(reader, id, energyId));
                    }
                }
            }

            // Keeps the ORDER BY la.Name order; the dictionary alone has no defined enumeration
            // order.
            foreach (var id in orderedIds) response.linearAccelerators.Add(linearAccelerators[id]);
            return response;
        }

        // Catalogue of test protocols (startrack.Protocols), returned with every column as-is
        public void GetProtocols()
        {
            // Read from the test database; each protocol is a column-name-to-value map.
            List<Dictionary<string, object>> protocols;
            try
            {
                protocols = LoadProtocols(TestConnectionParam);
                SocketConsoleLog.Log("StarTrack", "Found " + protocols.Count + " protocol(s)");
            }
            catch (Exception e)
            {
                sendError("Error while fetching protocols from StarTrack database", e.ToString());
                return;
            }

            // Values are serialized with Newtonsoft's default handling of their CLR types, such as
            // Guid and DateTime.
            jsonAnswer["results"] = JsonConvert.SerializeObject(protocols);
            WebSocket.EmitAsync("EhStarTrackGetProtocols", jsonAnswer);
        }

        public static void GetProtocolsSingle(string dbURI, string dbName, string dbUser, string dbPassword, string trustedConnection,
            SocketIOClient.SocketIO socket, string socketId)
        {
            Dictionary<string, object> jsonData = new Dictionary<string, object>();
            jsonData["socket"] = socketId;

            string connectionParam = BuildConnectionString(dbURI, dbName, dbUser, dbPassword, trustedConnection);

            List<Dictionary<string, object>> protocols;
            try
            {
                protocols = LoadProtocols(connectionParam);
                SocketConsoleLog.Log("StarTrack", "Found " + protocols.Count + " protocol(s)");
            }
            catch (Exception e)
            {
                jsonData["error"] = "Error while fetching protocols from StarTrack database";
                socket.EmitAsync("appError", jsonData);
                SocketConsoleLog.Log("StarTrack", "Error while fetching protocols from StarTrack database. " + e.ToString());
                return;
            }

            jsonData["results"] = JsonConvert.SerializeObject(protocols);
            socket.EmitAsync("EhStarTrackGetProtocols", jsonData);
        }

        /// <summary>
        /// Reads every column of every row without a fixed schema, so new columns on the table
        /// appear in the reply automatically.
        /// </summary>
        private static List<Dictionary<string, object>> LoadProtocols(string connectionParam)
        {
            var protocols = new List<Dictionary<string, object>>();
            using (var conn = new SqlConnection(connectionParam))
            {
                conn.Open();
                using (var command = new SqlCommand(" SELECT * FROM startrack.Protocols ORDER BY Name;", conn))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var protocol = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string columnName = reader.GetName(i);
                            // DBNull becomes null, which serializes as JSON null. Other values
                            // keep their provider types.
                            protocol[columnName] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        }
                        protocols.Add(protocol);
                    }
                }
            }
            return protocols;
        }

        // linac columns (0-16): Id, Name, LocationId, IsActive, HasMeasurements, IsConfigured, DeviceType, Vendor,
        // Model, Description, DicomName, MultiLeafCollimator, Imaging, SourceAxisDistance, MaximumFieldSizeX,
        // MaximumFieldSizeY, IsDeleted; index 17 = energy Id, 18 = IsFlatteningFilterFree, 19 = EnergyValue,
        // 20 = RadiationType
        private static LinearAcceleratorEntry ReadLinearAccelerator(SqlDataReader reader)
        {
            // Flag columns read false when NULL. The two maximum field sizes are rounded to whole
            // numbers, so 40.5 becomes 41.
            return new LinearAcceleratorEntry
            {
                id = reader[0].ToString(),
                name = reader[1].ToString(),
                locationId = reader[2].ToString(),
                isActive = ConvertToBool(reader[3].ToString()),
                hasMeasurements = ConvertToBool(reader[4].ToString()),
                isConfigured = ConvertToBool(reader[5].ToString()),
                deviceType = reader[6].ToString(),
                vendor = reader[7].ToString(),
                model = reader[8].ToString(),
                description = reader[9].ToString(),
                dicomName = reader[10].ToString(),
                multiLeafCollimator = reader[11].ToString(),
                imaging = reader[12].ToString(),
                sourceAxisDistance = ConvertToDoubleOrNull(reader[13].ToString()),
                maximumFieldSizeX = ConvertToIntOrNull(reader[14].ToString()),
                maximumFieldSizeY = ConvertToIntOrNull(reader[15].ToString()),
                isDeleted = ConvertToBool(reader[16].ToString()),
                energies = new List<ConventionalRtEnergyEntry>()
            };
        }

        private static ConventionalRtEnergyEntry ReadConventionalRtEnergy(SqlDataReader reader, string laId, string energyId)
        {
            // Reads the energy columns of the current row. The caller calls it only when the
            // energy id is not empty.
            return new ConventionalRtEnergyEntry
            {
                id = energyId,
                linearAcceleratorEntityId = laId,
                isFlatteningFilterFree = ConvertToBool(reader[18].ToString()),
                energyValue = ConvertToDoubleOrNull(reader[19].ToString()),
                radiationType = reader[20].ToString()
            };
        }

        /// <summary>
        /// The socket receives the message without exception details. The console and the local log
        /// both get the message followed by the exception text.
        /// </summary>
        private void sendError(string msg, string exception)
        {
            var errorAnswer = new Dictionary<string, object>(jsonAnswer);
            errorAnswer["error"] = msg;
            WebSocket.EmitAsync("appError", errorAnswer);
            SocketConsoleLog.Log("StarTrack", msg + ". " + exception);
            WriteToLog(msg, exception);
        }

        /// <summary>
        /// Each entry is one line with a UTC timestamp in brackets, the message, a period and the
        /// exception text.
        /// </summary>
        private void WriteToLog(string msg, string exception)
        {
            try
            {
                string dateFormat = "yyyy-MM-ddTHH:mm:ssZ"; // 2018-09-21T10:03:19Z
                string now = ("[" + DateTime.UtcNow.ToString(dateFormat) + "] ");
                // sb is instance state, so calls on one instance share the buffer.
                sb.AppendLine(now + msg + "." + exception);
                LocalLog.Append(sb.ToString());
                // The buffer is cleared only after a successful append. When the append throws,
                // the line stays in sb and goes out again with the next entry.
                sb.Clear();
            }
            catch (Exception e)
            {
                // Failures of the log write are reported to the console and never reach the
                // caller.
                Console.WriteLine("Error while appending to log file. " + e.ToString());
            }
        }

        // a value with a ',' decimal separator (and no '.') is converted to use '.'
        private static string NormalizeNumericString(string data)
        {
            // Null and "" are returned unchanged.
            if (string.IsNullOrEmpty(data)) return data;
            // Example: "6,5" becomes "6.5". "1,234.5" already has a '.', so its comma stays and is
            // read as a group separator later.
            if (!data.Contains('.') && data.Contains(',')) return data.Replace(',', '.');
            return data;
        }

        /// <summary>
        /// Returns null for empty text, which is what a NULL column turns into, and for text that
        /// does not parse.
        /// </summary>
        private static double? ConvertToDoubleOrNull(string data)
        {
            if (string.IsNullOrEmpty(data)) return null;
            // NumberStyles.Any with the invariant culture accepts signs, exponents and ',' as a
            // thousands separator. "1,234.5" gives 1234.5, while "1,234" was first rewritten to
            // "1.234" and gives 1.234.
            if (!double.TryParse(NormalizeNumericString(data), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)) return null;
            return parsed;
        }

        private static int? ConvertToIntOrNull(string data)
        {
            // Parses through ConvertToDoubleOrNull, so "2,5" and "2.5" are read the same way.
            double? parsed = ConvertToDoubleOrNull(data);
            if (!parsed.HasValue) return null;
            // Midpoints round away from zero: 2.5 gives 3 and -2.5 gives -3, while 2.4 gives 2.
            return (int)Math.Round(parsed.Value, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Returns false for "", for NULL columns read as text, and for anything bool.TryParse
        /// rejects. Use ConvertToBoolOrNull when a missing value must stay distinguishable.
        /// </summary>
        private static bool ConvertToBool(string data)
        {
            // TryParse leaves result false when parsing fails, so the return value needs no check.
            bool.TryParse(data, out var result);
            return result;
        }

        /// <summary>
        /// Empty text becomes null, and so does unparseable text, which keeps "unknown" apart from
        /// false.
        /// </summary>
        private static bool? ConvertToBoolOrNull(string data)
        {
            // A NULL column read through ToString is "", so NULL maps to null here.
            if (string.IsNullOrEmpty(data)) return null;
            if (bool.TryParse(data, out var result)) return result;
            return null;
        }

        // DateTimeOffset values are written round-trip ("o") with their own offset, DateTime values round-trip as stored
        private static string ReadIsoDate(SqlDataReader reader, int index)
        {
            // NULL dates become "", which ParseIsoDate later treats as the minimum value.
            if (reader.IsDBNull(index)) return "";
            var value = reader[index];
            // The "o" format keeps the stored offset, for example ending in "+02:00".
            if (value is DateTimeOffset dateTimeOffset) return dateTimeOffset.ToString("o", CultureInfo.InvariantCulture);
            // SqlClient returns datetime and datetime2 values with an unspecified kind, so the
            // text has no zone suffix.
            if (value is DateTime dateTime) return dateTime.ToString("o", CultureInfo.InvariantCulture);
            // Any other type falls back to its ToString text, which depends on the current
            // culture.
            return value.ToString();
        }
    }
}
