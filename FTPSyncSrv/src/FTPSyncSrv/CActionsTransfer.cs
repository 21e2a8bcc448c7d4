/*
 * Carries out one resolved item at a time against the FTP client m_ftp, either creating a folder
 * or transferring a file in one direction. Each call counts the action and writes it to the log.
 * Transfer progress is forwarded to OnTransfer only while the transfer runs, and a successful item
 * is added to the report. Any exception goes to TransferFailed, which sets the shared m_error flag
 * and lets the caller continue with the next item.
 */
using System;
using System.IO;

namespace FTPSyncSrv
{
    public partial class CActions
    {
        /// <summary>
        /// Items with BannedByMask set stay in the resolver's list so they can be reported, but
        /// this method never acts on them.
        /// </summary>
        private void UploadItem(ResLib.CoItem item)
        {
            if (!item.Upload || item.BannedByMask)
            {
                // no action
                return;
            }

            try
            {
                // The counter rises before the attempt, so a failed item is still counted as an
                // action.
                m_actionsCounter++;
                // Host and FtpPath are joined with nothing between them: Host "srv" with FtpPath
                // "/pub/a.txt" reads as "srv/pub/a.txt".
                string strMsg = String.Format("Upload: {0} --> {1}{2}", item.path, m_ftp.Host, item.FtpPath);
                m_log.WriteLine(strMsg);

                if (item.Dir)
                {
                    // mkdir also creates missing parents and does not fail when the folder already
                    // exists.
                    m_ftp.mkdir(item.FtpPath);
                }
                else
                {
                    // The handler is attached only for this transfer, and the finally block
                    // removes it even when the upload throws, so later transfers do not raise it
                    // twice.
                    m_ftp.OnSend += OnTransfer;
                    try
                    {
                        m_ftp.upload(item.path, item.FtpPath);
                    }
                    finally
                    {
                        m_ftp.OnSend -= OnTransfer;
                    }
                    // This line is reached only after upload returned without throwing, so the
                    // local file is deleted only once the upload did not report failure.
                    if (m_deleteSourceFiles)
                    {
                        File.Delete(item.path);
                    }
                }

                // Reached only when every earlier step succeeded; a delete that throws skips the
                // report entry and counts as an error.
                AddItemToReport(item);
            }
            catch (Exception ex)
            {
                TransferFailed(ex);
            }
        }

        private void DownloadItem(ResLib.CoItem item)
        {
            if (!item.Download || item.BannedByMask)
            {
                // no action
                return;
            }

            try
            {
                m_actionsCounter++;
                string strMsg = String.Format("Download: {0} <-- {1}{2}", item.path, m_ftp.Host, item.FtpPath);
                m_log.WriteLine(strMsg);

                if (item.Dir)
                {
                    // CreateDirectory creates any missing parents and does nothing if the folder
                    // already exists.
                    Directory.CreateDirectory(item.path);
                }
                else
                {
                    m_ftp.OnRcv += OnTransfer;
                    try
                    {
                        m_ftp.download(item.FtpPath, item.path);
                    }
                    finally
                    {
                        m_ftp.OnRcv -= OnTransfer;
                    }
                    // After a download, deleting the source means deleting the server file;
                    // folders are never deleted here.
                    if (m_deleteSourceFiles)
                    {
                        m_ftp.rm(item.FtpPath);
                    }
                }

                AddItemToReport(item);
            }
            catch (Exception ex)
            {
                TransferFailed(ex);
            }
        }

        // A failed transfer is shown and logged, and the run goes on with the next item.
        private void TransferFailed(Exception ex)
        {
            // Nothing in these methods clears m_error, so a single failure keeps the flag set for
            // the rest of the run.
            m_monitor.SetMsg(ex.Message);
            m_monitor.Log();
            m_log.WriteLine(ex.Message);
            m_error = true;
        }
    }
}
