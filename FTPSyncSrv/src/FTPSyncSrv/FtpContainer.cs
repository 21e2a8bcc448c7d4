using System;
using System.IO;
using FTPSLib;

namespace FTPSyncSrv
{
	/// <summary>
	/// Container класс, для упрощения работы
	/// </summary>
	public class FtpContainer
	{
		// Ссылка на класс лога
		private CLog m_log;
		
		// Ссылка на объект FTP
		private FTPSLib.CoFTPS m_ftp;

		// Флаг для включения FTP лога
		private bool m_ftpLog;

		// Писатель FTP лога
		private StreamWriter m_ftpLogWriter;

		// The FTP log, relative to the install folder that InitObjects made current
		private const string FTP_LOG_FILE_NAME = "ftp.log";

		
		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="log">Ссылка на лог</param>
		/// <param name="ftpLog">Флаг, включающий FTP лог</param>
		public FtpContainer(CLog log, bool ftpLog)
		{
			m_log = log;
			m_ftpLog = ftpLog;
		}


		/// <summary>
		/// Значение, которое возвращает свойство FTP
		/// </summary>
		public FTPSLib.CoFTPS FTP
		{
			get { return m_ftp; }
		}
		
		/// <summary>
		/// Свойство, включающее лог для библиотеки FTP
		/// </summary>
		public bool FtpLog
		{
			get { return m_ftpLog; }
			set { m_ftpLog = value; }
		}


		/// <summary>
		/// Запись в FTP лог
		/// </summary>
		/// <param name="s">Строка для записи</param>
		private void Write(string s)
		{
			// Only IOException is swallowed, so a failed log write never interrupts the transfer;
			// other exceptions still propagate.
			try
			{
				if(m_ftpLog && m_ftpLogWriter != null)
				{
					// Carriage returns and line feeds are trimmed from both ends because WriteLine
					// adds its own line end, which keeps one entry per line.
					string str = string.Format("{0} {1}",DateTime.Now.ToString(),s.Trim("\r\n".ToCharArray()));
					m_ftpLogWriter.WriteLine(str);
					// Flushing after every line puts each entry on disk at once, even if the
					// service stops later.
					m_ftpLogWriter.Flush();
				}
			}
			catch(IOException)
			{}
		}
		

		/// <summary>
		/// Обработчик FTP события комопонента
		/// </summary>
		/// <param name="logEntry">Строка события</param>
		protected void OnLog(string logEntry)
		{
			Write(logEntry);
		}


		/// <summary>
		/// Creates the FTP object with its dialogue going to OnLog and, with the FTP log on, opens
		/// ftp.log in the install folder after rotating it; false, with the error logged, on failure.
		/// </summary>
		public bool CreateFtpObject()
		{
			try
			{
				m_ftp = new FTPSLib.CoFTPSClass();
				m_ftp.Log += new _ICoSimpleEvents_LogEventHandler(OnLog);
				if (m_ftpLog)
				{
					LogRotation(FTP_LOG_FILE_NAME);
					m_ftpLogWriter = new StreamWriter(FTP_LOG_FILE_NAME, true);
				}
			}
			catch(Exception ex)
			{
				m_log.WriteLine(ex.Message, CMsgType.ReportErrors);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Closes the FTP log and lets the FTP object go.
		/// </summary>
		public void FreeFtpObject()
		{
			if (m_ftpLogWriter != null)
			{
				m_ftpLogWriter.Close();
				m_ftpLogWriter = null;
			}
			if (m_ftp != null)
			{
				m_ftp.Log -= new _ICoSimpleEvents_LogEventHandler(OnLog);
				m_ftp = null;
			}
		}


	
		private void LogRotation(string logPath)
		{
			// A missing log file means there is nothing to rotate.
			if(!File.Exists(logPath)) return;
			FileInfo fi = new FileInfo(logPath);
			// The threshold is 1024*1024 = 1,048,576 bytes, so a file is archived only when it is
			// larger than this.
			if (fi.Length > 1024*1024)
			{
				DateTime dt = DateTime.Now;
				// Every ".log" in the path is removed and the date is appended with a two-digit
				// month and day, so "ftp.log" becomes "ftpYYYYMMDD.zip".
				string strNewName = string.Format("{0}{1}{2:00}{3:00}.zip", logPath.Replace(".log", ""), dt.Year, dt.Month, dt.Day);
				if (ZipLog(logPath, strNewName))
				{
					// The log is deleted only after the archive was written, so a failed
					// compression keeps the original file.
					File.Delete(logPath);
				}
			}
		}

		// упаковывает файл с расширением .log
		// filePath - полный путь к файлу c расширением .log
		// zipFilePath - полный путь к файлу с расширением .zip
		private bool ZipLog(string filePath, string zipFilePath)
		{
			try
			{
				// создаем файл
				ICSharpCode.SharpZipLib.Zip.ZipOutputStream strmZipOutputStream = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(File.Create(zipFilePath));

				// коэф сжатия установлен на 5 (из возможных 9)
				strmZipOutputStream.SetLevel(5); // 0 - store only to 9 - means best compression

				// открываем файл
				FileStream sourceStream = File.OpenRead(filePath);

				// создаем запись для файла
				ICSharpCode.SharpZipLib.Zip.ZipEntry e = new ICSharpCode.SharpZipLib.Zip.ZipEntry(Path.GetFileName(filePath));
				e.Size = sourceStream.Length;
				e.DateTime = DateTime.Now;
				strmZipOutputStream.PutNextEntry(e);

				if (sourceStream.Length <= 1024*1024)
				{
					byte[] buffer = new byte[sourceStream.Length];
					sourceStream.Read(buffer, 0, (int)sourceStream.Length);
					strmZipOutputStream.Write(buffer, 0, (int)sourceStream.Length);
				}
				else
				{
					// A file of 3,000,050 bytes is copied as 100 chunks of 30,000 bytes, and the
					// remaining 50 bytes are written below.
					int iCount = (int)sourceStream.Length/100;
					int iLast = (int)sourceStream.Length%100;
					for(int i=0;i<100;i++)
					{
						byte[] buffer = new byte[iCount];
						sourceStream.Read(buffer, 0, iCount);
						strmZipOutputStream.Write(buffer, 0, iCount);
					}
					if(iLast!=0)
					{
						byte[] buffer = new byte[iLast];
						sourceStream.Read(buffer, 0, iLast);
						strmZipOutputStream.Write(buffer, 0, iLast);
					}
				}
				sourceStream.Close();
				strmZipOutputStream.Finish();
				strmZipOutputStream.Close();
			}
			catch(Exception ex)
			{
				m_log.WriteLine(ex.Message);
				// Errors go to the main log and return false, so the caller leaves the source file
				// in place.
				return false;
			}
			return true;
		}

	}}
