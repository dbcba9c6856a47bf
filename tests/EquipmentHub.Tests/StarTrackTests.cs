/*
 * Seeds a measurement database and a test database through SqlServerStandIn, then sends each
 * StarTrack command to the hub started by TestTables.WithHub and checks every answer against the
 * seeded rows. CreateData has to run before the hub is asked anything, because the equipment,
 * results and recent-shot queries read the tables it fills. The Guid fields tie test rows to the
 * linac and to the integrals, which lets the day and recent-shot queries join them. Single builds
 * the connection arguments for one database and Combined builds them for both, with request fields
 * merged in through TestTables.Row.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EquipmentHub.Tests
{
    /// <summary>
    /// StarTrack (the current program only): a measurement database (schemas measurement, equipment) and a test
    /// database (schema startrack) on the SQL Server stand-in.
    /// </summary>
    public class StarTrackTests
    {
        /// <summary>
        /// These database names go to the SqlServerStandIn constructor, to server.Open and to the
        /// hub requests. The constructor also gets them with a schema appended.
        /// </summary>
        const string Measurement = "StarTrackMeasurement", Tests = "StarTrackTest";
        /// <summary>
        /// These Guids are generated once when the class loads. Rows refer to each other only
        /// through these values, so the assertions compare against them and not against fixed
        /// strings.
        /// </summary>
        static readonly Guid Linac = Guid.NewGuid(), OldLinac = Guid.NewGuid(), Profile = Guid.NewGuid(), Other = Guid.NewGuid();
        static readonly Guid Shot1 = Guid.NewGuid(), Shot2 = Guid.NewGuid(), Shot3 = Guid.NewGuid(), Energy1 = Guid.NewGuid(), Output = Guid.NewGuid();
        static readonly Guid Energy2 = Guid.NewGuid(), Light = Guid.NewGuid(), ProfileTest = Guid.NewGuid();

        /// <summary>
        /// This column list is shared by the four test tables, and each table call appends its own
        /// extra columns. Test supplies values for only some of them.
        /// </summary>
        const string BaseColumns = "Id TestType State Completed TreatmentDeviceId TreatmentDeviceType Energy EnergyType FlatteningFilterFree WedgeType"
            + " WedgeInDegree FieldSizeInlineInMm FieldSizeCrossLineInMm ElectronApplicatorType CollimatorAngleInDegree GantryAngleInDegree"
            + " DeliveredMonitorUnits SourceDetectorDistanceInMm SourceSurfaceDistanceInMm PhantomName DetectorPosition DetectorRotation Note Created";

        /// <summary>
        /// Returns hours after TestTables.QaDay, shifted by whole days. At(8, -1) is 08:00 on the
        /// day before, which keeps shot 3 and its tests out of the QA-day results.
        /// </summary>
        static DateTime At(int hour, int day = 0) => TestTables.QaDay.AddDays(day).AddHours(hour);

        /// <summary>
        /// Builds one passed photon test row on Linac, with Created equal to Completed. Extra
        /// columns from more and, when measurement is given, a MeasurementId are merged in by
        /// nested TestTables.Row calls. Output constancy passes null because it reaches its shot
        /// through MeasurementsWithCax instead.
        /// </summary>
        static object Test(Guid id, string type, DateTime completed, double energy, bool fff, Guid? measurement, object more = null) => TestTables.Row(new
        {
            Id = id, TestType = type, State = "Passed", Completed = completed, TreatmentDeviceId = Linac, Energy = energy, EnergyType = "Photon",
            FlatteningFilterFree = fff, Created = completed
        }, TestTables.Row(more ?? new object(), measurement == null ? null : TestTables.Row(new { MeasurementId = measurement.Value })));

        /// <summary>
        /// Linac: shots 1 (6 MV, 08:00) and 2 (10 MV FFF, 09:00) on the QA day, shot 3 (6 MV) the day before. Tests: energy
        /// validation on shots 1 and 3, output constancy through a CAX measurement of shot 2, light/radiation on shot 1,
        /// profile constancy on shot 3.
        /// </summary>
        static void CreateData(SqlServerStandIn server)
        {
            // Fills the measurement database: equipment first, then the metadata and integral rows
            // of the three shots.
            using (var conn = server.Open(Measurement))
            {
                // Seeds one active linac and one retired, deleted linac. The equipment assertions
                // expect only the first to come back.
                TestTables.Table(conn, "equipment.LinearAccelerators", "Id Name LocationId IsActive HasMeasurements IsConfigured DeviceType Vendor Model"
                    + " Description DicomName MultiLeafCollimator Imaging SourceAxisDistance MaximumFieldSizeX MaximumFieldSizeY IsDeleted",
                    new { Id = Linac, Name = "Linac A", IsActive = true, Vendor = "Varian", SourceAxisDistance = 1000.0, MaximumFieldSizeX = 400, IsDeleted = false },
                    new { Id = OldLinac, Name = "Retired", IsActive = false, IsDeleted = true });
                // Energies are inserted as 10 MV FFF before 6 MV, yet the equipment assertions
                // expect 6 before 10. So the order must come from the hub's query, not from
                // insertion, and the retired linac's 6 MV row must be left out.
                TestTables.Table(conn, "equipment.ConventionalRtEnergies", "Id LinearAcceleratorEntityId IsFlatteningFilterFree EnergyValue RadiationType",
                    new { Id = Guid.NewGuid(), LinearAcceleratorEntityId = Linac, IsFlatteningFilterFree = true, EnergyValue = 10.0, RadiationType = "Photon" },
                    new { Id = Guid.NewGuid(), LinearAcceleratorEntityId = Linac, IsFlatteningFilterFree = false, EnergyValue = 6.0, RadiationType = "Photon" },
                    new { Id = Guid.NewGuid(), LinearAcceleratorEntityId = OldLinac, IsFlatteningFilterFree = false, EnergyValue = 6.0, RadiationType = "Photon" });
                // Each tuple holds the integral id, energy, FFF flag and acquisition time. Its
                // index plus one becomes the integer metadata id, so Shot1 gets metadata 1, Shot2
                // gets 2 and Shot3 gets 3.
                var metadata = new[] { (Shot1, 6.0, false, At(8)), (Shot2, 10.0, true, At(9)), (Shot3, 6.0, false, At(8, -1)) };
                TestTables.Table(conn, "measurement.MeasurementMetadata", "Id Energy EnergyType FlatteningFilterFree WedgeInDegree FieldSizeInlineInMm"
                    + " FieldSizeCrossLineInMm AcquisitionDate TreatmentDeviceId",
                    metadata.Select((m, i) => (object)new { Id = i + 1, Energy = m.Item2, EnergyType = "Photon", FlatteningFilterFree = m.Item3,
                        FieldSizeInlineInMm = 100.0, AcquisitionDate = m.Item4, TreatmentDeviceId = Linac }).ToArray());
                // Each integral uses its shot Guid as Id and points to its metadata row by the
                // same index plus one.
                TestTables.Table(conn, "measurement.Integrals", "Id MetadataId", metadata.Select((m, i) => (object)new { Id = m.Item1, MetadataId = i + 1 }).ToArray());
            }
            // Fills the test database: protocols, the four test kinds, one CAX measurement and the
            // result parameters.
            using (var conn = server.Open(Tests))
            {
                // Profile 6X is inserted first but is expected back second, after Beam quality, so
                // the protocol command must sort by name.
                TestTables.Table(conn, "startrack.Protocols", "Id Name Description EnergyType",
                    new { Id = Profile, Name = "Profile 6X", Description = "Flatness and symmetry", EnergyType = "Photon" },
                    new { Id = Other, Name = "Beam quality", EnergyType = "Photon" });
                // Energy1 is on shot 1 on the QA day and Energy2 is on shot 3 the day before. Both
                // are 6 MV, so they compete in the recent-shots query.
                TestTables.Table(conn, "startrack.EnergyValidationTests", BaseColumns + " MeasurementId",
                    Test(Energy1, "EnergyValidation", At(8), 6, false, Shot1), Test(Energy2, "EnergyValidation", At(8, -1), 6, false, Shot3));
                // This table has no MeasurementId column. The output test reaches Shot2 only
                // through the MeasurementsWithCax row below.
                TestTables.Table(conn, "startrack.OutputConstancyTests", BaseColumns, Test(Output, "OutputConstancy", At(9), 10, true, null));
                TestTables.Table(conn, "startrack.MeasurementsWithCax", "Id MeasurementId CaxValueInCounts OutputFactor CaxValueInDose OutputConstancyTestEntityId",
                    new { Id = Guid.NewGuid(), MeasurementId = Shot2, CaxValueInCounts = 5000.0, CaxValueInDose = 1.0, OutputConstancyTestEntityId = Output });
                // The light test sits on shot 1, and its three extra values are read back later as
                // a bool and two longs.
                TestTables.Table(conn, "startrack.LightRadiationFieldCoincidenceTests", BaseColumns + " MeasurementId UseProjection UseOffAxisPixels FieldWidthAtLevel FieldWidthAlgorithm",
                    Test(Light, "LightRadiationFieldCoincidence", At(8), 6, false, Shot1, new { UseProjection = true, FieldWidthAtLevel = 50, FieldWidthAlgorithm = 2 }));
                // The profile test is dated the day before and sits on shot 3. Its ProtocolId lets
                // the hub return the protocol name.
                TestTables.Table(conn, "startrack.ProfileConstancyTests", BaseColumns + " MeasurementId Crossline Inline RisingDiagonal FallingDiagonal UseProjection UseOffAxisPixels ProtocolId",
                    Test(ProfileTest, "ProfileConstancy", At(8, -1), 6, false, Shot3, new { Crossline = true, ProtocolId = Profile }));
                // Each parameter sets only the foreign key of its own test. Energy1 and Output get
                // one parameter each, and the light and profile tests get none.
                TestTables.Table(conn, "startrack.TestResultParameters", "Id Parameter IsRelative Unit MeasuredValue ExpectedValue WarningTolerance ErrorTolerance IsActive Direction"
                    + " EnergyValidationTestEntityId OutputConstancyTestEntityId LightRadiationFieldCoincidenceTestEntityId ProfileConstancyTestEntityId",
                    new { Id = Guid.NewGuid(), Parameter = "PDD ratio", IsRelative = false, MeasuredValue = 0.5, ExpectedValue = 0.5, IsActive = true, Direction = "Inline", EnergyValidationTestEntityId = Energy1 },
                    new { Id = Guid.NewGuid(), Parameter = "Output", IsRelative = true, Unit = "%", MeasuredValue = 100.5, IsActive = true, OutputConstancyTestEntityId = Output });
            }
        }

        /// <summary>
        /// Guids are compared as strings in their default lowercase hyphenated form, which is how
        /// the JSON answers are read.
        /// </summary>
        static string Id(Guid id) => id.ToString();

        [Fact]
        public void HubAnswersEveryStarTrackCommand()
        {
            // The constructor receives both database names and their schemas in database.schema
            // form.
            using (var server = new SqlServerStandIn(Measurement, Measurement + ".measurement", Measurement + ".equipment", Tests, Tests + ".startrack"))
            {
                CreateData(server);
                // Builds connection arguments for one database. The password defaults to the
                // working one and is overridden to force a login failure.
                object Single(string database, string password = SqlServerStandIn.Password) => new
                {
                    server = server.Server, databaseName = database, externalUser = SqlServerStandIn.User, databasePassword = password, serverType = ""
                };
                // Builds arguments naming both databases. Request fields such as date or linacUid
                // are merged in through TestTables.Row.
                object Combined(object more = null) => TestTables.Row(new
                {
                    measurementServer = server.Server, measurementDatabaseName = Measurement, measurementUser = SqlServerStandIn.User,
                    measurementPassword = SqlServerStandIn.Password, measurementServerType = "",
                    testServer = server.Server, testDatabaseName = Tests, testUser = SqlServerStandIn.User, testPassword = SqlServerStandIn.Password, testServerType = ""
                }, TestTables.Row(more ?? new object()));
                TestTables.WithHub("EquipmentHub", platform =>
                {
                    // Each Ask names the command and the reply type it expects. A correct login is
                    // expected to bring EhCheckStarTrackConnection, and the wrong password on the
                    // next line appError.
                    TestTables.Ask(platform, "CheckStarTrackConnection", "EhCheckStarTrackConnection", Single(Tests));
                    var error = TestTables.Ask(platform, "CheckStarTrackConnection", "appError", Single(Tests, "wrong"));
                    // Only the start of the message is fixed, so StartsWith leaves the remainder
                    // of the error text unchecked.
                    Assert.StartsWith("Unable to connect to SQL Server (Login failed for user 'qa'.", (string)error["error"]);
                    TestTables.Ask(platform, "CheckStarTrackCombinedConnection", "EhCheckStarTrackConnection", Combined());

                    var protocols = TestTables.Results(TestTables.Ask(platform, "StarTrackGetProtocols", "EhStarTrackGetProtocols", Single(Tests)));
                    Assert.Equal(new[] { "Beam quality", "Profile 6X" }, protocols.Select(p => (string)p["Name"]));
                    Assert.Equal(new[] { Id(Profile), "Flatness and symmetry", "Photon" },
                        new[] { (string)protocols[1]["Id"], (string)protocols[1]["Description"], (string)protocols[1]["EnergyType"] });

                    // The single-database and combined equipment commands must give the same
                    // shape, so one loop checks both answers.
                    foreach (var equipment in new[]
                    {
                        TestTables.Ask(platform, "StarTrackGetEquipment", "EhStarTrackGetEquipment", Single(Measurement)),
                        TestTables.Ask(platform, "StarTrackGetCombinedEquipment", "EhStarTrackGetEquipment", Combined())
                    })
                    {
                        // Assert.Single confirms that the retired, deleted linac is filtered out.
                        var linac = Assert.Single(TestTables.Results(equipment)["linearAccelerators"]);
                        // JSON integers come back from Newtonsoft as long, hence 400L and the
                        // (long) cast.
                        Assert.Equal(new object[] { Id(Linac), "Linac A", true, "Varian", 1000.0, 400L },
                            new object[] { (string)linac["id"], (string)linac["name"], (bool)linac["isActive"], (string)linac["vendor"],
                                (double)linac["sourceAxisDistance"], (long)linac["maximumFieldSizeX"] });
                        // The double 6.0 concatenates as "6", so each entry reads energy:FFF, for
                        // example "10:True".
                        Assert.Equal(new[] { "6:False", "10:True" }, linac["energies"].Select(e => (double)e["energyValue"] + ":" + (bool)e["isFlatteningFilterFree"]));
                    }

                    // The date is sent as TestTables.QaDayMs and the linac as its Guid string.
                    var day = TestTables.Results(TestTables.Ask(platform, "StarTrackGetCombinedResults", "EhStarTrackGetCombinedResults",
                        Combined(new { date = TestTables.QaDayMs, linacUid = Id(Linac) })));
                    // Only shots 1 and 2 fall on the QA day. Random Guids have no fixed order, so
                    // the expected ids are sorted ordinally to match the order the hub returns.
                    Assert.Equal(new[] { Id(Shot1), Id(Shot2) }.OrderBy(s => s, StringComparer.Ordinal), day["integrals"].Select(i => (string)i["integralId"]));
                    var shot2 = day["integrals"].Single(i => (string)i["integralId"] == Id(Shot2));
                    // The energy comes back as a string ("10", not 10.0) and the acquisition date
                    // in round-trip format.
                    Assert.Equal(new object[] { "10", true, "Linac A", "2024-03-10T09:00:00.0000000" },
                        new object[] { (string)shot2["energy"], (bool)shot2["flatteningFilterFree"], (string)shot2["treatmentDeviceName"], (string)shot2["acquisitionDate"] });
                    // Energy2 is dated the day before, so only Energy1 remains.
                    var energyTest = Assert.Single(day["energyValidationTests"]);
                    Assert.Equal(new[] { Id(Energy1), Id(Shot1), "Linac A" }, new[] { (string)energyTest["id"], (string)energyTest["measurementId"], (string)energyTest["treatmentDeviceName"] });
                    var parameter = Assert.Single(energyTest["parameters"]);
                    Assert.Equal(new object[] { "PDD ratio", 0.5, true, "Inline" },
                        new object[] { (string)parameter["parameter"], (double)parameter["measuredValue"], (bool)parameter["isActive"], (string)parameter["direction"] });
                    // The output test is included through its CAX measurement of shot 2, not
                    // through a MeasurementId of its own.
                    var output = Assert.Single(day["outputConstancyTests"]);
                    Assert.Equal(Id(Shot2), (string)Assert.Single(output["measurements"])["measurementId"]);
                    Assert.Equal(100.5, (double)Assert.Single(output["parameters"])["measuredValue"]);
                    var light = Assert.Single(day["lightRadiationFieldCoincidenceTests"]);
                    Assert.Equal(new object[] { true, 50L, 2L }, new object[] { (bool)light["useProjection"], (long)light["fieldWidthAtLevel"], (long)light["fieldWidthAlgorithm"] });
                    // The only profile test is dated the day before, so the QA-day list is empty.
                    Assert.Empty(day["profileConstancyTests"]);

                    // the newest completed test per test type and energy: the day before's energy validation is left out
                    var recent = TestTables.Results(TestTables.Ask(platform, "StarTrackGetRecentBeamShots", "EhStarTrackGetRecentBeamShots",
                        Combined(new { limitPerEnergy = "1", linacUid = Id(Linac) })));
                    // limitPerEnergy is sent as the string "1" and comes back as the integer
                    // perEnergyLimit.
                    Assert.Equal(1, (int)recent["perEnergyLimit"]);
                    var shots = recent["beamShots"].ToList();
                    // Shots come back newest first: Shot2 at 09:00, Shot1 at 08:00, then Shot3
                    // from the day before.
                    Assert.Equal(new[] { Id(Shot2), Id(Shot1), Id(Shot3) }, shots.Select(s => (string)s["integralId"]));
                    Assert.Equal(Id(Output), (string)Assert.Single(shots[0]["outputConstancyTests"])["id"]);
                    Assert.Equal(new[] { Id(Energy1), Id(Light) }, new[] { (string)Assert.Single(shots[1]["energyValidationTests"])["id"],
                        (string)Assert.Single(shots[1]["lightRadiationFieldCoincidenceTests"])["id"] });
                    // Shot 3 keeps its profile test because it is the only profile test at 6 MV.
                    var profile = Assert.Single(shots[2]["profileConstancyTests"]);
                    Assert.Equal(new object[] { "Profile 6X", true, "Linac A" }, new object[] { (string)profile["protocolName"], (bool)profile["crossline"], (string)profile["treatmentDeviceName"] });
                    // With a limit of 1, Energy2 (6 MV, day before) loses to Energy1 (6 MV, QA
                    // day).
                    Assert.Empty(shots[2]["energyValidationTests"]);
                });
            }
        }
    }
}
