using System;
using System.ServiceProcess;

namespace EquipmentHub
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // log any unhandled exception before the service stops
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => {
                LocalLog.Append("[" + System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] Unhandled exception, the service is stopping: " + e.ExceptionObject + Environment.NewLine);
            };
            // "console": run the service logic in this process
            if (args.Length > 0 && args[0] == "console")
            {
                new Service1().OnDebug();
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
