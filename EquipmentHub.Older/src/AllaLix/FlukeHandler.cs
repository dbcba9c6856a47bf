/*
 * Drives an instrument on a serial port (9600 baud, XON/XOFF) and relays what it does and answers
 * to a Socket.IO connection. GetResults opens the port, sends one or more short commands, and then
 * either closes the port at once or, for read commands, leaves it open. In the second case
 * portSerial_DataReceived splits incoming text on carriage returns, emits each reply, and closes
 * the port once awaitedReplies reaches zero. Every emit reuses the one jsonAnswer dictionary,
 * which holds the socket id and the latest results, log or error values. Log messages are also
 * appended to log.txt in the application's base directory.
 */
using SocketIOClient;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;

namespace AllaLix
{
    class FlukeHandler
    {
        /// <summary>
        /// RxString is the latest chunk read. RxTemp accumulates text across DataReceived events
        /// until a carriage return completes a reply, so a reply split over two events is still
        /// joined.
        /// </summary>
        string RxString = "", RxTemp = "";
        /// <summary>
        /// Number of carriage-return-terminated replies still expected before the handler closes
        /// the port itself. DownloadFluke sets it to 1 and InstrumentInfo to 5; the other commands
        /// leave it as it was.
        /// </summary>
        int awaitedReplies = 0;
        SerialPort portSerial = null;
        /// <summary>
        /// Shared by every emit. Keys are overwritten but never removed, so an "error" set earlier
        /// still travels with later log and result messages.
        /// </summary>
        Dictionary<string, object> jsonAnswer = new Dictionary<string, object>();
        public string SerialPort { get; set; }
        private SocketIO WebSocket = null;
        StringBuilder sb = new StringBuilder();
        private string ProjectFilePath = AppDomain.CurrentDomain.BaseDirectory;

        public FlukeHandler(string serialPort, SocketIO socket, string socketId)
        {
            SerialPort = serialPort;
            WebSocket = socket;
            jsonAnswer["socket"] = socketId;
        }

        private bool connect()
        {
            // Closes any earlier port first, so the same port name is not opened twice.
            if (portSerial != null)
                close();
            portSerial = new SerialPort();
            portSerial.BaudRate = 9600;
            // Commands such as "Ä" are single bytes beyond ASCII.
            portSerial.Encoding = Encoding.GetEncoding("ISO-8859-1");
            portSerial.Handshake = Handshake.XOnXOff;
            // The handler is attached before Open, so data arriving right after opening already
            // raises the event.
            portSerial.DataReceived += new SerialDataReceivedEventHandler(portSerial_DataReceived);
            portSerial.PortName = SerialPort;
            try
            {
                sendLog("Trying to open serial port");
                portSerial.Open();
            }
            catch(Exception e)
            {
                sendError("Error opening serial port " + e.Message, e.Message);
                // Only an exception from Open makes this return false, which stops GetResults and
                // CheckConnection before any command is sent.
                return false;
            }
            

            if (portSerial.IsOpen)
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

        private void close()
        {
            try
            {
                // Closes only an open port. Exceptions are reported over the socket and to the
                // log, and are not rethrown.
                if (portSerial.IsOpen)
                {
                    sendLog("Trying to close serial port");
                    portSerial.Close();
                    Console.WriteLine("Serial port " + SerialPort + " closed");
                    sendLog("Serial port " + SerialPort + " closed");
                }

            }
            catch (System.Exception e)
            {
                sendError("Error closing serial port " + e.Message, e.Message);
                Console.WriteLine("Error closing serial port");
            }
        }

        /// <summary>
        /// SerialPort raises this event on a thread of its own, not on the thread that called
        /// GetResults.
        /// </summary>
        private void portSerial_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            RxString = portSerial.ReadExisting();

			RxTemp += RxString;
			// Logs the whole accumulated buffer, including any part not yet ended by a carriage
			// return.
			this.sendLog(RxTemp);
            while (RxTemp.Contains("\r"))
            {
                // The reply keeps its trailing carriage return. For example, with RxTemp "12.3\r4"
                // the reply is "12.3\r" and "4" stays in the buffer for the next event.
                string reply = RxTemp.Substring(0, RxTemp.IndexOf('\r') + 1);
                Console.WriteLine("Measurement data received from Tracker: " + reply);
				jsonAnswer["results"] = reply;
                WebSocket.EmitAsync("EhDownloadFluke", jsonAnswer);

                RxTemp = RxTemp.Substring(reply.Length);

                // With InstrumentInfo's count of 5, the fifth reply closes the port. Text still
                // left in RxTemp after that is not emitted.
                if (--awaitedReplies <= 0)
                    close();
            }
        }

        private bool SendMessage(string message, string instrName)
        {
            try
            {
                // Write encodes with the port's ISO-8859-1 encoding, so each character of these
                // commands becomes one byte.
                portSerial.Write(message);
                // Read commands contain "R" and are also echoed to the console. Both branches send
                // the same socket log.
                if (message.Contains("R"))
                {
                    Console.WriteLine(instrName + " instruction sent to device, waiting for answer..");
                    this.sendLog(instrName + " instruction sent to device, waiting for answer..");
                }
                else
                {
                    this.sendLog(instrName + " instruction sent to device, waiting for answer..");
                }
            }
            catch
            {
                // On any write failure, an appError is emitted and the port is closed. The false
                // return makes callers skip their remaining commands.
                jsonAnswer["results"] = "Error while communicating with Fluke";
                WebSocket.EmitAsync("appError", jsonAnswer);
                close();
                return false;
            }
            return true;
        }

        private void Reset()
        {
            if (!SendMessage("Z", "Reset"))
                return;
         
            jsonAnswer["results"] = "Device reset";
            WebSocket.EmitAsync("sendReset", jsonAnswer);
           
        }

        private void DownloadFluke()
        {
            // Set before writing, so a reply that arrives at once is counted against the right
            // number.
            awaitedReplies = 1;
            if (!SendMessage("R169\r", "Read displayed measurem."))
                return; //measurem. value

           
        }

        private void AirDensity()
        {
            if (!SendMessage("A", "AirDensity"))
                return;
            
        }

        private void TestDetector()
        {
            if (!SendMessage("T", "TestDetector"))
                return;
            

        }

        private void UnitsSelect()
        {
            if (!SendMessage("U", "UnitSelect"))
                return;
          
        }

        private void GainSelect()
        {
            if (!SendMessage("G", "GainSelect"))
                return;
            
        }

        private void MeasureSelect()
        {
            if (!SendMessage("M", "MeasureSelect"))
                return;
           

        }

        private void InstrumentInfo()
        {
            // One reply is expected for each of the five read commands below. If one write fails,
            // the later commands are not sent.
            awaitedReplies = 5;
            if (!SendMessage("R1\r", "Firmw. Revision Date"))
                return;
            
            if (!SendMessage("R2\r", "Instr. model number"))
                return;
           
            if (!SendMessage("R3\r", "Instr. serial number"))
                return;
          
            if (!SendMessage("R4\r", "Fact. calibr. date"))
                return;
          
            if (!SendMessage("R201\r", "Detector serial number"))
                return;
           
        }

        private void ButtonUp()
        {
            if (!SendMessage("+", "Up"))
                return;
           
        }

        private void ButtonDown()
        {
            if (!SendMessage("Ä", "Down"))
                return;
            
        }

        private void ConstancyMeas()
        {
            // GetResults closes the port right after this write, and awaitedReplies is not set, so
            // no answer is collected. The same holds for PercentMeas, which differs only in the
            // argument 2.
            if (!SendMessage("W167 1\r", "Get constancy measurem."))
                return;
          
        }

        private void PercentMeas()
        {
            if (!SendMessage("W167 2\r", "Get percent of center measurem."))
                return;

        }

        
        /// <summary>
        /// type picks the command. "DownloadFluke" and "Info" leave the port open for
        /// portSerial_DataReceived to close; every other listed type closes it right after sending.
        /// An unknown type sends nothing and just closes.
        /// </summary>
        public void GetResults(string type)
        {
            if (!connect()) return;

            switch (type)
            {
                case "DownloadFluke":
                    DownloadFluke();
                    break;

                case "Info":
                    InstrumentInfo();
                    break;

                case "Up":
                    ButtonUp();
                    close();
                    break;

                case "Down":
                    ButtonDown();
                    close();
                    break;

                case "Reset":
                    Reset();
                    close();
                    break;

                case "MeasureSelect":
                    MeasureSelect();
                    close();

                    break;

                case "GainSelect":
                    GainSelect();
                    close();
                    break;

                case "UnitsSelect":
                    UnitsSelect();
                    close();
                    break;

                case "TestDetector":
                    TestDetector();
                    close();
                    break;

                case "AirDensity":
                    AirDensity();
                    close();
                    break;

                case "Constancy":
                    ConstancyMeas();
                    close();
                    break;

                case "Percent":
                    PercentMeas();
                    close();
                    break;

                default:
                    close();
                    break;
            }
        }

		/// <summary>
		/// A successful connect counts as reachable. The event carries whatever jsonAnswer holds at
		/// that moment, and then the port is closed.
		/// </summary>
		public void CheckConnection()
		{
			if (!connect()) return;
			else
			{
				WebSocket.EmitAsync("EhCheckFlukeConnection", jsonAnswer);
				close();
			}
		}

		private void sendError(string msg, string exception)
        {
            // The "error" key is left in jsonAnswer after this call.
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

        private void WriteToLog(string msg, string exception)
        {
            try
            {
                // UTC timestamp in yyyy-MM-ddTHH:mm:ssZ form, followed by the message, a period
                // and the exception text.
                string timeStamp = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                sb.AppendLine(timeStamp + msg + "." + exception);
                System.IO.File.AppendAllText(ProjectFilePath + "log.txt", sb.ToString());
                // Cleared only after a successful append. If AppendAllText throws, the text stays
                // in sb and is written again with the next entry.
                sb.Clear();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while appending to log file. " + e.ToString());
            }
        }
    }
}
