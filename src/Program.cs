using System.ServiceProcess;

namespace LocationEngine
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
				new LocationEngineService() 
			};
            // Hands control to the service control manager and returns only once the service has
            // stopped.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
