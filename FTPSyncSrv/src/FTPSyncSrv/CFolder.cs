/*
 * Synchronizes one pair of folders, opening a fresh monitor for each call to Synchronize. The
 * start and result are sent to both the log and the monitor. ComExec's boolean result chooses
 * between the success and error message. The monitor is closed and set back to null afterwards.
 */
using System;

using foldersyncLib;
using System.Runtime.CompilerServices;

using FtpSyncMonitorLib;

namespace FTPSyncSrv
{
    partial class CFolder
    {
        // keep log
        private CLog m_log = null;
        /// <summary>
        /// Non-null only while Synchronize runs; LogMon checks it before use.
        /// </summary>
        private CMonitor m_monitor = null;

        public CFolder()
        {
            // keep log
            m_log = CLog.GetLog();
        }

        public void Synchronize(string strArguments)
        {
            // open monitor
            m_monitor = new CMonitor();
            m_monitor.Open();

            // At least two entries are expected. Entries 0 and 1 appear only in the message, and
            // the whole argument string goes to ComExec.
            string[] folders = CUtils.Split(strArguments);
            string strMsg = String.Format("Folder synchronization: '{0}' & '{1}'", folders[0], folders[1]);
            LogMon(strMsg);

            //
            // compare exec
            // 
            bool match = ComExec(strArguments);

            if (match)
            {
                strMsg = "Folder synchronization success";
            }
            else
            {
                strMsg = "Folder synchronization error";
            }
            LogMon(strMsg);

            m_monitor.Close();
            // Once this is null, any later LogMon call writes only to the log.
            m_monitor = null;
        }


        /// <summary>
        /// Writes to the log only, unlike LogMon, which also feeds the monitor.
        /// </summary>
        private void Log(string strMsg)
        {
            m_log.WriteLine(strMsg);
        }

        private void LogMon(string strMsg)
        {
            m_log.WriteLine(strMsg);

            if (null != m_monitor)
            {
                m_monitor.SetMsg(strMsg);
                m_monitor.Log();
            }
        }

    }


}
