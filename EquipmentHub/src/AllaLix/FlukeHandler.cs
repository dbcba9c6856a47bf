/*
 * Drives a serial-port instrument for a socket client. GetResults opens the port and sends one
 * short command chosen by name. It then either closes the port at once or leaves it open until the
 * expected number of carriage-return-terminated replies has arrived. Replies are read in the
 * port's DataReceived handler, split at each carriage return and emitted to the socket one by one,
 * while awaitedReplies counts down to the close. Log and error lines go both to the socket and to
 * LocalLog. The single jsonAnswer dictionary is reused for every emit, so its socket id and any
 * earlier log, error or results keys stay in it for later messages.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using SocketIOClient;
using System.Text;
using System.Linq;
using System.IO;

namespace AllaLix
{
    class FlukeHandler
    {
        /// <summary>
        /// Port name given to each new port object in connect and shown in the log lines.
        /// </summary>
        public string SerialPort { get; set; }

        /// <summary>
        /// Holds only the chunk returned by the latest ReadExisting call.
        /// </summary>
        private string RxString = "";
        /// <summary>
        /// Accumulates received text across events until a carriage return completes a reply; any
        /// text after the last carriage return waits here for the next event.
        /// </summary>
        private string RxTemp = "";
        /// <summary>
        /// Number of terminated replies still expected before the port is closed. The measurement
        /// read sets it to 1 and the info read sets it to 5; the other commands leave it unchanged
        /// because GetResults closes the port right after them.
        /// </summary>
        private int awaitedReplies = 0;
        private SerialPort portSerial = null;
        private Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        private SocketIO WebSocket = null;
        private StringBuilder sb = new StringBuilder();
        private string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Stores the port name and socket, and puts socketId into jsonAnswer once so that it goes
        /// out with every emit.
        /// </summary>
        public FlukeHandler(string serialPort, SocketIO socket, string socketId)
        {
            SerialPort = serialPort;
            WebSocket = socket;
            jsonAnswer["socket"] = socketId;
        }



        /// <summary>
        /// Builds a fresh port object on each call, closing any previous one first, and attaches
        /// the receive handler before opening. Returns false only when Open throws, and that case
        /// has already been reported.
        /// </summary>
        private bool connect()
        {
            //Initialize SerialPort
            if (portSerial != null)
                close();
            portSerial = new SerialPort();

            // Port Configuration Settings
            portSerial.BaudRate = 9600;
            // Commands such as "Ä" are single bytes beyond ASCII.
            portSerial.Encoding = Encoding.GetEncoding("ISO-8859-1");
            portSerial.Handshake = Handshake.XOnXOff; //don't add SoftDTR konfiguration
            // Tell the user who is responsible for serial data recived.
            portSerial.DataReceived += new SerialDataReceivedEventHandler(portSerial_DataReceived);

            // Try to open portSerial COM_port
            portSerial.PortName = SerialPort;
            // Every open failure, such as a port already in use or a bad name, is reported here.
            try
            {
                sendLog("Trying to open serial port");
                portSerial.Open();
            }
            catch (Exception exc)
            {
                sendError("Error opening serial port " + exc.Message, exc.Message);
                return false;
            }

            // Check the port portSerial is really open
            if (portSerial.IsOpen == true)
            {
                Console.WriteLine("Serial port " + SerialPort + " open");
                sendLog("Serial port " + SerialPort + " open");
            }
            else
            {
                sendError("Error opening serial port ", "");
                Console.WriteLine("Error opening serial port");
            }
            return true;
        }


        /// <summary>
        /// Closes only a port that is open. Exceptions from Close are reported rather than thrown,
        /// so callers can call this after SendMessage has already closed the port.
        /// </summary>
        private void close()
        {
            try
            {
                if (portSerial.IsOpen == true)
                {
                    sendLog("Trying to close serial port");
                    portSerial.Close();
                    Console.WriteLine("Serial port " + SerialPort + " closed");
                    sendLog("Serial port " + SerialPort + " closed");
                }
            }
            catch (Exception exc)
            {
                sendError("Error closing serial port " + exc.Message, exc.Message);
                Console.WriteLine("Error closing serial port");
            }
        }

        /// <summary>
        /// Appends whatever characters are available to RxTemp and logs the whole pending buffer on
        /// every event, not just the new chunk.
        /// </summary>
        private void portSerial_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            //Read and builad rxtemp string
            RxString = portSerial.ReadExisting();
            RxTemp += RxString;
            sendLog(RxTemp);

            // A chunk may end one reply and begin the next, or hold several replies.
            while (RxTemp.Contains("\r"))
            {
                // Example: with RxTemp "12.3\r4", IndexOf gives 4, the reply is "12.3\r" (length
                // 5), and "4" stays in RxTemp for the next event.
                string reply = RxTemp.Substring(0, RxTemp.IndexOf('\r') + 1);
                Console.WriteLine("Measurement data received from Tracker: " + reply);

                // Each reply, terminator included, is sent back on its own. The port is closed after
                // the last reply awaited, which ends the read started by DownloadFluke or Info.
                jsonAnswer["results"] = reply;
                WebSocket.EmitAsync("EhDownloadFluke", jsonAnswer);

                //Flush rxtemp
                RxTemp = RxTemp.Substring(reply.Length);
                // Pre-decrement: with awaitedReplies at 5, the fifth reply brings it to 0 and
                // closes the port. A reply that arrives when the count is already 0 also closes
                // it.
                if (--awaitedReplies <= 0)
                    close();
            }
        }

        /// <summary>
        /// Returns false after reporting "appError" and closing the port if the write throws;
        /// callers stop at the first failure.
        /// </summary>
        private bool SendMessage(string message, string instrName)
        {
            try
            {
                portSerial.Write(message);
                // Only commands containing R, which are the read commands here, are also written
                // to the console; both branches send the same text to the socket log.
                if (message.Contains("R"))
                {
                    Console.WriteLine(instrName + " instruction sent to device, waiting for answer..");
                    sendLog(instrName + " instruction sent to device, waiting for answer..");
                }
                else
                {
                    sendLog(instrName + " instruction sent to device, waiting for answer..");
                }

            }
            catch
            {
                // The text goes under results, not error, so this appError message also carries
                // any error key left from an earlier failure.
                jsonAnswer["results"] = "Error while communicating with Fluke";
                WebSocket.EmitAsync("appError", jsonAnswer);
                close();
                return false;
            }

            return true;
        }
        /// <summary>
        /// The reset confirmation is emitted only after the write succeeds; GetResults closes the
        /// port afterwards either way.
        /// </summary>
        private void Reset()
        {
            if (SendMessage("Z", "Reset") == false)
            {
                return;
            }



            jsonAnswer["results"] = "Device reset";
            WebSocket.EmitAsync("sendReset", jsonAnswer);


        }
        private void DownloadFluke()
        {
            
            // Set before the write, so a reply that arrives quickly is counted against it. If the
            // write fails, SendMessage has already closed the port.
            awaitedReplies = 1;
            if (SendMessage("R169\r", "Read displayed measurem.") == false)
            {
                return;
            }            
        }
        /// <summary>
        /// Single-character commands like this one have no terminator and no counted reply; the
        /// port is closed right after the write.
        /// </summary>
        private void AirDensity()
        {
            if (SendMessage("A", "AirDensity") == false)
            {
                return;
            }
        }
        private void TestDetector()
        {
            if (SendMessage("T", "TestDetector") == false)
            {
                return;
            }
        }

        private void UnitsSelect()
        {
            if (SendMessage("U", "UnitSelect") == false)
            {
                return;
            }
        }
        private void GainSelect()
        {
            if (SendMessage("G", "GainSelect") == false)
            {
                return;
            }
        }
        private void MeasureSelect()
        {
            if (SendMessage("M", "MeasureSelect") == false)
            {
                return;
            }
        }

        

        /// <summary>
        /// Sends five read commands in a row without waiting between them. Each reply is sent back
        /// on its own, and the port stays open until the fifth.
        /// </summary>
        private void InstrumentInfo()
        {           
            // Set before the first write, because replies to the early commands can arrive while
            // the later ones are still being sent. If a write fails midway, the remaining commands
            // are not sent.
            awaitedReplies = 5;

            if (SendMessage("R1\r", "Firmw. Revision Date") == false)
            {
                return;
            }
            if (SendMessage("R2\r", "Instr. model number") == false)
            {
                return;
            }
            if (SendMessage("R3\r", "Instr. serial number") == false)
            {
                return;
            }
            if (SendMessage("R4\r", "Fact. calibr. date") == false)
            {
                return;
            }
            if (SendMessage("R201\r", "Detector serial number") == false)
            {
                return;
            } 

        }



        private void ButtonUp()
        {
            if (SendMessage("+", "Up") == false)
            {
                return;
            }
        }

        private void ButtonDown()
        {
            if (SendMessage("Ä", "Down") == false)
            {
                return;
            }
        }

        /// <summary>
        /// Differs from PercentMeas only in the argument after W167. No reply is counted, so
        /// GetResults closes the port right after the write.
        /// </summary>
        private void ConstancyMeas()
        {

            if (SendMessage("W167 1\r", "Get constancy measurem.") == false)
            {
                return;
            }
        }

        private void PercentMeas()
        {

            if (SendMessage("W167 2\r", "Get percent of center measurem.") == false)
            {
                return;
            }
        }

        /// <summary>
        /// Dispatches on an exact, case-sensitive name. The two read cases return with the port
        /// still open so that the receive handler can close it after the replies. Every other named
        /// case closes the port at once, and an unknown name opens and closes the port without
        /// sending anything.
        /// </summary>
        public void GetResults(string type)
        {

            if (connect() == false)
            {
                return;
            }

            switch (type)
            {
                case "DownloadFluke":
                    DownloadFluke();                    
                    return;
                case "Info":
                    InstrumentInfo();
                    return;
                case "Up":
                    ButtonUp();
                    close();  
                    return;
                case "Down":
                    ButtonDown();
                    close();  
                    return;
                case "Reset":
                    Reset();
                    close();  
                    return;
                case "MeasureSelect":
                    MeasureSelect();
                    close();  
                    return;
                case "GainSelect":
                    GainSelect();
                    close();  
                    return;
                case "UnitsSelect":
                    UnitsSelect();
                    close();  
                    return;
                case "TestDetector":
                    TestDetector();
                    close();  
                    return;
                case "AirDensity":
                    AirDensity();
                    close();  
                    return;
                case "Constancy":
                    ConstancyMeas();
                    close();
                    return;

                case "Percent":
                    PercentMeas();
                    close();
                    return;
            }

            close();
        }

        /// <summary>
        /// Emits the connection event only when connect returns true; on an open failure the client
        /// receives only the appError sent by connect.
        /// </summary>
        public void CheckConnection() {

            if (connect() == true)
            {
                WebSocket.EmitAsync("EhCheckFlukeConnection", jsonAnswer);
                close();               
            }
        }

        /// <summary>
        /// The message goes out under the error key, and it is written to the local log with the
        /// exception text appended.
        /// </summary>
        private void sendError(string msg, string exception)
        {
            jsonAnswer["error"] = msg;
            WebSocket.EmitAsync("appError", jsonAnswer);
            WriteToLog(msg, exception);
        }


        private void sendLog(string msg)
        {
            jsonAnswer["log"] = msg;
            WebSocket.EmitAsync("appLog", jsonAnswer);
            WriteToLog(msg, "");
        }

        /// <summary>
        /// Builds one line from a bracketed UTC timestamp, the message, a period and the exception
        /// text. It hands the line to LocalLog.Append and then clears the shared builder for the
        /// next call. A failed append is written only to the console.
        /// </summary>
        private void WriteToLog(string msg, string exception)
        {
            try
            {
                string time = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                sb.AppendLine(time + msg + "." + exception);
                LocalLog.Append(sb.ToString());
                sb.Clear();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while appending to log file. " + e.ToString());                
            }
        }
    }


}
