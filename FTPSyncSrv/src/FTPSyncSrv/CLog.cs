using System;
using System.IO;
using System.Diagnostics;
using CfgLib;
using System.Text;
using ATLMailerLib;

namespace FTPSyncSrv
{
	public class CLog : IDisposable
	{
		//--------------
		private CoDoc m_doc;
		private CoReportMail m_mail;
		private CoReportLog m_log;
		//--------------
		private	bool m_disposed = false;
		private StreamWriter m_wr;
	
		private StringBuilder m_mailMsg = new StringBuilder();

		/// <summary>
		/// Field of class. There is no sense to get several instances 
		/// of this class.   
		/// </summary>	
		private static CLog log = null;
		
		/// <summary>
		/// This function creates instance of class
		/// </summary>
		/// <returns>The instance of the log</returns>		
		public static CLog CreateLog(CoDoc doc, EventLog eventLog)
		{
			// Later calls return the first instance and ignore their arguments.
			if (log == null)
			{
				log = new CLog(doc, eventLog);
			}
			return log;			
		}

		/// <summary>
		/// This function returns the instance of class created by CreateLog(), or null
		/// </summary>
		/// <returns>The instance of the log</returns>
		public static CLog GetLog()
		{
			return log;			
		}


		public string MailMsg
		{
			get{ return m_mailMsg.ToString(); }
		}

		public void ClearMailMsg()
		{
			m_mailMsg.Length = 0;
		}

		/// <summary>
		/// Constructor 
		/// </summary>
		private CLog (CoDoc doc, EventLog eventLog)
		{		
			try
			{
				m_doc = doc;
				m_log = m_doc.GetReportLog();
				m_mail = m_doc.GetReportMail();
				m_wr = new StreamWriter(m_doc.LogPath , true, System.Text.Encoding.Default);							
			}
			catch(Exception ex)
			{
				// Errors from the constructor go to the event log only when one is given.
				if (eventLog != null)
				{
					eventLog.WriteEntry(ex.Message + " " + ex.StackTrace, EventLogEntryType.Error);
					string s = System.IO.Directory.GetCurrentDirectory();
					eventLog.WriteEntry("App path: " + s, EventLogEntryType.Information);
					eventLog.WriteEntry("Log path: " +  m_doc.LogPath, EventLogEntryType.Information);
				}
			}
		}


		// записывает строку в журнальный файл
		private void WriteLog(string s)
		{	
			// Both the global switch and the file report switch must be on, and the file open; a
			// file that could not be opened leaves only the mail text.
			if( m_doc.LogEnabled && m_wr != null && m_log.Enabled )
			{
				string str = DateTime.Now.ToString() + "  ";
				m_wr.WriteLine(str + s);
				m_wr.Flush();
			}
		}

        private void WriteMsg(string s)
		{
            // Mail text is also gated by the global log switch.
            if (m_doc.LogEnabled && m_mail.Enabled)
            {
                string str = DateTime.Now.ToString() + "  ";
                m_mailMsg.Append(str);
                m_mailMsg.Append(s);
                m_mailMsg.Append('\n');
            }
		}


        /// <summary>
        /// This function writes a line to log file and to message string 
        /// for report by mail
        /// </summary>
        /// <param name="s">The log string</param>		
        public void WriteLine(string s)
        {
            // Only CR and LF are stripped from both ends; spaces are kept.
            s = s.Trim("\r\n".ToCharArray());
            WriteLog(s);
            WriteMsg(s);
        }


        //формируем строку со старым именем файла лога
        private string GetOldLogPath(string logPath)
        {
            string dir = Path.GetDirectoryName(logPath);
            DateTime t = File.GetCreationTime(logPath);
            // Month and day are padded to width two with spaces, which then become zeros, so month
            // 3 and day 7 give "0307" after the year. The result is a prefix to the log file name.
            string fileName = string.Format("{0}{1,2}{2,2}", t.Year, t.Month, t.Day).Replace(" ", "0");
            fileName += Path.GetFileName(logPath);
            string s = dir + "\\" + fileName;
            return s;
        }

        /// <summary>
        /// This function performs rotation and deletion of log files
        /// </summary>
        public void Rotate()
        {
            bool rotated = RotateLogFile();
            if (rotated == true)
            {
                // Old files are deleted only on a call that rotated.
                RemoveOldFiles();
            }
        }


        //выполняет ротацию ЖФ
        private bool RotateLogFile()
        {
            // переименование журнального файла с меткой даты
            bool rotated = false;
            try
            {
                //  проверяем, нужна ли ротация
                if (m_doc.LogRotation == false)
                {
                    //  ротация не нужна
                    return false;
                }
                string logPath = m_doc.LogPath;
                // проверяем существование файла
                if (File.Exists(logPath) == false)
                {
                    //  файла журнала регистрации не существует
                    return false;
                }
                //получаем дату создания файла
                DateTime creationTime = File.GetCreationTime(logPath);
                TimeSpan ts = DateTime.Now - creationTime;
                int logDays = m_doc.LogRotationInterval;
                // Whole days are truncated, so with an interval of 7 rotation starts only at 8
                // full days. Abs covers a creation time in the future.
                int n = Math.Abs((int)ts.TotalDays);
                if (n > logDays)
                {
                    //производим ротацию лог-файла
                    if (m_wr != null)
                    {
                        m_wr.Close();
                    }
                    string oldLogPath = GetOldLogPath(logPath);
                    try
                    {
                        //не переименовываем если файл существует
                        if (File.Exists(oldLogPath) == false)
                        {
                            File.Move(logPath, oldLogPath);
                            // The new empty file gets the creation time set to now, because that
                            // time is what the next age check reads.
                            File.Create(logPath).Close();
                            File.SetCreationTime(logPath, DateTime.Now);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    // The writer is reopened only if one existed before; a writer that failed in
                    // the constructor stays null, and so does one that fails to reopen.
                    if (m_wr != null)
                    {
                        m_wr = null;
                        m_wr = new StreamWriter(logPath, true, Encoding.Default);
                    }
                    // This is reported even when the move was skipped or failed, so cleanup still
                    // runs.
                    rotated = true;
                }
            }
            catch(Exception)
            {
            }
            return rotated;
        }

        //удаляет устаревшие файлы ЖФ
        private void RemoveOldFiles()
        {
            try
            {
                //установки хранения лог-файлов
                string logPath = m_doc.LogPath;
                if (m_doc.LogCleaning == false)
                {
                    return;
                }
                // формируем строку фильтра для файлов
                string filter = "*" + Path.GetFileName(logPath);
                string dir = Path.GetDirectoryName(logPath);
                string[] names = Directory.GetFiles(dir, filter);
                foreach (string s in names)
                {
                    if (logPath != s)
                    {
                        DateTime fileTime = File.GetCreationTime(s);
                        // Age is measured from creation time and must be strictly greater than the
                        // cleaning interval.
                        if ((DateTime.Now - fileTime).TotalDays > m_doc.LogCleaningInterval)
                        {
                            File.Delete(s);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }			
        }

		
		/// <summary>
		/// These per-type filters apply on top of the Enabled checks inside WriteLog and WriteMsg.
		/// A type not listed writes nothing.
		/// </summary>
		public void WriteLine(string s, CMsgType msgType)
		{
			s = s.Trim("\r\n".ToCharArray());

			if(msgType == CMsgType.ReportActions)
			{
				if( m_log.ReportActions)
				{
					WriteLog( s );
				}
				if( m_mail.ReportActions)
				{
					WriteMsg( s );
				}
			}

			if(msgType == CMsgType.ReportConflicts)
			{
                if (m_log.ReportConflicts)
                {
                    WriteLog( s );
                }
                if (m_mail.ReportConflicts)
                {
                    WriteMsg(s);
                }
			}

			if(msgType == CMsgType.ReportErrors)
			{ 
                if (m_log.ReportErrors)
                {
                    WriteLog( s);
                }
                if (m_mail.ReportErrors)
                {
                    WriteMsg(s);
                }
			}

            if (msgType == CMsgType.ReportNew)
			{
                if (m_log.ReportNew)
                {
                    WriteLog( s);
				}

                if (m_mail.ReportNew)
                {
                    WriteMsg(s);
				}
			}
		}


		public void SendMail(CoMailerClass clMail, bool eventsHappen)  
		{			
			try
			{
				if( !m_mail.Enabled )
				{					
					return;
				}
				// With SendEmpty set, mail goes out even when no events happened.
				if(m_mail.SendEmpty)
				{
					_SendMail(clMail);
				}
				else
				{
					if(eventsHappen)
					{
						_SendMail(clMail);
					}
				}
			}
			catch(Exception ex)
			{
				// A mail failure is recorded in the log file only.
				string s = ex.Message.Trim("\r\n".ToCharArray());
				WriteLog(s);
			}
		}


		private void _SendMail(CoMailerClass clMail)				  
		{
			CoMail dcMail = m_doc.GetMail();
			clMail.From = dcMail.From;
			clMail.SMTPServer = dcMail.SmtpServer;
			clMail.SMTPPort = dcMail.SmtpPort;
			clMail.UserLogin = dcMail.SmtpUser;
			clMail.UserPassword = dcMail.SmtpPassword;
			clMail.Subject = dcMail.Subject;
			// clMail may be reused, so recipients from a previous run are removed first.
			clMail.RemoveAllRecipients();
			Int16 nRecipients = dcMail.CountRecipients;
			for(Int16 j = 0; j < nRecipients; ++j)
			{
				string p;
				p = dcMail.GetRecipient(j);
				clMail.AddRecipient(p);
			}

			clMail.MessageText = m_mailMsg.ToString();
			// The buffer is cleared before sending. Text is lost if the send fails or there are no
			// recipients.
			m_mailMsg.Length = 0;

			if(nRecipients != 0)
			{
				clMail.Send();
			}
		}		


		#region IDisposable Members

		public void Dispose()
		{
			if (!m_disposed)
			{
				if (m_mail != null) 
				{
					m_mail = null;
				}
				if (m_log != null) 
				{
					m_log = null;
				}

				if (m_wr != null)
				{
					m_wr.Close();
					m_wr = null;
				}

				m_disposed = true;
			}
		}

		#endregion

		~CLog()
		{
			Dispose();
		}
	}	
}
