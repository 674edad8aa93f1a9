/*
 * Runs RFSService through a subclass that exposes its protected start and stop hooks, against
 * temporary home, back-office and event-log directories. The static constructor points
 * INSITE2_HOME and the Mono event log at temp paths once per process. Each test's constructor
 * empties the RFS, back-office and log directories, sets RFS_BACKOFFICE and writes default
 * settings, and Dispose stops the service. A test writes RFS files, starts the service, and uses
 * WaitFor to poll the file system or the log entries. It then stops the service before checking
 * the results.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace RFS_Service
{
	// Calls what the service host calls: OnStart, then OnStop.
	public class TestService : RFSService
	{
		public void StartService()
		{
			OnStart(new string[0]);
		}

		public void StopService()
		{
			OnStop();
		}
	}

	// One INSITE2_HOME for the process (CommonAPI reads it once): the tests of this class run one after another.
	public class RFSServiceTests : IDisposable
	{
		/// <summary>
		/// Everything sits under one temp root. The first test checks that sMachineDir and
		/// sHumanDir are the directories the service reports for the XMLpath values written by
		/// WriteSettings.
		/// </summary>
		private static readonly string sRoot = Path.Combine(Path.GetTempPath(), "rfs-service-tests");
		private static readonly string sHome = Path.Combine(sRoot, "home");
		private static readonly string sMachineDir = Path.Combine(sHome, "RFS", "machine");
		private static readonly string sHumanDir = Path.Combine(sHome, "RFS", "human");
		private static readonly string sBackOffice = Path.Combine(sRoot, "backoffice");
		private static readonly string sLogDir = Path.Combine(sRoot, "log", "Application");

		/// <summary>
		/// xUnit builds a new class instance per test, so each test gets a fresh service, and
		/// Dispose stops it even when the test already did.
		/// </summary>
		private TestService service = new TestService();

		static RFSServiceTests()
		{
			Environment.SetEnvironmentVariable("INSITE2_HOME", sHome);
			// With a "local:" store, Mono's EventLog writes each entry as a numbered file under
			// this directory, in the Application subfolder that Entries reads.
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(sRoot, "log"));
		}

		public RFSServiceTests()
		{
			// Deleting and recreating these directories drops files and entries left by an earlier
			// test, which would otherwise change the counts the tests assert.
			foreach (string sDirPath in new[] { sMachineDir, sHumanDir, sBackOffice, sLogDir })
			{
				if (Directory.Exists(sDirPath))
				{
					Directory.Delete(sDirPath, true);
				}
				Directory.CreateDirectory(sDirPath);
			}
			Directory.CreateDirectory(Path.Combine(sHome, "RFS", "xml"));
			// This is set again for every test because NoBackOfficeAbortsSendingAndKeepsRFSs
			// clears it.
			Environment.SetEnvironmentVariable("RFS_BACKOFFICE", sBackOffice);
			// A maximum of 1000 keeps maintenance from deleting machine RFSs in tests that do not
			// exercise it.
			WriteSettings("Manual", 1000);
		}

		public void Dispose()
		{
			service.StopService();
		}

		private static void WriteSettings(string sStartMode, int iMaxMachineRFS)
		{
			// The first test expects a PollingInterval of 0.01 to be logged as 600 ms, that is,
			// read as minutes: 0.01 × 60000 = 600.
			File.WriteAllText(Path.Combine(sHome, "InstallOption.xml"), string.Format(
				"<ComponentConfig><RFSService><StartMode>{0}</StartMode><PollingInterval>0.01</PollingInterval>"
				+ "<SendMode>All</SendMode><MaxMachineRFS>{1}</MaxMachineRFS></RFSService></ComponentConfig>",
				sStartMode, iMaxMachineRFS));
			File.WriteAllText(Path.Combine(sHome, "RFS", "xml", "rfs_config.xml"),
				"<RFSConfig><Queue id='Machine'><XMLpath>machine/machine</XMLpath></Queue>"
				+ "<settings><XMLpath>human/human</XMLpath></settings>"
				+ "<SendOptions><ContactGE><RetryCount>1</RetryCount><RetryPeriod>0</RetryPeriod></ContactGE></SendOptions></RFSConfig>");
		}

		/// <summary>
		/// The Status text decides whether the service treats the file as unsent. A non-empty
		/// OtherSystemID selects the path tested by OtherSystemRFSIsSentWithoutForcePoll.
		/// </summary>
		private static string WriteRFS(string sDirPath, string sName, string sStatus, string sOtherSystemID = "")
		{
			string sPath = Path.Combine(sDirPath, sName);
			File.WriteAllText(sPath, string.Format(
				"<RFS><Status>{0}</Status><OtherSystemID>{1}</OtherSystemID></RFS>", sStatus, sOtherSystemID));
			return sPath;
		}

		private static string[] Names(string sDirPath)
		{
			return Directory.GetFiles(sDirPath).Select(Path.GetFileName).OrderBy(s => s).ToArray();
		}

		// The messages of the event log entries, in the order they were written.
		private static string[] Entries()
		{
			// The entry files are ordered by their numeric names, so 10 sorts after 9. Skipping
			// the first six lines of each file leaves the message text.
			return Directory.GetFiles(sLogDir, "*.log")
				.OrderBy(s => int.Parse(Path.GetFileNameWithoutExtension(s)))
				.Select(s => string.Join("\n", File.ReadAllLines(s).Skip(6)).Trim())
				.ToArray();
		}

		private static void WaitFor(Func<bool> bDone)
		{
			// This tries up to 200 times at 100 ms, about 20 s in all. The final assert checks the
			// condition once more, so a timeout fails the test.
			for (int i = 0; i < 200 && !bDone(); i++)
			{
				Thread.Sleep(100);
			}
			Assert.True(bDone());
		}

		[Fact]
		public void StartLogsQueuesMaximumAndInterval()
		{
			WriteSettings("Manual", 7);
			service.StartService();

			string sEntry = Entries()[0];
			Assert.StartsWith("Starting RFS Service...", sEntry);
			Assert.Contains(string.Format("The Machine RFS directory is '{0}\\RFS\\machine'.", sHome), sEntry);
			Assert.Contains(string.Format("The Human RFS directory is '{0}\\RFS\\human'.", sHome), sEntry);
			Assert.Contains("The maximum number of Machine RFSs to be kept is 7.", sEntry);
			Assert.Contains("The polling interval is '600' milliseconds.", sEntry);
		}

		[Fact]
		public void PollSendsUnsentRFSsAndForcePolls()
		{
			WriteRFS(sMachineDir, "m1.xml", "New");
			WriteRFS(sMachineDir, "m2.xml", "New");
			WriteRFS(sMachineDir, "m3.xml", "Sent");
			string sHumanRFS = WriteRFS(sHumanDir, "h1.xml", "New");
			service.StartService();

			// m1, m2 and h1 are New, so three files reach the back office. The sent machine files
			// leave their directory, while the human file stays and is rewritten as Sent.
			WaitFor(() => Entries().Any(s => s.StartsWith("Force Poll: ")));
			service.StopService();
			Assert.Equal(3, Directory.GetFiles(sBackOffice).Length);
			Assert.Equal(new[] { "m3.xml" }, Names(sMachineDir));
			Assert.Contains("<Status>Sent</Status>", File.ReadAllText(sHumanRFS));
		}

		[Fact]
		public void MaintenanceDeletesOldestMachineRFSsWithAttachments()
		{
			WriteSettings("Manual", 2);
			for (int i = 1; i <= 4; i++)
			{
				string sPath = WriteRFS(sMachineDir, "m" + i + ".xml", "Sent");
				Directory.CreateDirectory(Path.Combine(sMachineDir, "m" + i));
				// The offsets are i − 5 hours: m1 is 4 h old and m4 is 1 h old. With a maximum of
				// 2, m1 and m2 are removed along with their same-named directories.
				File.SetLastWriteTime(sPath, DateTime.Now.AddHours(i - 5));
			}
			service.StartService();

			WaitFor(() => Names(sMachineDir).Length == 2);
			service.StopService();
			Assert.Equal(new[] { "m3.xml", "m4.xml" }, Names(sMachineDir));
			Assert.Equal(new[] { "m3", "m4" }, Directory.GetDirectories(sMachineDir).Select(Path.GetFileName).OrderBy(s => s));
		}

		[Fact]
		public void StoppedServiceSendsNothing()
		{
			service.StartService();
			service.StopService();
			WriteRFS(sMachineDir, "m1.xml", "New");

			Thread.Sleep(3500);		// past the 2 s that a poll waits for the agent before it sends
			Assert.Empty(Directory.GetFiles(sBackOffice));
			Assert.Equal(new[] { "m1.xml" }, Names(sMachineDir));
		}

		[Fact]
		public void InstallerStartsAutomaticallyOnlyForAutoService()
		{
			WriteSettings("AutoService", 1000);
			// ProjectInstaller reads InstallOption.xml when it is constructed, so the settings are
			// written before each new instance.
			Assert.Equal(ServiceStartMode.Automatic, ((ServiceInstaller) new ProjectInstaller().Installers[1]).StartType);

			WriteSettings("Manual", 1000);
			Assert.NotEqual(ServiceStartMode.Automatic, ((ServiceInstaller) new ProjectInstaller().Installers[1]).StartType);
		}

		[Fact]
		public void NoBackOfficeAbortsSendingAndKeepsRFSs()
		{
			Environment.SetEnvironmentVariable("RFS_BACKOFFICE", null);
			WriteRFS(sMachineDir, "m1.xml", "New");
			WriteRFS(sHumanDir, "h1.xml", "New");
			service.StartService();

			// Without a back office, both RFSs stay in place and the human directory is never
			// tried.
			WaitFor(() => Entries().Any(s => s.EndsWith("The sending process is aborted.")));
			service.StopService();
			Assert.Equal(new[] { "m1.xml" }, Names(sMachineDir));
			Assert.Equal(new[] { "h1.xml" }, Names(sHumanDir));
			Assert.DoesNotContain(Entries(), s => s.StartsWith("Trying to send RFSs in '" + sHome + "\\RFS\\human"));
		}

		[Fact]
		public void OtherSystemRFSIsSentWithoutForcePoll()
		{
			// The non-empty OtherSystemID gets this file sent without any "Force Poll: " entry
			// being logged.
			WriteRFS(sMachineDir, "m1.xml", "New", "ERP-7");
			service.StartService();

			WaitFor(() => Directory.GetFiles(sBackOffice).Length == 1);
			service.StopService();
			Assert.DoesNotContain(Entries(), s => s.StartsWith("Force Poll: "));
		}
	}
}
