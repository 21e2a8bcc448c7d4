using System;
using System.IO;
using System.Reflection;
using System.Threading;
using FTPSyncSrv;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FTPSync.Tests
{
	/// <summary>
	/// A project for the service as an install would give it: a folder holding template.mht, the
	/// project document and its log, named by Install_Dir and DocPath in a registry of its own.
	/// </summary>
	public sealed class TestProject
	{
		public string Folder { get; private set; }
		public string DocPath { get { return Path.Combine(Folder, "project.xml"); } }
		public string LogPath { get { return Path.Combine(Folder, "FTPSync.log"); } }
		public static readonly string MonitorLogPath = Path.Combine(Path.GetTempPath(), "FtpSyncMonitor.log");

		static TestProject()
		{
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", TestServer.NewFolder("registry"));
		}

		public TestProject(string body, string attributes = "")
		{
			Folder = TestServer.NewFolder("project");
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "template.mht"), Path.Combine(Folder, "template.mht"));
			Write(body, attributes);
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\BELDEREN\FTPSync"))
			{
				key.SetValue("Install_Dir", Folder);
				key.SetValue("DocPath", DocPath);
			}
			// CLog keeps its first instance for the process, as the service has one project
			typeof(CLog).GetField("log", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		}

		public void Write(string body, string attributes = "")
		{
			File.WriteAllText(DocPath, string.Format("<CoDoc LogPath=\"{0}\" {1}>{2}</CoDoc>", LogPath, attributes, body));
		}

		public static string FtpServer(TestServer ftp)
		{
			return string.Format("<CoServer Host=\"127.0.0.1\" Port=\"{0}\" User=\"{1}\" Password=\"{2}\"/>", ftp.Port, TestServer.User, TestServer.Password);
		}

		public static string FtpProfile(string local, string attributes = "", string masks = "")
		{
			return string.Format("<CoProfile ProType=\"FTP_PROFILE\" HostName=\"127.0.0.1\" FtpPath=\"/\" path=\"{0}\" DbFilePath=\"{1}.db\" {2}>{3}</CoProfile>",
				local, Guid.NewGuid().ToString("N"), attributes, masks);
		}

		/// <summary>A CMain with its objects made, as RunLoop makes it.</summary>
		internal CMain Open()
		{
			CMain main = new CMain();
			Assert.True(main.InitObjects());
			return main;
		}

		public string Log()
		{
			return ReadShared(LogPath);
		}

		/// <summary>What the monitor logged since the mark (MonitorMark).</summary>
		public static string MonitorLog(long mark)
		{
			return ReadShared(MonitorLogPath).Substring((int)mark);
		}

		public static long MonitorMark()
		{
			return File.Exists(MonitorLogPath) ? ReadShared(MonitorLogPath).Length : 0;
		}

		public static string ReadShared(string path)
		{
			using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (var reader = new StreamReader(stream))
			{
				return reader.ReadToEnd();
			}
		}

		public static void WaitFor(Func<bool> condition, int seconds = 20)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!condition())
			{
				Assert.True(DateTime.Now < end, "timed out");
				Thread.Sleep(100);
			}
		}
	}
}
