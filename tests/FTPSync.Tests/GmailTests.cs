/*
 * Tests the gmail tool in two ways: by running gmail.exe under mono against a local SMTP server
 * from TestServer, and by calling Gmail.SetParams directly. RunGmail quotes each argument,
 * collects standard output line by line, waits up to 60 seconds and kills a process that hangs,
 * then returns the exit code. The delivery tests parse the captured raw message with MimeKit to
 * check the envelope, the encoded subject, the multipart structure, boundaries, encodings and the
 * attachment. The failure tests check exit code 1 and the printed messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;
using Xunit;

namespace FTPSync.Tests
{
	/// <summary>The gmail tool over the LumiSoft.Net stand-in, against the SMTP stand-in.</summary>
	public class GmailTests
	{
		// Runs gmail.exe under mono; returns the exit code and sets output to what it printed.
		private static int RunGmail(out string output, params string[] args)
		{
			// The copy beside the tests, not the shadow copy xunit loads.
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gmail.exe");
			// Each argument is wrapped in double quotes, with inner quotes escaped as \", so a
			// value holding spaces or quotes reaches gmail as one argument; for example,
			// subject="Grüße S" is passed as "subject=\"Grüße S\"".
			string line = "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
			// The mono path is fixed, so these runs need mono installed at /usr/bin/mono.
			var info = new ProcessStartInfo("/usr/bin/mono", line)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			var text = new StringBuilder();
			using (Process process = Process.Start(info))
			{
				// Output lines arrive on another thread, so the builder is locked for each append
				// and for the final read.
				process.OutputDataReceived += (s, e) => { lock (text) text.AppendLine(e.Data); };
				process.BeginOutputReadLine();
				// After a timeout the process is killed; the following WaitForExit without a limit
				// also waits for the asynchronous output to drain before output is read.
				bool exited = process.WaitForExit(60000);
				if (!exited)
					process.Kill();
				process.WaitForExit();
				lock (text) output = text.ToString();
				// Asserted only after output has been captured, so a hang reports whatever gmail
				// printed.
				Assert.True(exited, "gmail did not finish: " + output);
				return process.ExitCode;
			}
		}

		/// <summary>
		/// Two recipient forms: semicolons without spaces, and semicolons with spaces plus a
		/// trailing one; both must give the same two addresses, over plain and SSL connections.
		/// </summary>
		[Theory]
		[InlineData(false, "b@example.org;c@example.org")]
		[InlineData(true, "b@example.org; c@example.org;")]
		public void Send_DeliversOneMessageWithPartsAndAttachmentToAllRecipients(bool tls, string to)
		{
			using (var server = TestServer.Smtp(tls))
			{
				string file = Path.Combine(TestServer.NewFolder("gmail"), "report.txt");
				File.WriteAllText(file, "attached text");
				string output;
				// "text=a=b" splits at the first '=' only; the quotes around the subject are stripped.
				int code = RunGmail(out output, "from=a@example.org", "to=" + to,
					"subject=\"Grüße S\"", "text=a=b", "html=<b>H</b>", "atachment=" + file, "smtp=127.0.0.1",
					"port=" + server.Port, "ssl=" + tls.ToString().ToLower(), "user=" + TestServer.User,
					"password=" + TestServer.Password);

				Assert.True(code == 0, output);
				Assert.Contains("Message was delivered OK", output);
				// Exactly one message must reach the server even though there are two recipients.
				string raw = Assert.Single(server.Messages());
				// The raw text starts with the envelope lines the server records, so this checks
				// the SMTP sender and recipients taken from from= and to=.
				Assert.StartsWith("X-Envelope-From: a@example.org\r\nX-Envelope-To: b@example.org, c@example.org\r\n", raw);
				// The non-ASCII subject must appear as a UTF-8 Q encoded-word, with the space
				// written as an underscore.
				Assert.Contains("Subject: =?utf-8?Q?Gr=C3=BC=C3=9Fe_S?=", raw);

				MimeMessage message = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(raw)));
				Assert.Equal("Grüße S", message.Subject);
				Assert.Equal(new[] { "b@example.org", "c@example.org" }, message.To.Mailboxes.Select(m => m.Address));
				var mixed = Assert.IsAssignableFrom<Multipart>(message.Body);
				Assert.Equal("multipart/mixed", mixed.ContentType.MimeType);
				Assert.Equal(2, mixed.Count);
				// gmail's boundaries (GUIDs with '.') are the ones used.
				const string guid = @"^[0-9a-f]{8}(\.[0-9a-f]{4}){3}\.[0-9a-f]{12}$";
				Assert.Matches(guid, mixed.Boundary);
				var alternative = Assert.IsAssignableFrom<Multipart>(mixed[0]);
				Assert.Equal("multipart/alternative", alternative.ContentType.MimeType);
				Assert.Matches(guid, alternative.Boundary);
				var texts = alternative.Cast<TextPart>().ToArray();
				Assert.Equal(new[] { "text/plain", "text/html" }, texts.Select(t => t.ContentType.MimeType));
				Assert.All(texts, t => Assert.Equal(ContentEncoding.QuotedPrintable, t.ContentTransferEncoding));
				Assert.All(texts, t => Assert.Equal("utf-8", t.ContentType.Charset));
				Assert.Equal("a=b", texts[0].Text);
				Assert.Equal("<b>H</b>", texts[1].Text);
				var attachment = Assert.IsAssignableFrom<MimePart>(mixed[1]);
				Assert.True(attachment.IsAttachment);
				Assert.Equal("report.txt", attachment.FileName);
				var content = new MemoryStream();
				// DecodeTo undoes the transfer encoding, so the bytes can be compared with the
				// file's original text.
				attachment.Content.DecodeTo(content);
				Assert.Equal("attached text", Encoding.UTF8.GetString(content.ToArray()));
			}
		}

		[Fact]
		public void Send_RefusedLoginOrNoServer_ReportsFailure()
		{
			// The port number is kept after the server is disposed, so the second run targets a
			// port whose server has been shut down.
			int closedPort;
			string output;
			using (var server = TestServer.Smtp())
			{
				closedPort = server.Port;
				int code = RunGmail(out output, "from=a@example.org", "to=b@example.org", "text=T", "smtp=127.0.0.1",
					"port=" + server.Port, "ssl=false", "user=" + TestServer.User, "password=wrong");
				// A refused login gives exit code 1, and nothing is delivered.
				Assert.Equal(1, code);
				Assert.Contains("Delivering Failure", output);
				Assert.Empty(server.Messages());
			}

			// With no server on the port, connecting fails, and gmail reports the same failure
			// with the same exit code.
			Assert.Equal(1, RunGmail(out output, "to=b@example.org", "smtp=127.0.0.1", "port=" + closedPort, "ssl=false",
				"user=a@example.org", "password=x"));
			Assert.Contains("Delivering Failure", output);
		}

		[Fact]
		public void Arguments_BadValuesPrintedAndIgnored_EmptyKeepsDefault_RepeatedNameFails()
		{
			var gmail = new gmail.Gmail();
			TextWriter saved = Console.Out;
			var printed = new StringWriter();
			Console.SetOut(printed);
			try
			{
				gmail.SetParams(new Dictionary<string, string>
				{
					{ "port", "abc" }, { "ssl", "false" }, { "smtp", "" }, { "atachment", "f.txt" }, { "Subject", "S" },
				});
			}
			finally
			{
				Console.SetOut(saved);
			}
			Assert.Contains("Input string was not in a correct format", printed.ToString());
			// Port keeps its default of 465 after the value that does not parse.
			Assert.Equal(465, gmail.Port);
			// The bad port stops parsing before ssl.
			Assert.True(gmail.UseSSL);
			Assert.Equal("smtp.gmail.com", gmail.Smtp);
			// The atachment value becomes the only attachment entry.
			Assert.Equal(new[] { "f.txt" }, gmail.Attachments);
			// Names are case-sensitive.
			Assert.Equal("", gmail.Subject);

			// A second call changes only the settings it names, and ssl accepts FALSE regardless
			// of case.
			gmail.SetParams(new Dictionary<string, string> { { "port", "2525" }, { "ssl", "FALSE" } });
			Assert.Equal(2525, gmail.Port);
			Assert.False(gmail.UseSSL);

			string output;
			// Giving to= twice makes gmail exit with code 1 and print a message containing "same
			// key".
			Assert.Equal(1, RunGmail(out output, "to=a@example.org", "to=b@example.org"));
			Assert.Contains("same key", output);
		}
	}
}
