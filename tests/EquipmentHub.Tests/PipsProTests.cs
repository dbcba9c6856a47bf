/*
 * Fills an SISoftware database through SqlServerStandIn with departments, linacs and stereotactic,
 * radiation/light and starshot results. It then runs each hub program through TestTables.WithHub
 * and sends it PIPSpro requests. The test covers the connection check with good and wrong
 * passwords, the machine list, and a one-day download for linac 7. Its rows are chosen so that
 * each result type returns only the linac's active, unarchived rows from the QA day.
 */
using System.Linq;
using Xunit;

namespace EquipmentHub.Tests
{
    /// <summary>PIPSpro: its SISoftware database on the SQL Server stand-in, each program from its start.</summary>
    public class PipsProTests
    {
        /// <summary>
        /// Space-separated column names used twice: as columns of tbl_RadiationLightField and,
        /// through TestTables.Fill, to give each of them 1.5; the light rows then override
        /// FieldDimenX and LightFldCxDispY, so jawPositionBottom comes back 1.5 while
        /// fieldDimensionX is 100.25.
        /// </summary>
        const string RadiationLightValues = "PhantomDimenX PhantomDimenY PhantomArea FieldDimenX FieldDimenY FieldArea FieldRotation JawPositionLf JawPositionRt"
            + " JawPositionTp JawPositionBt RadLightDispX RadLightDispY RadCxDispX RadCxDispY LightFldCxDispX LightFldCxDispY";

        /// <summary>
        /// Linac 7 (active, department Radiotherapy) and linac 8 (inactive). For linac 7 on the QA day: one stereotactic
        /// row (images 1 and 3), one radiation/light field and one starshot; the day after, and archived or inactive rows, too.
        /// </summary>
        static void CreateData(SqlServerStandIn server)
        {
            using (var conn = server.Open("SISoftware"))
            {
                TestTables.Table(conn, "Departments", "uDeptID DeptID DepartmentName Active",
                    new { uDeptID = 1, DeptID = "RT", DepartmentName = "Radiotherapy", Active = true });
                TestTables.Table(conn, "Linacs", "uLinacId LinacID CenterID Active",
                    new { uLinacId = 7L, LinacID = "TrueBeam 1", CenterID = 1, Active = true }, new { uLinacId = 8L, LinacID = "Retired", CenterID = 1, Active = false });

                var day = TestTables.QaDay;
                // Column names for stereotactic images 1 to 8 from the four per-image fields,
                // matching numbered fields such as Gantry1 and dU3 set in the rows.
                string images = string.Join(" ", Enumerable.Range(1, 8).Select(i => TestTables.Cols("Gantry Couch dU dV", "", i.ToString())));
                // Only images 1 and 3 are filled and only they come back; image 3 is second, with
                // dU 0.3, dV -0.4, couch 45 and gantry 90.
                object Stereo(long id, System.DateTime when, bool active) => TestTables.Row(new
                {
                    StereoResultID = id, uLinacID = 7L, dX = 0.5, dY = -0.25, dZ = 0.125, Gantry1 = 0.0, Couch1 = 0.0, dU1 = 0.1, dV1 = 0.2,
                    Gantry3 = 90.0, Couch3 = 45.0, dU3 = 0.3, dV3 = -0.4, CreatedDate = when, Active = active
                });
                // Row 101 is the one expected: 102 is inactive and 103 lies on the next day.
                TestTables.Table(conn, "StereoResults", "StereoResultID uLinacID UserID dX dY dZ " + images + " CreatedDate HideOnChart Active",
                    Stereo(101, day.AddHours(9), true), Stereo(102, day.AddHours(10), false), Stereo(103, day.AddDays(1), true));

                // Both light rows fall on the QA day; 202 is archived, so only 201 comes back.
                object Light(long id, System.DateTime when, bool archived) => TestTables.Row(new
                {
                    ID = id, LinacID = 7, CreatedDate = when, ImgName = "light" + id + ".dcm", IsAdvanceResult = true, Archived = archived
                }, TestTables.Row(TestTables.Fill(RadiationLightValues, 1.5), TestTables.Row(new { FieldDimenX = 100.25, LightFldCxDispY = -0.75 })));
                TestTables.Table(conn, "tbl_RadiationLightField", "ID UserID LinacID CreatedDate ImgName IsAdvanceResult ES Offset SA MarkerTH "
                    + RadiationLightValues + " Comment DoNotChart Archived",
                    Light(201, day.AddHours(11), false), Light(202, day.AddHours(12), true));

                // 301, at the last minute of the QA day, is still included, while 302 belongs to
                // linac 8; ImageType comes back as gantryMode and AngleType as angleType.
                TestTables.Table(conn, "tbl_StarShot", "ID UserID LinacID CreatedDate ImgName ImageType AngleType IsManualCalc MinRadius CenterOfDisp Archived",
                    new { ID = 301L, LinacID = 7L, CreatedDate = day.AddHours(23).AddMinutes(59), ImgName = "star.dcm", ImageType = 2, AngleType = 1, MinRadius = 0.375, Archived = false },
                    new { ID = 302L, LinacID = 8L, CreatedDate = day.AddHours(8), ImgName = "other.dcm", ImageType = 2, AngleType = 1, MinRadius = 0.5, Archived = false });
            }
        }

        [Theory]
        [InlineData("EquipmentHub")]
        [InlineData("EquipmentHub.Older")]
        public void AnswersMachineListDownloadAndConnectionCheck(string program)
        {
            using (var server = new SqlServerStandIn("SISoftware"))
            {
                CreateData(server);
                // Connection fields each request reuses, with a wrong password only for the
                // failing check.
                object Db(string password = SqlServerStandIn.Password) => new
                {
                    server = server.Server, externalUser = SqlServerStandIn.User, databasePassword = password, serverType = ""
                };
                TestTables.WithHub(program, platform =>
                {
                    TestTables.Ask(platform, "CheckPIPSProConnection", "EhCheckPIPSProConnection", Db());
                    var error = TestTables.Ask(platform, "CheckPIPSProConnection", "appError", Db("wrong"));
                    // A bad login comes back as an appError whose text starts with this prefix and
                    // the database's login message.
                    Assert.StartsWith("Problem occurred while reading from PIPSpro database [Login failed for user 'qa'.", (string)error["error"]);

                    // Only active linac 7 is listed; its department name comes from the
                    // Departments row whose uDeptID, 1, equals the linac's CenterID.
                    var machine = Assert.Single(TestTables.Results(TestTables.Ask(platform, "GetMachineList", "EhGetMachineList", Db())));
                    Assert.Equal(new[] { "7", "TrueBeam 1", "Radiotherapy" }, new[] { (string)machine["ID"], (string)machine["name"], (string)machine["department"] });

                    // The download request is the connection fields merged with the room, linac 7
                    // as text, and TestTables.QaDayMs as the date.
                    var results = TestTables.Results(TestTables.Ask(platform, "DownloadPIPSPro", "EhDownloadPIPSPro",
                        TestTables.Row(Db(), TestTables.Row(new { room = "7", date = TestTables.QaDayMs }))));
                    var coincidence = Assert.Single(results["stereotactic"]["coincidence"]);
                    Assert.Equal(new object[] { 101L, "2024-03-10T09:00:00Z", 0.5, -0.25, 0.125 },
                        new object[] { (long)coincidence["resultID"], (string)coincidence["dateTime"], (double)coincidence["dX"], (double)coincidence["dY"], (double)coincidence["dZ"] });
                    var images = results["stereotactic"]["coincidenceImageCoords"];
                    Assert.Equal(new[] { 1L, 3L }, images.Select(i => (long)i["imgIndex"]));
                    Assert.Equal(new[] { 0.3, -0.4, 45.0, 90.0 }, new[] { "dU", "dV", "couch", "gantry" }.Select(k => (double)images[1][k]));

                    var light = Assert.Single(results["radiationLight"]);
                    Assert.Equal(new object[] { 201L, "2024-03-10T11:00:00Z", "light201.dcm", true, 100.25, -0.75, 1.5 },
                        new object[] { (long)light["resultID"], (string)light["dateTime"], (string)light["imageName"], (bool)light["isAdvancedResult"],
                            (double)light["fieldDimensionX"], (double)light["lightFieldCenterDisplacementY"], (double)light["jawPositionBottom"] });

                    var star = Assert.Single(results["starshot"]);
                    Assert.Equal(new object[] { 301L, "2024-03-10T23:59:00Z", "star.dcm", 0.375, 2L, 1L },
                        new object[] { (long)star["resultID"], (string)star["dateTime"], (string)star["imageName"], (double)star["minRadius"], (long)star["gantryMode"], (long)star["angleType"] });
                });
            }
        }
    }
}
