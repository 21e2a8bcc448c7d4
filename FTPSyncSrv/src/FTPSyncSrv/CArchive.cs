/*
 * Builds, extracts, encrypts and decrypts zip archives through the ZipLib COM objects. Each of the
 * four operations logs an exception to the shared CLog and returns false instead of throwing. A
 * caller adds exclusion masks and folder paths, then calls CreateArchive, which expands the date
 * and time placeholders in the target name and records it in FilePath. Encrypt and Decrypt hand
 * Password to the crypt object and delete their input file once the call returns without error.
 */
using System;
using ZipLib;
using System.IO;
using System.Collections;

namespace FTPSyncSrv
{
	public class CArchive
	{
		public CArchive()
		{
			m_log = CLog.GetLog();
		}

		public void AddMask(string mask)
		{
			m_alMasks.Add(mask);
		}

		public void AddPath(string folder)
		{
			m_alPaths.Add(folder);
		}

		private string m_password = "";
		public string Password
		{
			get
			{
				return m_password;
			}

			set
			{
				m_password = value;
			}
		}

		private string m_filePath = "";
		public string FilePath
		{
			get
			{
				return m_filePath;
			}
		}

		/// <summary>
		/// Replaces {$date} and {$time}. Each field is padded to width two with spaces, then the
		/// spaces become zeros: at 9:05:07 the time is " 9 5 7", which becomes "090507". The date
		/// puts the month first only in en-US, otherwise the day first, followed by the full year.
		/// </summary>
		protected string AppendDateTime(string archPath)
		{
			DateTime now = DateTime.Now;
			string strDate;
			if (System.Globalization.CultureInfo.CurrentCulture.Name == "en-US")
				strDate = String.Format(@"{0,2}{1,2}{2}", now.Month, now.Day, now.Year);
			else
				strDate = String.Format(@"{0,2}{1,2}{2}", now.Day, now.Month, now.Year);

			strDate = strDate.Replace(' ', '0');
			string strTime = String.Format(@"{0,2}{1,2}{2,2}", now.Hour, now.Minute, now.Second);
			strTime = strTime.Replace(' ', '0');
			archPath = archPath.Replace("{$date}", strDate);
			archPath = archPath.Replace("{$time}", strTime);
			return archPath;
		}
		
		public bool CreateArchive(string archivePath)
		{
			ZipLib.CoZip zip = new ZipLib.CoZipClass();
			try
			{
				// Set before opening, so FilePath holds the expanded name even when creation
				// fails.
				m_filePath = AppendDateTime(archivePath);
				zip.OpenZip(m_filePath);
				// Masks are registered before any folder is added, so they apply to every folder.
				for(int i = 0; i < m_alMasks.Count; i++)
				{
					zip.AddExclMask((string)m_alMasks[i]);
				}
				for(int i = 0; i < m_alPaths.Count; i++)
				{
					string folderName = (string)m_alPaths[i];
					// Entries are stored relative to the drive root: "C:\Data\Docs" is added as
					// "Data\Docs" while the current directory is "C:\". The directory is
					// process-wide, so it is restored after each folder, also when adding it fails.
					string driveName = Path.GetPathRoot(folderName);
					string dirName = folderName.Substring(driveName.Length);
					string dirSave = Directory.GetCurrentDirectory();

					Directory.SetCurrentDirectory(driveName);
					try
					{
						zip.AddFile(dirName);
					}
					finally
					{
						Directory.SetCurrentDirectory(dirSave);
					}
				}
				zip.CloseZip();
			}
			catch(Exception ex)
			{
				m_log.WriteLine(ex.Message);
				zip.CloseZip();
				return false;
			}
			return true;
		}

		public bool ExtractArchive(string archivePath, string destFolderPath, bool removeArchive)
		{
			try
			{
				ZipLib.CoZip zip = new ZipLib.CoZipClass();
				zip.Unzip(archivePath, destFolderPath);

				// The archive is deleted only when Unzip returned without throwing.
				if (removeArchive)
				{
					File.Delete(archivePath);
				}
			}
			catch(Exception ex)
			{
				m_log.WriteLine(ex.Message);
				return false;
			}
			return true;
		}

		public bool Encrypt(string archivePath, string destPath)
		{
			try
			{
				ZipLib.CoCrypt crypt = new CoCryptClass();

				crypt.Password = m_password;
				crypt.Encrypt(archivePath, destPath);
				// The unencrypted input is removed only after Encrypt succeeds; a failure leaves
				// it in place.
				File.Delete(archivePath);
			}
			catch(Exception ex)
			{
				m_log.WriteLine(ex.Message);
				return false;
			}

			return true;
		}

		public bool Decrypt(string srcPath, string destPath)
		{
			try
			{
				ZipLib.CoCrypt crypt = new CoCryptClass();

				crypt.Password = m_password;
				crypt.Decrypt(srcPath, destPath);
				// As in Encrypt, the source is deleted only after Decrypt returns without
				// throwing.
				File.Delete(srcPath);
			}
			catch(Exception ex)
			{
				m_log.WriteLine(ex.Message);
				return false;
			}

			return true;
		}

		private CLog						m_log;
		private ArrayList					m_alPaths = new ArrayList();
		private ArrayList					m_alMasks = new ArrayList();
	}
}
