/*
 * Windows service that, on a timer, sends queued RFS XML files from a machine and a human
 * directory through a native library, then trims old files from the machine directory. OnStart
 * reads the interval, send mode, directories, file cap and retry settings from two XML files and
 * keeps defaults for anything missing. Each timer pass runs with the timer disabled and under a
 * static mutex, going through SendRFSs and SendRFS for each file, and may end with a force poll.
 * OnStop disables the timer and waits up to 20 seconds on the same mutex so that a running pass
 * can finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.Timers;
using System.Threading;
using System.Xml;
using System.Windows.Forms;
using System.IO;

namespace RFS_Service
{
	public class RFSService : ServiceBase
	{
		/// <summary>
		/// Native send codes meaning the server cannot be reached; on these SendRFS stops the whole
		/// pass instead of moving on to the next file.
		/// </summary>
		private const uint RC_BAD_CONTACT_SERVER_URL = 10;
		private const uint RC_CANNOT_OPEN_URL = 11;

		private string machineRFSDir;
		private string humanRFSDir;
		/// <summary>
		/// Passed unchanged to the native SendRFS; OnStart sets defaults of 3 and 15 before reading
		/// config.
		/// </summary>
		private int iRetry;
		private int iRetryPeriod;

		/// <summary>
		/// Counts unsent RFSs across both directories in one pass, so the agent is started only
		/// once per pass; reset at the start of each pass.
		/// </summary>
		private int iTotalUnsentRFS;
		private int iSentRFS;
		/// <summary>
		/// Set by any successful send of an RFS without another-system ID; the force poll at the
		/// end of a pass runs only when it is set.
		/// </summary>
		private bool bRunForcePoll;
		/// <summary>
		/// Cleared by OnStop so that a running pass stops sending and does not re-enable the timer.
		/// </summary>
		private bool bStarted;     // true if service OnStart was processed

		/// <summary>
		/// Static, so every pass and OnStop share one mutex.
		/// </summary>
		private static Mutex mut = new Mutex();
		private int iMaxMachineRFS;

		private System.Timers.Timer timer;

		private System.ComponentModel.Container components = null;

		public RFSService()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		/// <summary>
		/// Necessary method for Designer support
		/// </summary>
		private void InitializeComponent()
		{
			this.timer = new System.Timers.Timer();
			((System.ComponentModel.ISupportInitialize)(this.timer)).BeginInit();
			// 
			// timer
			// 
			this.timer.Interval = 3600000;
			this.timer.Elapsed += new System.Timers.ElapsedEventHandler(this.timer_Elapsed);
			// 
			// RFSService
			// 
			this.ServiceName = "RFSService";
			((System.ComponentModel.ISupportInitialize)(this.timer)).EndInit();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// When implemented in a derived class, executes when a Start command is sent to the
		/// service by the Service Control Manager (SCM) or when the operating system starts
		/// (for a service that starts automatically). Specifies actions to take when the
		/// service starts.
		/// </summary>
		/// <param name="args">Data passed by the start command.</param>
		protected override void OnStart(string[] args)
		{
			timer.Interval = 3600000;       // 60 minutes

			// A null directory means that queue is skipped, because SendRFSs and the maintenance
			// step both test for null.
			machineRFSDir = null;
			humanRFSDir = null;
			iRetry = 3;
			iRetryPeriod = 15;
			iMaxMachineRFS = 1000;

			StringBuilder log = new StringBuilder("Starting RFS Service...");
			// Any exception here, such as a missing file, a null path or non-numeric text, ends
			// config reading at that point; values already read are kept and the rest keep their
			// defaults.
			try
			{
				XmlDocument installOptionXmlDoc = new XmlDocument();
				installOptionXmlDoc.Load(CommonAPI.InstallOptionXmlPath);
				XmlNode xmlNode = installOptionXmlDoc.SelectSingleNode("//ComponentConfig/RFSService/PollingInterval");
				if (xmlNode != null)
				{
					// Config gives minutes, for example 30 becomes 30 * 60000 = 1800000 ms.
					timer.Interval = Convert.ToDouble(xmlNode.InnerText) * 60000;
				}

				string sendMode = "Machine";
				xmlNode = installOptionXmlDoc.SelectSingleNode("//ComponentConfig/RFSService/SendMode");
				if (xmlNode != null)
				{
					sendMode = xmlNode.InnerText;
				}

				XmlDocument rfsConfigXmlDoc = new XmlDocument();
				rfsConfigXmlDoc.Load(CommonAPI.RFSConfigXmlPath);

				// A send mode other than Machine, Human or All leaves both directories null, so
				// passes send nothing and do no maintenance.
				if (sendMode == "Machine" || sendMode == "All")
				{
					machineRFSDir = GetRFSDir(rfsConfigXmlDoc, "//Queue[@id='Machine']/XMLpath");
					log.AppendFormat("\nThe Machine RFS directory is '{0}'.", machineRFSDir);

					xmlNode = installOptionXmlDoc.SelectSingleNode("//ComponentConfig/RFSService/MaxMachineRFS");
					if (xmlNode != null)
					{
						iMaxMachineRFS = Convert.ToInt32(xmlNode.InnerText);
					}
					log.AppendFormat("\nThe maximum number of Machine RFSs to be kept is {0}.", iMaxMachineRFS);
				}

				if (sendMode == "Human" || sendMode == "All")
				{
					humanRFSDir = GetRFSDir(rfsConfigXmlDoc, "//settings/XMLpath");
					log.AppendFormat("\nThe Human RFS directory is '{0}'.", humanRFSDir);
				}

				xmlNode = rfsConfigXmlDoc.SelectSingleNode("//SendOptions/ContactGE/RetryCount");
				if (xmlNode != null)
				{
					iRetry = Convert.ToInt32(xmlNode.InnerText);
				}

				xmlNode = rfsConfigXmlDoc.SelectSingleNode("//SendOptions/ContactGE/RetryPeriod");
				if (xmlNode != null)
				{
					iRetryPeriod = Convert.ToInt32(xmlNode.InnerText);
				}
			}
			catch
			{}

			// Runs even when config reading failed.
			RFSCommon.RefreshRFSCommon();
			log.AppendFormat("\nThe polling interval is '{0}' milliseconds.", timer.Interval.ToString());
			EventLog.WriteEntry(log.ToString());
			bStarted = true;
			// Enabling the timer starts the countdown, so the first pass comes one full interval
			// after start.
			timer.Enabled = true;
		}

		/// <summary>
		/// Turns a configured queue file path into its parent directory: "xml/machine" becomes
		/// RFSDir + "\xml\machine", and the last segment is cut to give RFSDir + "\xml". Returns
		/// null if the node is missing.
		/// </summary>
		private string GetRFSDir(XmlDocument oRFSConfigXmlDoc, string sXPath)
		{
			string sDirPath = null;
			XmlNode xmlNode = oRFSConfigXmlDoc.SelectSingleNode(sXPath);
			if (xmlNode != null)
			{
				sDirPath = xmlNode.InnerText;
				sDirPath = sDirPath.Replace("/", "\\");
				// A second character other than ':' counts as a relative path under RFSDir; a path
				// shorter than two characters throws, which the catch in OnStart absorbs.
				if (sDirPath[1] != ':')
				{
					sDirPath = CommonAPI.RFSDir + "\\" + sDirPath;
				}
				sDirPath = sDirPath.Replace("\\\\", "\\");
				int j = sDirPath.LastIndexOf("\\");
				// With a trailing separator, such as "xml/machine/", only that separator is
				// removed and the result stays ...\xml\machine.
				sDirPath = sDirPath.Remove(j, sDirPath.Length - j);		// Remove "machine" or "human"
			}

			return sDirPath;
		}

		/// <summary>
		/// When implemented in a derived class, executes when a Stop command is sent to the
		/// service by the Service Control Manager (SCM). Specifies actions to take when a
		/// service stops running.
		/// </summary>
		protected override void OnStop()
		{
			timer.Enabled = false;
			bStarted = false;
			// The block is empty on purpose: it only waits, up to 20 s, for a running pass to
			// release the mutex.
			using (Lock lk = new Lock(mut, 20000))		// Allow 20 seconds to unload this dll
			{}
		}

		private void timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// Disabled for the whole pass so that a slow pass never overlaps the next timer event;
			// the finally block turns it back on.
			timer.Enabled = false;
			Lock lk = new Lock(mut);
			try
			{
				// Without a network no sending is done, but the maintenance below still runs.
				if (!SystemInformation.Network)
				{
					EventLog.WriteEntry("Network not connected. Sending RFSs is aborted.");
				}
				else
				{
					iSentRFS = 0;
					iTotalUnsentRFS = 0;
					bRunForcePoll = false;

					// Short-circuit: if the machine queue aborts, the human queue is not tried and
					// no force poll is made.
					if (SendRFSs(machineRFSDir, true)
						&& SendRFSs(humanRFSDir, false)
						&& bRunForcePoll)
					{
						StringBuilder log = new StringBuilder("Force Poll: ");
						StringBuilder szMessage = new StringBuilder(1024);
						uint rc = RFSCommon.ForcePoll(null, null, szMessage);
						if (rc == 0)
						{
							log.Append(szMessage.ToString());
							EventLog.WriteEntry(log.ToString());
						}
						else
						{
							if (szMessage.Length > 0)
							{
								log.Append(szMessage.ToString());
							}
							else
							{
								log.Append("Error: Internal Error");
							}
							EventLog.WriteEntry(log.ToString(), EventLogEntryType.Error, (int) rc);
						}
					}
				}
		
				// Delete old RFSs in Machine RFS directory
				if (!RFSAppRunning() && bStarted)
				{
					try
					{
						if (machineRFSDir != null && Directory.Exists(machineRFSDir))
						{
							string[] sMachineRFSs = Directory.GetFiles(machineRFSDir);
							int iFiles = sMachineRFSs.Length;
							// For example, 1005 files with a cap of 1000 sorts all of them and
							// deletes the 5 created first.
							if (iFiles > iMaxMachineRFS)
							{
								// Sort by date
								FileInfo[] oMachineRFSs = new FileInfo[iFiles];
								int i = 0;
								for (; i < iFiles; i++)
								{
									oMachineRFSs[i] = new FileInfo(sMachineRFSs[i]);
								}

								IComparer myComparer = new FileDateComparer();
								// FileDateComparer orders by ascending creation time, so the
								// oldest files come first.
								Array.Sort(oMachineRFSs, myComparer);

								StringBuilder log = new StringBuilder();
								log.Append(String.Format("Deleting old Machine RFS files for maintenance (Max = {0})...", iMaxMachineRFS));
								for (i = 0; i < (iFiles - iMaxMachineRFS); i++)
								{
									// Delete the old file (info.xml)
									oMachineRFSs[i].Delete();

									// Delete the attachment directory (if any)
									string sAttachmentDir = oMachineRFSs[i].ToString();
									// The attachment directory is the file path without its
									// extension, for example ...\abc.xml gives ...\abc.
									int j = sAttachmentDir.LastIndexOf(".");
									sAttachmentDir = sAttachmentDir.Remove(j, sAttachmentDir.Length - j);
									if (Directory.Exists(sAttachmentDir))
									{
										Directory.Delete(sAttachmentDir,true);
									}
								}
								// If a delete throws, the catch below logs the error instead and
								// this count is not written.
								log.Append(String.Format("\n{0} files are deleted.", i));
								EventLog.WriteEntry(log.ToString(), EventLogEntryType.Warning);
							}
						}
					}
					catch(Exception e1)
					{
						EventLog.WriteEntry("Error during Machine RFS maintenance: " + e1.Message, EventLogEntryType.Error);
					}
				}
			}
			finally
			{
				// The mutex is released before the timer is re-enabled, and the timer is
				// re-enabled only while the service is still started.
				lk.Dispose();
				if (bStarted)
				{
					timer.Enabled = true;
				}
			}
		}
		private bool StartAgent()
		{
			StringBuilder szMessage = new StringBuilder(1024);
			uint rc = RFSCommon.StartAgent(szMessage);
			if (rc != 0)
			{
				EventLog.WriteEntry(szMessage.ToString(), EventLogEntryType.Error, (int) rc);
				return false;
			}

			// Waits two seconds after a successful agent start before the first send.
			System.Threading.Thread.Sleep(2000);
			return true;
		}

		/// <summary>
		/// Sends every unsent RFS in dirPath. Returns false only when the agent fails to start or
		/// SendRFS asks to abort. A null or missing directory returns true and lets the next queue
		/// run.
		/// </summary>
		private bool SendRFSs(string dirPath, bool bDelete)
		{
			if (dirPath != null && Directory.Exists(dirPath))
			{
				EventLog.WriteEntry(string.Format("Trying to send RFSs in '{0}' directory.", dirPath));
				string[] filePaths = Directory.GetFiles(dirPath);
				int iUnsentRFS = 0;
				foreach(string filePath in filePaths)
				{
						bool bOtherSystem = false;
						try
						{
							XmlDocument rfsXmlDoc = new XmlDocument();
							rfsXmlDoc.Load(filePath);
							// Files already marked Sent are skipped and do not count as unsent.
							XmlNode xmlNode = rfsXmlDoc.SelectSingleNode("//Status[.='Sent']");
							if (xmlNode != null)
							{
								// Read errors are logged and the file is skipped.
								continue;		// Sent already (wait for deletion by MachineRFS)
							}

							xmlNode = rfsXmlDoc.SelectSingleNode("//OtherSystemID[not(.='')]");
							if (xmlNode != null)
							{
								bOtherSystem = true;
							}
						}
						catch(Exception e)
						{
							EventLog.WriteEntry(string.Format("Error reading '{0}': ", filePath) + e.Message, EventLogEntryType.Error);
							continue;
						}

						iUnsentRFS++;
						iTotalUnsentRFS++;

						// The shared counter makes the agent start before the first unsent RFS of
						// the pass, whichever directory it is in.
						if (iTotalUnsentRFS == 1)
						{
							if (!StartAgent())
							{
								return false;
							}
						}

						if (!SendRFS(filePath, bDelete, bOtherSystem))
						{
							return false;
						}
				}

				if (iUnsentRFS == 0)
				{
					EventLog.WriteEntry(string.Format("There were no unsent RFSs in '{0}' directory.", dirPath));
				}
			}

			return true;
		}

		private bool SendRFS(string filePath, bool bDelete, bool bOtherSystem)
		{
			StringBuilder log = new StringBuilder();
			StringBuilder szRFSNumber = new StringBuilder(256);
			StringBuilder szMessage = new StringBuilder(1024);

			// Check Running Status (Insite and OB)
			if (RFSAppRunning() || !bStarted)
			{
				return false;
			}

			// Send RFS
			bool bContinue = true;
			try
			{
				uint rc = RFSCommon.SendRFS(filePath, iRetry, iRetryPeriod, bDelete, szRFSNumber, szMessage);

				if (rc == 0)
				{
					iSentRFS++;
					if (!bOtherSystem)
					{
						bRunForcePoll = true;
					}
					EventLog.WriteEntry(szMessage.ToString());
				}
				else
				{
					// The {0} placeholder is filled with filePath when the entry is formatted
					// below.
					log.Append("Failed sending '{0}'- ");

					if (rc == RC_BAD_CONTACT_SERVER_URL
						|| rc == RC_CANNOT_OPEN_URL)
					{
						bContinue = false;
						log.Append(szMessage.ToString());
						log.Append("\nThe sending process is aborted.");
						EventLog.WriteEntry(string.Format(log.ToString(), filePath), EventLogEntryType.Warning, (int)rc);
					}
					else
					{
						if (szMessage.Length > 0)
						{
							log.Append(szMessage.ToString());
						}
						else
						{
							log.Append("Error: Internal Error");
						}
						// bDelete is true only for the machine queue.
						if (bDelete)
						{
							log.Append("\nThe RFS is deleted because there was an unrecoverable error.");
						}
						EventLog.WriteEntry(string.Format(log.ToString(), filePath), EventLogEntryType.Error, (int)rc);
					}
				}
			}
			catch(Exception e)
			{
				EventLog.WriteEntry(e.Message, EventLogEntryType.Error);
			}

			// Only an unreachable server or the early check above returns false; other send
			// failures and exceptions let the caller go on to the next file.
			return bContinue;
		}

		/// <summary>
		/// True if a process with either of two names is running, in which case a warning is logged
		/// each time.
		/// </summary>
		private bool RFSAppRunning()
		{
			bool bResult = false;

			Process[] localByName = Process.GetProcessesByName("MachineRFS");
			if (localByName.Length > 0)
			{
				bResult = true;
			}

			if (!bResult)
			{
				Process[] otLocalByName = Process.GetProcessesByName("CustomBrowser");
				if (otLocalByName.Length > 0)
				{
					bResult = true;
				}
			}

			if (bResult)
			{
				EventLog.WriteEntry("Other RFS application is running.\nThe sending process will be aborted.", EventLogEntryType.Warning);
			}
			return bResult;
		}
	}
}
