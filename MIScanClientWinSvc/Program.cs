using System.ServiceProcess;

namespace MIScanClientWinSvc
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new MIScanSvc()
            };
            // Blocks until every listed service stops; the process must be started by the service
            // control manager.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
