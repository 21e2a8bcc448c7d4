/*
 * Runs one synchronization pass over the items a resolver has already worked out, choosing actions
 * through the boolean properties set beforehand. Run is the entry point. It stores the resolver,
 * opens the monitor and processes directories and then files. It then handles obsolete files and
 * then obsolete directories, and finally writes the report. ProcessFileItem sends each item to
 * every enabled action, and each action method checks the item's own flags before doing anything.
 * A failed delete is caught per item: its message goes to the monitor and log and the shared error
 * flag is set, so the pass continues with the next item.
 */
using System;
using System.Runtime.CompilerServices;
using System.IO;

using ResLib;
using FTPSLib;

using FtpSyncMonitorLib;

namespace FTPSyncSrv 
{
    public partial class CActions
    {
        #region members
        /// <summary>
        /// FTP client from the constructor; only its Host and its rm and rmdir commands are used in
        /// this class.
        /// </summary>
        private FTPSLib.CoFTPS m_ftp = null;
        /// <summary>
        /// Assigned only by Run, so the processing methods must not be called before Run stores it.
        /// </summary>
        private ResLib.CoResolver m_resolver = null;
        private bool m_delObsolete = false;
        private bool m_delFtpObsolete = false;
        private bool m_upload = false;
        private bool m_download = false;
        private bool m_deleteSourceFiles = false;
        private CLog m_log = null;
        private CReportWriter m_report = null;
        private CMonitor m_monitor = null;
        /// <summary>
        /// Set to true by the delete catch blocks and never cleared here; only the Error setter can
        /// reset it.
        /// </summary>
        private bool m_error = false;
        /// <summary>
        /// Checked only by the forward transfer loop, after each item; the obsolete passes ignore
        /// it.
        /// </summary>
        private bool m_stop = false;
        /// <summary>
        /// Incremented at the start of each delete attempt, before the operation, so attempts that
        /// throw are counted too.
        /// </summary>
        private int m_actionsCounter = 0;
        #endregion

        public CActions(FTPSLib.CoFTPS ftp, CReportWriter report)
        {
            m_ftp = ftp;
            m_report = report;
            m_log = CLog.GetLog();
            m_monitor = new CMonitor();
        }

        /// <summary>
        /// Forwards a transfer position to the monitor and swallows any exception, so a monitor
        /// failure never reaches the caller.
        /// </summary>
        void OnTransfer(short pos)
        {
            try
            {
                m_monitor.SetPos(pos);
            }
            catch (Exception)
            {
                return;
            }
        }

        public bool Stop
        {

            get
            {
                return m_stop;
            }

            set
            {
                m_stop = value;
            }
        }

        public bool DeleteObsolete
        {
            get
            {
                return m_delObsolete;
            }

            set
            {
                m_delObsolete = value;
            }
        }

        public bool DeleteFtpObsolete
        {
            get
            {
                return m_delFtpObsolete;
            }

            set
            {
                m_delFtpObsolete = value;
            }
        }

        public bool Download
        {
            get
            {
                return m_download;
            }

            set
            {
                m_download = value;
            }
        }

        public bool Upload
        {
            get
            {
                return m_upload;
            }

            set
            {
                m_upload = value;
            }
        }

        public bool DeleteSourceFiles
        {
            get
            {
                return m_deleteSourceFiles;
            }

            set
            {
                m_deleteSourceFiles = value;
            }
        }

        public CMonitor Monitor
        {
            get
            {
                return m_monitor;
            }
        }


        public bool Error
        {
            get
            {
                return m_error;
            }

            set
            {
                m_error = value;
            }
        }

        public int ActionCounter
        {
            get
            {
                return m_actionsCounter;
            }

            set
            {
                m_actionsCounter = value;
            }
        }

        public void Run(CoResolver resolver)
        {
            // save resolver
            m_resolver = resolver;

            // open monitor
            m_monitor.Open();

            // For example, 5 resolved items give "5 modified items resolved. Start transfers.",
            // while 0 items leave the sentence without the suffix.
            string strInfoMsg = String.Format("{0} modified items resolved.", resolver.CountResolvedItems);
            if (0 != resolver.CountResolvedItems)
            {
                strInfoMsg += " Start transfers.";
            }

            // A trial resolver replaces the whole message; the passes below still run either way.
            if (resolver.Trial)
            {
                strInfoMsg = "Trial period expired. All synchronization tasks will be ignored.";
            }

            m_monitor.SetMsg(strInfoMsg);
            m_monitor.SetMode(FTPSYNC.FTPSYNC_TITLE);
            m_monitor.Log();

            //
            // download/upload
            //
            ProcessFileCollection(true);
            // The directory pass runs before the file pass, so directory items are handled before
            // any file items.
            ProcessFileCollection(false);

            //
            // delete obsolete
            //
            ProcessObsoleteFileCollection(false);
            // Files are removed before directories, and in reverse index order, so a directory's
            // contents are gone before the directory itself is removed.
            ProcessObsoleteFileCollection(true);

            //
            // report
            //
            m_monitor.SetMode(FTPSYNC.FTPSYNC_REPORT);
            m_monitor.SetMsg(m_report.ToString());
            m_monitor.Log();

            m_monitor.Close();

        }

        /// <summary>
        /// Walks the resolved items forward and passes only those that are not obsolete on either
        /// side. The call with procDirs true takes directories, and the call with false takes
        /// files.
        /// </summary>
        private void ProcessFileCollection(bool procDirs)
        {
            for (int i = 0; i < m_resolver.CountResolvedItems; i++)
            {
                ResLib.CoItem item = m_resolver.GetResolvedItem(i);
                if (item.Obsolete || item.ObsoleteFTP)
                {
                    // handled elsewhere
                    continue;
                }

                if (procDirs && item.Dir)
                {
                    ProcessFileItem(item);
                }
                if (!procDirs && !item.Dir)
                {
                    ProcessFileItem(item);
                }

                // Stop is tested after the current item is processed, so one item always finishes
                // before the loop breaks.
                if(m_stop)
                {
                    break;
                }
            }
        }

        private void ProcessObsoleteFileCollection(bool procDirs)
        {
            int countRes = m_resolver.CountResolvedItems;
            // Walks from the last index down to 0. An empty resolver gives countRes 0, so the loop
            // body never runs.
            for (int i = countRes - 1; 0 <= i; i--)
            {
                ResLib.CoItem item = m_resolver.GetResolvedItem(i);
                if (!item.Obsolete && !item.ObsoleteFTP)
                {
                    // handled elsewhere
                    continue;
                }

                if (procDirs && item.Dir)
                {
                    ProcessFileItem(item);
                }
                if (!procDirs && !item.Dir)
                {
                    ProcessFileItem(item);
                }
            }
        }

        /// <summary>
        /// Each enabled action is tried in turn, and each one returns at once if the item lacks its
        /// flag. For example, with both delete options on and only Obsolete set, only
        /// DeleteObsoleteItem acts.
        /// </summary>
        private void ProcessFileItem(ResLib.CoItem item)
        {
            // upload
            if (m_upload)
            {
                UploadItem(item);
            }

            // download
            if (m_download)
            {
                DownloadItem(item);
            }

            // delete obsolete
            if (m_delObsolete)
            {
                DeleteObsoleteItem(item);
            }

            // delete FTP obsolete
            if (m_delFtpObsolete)
            {
                DeleteFtpObsoleteItem(item);
            }

            // report banned items
            ReportBannedItem(item);
        }

        /// <summary>
        /// Records file items only. The guard allows a record while RecordCount is 1000 or less: at
        /// 1000 one more is added, which makes 1001, and after that no more records are added.
        /// </summary>
        private void AddItemToReport(ResLib.CoItem item)
        {
            // add to report
            if (item.Dir)
            {
                return;
            }

            if (1000 < m_report.RecordCount)
            {
                return;
            }

            ReportRecord record = new ReportRecord();
            // Later checks overwrite earlier ones, so Banned wins over ObsoleteFTP, then Obsolete,
            // then Upload, then Download. With no flag set, the action stays as ReportRecord's
            // constructor left it.
            if (item.Download)
            {
                record.m_action = ReportAction.Download;
            }
            if (item.Upload)
            {
                record.m_action = ReportAction.Upload;
            }
            if (item.Obsolete)
            {
                record.m_action = ReportAction.Obsolete;
            }
            if (item.ObsoleteFTP)
            {
                record.m_action = ReportAction.ObsoleteFTP;
            }
            if (item.BannedByMask)
            {
                record.m_action = ReportAction.Banned;
            }
            record.m_path = item.path;
            // Host and FtpPath are joined as they are, with no separator added.
            record.m_ftpPath = m_ftp.Host + item.FtpPath;
            m_report.AddRecord(record);
            m_monitor.SetMsg(record.ToString());
            m_monitor.SetPos(0);
            m_monitor.Log();
        }

        private void DeleteObsoleteItem(ResLib.CoItem item)
        {
            if (!item.Obsolete)
            {
                // no action
                return;
            }

            try
            {
                m_actionsCounter++;
                string strMsg = String.Format("Delete obsolete: {0} --> {1}{2} not existing", item.path, m_ftp.Host, item.FtpPath);
                m_log.WriteLine(strMsg);

                if (item.Dir)
                {
                    // A path that is already gone raises no error and is not passed to
                    // FileWasRemoved, but the item is still reported.
                    if (Directory.Exists(item.path))
                    {
                        // The true argument deletes the directory recursively, including all of
                        // its contents.
                        Directory.Delete(item.path, true);
                        m_resolver.FileWasRemoved(item.path);
                    }
                }
                else
                {
                    if (File.Exists(item.path))
                    {
                        File.Delete(item.path);
                        m_resolver.FileWasRemoved(item.path);
                    }
                }

                AddItemToReport(item);
            }
            catch (Exception ex)
            {
                m_monitor.SetMsg(ex.Message);
                m_monitor.Log();
                m_log.WriteLine(ex.Message);
                m_error = true;
            }
        }

        private void DeleteFtpObsoleteItem(ResLib.CoItem item)
        {
            if (!item.ObsoleteFTP)
            {
                // no action
                return;
            }

            try
            {
                m_actionsCounter++;
                string strMsg = String.Format("Delete FTP obsolete: {0} --> {1}{2} not existing", item.path, m_ftp.Host, item.FtpPath);
                m_log.WriteLine(strMsg);

                if (item.Dir)
                {
                    // There is no existence check here, unlike the local delete, so any FTP
                    // failure goes to the catch below.
                    m_ftp.rmdir(item.FtpPath);
                }
                else
                {
                    m_ftp.rm(item.FtpPath);
                }

                AddItemToReport(item);
            }
            catch (Exception ex)
            {
                m_monitor.SetMsg(ex.Message);
                m_monitor.Log();
                m_log.WriteLine(ex.Message);
                m_error = true;
            }
        }

        private void ReportBannedItem(ResLib.CoItem item)
        {
            if (!item.BannedByMask)
            {
                // no action
                return;
            }

            // If both flags are set, Download's "<--" overwrites Upload's "-->".
            string strTransfer = "---";
            if(item.Upload)
            {
                strTransfer = "-->";
            }
            if(item.Download)
            {
                strTransfer = "<--";
            }

            string strMsg = String.Format("Operation ignored, file matches an exclusion mask: {0} {1} {2}{3}", item.path, strTransfer, m_ftp.Host, item.FtpPath);
            m_log.WriteLine(strMsg);

            AddItemToReport(item);
        }
    }
}
