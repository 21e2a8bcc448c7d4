/*
 * Runs project documents through CMain.DoProcessing and checks the project log, the monitor log,
 * files on disk and the mail received. Each test builds a TestProject from profile XML, opens a
 * CMain with InitObjects, runs DoProcessing and finally calls FreeObjects. The constructor turns
 * the trial off so profiles are not skipped, and Mail adds a report-mail section aimed at a test
 * SMTP server. The tests cover executable, batch, folder, archive and extract profiles, a program
 * with heavy output, refused or empty mail, and log filtering, rotation and cleaning.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using FTPSyncSrv;
using Xunit;

namespace FTPSync.Tests
{
	/// <summary>
	/// Program, folder, archive and extract profiles, the mail report and the project log, run by
	/// CMain.DoProcessing behind the trial check.
	/// </summary>
	public class ProfileTests
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own work folder.
		/// </summary>
		private readonly string m_work = TestServer.NewFolder("work");

		public ProfileTests()
		{
			// SetTrial is static and affects the whole process; other test classes set it too, and
			// test parallelization is off for the assembly, so each test sets it before it runs
			// anything.
			ResLib.CoResolverClass.SetTrial(false);
		}

		private static string Mail(TestServer smtp, string password, bool sendEmpty)
		{
			// SendEmpty decides whether a report goes out when the run logged nothing to report,
			// as RefusedOrEmptyMailIsNotSent checks.
			return string.Format("<CoReportMail Enabled=\"true\" SendEmpty=\"{0}\"/>", sendEmpty ? "true" : "false")
				+ string.Format("<CoMail From=\"ftpsync@example.org\" SmtpServer=\"127.0.0.1\" SmtpPort=\"{0}\" SmtpUser=\"{1}\" SmtpPassword=\"{2}\" Subject=\"FTPSync report\">", smtp.Port, TestServer.User, password)
				+ "<Recipient>a@example.org</Recipient><Recipient>b@example.org</Recipient></CoMail>";
		}

		/// <summary>
		/// This method hides System.IO.Path inside the class, which is why the body and other calls
		/// use the full name.
		/// </summary>
		private string Path(string name)
		{
			return System.IO.Path.Combine(m_work, name);
		}

		[Fact]
		public void EachProfileTypeRunsAndTheLogIsMailed()
		{
			string script = Path("batch.sh");
			// The script prints a marker to stdout and its argument and working directory to
			// stderr, then exits with 3; the assertions show stderr is logged while a failing
			// process's stdout is not.
			File.WriteAllText(script, "#!/bin/sh\necho stdout-of-failed\necho \"batch $1 in $(pwd)\" >&2\nexit 3\n");
			// Makes the script executable and waits, so the mode is set before the profile starts
			// it.
			System.Diagnostics.Process.Start("/bin/chmod", "755 " + script).WaitForExit();
			Directory.CreateDirectory(Path("A"));
			Directory.CreateDirectory(Path("B/in"));
			File.WriteAllText(Path("A/one.txt"), "one");
			File.WriteAllText(Path("B/in/two.txt"), "two");
			Directory.CreateDirectory(Path("data/sub"));
			File.WriteAllText(Path("data/sub/keep.txt"), "keep");
			File.WriteAllText(Path("data/skip.tmp"), "skip");
			using (var smtp = TestServer.Smtp())
			{
				// {1} is the work folder, and doubled braces give literal {$date} and {$time}
				// tokens in the archive name. The backup profile names a missing program and the
				// last archive profile a missing folder, so both must fail, while the folder sync
				// after the backup profile still succeeds.
				string profiles = string.Format(
					"<CoProfile ProType=\"EXECUTABLE_PROFILE\" ExecPath=\"/bin/echo\" Args=\"exec-output\"/>"
					+ "<CoProfile ProType=\"BATCH_FILE_PROFILE\" ExecPath=\"{0}\" Args=\"arg1\" WorkingDirectory=\"{1}\"/>"
					+ "<CoProfile ProType=\"BACKUP_PROFILE\" ExecPath=\"{1}/missing-program\"/>"
					+ "<CoProfile ProType=\"LOCAL_FOLDER\" Args=\"&quot;{1}/A&quot; {1}/B\"/>"
					+ "<CoProfile ProType=\"ARCHIVE_FOLDERS\" ArchiveFolderPaths=\"{1}/data\" ArchiveFilePath=\"{1}/backup_{{$date}}_{{$time}}.zip\" ArchiveCrypted=\"true\" ArchivePassword=\"pw\"><CoMaskItem Mask=\"*.tmp\"/></CoProfile>"
					+ "<CoProfile ProType=\"ARCHIVE_FOLDERS\" ArchiveFolderPaths=\"{1}/missing\" ArchiveFilePath=\"{1}/failed.arc\"/>",
					script, m_work);
				var project = new TestProject(profiles + Mail(smtp, TestServer.Password, true));
				CMain main = project.Open();
				// Notes the monitor log's current length so only this run's lines are read back.
				long mark = TestProject.MonitorMark();
				main.DoProcessing();

				string log = project.Log();
				Assert.Contains("  exec-output", log);
				Assert.Contains("  batch arg1 in " + m_work, log);
				Assert.DoesNotContain("stdout-of-failed", log);
				Assert.Contains("Application exit with code 3", log);
				Assert.Contains("Process '" + script + "' exit with code 3", TestProject.MonitorLog(mark));
				Assert.Contains("missing-program", log);
				// The folder sync goes both ways: two.txt is copied from B/in into A/in and
				// one.txt into B.
				Assert.Equal("two", File.ReadAllText(Path("A/in/two.txt")));
				Assert.Equal("one", File.ReadAllText(Path("B/one.txt")));
				Assert.Contains("Folder synchronization success", log);
				// The encrypted archive gets an .enc suffix, and no plain .zip is left beside it.
				string[] archives = Directory.GetFiles(m_work, "backup_*.zip.enc");
				Assert.Single(archives);
				// The tokens expand to an eight-digit date and a six-digit time.
				Assert.Matches(@"backup_\d{8}_\d{6}\.zip\.enc$", archives[0]);
				Assert.Empty(Directory.GetFiles(m_work, "*.zip"));
				Assert.Contains("Archive '" + Path("failed.arc") + "' creation error", log);
				// the failed folder leaves the install folder current, for the report and the FTP log
				Assert.Equal(project.Folder, Directory.GetCurrentDirectory());

				string[] mails = smtp.Messages();
				Assert.Single(mails);
				Assert.Contains("X-Envelope-To: a@example.org, b@example.org", mails[0]);
				Assert.Contains("Folder synchronization success", mails[0]);

				// the archive, decrypted with a wrong password and then the right one, and extracted
				string extract = "<CoProfile ProType=\"EXTRACT_ARCHIVE\" ArchiveFilePath=\"{0}\" ArchiveFolderPaths=\"{1};\" ArchiveCrypted=\"true\" ArchivePassword=\"{2}\" DeleteObsoleteFiles=\"true\"/>";
				// Two extract profiles on the same archive: the wrong password logs a decryption
				// error, then the right one extracts.
				project.Write(string.Format(extract, archives[0], Path("out"), "wrong") + string.Format(extract, archives[0], Path("out"), "pw"));
				main.DoProcessing();
				log = project.Log();
				Assert.Contains("decryption error", log);
				// Extracted entries keep their full original path under the out folder, so the
				// root is the out folder followed by the work folder's path.
				string root = Path("out") + m_work;
				Assert.Equal("keep", File.ReadAllText(root + "/data/sub/keep.txt"));
				// The *.tmp mask kept skip.tmp out of the archive.
				Assert.False(File.Exists(root + "/data/skip.tmp"));
				Assert.Empty(Directory.GetFiles(m_work, "backup_*"));
				main.FreeObjects();
			}
		}

		[Fact]
		public void AProgramFillingTheOutputItDoesNotLogStillEnds()
		{
			// The program floods stderr with 200000 bytes before echoing its marker; the run must
			// still end and the marker must reach the log.
			string profile = "<CoProfile ProType=\"EXECUTABLE_PROFILE\" ExecPath=\"/bin/sh\" Args=\"-c &quot;head -c 200000 /dev/zero &gt;&amp;2; echo much-output&quot;\"/>";
			var project = new TestProject(profile);
			CMain main = project.Open();
			// Runs on its own thread so a hang becomes a failed Join after 60 seconds instead of a
			// stuck test.
			var run = new System.Threading.Thread(main.DoProcessing);
			run.Start();
			Assert.True(run.Join(60000), "the program's run did not end");
			Assert.Contains("  much-output", project.Log());
			main.FreeObjects();
		}

		[Fact]
		public void RefusedOrEmptyMailIsNotSent()
		{
			using (var smtp = TestServer.Smtp())
			{
				string echo = "<CoProfile ProType=\"EXECUTABLE_PROFILE\" ExecPath=\"/bin/echo\" Args=\"x\"/>";
				var project = new TestProject(echo + Mail(smtp, "wrong", true));
				CMain main = project.Open();
				main.DoProcessing();
				Assert.Empty(smtp.Messages());
				// 535 is the SMTP reply for failed authentication, and the refusal is written to
				// the project log.
				Assert.Contains("535", project.Log());
				main.FreeObjects();

				// without events and SendEmpty no mail goes
				main = new TestProject(echo + Mail(smtp, TestServer.Password, false)).Open();
				main.DoProcessing();
				Assert.Empty(smtp.Messages());
				main.FreeObjects();
			}
		}

		[Fact]
		public void ProjectLogFollowsTheReportSettingsRotatesAndCleans()
		{
			// The first argument is the document body, which turns error messages off; the second
			// is CoDoc attributes that rotate the log after 7 days and clean old logs after 30.
			var project = new TestProject("<CoReportLog ReportErrors=\"false\"/>",
				"LogRotation=\"true\" LogRotationInterval=\"7\" LogCleaning=\"true\" LogCleaningInterval=\"30\"");
			CMain main = project.Open();
			// GetLog returns the process-wide log that TestProject reset, so these lines go to
			// this project's log.
			CLog.GetLog().WriteLine("an action", CMsgType.ReportActions);
			CLog.GetLog().WriteLine("an error", CMsgType.ReportErrors);
			Assert.Contains("an action", project.Log());
			Assert.DoesNotContain("an error", project.Log());

			DateTime old = DateTime.Now.AddDays(-10);
			// A file named like a rotated log and dated 100 days back is past the 30-day cleaning
			// interval.
			string stale = System.IO.Path.Combine(project.Folder, "20200101FTPSync.log");
			File.WriteAllText(stale, "stale");
			File.SetLastWriteTime(stale, DateTime.Now.AddDays(-100));
			// A log last written 10 days ago exceeds the 7-day rotation, so the next run moves it
			// to a file named with that date followed by FTPSync.log.
			File.SetLastWriteTime(project.LogPath, old);
			main.DoProcessing();
			string rotated = System.IO.Path.Combine(project.Folder, old.ToString("yyyyMMdd") + "FTPSync.log");
			Assert.Contains("an action", File.ReadAllText(rotated));
			Assert.DoesNotContain("an action", project.Log());
			Assert.False(File.Exists(stale));
			main.FreeObjects();
		}
	}
}
