/*
 * Drives the service loop: RunLoop runs on its own thread until Stop, while the tests poll the log
 * through TestProject.WaitFor. The tests cover the trial message at start and a run requested
 * through the monitor's SetMode. They also check that InitObjects refuses a disabled project or a
 * missing registry value, test the private timetable matcher through reflection, and show that a
 * log path that cannot be opened stops neither the start nor the run.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using FTPSyncSrv;
using FtpSyncMonitorLib;
using Microsoft.Win32;
using Xunit;

namespace FTPSync.Tests
{
	/// <summary>
	/// The service's start, schedule and stop through CMain.RunLoop and CMain.Stop.
	/// </summary>
	public class ServiceTests
	{
		/// <summary>
		/// The echoed marker appears indented in the log once per run, which Runs counts.
		/// </summary>
		private const string Echo = "<CoProfile ProType=\"EXECUTABLE_PROFILE\" ExecPath=\"/bin/echo\" Args=\"run-marker\"/>";

		[Fact]
		public void StartShowsTheTrialAndStopEndsTheLoop()
		{
			// With the trial on, the start logs the expired message and the profile is skipped.
			ResLib.CoResolverClass.SetTrial(true);
			var project = new TestProject(Echo);
			Thread loop = new Thread(CMain.RunLoop);
			loop.Start();
			TestProject.WaitFor(() => File.Exists(project.LogPath) && project.Log().Contains("Trial period expired. All synchronization tasks will be ignored."));
			Assert.Contains("Service started.", project.Log());

			// Stop returns true, and the loop thread must then end within 20 seconds.
			Assert.True(CMain.Stop());
			Assert.True(loop.Join(20000));
			Assert.Contains("Service stopped.", project.Log());
			// the trial skipped the profile
			Assert.DoesNotContain("run-marker", project.Log());
		}

		[Fact]
		public void MonitorRequestRunsTheProfilesOnce()
		{
			ResLib.CoResolverClass.SetTrial(false);
			var project = new TestProject(Echo);
			var monitor = new CoMonitorClass();
			Thread loop = new Thread(CMain.RunLoop);
			loop.Start();
			try
			{
				// the run at start
				TestProject.WaitFor(() => File.Exists(project.LogPath) && Runs(project) == 1);
				// Requesting work makes the loop run the profiles again, and after that run the
				// monitor reads idle.
				monitor.SetMode(FTPSYNC.FTPSYNC_WORK);
				TestProject.WaitFor(() => Runs(project) == 2);
				Assert.Equal(FTPSYNC.FTPSYNC_IDLE, monitor.GetMode());
				// After 2.5 more seconds the count is still two, so the request ran the profiles
				// once and not on every pass.
				Thread.Sleep(2500);
				Assert.Equal(2, Runs(project));
			}
			finally
			{
				// Stops the loop even when a wait fails, so its thread does not run on into later
				// tests.
				CMain.Stop();
				loop.Join(20000);
			}
		}

		private static int Runs(TestProject project)
		{
			// Counts the indented marker lines, one for each run.
			return Regex.Matches(project.Log(), "  run-marker").Count;
		}

		[Fact]
		public void InitRefusesAProjectItCannotRun()
		{
			var project = new TestProject(Echo, "Enabled=\"false\"");
			Assert.False(new CMain().InitObjects());
			Assert.Contains("Error: Project was not enabled for an execution", project.Log());

			// Removes DocPath from the registry that TestProject points at, after which
			// InitObjects also returns false.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\BELDEREN\FTPSync"))
			{
				key.DeleteValue("DocPath");
			}
			Assert.False(new CMain().InitObjects());
		}

		[Fact]
		public void TimetableMasksMatchDayAndTimeOnceAMinute()
		{
			CMain main = new CMain();
			// MatchTimeMask is private, so it is invoked through reflection.
			MethodInfo match = typeof(CMain).GetMethod("MatchTimeMask", BindingFlags.NonPublic | BindingFlags.Instance);
			Func<DateTime, string, bool> matches = (t, mask) => (bool)match.Invoke(main, new object[] { t, mask });
			DateTime friday = new DateTime(2026, 12, 11, 17, 30, 0);
			// A mask is a day and a short-format time separated by a comma; "*" matches any day,
			// and day names match regardless of case.
			string time = friday.ToShortTimeString();

			Assert.True(matches(friday, "*," + time));
			Assert.True(matches(friday, "friday," + time));
			Assert.False(matches(friday.AddDays(1), "Friday," + time));
			// Matching works to the minute: a second later still matches, but a minute later does
			// not, and a time with no day part never matches.
			Assert.True(matches(friday.AddSeconds(1), "*," + time));
			Assert.False(matches(friday.AddMinutes(1), "*," + time));
			Assert.False(matches(friday, time));

			// the timetable is off until the project turns it on
			if (DateTime.Now.Second > 55)
				Thread.Sleep(5000);
			// Sets the mask to the current minute; the sleep above keeps the minute from turning
			// before the checks.
			typeof(CMain).GetField("m_timeSchedulerString", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(main, "*," + DateTime.Now.ToShortTimeString());
			Assert.False(main.MatchSchedulerTime());
			// then its minute runs once, whichever second of it the loop's pass falls on
			typeof(CMain).GetField("m_timeScheduler", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(main, true);
			// The first check in the minute matches and the second returns false, because that
			// minute has already run.
			Assert.True(main.MatchSchedulerTime());
			Assert.False(main.MatchSchedulerTime());
		}

		[Fact]
		public void ALogFileThatCannotBeOpenedStopsNeitherStartNorRuns()
		{
			ResLib.CoResolverClass.SetTrial(false);
			var project = new TestProject(Echo);
			// A directory at the log path makes the log file impossible to open; the start and the
			// run are still recorded in the monitor log.
			Directory.CreateDirectory(project.LogPath);
			long mark = TestProject.MonitorMark();
			CMain main = project.Open();
			main.DoProcessing();
			Assert.Contains("Service started.", TestProject.MonitorLog(mark));
			Assert.Contains("Process '/bin/echo' exit with code 0", TestProject.MonitorLog(mark));
			main.FreeObjects();
		}
	}
}
