/*
 * Entry point that passes a single MainService to the service control manager, which then calls
 * its OnStart and OnStop.
 */
using System.ServiceProcess;

namespace RCCGatewayService
{
    static class Program
    {
        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
           
            ServicesToRun = new ServiceBase[] 
            { 
                new MainService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
