using System;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Threading.Tasks;
namespace FTPSyncSrv
{
	public class CExec
	{
		const int ERROR_FILE_NOT_FOUND = 2;
		const int ERROR_ACCESS_DENIED  = 5;
		public CExec(string dtsPath)
		{
			m_dtsPath = dtsPath;
			m_log = CLog.GetLog();
		}
		public CExec()
		{
			m_log = CLog.GetLog();
		}
		/// <summary>
		/// Сommand that will be executed
		/// </summary>
		public string EXEPath
		{
			get
			{
				return m_dtsPath;
			}
			set
			{
				m_dtsPath = value;
			}
		}

		public string WorkingDirecory
		{
			get
			{
				return m_workingDirectory;
			}
			set
			{
				m_workingDirectory = value;
			}
		}
		public int Timeout
		{
			get
			{
				return m_timeout;
			}
			set
			{
				m_timeout = value;
			}
		}

		public string DataFilePath
		{
			get
			{
				return m_dataFilePath;
			}
			set
			{
				m_dataFilePath = value;
			}
		}

		/// <summary>
		/// Start DTSRun.exe process
		/// </summary>
		/// <param name="arguments"></param>
		/// <returns>True if process was started</returns>
		public bool RunDTS(string arguments)
		{
			// While m_dts is set, RunExec leaves the child's output unredirected, so none of it is
			// logged. A nonzero exit code is only logged; the result stays true if the process
			// started and ended within the timeout.
			m_dts = true;
			bool retCode = false;
			try
			{
				int exitcode = 0;
				retCode = RunExec(
					m_dtsPath,
					arguments,
					false, //Do not open console window
					ref exitcode);
				if (!retCode)
				{
					m_log.WriteLine("Error while execution");
					m_dts = false;
					return false;
				}
				if (exitcode != 0)
				{
					string r = string.Format(
						"Application exit code {0} not equals 0",
						exitcode);
					m_log.WriteLine(r);
				}
			}
			catch(Exception x)
			{
				m_log.WriteLine(x.Message);
				retCode = false;
			}
			m_dts = false;
			return retCode;
		}

		public void ProcessWindowsScript(ref string exePath, ref string cmdArgs)
		{
			// Matching ignores case. Example: C:\my scripts\t.js with arguments x becomes
			// cscript.exe with arguments "C:\my scripts\t.js" x.
			if(exePath.ToLower().EndsWith(".js"))
			{
				m_script = true;
				//cscript.exe "c:\scripts\title.js" "This is my title"
			}
			if(exePath.ToLower().EndsWith(".vbs"))
			{
				m_script = true;
				//cscript //E:VBScript "c:\scripts\title.vbs" "This is my title"
			}
			// m_script stays set until RunExec returns; ReadPipe uses it to choose which streams
			// to log.
			if(m_script)
			{
				if(exePath.IndexOf(" ") != -1)
				{   //path contains spaces, must be quoted
					exePath = "\"" + exePath + "\"";
				}
				cmdArgs = exePath + " " + cmdArgs; 
				exePath = "cscript.exe"; //WSCRIPT.EXE; CSCRIPT.EXE; 
			}
		}

		public bool RunExec(string exePath, string cmdArgs, bool createWindow, ref int exitCode)
		{
			bool retCode = false;
			Process myProcess = new Process();
			try
			{
				ProcessWindowsScript(ref exePath, ref cmdArgs);
				myProcess.StartInfo.FileName = exePath;
				myProcess.StartInfo.Arguments = cmdArgs;
				// An empty or nonexistent working directory falls back to the service's current
				// directory.
				if(m_workingDirectory.Length == 0 || !Directory.Exists(m_workingDirectory))
				{
					myProcess.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
				}
				else
				{
					myProcess.StartInfo.WorkingDirectory = m_workingDirectory;
				}
				
				myProcess.StartInfo.CreateNoWindow = !createWindow;
				myProcess.StartInfo.CreateNoWindow = true;
				myProcess.StartInfo.UseShellExecute = false; //Must be set to safe redirect
				if(!m_dts)
				{
					myProcess.StartInfo.RedirectStandardError = true;
					myProcess.StartInfo.RedirectStandardOutput = true;
				}
				m_log.WriteLine(myProcess.StartInfo.FileName + " " + myProcess.StartInfo.Arguments);
				if (myProcess.Start())
				{
					retCode = true;
				}
							
				// Example: the default 180 seconds gives 180000 ms. Both redirected streams are read
				// in the background from the start, so the child never blocks on a full pipe and the
				// timed wait covers the whole run.
				int msecTimeout = m_timeout*1000; //seconds to msec				
				Task<string> output = m_dts ? null : myProcess.StandardOutput.ReadToEndAsync();
				Task<string> error = m_dts ? null : myProcess.StandardError.ReadToEndAsync();
				myProcess.WaitForExit(msecTimeout); 
				// On timeout the process is killed, exitCode becomes -1 and false is returned.
				if(!(myProcess.HasExited))
				{
					myProcess.Kill(); 
					exitCode = -1;
					retCode = false;
					m_log.WriteLine("Host application was waiting for " +
						"the end of owned process for a too long time - process terminated");
					m_script = false;
					return retCode;
				}
				exitCode = myProcess.ExitCode;
				//The log is read once the exit code is known
				if(!m_dts)
				{
					ReadPipe(new StringReader(output.Result), new StringReader(error.Result), exitCode);
				}
				string rc = string.Format("Application exit with code {0}", exitCode);
				m_log.WriteLine(rc);
				myProcess.Close();
			}
			catch(Win32Exception e)
			{
				// Only these two native codes get a hint in the log; any Win32Exception returns
				// false.
				if(e.NativeErrorCode == ERROR_FILE_NOT_FOUND)
				{
					string message = e.Message + ". Check the path.";
					m_log.WriteLine(message);
				}
				else if (e.NativeErrorCode == ERROR_ACCESS_DENIED)
				{
					string message = e.Message +
						". You do not have permission to execute this file.";
					m_log.WriteLine(message);
				}
				retCode = false;
			}
			finally
			{
				myProcess.Close();
			}
			m_script = false;
			return retCode;
		}

		/// <summary>
		/// For scripts, stderr is logged first, then stdout. Other non-DTS runs log stdout when
		/// exitCode is 0 and stderr otherwise.
		/// </summary>
		void ReadPipe(TextReader standardOutput, TextReader standardError, int exitCode)
		{
			string line = "";
			if(m_script)
			{
				while ((line = standardError.ReadLine()) != null) 
				{
					m_log.WriteLine(line);
				}			
				line = "";
				while ((line = standardOutput.ReadLine()) != null) 
				{
					m_log.WriteLine(line);
				}
				return;
			}
			if(!m_dts) 
			{
				if (exitCode == 0)
				{
                    //Successfully completed
					while ((line = standardOutput.ReadLine()) != null) 
					{
						m_log.WriteLine(line);
					}
				}
				else
				{
					//Failed
					line = "";
					while ((line = standardError.ReadLine()) != null) 
					{
						m_log.WriteLine(line);
					}
				}
			}
		}
		CLog m_log;
		bool m_dts = false;
		bool m_script = false;
		string m_dtsPath = "dtsrun.exe";
		///<summary>
		/// Timeout host process wait for end of owned process, seconds. Deafult 180 sec (3 minutes)
		///</summary>
		int m_timeout = 180; 
		string m_dataFilePath = "";
		///<summary>
		/// Working Directory
		///</summary>
		string m_workingDirectory = "";
	}
}
