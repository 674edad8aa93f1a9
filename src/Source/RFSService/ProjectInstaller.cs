/*
 * Installer picked up through RunInstaller that registers the service to run as LocalSystem. It
 * then reads the install options file to choose the start type. Only a StartMode node whose text
 * is exactly AutoService makes the service automatic. A different value, a missing node or any
 * load failure, including a null path when the home directory is unknown, leaves the installer's
 * default start type.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Xml;

namespace RFS_Service
{
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		private ServiceProcessInstaller serviceProcessInstaller;
		private MyServiceInstaller serviceInstaller;

		private System.ComponentModel.Container components = null;

		public ProjectInstaller()
		{
			// InitializeComponent must run first, because it creates serviceInstaller, which the
			// option read below updates.
			InitializeComponent();

			try
			{
				XmlDocument installOptionXmlDoc = new XmlDocument();
				installOptionXmlDoc.Load(CommonAPI.InstallOptionXmlPath);
				XmlNode xmlNode = installOptionXmlDoc.SelectSingleNode("//ComponentConfig/RFSService/StartMode");
				if (xmlNode != null)
				{
					if (xmlNode.InnerText == "AutoService")
					{
						serviceInstaller.StartType = ServiceStartMode.Automatic;
					}
				}
			}
			catch   // Default to Manual
			{}
		}

		/// <summary>
		/// Necessary method for Designer support
		/// </summary>
		private void InitializeComponent()
		{
			this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			this.serviceInstaller = new RFS_Service.MyServiceInstaller();
			// 
			// serviceProcessInstaller
			// 
			this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller.Password = null;
			this.serviceProcessInstaller.Username = null;
			this.serviceProcessInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceProcessInstaller_AfterInstall);
			// 
			// serviceInstaller
			// 
			this.serviceInstaller.Description = "Send Machine and Human RFS items to the Back-office.";
			this.serviceInstaller.DisplayName = "RFS Service";
			this.serviceInstaller.ServiceName = "RFSService";
			this.serviceInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller_AfterInstall);
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller,
            this.serviceInstaller});

		}

		private void serviceInstaller_AfterInstall(object sender, InstallEventArgs e)
		{

		}

		private void serviceProcessInstaller_AfterInstall(object sender, InstallEventArgs e)
		{
		}
	}
}
