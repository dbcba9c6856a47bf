/*
 * Windows service whose start reads settings.json from the program folder, sets the log identifier
 * and starts the socket connection. OnDebug runs the same start path with null arguments for
 * console runs. Results of the start attempt are appended to log.txt next to the executable.
 */
using System;
using System.IO;
using System.Text;
using System.ServiceProcess;
using static EquipmentHub.FaultCapture.ExtractDate;
using Newtonsoft.Json.Linq;
using SocketIOClient.Transport;

namespace EquipmentHub
{
    public class Service1 : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;

        public Service1()
        {
            InitializeComponent();
        }

        public void OnDebug()
        {
            OnStart(null);
        }

        protected override void OnStart(string[] args)
        {
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;            
            string settings_path = baseDirectory + "settings.json";
            bool hasError = false;
            if (File.Exists(settings_path))
            {
                string settings_text = File.ReadAllText(settings_path);
                // The parse is outside the try, so malformed JSON throws out of OnStart without
                // any entry in log.txt.
                JObject jObj = JObject.Parse(settings_text);
                string uid = jObj["uid"]?.ToString();
                string url = jObj["url"]?.ToString();
                TransportProtocol transport = TransportProtocol.WebSocket;
                // Only the exact string "1" selects polling; a missing or different value keeps
                // WebSocket.
                if (jObj["transport"]?.ToString() == "1")// "Polling"
                {
                    transport = TransportProtocol.Polling;
                }
                // Set before the socket is created, so every later log message carries this uid.
                SocketConsoleLog.UID = uid;
                var websocket = new AllaLix.WebSocket(uid);
                try
                {
                    websocket.Run(url, transport);
                }
                catch (Exception ex)
                {
                    WriteToLog("Websocket service stopped working with exception: ", ex.ToString());
                    hasError = true;
                }
            }
            else
            {
                WriteToLog("Websocket service stopped. settings.json file was not found", "");
                hasError = true;
            }

            // The started line is written only when the settings file was found and Run did not
            // throw.
            if (!hasError)
            { 
            WriteToLog("Websocket service started", "");
            }
        }

        protected override void OnStop()
        {           
        }

        private void WriteToLog(string msg, string exception)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // Each line has the form "[timestamp] msg." followed by the exception text, so the
                // dot appears even when the exception text is empty, as in "Websocket service
                // started.".
                string datePrefix = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                sb.AppendLine(datePrefix + msg + "." + exception);
                File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + "log.txt", sb.ToString());
            }
            catch (Exception ex)
            {
                // If the append fails, the error goes only to the console and the message is lost.
                Console.WriteLine("Error while appending to log file. " + ex.ToString()); 
            }
           
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
