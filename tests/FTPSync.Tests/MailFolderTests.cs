/*
 * Tests two objects: a mailer that sends a report through a local SMTP test server, and a folder
 * object that synchronizes two local directories both ways. The mailer test builds senders with
 * NewMailer, sends once to two recipients and reads back the files the server wrote. A second
 * sender with a bad password must throw without adding a message. The folder tests stamp each
 * file's write time with Write, run Synchronize (which turns every Log event into a list entry)
 * and check both sides, that a second run logs nothing, and that a missing folder throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ATLMailerLib;
using foldersyncLib;
using Xunit;

namespace FTPSync.Tests
{
	public class MailFolderTests
	{
		/// <summary>
		/// Points a mailer at the test server's loopback port with the shared test user and the
		/// given password, so one test can build both an accepted and a refused sender.
		/// </summary>
		private static CoMailerClass NewMailer(TestServer smtp, string password)
		{
			CoMailerClass mail = new CoMailerClass();
			mail.From = "ftpsync@example.com";
			mail.SMTPServer = "127.0.0.1";
			mail.SMTPPort = smtp.Port;
			mail.UserLogin = TestServer.User;
			mail.UserPassword = password;
			mail.Subject = "FTPSync report";
			mail.MessageText = "Profile one done\n";
			return mail;
		}

		[Fact]
		public void Mailer_SendsTextToEveryRecipient_WrongPasswordThrows()
		{
			using (TestServer smtp = TestServer.Smtp())
			{
				CoMailerClass mail = NewMailer(smtp, TestServer.Password);
				int sent = 0;
				// Counts OnSend events; the assertion below expects one event for the whole send,
				// not one per recipient.
				mail.OnSend += () => sent++;
				mail.AddRecipient("old@example.com");
				// The service reuses the mailer and clears the previous run's recipients.
				mail.RemoveAllRecipients();
				mail.AddRecipient("a@example.com");
				mail.AddRecipient("b@example.com");
				mail.Send();

				Assert.Equal(1, sent);
				string[] messages = smtp.Messages();
				Assert.Single(messages);
				Assert.Contains("X-Envelope-From: ftpsync@example.com", messages[0]);
				// Both recipients share one envelope line in the order they were added, and the
				// trailing CRLF pins that nothing follows the second, so the removed recipient is
				// not on it.
				Assert.Contains("X-Envelope-To: a@example.com, b@example.com\r\n", messages[0]);
				Assert.Contains("Subject: FTPSync report", messages[0]);
				Assert.Contains("Profile one done", messages[0]);

				CoMailerClass wrong = NewMailer(smtp, "wrong");
				wrong.AddRecipient("a@example.com");
				// The refused login throws, and the message count staying at one shows nothing
				// reached the server.
				Assert.ThrowsAny<Exception>(() => wrong.Send());
				Assert.Single(smtp.Messages());
			}
		}

		/// <summary>
		/// Creates the parent folders, then sets the write time after writing, because writing
		/// stamps the current time and the sync decides by these times.
		/// </summary>
		private static void Write(string path, string text, DateTime time)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			File.SetLastWriteTime(path, time);
		}

		private static List<string> Synchronize(string first, string second)
		{
			List<string> log = new List<string>();
			CoFolderClass folder = new CoFolderClass();
			// Each Log message becomes one list entry, so the list's count is the number of logged
			// actions.
			folder.Log += new _ICoFolderEvents_LogEventHandler(log.Add);
			// Both paths are quoted inside one argument string because the folder names contain
			// spaces.
			folder.Synchronize(string.Format("\"{0}\" \"{1}\"", first, second));
			return log;
		}

		[Fact]
		public void Folders_SyncBothWaysNewerOverOlder_SecondRunCopiesNothing()
		{
			string a = TestServer.NewFolder("sync a");
			string b = TestServer.NewFolder("sync b");
			// Old is two days back and newer one day back, so in each pair with differing times
			// the newer copy must win.
			DateTime old = DateTime.Now.AddDays(-2), newer = DateTime.Now.AddDays(-1);
			Write(Path.Combine(a, "only-a.txt"), "A", old);
			Write(Path.Combine(a, "sub", "deep", "only-a-sub.txt"), "AS", old);
			Write(Path.Combine(b, "only-b.txt"), "B", old);
			Write(Path.Combine(b, "sub", "only-b-sub.txt"), "BS", old);
			Write(Path.Combine(a, "a-newer.txt"), "new a", newer);
			Write(Path.Combine(b, "a-newer.txt"), "old b", old);
			Write(Path.Combine(a, "sub", "b-newer.txt"), "old a", old);
			Write(Path.Combine(b, "sub", "b-newer.txt"), "new b", newer);
			Write(Path.Combine(a, "same.txt"), "same a", old);
			Write(Path.Combine(b, "same.txt"), "same b", old);

			List<string> log = Synchronize(a, b);

			// Six copies: the four one-sided files plus a-newer and b-newer; same.txt has equal
			// times on both sides and logs nothing.
			Assert.Equal(6, log.Count);
			// The nested file from the first folder arrives under the second with its sub and deep
			// folders created.
			Assert.Contains(log, m => m.Contains(Path.Combine(a, "sub", "deep", "only-a-sub.txt"))
				&& m.Contains(Path.Combine(b, "sub", "deep", "only-a-sub.txt")));
			foreach (string side in new[] { a, b })
			{
				Assert.Equal("A", File.ReadAllText(Path.Combine(side, "only-a.txt")));
				Assert.Equal("AS", File.ReadAllText(Path.Combine(side, "sub", "deep", "only-a-sub.txt")));
				Assert.Equal("B", File.ReadAllText(Path.Combine(side, "only-b.txt")));
				Assert.Equal("BS", File.ReadAllText(Path.Combine(side, "sub", "only-b-sub.txt")));
				Assert.Equal("new a", File.ReadAllText(Path.Combine(side, "a-newer.txt")));
				Assert.Equal("new b", File.ReadAllText(Path.Combine(side, "sub", "b-newer.txt")));
			}
			// Equal times are left alone.
			Assert.Equal("same b", File.ReadAllText(Path.Combine(b, "same.txt")));

			// After the first run every pair matches, so the second run logs nothing.
			Assert.Empty(Synchronize(a, b));
		}

		[Fact]
		public void Folders_MissingFolderThrows()
		{
			string a = TestServer.NewFolder("sync a");
			// The second path does not exist.
			Assert.ThrowsAny<Exception>(() => Synchronize(a, Path.Combine(a, "missing")));
		}
	}
}
