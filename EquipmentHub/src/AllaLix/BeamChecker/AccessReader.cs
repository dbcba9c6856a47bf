/*
 * Reads a BeamChecker Access database through the Jet OLE DB provider and turns its rows into
 * Machine, Measurement and Room objects. Each public query method opens its own connection from
 * the string built in the constructor. It binds the device id, and for measurement reads the day
 * bounds, as positional parameters. It then walks the reader, starting a new Machine or Room
 * whenever the room id changes from the previous row. The list-returning methods report failures
 * through Error instead of throwing, and a locked database also sets DatabaseLocked; no call
 * clears either of them. Shared helpers parse each column's text, scale stored integers and turn
 * yyyyMMddHHmmss stamps into UTC strings.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;

namespace AllaLix.BeamChecker
{
    /// <summary>
    /// Each instance holds one connection string plus the outcome state of earlier failing calls;
    /// every query method opens a connection of its own.
    /// </summary>
    class AccessReader
    {
        /// <summary>
        /// Jet OLE DB connection string built once in the constructor and reused by each method
        /// that opens a connection.
        /// </summary>
        private string ConnectionParam { get; set; }

        /// <summary>
        /// Message from the most recent failure of a list-returning method; a later successful call
        /// leaves an earlier message in place.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Set to true by ConnectionFailedMessage when opening fails with one of the lock SQL
        /// states; nothing sets it back to false.
        /// </summary>
        public bool DatabaseLocked { get; private set; }

        public const string DatabaseLockedMessage = "Ensure that the QABC+ software is closed and that there is no lock file present in the directory where the database resides. The lock file will have the same name as the database but the extension will be .ldb.";

        /// <summary>
        /// SQLState codes that ConnectionFailedMessage treats as a locked database; any other OLE
        /// DB error gives the generic connection message.
        /// </summary>
        private static readonly string[] DatabaseLockedSqlStates = new[] { "3045", "3356" };

        /// <summary>
        /// Buffer reused by WriteToLog; it is cleared after each write, so a log line is appended
        /// to the file only once.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        string projectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Both values are placed into the connection string as given; nothing is opened here, so a
        /// wrong path or password only shows up when a method first calls Open.
        /// </summary>
        public AccessReader(string dbPath, string dbPassword)
        {
            ConnectionParam = string.Format("Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0};Jet OLEDB:Database Password={1}", dbPath, dbPassword);
            Console.WriteLine("DB Path: " + dbPath);
        }

        public string getDevices()
        {
            StringBuilder fields = new StringBuilder();

            return fields.ToString();
        }

        /// <summary>
        /// Returns the literal "Yes" when any row of the BeamChecker table has the given serial in
        /// its second column (index 1 of SELECT *), otherwise one of two messages or a connection
        /// message. The == comparison is exact and case-sensitive, and this method reports through
        /// its return value, not Error.
        /// </summary>
        public string ConfirmConnetion(string serial)
        {
            OleDbConnection connection = null;

            bool rightDatabase = false;
            try
            {
                connection = new OleDbConnection(ConnectionParam);
                connection.Open();
            }
            catch (Exception ex)
            {
                WriteToLog("Unable to connect to database", ex.ToString());

                // Connection failures return the lock message or the generic one from
                // ConnectionFailedMessage instead of "Yes".
                return ConnectionFailedMessage(ex);
            }

            string query = "SELECT * FROM BeamChecker;";
            try
            {
                OleDbDataReader reader = null;

                OleDbCommand cmd = new OleDbCommand(query, connection);
                reader = cmd.ExecuteReader();

                // Every row is read even after a match; the flag only ever goes from false to
                // true.
                while (reader.Read())
                {
                    string dbSerial = reader.GetValue(1).ToString();

                    if (dbSerial == serial)
                    {
                        rightDatabase = true;
                    }
                }

                if (!reader.IsClosed)
                {
                    reader.Close(); reader = null;
                }

                connection.Close();
            }
            catch (Exception ex)
            {
                WriteToLog("There was a problem while querying the database", ex.ToString());
                return "There was a problem while querying the database";
            }

            if (rightDatabase)
            {
                return "Yes";
            }
            else
            {
                return "Given serial number was not found in database";
            }
        }

        /// <summary>
        /// Returns the static measurements for one device on the calendar day of dateFilter, one
        /// Machine per run of rows with the same room id. Returns null when the connection cannot
        /// be opened, an empty list with Error set when nothing matches, and the machines built so
        /// far with Error set to the exception message if reading fails part-way.
        /// </summary>
        public List<Machine> getMultiMachineMeasurements(string device, DateTime dateFilter, bool ignoreOmit)
        {
            // The time of day in dateFilter is dropped; the bounds cover 00:00:00 to 23:59:59 of
            // that date.
            DateTime startOfDay = new DateTime(dateFilter.Year, dateFilter.Month, dateFilter.Day, 0, 0, 0);
            DateTime endOfDay = new DateTime(dateFilter.Year, dateFilter.Month, dateFilter.Day, 23, 59, 59);

            List<Machine> machines = new List<Machine>();
            // Column order here fixes the GetValue indices below: 4 is ROOM_ID, 10 BEAMTYPE, 13
            // BASELINE_ID, 16 FIELD_SIZE, 26 MeasData.DATE_TIME and 27 to 32 the measured values.
            // Inserting or removing a column shifts every later index.
            String fields = " BeamChecker.ID,  BeamChecker.QABC_ID,  Energies.ID,  Room.ID,  Room.ROOM_ID,  Room.ROOM_NAME,  Room.MACHSERIAL,  Room.MACHNAME,  Room.MACHTYPE,  Room.MACHMAKE,  Energies.BEAMTYPE,  Energies.BEAMENERGY,  BaseLines.ID,  BaseLines.BASELINE_ID,  BaseLines.TEMPERATURE,  BaseLines.GANTRYANGLE,  BaseLines.FIELD_SIZE,  BaseLines.SSD,  BaseLines.DOSERATE,  BaseLines.DOSE,  BaseLines.ACTION_LVL_1,  BaseLines.ACTION_LVL_2,  BaseLines.AXSYM,  BaseLines.TRSYM,  BaseLines.FLATNESS,  BaseLines.DESCRIPTION,  MeasData.DATE_TIME,  MeasData.TEMPERATURE,  MeasData.PRESSURE,  MeasData.CONSTANCY,  MeasData.AXSYM,  MeasData.TRSYM,  MeasData.FLATNESS ";

            // MeasData rows reach BeamChecker through their baseline, energy and room; the three ?
            // markers are filled in order by the parameters added below.
            string query = "SELECT " + fields + " FROM MeasData INNER JOIN  (BaseLines INNER JOIN (Energies INNER JOIN (Room INNER JOIN BeamChecker ON Room.QABC_ID = BeamChecker.QABC_ID) ON Energies.ROOM_ID = Room.ROOM_ID) ON BaseLines.ENERGY_ID = Energies.ID) ON MeasData.BASELINE_ID = BaseLines.BASELINE_ID " +
                           "" +" WHERE BeamChecker.QABC_ID = ? " +
                           " AND MeasData.DATE_TIME >= ? " +
                           " AND MeasData.DATE_TIME <= ? ";

            if (ignoreOmit)
            {
                // With ignoreOmit set, rows flagged OMIT are left out.
                query = query + " AND MeasData.OMIT = False ";
            }

            // Rows come sorted by device and time, not by room, so the grouping below follows the
            // order the rows arrive in.
            query = query + " ORDER BY BeamChecker.QABC_ID, MeasData.DATE_TIME ASC ";

            Machine machine = null;

            OleDbConnection connection = null;
            try
            {
                connection = new OleDbConnection(ConnectionParam);
                connection.Open();
            }
            catch (Exception ex)
            {
                WriteToLog("Unable to connect to database", ex.ToString());

                Error = ConnectionFailedMessage(ex);
                return null;
            }

            try
            {
                OleDbDataReader reader = null;

                OleDbCommand cmd = new OleDbCommand(query, connection);
                // OLE DB binds parameters by position, so these three must stay in the order of
                // the ? markers; the names play no part in matching. A null device becomes an
                // empty string.
                cmd.Parameters.AddWithValue("@device", device ?? string.Empty);
                // DATE_TIME is compared as text in yyyyMMddHHmmss form. Both bounds have the same
                // fixed width, so text order matches time order and the day's rows fall between
                // the stamp ending 000000 and the one ending 235959.
                cmd.Parameters.AddWithValue("@start", startOfDay.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("@end", endOfDay.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
                int count = 0;
                reader = cmd.ExecuteReader();
                // Sentinel room id, so the first row starts a Machine unless its room id is -111.
                int roomId = -111;
                bool newMachine = true;
                while (reader.Read()) //this returns baselines + new data
                {
                    // A row whose room id differs from the previous row's starts a new Machine; a
                    // room whose rows are split by another room's rows therefore yields two
                    // Machine entries.
                    if (!(ConvertValueToInt(reader.GetValue(4).ToString()) == roomId))
                    {
                        machine = new Machine();
                        // name is taken from QABC_ID, vendor from MACHTYPE (index 8) and model
                        // from MACHMAKE (index 9).
                        machine.name = reader.GetValue(1).ToString();
                        machine.roomId = reader.GetValue(4).ToString();
                        machine.roomName = reader.GetValue(5).ToString();
                        machine.serial = reader.GetValue(6).ToString();
                        machine.vendor = reader.GetValue(8).ToString();
                        machine.model = reader.GetValue(9).ToString();

                        roomId = ConvertValueToInt(reader.GetValue(4).ToString());
                        newMachine = true;
                    }

                    Measurement measurement = new Measurement();

                    // DATE_TIME must hold at least 14 digits in yyyyMMddHHmmss form; otherwise the
                    // conversion throws and the catch below ends the whole read.
                    measurement.dateTime = convertAccessDateTimeToUTC(reader.GetValue(26).ToString());

                    measurement.beam = new Beam();
                    measurement.beam.beamId = ConvertValueToInt(reader.GetValue(2).ToString());
                    measurement.beam.energy = ConvertValueToDoubleStatic(reader.GetValue(11).ToString());

                    // The cast throws if BEAMTYPE is null in the database, which also ends the
                    // read through the catch; true is taken as photon and false as electron.
                    if ((Boolean)reader.GetValue(10) == true)  //Photon
                    {
                        measurement.beam.beamType = "Photon";
                        measurement.beam.units = "MV";
                    }
                    else //Electron
                    {
                        measurement.beam.beamType = "Electron";
                        measurement.beam.units = "MeV";
                    }

                    measurement.temperature = new Temperature();
                    measurement.temperature.units = "C";
                    // Temperature and pressure are stored as integers times ten: a stored 215
                    // becomes 21.5.
                    measurement.temperature.value = ConvertValueToDoubleDivided(reader.GetValue(27).ToString(), 10);

                    measurement.pressure = new Pressure();
                    measurement.pressure.units = "mmHg";
                    measurement.pressure.value = ConvertValueToDoubleDivided(reader.GetValue(28).ToString(), 10);

                    measurement.constancy = new Constancy();
                    measurement.constancy.units = "%";
                    // Percentages are stored times one hundred: 10050 becomes 100.5.
                    measurement.constancy.value = ConvertValueToDoubleDivided(reader.GetValue(29).ToString(), 100);

                    measurement.axialSymmetry = new AxialSymmetry();
                    measurement.axialSymmetry.units = "%";
                    measurement.axialSymmetry.value = ConvertValueToDoubleDivided(reader.GetValue(30).ToString(), 100);

                    measurement.transSymmetry = new TransSymmetry();
                    measurement.transSymmetry.units = "%";
                    measurement.transSymmetry.value = ConvertValueToDoubleDivided(reader.GetValue(31).ToString(), 100);

                    measurement.flatness = new Flatness();
                    measurement.flatness.units = "%";
                    measurement.flatness.value = ConvertValueToDoubleDivided(reader.GetValue(32).ToString(), 100);


                    measurement.baseline = new Baseline();
                    // BASELINE_ID is parsed as a yyyyMMddHHmmss stamp and used as the baseline
                    // date, so it must follow the same format as DATE_TIME.
                    measurement.baseline.dateTime = convertAccessDateTimeToUTC(reader.GetValue(13).ToString());
                    measurement.baseline.description = reader.GetValue(25).ToString();

                    measurement.baseline.temperature = new Temperature();
                    measurement.baseline.temperature.units = "C";
                    measurement.baseline.temperature.value = ConvertValueToDoubleDivided(reader.GetValue(14).ToString(), 10);

                    measurement.baseline.gantryAngle = new GantryAngle();
                    measurement.baseline.gantryAngle.units = "deg";
                    // The gantry angle is taken as stored, with no scaling.
                    measurement.baseline.gantryAngle.value = ConvertValueToDouble(reader.GetValue(15).ToString());

                    measurement.baseline.ssd = new Ssd();
                    measurement.baseline.ssd.units = "cm";
                    // SSD, dose rate, dose and both levels are rounded to whole numbers by
                    // ConvertValueToInt.
                    measurement.baseline.ssd.value = ConvertValueToInt(reader.GetValue(17).ToString());


                    // FIELD_SIZE is free text. X and Y are split at the first 'x' or 'X', or at
                    // the first comma if neither appears: "10 x 15" gives 10 and 15. Text with no
                    // separator leaves both at -1, and a side that does not parse becomes 0.
                    string fieldSize = reader.GetValue(16).ToString();
                    double fieldSizeX = -1.0;
                    double fieldSizeY = -1.0;

                    int indexOfChar = -1;
                    indexOfChar = fieldSize.IndexOfAny(new char[] { 'x', 'X' });
                    if (indexOfChar < 0)
                    {
                        indexOfChar = fieldSize.IndexOf(',');
                    }


                    if (indexOfChar > -1)
                    {
                        fieldSizeX = ConvertValueToDouble(fieldSize.Substring(0, indexOfChar).Trim());
                        fieldSizeY = ConvertValueToDouble(fieldSize.Substring(indexOfChar + 1).Trim());
                    }

                    measurement.baseline.fieldSizeString = new FieldSizeString();
                    measurement.baseline.fieldSizeString.units = "cm";
                    // The raw text is stored as read, whether or not the split succeeded.
                    measurement.baseline.fieldSizeString.value = fieldSize;

                    measurement.baseline.fieldSizeX = new FieldSizeX();
                    measurement.baseline.fieldSizeX.units = "cm";
                    measurement.baseline.fieldSizeX.value = fieldSizeX;

                    measurement.baseline.fieldSizeY = new FieldSizeY();
                    measurement.baseline.fieldSizeY.units = "cm";
                    measurement.baseline.fieldSizeY.value = fieldSizeY;


                    measurement.baseline.doserate = new Doserate();
                    measurement.baseline.doserate.units = "MU/MIN";
                    measurement.baseline.doserate.value = ConvertValueToInt(reader.GetValue(18).ToString());

                    measurement.baseline.dose = new Dose();
                    measurement.baseline.dose.units = "MU";
                    measurement.baseline.dose.value = ConvertValueToInt(reader.GetValue(19).ToString());

                    measurement.baseline.actionLevel = new ActionLevel();
                    measurement.baseline.actionLevel.units = "%";
                    // ACTION_LVL_1 becomes the action level and ACTION_LVL_2 the warning level.
                    measurement.baseline.actionLevel.value = ConvertValueToInt(reader.GetValue(20).ToString());

                    measurement.baseline.warningLevel = new WarningLevel();
                    measurement.baseline.warningLevel.units = "%";
                    measurement.baseline.warningLevel.value = ConvertValueToInt(reader.GetValue(21).ToString());

                    measurement.baseline.axialSymmetry = new AxialSymmetry();
                    measurement.baseline.axialSymmetry.units = "%";
                    measurement.baseline.axialSymmetry.value = ConvertValueToDoubleDivided(reader.GetValue(22).ToString(), 100);

                    measurement.baseline.transSymmetry = new TransSymmetry();
                    measurement.baseline.transSymmetry.units = "%";
                    measurement.baseline.transSymmetry.value = ConvertValueToDoubleDivided(reader.GetValue(23).ToString(), 100);

                    measurement.baseline.flatness = new Flatness();
                    measurement.baseline.flatness.units = "%";
                    measurement.baseline.flatness.value = ConvertValueToDoubleDivided(reader.GetValue(24).ToString(), 100);

                    count++;
                    // The measurement joins the current Machine before the Machine joins the list;
                    // newMachine makes sure each Machine is listed once, on its first row.
                    machine.measurements.Add(measurement);

                    if (newMachine)
                    {
                        machines.Add(machine);
                        newMachine = false;
                    }
                } //end while reader

                // machines is empty only when no row was read, so this branch covers a device or
                // day with no matching rows.
                if (!machines.Any() && !reader.HasRows)
                {
                    Error = "No data found for given device in selected period";

                }
                else
                {
                    // count is the total over all machines, not per machine.
                    SocketConsoleLog.Log("QABC", count + " measurements found for given date " + startOfDay.ToString("yyyy-MM-dd"));
                }

                if (!reader.IsClosed)
                {
                    reader.Close();
                    reader = null;
                }

                connection.Close();

            } //end try
            catch (Exception ex)
            {
                // Read errors keep the partial list and surface only through Error.
                Error = ex.Message;
            }

            return machines;
        }

        /// <summary>
        /// Reads DBVersion.VERSION and returns the value of the last row read. A failed query
        /// returns 2.3. A value that does not parse gives 0, since TryParse writes 0 on failure,
        /// and 0 also selects the older column layout in getDynamicMeasurementResults.
        /// </summary>
        private double getBeamcheckerDatabaseVersion(OleDbConnection connection)
        {
            double databaseVersion = 2.3; //default to the oldest version if we cannot find it    
            try
            {
                OleDbCommand cmd = new OleDbCommand(" SELECT DBVersion.VERSION FROM DBVersion; ", connection);
                OleDbDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    Double.TryParse(reader.GetValue(0).ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out databaseVersion);
                }
            }
            catch (Exception)
            {
                databaseVersion = 2.3; //default to the oldest version if we cannot find it    
            }

            return databaseVersion;

        }


        /// <summary>
        /// Reads detector measurements the way getMultiMachineMeasurements reads static ones. It
        /// returns null if the connection fails, otherwise the machines built so far, with Error
        /// set on failure or when nothing matches. It applies no OMIT filter and leaves beam type
        /// and units unset.
        /// </summary>
        public List<Machine> getDynamicMeasurementResults(string device, DateTime dateFilter)
        {
            OleDbConnection connection = null;

            try
            {
                connection = new OleDbConnection(ConnectionParam);
                connection.Open();
            }
            catch (Exception ex)
            {
                WriteToLog("Unable to connect to database", ex.ToString());

                Error = ConnectionFailedMessage(ex);
                return null;
            }

            // The version lookup runs on the same open connection before the query text is built,
            // because the version decides which action-level columns are selected.
            double databaseVersion = getBeamcheckerDatabaseVersion(connection);
            Console.WriteLine(databaseVersion);

            DateTime startOfDay = new DateTime(dateFilter.Year, dateFilter.Month, dateFilter.Day, 0, 0, 0);
            DateTime endOfDay = new DateTime(dateFilter.Year, dateFilter.Month, dateFilter.Day, 23, 59, 59);

            List<Machine> machines = new List<Machine>();
            // Indices used below: 14 to 20 are the baseline pressure, temperature and five raw
            // detector values, 21 SSD, 22 DOSERATE, 23 DOSE, 24 DESCRIPTION, and 25 and 26 the
            // first two action levels.
            String fields = " BeamChecker.ID,  BeamChecker.QABC_ID,  Energies.ID,  Room.ID,  Room.ROOM_ID,  Room.ROOM_NAME,  Room.MACHSERIAL,  Room.MACHNAME,  Room.MACHTYPE,  Room.MACHMAKE,  Energies.BEAMTYPE,  Energies.BEAMENERGY,  BaseLines.ID,  BaseLines.BASELINE_ID,  BaseLines.PRESSURE,  BaseLines.TEMPERATURE,  BaseLines.CENTER_RAW,  BaseLines.LTP_RTE_RAW,  BaseLines.TOP_RAW,  BaseLines.RTP_LTE_RAW,  BaseLines.BOTTOM_RAW,  BaseLines.SSD,  BaseLines.DOSERATE,  BaseLines.DOSE,  BaseLines.DESCRIPTION,  BaseLines.ACTION_LVL_1,  BaseLines.ACTION_LVL_2, ";

            // Databases at version 2.3 or below get levels 1 and 2 selected four more times to
            // fill indices 27 to 34. This keeps DATE_TIME at index 35 in both layouts, and levels
            // three to ten then alternate between copies of one and two.
            if (databaseVersion <= 2.3)
            {
                fields += " BaseLines.ACTION_LVL_1,  BaseLines.ACTION_LVL_2,  BaseLines.ACTION_LVL_1,  BaseLines.ACTION_LVL_2,  BaseLines.ACTION_LVL_1,  BaseLines.ACTION_LVL_2,  BaseLines.ACTION_LVL_1,  BaseLines.ACTION_LVL_2, ";
            }
            else
            {
                fields += " BaseLines.ACTION_LVL_3,  BaseLines.ACTION_LVL_4,  BaseLines.ACTION_LVL_5,  BaseLines.ACTION_LVL_6,  BaseLines.ACTION_LVL_7,  BaseLines.ACTION_LVL_8,  BaseLines.ACTION_LVL_9,  BaseLines.ACTION_LVL_10, ";
            }

            // Index 35 is DATE_TIME, 36 and 37 are temperature and pressure, and 38 to 42 are the
            // five measured raw detector values.
            fields += " MeasData.DATE_TIME,  MeasData.TEMPERATURE,  MeasData.PRESSURE,  MeasData.CENTER_RAW,  MeasData.LTP_RTE_RAW,  MeasData.TOP_RAW,  MeasData.RTP_LTE_RAW,  MeasData.BOTTOM_RAW ";

            // Same join and day bounds as the static query, ordered by device and time.
            string query = "SELECT " + fields + " FROM MeasData INNER JOIN  (BaseLines INNER JOIN (Energies INNER JOIN (Room INNER JOIN BeamChecker ON Room.QABC_ID = BeamChecker.QABC_ID) ON Energies.ROOM_ID = Room.ROOM_ID) ON BaseLines.ENERGY_ID = Energies.ID) ON MeasData.BASELINE_ID = BaseLines.BASELINE_ID " +

                           "" +" WHERE BeamChecker.QABC_ID = ? " +
                           " AND MeasData.DATE_TIME >= ? " +
                           " AND MeasData.DATE_TIME <= ?  ORDER BY BeamChecker.QABC_ID, MeasData.DATE_TIME ";


            Machine machine = null;

            try
            {
                OleDbDataReader reader = null;

                OleDbCommand cmd = new OleDbCommand(query, connection);
                // Parameter order must match the ? markers: device, start, end.
                cmd.Parameters.AddWithValue("@device", device ?? string.Empty);
                cmd.Parameters.AddWithValue("@start", startOfDay.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("@end", endOfDay.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
                reader = cmd.ExecuteReader();
                int roomId = -111;
                bool newMachine = true;
                while (reader.Read()) //this returns baselines + new data
                {
                    // Same room-change grouping as in getMultiMachineMeasurements, with the same
                    // -111 sentinel.
                    if (!(ConvertValueToInt(reader.GetValue(4).ToString()) == roomId))
                    {
                        machine = new Machine();
                        machine.name = reader.GetValue(1).ToString();
                        machine.roomId = reader.GetValue(4).ToString();
                        machine.roomName = reader.GetValue(5).ToString();
                        machine.serial = reader.GetValue(6).ToString();
                        machine.vendor = reader.GetValue(8).ToString();
                        machine.model = reader.GetValue(9).ToString();

                        roomId = ConvertValueToInt(reader.GetValue(4).ToString());
                        newMachine = true;
                    }

                    Measurement measurement = new Measurement();

                    measurement.dateTime = convertAccessDateTimeToUTC(reader.GetValue(35).ToString());

                    measurement.beam = new Beam();
                    measurement.beam.beamId = ConvertValueToInt(reader.GetValue(2).ToString());
                    measurement.beam.energy = ConvertValueToDoubleStatic(reader.GetValue(11).ToString());


                    measurement.temperature = new Temperature();
                    measurement.temperature.units = "C";
                    measurement.temperature.value = ConvertValueToDoubleDivided(reader.GetValue(36).ToString(), 10);

                    measurement.pressure = new Pressure();
                    measurement.pressure.units = "mmHg";
                    measurement.pressure.value = ConvertValueToDoubleDivided(reader.GetValue(37).ToString(), 10);



                    measurement.centerDetector = new CenterDetector();
                    measurement.centerDetector.units = "";
                    // Raw detector values are divided by 100 and carry an empty unit string.
                    measurement.centerDetector.value = ConvertValueToDoubleDivided(reader.GetValue(38).ToString(), 100);

                    measurement.leftDetector = new LeftDetector();
                    measurement.leftDetector.units = "";
                    // LTP_RTE_RAW fills leftDetector and RTP_LTE_RAW fills rightDetector, both
                    // here and in the baseline.
                    measurement.leftDetector.value = ConvertValueToDoubleDivided(reader.GetValue(39).ToString(), 100);

                    measurement.topDetector = new TopDetector();
                    measurement.topDetector.units = "";
                    measurement.topDetector.value = ConvertValueToDoubleDivided(reader.GetValue(40).ToString(), 100);

                    measurement.rightDetector = new RightDetector();
                    measurement.rightDetector.units = "";
                    measurement.rightDetector.value = ConvertValueToDoubleDivided(reader.GetValue(41).ToString(), 100);

                    measurement.bottomDetector = new BottomDetector();
                    measurement.bottomDetector.units = "";
                    measurement.bottomDetector.value = ConvertValueToDoubleDivided(reader.GetValue(42).ToString(), 100);


                    measurement.baseline = new Baseline();
                    // As in the static read, BASELINE_ID supplies the baseline date and must be a
                    // yyyyMMddHHmmss stamp.
                    measurement.baseline.dateTime = convertAccessDateTimeToUTC(reader.GetValue(13).ToString());
                    // Column 24 is DESCRIPTION in this layout.
                    measurement.baseline.description = reader.GetValue(24).ToString();

                    measurement.baseline.pressure = new Pressure();
                    measurement.baseline.pressure.units = "mmHg";
                    measurement.baseline.pressure.value = ConvertValueToDoubleDivided(reader.GetValue(14).ToString(), 10);

                    measurement.baseline.temperature = new Temperature();
                    measurement.baseline.temperature.units = "C";
                    measurement.baseline.temperature.value = ConvertValueToDoubleDivided(reader.GetValue(15).ToString(), 10);


                    measurement.baseline.centerDetector = new CenterDetector();
                    measurement.baseline.centerDetector.units = "";
                    measurement.baseline.centerDetector.value = ConvertValueToDoubleDivided(reader.GetValue(16).ToString(), 100);

                    measurement.baseline.leftDetector = new LeftDetector();
                    measurement.baseline.leftDetector.units = "";
                    measurement.baseline.leftDetector.value = ConvertValueToDoubleDivided(reader.GetValue(17).ToString(), 100);

                    measurement.baseline.topDetector = new TopDetector();
                    measurement.baseline.topDetector.units = "";
                    measurement.baseline.topDetector.value = ConvertValueToDoubleDivided(reader.GetValue(18).ToString(), 100);

                    measurement.baseline.rightDetector = new RightDetector();
                    measurement.baseline.rightDetector.units = "";
                    measurement.baseline.rightDetector.value = ConvertValueToDoubleDivided(reader.GetValue(19).ToString(), 100);

                    measurement.baseline.bottomDetector = new BottomDetector();
                    measurement.baseline.bottomDetector.units = "";
                    measurement.baseline.bottomDetector.value = ConvertValueToDoubleDivided(reader.GetValue(20).ToString(), 100);




                    measurement.baseline.ssd = new Ssd();
                    measurement.baseline.ssd.units = "cm";
                    measurement.baseline.ssd.value = ConvertValueToInt(reader.GetValue(21).ToString());


                    measurement.baseline.doserate = new Doserate();
                    measurement.baseline.doserate.units = "MU/MIN";
                    measurement.baseline.doserate.value = ConvertValueToInt(reader.GetValue(22).ToString());

                    measurement.baseline.dose = new Dose();
                    measurement.baseline.dose.units = "MU";
                    measurement.baseline.dose.value = ConvertValueToInt(reader.GetValue(23).ToString());

                    measurement.baseline.actionLevels = new ActionLevels();
                    measurement.baseline.actionLevels.one = ConvertValueToInt(reader.GetValue(25).ToString());
                    measurement.baseline.actionLevels.two = ConvertValueToInt(reader.GetValue(26).ToString());
                    measurement.baseline.actionLevels.three = ConvertValueToInt(reader.GetValue(27).ToString());
                    measurement.baseline.actionLevels.four = ConvertValueToInt(reader.GetValue(28).ToString());
                    measurement.baseline.actionLevels.five = ConvertValueToInt(reader.GetValue(29).ToString());
                    measurement.baseline.actionLevels.six = ConvertValueToInt(reader.GetValue(30).ToString());
                    measurement.baseline.actionLevels.seven = ConvertValueToInt(reader.GetValue(31).ToString());
                    measurement.baseline.actionLevels.eight = ConvertValueToInt(reader.GetValue(32).ToString());
                    measurement.baseline.actionLevels.nine = ConvertValueToInt(reader.GetValue(33).ToString());
                    measurement.baseline.actionLevels.ten = ConvertValueToInt(reader.GetValue(34).ToString());

                    machine.measurements.Add(measurement);

                    if (newMachine)
                    {
                        machines.Add(machine);
                        newMachine = false;
                    }

                } //end while reader

                // Unlike the static read, nothing is logged when rows are found.
                if (!machines.Any() && !reader.HasRows)
                {
                    Error = "No data found for given device in selected period";

                }

                if (!reader.IsClosed)
                {
                    reader.Close(); reader = null;
                }

                connection.Close();

            }//end try
            catch (Exception ex)
            {
                Error = ex.Message;
            }

            return machines;
        }


        /// <summary>
        /// Lists each room of the device with its energies. Rows are ordered by room and energy id,
        /// so each room's rows arrive together. Returns null if the connection fails; otherwise it
        /// returns the list, possibly empty, with Error set to the exception message if reading
        /// fails.
        /// </summary>
        public List<Room> getRoomsAndEnergies(string device)
        {
            List<Room> rooms = new List<Room>();
            // Indices used below: 3 is ROOM_ID, 4 ROOM_NAME, 7 BEAMTYPE and 8 BEAMENERGY.
            String fields = " BeamChecker.ID,  BeamChecker.QABC_ID,  Room.ID,  Room.ROOM_ID,  Room.ROOM_NAME,  Energies.ID,  Energies.ROOM_ID,  Energies.BEAMTYPE,  Energies.BEAMENERGY ";

            string query = "SELECT " + fields + " FROM Energies INNER JOIN (Room INNER JOIN BeamChecker ON Room.QABC_ID = BeamChecker.QABC_ID) ON Energies.ROOM_ID = Room.ROOM_ID " +
                           "" +" WHERE BeamChecker.QABC_ID = ? " +
                           " ORDER BY Room.ROOM_ID, Energies.ID ";

            OleDbConnection connection = null;
            try
            {
                connection = new OleDbConnection(ConnectionParam);
                connection.Open();
            }
            catch (Exception ex)
            {
                WriteToLog("Unable to connect to database", ex.ToString());

                Error = ConnectionFailedMessage(ex);
                return null;
            }

            try
            {
                OleDbDataReader reader = null;

                OleDbCommand cmd = new OleDbCommand(query, connection);
                cmd.Parameters.AddWithValue("@device", device ?? string.Empty);
                reader = cmd.ExecuteReader();
                int roomId = -111;
                // Placeholder that the first row replaces, since its room id differs from the -111
                // sentinel unless a room really has that id.
                Room room = new Room();
                // The outer loop calls NextResult while the reader reports rows; the inner loop
                // reads the rows of the current result set.
                while (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        Energy localEnergy = new Energy();
                        if ((bool)reader.GetValue(7) == true)
                        {
                            // Energy type uses lowercase "photon" and "electron", unlike the
                            // capitalised beamType of the measurement reads.
                            localEnergy.type = "photon";
                        }
                        else
                        {
                            localEnergy.type = "electron";
                        }
                        localEnergy.energy = ConvertValueToDouble(reader.GetValue(8).ToString());

                        // Energies of the current room are appended. A new room id starts a Room,
                        // adds it to the list and makes it current.
                        if (ConvertValueToInt(reader.GetValue(3).ToString()) == roomId)
                        {
                            room.energies.Add(localEnergy);
                        }
                        else
                        {
                            room = new Room();
                            room.roomId = reader.GetValue(3).ToString();
                            room.roomName = reader.GetValue(4).ToString();
                            room.energies.Add(localEnergy);
                            rooms.Add(room);
                            roomId = ConvertValueToInt(reader.GetValue(3).ToString());
                        }
                    }
                    reader.NextResult();
                }


                if (rooms == null && !reader.HasRows)
                {
                    Error = "No data found for given device in selected period";
                }

                if (!reader.IsClosed)
                {
                    reader.Close(); reader = null;
                }

                connection.Close();
            } //end try
            catch (Exception ex)
            {
                Error = ex.Message;
            }

            return rooms;
        }


        /// <summary>
        /// Lists rooms with only those energies whose BEAMENERGY is 200 or more, each paired with
        /// the description of its newest baseline. Returns null if the connection fails; otherwise
        /// it returns the list, with Error set if reading fails.
        /// </summary>
        public List<Room> getDynamicDeliveryRooms(string device)
        {
            List<Room> rooms = new List<Room>();
            // Index 5 is Energies.ID, 8 BEAMENERGY and 9 the baseline DESCRIPTION.
            String fields = " BeamChecker.ID,  BeamChecker.QABC_ID,  Room.ID,  Room.ROOM_ID,  Room.ROOM_NAME,  Energies.ID,  Energies.ROOM_ID,  Energies.BEAMTYPE,  Energies.BEAMENERGY,  BaseLines.DESCRIPTION ";

            // The subquery keeps, for each energy, the baseline with the highest BASELINE_ID.
            // Consecutive rows repeating the same energy are skipped below.
            string query = "SELECT " + fields + " FROM ((Energies  INNER JOIN Room ON Energies.ROOM_ID = Room.ROOM_ID)  INNER JOIN BeamChecker ON Room.QABC_ID = BeamChecker.QABC_ID)  INNER JOIN BaseLines ON BaseLines.ENERGY_ID = Energies.ID" +
                           " WHERE BeamChecker.QABC_ID = ? " +
                           " AND Energies.BEAMENERGY >= 200 " +
                           " AND BaseLines.ID in (SELECT TOP 1 BaseLines.ID FROM BaseLines WHERE Baselines.ENERGY_ID = Energies.ID order by BaseLines.BASELINE_ID DESC ) ORDER BY Room.ROOM_ID, Energies.ID ";

            OleDbConnection connection = null;
            try
            {
                connection = new OleDbConnection(ConnectionParam);
                connection.Open();
            }
            catch (Exception ex)
            {
                WriteToLog("Unable to connect to database", ex.ToString());

                Error = ConnectionFailedMessage(ex);
                return null;
            }

            try
            {
                OleDbDataReader reader = null;

                OleDbCommand cmd = new OleDbCommand(query, connection);
                cmd.Parameters.AddWithValue("@device", device ?? string.Empty);
                reader = cmd.ExecuteReader();
                int roomId = -111;
                int energyId = -111;
                Room room = new Room();
                while (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        int nextEnergyId = ConvertValueToInt(reader.GetValue(5).ToString());
                        Energy localEnergy = new Energy();
                        localEnergy.energy = ConvertValueToDouble(reader.GetValue(8).ToString());
                        localEnergy.description = reader.GetValue(9).ToString();
                        localEnergy.energyId = nextEnergyId;

                        // Within a room, a row whose energy id equals the previous row's is
                        // dropped; the first row of a new room is always added.
                        if (ConvertValueToInt(reader.GetValue(3).ToString()) == roomId)
                        {
                            if (nextEnergyId != energyId) //make sure we are not adding the same energy as last
                            {
                                room.energies.Add(localEnergy);
                            }
                        }
                        else
                        {
                            room = new Room();
                            room.roomId = reader.GetValue(3).ToString();
                            room.roomName = reader.GetValue(4).ToString();
                            room.energies.Add(localEnergy);
                            rooms.Add(room);
                            roomId = ConvertValueToInt(reader.GetValue(3).ToString());
                        }
                        // energyId is updated on every row, skipped ones included, so only runs of
                        // the same energy are collapsed.
                        energyId = nextEnergyId;
                    }
                    reader.NextResult();
                }


                if (rooms == null && !reader.HasRows)
                {
                    Error = "No data found for given device in selected period";
                }

                if (!reader.IsClosed)
                {
                    reader.Close(); reader = null;
                }

                connection.Close();
            } //end try
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Error = ex.Message;
            }

            return rooms;
        }

        /// <summary>
        /// Returns the lock message with the matching SQLState and provider text, and sets
        /// DatabaseLocked, when the exception is an OleDbException carrying a code from
        /// DatabaseLockedSqlStates. Any other exception, OLE DB or not, gives the generic message.
        /// </summary>
        private string ConnectionFailedMessage(Exception ex)
        {
            var errors = (ex as OleDbException)?.Errors.Cast<OleDbError>();
            var databaseLockedError = errors?.FirstOrDefault(e => DatabaseLockedSqlStates.Contains(e.SQLState));
            if (databaseLockedError != null)
            {
                DatabaseLocked = true;
                return $"{DatabaseLockedMessage} (Database error {databaseLockedError.SQLState}: {databaseLockedError.Message})";
            }

            return "Unable to connect to database";
        }

        /// <summary>
        /// Reads the first 14 characters as yyyyMMddHHmmss in the host's local time zone, converts
        /// to UTC and writes text ending in a literal Z. For example, a time part of 143000 on a
        /// host two hours ahead of UTC comes out as 12:30:00Z. Shorter input throws
        /// ArgumentOutOfRangeException and non-digits throw FormatException; callers rely on their
        /// own catch for both.
        /// </summary>
        private string convertAccessDateTimeToUTC(string dateTime)
        {
            DateTime formattedDateTime = new DateTime(int.Parse(dateTime.Substring(0, 4)), int.Parse(dateTime.Substring(4, 2)), int.Parse(dateTime.Substring(6, 2)), int.Parse(dateTime.Substring(8, 2)), int.Parse(dateTime.Substring(10, 2)), int.Parse(dateTime.Substring(12, 2)), DateTimeKind.Local);

            formattedDateTime = formattedDateTime.ToUniversalTime();

            return formattedDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        /// <summary>
        /// Parses with the current culture and returns 0 when parsing fails, which covers the empty
        /// text a null column gives.
        /// </summary>
        private double ConvertValueToDouble(string data)
        {
            double localValue = 0.0;
            double.TryParse(data, NumberStyles.Any, CultureInfo.CurrentCulture, out localValue);

            return localValue;
        }

        /// <summary>
        /// Same parsing as ConvertValueToDouble, then divided: "215" with divider 10 gives 21.5,
        /// and unparsable text gives 0.
        /// </summary>
        private double ConvertValueToDoubleDivided(string data, double divider)
        {
            double localValue = 0.0;
            double.TryParse(data, NumberStyles.Any, CultureInfo.CurrentCulture, out localValue);

            return localValue / divider;
        }

        /// <summary>
        /// Parses as a double and rounds half away from zero: "2.5" gives 3, "-2.5" gives -3 and
        /// "2.4" gives 2. Unparsable or empty text gives 0.
        /// </summary>
        private static int ConvertValueToInt(string data)
        {
            double localValue = 0.0;
            if (!double.TryParse(data, NumberStyles.Any, CultureInfo.CurrentCulture, out localValue))
            {
                return 0;
            }

            return (int)Math.Round(localValue, MidpointRounding.AwayFromZero);
        }



        /// <summary>
        /// Same result as ConvertValueToDouble; the measurement reads use this version for beam
        /// energy.
        /// </summary>
        private static double ConvertValueToDoubleStatic(string data)
        {
            double localValue = 0.0;
            double.TryParse(data, NumberStyles.Any, CultureInfo.CurrentCulture, out localValue);

            return localValue;
        }


        /// <summary>
        /// Writes a UTC-stamped line to the local log through LocalLog.Append and sends the same
        /// text to SocketConsoleLog under the QABC tag. Any exception from either is caught and
        /// printed to the console, so logging never interrupts the caller's error path.
        /// </summary>
        void WriteToLog(string msg, string exception)
        {
            try
            {
                string msgTime = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                sb.AppendLine(msgTime + msg + "." + exception);
                LocalLog.Append(sb.ToString());

                sb.Clear();

                SocketConsoleLog.Log("QABC", msg + ". " + exception);

            }
            catch (Exception excp)
            {
                Console.WriteLine("Error while appending to log file. " + excp.ToString());
            }
        }
    }
}
