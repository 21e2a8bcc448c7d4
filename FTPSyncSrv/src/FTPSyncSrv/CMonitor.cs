using System;
using FtpSyncMonitorLib;

namespace FTPSyncSrv
{
	/// <summary>
	/// Holds the monitor object between Open and Close and passes messages, modes and progress on.
	/// </summary>
	public class CMonitor
	{
		private CoMonitorClass m_monitor = null;

		public void Open()
		{
			m_monitor = new CoMonitorClass();
		}

		public void Close()
		{
			m_monitor = null;
		}

		public void SetMsg(string msg)
		{
			m_monitor.SetMsg(msg);
		}

		public void SetMode(FTPSYNC mode)
		{
			m_monitor.SetMode(mode);
		}

		public void Log()
		{
			m_monitor.Log();
		}

		public void SetPos(short pos)
		{
			m_monitor.SetPos(pos);
		}

		/// <summary>
		/// True when the monitor asks for a run now (FTPSYNC_WORK); the mode goes back to
		/// FTPSYNC_IDLE so that one request runs once.
		/// </summary>
		public bool IsExec()
		{
			if (m_monitor.GetMode() != FTPSYNC.FTPSYNC_WORK)
			{
				return false;
			}
			m_monitor.SetMode(FTPSYNC.FTPSYNC_IDLE);
			return true;
		}
	}
}
