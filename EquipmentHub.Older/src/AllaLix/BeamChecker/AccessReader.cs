/*
 * Reads a beam checker's Access database over OLE DB and turns its rows into the Machine, Room and
 * Energy objects of the response model. Each method that reads data opens its own connection from
 * the stored connection string. The measurement and room methods each run one joined SELECT
 * filtered by the device's QABC_ID, group consecutive rows into parent objects, then close the
 * reader and connection. The measurement queries limit MeasData.DATE_TIME to one calendar day, and
 * the dynamic query first reads the database version to choose its column list. Failures are
 * reported through return values, the Error property or log.txt and the socket console, and the
 * private converters turn unparseable text into 0.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using System.Linq.Expressions;

namespace AllaLix.BeamChecker
{
    /// <summary>
    /// Not static: each instance carries one connection string, one Error value and its own log
    /// buffer.
    /// </summary>
    class AccessReader
    {
        /// <summary>
        /// Jet 4.0 OLE DB connection string built once in the constructor; each query method opens
        /// a new OleDbConnection from it, so no connection is held between calls.
        /// </summary>
        private string ConnectionParam { get; set; }
        /// <summary>
        /// Holds the message of the last failure or empty result from the measurement and room
        /// methods; they only ever assign it and nothing here resets it, so read it right after the
        /// call it belongs to.
        /// </summary>
        public string Error { get; set; }
        /// <summary>
        /// Buffer used by WriteToLog; methods that declare their own local sb do not touch this
        /// one.
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Directory that WriteToLog puts in front of "log.txt".
        /// </summary>
        private string projectFilePath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Only formats the connection string and echoes the path to the console; the database is
        /// not opened until a query method runs, so a wrong path or password shows up there.
        /// </summary>
        public AccessReader(string dbPath, string dbPassword)
        {
            ConnectionParam = string.Format(@"Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0};Jet OLEDB:Database Password={1}", dbPath, dbPassword);
            Console.WriteLine("DB Path: " + dbPath);
        }

        public string getDevices()
        {
            StringBuilder sb = new StringBuilder();
            return sb.ToString();            
        }

        /// <summary>
        /// Scans every BeamChecker row and compares its second column (index 1) with serial using
        /// exact, case-sensitive string equality. Returns the literal "Yes" on a match and a
        /// readable message otherwise; a connection or query failure also writes the exception to
        /// the log. Callers must test for "Yes" rather than for null or empty.
        /// </summary>
        public string ConfirmConnetion(string serial)
        {
            OleDbConnection connection = null;
            bool serialExists = false;

            try
            {
                connection = new OleDbConnection(ConnectionParam);
                connection.Open();
            }
            catch (Exception ex)
            {
                WriteToLog("Unable to connect to database", ex.ToString());
                return "Unable to connect to database";
            }

            string query = "SELECT * FROM BeamChecker;";
            try
            {
                OleDbDataReader reader = null;
                OleDbCommand command = new OleDbCommand(query, connection);
                reader = command.ExecuteReader();
                // Every row is read even after a match, so the cost grows with the table; a
                // duplicate match just sets the flag again.
                while (reader.Read())
                {
                    string serialInDB = reader.GetValue(1).ToString();
                    if(serialInDB == serial)
                    {
                        serialExists = true;
                    }
                }
                if (!reader.IsClosed)
                {
                    reader.Close();
                    reader = null;
                }
                connection.Close();
            }
            catch (Exception ex)
            {
                WriteToLog("There was a problem while querying the database", ex.ToString());
                return "There was a problem while querying the database";
            }

            if(serialExists)
            {
                return "Yes";
            }
            else
            {
                return "Given serial number was not found in database";
            }
        }

        /// <summary>
        /// Returns one day of static beam measurements for the device whose QABC_ID equals device,
        /// grouped into Machine objects whose measurements are in time order. It returns null only
        /// when the connection cannot be opened. A query or conversion failure sets Error to the
        /// exception text and returns the machines built before it, and an empty result sets the
        /// no-data message and returns an empty list. With ignoreOmit true, rows whose OMIT flag is
        /// set are left out.
        /// </summary>
        public List<Machine> getMultiMachineMeasurements(string device, DateTime dateFilter, bool ignoreOmit)
        {
            // The window runs from 00:00:00 to 23:59:59 on dateFilter's date; its time of day is
            // discarded.
            DateTime startDay = new DateTime(dateFilter.Year, dateFilter.Month, dateFilter.Day, 0, 0, 0);
            DateTime endDay = new DateTime(dateFilter.Year, dateFilter.Month, dateFilter.Day, 23, 59, 59);
            List<Machine> multiMachines = new List<Machine>();

            string queryPart = " BeamChecker.ID,  BeamChecker.QABC_ID,  Energies.ID,  Room.ID,  Room.ROOM_ID,  Room.ROOM_NAME,  Room.MACHSERIAL,  Room.MACHNAME,  Room.MACHTYPE,  Room.MACHMAKE,  Energies.BEAMTYPE,  Energies.BEAMENERGY,  BaseLines.ID,  BaseLines.BASELINE_ID,  BaseLines.TEMPERATURE,  BaseLines.GANTRYANGLE,  BaseLines.FIELD_SIZE,  BaseLines.SSD,  BaseLines.DOSERATE,  BaseLines.DOSE,  BaseLines.ACTION_LVL_1,  BaseLines.ACTION_LVL_2,  BaseLines.AXSYM,  BaseLines.TRSYM,  BaseLines.FLATNESS,  BaseLines.DESCRIPTION,  MeasData.DATE_TIME,  MeasData.TEMPERATURE,  MeasData.PRESSURE,  MeasData.CONSTANCY,  MeasData.AXSYM,  MeasData.TRSYM,  MeasData.FLATNESS ";
            // The day bounds go in as quoted 14-digit yyyyMMddHHmmss strings, the shape
            // convertAccessDateTimeToUTC parses out of DATE_TIME; for 4 Feb 2016 they are
            // '20160204000000' and '20160204235959', and fixed-width digits keep text order equal
            // to time order. The ? is bound by position to the single parameter added below, since
            // OLE DB ignores parameter names.
            string query = "SELECT " + queryPart + " FROM MeasData INNER JOIN  (BaseLines INNER JOIN (Energies INNER JOIN (Room INNER JOIN BeamChecker ON Room.QABC_ID = BeamChecker.QABC_ID) ON Energies.ROOM_ID = Room.ROOM_ID) ON BaseLines.ENERGY_ID = Energies.ID) ON MeasData.BASELINE_ID = BaseLines.BASELINE_ID  WHERE BeamChecker.QABC_ID = ? AND MeasData.DATE_TIME >= '{1}' AND MeasData.DATE_TIME <= '{2}' ";
            if (ignoreOmit)
            {
                query += " AND MeasData.OMIT = False ";
            }
            // Rows are sorted by QABC_ID and then time, not by room, and the grouping below
            // depends on one room's rows being consecutive, so a room keeps a single Machine entry
            // only when its rows are not interleaved in time with another room's.
            query += " ORDER BY BeamChecker.QABC_ID, MeasData.DATE_TIME ASC ";
            Machine machine = null;
            OleDbConnection connection = null;

            try
            {
                connection = new OleDbConnection(ConnectionParam);
                connection.Open();
            }
            catch (Exception ex)
            {
                Error = "Unable to connect to database";
                return null;
            }

            try
            {
                OleDbDataReader reader = null;
                // string.Format fills {1} and {2} with the day bounds; device reaches the query
                // only through the ? parameter added next.
                OleDbCommand command = new OleDbCommand(string.Format(query, device, startDay.ToString("yyyyMMddHHmmss"), endDay.ToString("yyyyMMddHHmmss")), connection);
                command.Parameters.AddWithValue("@device", device);
                int measCount = 0;
                reader = command.ExecuteReader();
                // Starting at -111 makes the first row open a Machine unless its ROOM_ID also
                // parses to -111; a non-numeric ROOM_ID parses to 0.
                int machineId = -111;
                bool firstMeasurement = true;
                while (reader.Read())
                {
                    // The change test reads ROOM_ID (column 4), the value stored for the next
                    // comparison.
                    int machineIdLoop = ConvertValueToInt(reader.GetValue(4).ToString());
                    if (machineIdLoop != machineId)
                    {
                        machine = new Machine();
                        // Following the column list, name comes from BeamChecker.QABC_ID (index
                        // 1), and vendor and model from MACHTYPE (8) and MACHMAKE (9); MACHNAME
                        // (7) is not read.
                        machine.name = reader.GetValue(1).ToString();
                        machine.roomId = reader.GetValue(4).ToString();
                        machine.roomName = reader.GetValue(5).ToString();
                        machine.serial = reader.GetValue(6).ToString();
                        machine.vendor = reader.GetValue(8).ToString();
                        machine.model = reader.GetValue(9).ToString();
                        machineId = ConvertValueToInt(reader.GetValue(4).ToString());
                        firstMeasurement = true;
                    }

                    Measurement meas = new Measurement();
                    // Index 26 is MeasData.DATE_TIME, converted from machine-local time to a UTC
                    // ISO string.
                    meas.dateTime = convertAccessDateTimeToUTC(reader.GetValue(26).ToString());
                    meas.beam = new Beam();
                    meas.beam.beamId = ConvertValueToInt(reader.GetValue(2).ToString());
                    meas.beam.energy = ConvertValueToInt(reader.GetValue(11).ToString());
                    // BEAMTYPE is cast straight to bool, so a null or non-boolean value throws
                    // InvalidCastException; the outer catch then ends the read and the machines
                    // built so far are returned.
                    if((bool)reader.GetValue(10))//photon
                    {
                        meas.beam.beamType = "Photon";
                        meas.beam.units = "MV";
                    }
                    else//electron
                    {
                        meas.beam.beamType = "Electron";
                        meas.beam.units = "MeV";
                    }
                    // The divisors treat stored values as tenths (temperature, pressure) and
                    // hundredths (constancy, symmetry, flatness), so a stored 215 gives 21.5 C and
                    // 10150 gives 101.5 %; text that fails to parse gives 0.
                    meas.temperature = new Temperature { units = "C", value = ConvertValueToDoubleDivided(reader.GetValue(27).ToString(), 10) };
                    meas.pressure = new Pressure { units = "mmHg", value = ConvertValueToDoubleDivided(reader.GetValue(28).ToString(), 10) };
                    meas.constancy = new Constancy { units = "%", value = ConvertValueToDoubleDivided(reader.GetValue(29).ToString(), 100) };
                    meas.axialSymmetry = new AxialSymmetry { units = "%", value = ConvertValueToDoubleDivided(reader.GetValue(30).ToString(), 100) };
                    meas.transSymmetry = new TransSymmetry { units = "%", value = ConvertValueToDoubleDivided(reader.GetValue(31).ToString(), 100) };
                    meas.flatness = new Flatness { units = "%", value = ConvertValueToDoubleDivided(reader.GetValue(32).ToString(), 100) };
                    // The baseline's dateTime is derived from BASELINE_ID (index 13), so that
                    // column must hold a 14-digit yyyyMMddHHmmss value or the conversion throws
                    // into the outer catch.
                    meas.baseline = new Baseline { dateTime = convertAccessDateTimeToUTC(reader.GetValue(13).ToString()), description = reader.GetValue(25).ToString() };
                    meas.baseline.temperature = new Temperature { units = "C", value = ConvertValueToDoubleDivided(reader.GetValue(14).ToString(), 10) };
                    meas.baseline.gantryAngle = new GantryAngle { units = "deg", value = ConvertValueToDouble(reader.GetValue(15).ToString()) };
                    meas.baseline.ssd = new Ssd { units = "cm", value = ConvertValueToInt(reader.GetValue(17).ToString()) };
                    // FIELD_SIZE is split on ',' if present, else 'x', else 'X', at the first
                    // occurrence: "10 X 15" gives 10 and 15. With none of them both dimensions
                    // stay -1, and a side that will not parse becomes 0.
                    string fieldSize = reader.GetValue(16).ToString();
                    double xDim = -1, yDim = -1;
                    int seperator = -1;
                    if (fieldSize.IndexOf(',') > -1)
                        seperator = fieldSize.IndexOf(',');
                    else
                        if (fieldSize.IndexOf('x') > -1)
                            seperator = fieldSize.IndexOf('x');
                        else
                            if (fieldSize.IndexOf('X') > -1)
                                seperator = fieldSize.IndexOf('X');

                    if(seperator > -1)
                    {
                        xDim = ConvertValueToDouble(fieldSize.Substring(0, seperator).Trim());
                        yDim = ConvertValueToDouble(fieldSize.Substring(seperator+1).Trim());
                    }

                    meas.baseline.fieldSizeString = new FieldSizeString { units = "cm", value = fieldSize };
                    meas.baseline.fieldSizeX = new FieldSizeX { units = "cm", value = xDim };
                    meas.baseline.fieldSizeY = new FieldSizeY { units = "cm", value = yDim };
                    meas.baseline.doserate = new Doserate { units = "MU/MIN", value = ConvertValueToInt(reader.GetValue(18).ToString()) };
                    meas.baseline.dose = new Dose { units = "MU", value = ConvertValueToInt(reader.GetValue(19).ToString()) };
                    // ACTION_LVL_1 feeds actionLevel and ACTION_LVL_2 feeds warningLevel, as whole
                    // numbers; a decimal such as "2.5" fails int parsing and becomes 0.
                    meas.baseline.actionLevel = new ActionLevel { units = "%", value = ConvertValueToInt(reader.GetValue(20).ToString()) };
                    meas.baseline.warningLevel = new WarningLevel { units = "%", value = ConvertValueToInt(reader.GetValue(21).ToString()) };
                    meas.baseline.axialSymmetry = new AxialSymmetry { units = "%", value = ConvertValueToDoubleDivided(reader.GetValue(22).ToString(), 100) };
                    meas.baseline.transSymmetry = new TransSymmetry { units = "%", value = ConvertValueToDoubleDivided(reader.GetValue(23).ToString(), 100) };
                    meas.baseline.flatness = new Flatness { units = "%", value = ConvertValueToDoubleDivided(reader.GetValue(24).ToString(), 100) };

                    measCount++;

                    // The Machine joins the result on its first row, after its fields are set;
                    // later rows of the same group are appended to that same object, so the list
                    // entry sees them.
                    machine.measurements.Add(meas);
                    if (firstMeasurement)
                    {
                        multiMachines.Add(machine);
                        firstMeasurement = false;
                    }
                }

                // The error message is set only when the reader produced no rows at all. Since
                // every row lands in a Machine, the two checks agree.
                if (multiMachines.Any() == false && reader.HasRows == false)
                {
                    Error = "No data found for given device in selected period";
                }
                else
                {
                    SocketConsoleLog.Log("QABC", measCount.ToString() + " measurements found for given date "+ startDay.ToString("yyyy-MM-dd"));
                }


                if (!reader.IsClosed)
                {
                    reader.Close();
                    reader = null;
                }

                connection.Close();
            }
            catch (Exception ex)
            {
                // Returning the list rather than null here lets callers tell a query failure
                // (Error set, list possibly partial) from a failed connection (null).
                Error = ex.Message;
            }

            return multiMachines;
        }
        /// <summary>
        /// Reads DBVersion.VERSION with invariant-culture parsing, keeping the last row's value. It
        /// falls back to 2.3 when the query throws or returns no rows. A value that does not parse
        /// yields 0, because TryParse writes 0 on failure, and the caller treats 0 like 2.3 or
        /// lower.
        /// </summary>
        private double getBeamcheckerDatabaseVersion(OleDbConnection connection)
        {
            double version = 2.3;
            try
            {
                OleDbCommand command = new OleDbCommand(" SELECT DBVersion.VERSION FROM DBVersion; ", connection);
                OleDbDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    double.TryParse(reader.GetValue(0).ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out version);
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                version = 2.3;
            }
            return version;
        }
        /// <summary>
        /// Returns one day of dynamic-delivery measurements grouped into Machines, with the same
        /// null, partial-list and Error rules as getMultiMachineMeasurements. Each measurement
        /// carries five detector readings, and its baseline carries ten action levels. There is no
        /// OMIT filter, no beam type and no count log. One connection serves both the version
        /// lookup and the main query, so the version is read after Open and before the query is
        /// built.
        /// </summary>
        public List<Machine> getDynamicMeasurementResults(string device, DateTime dateFilter) {
            OleDbConnection connection = null;
            try
            {
                connection = new OleDbConnection(ConnectionParam);
                connection.Open();
            }
            catch (Exception ex)
            {
                Error = "Unable to connect to database";
                return null;
            }
            double beamcheckerDBVersion = getBeamcheckerDatabaseVersion(connection);
            System.Console.WriteLine(beamcheckerDBVersion);
            DateTime startDay = new DateTime(dateFilter.Year, dateFilter.Month, dateFilter.Day, 0, 0, 0);
            DateTime endDay = new DateTime(dateFilter.Year, dateFilter.Month, dateFilter.Day, 23, 59, 59);
            List<Machine> multiMachines = new List<Machine>();

            string queryPart = " BeamChecker.ID,  BeamChecker.QABC_ID,  Energies.ID,  Room.ID,  Room.ROOM_ID,  Room.ROOM_NAME,  Room.MACHSERIAL,  Room.MACHNAME,  Room.MACHTYPE,  Room.MACHMAKE,  Energies.BEAMTYPE,  Energies.BEAMENERGY,  BaseLines.ID,  BaseLines.BASELINE_ID,  BaseLines.PRESSURE,  BaseLines.TEMPERATURE,  BaseLines.CENTER_RAW,  BaseLines.LTP_RTE_RAW,  BaseLines.TOP_RAW,  BaseLines.RTP_LTE_RAW,  BaseLines.BOTTOM_RAW,  BaseLines.SSD,  BaseLines.DOSERATE,  BaseLines.DOSE,  BaseLines.DESCRIPTION,  BaseLines.ACTION_LVL_1,  BaseLines.ACTION_LVL_2, ";
            // For version 2.3 or lower the eight extra slots repeat ACTION_LVL_1 and ACTION_LVL_2
            // alternately, keeping 43 columns so the fixed indexes below hold for both schemas;
            // levels three to ten then mirror them, odd levels taking level one and even levels
            // level two.
            if (beamcheckerDBVersion <= 2.3){
                queryPart += " BaseLines.ACTION_LVL_1,  BaseLines.ACTION_LVL_2,  BaseLines.ACTION_LVL_1,  BaseLines.ACTION_LVL_2,  BaseLines.ACTION_LVL_1,  BaseLines.ACTION_LVL_2,  BaseLines.ACTION_LVL_1,  BaseLines.ACTION_LVL_2, ";
            }else{
               queryPart += " BaseLines.ACTION_LVL_3,  BaseLines.ACTION_LVL_4,  BaseLines.ACTION_LVL_5,  BaseLines.ACTION_LVL_6,  BaseLines.ACTION_LVL_7,  BaseLines.ACTION_LVL_8,  BaseLines.ACTION_LVL_9,  BaseLines.ACTION_LVL_10, ";
            }
            // The MeasData columns take indexes 35–42: DATE_TIME, TEMPERATURE, PRESSURE and the
            // five raw detector readings.
            queryPart += " MeasData.DATE_TIME,  MeasData.TEMPERATURE,  MeasData.PRESSURE,  MeasData.CENTER_RAW,  MeasData.LTP_RTE_RAW,  MeasData.TOP_RAW,  MeasData.RTP_LTE_RAW,  MeasData.BOTTOM_RAW ";
            // Same day window, positional ? binding and time ordering as the static query, so the
            // room grouping below depends on consecutive rows in the same way.
            string query = "SELECT " + queryPart + " FROM MeasData INNER JOIN  (BaseLines INNER JOIN (Energies INNER JOIN (Room INNER JOIN BeamChecker ON Room.QABC_ID = BeamChecker.QABC_ID) ON Energies.ROOM_ID = Room.ROOM_ID) ON BaseLines.ENERGY_ID = Energies.ID) ON MeasData.BASELINE_ID = BaseLines.BASELINE_ID  WHERE BeamChecker.QABC_ID = ? AND MeasData.DATE_TIME >= '{1}' AND MeasData.DATE_TIME <= '{2}'  ORDER BY BeamChecker.QABC_ID, MeasData.DATE_TIME ";
            Machine machine = null;
            
            try
            {
                OleDbDataReader reader = null;
                OleDbCommand command = new OleDbCommand(string.Format(query, device, startDay.ToString("yyyyMMddHHmmss"), endDay.ToString("yyyyMMddHHmmss")), connection);
                command.Parameters.AddWithValue("@device", device);
                reader = command.ExecuteReader();
                int machineId = -111;
                bool firstMeasurement = true;
                while (reader.Read())
                {
                    int machineIdLoop = ConvertValueToInt(reader.GetValue(4).ToString());
                    if (machineIdLoop != machineId)
                    {
                        machine = new Machine();
                        machine.name = reader.GetValue(1).ToString();
                        machine.roomId = reader.GetValue(4).ToString();
                        machine.roomName = reader.GetValue(5).ToString();
                        machine.serial = reader.GetValue(6).ToString();
                        machine.vendor = reader.GetValue(8).ToString();
                        machine.model = reader.GetValue(9).ToString();
                        machineId = ConvertValueToInt(reader.GetValue(4).ToString());
                        firstMeasurement = true;
                    }

                    Measurement meas = new Measurement();
                    meas.dateTime = convertAccessDateTimeToUTC(reader.GetValue(35).ToString());
                    meas.beam = new Beam();
                    meas.beam.beamId = ConvertValueToInt(reader.GetValue(2).ToString());
                    meas.beam.energy = ConvertValueToInt(reader.GetValue(11).ToString());
                    // Detector readings are divided by 100 and carry no units; left takes
                    // LTP_RTE_RAW and right takes RTP_LTE_RAW, both here and in the baseline.
                    meas.temperature = new Temperature { units = "C", value = ConvertValueToDoubleDivided(reader.GetValue(36).ToString(), 10) };
                    meas.pressure = new Pressure { units = "mmHg", value = ConvertValueToDoubleDivided(reader.GetValue(37).ToString(), 10) };
                    meas.centerDetector = new CenterDetector { units = "", value = ConvertValueToDoubleDivided(reader.GetValue(38).ToString(), 100) };
                    meas.leftDetector = new LeftDetector { units = "", value = ConvertValueToDoubleDivided(reader.GetValue(39).ToString(), 100) };
                    meas.topDetector = new TopDetector { units = "", value = ConvertValueToDoubleDivided(reader.GetValue(40).ToString(), 100) };
                    meas.rightDetector = new RightDetector { units = "", value = ConvertValueToDoubleDivided(reader.GetValue(41).ToString(), 100) };
                    meas.bottomDetector = new BottomDetector { units = "", value = ConvertValueToDoubleDivided(reader.GetValue(42).ToString(), 100) };
                    // The description is read from index 24, DESCRIPTION in this column list.
                    meas.baseline = new Baseline { dateTime = convertAccessDateTimeToUTC(reader.GetValue(13).ToString()), description = reader.GetValue(24).ToString() };
                    meas.baseline.pressure = new Pressure { units = "mmHg", value = ConvertValueToDoubleDivided(reader.GetValue(14).ToString(), 10) };
                    meas.baseline.temperature = new Temperature { units = "C", value = ConvertValueToDoubleDivided(reader.GetValue(15).ToString(), 10) };
                    meas.baseline.centerDetector = new CenterDetector { units = "", value = ConvertValueToDoubleDivided(reader.GetValue(16).ToString(), 100) };
                    meas.baseline.leftDetector = new LeftDetector { units = "", value = ConvertValueToDoubleDivided(reader.GetValue(17).ToString(), 100) };
                    meas.baseline.topDetector = new TopDetector { units = "", value = ConvertValueToDoubleDivided(reader.GetValue(18).ToString(), 100) };
                    meas.baseline.rightDetector = new RightDetector { units = "", value = ConvertValueToDoubleDivided(reader.GetValue(19).ToString(), 100) };
                    meas.baseline.bottomDetector = new BottomDetector { units = "", value = ConvertValueToDoubleDivided(reader.GetValue(20).ToString(), 100) };
                    meas.baseline.ssd = new Ssd { units = "cm", value = ConvertValueToInt(reader.GetValue(21).ToString()) };
                    meas.baseline.doserate = new Doserate { units = "MU/MIN", value = ConvertValueToInt(reader.GetValue(22).ToString()) };
                    meas.baseline.dose = new Dose { units = "MU", value = ConvertValueToInt(reader.GetValue(23).ToString()) };
                    // Index 25 feeds level one and 26 level two, so levels one to ten take
                    // indexes 25–34.
                    meas.baseline.actionLevels = new ActionLevels
                    {
                        one = ConvertValueToInt(reader.GetValue(25).ToString()),
                        two = ConvertValueToInt(reader.GetValue(26).ToString()),
                        three = ConvertValueToInt(reader.GetValue(27).ToString()),
                        four = ConvertValueToInt(reader.GetValue(28).ToString()),
                        five = ConvertValueToInt(reader.GetValue(29).ToString()),
                        six = ConvertValueToInt(reader.GetValue(30).ToString()),
                        seven = ConvertValueToInt(reader.GetValue(31).ToString()),
                        eight = ConvertValueToInt(reader.GetValue(32).ToString()),
                        nine = ConvertValueToInt(reader.GetValue(33).ToString()),
                        ten = ConvertValueToInt(reader.GetValue(34).ToString())
                    };
                    machine.measurements.Add(meas);
                    if (firstMeasurement)
                    {
                        multiMachines.Add(machine);
                        firstMeasurement = false;
                    }
                }


                // Unlike the static query, no count is logged when rows are found.
                if(multiMachines.Any() == false && reader.HasRows == false)
                {
                    Error = "No data found for given device in selected period";
                }

                if(!reader.IsClosed)
                {
                    reader.Close();
                    reader = null;
                }
                
                connection.Close();
            }
            catch (Exception ex)
            {
                Error = ex.Message;
            }

            return multiMachines;
        }       
        /// <summary>
        /// Lists the rooms linked to the device's QABC_ID, each with its beam energies. Rows are
        /// ordered by ROOM_ID and then Energies.ID, so each room's rows are consecutive and one
        /// Room is made per ROOM_ID. Returns null if the connection fails; on a query failure Error
        /// gets the exception text and the rooms gathered so far are returned.
        /// </summary>
        public List<Room> getRoomsAndEnergies(string device)
        {
            StringBuilder sb = new StringBuilder();
            List<Room> roomsAndEnergies = new List<Room>();

            string queryPart = " BeamChecker.ID,  BeamChecker.QABC_ID,  Room.ID,  Room.ROOM_ID,  Room.ROOM_NAME,  Energies.ID,  Energies.ROOM_ID,  Energies.BEAMTYPE,  Energies.BEAMENERGY ";
            string query = "SELECT " + queryPart + " FROM Energies INNER JOIN (Room INNER JOIN BeamChecker ON Room.QABC_ID = BeamChecker.QABC_ID) ON Energies.ROOM_ID = Room.ROOM_ID WHERE BeamChecker.QABC_ID = ?  ORDER BY Room.ROOM_ID, Energies.ID ";
            OleDbConnection connection = null;

            try
            {
                connection = new OleDbConnection(ConnectionParam);
                connection.Open();
            }
            catch (Exception ex)
            {
                WriteToLog("Unable to connect to database", ex.ToString());
                Error = "Unable to connect to database";
                return null;
            }

            try
            {
                OleDbDataReader reader = null;
                OleDbCommand command = new OleDbCommand(query, connection);
                command.Parameters.AddWithValue("@device", device);
                reader = command.ExecuteReader();
                int roomIdLocal = -111;                
                Room room = new Room();
                // The outer loop steps through result sets with NextResult, and the inner loop
                // reads each set's rows.
                while (reader.HasRows)
                {
                    while (reader.Read())
                    {                        
                        Energy energy = new Energy();
                        // BEAMTYPE true gives "photon" and false "electron", lowercase here unlike
                        // the beamType of measurements; a non-boolean value throws into the catch.
                        if ((bool)reader.GetValue(7))
                        {
                            energy.type = "photon";
                        }
                        else
                        {
                            energy.type = "electron";
                        }
                        // Energy is parsed as a double with the current culture, while Beam.energy
                        // in the measurement queries is an int.
                        energy.energy = ConvertValueToDouble(reader.GetValue(8).ToString());
                        // A new Room starts when ROOM_ID (index 3) differs from the previous
                        // row's; the -111 start value makes the first row start one.
                        if (ConvertValueToInt(reader.GetValue(3).ToString()) == roomIdLocal){
                            room.energies.Add(energy);
                        }else{
                            room = new Room();
                            room.roomId = reader.GetValue(3).ToString();
                            room.roomName = reader.GetValue(4).ToString();
                            room.energies.Add(energy);
                            roomsAndEnergies.Add(room);
                            roomIdLocal = ConvertValueToInt(reader.GetValue(3).ToString());
                        }
                    }
                    reader.NextResult();
                }

                if (roomsAndEnergies == null && reader.HasRows == false)
                {
                    Error = "No data found for given device in selected period";
                }

                if (!reader.IsClosed)
                {
                    reader.Close();
                    reader = null;
                }

                connection.Close();
            }catch(Exception ex)
            {
                Error = ex.Message;
            }            
            return roomsAndEnergies;
        }

        /// <summary>
        /// Lists rooms with their energies whose BEAMENERGY is at least 200. Each energy carries
        /// its ID and the DESCRIPTION of its baseline with the highest BASELINE_ID, and no type is
        /// set. Null, Error and partial-result rules match getRoomsAndEnergies.
        /// </summary>
        public List<Room> getDynamicDeliveryRooms(string device)
        {
            StringBuilder sb = new StringBuilder();
            List<Room> roomsAndEnergies = new List<Room>();

            string queryPart = " BeamChecker.ID,  BeamChecker.QABC_ID,  Room.ID,  Room.ROOM_ID,  Room.ROOM_NAME,  Energies.ID,  Energies.ROOM_ID,  Energies.BEAMTYPE,  Energies.BEAMENERGY,  BaseLines.DESCRIPTION ";
            string query = "SELECT " + queryPart + " FROM ((Energies " +
                                " INNER JOIN Room ON Energies.ROOM_ID = Room.ROOM_ID) " +
                                " INNER JOIN BeamChecker ON Room.QABC_ID = BeamChecker.QABC_ID) " +
                                " INNER JOIN BaseLines ON BaseLines.ENERGY_ID = Energies.ID" +
                            " WHERE BeamChecker.QABC_ID = ? " +
                                " AND Energies.BEAMENERGY >= 200 " +
                                " AND BaseLines.ID in (SELECT TOP 1 BaseLines.ID FROM BaseLines WHERE Baselines.ENERGY_ID = Energies.ID order by BaseLines.BASELINE_ID DESC ) " +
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
                Error = "Unable to connect to database";
                return null;
            }

            try
            {
                OleDbDataReader reader = null;
                OleDbCommand command = new OleDbCommand(query, connection);
                command.Parameters.AddWithValue("@device", device);
                reader = command.ExecuteReader();
                int roomIdLocal = -111;
                int energyIdLocal = -111;
                Room room = new Room();
                while (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        int energyId = ConvertValueToInt(reader.GetValue(5).ToString());
                        Energy energy = new Energy();
                        energy.energy = ConvertValueToDouble(reader.GetValue(8).ToString());
                        energy.description = reader.GetValue(9).ToString();
                        energy.energyId = energyId;
                        // Within a room, a row with the same energy ID as the previous row is
                        // skipped, so repeated rows for one energy add it once; energyIdLocal is
                        // updated on every row, including the first of a new room.
                        if (ConvertValueToInt(reader.GetValue(3).ToString()) == roomIdLocal)
                        {
                            if (energyId != energyIdLocal)
                            {
                                room.energies.Add(energy);
                            }
                        }
                        else
                        {
                            room = new Room();
                            room.roomId = reader.GetValue(3).ToString();
                            room.roomName = reader.GetValue(4).ToString();
                            room.energies.Add(energy);
                            roomsAndEnergies.Add(room);
                            roomIdLocal = ConvertValueToInt(reader.GetValue(3).ToString());
                        }
                        energyIdLocal = energyId;
                    }
                    reader.NextResult();
                }

                if (roomsAndEnergies == null && reader.HasRows == false)
                {
                    Error = "No data found for given device in selected period";
                }

                if (!reader.IsClosed)
                {
                    reader.Close();
                    reader = null;
                }

                connection.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Error = ex.Message;
            }
            return roomsAndEnergies;
        }


        /// <summary>
        /// Parses a 14-digit yyyyMMddHHmmss string as machine-local time, converts it to UTC and
        /// formats it as ISO 8601 with a Z suffix. With a local offset of UTC+1, "20160204155240"
        /// becomes "2016-02-04T14:52:40Z". A shorter string or an impossible date throws
        /// ArgumentOutOfRangeException, and non-digits throw FormatException; callers rely on their
        /// own catch blocks.
        /// </summary>
        private string convertAccessDateTimeToUTC(string dateTime)
        {
            //20160204155240
            DateTime localTime = new DateTime(int.Parse(dateTime.Substring(0, 4)), int.Parse(dateTime.Substring(4, 2)), int.Parse(dateTime.Substring(6, 2)), int.Parse(dateTime.Substring(8, 2)), int.Parse(dateTime.Substring(10, 2)), int.Parse(dateTime.Substring(12, 2)), DateTimeKind.Local);
            localTime = localTime.ToUniversalTime();
            return localTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }
        /// <summary>
        /// Parses with the current culture and any number style; text that fails leaves 0, so a
        /// missing or malformed value reads as 0 rather than an error.
        /// </summary>
        private double ConvertValueToDouble(string data)
        {
            double localValue;
            double.TryParse(data, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out localValue);
            return localValue;
        }
        /// <summary>
        /// Parses the same way and then divides: "215" with divider 10 gives 21.5, and unparseable
        /// text gives 0.
        /// </summary>
        private double ConvertValueToDoubleDivided(string data, double divider)
        {
            double localValue;
            double.TryParse(data, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out localValue);
            return localValue / divider;
        }
        /// <summary>
        /// Uses int.TryParse with the default integer style, so "12" gives 12 but "12.0" or an
        /// empty string gives 0.
        /// </summary>
        private static int ConvertValueToInt(string data)
        {
            int localValue;
            int.TryParse(data, out localValue);
            return localValue;
        }
                
        /// <summary>
        /// Appends "[UTC timestamp] msg.exception" as a line to log.txt in the application
        /// directory and forwards the text to SocketConsoleLog. The shared sb is cleared only after
        /// a successful file write, so if the write throws, the pending line stays in sb and is
        /// written again with the next entry. Any failure is caught and printed to the console.
        /// </summary>
        private void WriteToLog(string msg, string exception)
        {
            try
            {
                string timestamp = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                sb.AppendLine(timestamp + msg + "." + exception);
                File.AppendAllText(projectFilePath+"log.txt", sb.ToString());
                sb.Clear();
                SocketConsoleLog.Log("QABC", msg + ". " + exception);
            }catch(Exception ex)
            {
                Console.WriteLine("Error while appending to log file. " + ex.ToString());
            }
        }
    }
}
