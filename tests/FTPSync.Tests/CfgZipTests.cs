/*
 * Checks CoDocClass configuration loading and the CoZip and CoCrypt archive classes against real
 * files on disk. SamplePath finds the sample project.xml relative to this source file. The first
 * test reads that sample and checks each profile type, the values profiles leave at their
 * defaults, and the server, mail and report settings. The second test loads the sample and then a
 * tiny file, to show that a reload resets every setting, and then checks which exception each kind
 * of bad file raises. The last two tests build a tree in a TestServer folder, zip it with an
 * exclusion mask, pass it through encryption and decryption, and unpack it, or decrypt with a
 * wrong password.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Xml;
using CfgLib;
using Xunit;
using ZipLib;

namespace FTPSync.Tests
{
	public class CfgZipTests
	{
		/// <summary>
		/// CallerFilePath fills me with this source file's path at compile time, so the result
		/// points into the source tree the tests were built from rather than into the output
		/// folder.
		/// </summary>
		private static string SamplePath([CallerFilePath] string me = "")
		{
			return Path.Combine(Path.GetDirectoryName(me), "..", "..", "FTPSyncSrv", "project.xml");
		}

		[Fact]
		public void SampleProject_LoadsEveryProfileType()
		{
			CoDocClass doc = new CoDocClass();
			doc.Load(SamplePath());

			Assert.Equal(7, doc.CountProfiles);
			// Profile i in the sample holds the PROFILE_TYPE whose numeric value is i, so the 7
			// profiles cover values 0 to 6 in order.
			for (short i = 0; i < doc.CountProfiles; i++)
				Assert.Equal((PROFILE_TYPE)i, doc.GetProfile(i).ProType);
			Assert.True(doc.FtpLog);
			Assert.Equal("*,08:00 Friday,17:30", doc.TimeSchedulerString);

			CoProfile ftp = doc.GetProfile(0);
			Assert.Equal("/tmp/ftpsync/local", ftp.path);
			Assert.Equal(CONFLICT_ACTION.LATEST_CONFLICT, ftp.ConflictAction);
			Assert.True(ftp.UseMasks);
			Assert.Equal("*.tmp", ftp.GetExcludeMask(0).Mask);
			CoServer srv = doc.GetServer(0);
			// The profile names its server only by host, so the first CoServer entry must carry
			// the same host.
			Assert.Equal(ftp.HostName, srv.Host);
			Assert.Equal(2121, srv.Port);
			Assert.Equal(FTP_MODE.FTP_PASSIVE, srv.FtpMode);

			CoProfile arch = doc.GetProfile(5);
			Assert.True(arch.ArchiveCrypted);
			Assert.Equal(1, arch.CountExcludeMasks);
			// Values left out of a profile keep their defaults.
			CoProfile exec = doc.GetProfile(1);
			Assert.True(exec.Enabled && exec.Download && exec.Recurrent);
			Assert.Equal(CONFLICT_ACTION.IGNORE_CONFLICT, exec.ConflictAction);
			Assert.Equal(0, exec.CountExcludeMasks);

			Assert.True(doc.GetReportMail().Enabled);
			CoMail mail = doc.GetMail();
			Assert.Equal(2525, mail.SmtpPort);
			Assert.Equal(2, mail.CountRecipients);
			Assert.Equal("backup@localhost", mail.GetRecipient(1));
		}

		[Fact]
		public void Load_AgainReplacesEverything_AndBadFilesThrow()
		{
			string dir = TestServer.NewFolder("cfg");
			string small = Path.Combine(dir, "small.xml");
			File.WriteAllText(small, "<CoDoc Interval=\"5\"><CoProfile ProType=\"LOCAL_FOLDER\"/></CoDoc>");
			CoDocClass doc = new CoDocClass();
			doc.Load(SamplePath());
			// Loading into the same object again must drop everything from the sample: each
			// setting the small file omits has to fall back to its default instead of keeping the
			// sample's value, as FtpLog going from true to false shows.
			doc.Load(small);

			Assert.Equal(5, doc.Interval);
			Assert.False(doc.FtpLog);
			Assert.Equal(30, doc.FtpTimeOut);
			Assert.Equal("FTPSync.log", doc.LogPath);
			Assert.Equal(7, doc.LogRotationInterval);
			Assert.Equal(1, doc.CountProfiles);
			// The small file has no CoServer elements and no mail block, so the server count and
			// the recipient count drop to zero.
			Assert.Equal(0, doc.CountServers);
			Assert.Equal(0, doc.GetMail().CountRecipients);
			Assert.False(doc.GetReportMail().Enabled);
			Assert.True(doc.GetReportLog().ReportErrors);

			File.WriteAllText(small, "<CoDoc><CoProfile ProType=\"NO_SUCH\"/></CoDoc>");
			// An unknown ProType name is rejected with ArgumentException, while unclosed XML and a
			// root element other than CoDoc both raise XmlException.
			Assert.Throws<ArgumentException>(() => doc.Load(small));
			File.WriteAllText(small, "<CoDoc Interval=\"5\">");
			Assert.Throws<XmlException>(() => doc.Load(small));
			File.WriteAllText(small, "<Other/>");
			Assert.Throws<XmlException>(() => doc.Load(small));
			// A missing path surfaces as FileNotFoundException rather than being read as an empty
			// project.
			Assert.Throws<FileNotFoundException>(() => doc.Load(Path.Combine(dir, "none.xml")));
		}

		[Fact]
		public void Archive_ZipEncryptDecryptUnzip_GivesTreeWithoutExcluded()
		{
			string root = TestServer.NewFolder("zip");
			Directory.CreateDirectory(Path.Combine(root, "data", "sub"));
			Directory.CreateDirectory(Path.Combine(root, "data", "empty"));
			File.WriteAllText(Path.Combine(root, "data", "a.txt"), "alpha");
			File.WriteAllBytes(Path.Combine(root, "data", "sub", "b.bin"), new byte[] { 0, 1, 2, 255 });
			File.WriteAllText(Path.Combine(root, "data", "skip.TMP"), "x");
			File.WriteAllText(Path.Combine(root, "data", "sub", "c.tmp"), "x");
			string zipPath = Path.Combine(root, "out.zip");

			// As CArchive does: entries named relative to the current folder.
			string saved = Directory.GetCurrentDirectory();
			CoZip zip = new CoZipClass();
			try
			{
				// The current folder is switched so that AddFile("data") stores entries under
				// data/, and the finally block restores it because the current folder is shared by
				// the whole process.
				Directory.SetCurrentDirectory(root);
				zip.OpenZip(zipPath);
				// The mask is registered before AddFile walks the folder, and skip.TMP being
				// excluded as well as sub/c.tmp shows that matching ignores case.
				zip.AddExclMask("*.tmp");
				zip.AddFile("data");
				zip.CloseZip();
			}
			finally
			{
				Directory.SetCurrentDirectory(saved);
			}

			CoCrypt crypt = new CoCryptClass();
			crypt.Password = "pw";
			crypt.Encrypt(zipPath, zipPath + ".enc");
			crypt.Decrypt(zipPath + ".enc", zipPath + ".dec");
			// Decrypting the encrypted copy with the same password must give back the zip byte for
			// byte.
			Assert.Equal(File.ReadAllBytes(zipPath), File.ReadAllBytes(zipPath + ".dec"));

			string dest = Path.Combine(root, "extract");
			zip.Unzip(zipPath + ".dec", dest);
			Assert.Equal("alpha", File.ReadAllText(Path.Combine(dest, "data", "a.txt")));
			Assert.Equal(new byte[] { 0, 1, 2, 255 }, File.ReadAllBytes(Path.Combine(dest, "data", "sub", "b.bin")));
			// The empty folder survives the round trip, and a total of 2 files (a.txt and b.bin)
			// shows that both .tmp files were left out at every depth.
			Assert.True(Directory.Exists(Path.Combine(dest, "data", "empty")));
			Assert.Equal(2, Directory.GetFiles(dest, "*", SearchOption.AllDirectories).Length);
		}

		[Fact]
		public void Decrypt_WrongPasswordOrForeignFile_Throws()
		{
			string root = TestServer.NewFolder("crypt");
			string plain = Path.Combine(root, "plain.bin");
			File.WriteAllBytes(plain, new byte[1000]);
			CoCrypt crypt = new CoCryptClass();
			crypt.Password = "right";
			crypt.Encrypt(plain, plain + ".enc");

			crypt.Password = "wrong";
			// A wrong password must fail with CryptographicException and leave no partial output
			// file behind.
			Assert.Throws<CryptographicException>(() => crypt.Decrypt(plain + ".enc", plain + ".dec"));
			Assert.False(File.Exists(plain + ".dec"));
			crypt.Password = "right";
			// Decrypting a file that Encrypt never produced also throws, so input that is not in
			// the encrypted format is rejected.
			Assert.Throws<CryptographicException>(() => crypt.Decrypt(plain, plain + ".dec"));
		}
	}
}
