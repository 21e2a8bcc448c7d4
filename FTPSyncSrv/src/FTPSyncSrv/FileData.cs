/*
 * Parses one colon-separated file-list entry into a name, a length, a directory flag and a
 * timestamp.
 */
using System;

namespace FTPSyncSrv
{
	struct FileData
	{
		public FileData(string str)
		{
			m_dir = false;
			m_dt = DateTime.Now;
			m_fileName = "";
			m_length = 0;
			// Fields come in the order name:length:type:filetime, and any parts past the fourth
			// are ignored. A name that contains ':' shifts the later fields.
			string[] parts = str.Split(":".ToCharArray());
			try
			{
				for(int i = 0; i < parts.Length; i++)
				{
					if(i == 0)
					{
						m_fileName = parts[i];
					}
					if(i == 1)
					{
						m_length = long.Parse(parts[i]);
					}
					if(i == 2)
					{
						if(parts[i] == "dir")
						{
							m_dir = true;
						}
					}
					if(i == 3)
					{
						// The fourth field is a Windows FILETIME read as UTC. If any parse fails,
						// the fields already set are kept.
						m_dt = DateTime.FromFileTimeUtc(long.Parse(parts[i]));
					}
				}
			}
			catch(Exception e)
			{
				Console.WriteLine(e.Message);
			}
		}
		public string m_fileName;
		public DateTime m_dt;
		public long m_length;
		public bool m_dir;
		public override string ToString()
		{
			return m_dt.ToString();
		}
	}
}
