/*
 * Windows service whose start-up reads settings.json from the application folder, sets the log uid
 * and upload limits from it, and hands the url and transport choice to AllaLix.WebSocket. Both a
 * successful start and a failure are recorded through LocalLog, and OnStop does nothing. OnDebug
 * lets the same start-up run outside the service manager.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SocketIOClient.Transport;
using System.IO;
using SocketIOClient;
using System.Security.Cryptography;
using AllaLix;

namespace EquipmentHub
{
    public class Service1 : ServiceBase
    {
        private IContainer components = null;

        public Service1()
        {
            InitializeComponent();
        }
        public void OnDebug()
        {
            // Passes null because OnStart never reads its arguments.
            OnStart(null);
        }

        protected override void OnStart(string[] args)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string path = Path.Combine(baseDir, "settings.json");
            bool writeError = false;
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                var dataSalida = JObject.Parse(json);

                // The null-conditional makes a missing key give null instead of throwing.
                string uid = dataSalida["uid"]?.ToString();
                string url = dataSalida["url"]?.ToString();
                TransportProtocol tProt = TransportProtocol.Polling;
                // Only a transport of "1" selects WebSocket; a JSON number 1 also prints as "1",
                // while 0, any other value or a missing key keep Polling.
                if(dataSalida["transport"]?.ToString() == "1")
                {
                    tProt = TransportProtocol.WebSocket;
                }
                // Set before the socket runs, so messages sent through SocketConsoleLog carry this
                // uid as their guid.
                SocketConsoleLog.UID = uid;
                FileUploadHandler.ConfigureUploadLimits(dataSalida);
                AllaLix.WebSocket wSocket = new AllaLix.WebSocket(uid);
                try
                {
                    wSocket.Run(url, tProt);
                }
                catch (Exception e)
                {
                    WriteToLog("Websocket service stopped working with exception: ", e.ToString());
                    writeError = true;
                }
            }
            else
            {
                WriteToLog("Websocket service stopped. settings.json file was not found","");
                writeError = true;
            }

            // The started message is written only when settings.json was found and Run did not
            // throw.
            if (!writeError)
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
                string timestamp = "[" + System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] ";
                sb.AppendLine(timestamp + msg + "." + exception);
                LocalLog.Append(sb.ToString());
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Error while appending to log file. " + e);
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
            components = new Container();
            this.ServiceName = "Service1";
        }
    }
}
