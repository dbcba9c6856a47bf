/*
 * Entry point. With "console" as the first argument, it runs the service start logic in this
 * process and sleeps forever, so the service host below is never reached. Otherwise it hands
 * Service1 to the Windows service control manager.
 */
using System.ServiceProcess;

namespace EquipmentHub
{
    static class Program
    {
        static void Main(string[] args)
        {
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
