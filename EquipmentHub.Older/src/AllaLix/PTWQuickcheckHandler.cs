/*
 * Reads PTW Quickcheck XML files matched by a wildcard in one folder and answers socket requests
 * with data taken from their TrendData records. GetSettings merges the treatment units and
 * per-unit rooms with energy profiles from every matching file and emits them once. GetTrends
 * emits the records of one calendar day and one unit, once for each file that has any, or a single
 * empty result. All emits share the jsonAnswer dictionary, whose keys are overwritten but never
 * removed. Failures go through sendError, which emits "appError", logs to the socket console and
 * appends to log.txt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Text;
using Newtonsoft.Json;
using SocketIOClient;
using PTWQCVInvestigation;
using System.Collections;
using System.Xml.XPath;

namespace AllaLix
{
    internal class PTWQuickcheckHandler
    {
        /// <summary>
        /// Payload sent with every emit; "socket" is set once in the constructor, while "variable",
        /// "results" and "error" stay from earlier calls until overwritten, so later emits still
        /// carry them.
        /// </summary>
        private Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        private SocketIO WebSocket = null;
        /// <summary>
        /// Buffer for WriteToLog; it is cleared only after a successful file append.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        /// <summary>
        /// WriteToLog joins this directly with "log.txt", with no separator added.
        /// </summary>
        string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Contructor
        /// </summary>
        /// <param name="socket">Websocket</param>
        /// <param name="socketId">Socket ID</param>
        public PTWQuickcheckHandler(SocketIO socket, String socketId)
        {
            WebSocket = socket;
            jsonAnswer["socket"] = socketId;
        }

        /// <summary>
        /// Loads each matching file in turn, collects its distinct units and rooms, and merges them
        /// into running lists. The Message is serialized to a JSON string, so "results" holds a
        /// string rather than a nested object. A missing folder, malformed XML or a record without
        /// a TreatmentUnit element lands in the catch and is reported through sendError.
        /// </summary>
        public void GetSettings(string fileWildcard, string quickcheckFolder, string variable)
        {
            jsonAnswer["variable"] = variable;
            List<string> allUnits = new List<string>();
            List<Room> allRooms = new List<Room>();

            try
            {
                DirectoryInfo di = new DirectoryInfo(quickcheckFolder);
                DirectoryInfo directoryInfoFolder = new DirectoryInfo(di.FullName);
                // Only files directly in the folder are enumerated; with no match the loop is
                // skipped and empty room and unit lists are still emitted.
                IEnumerable<FileInfo> directoryInfoFolderEnumerable = directoryInfoFolder.EnumerateFiles(fileWildcard, SearchOption.TopDirectoryOnly);
                foreach (FileInfo f in directoryInfoFolderEnumerable)
                {
                    XDocument xDoc = XDocument.Load(f.FullName);

                    List<string> distinctUnits = GetAllTreatmentUnits(xDoc).ToList();
                    // Except also drops duplicates; with allUnits {A} and a file giving {A, B},
                    // only B is added.
                    allUnits.AddRange(distinctUnits.Except(allUnits));

                    //accessing trend data
                    IEnumerable<Room> thisRoom = GetRoomsFromTrendData(xDoc, distinctUnits);
                    // The first file that yields rooms seeds the list directly; every later file
                    // is merged by room name so energies are not listed twice.
                    if (allRooms.Count > 0)
                    {
                        addMissingEnergiesFromOtherFiles(allRooms, thisRoom);
                    }
                    else
                    {
                        foreach (var room in thisRoom)
                        {
                            allRooms.Add(room);
                        }
                    }
                }
                

                Message message = new Message();
                message.rooms = allRooms;
                message.units = allUnits;
                jsonAnswer["results"] = JsonConvert.SerializeObject(message);

                // EmitAsync is not awaited, so a failure inside the returned task never reaches
                // the catch below.
                WebSocket.EmitAsync("EhGetAllTreatmentUnitsPTWQuickcheck", jsonAnswer);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                sendError("Error while looking up units or energies for PTW Quickcheck.", e.Message);
            }


        }

        /// <summary>
        /// dateString is a count of milliseconds since the Unix epoch and may hold a fraction,
        /// since it is parsed invariantly as a double; only the calendar day of the result is
        /// compared against record dates.
        /// </summary>
        public void GetTrends(string fileWildcard, string quickcheckFolder, string dateString, string unit)
        {
            try
            {
                DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0);
                DateTime date = epoch.AddMilliseconds(double.Parse(dateString, CultureInfo.InvariantCulture));



                DirectoryInfo di = new DirectoryInfo(quickcheckFolder);
                DirectoryInfo directoryInfoFolder = new DirectoryInfo(di.FullName);
                IEnumerable<FileInfo> directoryInfoFolderEnumerable = directoryInfoFolder.EnumerateFiles(fileWildcard, SearchOption.TopDirectoryOnly);

                // searchedFiles is used only to tell whether any file matched the wildcard;
                // foundResult tells whether any file had records.
                bool foundResult = false;
                string searchedFiles = "";
                foreach (FileInfo f in directoryInfoFolderEnumerable)
                {
                    XDocument xDoc = XDocument.Load(f.FullName);
                    searchedFiles += f.Name+", ";

                    //accessing trend data
                    IEnumerable<XElement> records = GetTrendRecords(xDoc, date, unit, "");

                    // The lazy query from GetTrendRecords runs here, so date parsing errors
                    // surface at this point and are caught below.
                    string s = JsonConvert.SerializeObject(records, Newtonsoft.Json.Formatting.Indented);
                    // An empty sequence serializes to "[]" (2 characters), so a length over 4
                    // means at least one record; each such file triggers its own emit, overwriting
                    // "results".
                    if (s.Length > 4)
                    {
                        Console.WriteLine(s);
                        foundResult = true;
                        jsonAnswer["results"] = s;
                        WebSocket.EmitAsync("EhDownloadPTWQuickcheck", jsonAnswer);
                        SocketConsoleLog.Log("PTW", "Result files found for given date "+date.ToString("yyyy-MM-dd"));
                    }


                }
                if (searchedFiles == "")
                {
                    SocketConsoleLog.Log("PTW", "No files found in " + quickcheckFolder + " with wildcard " + fileWildcard);

                }
                if (foundResult == false)
                {

                    // An empty string tells the client that no file held records for the date and
                    // unit.
                    jsonAnswer["results"] = "";
                    {
                        WebSocket.EmitAsync("EhDownloadPTWQuickcheck", jsonAnswer);
                    }
                    SocketConsoleLog.Log("PTW", "No results found for given date "+date.ToString("yyyy-MM-dd"));

                }
            }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        sendError("Error while looking up trend data for PTW Quickcheck.", e.Message);
                    }
  
            }

        /// <summary>
        /// Adds energies to a room from a first PTW qcw file, which may not have been defined in other PTW qcw files.
        /// </summary>
        /// <param name="allRooms"></param>
        /// <param name="rooms"></param>
        private void addMissingEnergiesFromOtherFiles(List<Room> allRooms, IEnumerable<Room> rooms)
        {
            // For each incoming room, searches allRooms by RoomName; on a match it appends only
            // the energy profiles that are not Equals to one already present, otherwise it appends
            // the incoming room object itself. Energies appended earlier in the loop also take
            // part in later comparisons.
            foreach (Room roomThisFile in rooms)
            {
                // Stays non-null only when no room with the same name exists.
                Room newRoom = roomThisFile; //in case we find nothing, we need this
                foreach (Room room in allRooms)
                {
                    if (roomThisFile.RoomName == room.RoomName)
                    {
                        newRoom = null; //no new room to be made: this one already exists
                        List<EnergyProfile> newEnergies = new List<EnergyProfile>();
                        foreach (EnergyProfile newEnergy in roomThisFile.Energies)
                        {
                            bool isNew = true;
                            foreach (EnergyProfile oldEnergy in room.Energies)
                            {
                                if (oldEnergy.Equals(newEnergy))
                                {
                                    isNew = false;
                                }
                            }
                            if (isNew)
                            {
                                room.Energies.Add(newEnergy);
                            }
                        }
                    }
                }

                if (newRoom != null)
                {
                    allRooms.Add(newRoom);

                }
            }
        }

        /// <summary>
        ///  Returns all trend records matching the given qcw document, trend date, treatment unit and the information stored for the given energy profile.
        /// </summary>
        /// <param name="qcwDoc">card</param>
        /// <param name="trendDate">date</param>
        /// <param name="treatmentUnit">treatment unit</param>
        /// <param name="ep">single energy profile</param>
        /// <returns>Enumerable of matching trend records</returns>
        private static IEnumerable<XElement> FindTrendRecord(XDocument qcwDoc, DateTime trendDate, string treatmentUnit,
            EnergyProfile ep)
        {
            // Maps the profile type "photon" or "electron" to the file's Modality text; any other
            // type maps to "" and so matches only records whose Modality is empty. The query is
            // lazy, and float.Parse uses the current culture, so parse errors appear on
            // enumeration.
            string adminValueXPath = "./Worklist/AdminData/AdminValues/";
            IEnumerable<XElement> allRecords = qcwDoc.Descendants("TrendData");

            string modality;
            //"Photons" / "Electrons"
            switch (ep.Type)
            {
                case "photon":
                    modality = "Photons";
                    break;
                case "electron":
                    modality = "Electrons";
                    break;
                default:
                    modality = "";
                    break;
            }

            //Filter for treatment unit, modality, time, energy, wedge inidicators and worklist name
            IEnumerable<XElement> queryTR = from td in qcwDoc.Descendants("TrendData")
                                            where DateTime.Parse(td.Attribute("date").Value).Date == trendDate.Date &&
                                            td.Element("Worklist").Element("Name").Value == ep.WorklistName &&
                                            td.XPathSelectElement(adminValueXPath + "Modality").Value == modality &&
                                            ((float.Parse(td.XPathSelectElement(adminValueXPath + "Energy").Value) == ep.Energy) &&
                                            float.Parse(td.XPathSelectElement(adminValueXPath + "Wedge").Value) == ep.Wedge &&
                                            td.XPathSelectElement(adminValueXPath + "TreatmentUnit").Value == treatmentUnit)
                                            select td;

            return queryTR;
        }

        /// <summary>
        /// Returns all treatment units found in the given qcw document.
        /// </summary>
        /// <param name="qcwDoc"></param>
        /// <returns></returns>
        private static IEnumerable<string> GetAllTreatmentUnits(XDocument qcwDoc)
        {

            //TrendData finden
            List<string> units = new List<string>();
            IEnumerable<XElement> trendRecords = qcwDoc.Descendants("TrendData");

            string adminValueXPath = "./Worklist/AdminData/AdminValues/";
            foreach (XElement trendRecord in trendRecords)
            {
                units.Add(trendRecord.XPathSelectElement(adminValueXPath + "TreatmentUnit").Value);
            }

            return units.Distinct();
        }

        /// <summary>
        /// Returns all rooms with their corresponding energy profiles found in the trend data of the given qcw document.
        /// </summary>
        /// <param name="qcwDoc">the qcw document</param>
        /// <param name="treatmentUnits">all treatment units found in the qcw document</param>
        /// <returns></returns>
        private static IEnumerable<Room> GetRoomsFromTrendData(XDocument qcwDoc, List<string> treatmentUnits)
        {
            List<Room> roomList = new List<Room>();
            //loop over all treatment units 

            //TrendData finden
            string adminValueXPath = "./Worklist/AdminData/AdminValues";
            int roomCount = 0;
            foreach (string thisTU in treatmentUnits)
            {
                //filtern for matching TUs
                IEnumerable<XElement> queryTU = from trendData in qcwDoc.Descendants("TrendData")
                                                where trendData.XPathSelectElement(adminValueXPath + "/TreatmentUnit").Value == thisTU
                                                select trendData;

                List<EnergyProfile> energyProfileList = new List<EnergyProfile>();
                foreach (var trendData in queryTU)
                {
                    XElement adminVals = trendData.XPathSelectElement(adminValueXPath);
                    // XPath allows whitespace between tokens, so this selects the same element as
                    // "./Worklist/Name".
                    XElement name = trendData.XPathSelectElement("./ Worklist/Name");

                    energyProfileList.Add(new EnergyProfile(adminVals, name.Value));

                }
                // Duplicate removal relies on the equality defined by EnergyProfile.
                energyProfileList = energyProfileList.Distinct().ToList();
                var myRoom = new Room(++roomCount, thisTU, energyProfileList);
                roomList.Add(myRoom);

            }

            return roomList;
        }

        /// <summary>
        /// Produces an object of the form {"rooms": [...]} rather than a bare array.
        /// </summary>
        private static string SerializeRoomList(IEnumerable<Room> roomList)
        {
            //wrapper needed, because JSON requires object contaning the enumerable
            var wrapper = new Dictionary<string, IEnumerable<Room>> { { "rooms", roomList } };
            return JsonConvert.SerializeObject(wrapper, Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Returns all trend records for the given combination of qcw document, trend date and treatment unit.
        /// </summary>
        /// <param name="qcwDoc">the qcw document</param>
        /// <param name="trendDate">the wanted date</param>
        /// <param name="treatmentUnit">the wanted treatment unit</param>
        /// <param name="workList">the wanted worklist</param>
        /// <returns></returns>
        private static IEnumerable<XElement> GetTrendRecords(XDocument qcwDoc, DateTime trendDate, string treatmentUnit,
            string workList)
        {
            string adminValueXPath = "./Worklist/AdminData/AdminValues/";

            IEnumerable<XElement> query = from td in qcwDoc.Descendants("TrendData")
                                          where DateTime.Parse(td.Attribute("date").Value).Date == trendDate.Date && td.XPathSelectElement(adminValueXPath + "TreatmentUnit").Value == treatmentUnit
                                          select td;
            return query;
        }
        /// <summary>
        /// Combines the message and exception text under "error", then reports it to the socket
        /// client, the socket console and the log file in that order.
        /// </summary>
        private void sendError(string msg, string exception)
        {

            jsonAnswer["error"] = msg + " " + exception;

            WebSocket.EmitAsync("appError", jsonAnswer);

            SocketConsoleLog.Log("PTW", msg + ". " + exception);

            WriteToLog(msg, exception);
        }

        /// <summary>
        /// Appends one line made of a UTC timestamp, the message and the exception text. If the
        /// append throws, the buffer is kept, so the failed line is written ahead of the next
        /// entry.
        /// </summary>
        private void WriteToLog(string msg, string exception)
        {
            try
            {
                // "T" and "Z" are not custom format specifiers and are copied literally.
                string timestamp = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                sb.AppendLine(timestamp + msg + "." + exception);
                System.IO.File.AppendAllText(ProjectFilePath + "log.txt", sb.ToString());
                sb.Clear();

            }
            catch (Exception e)
            {
                Console.WriteLine("Error while appending to log file. " + e.ToString());
            }
        }

        /// <summary>
        /// Shape of the GetSettings result; Json.NET writes the public fields as "rooms" and
        /// "units".
        /// </summary>
        public class Message
        {
            public IEnumerable<Room> rooms;
            public List<string> units;
        }

    }
}
