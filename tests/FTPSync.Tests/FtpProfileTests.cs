/*
 * Runs whole FTP synchronisation profiles end to end through CMain.DoProcessing and checks both
 * sides afterwards. Each test gets its own local folder and a fresh FTP server, builds project XML
 * with TestProject from a server entry and a profile, opens it into a CMain, runs one or more
 * passes, and finishes with FreeObjects. The constructor turns trial mode off before any of this
 * runs. Put and Get write and read files by relative name, and Get returns null for a missing file
 * so that absence can be asserted.
 */
using System;
using System.IO;
using FTPSyncSrv;
using Xunit;

namespace FTPSync.Tests
{
	/// <summary>
	/// An FTP profile run by CMain.DoProcessing against pyftpdlib, behind the trial check.
	/// </summary>
	public class FtpProfileTests
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so every test gets its own local folder.
		/// </summary>
		private readonly string m_local = TestServer.NewFolder("local");

		public FtpProfileTests()
		{
			ResLib.CoResolverClass.SetTrial(false);
		}

		private static void Put(string folder, string name, string text)
		{
			string path = Path.Combine(folder, name);
			// Parent folders are created first so names such as sub/b.txt can be written.
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
		}

		private static string Get(string folder, string name)
		{
			string path = Path.Combine(folder, name);
			return File.Exists(path) ? File.ReadAllText(path) : null;
		}

		[Fact]
		public void FirstRunCrossesBothWaysSecondResolvesNothingThenAChangeGoesAcross()
		{
			using (var ftp = TestServer.Ftp())
			{
				Put(m_local, "a.txt", "local a");
				Put(m_local, "sub/b.txt", "local b");
				Put(ftp.Folder, "c.txt", "ftp c");
				Put(ftp.Folder, "remote/d.txt", "ftp d");
				// FtpLog="true" turns on the FTP log whose rotation and contents are checked after
				// the run.
				var project = new TestProject(TestProject.FtpServer(ftp) + TestProject.FtpProfile(m_local), "FtpLog=\"true\"");
				// an FTP log past 1 MB is zipped before the run
				File.WriteAllText(Path.Combine(project.Folder, "ftp.log"), new string('x', 1100 * 1024));
				CMain main = project.Open();
				// Taking a mark first means MonitorLog(mark) returns only what was written from
				// this point on.
				long mark = TestProject.MonitorMark();

				main.DoProcessing();
				Assert.Equal("local b", Get(ftp.Folder, "sub/b.txt"));
				Assert.Equal("local a", Get(ftp.Folder, "a.txt"));
				Assert.Equal("ftp d", Get(m_local, "remote/d.txt"));
				Assert.Equal("ftp c", Get(m_local, "c.txt"));
				string monitor = TestProject.MonitorLog(mark);
				Assert.Contains("modified items resolved. Start transfers.", monitor);
				Assert.Contains("Upload: 127.0.0.1/sub/b.txt", monitor);
				Assert.Contains("Files Downloaded: 2; Uploaded: 2; Deleted: 0.", monitor);
				Assert.Contains("Upload: " + Path.Combine(m_local, "a.txt") + " --> 127.0.0.1", project.Log());
				string report = File.ReadAllText(Path.Combine(project.Folder, "report.mht"));
				// In the report, the server URL comes before the path of the downloaded file.
				Assert.True(report.IndexOf("ftp://127.0.0.1/") < report.IndexOf(Path.Combine(m_local, "remote", "d.txt")));
				// The oversized ftp.log was zipped into one ftp2*.zip archive, and the log that
				// remains holds this run's USER command.
				Assert.Single(Directory.GetFiles(project.Folder, "ftp2*.zip"));
				Assert.Contains("USER tester", File.ReadAllText(Path.Combine(project.Folder, "ftp.log")));

				mark = TestProject.MonitorMark();
				main.DoProcessing();
				// A second pass with nothing changed must find no modified items.
				Assert.Contains("0 modified items resolved.", TestProject.MonitorLog(mark));

				Put(m_local, "a.txt", "local a, changed");
				// The time is moved a minute ahead so the local copy is newer than the server's
				// and is uploaded on the third pass.
				File.SetLastWriteTime(Path.Combine(m_local, "a.txt"), DateTime.Now.AddMinutes(1));
				main.DoProcessing();
				Assert.Equal("local a, changed", Get(ftp.Folder, "a.txt"));
				main.FreeObjects();
			}
		}

		[Fact]
		public void DeletedOnOneSideIsDeletedOnTheOtherAndMaskedFilesStay()
		{
			using (var ftp = TestServer.Ftp())
			{
				Put(m_local, "x.txt", "x");
				Put(ftp.Folder, "y.txt", "y");
				// Both delete-obsolete flags are on and *.tmp is excluded, so deletions propagate
				// both ways and keep.tmp must be skipped.
				string profile = TestProject.FtpProfile(m_local, "DeleteObsoleteFiles=\"true\" DelFtpObsoleteFiles=\"true\" UseMasks=\"true\"", "<CoMaskItem Mask=\"*.tmp\"/>");
				var project = new TestProject(TestProject.FtpServer(ftp) + profile);
				CMain main = project.Open();
				// The first pass copies x.txt to the server and y.txt to the local folder.
				main.DoProcessing();
				Assert.Equal("x", Get(ftp.Folder, "x.txt"));

				File.Delete(Path.Combine(m_local, "x.txt"));
				File.Delete(Path.Combine(ftp.Folder, "y.txt"));
				Put(m_local, "keep.tmp", "masked");
				// x.txt is now gone locally and y.txt is gone on the server, so this pass removes
				// each from the other side.
				main.DoProcessing();
				Assert.Null(Get(ftp.Folder, "x.txt"));
				Assert.Null(Get(m_local, "y.txt"));
				Assert.Contains("Delete FTP obsolete: " + Path.Combine(m_local, "x.txt"), project.Log());
				Assert.Contains("Delete obsolete: " + Path.Combine(m_local, "y.txt"), project.Log());
				Assert.Contains("Operation ignored, file matches an exclusion mask: " + Path.Combine(m_local, "keep.tmp") + " -->", project.Log());
				Assert.Null(Get(ftp.Folder, "keep.tmp"));
				Assert.Equal("masked", Get(m_local, "keep.tmp"));
				main.FreeObjects();
			}
		}

		[Fact]
		public void AProfileWhoseHostHasNoServerIsNotRunOnAnother()
		{
			using (var ftp = TestServer.Ftp())
			{
				Put(m_local, "a.txt", "local a");
				// With its host replaced, the profile matches no CoServer entry, and the one
				// configured server must not be used in its place.
				string profile = TestProject.FtpProfile(m_local).Replace("127.0.0.1", "ftp.example.org");
				CMain main = new TestProject(TestProject.FtpServer(ftp) + profile).Open();
				main.DoProcessing();
				Assert.Null(Get(ftp.Folder, "a.txt"));
				main.FreeObjects();
			}
		}

		[Fact]
		public void NoSyncWithDelSourceFilesMovesFilesOneWay()
		{
			using (var ftp = TestServer.Ftp())
			{
				Put(m_local, "out/m.txt", "moved");
				Put(ftp.Folder, "stays.txt", "ftp only");
				// NoSync with DelSourceFiles and downloads off: local files are uploaded and then
				// removed locally, and files that exist only on the server are not fetched.
				string profile = TestProject.FtpProfile(m_local, "NoSync=\"true\" DelSourceFiles=\"true\" Download=\"false\"");
				var project = new TestProject(TestProject.FtpServer(ftp) + profile);
				CMain main = project.Open();
				main.DoProcessing();
				Assert.Equal("moved", Get(ftp.Folder, "out/m.txt"));
				Assert.Null(Get(m_local, "out/m.txt"));
				Assert.Null(Get(m_local, "stays.txt"));
				Assert.Equal("ftp only", Get(ftp.Folder, "stays.txt"));
				main.FreeObjects();
			}
		}
	}
}
