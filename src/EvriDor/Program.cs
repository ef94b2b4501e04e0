using System.ServiceProcess;


namespace EvriDor
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            // Registers EvdaZa as the only service this process hosts.
            ServicesToRun = new ServiceBase[] 
            { 
               new EvdaZa()
            };
            ServiceBase.Run(ServicesToRun);
        }

    }
}
