using System;
using System.ServiceProcess;

namespace EquipmentHub
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // log any unhandled exception before the service stops
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => {
                LocalLog.Append("[" + System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] Unhandled exception, the service is stopping: " + e.ExceptionObject + Environment.NewLine);
            };
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
