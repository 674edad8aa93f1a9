/*
 * Resolves installation paths from an environment variable that is read once and cached. The
 * install options file, the RFS directory and the RFS config file are built from it, and each is
 * null when the variable is unset. For example, a home of C:\X gives C:\X\RFS\xml\rfs_config.xml.
 */
using System;

namespace RFS_Service
{
	public class CommonAPI
	{
		private static string insite2Home;

		public static string Insite2Home
		{
			get
			{
				// An unset variable stays null, so it is read again on every access until it is
				// set.
				if (insite2Home == null)
				{
					try
					{
						insite2Home = Environment.GetEnvironmentVariable("INSITE2_HOME");
					}
					catch
					{
						insite2Home = null;
					}
				}
				return insite2Home;
			}
		}

		public static string InstallOptionXmlPath
		{
			get
			{
				if (Insite2Home != null)
				{
					return Insite2Home + "\\InstallOption.xml";
				}

				return null;
			}
		}

		public static string RFSDir
		{
			get
			{
				if (Insite2Home != null)
				{
					return Insite2Home + "\\RFS";
				}

				return null;
			}
		}

		public static string RFSConfigXmlPath
		{
			get
			{
				if (RFSDir != null)
				{
					return RFSDir + "\\xml\\rfs_config.xml";
				}

				return null;
			}
		}
	}
}
