using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip;

namespace ZipLib
{
	public interface CoZip
	{
		void OpenZip(string path);
		void AddExclMask(string mask);
		void AddFile(string path);
		void CloseZip();
		void Unzip(string zip, string folder);
	}

	/// <summary>
	/// Builds one zip (OpenZip, AddExclMask/AddFile, CloseZip) or extracts one (Unzip), through
	/// SharpZipLib. Entries are named by the paths as given to AddFile, with '/' separators.
	/// </summary>
	public class CoZipClass : CoZip
	{
		private ZipOutputStream m_zip;
		private List<Regex> m_masks = new List<Regex>();

		public void OpenZip(string path)
		{
			CloseZip();
			m_masks.Clear();
			m_zip = new ZipOutputStream(File.Create(path));
		}

		/// <summary>
		/// Files whose name matches the wildcard mask (* and ?, any case) are left out.
		/// </summary>
		public void AddExclMask(string mask)
		{
			string pattern = "^" + Regex.Escape(mask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
			m_masks.Add(new Regex(pattern, RegexOptions.IgnoreCase));
		}

		/// <summary>
		/// Adds a folder with everything it holds, or one file. A path that does not exist throws.
		/// </summary>
		public void AddFile(string path)
		{
			if (Directory.Exists(path))
			{
				AddEntry(path, true);
				foreach (string dir in Directory.GetDirectories(path, "*", SearchOption.AllDirectories))
					AddEntry(dir, true);
				foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
					AddEntry(file, false);
			}
			else if (File.Exists(path))
			{
				AddEntry(path, false);
			}
			else
			{
				throw new FileNotFoundException("File or folder not found: " + path, path);
			}
		}

		private void AddEntry(string path, bool isDir)
		{
			if (!isDir && IsExcluded(Path.GetFileName(path)))
				return;
			string name = ZipEntry.CleanName(path);
			if (name.Length == 0)
				return;
			ZipEntry entry = new ZipEntry(isDir ? name + "/" : name);
			entry.IsUnicodeText = true;
			if (isDir)
			{
				entry.DateTime = Directory.GetLastWriteTime(path);
				m_zip.PutNextEntry(entry);
				return;
			}
			FileInfo info = new FileInfo(path);
			entry.DateTime = info.LastWriteTime;
			entry.Size = info.Length;
			m_zip.PutNextEntry(entry);
			using (FileStream fs = File.OpenRead(path))
			{
				fs.CopyTo(m_zip);
			}
			m_zip.CloseEntry();
		}

		private bool IsExcluded(string fileName)
		{
			foreach (Regex mask in m_masks)
			{
				if (mask.IsMatch(fileName))
					return true;
			}
			return false;
		}

		public void CloseZip()
		{
			if (m_zip != null)
			{
				m_zip.Finish();
				m_zip.Close();
				m_zip = null;
			}
		}

		/// <summary>
		/// Extracts every entry under folder, creating it and the entries' subfolders; existing
		/// files are overwritten.
		/// </summary>
		public void Unzip(string zip, string folder)
		{
			FastZip fz = new FastZip();
			fz.CreateEmptyDirectories = true;
			fz.ExtractZip(zip, folder, null);
		}
	}
}
