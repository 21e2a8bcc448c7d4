using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using FluentFTP;

namespace FTPSLib
{
	/// <summary>
	/// The FTP client object; the protocol is done by FluentFTP's synchronous FtpClient.
	/// </summary>
	public class CoFTPSClass : ICoFTPS, CoFTPS, _ICoSimpleEvents_Event
	{
		private FtpClient m_client = null;
		private string m_host = "";
		private int m_port = 21;
		private int m_timeOut = 20;
		private ftpmode m_mode = ftpmode.passive;
		private bool m_singleThread = false;
		private List<string> m_listing = new List<string>();
		private short m_lastPos = -1;

		public event _ICoSimpleEvents_LogEventHandler Log;
		public event _ICoSimpleEvents_OnSendEventHandler OnSend;
		public event _ICoSimpleEvents_OnRcvEventHandler OnRcv;

		public string Host
		{
			get { return m_host; }
			set { m_host = value; }
		}

		public int Port
		{
			get { return m_port; }
			set { m_port = value; }
		}

		public int TimeOut
		{
			get { return m_timeOut; }
			set { m_timeOut = value; }
		}

		public ftpmode ftpmode
		{
			get { return m_mode; }
			set { m_mode = value; }
		}

		public bool SingleThread
		{
			get { return m_singleThread; }
			set { m_singleThread = value; }
		}

		public int Count
		{
			get { return m_listing.Count; }
		}

		public void login(string user, string password)
		{
			close();
			FtpClient client = new FtpClient(m_host, user, password, m_port);
			int ms = m_timeOut * 1000;
			client.Config.ConnectTimeout = ms;
			client.Config.ReadTimeout = ms;
			client.Config.DataConnectionConnectTimeout = ms;
			client.Config.DataConnectionReadTimeout = ms;
			client.Config.DataConnectionType = m_mode == ftpmode.active ? FtpDataConnectionType.AutoActive : FtpDataConnectionType.AutoPassive;
			// Times go to and from the server untouched: MLSD, MDTM and MFMT speak UTC.
			client.Config.TimeConversion = FtpDate.ServerTime;
			// cd("..") climbs to the parent, which FluentFTP refuses by default.
			client.Config.SanitizeTraversal = false;
			client.Config.LogHost = true;
			client.Config.LogUserName = true;
			client.Config.LogDurations = false;
			client.LegacyLogger = OnClientLog;
			try
			{
				client.Connect();
			}
			catch
			{
				client.Dispose();
				throw;
			}
			m_client = client;
		}

		public void close()
		{
			if (m_client == null)
				return;
			FtpClient client = m_client;
			m_client = null;
			try
			{
				if (client.IsConnected)
					client.Disconnect();
			}
			finally
			{
				client.Dispose();
			}
		}

		public void cd(string path)
		{
			Client.SetWorkingDirectory(FtpPath(path));
		}

		public string pwd()
		{
			return Client.GetWorkingDirectory();
		}

		/// <summary>
		/// Lists the current folder; args ("-a") is not needed by the listing command used.
		/// </summary>
		public void list(string args)
		{
			FtpListItem[] items = Client.GetListing();
			List<string> listing = new List<string>();
			foreach (FtpListItem item in items)
			{
				bool dir = item.Type == FtpObjectType.Directory;
				long length = dir || item.Size < 0 ? 0 : item.Size;
				long time = DateTime.SpecifyKind(item.Modified, DateTimeKind.Utc).ToFileTimeUtc();
				listing.Add(string.Format("{0}:{1}:{2}:{3}", item.Name, length, dir ? "dir" : "file", time));
			}
			m_listing = listing;
		}

		public string GetAt(int index)
		{
			return m_listing[index];
		}

		public void rm(string path)
		{
			Client.DeleteFile(FtpPath(path));
		}

		/// <summary>
		/// Deletes the folder with whatever it still holds.
		/// </summary>
		public void rmdir(string path)
		{
			Client.DeleteDirectory(FtpPath(path));
		}

		/// <summary>
		/// Makes the folder and any missing parents; a folder already there is not an error.
		/// </summary>
		public void mkdir(string path)
		{
			string ftpPath = FtpPath(path);
			// CreateDirectory answers false both when the folder exists and when MKD was refused.
			if (!Client.CreateDirectory(ftpPath, true) && !Client.DirectoryExists(ftpPath))
				throw new IOException("Cannot create folder " + ftpPath);
		}

		/// <summary>
		/// Uploads over any existing file and gives it the local file's last write time.
		/// </summary>
		public void upload(string localPath, string ftpPath)
		{
			string path = FtpPath(ftpPath);
			m_lastPos = -1;
			FtpStatus status = Client.UploadFile(localPath, path, FtpRemoteExists.Overwrite, false, FtpVerify.None, OnUploadProgress);
			if (status == FtpStatus.Failed)
				throw new IOException("Upload failed: " + localPath + " -> " + path);
			ReportSend(100);
			Client.SetModifiedTime(path, File.GetLastWriteTimeUtc(localPath));
		}

		/// <summary>
		/// Downloads over any existing file and gives it the server file's time.
		/// </summary>
		public void download(string ftpPath, string localPath)
		{
			string path = FtpPath(ftpPath);
			m_lastPos = -1;
			FtpStatus status = Client.DownloadFile(localPath, path, FtpLocalExists.Overwrite, FtpVerify.None, OnDownloadProgress);
			if (status == FtpStatus.Failed)
				throw new IOException("Download failed: " + path + " -> " + localPath);
			ReportRcv(100);
			DateTime time = Client.GetModifiedTime(path);
			if (time != DateTime.MinValue)
				File.SetLastWriteTimeUtc(localPath, DateTime.SpecifyKind(time, DateTimeKind.Utc));
		}

		private FtpClient Client
		{
			get
			{
				if (m_client == null)
					throw new InvalidOperationException("Not connected to " + m_host);
				return m_client;
			}
		}

		/// <summary>
		/// Collapses repeated slashes, e.g. "//pub//a" becomes "/pub/a".
		/// </summary>
		private static string FtpPath(string path)
		{
			return Regex.Replace(path, "/{2,}", "/");
		}

		/// <summary>
		/// Passes on the dialogue only: FluentFTP's "Command:" and "Response:" lines, not its status
		/// and call trace lines.
		/// </summary>
		private void OnClientLog(FtpTraceLevel level, string msg)
		{
			_ICoSimpleEvents_LogEventHandler handler = Log;
			if (handler != null && (msg.StartsWith("Command:") || msg.StartsWith("Response:")))
				handler(msg);
		}

		private void OnUploadProgress(FtpProgress progress)
		{
			if (progress.Progress >= 0)
				ReportSend((short)progress.Progress);
		}

		private void OnDownloadProgress(FtpProgress progress)
		{
			if (progress.Progress >= 0)
				ReportRcv((short)progress.Progress);
		}

		// Each percentage is raised once per transfer, 100 at the end even for an empty file.
		private void ReportSend(short pos)
		{
			if (pos == m_lastPos)
				return;
			m_lastPos = pos;
			_ICoSimpleEvents_OnSendEventHandler handler = OnSend;
			if (handler != null)
				handler(pos);
		}

		private void ReportRcv(short pos)
		{
			if (pos == m_lastPos)
				return;
			m_lastPos = pos;
			_ICoSimpleEvents_OnRcvEventHandler handler = OnRcv;
			if (handler != null)
				handler(pos);
		}
	}
}
