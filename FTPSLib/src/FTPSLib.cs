using System;
using System.Runtime.InteropServices;

namespace FTPSLib
{
	/// <summary>
	/// Data connection mode; the service casts its configured mode number to it.
	/// </summary>
	public enum ftpmode
	{
		passive = 0,
		active = 1
	}

	[ComVisible(false)]
	public delegate void _ICoSimpleEvents_LogEventHandler(string msg);

	/// <summary>pos is the percentage of the upload done.</summary>
	[ComVisible(false)]
	public delegate void _ICoSimpleEvents_OnSendEventHandler(short pos);

	/// <summary>pos is the percentage of the download done.</summary>
	[ComVisible(false)]
	public delegate void _ICoSimpleEvents_OnRcvEventHandler(short pos);

	/// <summary>
	/// The COM source interface of CoFTPS; its IID is the one the event provider looks up.
	/// </summary>
	[ComImport]
	[Guid("20719E2E-A739-4B47-B529-162B6F597187")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface _ICoSimpleEvents
	{
		[DispId(1)]
		void Log([MarshalAs(UnmanagedType.BStr)] string msg);
		[DispId(2)]
		void OnSend(short pos);
		[DispId(3)]
		void OnRcv(short pos);
	}

	[ComEventInterface(typeof(_ICoSimpleEvents), typeof(_ICoSimpleEvents_EventProvider))]
	[ComVisible(false)]
	public interface _ICoSimpleEvents_Event
	{
		event _ICoSimpleEvents_LogEventHandler Log;
		event _ICoSimpleEvents_OnSendEventHandler OnSend;
		event _ICoSimpleEvents_OnRcvEventHandler OnRcv;
	}

	/// <summary>
	/// One sink per added handler; only the delegate of the event it was made for is set.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public sealed class _ICoSimpleEvents_SinkHelper : _ICoSimpleEvents
	{
		public _ICoSimpleEvents_LogEventHandler m_LogDelegate;
		public _ICoSimpleEvents_OnSendEventHandler m_OnSendDelegate;
		public _ICoSimpleEvents_OnRcvEventHandler m_OnRcvDelegate;
		public int m_dwCookie;

		internal _ICoSimpleEvents_SinkHelper()
		{
			m_dwCookie = 0;
			m_LogDelegate = null;
			m_OnSendDelegate = null;
			m_OnRcvDelegate = null;
		}

		public void Log(string msg)
		{
			if (m_LogDelegate != null)
				m_LogDelegate(msg);
		}

		public void OnSend(short pos)
		{
			if (m_OnSendDelegate != null)
				m_OnSendDelegate(pos);
		}

		public void OnRcv(short pos)
		{
			if (m_OnRcvDelegate != null)
				m_OnRcvDelegate(pos);
		}
	}

	internal sealed partial class _ICoSimpleEvents_EventProvider
	{
		/// <summary>
		/// Unadvises every sink still connected and drops them; called by Dispose.
		/// </summary>
		private void Cleanup()
		{
			lock (this)
			{
				if (m_ConnectionPoint == null)
					return;
				if (m_aEventSinkHelpers != null)
				{
					foreach (_ICoSimpleEvents_SinkHelper oSink in m_aEventSinkHelpers)
						m_ConnectionPoint.Unadvise(oSink.m_dwCookie);
				}
				m_aEventSinkHelpers = null;
				m_ConnectionPoint = null;
			}
		}
	}

	/// <summary>
	/// The FTP client interface the service codes against.
	/// </summary>
	public interface ICoFTPS
	{
		string Host { get; set; }
		int Port { get; set; }
		/// <summary>Timeout in seconds.</summary>
		int TimeOut { get; set; }
		ftpmode ftpmode { get; set; }
		bool SingleThread { get; set; }
		/// <summary>Number of entries of the last list call.</summary>
		int Count { get; }
		void login(string user, string password);
		void close();
		void cd(string path);
		string pwd();
		void list(string args);
		/// <summary>Entry index of the last listing as "name:length:dir|file:filetime (UTC)".</summary>
		string GetAt(int index);
		void rm(string path);
		void rmdir(string path);
		void mkdir(string path);
		void upload(string localPath, string ftpPath);
		void download(string ftpPath, string localPath);
	}

	/// <summary>
	/// The type the service holds; CoFTPSClass implements it.
	/// </summary>
	public interface CoFTPS : ICoFTPS, _ICoSimpleEvents_Event
	{
	}
}
