/*
 * Runs the service's work loop. RunLoop builds one CMain, whose InitObjects loads the
 * configuration document named in the registry, runs DoProcessing once, then polls each second and
 * runs it again on a monitor request, after the configured minutes, or at a scheduled day and
 * time. DoProcessing reloads the document and handles each enabled profile by type: FTP sync
 * through the resolver and CActions, programs, local folders, archive creation and extraction. It
 * then writes the report and mails the log. Stop, called from another thread, shares the static
 * flag, instance and event with RunLoop and aborts the loop thread after 20 seconds.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;
using System.IO;

namespace FTPSyncSrv
{
	class CMain
	{
		private CfgLib.CoDocClass		m_doc;
		private FtpContainer	m_ftp;
		private ResLib.CoResolverClass	m_resolver;
		private ATLMailerLib.CoMailerClass	m_mail;
		/// <summary>
		/// Minutes between runs when the time scheduler is off; RunLoop compares it against a count
		/// of one-second passes.
		/// </summary>
		private short				m_interval = 10;
		private bool				m_timeScheduler = false;
		private string				m_timeSchedulerString = "";
		/// <summary>
		/// Last whole minute in which a scheduled time fired; starting at MinValue means the first
		/// match is never suppressed.
		/// </summary>
		private DateTime			m_timeSchedulerMinute = DateTime.MinValue;
		private CLog				m_log;
		private string				m_docPath = "";
		private CActions			m_actions = null;
		private Thread				m_mainThread = null;

		/// <summary>
		/// Event log used by the static log helpers, which write nothing while it is null.
		/// </summary>
		public static EventLog		GLog
		{
			get
			{
				return gLog;
			}

			set
			{
				gLog = value;
			}
		}

		private static void LogSystemError(string msg)
		{
			if (gLog != null) gLog.WriteEntry(msg, EventLogEntryType.Error);
		}

		private static void LogSystemInfo(string msg)
		{
			if (gLog != null) gLog.WriteEntry(msg, EventLogEntryType.Information);
		}

		public CMain()
		{
			try
			{
				// RunLoop constructs this object on its own thread, so this is the loop thread
				// that ForceStop aborts.
				m_mainThread = Thread.CurrentThread;
			}
			catch(Exception)
			{
			}
		}

		private void ForceStop()
		{
			try
			{
				// Raises ThreadAbortException in the loop thread; any failure to do so is ignored.
				m_mainThread.Abort();
			}
			catch(Exception)
			{
			}
		}

		public CActions Actions
		{
			get
			{
				return m_actions;
			}
		}

		public short Interval
		{
			get
			{
				return m_interval;
			}
		}

		public bool TimeScheduler
		{
			get
			{
				return m_timeScheduler;
			}
		}

		public CLog GetLog()
		{
			return m_log;
		}

		/// <summary>
		/// The static event that RunLoop sets when its loop ends and that Stop waits on.
		/// </summary>
		public ManualResetEvent Event
		{
			get
			{
				return m_event;
			}
		}

		public bool InitObjects()
		{
			try
			{
				// open document
				m_doc= new CfgLib.CoDocClass();
				// The current directory becomes the install folder, or "." when the value is
				// empty, so relative paths used later resolve from it.
				string strDir = CUtils.ReadRegistry("Install_Dir");
				if (strDir.Length == 0)
				{
					strDir = ".";
				}

				Directory.SetCurrentDirectory(strDir);
				// Without a document path nothing can run; the log does not exist yet, so this
				// error goes only to the event log.
				m_docPath = CUtils.ReadRegistry("DocPath");
				if (m_docPath.Length == 0)
				{
					LogSystemError("Error: No project was selected for an execution");
					return false;
				}

				m_doc.Load(m_docPath);

				//Create Log
				m_log = CLog.CreateLog(m_doc, gLog);

				// From here on errors also reach the document-based log; returning false here
				// makes RunLoop skip its loop and go straight to cleanup.
				if (!m_doc.Enabled)
				{
					LogSystemError("Error: Project was not enabled for an execution");
					m_log.WriteLine("Error: Project was not enabled for an execution");
					return false;
				}


				m_log.ClearMailMsg();
				
				// Interval and scheduler settings are read only here; DoProcessing reloads the
				// document but does not refresh them.
				m_interval = m_doc.Interval;
				m_timeScheduler = m_doc.TimeScheduler;
				m_timeSchedulerString = m_doc.TimeSchedulerString;
  
				// create resolver
				m_resolver= new ResLib.CoResolverClass();

				// create mailer
				m_mail= new ATLMailerLib.CoMailerClass();

				// Must follow the resolver's creation, because the startup message reads its Trial
				// flag.
				ShowStartupMessage();
			}
			catch(Exception e)
			{
				LogSystemError(e.Message);
				if (m_log != null)
					m_log.WriteLine(e.Message, CMsgType.ReportErrors);
				return false;
			}
			
			return true;
		}

		public void FreeObjects()
		{
			try
			{
				
				if (m_doc != null)
				{
					m_doc = null;
				}

				if (m_mail != null)
				{
					m_mail = null;
				}
				if (m_resolver != null)
				{

					m_resolver = null;
				}
				
				// Exceptions raised while releasing are swallowed.
				m_log.Dispose();
			}
			catch(Exception)
			{
			}
		}

		public bool CreateFtpObject(CLog log, bool ftpLog)
		{
			// A new container is built for each FTP profile and released by FreeFtpObject once
			// that profile is done.
			m_ftp = new FtpContainer(log, ftpLog);
			return m_ftp.CreateFtpObject();
		}

		public void FreeFtpObject()
		{
			if (m_ftp != null)
				m_ftp.FreeFtpObject();
		}

		public bool MatchSchedulerTime()
		{
			if (!m_timeScheduler)
				return false;
			if (m_timeSchedulerString.Length == 0)
				return false;
			DateTime now = DateTime.Now;
			// A minute that matched is not matched again by the loop's later passes through it.
			DateTime minute = now.Date.AddHours(now.Hour).AddMinutes(now.Minute);
			if (minute == m_timeSchedulerMinute)
				return false;
			// Times are separated by spaces, and empty entries from repeated spaces are skipped.
			// The first matching entry records the minute and ends the search.
			string[] arrayOfTimes = m_timeSchedulerString.Split(" ".ToCharArray());
			for(int i = 0; i < arrayOfTimes.Length; i++)
			{
				if (arrayOfTimes[i].Length != 0)
				{
					if (MatchTimeMask(now, arrayOfTimes[i]))
					{
						m_timeSchedulerMinute = minute;
						return true;
					}
				}
			}
			return false;
		}


		/// <summary>
		/// A mask is "day,time". The day is "*" or a weekday name compared case-insensitively, and
		/// the time must equal ToShortTimeString exactly, so its format follows the current
		/// culture. Where that gives "14:30", "*,14:30" matches daily and "friday,14:30" only on
		/// Fridays. Masks without exactly one comma never match.
		/// </summary>
		private bool MatchTimeMask(DateTime now, string strTimeMask)
		{
			// Matches during any second of the minute, since the loop's passes take a little over
			// a second each and may skip second 0; MatchSchedulerTime fires a minute once.
			string[] arrayTimes = strTimeMask.Split(",".ToCharArray());
			if (arrayTimes.Length == 2)
			{
				string shortTime = now.ToShortTimeString();
				if (arrayTimes[0] == "*" && arrayTimes[1] == shortTime)
					return true;
				if (String.Compare(arrayTimes[0], now.DayOfWeek.ToString(), true) == 0 && arrayTimes[1] == shortTime)
					return true;
			}
			return false;
		}

		private void ShowStartupMessage()
		{
			try
			{

				// A monitor is opened just for these messages and closed afterwards. Failures are
				// logged and do not make InitObjects fail.
				CMonitor monitor = new CMonitor();
				monitor.Open();
				string msg = "Service started.";
				ShowMonitorMsg(monitor, msg, FtpSyncMonitorLib.FTPSYNC.FTPSYNC_IDLE);
				if (m_resolver.Trial)
				{
					msg = "Trial period expired. All synchronization tasks will be ignored.";
					ShowMonitorMsg(monitor, msg, FtpSyncMonitorLib.FTPSYNC.FTPSYNC_IDLE);
					msg = "Please visit www.product-site.example to register this software.";
					ShowMonitorMsg(monitor, msg, FtpSyncMonitorLib.FTPSYNC.FTPSYNC_IDLE);
				}
				monitor.Close();
				monitor = null;
			}
			catch (Exception eMonitor)
			{
				m_log.WriteLine(eMonitor.Message);
			}

		}

		/// <summary>
		/// Each message goes to the log and to the monitor; monitor errors are ignored so they
		/// never interrupt the caller.
		/// </summary>
		private void ShowMonitorMsg(CMonitor monitor, string msg, FtpSyncMonitorLib.FTPSYNC ftpSyncMode)
		{
			try
			{
				m_log.WriteLine(msg);
				monitor.SetMode(ftpSyncMode);
				monitor.SetMsg(msg);
				monitor.Log();			
			}
			catch (Exception){}
		}

		/// <summary>
		/// Asks the monitor whether an immediate run was requested; any failure is logged and
		/// counts as no request.
		/// </summary>
		private bool IsExec()
		{
			try
			{

				CMonitor monitor = new CMonitor();
				monitor.Open();
				bool exec = monitor.IsExec();
				monitor.Close();
				monitor = null;
				return exec;
			}
			catch (Exception eMonitor)
			{
				m_log.WriteLine(eMonitor.Message);
			}
			return false;
		}

		public void DoProcessing()
		{
			LogSystemInfo("Do Processing");
			// Rotation comes before the Trial check, so it happens on every run, even one that
			// does nothing else.
			m_log.Rotate();
			if (m_resolver.Trial)
				return;
			bool bRun = false;
			
			// The document is reloaded on each run, so profile changes in the file take effect
			// without restarting.
			m_doc.Load(m_docPath);
			CReportWriter report = new CReportWriter();
			report.Load();

			// Profile types are tested by separate ifs. bRun records whether any enabled profile
			// ran, which decides whether the log is mailed.
			for(short i = 0; i < m_doc.CountProfiles; i++)
			{
				CfgLib.CoProfile	clPro = m_doc.GetProfile(i);

				// check the enable flag
				if (clPro.Enabled)
				{
					// sync profile
					if (clPro.ProType == CfgLib.PROFILE_TYPE.FTP_PROFILE)
					{
						bRun = true;
						// The FTP object exists only for this profile. It is freed even when login
						// fails, and the connection is closed only after a successful open.
						if (CreateFtpObject(m_log, m_doc.FtpLog))
						{
							if (OpenFTP(clPro))
							{
								report.AddFtpServer("ftp://"+clPro.HostName+clPro.FtpPath);
								Resolve(clPro, report);
								CloseFTP();
							}
							FreeFtpObject();
						}
					}

					// run executable profile

					if (clPro.ProType == CfgLib.PROFILE_TYPE.EXECUTABLE_PROFILE || clPro.ProType == CfgLib.PROFILE_TYPE.BATCH_FILE_PROFILE || clPro.ProType == CfgLib.PROFILE_TYPE.BACKUP_PROFILE)
					{
						bRun = true;
						RunExecutable(clPro);
					}

					// sync local DIR

					if (clPro.ProType == CfgLib.PROFILE_TYPE.LOCAL_FOLDER)
					{
						bRun = true;
						// Args holds the whole synchronization command, which is logged and passed
						// to CFolder unchanged.
						CFolder		folder = new CFolder();
						string		syncCmd = clPro.Args;
						m_log.WriteLine(syncCmd);

						folder.Synchronize(syncCmd);
					}


					if (clPro.ProType == CfgLib.PROFILE_TYPE.ARCHIVE_FOLDERS)
					{
						bRun = true;
						CreateArchive(clPro);
					}

					if (clPro.ProType == CfgLib.PROFILE_TYPE.EXTRACT_ARCHIVE)
					{
						bRun = true;
						ExtractArchive(clPro);
					}
				}
			}

			report.Write();
			
			try
			{
				bool bErrors = false;
				// m_actions is the one built by the latest FTP profile, possibly in an earlier
				// run. A nonzero ActionCounter marks the mail as reporting errors, and the counter
				// is cleared after mailing.
				if (m_actions != null && m_actions.ActionCounter != 0)
					bErrors = true;
				if (m_mail != null)
				{
					if (bRun)
					{
						m_log.SendMail(m_mail, bErrors);
						m_actions.ActionCounter = 0;
					}
				}
			}
			catch (Exception)
			{
			}
	
		}

		/// <summary>
		/// Runs the profile's program in its working directory and reports the command line and
		/// exit code through the monitor; exceptions are logged.
		/// </summary>
		private void RunExecutable(CfgLib.CoProfile profile)
		{
			try
			{
				// open monitor
				CMonitor monitor = new CMonitor();
				monitor.Open();
				int exitCode = 0;
				CExec exec = new CExec();
				exec.WorkingDirecory = profile.WorkingDirectory;
				string strMsg = profile.ExecPath + " " + profile.Args;
				monitor.SetMsg(strMsg);
				monitor.Log();
				exec.RunExec(profile.ExecPath, profile.Args, false, ref exitCode);
				strMsg = String.Format(@"Process '{0}' exit with code {1}", profile.ExecPath, exitCode);
				monitor.SetMsg(strMsg);
				monitor.Log();
				monitor.Close();
				monitor = null;
			}
			catch (Exception eMonitor)
			{
				m_log.WriteLine(eMonitor.Message);
			}
		}

		private void CreateArchive(CfgLib.CoProfile profile)
		{
			try
			{

				// open monitor
				CMonitor monitor = new CMonitor();
				monitor.Open();

				// prepare the archive
				CArchive arch = new CArchive();
				// Folder paths are separated by semicolons; the profile's exclusion masks are
				// copied as they are.
				string[] arPaths = profile.ArchiveFolderPaths.Split(";".ToCharArray());
				for(int i = 0; i < arPaths.Length; i ++)
				{
					arch.AddPath(arPaths[i]);
				}
				
				for(int i = 0; i < profile.CountExcludeMasks; i++)
				{
					CfgLib.CoMaskItem mask = profile.GetExcludeMask((short)i);
					arch.AddMask(mask.Mask);
				}

				// create the archive
				string strMsg = "Create archive: " + profile.ArchiveFilePath;
				m_log.WriteLine(strMsg);
				monitor.SetMsg(strMsg);
				monitor.Log();
				bool bSuccessfull = arch.CreateArchive(profile.ArchiveFilePath);
				if(bSuccessfull)
				{
					strMsg = String.Format(@"Archive '{0}' was created successfully", arch.FilePath);
				}
				else
				{
					strMsg = String.Format(@"Archive '{0}' creation error", arch.FilePath);
				}
				m_log.WriteLine(strMsg);
				monitor.SetMsg(strMsg);
				monitor.Log();

				// crypt the archive
				if (bSuccessfull && profile.ArchiveCrypted)
				{
					strMsg = "Encrypt archive: " + arch.FilePath;
					m_log.WriteLine(strMsg);
					monitor.SetMsg(strMsg);
					monitor.Log();

					arch.Password = profile.ArchivePassword;
					// The encrypted copy gets ".enc" appended, so "b.zip" becomes "b.zip.enc", and
					// Encrypt deletes the plain zip once it succeeds.
					string destPath = arch.FilePath + ".enc";
					bSuccessfull = arch.Encrypt(arch.FilePath, destPath);
					if (bSuccessfull)
					{
						strMsg = String.Format(@"Archive '{0}' was encrypted successfully", arch.FilePath);
					}
					else
					{
						strMsg = String.Format(@"Archive '{0}' encryption error", arch.FilePath);
					}
					m_log.WriteLine(strMsg);
					monitor.SetMsg(strMsg);
					monitor.Log();
				}
				monitor.Close();
				monitor = null;
			}
			catch(Exception e)
			{
				m_log.WriteLine(e.Message);
			}
		}

		private void ExtractArchive(CfgLib.CoProfile profile)
		{
			try
			{
				// open monitor
				CMonitor monitor = new CMonitor();
				monitor.Open();

				// prepare the archive
				CArchive arch = new CArchive();
				
				// The destination is the folder-path field with every semicolon removed, so
				// "D:\Out;" gives "D:\Out".
				string destFolderPath = profile.ArchiveFolderPaths.Replace(";", "");
				string archivePath = profile.ArchiveFilePath;
				// DeleteObsoleteFiles also decides whether the archive is deleted after
				// extraction.
				bool removeArchive = profile.DeleteObsoleteFiles;
				bool bSuccessfull = true;

				// decrypt
				if (profile.ArchiveCrypted)
				{
					string strMsg = "Decrypt archive: " + archivePath;
					m_log.WriteLine(strMsg);
					monitor.SetMsg(strMsg);
					monitor.Log();

					arch.Password = profile.ArchivePassword;
					string tmpPath = "";
					// Decryption writes to a ".dec" name, then renames it to that name without
					// ".dec". "b.zip.enc" goes through "b.zip.dec" to "b.zip", and "b.zip" goes
					// through "b.zip.dec" back to "b.zip", a name that is free because Decrypt
					// deleted the source.
					string ext = Path.GetExtension(archivePath);
					if (ext.ToLower() == ".enc")
					{
						tmpPath = Path.ChangeExtension(archivePath, ".dec");
					}
					else
					{
						tmpPath = archivePath + ".dec";
					}
					bSuccessfull = arch.Decrypt(archivePath, tmpPath);
					if (bSuccessfull)
					{
						archivePath = tmpPath.Substring(0, tmpPath.Length - ".dec".Length);
						File.Move(tmpPath, archivePath);
						strMsg = String.Format(@"Archive '{0}' was decrypted successfully", archivePath);
					}
					else
					{
						strMsg = String.Format(@"Archive '{0}' decryption error", archivePath);
					}
					m_log.WriteLine(strMsg);
					monitor.SetMsg(strMsg);
					monitor.Log();
				}

				// extract the archive
				if (bSuccessfull)
				{
					// Reached only when decryption succeeded; for unencrypted archives
					// bSuccessfull is still true.
					string strMsg = "Extract archive: " + archivePath;
					m_log.WriteLine(strMsg);
					monitor.SetMsg(strMsg);
					monitor.Log();

					bSuccessfull = arch.ExtractArchive(archivePath, destFolderPath, removeArchive);

					if(bSuccessfull)
					{
						strMsg = String.Format(@"Archive '{0}' was extracted successfully", archivePath);
					}
					else
					{
						strMsg = String.Format(@"Archive '{0}' extraction error", archivePath);
					}
					m_log.WriteLine(strMsg);
					monitor.SetMsg(strMsg);
					monitor.Log();
				}

				monitor.Close();
				monitor = null;
			}
			catch(Exception e)
			{
				m_log.WriteLine(e.Message);
			}
		}

		/// <summary>
		/// Returns the server whose Host is the name, or null when there is none.
		/// </summary>
		private CfgLib.CoServer FindServerByName(string name)
		{
			CfgLib.CoServer srv = null;
			for(short i = 0; i < m_doc.CountServers; i++)
			{
				srv = m_doc.GetServer(i);
				// The comparison is exact and case-sensitive, and the first server with that host
				// wins.
				if (srv.Host == name)
					return srv;
			}
			return null;
		}

		public bool OpenFTP(CfgLib.CoProfile profile)
		{
			bool bRes = true;
			// When no server matches, clSrv is null and the first property access throws; the
			// exception is logged and false is returned.
			CfgLib.CoServer	clSrv = FindServerByName(profile.HostName);
				
			try
			{
				m_ftp.FTP.Host = clSrv.Host;
				m_ftp.FTP.Port = clSrv.Port;
				// Time-outs under 20 are raised to 20: 5 becomes 20, and 45 stays 45.
				if (m_doc.FtpTimeOut < 20)
					m_ftp.FTP.TimeOut = 20;
				else
					m_ftp.FTP.TimeOut = m_doc.FtpTimeOut;
				// The stored mode number is cast straight to the FTP library's enum, so both must
				// use the same numbering.
				m_ftp.FTP.ftpmode = (FTPSLib.ftpmode)clSrv.FtpMode;
				// Login comes last, after host, port, time-out and mode are set.
				m_ftp.FTP.login(clSrv.User, clSrv.Password);
			}
			catch(Exception ex)
			{
				m_log.WriteLine(ex.Message, CMsgType.ReportErrors);
				bRes = false;
			}
			finally
			{
				clSrv = null;
			}
			
			return bRes;
		}

		public void Resolve(CfgLib.CoProfile clPro, CReportWriter report)
		{
			try
			{
				//FTP
				string strFtp = "ftp://" + clPro.HostName + clPro.FtpPath;
				MonitorStartResolving(strFtp);
				
				// set parameters
				m_resolver.RemoveAll();
				m_resolver.RemoveAllMasks();

				string strDbPath = CUtils.GetDbPath() + "\\" + clPro.DbFilePath;
				m_resolver.DbFilePath = strDbPath;
				
				// Any ConflictAction other than these three leaves ConflictResolving as it was.
				if (clPro.ConflictAction == CfgLib.CONFLICT_ACTION.IGNORE_CONFLICT)
					m_resolver.ConflictResolving = ResLib.CONFLICT_RESOLVING.IGNORE_CONFLICT;
				
				if (clPro.ConflictAction == CfgLib.CONFLICT_ACTION.LATEST_CONFLICT)
					m_resolver.ConflictResolving = ResLib.CONFLICT_RESOLVING.LATEST_CONFLICT;

				if (clPro.ConflictAction == CfgLib.CONFLICT_ACTION.OLDEST_CONFLICT)
					m_resolver.ConflictResolving = ResLib.CONFLICT_RESOLVING.OLDEST_CONFLICT;

				m_resolver.Download = clPro.Download;
				m_resolver.Upload = clPro.Upload;
				m_resolver.Recurrent = clPro.Recurrent;
				
				m_resolver.FindObsoleteLocal = clPro.DeleteObsoleteFiles;
                m_resolver.FindObsoleteFTP = clPro.DelFtpObsoleteFiles;
				
				m_resolver.FolderPath = clPro.path;
				m_resolver.FtpFolderPath = clPro.FtpPath;

				// Masks are added only when the profile enables them, and every setting must be in
				// place before the resolver's Load below.
				m_resolver.ExcludeMasks = clPro.UseMasks;
				if (m_resolver.ExcludeMasks)
					for(short i = 0; i < clPro.CountExcludeMasks; i++)
					{
						CfgLib.CoMaskItem mask = clPro.GetExcludeMask(i);
						m_resolver.AddMask(mask);
					}

				// load resolver parameters
				m_resolver.Load();
	
				// create new collection
				CNewCollections coll = new CNewCollections(m_ftp.FTP, clPro.Recurrent);
				coll.FtpPath = clPro.FtpPath;
				coll.Path = clPro.path;

				// create actions
				m_actions = new CActions(m_ftp.FTP, report);

				// start resolver
				if (!coll.Load(m_resolver))
				{
					// When the collections fail to load, the monitor is set back to idle and the
					// resolver state is not saved.
					MonitorStopResolving();
					return;
				}

				m_resolver.NoSync = clPro.NoSync;
				m_resolver.Resolve();

				// copy new collections to the actions
				m_actions.DeleteObsolete = clPro.DeleteObsoleteFiles;
				m_actions.DeleteFtpObsolete = clPro.DelFtpObsoleteFiles;
                m_actions.Upload = clPro.Upload;
				m_actions.Download = clPro.Download;
				// DeleteSourceFiles is set only for NoSync profiles; otherwise it keeps the value
				// of the newly built CActions.
				if (clPro.NoSync)
					m_actions.DeleteSourceFiles = clPro.DelSourceFiles;
				
				// run actions
				m_actions.Run(m_resolver);
				if (m_actions.Error)
				{
					m_log.WriteLine("Found transfer errors in this transaction");
				}

				// Resolver state is saved only after the actions ran without throwing.
				m_resolver.Save();
			}
			catch(Exception ex)
			{
				m_log.WriteLine(ex.Message, CMsgType.ReportErrors);
			}

			MonitorStopResolving();
		}

		public void CloseFTP()
		{
			try
			{
				if (m_ftp != null && m_ftp.FTP != null)
					m_ftp.FTP.close();
			}
			catch (Exception){}
		}

		/// <summary>
		/// Like the other monitor helpers, this opens its own monitor for one message and ignores
		/// failures.
		/// </summary>
		private void MonitorStartResolving(string strProfileName)
		{
			try
			{
				CMonitor monitor = new CMonitor();
				monitor.Open();
				string strMsg = "Start synchronization: " + strProfileName;
				ShowMonitorMsg(monitor, strMsg, FtpSyncMonitorLib.FTPSYNC.FTPSYNC_WORK);
				monitor.Close();
				monitor = null;
			}
			catch (Exception){}
		}

		private void MonitorStopResolving()
		{
			try
			{
				CMonitor monitor = new CMonitor();
				monitor.Open();
				string strMsg = "Synchronization completed.";
				ShowMonitorMsg(monitor, strMsg, FtpSyncMonitorLib.FTPSYNC.FTPSYNC_IDLE);
				monitor.Close();
				monitor = null;
			}
			catch (Exception){}
		}

		private void MonitorServiceStop()
		{
			try
			{
				CMonitor monitor = new CMonitor();
				monitor.Open();
				ShowMonitorMsg(monitor, "Service stopped.", FtpSyncMonitorLib.FTPSYNC.FTPSYNC_STOP);
				monitor.Close();
				monitor = null;
			}
			catch (Exception){}
		}

		[STAThread]
		public static void RunLoop() 
		{
			try
			{

			
				// iCounter counts one-second passes since the last interval or on-demand run;
				// executionCounter counts runs of DoProcessing.
				int iCounter = 0;
				stop = false;

				int executionCounter = 0;

				main = new CMain();
				if (main.InitObjects())
				{

				LogSystemInfo("Interval: " + main.Interval);

				// run ftpsychr
				try
				{
					LogSystemInfo("Executing Directory: " + Directory.GetCurrentDirectory());
					executionCounter++;
					// The first run happens right after start-up, before any waiting.
					main.DoProcessing();
				}
				catch(Exception eProcess)
				{
					LogSystemError("DoProcessing: " + eProcess.Message);
					LogSystemError("Stack Trace: " + eProcess.StackTrace);
					LogSystemError("Source: " + eProcess.Source);
				}
						
				while (!stop)
				{

					// Checked on every pass, so a collection happens each second while the run
					// count is a multiple of ten.
					if (executionCounter % 10 == 0)
					{
						GC.Collect();
					}
					Thread.Sleep(1000);
					if (main.IsExec()) 
					{
						try
						{
							LogSystemInfo("Executing Directory: " + Directory.GetCurrentDirectory());
							executionCounter++;
							main.DoProcessing();
						}
						catch(Exception e)
						{
							LogSystemError("DoProcessing: " + e.Message);
						}
						iCounter = 0;
					}
					// With Interval 10, DoProcessing runs when iCounter reaches 600, roughly ten
					// minutes of passes. An on-demand run also resets the count.
					if (main.TimeScheduler == false && main.Interval * 60 == iCounter)
					{
						try
						{
							LogSystemInfo("Executing Directory: " + Directory.GetCurrentDirectory());
							executionCounter++;
							main.DoProcessing();
						}
						catch(Exception e)
						{
							LogSystemError("DoProcessing: " + e.Message);
						}
						iCounter = 0;
					}
					if (main.m_timeScheduler && main.MatchSchedulerTime())
					{
						try
						{
							LogSystemInfo("Executing Directory: " + Directory.GetCurrentDirectory());
							executionCounter++;
							main.DoProcessing();
						}
						catch(Exception e)
						{
							LogSystemError("DoProcessing: " + e.Message);
						}
						// Skips the increment, so a scheduled pass does not advance the interval
						// count.
						continue;
					}
					iCounter ++;
				}
				}

				// Signalled before cleanup, so a Stop waiting on the event returns as soon as the
				// loop has ended.
				main.Event.Set();
				try
				{
					main.MonitorServiceStop();
				}
				catch (Exception) {}

				main.FreeObjects();
				main = null;
			}
			catch(Exception)
			{
			}
		}

		public static void TestStop()
		{
			try
			{
				// Waits one minute, then stops the loop.
				System.Threading.Thread.Sleep(60000);
			}
			catch(Exception)
			{
			}
			Stop();
		}

		public static bool Stop()
		{
			bool res = false;
			try
			{
				// Tells the running actions to stop before setting the loop's flag.
				if(main != null && main.Actions != null)
					main.Actions.Stop = true;
				stop = true;
				// Waits up to 20 seconds for RunLoop to set the event. The event is then reset so
				// a later RunLoop can be awaited again.
				res = m_event.WaitOne(20000, false);
				// stop thread was sucessfull
				m_event.Reset();
				
				// On time-out the monitor is told the service stopped, and the loop thread is
				// aborted.
				if(!res && main != null)
				{
					main.MonitorServiceStop();
					main.ForceStop();
				}
			}
			catch(Exception)
			{
			}
			return res;
		}

		/// <summary>
		/// Shared between the thread running RunLoop and the thread calling Stop.
		/// </summary>
		private static CMain							main = null;
		private static bool								stop = false;
		private static ManualResetEvent					m_event = new ManualResetEvent(false);
		private static System.Diagnostics.EventLog		gLog = null;
	}
}
