using System.ServiceProcess;

namespace RFS_Service
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main()
		{
			ServiceBase[] ServicesToRun;
	
			ServicesToRun = new ServiceBase[] { new RFSService() };

			// Blocks until the Service Control Manager stops the service.
			ServiceBase.Run(ServicesToRun);
		}
	}
}
