/*
 * Reads QA results and the machine list from a SQL Server database. The constructor builds the
 * connection string once, and each query method opens its own connection, runs a parameterised
 * SELECT (filtered by linac id and an inclusive CreatedDate range where results are read), and
 * maps rows to result objects by column ordinal. Failures are caught, the message is stored in
 * Error and printed, and whatever rows were mapped so far are returned; getMachines instead
 * rethrows. Error is never reset, so after a success it can still hold an earlier failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace AllaLix.PIPSpro
{
    class SQLServerReader
    {
        private string ConnectionParam { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// If either the user or the password is non-empty, SQL login fields are added; otherwise
        /// only the server and catalog are set. The trailing semicolons let the integrated security
        /// part be appended. Example: ("srv", "qa", "", "", "true") gives "Data Source=srv;Initial
        /// Catalog=qa;Integrated Security=true;". Values are inserted as given, without escaping.
        /// </summary>
        public SQLServerReader(string dbURI, string dbName, string dbUser, string dbPassword, string trustedConnection)
        {
            if(dbUser != "" || dbPassword != "")
            {
                ConnectionParam = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};", 
                    dbURI, dbName, dbUser, dbPassword);
            }
            else
            {
                ConnectionParam = string.Format("Data Source={0};Initial Catalog={1};", dbURI, dbName);

            }
            // A null value also passes this check, and string.Format then writes an empty
            // Integrated Security value.
            if (trustedConnection != "")
            {
                ConnectionParam = string.Format("{0}Integrated Security={1};", ConnectionParam, trustedConnection);
            }

        }
        #region SQL Queries

        /// <summary>
        /// Builds one StereotacticResult from all active rows of the linac in the range, adding a
        /// coincidence entry and up to eight image-coordinate entries per row.
        /// </summary>
        public StereotacticResult getStereotacticResult(int linacID, DateTime startDate, DateTime endDate)
        {
            StereotacticResult result = new StereotacticResult();
            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(ConnectionParam))
                {
                    sqlConnection.Open();
                    // Rows are read by position, so the column order here must match the ordinals
                    // used below: 0 id, 1 linac, 3 to 5 dX dY dZ, 6 to 37 eight groups of Gantry,
                    // Couch, dU, dV, and 38 CreatedDate.
                    string query = @"SELECT 
                                     [StereoResultID],
                                     [uLinacID],
                                     [UserID],
                                     [dX],[dY],[dZ],[Gantry1],[Couch1],[dU1],[dV1],
                                     [Gantry2],[Couch2],[dU2],[dV2],[Gantry3],[Couch3],
                                     [dU3],[dV3],[Gantry4],[Couch4],[dU4],[dV4],[Gantry5],
                                     [Couch5],[dU5],[dV5],[Gantry6],[Couch6],[dU6],[dV6],
                                     [Gantry7],[Couch7],[dU7],[dV7],[Gantry8],[Couch8],
                                     [dU8],[dV8],[CreatedDate],[HideOnChart],[Active] 
                                     FROM [dbo].[StereoResults] WHERE uLinacID = @Linac 
                                     AND CreatedDate >= @StartDate AND CreatedDate <= @EndDate AND Active = 1";

                    SqlCommand cmd = new SqlCommand(query, sqlConnection);

                    cmd.Parameters.Add(new SqlParameter("Linac", linacID));
                    cmd.Parameters.Add(new SqlParameter("StartDate", startDate));
                    cmd.Parameters.Add(new SqlParameter("EndDate", endDate));

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while(reader.Read()){
                            // GetInt64 requires the id columns to be bigint; another type throws
                            // and is caught below, ending the read.
                            long stereoId = reader.GetInt64(0);
                            long linacId = reader.GetInt64(1);
                            DateTime dateTime = reader.GetDateTime(38);

                            // Only dX is checked for null; dY and dZ are then read as if present,
                            // and a null there throws.
                            if (!reader.IsDBNull(3))
                            {
                                //Read Coincidence
                                CoincidenceResult coinResult = new CoincidenceResult(dateTime, reader.GetDouble(3),
                                                                                   reader.GetDouble(4), reader.GetDouble(5));
                                coinResult.resultID = stereoId;
                                result.coincidence.Add(coinResult);
                            }


                            // The loop visits i = 6, 10, ..., 34, eight groups in all, and
                            // imgIndex rises on every pass even when a group is skipped, so it
                            // keeps the image position. Example: i = 10 reads Gantry2 (10), Couch2
                            // (11), dU2 (12), dV2 (13) with imgIndex 2, passed as dU, dV, Couch,
                            // Gantry.
                            int imgIndex = 1;
                            for (int i = 6; i <= 34; i += 4)
                            {
                                if (!reader.IsDBNull(i))
                                {
                                    //Gantry, Couch, dU, dV -- must be read
                                
                                    CoincidenceResultImageCoords imgCoinResult = new CoincidenceResultImageCoords(dateTime, reader.GetDouble(i + 2),
                                                                                        reader.GetDouble(i + 3), reader.GetDouble(i + 1), reader.GetDouble(i));

                                    imgCoinResult.resultID = stereoId;
                                    imgCoinResult.imgIndex = imgIndex;

                                    result.coincidenceImageCoords.Add(imgCoinResult);
                                }
                                imgIndex++;
                            }
                 
                            Console.WriteLine("Reading " + reader.GetInt64(0));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rows mapped before the failure stay in the returned result.
                Error = "Problem occurred while reading from PIPSpro database [" + ex.Message + "]";
                Console.WriteLine(Error);
            }

            return result;

        }

        /// <summary>
        /// Maps each non-archived light and radiation field row of the linac in the range to a
        /// RadiationLightResult.
        /// </summary>
        public List<RadiationLightResult> getRadiationLightFieldResult(int linacID, DateTime startDate, DateTime endDate)
        {
            List<RadiationLightResult> results = new List<RadiationLightResult>();
            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(ConnectionParam))
                {
                    sqlConnection.Open();
                    // Ordinals follow this column list: 0 id, 3 CreatedDate, 4 ImgName, 5
                    // IsAdvanceResult, 6 to 9 analysis parameters, 10 to 26 measurements; Comment,
                    // DoNotChart and Archived are selected but not read.
                    string query = @"SELECT
                                      [ID],[UserID],[LinacID],[CreatedDate],
                                      [ImgName],[IsAdvanceResult],[ES],[Offset],
                                      [SA],[MarkerTH],[PhantomDimenX],[PhantomDimenY],
                                      [PhantomArea],[FieldDimenX],[FieldDimenY],[FieldArea],
                                      [FieldRotation],[JawPositionLf],[JawPositionRt],[JawPositionTp],
                                      [JawPositionBt],[RadLightDispX],[RadLightDispY],[RadCxDispX],
                                      [RadCxDispY],[LightFldCxDispX],[LightFldCxDispY],[Comment],[DoNotChart]
                                      ,[Archived] 
                                      FROM [dbo].[tbl_RadiationLightField] WHERE LinacID = @Linac 
                                      AND CreatedDate >= @StartDate AND CreatedDate <= @EndDate AND Archived = 0";

                    SqlCommand cmd = new SqlCommand(query, sqlConnection);

                    cmd.Parameters.Add(new SqlParameter("Linac", linacID));
                    cmd.Parameters.Add(new SqlParameter("StartDate", startDate));
                    cmd.Parameters.Add(new SqlParameter("EndDate", endDate));

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            RadiationLightResult lightResult = new RadiationLightResult();
                            long resultID = reader.GetInt64(0);
                            DateTime dateTime = reader.GetDateTime(3);
                            string imgName = reader.GetString(4);

                            lightResult.resultID = resultID;
                            // T and Z are written as literal characters; the stored time is only
                            // formatted, not converted to another time zone.
                            lightResult.dateTime = dateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
                            lightResult.imageName = imgName;
                            lightResult.isAdvancedResult = reader.GetBoolean(5);

                            //Skip ES, Offset, SA, MarkerTH as they are analysis parameters

                            lightResult.phantomDimensionX = reader.GetDouble(10);
                            lightResult.phantomDimensionY = reader.GetDouble(11);
                            lightResult.phantomArea = reader.GetDouble(12);
                            // Columns 13 to 26 map one to one, in order, onto the field, jaw and
                            // displacement properties; a null in any of them makes GetDouble
                            // throw, which stops the read at that row.
                            lightResult.fieldDimensionX = reader.GetDouble(13);
                            lightResult.fieldDimensionY = reader.GetDouble(14);
                            lightResult.fieldArea = reader.GetDouble(15);
                            lightResult.fieldRotation = reader.GetDouble(16);
                            lightResult.jawPositionLeft = reader.GetDouble(17);
                            lightResult.jawPositionRight = reader.GetDouble(18);
                            lightResult.jawPositionTop = reader.GetDouble(19);
                            lightResult.jawPositionBottom = reader.GetDouble(20);
                            lightResult.radLightDisplacementX = reader.GetDouble(21);
                            lightResult.radLightDisplacementY = reader.GetDouble(22);
                            lightResult.radCenterDisplacementX = reader.GetDouble(23);
                            lightResult.radCenterDisplacementY = reader.GetDouble(24);
                            lightResult.lightFieldCenterDisplacementX = reader.GetDouble(25);
                            lightResult.lightFieldCenterDisplacementY = reader.GetDouble(26);

                            results.Add(lightResult);
                            Console.WriteLine("Reading " + reader.GetInt64(0));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The returned list holds only the rows read before the failure.
                Error = "Problem occurred while reading from PIPSpro database [" + ex.Message + "]";
                Console.WriteLine(Error);
            }

            return results;

        }

        /// <summary>
        /// Maps each non-archived starshot row of the linac in the range to a StarshotResult.
        /// </summary>
        public List<StarshotResult> getStarshotResults(int linacID, DateTime startDate, DateTime endDate)
        {
            List<StarshotResult> imgStarshots = new List<StarshotResult>();

            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(ConnectionParam))
                {
                    sqlConnection.Open();
                    // Ordinals: 0 id, 2 linac, 3 CreatedDate, 4 ImgName, 5 ImageType, 6 AngleType,
                    // 8 MinRadius; IsManualCalc and CenterOfDisp are not read.
                    string query = @"SELECT
                                     [ID],[UserID],[LinacID],[CreatedDate],
                                     [ImgName],[ImageType],[AngleType],
                                     [IsManualCalc],[MinRadius],[CenterOfDisp],[Archived] 
                                     FROM [dbo].[tbl_StarShot] WHERE LinacID = @Linac 
                                     AND CreatedDate >= @StartDate AND CreatedDate <= @EndDate AND Archived = 0 ";

                    SqlCommand cmd = new SqlCommand(query, sqlConnection);
                    Console.WriteLine("Starshot query " + cmd.ToString());

                    cmd.Parameters.Add(new SqlParameter("Linac", linacID));
                    cmd.Parameters.Add(new SqlParameter("StartDate", startDate));
                    cmd.Parameters.Add(new SqlParameter("EndDate", endDate));

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            long resultID = reader.GetInt64(0);
                            long linacId = reader.GetInt64(2);
                            DateTime dateTime = reader.GetDateTime(3);

                            Console.WriteLine("Result star " + resultID);

                            // The ImageType column is passed on as the gantry mode; both it and
                            // AngleType must be int columns for GetInt32.
                            int gantryMode = reader.GetInt32(5);
                            int angleType = reader.GetInt32(6);

                            // Arguments are the date, image name, MinRadius, gantry mode and angle
                            // type, in that order.
                            StarshotResult imgStarshot = new StarshotResult(dateTime, reader.GetString(4),
                                                                      reader.GetDouble(8), gantryMode, angleType);
                            imgStarshot.resultID = resultID;
                            imgStarshots.Add(imgStarshot);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // As in the other readers, partial results are returned rather than an exception.
                Error = "Problem occurred while reading from PIPSpro database [" + ex.Message + "]";
                Console.WriteLine(Error);
            }

            return imgStarshots;
        }

        /// <summary>
        /// Lists every active linac whose department is also active, with no linac or date filter.
        /// </summary>
        public List<Machine> getMachines()
        {
            List<Machine> results = new List<Machine>();
            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(ConnectionParam))
                {
                    sqlConnection.Open();
                    // The three-part names point at the SISoftware database whatever catalog the
                    // connection string names.
                    string query = @"SELECT DISTINCT [uLinacId], [LinacID], [DeptID], [DepartmentName] 
                                     FROM [SISoftware].[dbo].[Linacs] L INNER JOIN [SISoftware].[dbo].[Departments] D 
                                     ON (L.CenterID = D.uDeptID) WHERE L.Active = 1 AND D.Active = 1";

                    SqlCommand cmd = new SqlCommand(query, sqlConnection);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Machine machine = new Machine();

                            // The numeric uLinacId is stored as text; the LinacID column supplies
                            // the name and DepartmentName the department, while DeptID is selected
                            // but not used.
                            machine.ID = reader.GetInt64(0).ToString() ?? "";
                            machine.name = reader.GetString(1);
                            machine.department = reader.GetString(3);

                           
                            results.Add(machine);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Error = "Problem occurred while reading from PIPSpro database [" + ex.Message + "]";
                Console.WriteLine(Error);
                // Unlike the other readers, this one fails loudly: the caller gets a new exception
                // carrying only the message text, not the original exception.
                throw new Exception(Error);
            }
            return results;
        }

        /// <summary>
        /// Opens a connection and closes it at once, returning whether the open succeeded; on
        /// failure the message is left in Error.
        /// </summary>
        public bool CheckConnection()
        {
            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(ConnectionParam))
                {
                    sqlConnection.Open();
                }

                return true;
            }
            catch (Exception ex)
            {
                Error = "Problem occurred while reading from PIPSpro database [" + ex.Message + "]";
                Console.WriteLine(Error);
                return false;
            }
        }

        #endregion
    }
}
