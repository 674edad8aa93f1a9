/*
 * Service installer that treats an already existing service as a successful install, so
 * reinstalling does not fail. After commit it starts the service if it is set to start
 * automatically and is currently stopped.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace RFS_Service
{
	public class MyServiceInstaller : ServiceInstaller
	{
		// Allow re-installing when service exists.
		// Delete service if necessary.
		private int ERROR_SERVICE_EXISTS = 1073;

		public MyServiceInstaller()
		{
			this.Committed += new InstallEventHandler(MyServiceInstaller_Committed);
		}

		public override void Install(IDictionary savedState)
		{
			try
			{
				base.Install(savedState);
			}
			catch (Win32Exception err)
			{
				// Only the service-exists error is swallowed; every other Win32 failure still
				// aborts the install.
				if (err.NativeErrorCode != ERROR_SERVICE_EXISTS)
				{
					throw err;
				}
			}

		}

		private void MyServiceInstaller_Committed(object sender, InstallEventArgs e)
		{
			ServiceInstaller si = (ServiceInstaller) sender;
			if (si.StartType == ServiceStartMode.Automatic)
			{
				ServiceController sc = new ServiceController();
				sc.ServiceName = si.ServiceName;
				// Start errors are ignored, so a service that fails to start never rolls back a
				// committed install.
				if (sc.Status ==  ServiceControllerStatus.Stopped)
				{
					try
					{
						sc.Start();
					}
					catch
					{}
				}
			}
		}
	}
}
