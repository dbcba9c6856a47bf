using System.ServiceProcess;

namespace EquipmentHub
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            // Hands control to the service control manager; returns only when the services stop.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
