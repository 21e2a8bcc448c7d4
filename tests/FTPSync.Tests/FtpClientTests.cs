/*
 * Drives the CoFTPS client against a local FTP server from TestServer. Login sets host, port,
 * timeout and transfer mode, optionally routes the Log event into a list, and logs in with the
 * test account. List runs list with "-a" and turns each entry from GetAt into the service's
 * FileData keyed by name, and the tests read names, sizes, folder flags and UTC times from those
 * FileData objects. The tests cover listing, changing folders, uploads and downloads with progress
 * events and kept times, deletes, and a refused login.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FTPSLib;
using Xunit;

namespace FTPSync.Tests
{
	public class FtpClientTests
	{
		/// <summary>
		/// A fixed UTC time is set on files so that listed and transferred times can be compared
		/// exactly.
		/// </summary>
		static readonly DateTime Stamp = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc);

		static CoFTPS Login(TestServer server, List<string> log = null, ftpmode mode = ftpmode.passive)
		{
			CoFTPS ftp = new CoFTPSClass();
			if (log != null)
				ftp.Log += log.Add;
			ftp.Host = "127.0.0.1";
			ftp.Port = server.Port;
			ftp.TimeOut = 20;
			ftp.ftpmode = mode;
			ftp.login(TestServer.User, TestServer.Password);
			return ftp;
		}

		// name -> the entry as the service's FileData reads it
		static Dictionary<string, FTPSyncSrv.FileData> List(CoFTPS ftp)
		{
			var entries = new Dictionary<string, FTPSyncSrv.FileData>();
			ftp.list("-a");
			for (int i = 0; i < ftp.Count; i++)
			{
				var data = new FTPSyncSrv.FileData(ftp.GetAt(i));
				// A later entry with the same name overwrites the earlier one in the dictionary.
				entries[data.m_fileName] = data;
			}
			return entries;
		}

		[Fact]
		public void ListingGivesNamesSizesFolderFlagsAndUtcTimes()
		{
			using (var server = TestServer.Ftp())
			{
				string file = Path.Combine(server.Folder, "a.txt");
				File.WriteAllText(file, "hello");
				File.SetLastWriteTimeUtc(file, Stamp);
				Directory.CreateDirectory(Path.Combine(server.Folder, "sub"));
				var log = new List<string>();
				CoFTPS ftp = Login(server, log);

				var entries = List(ftp);
				// A count of 2 shows that no entries besides a.txt and sub, such as . or .., reach
				// the dictionary.
				Assert.Equal(2, entries.Count);
				Assert.Equal(5, entries["a.txt"].m_length);
				Assert.False(entries["a.txt"].m_dir);
				// The listed time comes back as the exact UTC stamp, with no shift to local time.
				Assert.Equal(Stamp, entries["a.txt"].m_dt);
				Assert.True(entries["sub"].m_dir);
				Assert.Contains(log, l => l.Contains("USER " + TestServer.User));
				Assert.Contains(log, l => l.Contains("230"));
				Assert.DoesNotContain(log, l => l.StartsWith("Status:"));
				ftp.close();
			}
		}

		[Fact]
		public void CdFollowsNamesParentsAndDoubleSlashPaths()
		{
			using (var server = TestServer.Ftp())
			{
				Directory.CreateDirectory(Path.Combine(server.Folder, "sub", "deep"));
				File.WriteAllText(Path.Combine(server.Folder, "sub", "deep", "x"), "x");
				CoFTPS ftp = Login(server);

				ftp.cd("sub");
				Assert.Equal("/sub", ftp.pwd());
				Assert.True(List(ftp)["deep"].m_dir);
				ftp.cd("..");
				Assert.Equal("/", ftp.pwd());
				// Doubled slashes are collapsed, and the leading slash makes the path resolve from
				// the root.
				ftp.cd("//sub//deep");
				Assert.Equal("/sub/deep", ftp.pwd());
				Assert.Contains("x", List(ftp).Keys);
				// Changing into a folder that does not exist throws instead of being ignored.
				Assert.ThrowsAny<Exception>(() => ftp.cd("missing"));
				ftp.close();
			}
		}

		[Fact]
		public void TransfersKeepTimesAndDeletesReachTheServer()
		{
			using (var server = TestServer.Ftp())
			{
				string local = TestServer.NewFolder("ftp-local");
				string src = Path.Combine(local, "up.bin");
				File.WriteAllBytes(src, new byte[300000]);
				File.SetLastWriteTimeUtc(src, Stamp);
				var sent = new List<short>();
				var rcvd = new List<short>();
				var log = new List<string>();
				// Active mode is used here, which the PRT check on the command log below relies
				// on.
				CoFTPS ftp = Login(server, log, ftpmode.active);
				ftp.OnSend += sent.Add;
				ftp.OnRcv += rcvd.Add;

				// A single mkdir creates both the missing parent and the inner folder, from a path
				// with a doubled leading slash.
				ftp.mkdir("//dir/inner");
				Assert.True(Directory.Exists(Path.Combine(server.Folder, "dir", "inner")));
				ftp.upload(src, "//dir/up.bin");
				string onServer = Path.Combine(server.Folder, "dir", "up.bin");
				Assert.Equal(300000, new FileInfo(onServer).Length);
				// The upload carries the local modification time over to the server copy.
				Assert.Equal(Stamp, File.GetLastWriteTimeUtc(onServer));
				// Progress arrives as short values through OnSend, and the last one must be 100.
				Assert.Equal(100, sent[sent.Count - 1]);
				Assert.Contains(log, l => l.StartsWith("Command:") && l.Contains("PRT"));

				// Three days before Stamp, so the downloaded file's time cannot pass merely by
				// matching the upload's time.
				DateTime serverTime = Stamp.AddDays(-3);
				File.WriteAllText(Path.Combine(server.Folder, "down.txt"), "data");
				File.SetLastWriteTimeUtc(Path.Combine(server.Folder, "down.txt"), serverTime);
				string dst = Path.Combine(local, "down.txt");
				ftp.download("/down.txt", dst);
				Assert.Equal("data", File.ReadAllText(dst));
				Assert.Equal(serverTime, File.GetLastWriteTimeUtc(dst));
				Assert.Equal(100, rcvd[rcvd.Count - 1]);
				// FluentFTP reports nothing for an empty file; the client still ends on 100
				File.WriteAllText(Path.Combine(server.Folder, "empty"), "");
				rcvd.Clear();
				ftp.download("/empty", Path.Combine(local, "empty"));
				Assert.Equal(new short[] { 100 }, rcvd);

				ftp.rm("//dir/up.bin");
				Assert.False(File.Exists(onServer));
				// dir still holds the empty inner folder, so rmdir removes a folder together with
				// its empty subfolder.
				ftp.rmdir("/dir");
				Assert.False(Directory.Exists(Path.Combine(server.Folder, "dir")));
				Assert.ThrowsAny<Exception>(() => ftp.rm("/gone.txt"));
				Assert.ThrowsAny<Exception>(() => ftp.download("/gone.txt", dst));
				// A folder cannot be made beneath a file, so this mkdir fails.
				Assert.ThrowsAny<Exception>(() => ftp.mkdir("/down.txt/x"));
				ftp.close();
			}
		}

		[Fact]
		public void WrongPasswordThrows()
		{
			using (var server = TestServer.Ftp())
			{
				// Built by hand instead of through Login, so the failing login itself can be
				// asserted.
				CoFTPS ftp = new CoFTPSClass();
				ftp.Host = "127.0.0.1";
				ftp.Port = server.Port;
				Assert.ThrowsAny<Exception>(() => ftp.login(TestServer.User, "wrong"));
			}
		}
	}
}
