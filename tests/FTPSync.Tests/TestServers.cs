/*
 * Starts Python servers on loopback for the tests: pyftpdlib for FTP, and an SMTP script from a
 * stubs folder that saves each message it receives as an .eml file. Each factory takes a fresh
 * temp folder and a free port. The constructor launches python3 and blocks until the port accepts
 * connections, and Dispose kills the process. NewFolder also gives other test classes unique temp
 * folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FTPSync.Tests
{
	/// <summary>
	/// Starts the peers the tests meet on 127.0.0.1: Debian's pyftpdlib and the SMTP stand-in of
	/// stubs/. Each instance owns one server process and a fresh folder; Dispose ends both.
	/// </summary>
	public sealed class TestServer : IDisposable
	{
		/// <summary>
		/// These credentials are shared by both servers and by the clients in the tests.
		/// </summary>
		public const string User = "tester";
		public const string Password = "secret";

		private readonly Process m_process;
		public int Port { get; private set; }
		public string Folder { get; private set; }

		private TestServer(string args, int port, string folder)
		{
			Port = port;
			Folder = folder;
			var info = new ProcessStartInfo("/usr/bin/python3", args)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			m_process = Process.Start(info);
			// Both redirected streams are read asynchronously so the child process never blocks on
			// a full pipe.
			m_process.BeginOutputReadLine();
			m_process.BeginErrorReadLine();
			// Blocks until the port accepts connections, so callers can connect as soon as the
			// constructor returns.
			WaitForPort(port);
		}

		/// <summary>pyftpdlib serving a new folder, writable, for User and Password.</summary>
		public static TestServer Ftp()
		{
			string folder = NewFolder("ftp");
			int port = FreePort();
			// -w allows writes, -d sets the served folder, and -u and -P set the single login.
			return new TestServer(string.Format("-m pyftpdlib -i 127.0.0.1 -p {0} -w -d \"{1}\" -u {2} -P {3}",
				port, folder, User, Password), port, folder);
		}

		/// <summary>The SMTP stand-in writing each message it receives into a new folder.</summary>
		public static TestServer Smtp(bool tls = false)
		{
			string folder = NewFolder("smtp");
			int port = FreePort();
			return new TestServer(string.Format("\"{0}\" {1} \"{2}\" {3} {4}{5}", StubPath("smtp_server.py"),
				port, folder, User, Password, tls ? " --tls" : ""), port, folder);
		}

		/// <summary>The messages received so far, oldest first.</summary>
		public string[] Messages()
		{
			string[] files = Directory.GetFiles(Folder, "*.eml");
			// Sorts names by length first and then ordinally, so names that differ only by a
			// number come out in numeric order, for example 9.eml before 10.eml.
			Array.Sort(files, (a, b) => a.Length != b.Length ? a.Length - b.Length : string.CompareOrdinal(a, b));
			return Array.ConvertAll(files, File.ReadAllText);
		}

		public static string NewFolder(string name)
		{
			// A GUID suffix makes each call's folder unique under ftpsync-tests in the temp
			// directory.
			string folder = Path.Combine(Path.GetTempPath(), "ftpsync-tests", name + "-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		public static string StubPath(string name)
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the test binaries until a folder containing stubs is found; if none
			// exists, dir ends null and Path.Combine throws.
			while (dir != null && !Directory.Exists(Path.Combine(dir, "stubs")))
				dir = Path.GetDirectoryName(dir);
			return Path.Combine(dir, "stubs", name);
		}

		private static int FreePort()
		{
			// Port 0 lets the system pick a free port, and the listener is stopped so the server
			// can bind it.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		private void WaitForPort(int port)
		{
			// Tries up to 100 times, 100 ms apart (about ten seconds), and gives up early once the
			// server process has exited.
			for (int i = 0; i < 100; i++)
			{
				try
				{
					using (var client = new TcpClient())
					{
						client.Connect(IPAddress.Loopback, port);
						return;
					}
				}
				catch (SocketException)
				{
					if (m_process.HasExited)
						break;
					Thread.Sleep(100);
				}
			}
			throw new InvalidOperationException("server on port " + port + " did not start");
		}

		public void Dispose()
		{
			try
			{
				// Kills only a process that is still running; the catch covers a process that
				// ended or was never started.
				if (!m_process.HasExited)
				{
					m_process.Kill();
					m_process.WaitForExit(5000);
				}
			}
			catch (InvalidOperationException)
			{
			}
		}
	}
}
