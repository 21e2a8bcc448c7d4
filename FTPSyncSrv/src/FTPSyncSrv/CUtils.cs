/*
 * Static helpers for the service that read a named value from a fixed HKLM key, locate and create
 * the shared data folder, and split a command line into arguments, alongside the report message
 * and action enums; they share only the folder-name constant.
 */
using System;
using System.Collections;
using System.Text;

namespace FTPSyncSrv
{
	/// <summary>
	/// Тип сообщения в отчет
	/// </summary>
	public enum CMsgType : int
	{ ReportActions, ReportConflicts, ReportErrors, ReportNew };

	/// <summary>
	/// Тип действия для отчета
	/// </summary>
	public enum ReportAction : int
	{
		Download = 0,
		Upload = 1,
		Obsolete = 2,
		ObsoleteFTP = 3,
		Banned = 4,
	};

	/// <summary>
	/// Помошник для сервиса
	/// </summary>
	public class CUtils
	{
		private const string APPFOLDER = "FtpSync";
	
	
		/// <summary>
		/// Returns an empty string when the key is absent or any step throws, including when the
		/// value is missing.
		/// </summary>
		public static string ReadRegistry(string name)
		{
			string res = "";
			try
			{
			Microsoft.Win32.RegistryKey IRegKey; 
			IRegKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\BELDEREN\FTPSync");
			if(IRegKey != null)
			{
				object obj = IRegKey.GetValue(name);
				IRegKey.Close();
				res = obj.ToString();
			}

			}
			catch(Exception)
			{}
			return res;
		}

		/// <summary>
		/// Returns CommonApplicationData plus \FtpSync, creating it if needed, or an empty string
		/// after writing the error to the console.
		/// </summary>
		public static string GetDbPath()
		{
			string path;
			try
			{
				path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				path += @"\" + APPFOLDER;
				if(!System.IO.Directory.Exists(path))
				{
					System.IO.Directory.CreateDirectory(path);
			
				}
			}
			catch(Exception e)
			{
				System.Console.WriteLine(e.ToString());
				path = "";
			}
			return path;
		}


		/// <summary>
		/// Quotes toggle grouping and are dropped, and spaces split only outside quotes, so a "b c"
		/// d gives a, b c and d, with repeated spaces adding no empty items.
		/// </summary>
		public static string[] Split(string strArg)
		{
			ArrayList arlsResult = new ArrayList();
			bool bQuotes = false;
			StringBuilder strArgument = new StringBuilder();
			for (int i = 0; i < strArg.Length; i++)
			{
				char ch = strArg[i];
				if (ch == '"')
				{
					bQuotes = !bQuotes;
				}
				else if (bQuotes == true)
				{
					strArgument.Append(ch);
				}
				else if (ch == ' ')
				{
					if (strArgument.Length != 0)
					{
						arlsResult.Add(strArgument.ToString());
						strArgument.Length = 0;
					}
				}
				else
				{
					strArgument.Append(ch);
				}
			}
			if (strArgument.Length != 0)
			{
				arlsResult.Add(strArgument.ToString());
			}
			return (string[])arlsResult.ToArray(typeof(string));
		}
	}
}
