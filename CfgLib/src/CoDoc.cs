/*
 * Builds the project document in memory from its XML file. The constructor calls Read with no
 * element, so every property has its default before any Load. Load parses the file, checks the
 * root element and then calls Read, which fills the scalar properties through the CfgXml helpers.
 * Read also replaces the profile and server lists and the report and mail objects with new ones
 * built from the matching child elements. Callers then read profiles and servers by index, from 0
 * up to their count minus one.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace CfgLib
{
	/// <summary>
	/// CoProfile reads ProType with Enum.Parse, so the attribute must hold a member name such as
	/// "LOCAL_FOLDER", which is case-sensitive, or its number; the members keep their implicit
	/// values 0 to 6.
	/// </summary>
	public enum PROFILE_TYPE
	{
		FTP_PROFILE,
		EXECUTABLE_PROFILE,
		BATCH_FILE_PROFILE,
		BACKUP_PROFILE,
		LOCAL_FOLDER,
		ARCHIVE_FOLDERS,
		EXTRACT_ARCHIVE
	}

	/// <summary>
	/// The members match ResLib.CONFLICT_RESOLVING name for name and in the same order, so both
	/// enums carry the values 0 to 2.
	/// </summary>
	public enum CONFLICT_ACTION
	{
		IGNORE_CONFLICT,
		LATEST_CONFLICT,
		OLDEST_CONFLICT
	}

	/// <summary>
	/// Same numeric values as FTPSLib.ftpmode (passive = 0, active = 1).
	/// </summary>
	public enum FTP_MODE
	{
		FTP_PASSIVE = 0,
		FTP_ACTIVE = 1
	}

	/// <summary>
	/// The project document: an XML file whose root is &lt;CoDoc&gt;, attributes named as the
	/// properties, with &lt;CoServer&gt;, &lt;CoProfile&gt;, &lt;CoReportLog&gt;, &lt;CoReportMail&gt; and
	/// &lt;CoMail&gt; children.
	/// </summary>
	public interface CoDoc
	{
		void Load(string path);
		bool Enabled { get; }
		short Interval { get; }
		bool TimeScheduler { get; }
		string TimeSchedulerString { get; }
		bool FtpLog { get; }
		short FtpTimeOut { get; }
		string LogPath { get; }
		bool LogEnabled { get; }
		bool LogRotation { get; }
		int LogRotationInterval { get; }
		bool LogCleaning { get; }
		int LogCleaningInterval { get; }
		short CountProfiles { get; }
		CoProfile GetProfile(short i);
		short CountServers { get; }
		CoServer GetServer(short i);
		CoReportLog GetReportLog();
		CoReportMail GetReportMail();
		CoMail GetMail();
	}

	public class CoDocClass : CoDoc
	{
		private List<CoProfile> m_profiles = new List<CoProfile>();
		private List<CoServer> m_servers = new List<CoServer>();
		private CoReportLog m_reportLog = new CoReportLog(null);
		private CoReportMail m_reportMail = new CoReportMail(null);
		private CoMail m_mail = new CoMail(null);

		/// <summary>
		/// Read(null) gives every property its default, empty lists and report and mail objects
		/// built from no element, so an object that was never loaded can still be read.
		/// </summary>
		public CoDocClass()
		{
			Read(null);
		}

		/// <summary>
		/// Reads the whole document again; every value not in the file gets its default, so
		/// nothing from an earlier Load is kept. A missing file, bad XML, another root element or
		/// a bad value throws.
		/// </summary>
		public void Load(string path)
		{
			XmlDocument xml = new XmlDocument();
			// Parsing and the root check both run before Read, so a file that fails either of them
			// leaves the earlier values as they were; a bad attribute value throws from inside
			// Read.
			xml.Load(path);
			XmlElement root = xml.DocumentElement;
			// The name comparison is ordinal and case-sensitive, so a root named "codoc" is
			// rejected.
			if (root.Name != "CoDoc")
				throw new XmlException("Not a project document: " + path);
			Read(root);
		}

		/// <summary>
		/// With a null root, each CfgXml helper returns its default and CfgXml.Child returns null,
		/// so all the values below fall back to defaults.
		/// </summary>
		private void Read(XmlElement root)
		{
			Enabled = CfgXml.Bool(root, "Enabled", true);
			Interval = CfgXml.Short(root, "Interval", 10);
			TimeScheduler = CfgXml.Bool(root, "TimeScheduler", false);
			TimeSchedulerString = CfgXml.Str(root, "TimeSchedulerString", "");
			FtpLog = CfgXml.Bool(root, "FtpLog", false);
			FtpTimeOut = CfgXml.Short(root, "FtpTimeOut", 30);
			LogPath = CfgXml.Str(root, "LogPath", "FTPSync.log");
			LogEnabled = CfgXml.Bool(root, "LogEnabled", true);
			LogRotation = CfgXml.Bool(root, "LogRotation", false);
			LogRotationInterval = CfgXml.Int(root, "LogRotationInterval", 7);
			LogCleaning = CfgXml.Bool(root, "LogCleaning", false);
			LogCleaningInterval = CfgXml.Int(root, "LogCleaningInterval", 30);

			// New lists are created instead of adding to the old ones, so the profiles and servers
			// of an earlier Load are dropped.
			m_profiles = new List<CoProfile>();
			m_servers = new List<CoServer>();
			// This guard is needed because SelectNodes cannot be called on a null element, while
			// the CfgXml helpers already handle null themselves.
			if (root != null)
			{
				// SelectNodes with a bare name matches only direct children, in document order,
				// and that order gives the index GetProfile uses.
				foreach (XmlElement el in root.SelectNodes("CoProfile"))
					m_profiles.Add(new CoProfile(el));
				foreach (XmlElement el in root.SelectNodes("CoServer"))
					m_servers.Add(new CoServer(el));
			}
			// CfgXml.Child uses SelectSingleNode, so only the first CoReportLog child counts; when
			// there is none, the object is built from null and takes all its defaults.
			m_reportLog = new CoReportLog(CfgXml.Child(root, "CoReportLog"));
			m_reportMail = new CoReportMail(CfgXml.Child(root, "CoReportMail"));
			m_mail = new CoMail(CfgXml.Child(root, "CoMail"));
		}

		public bool Enabled { get; private set; }
		public short Interval { get; private set; }
		public bool TimeScheduler { get; private set; }
		public string TimeSchedulerString { get; private set; }
		public bool FtpLog { get; private set; }
		public short FtpTimeOut { get; private set; }
		public string LogPath { get; private set; }
		public bool LogEnabled { get; private set; }
		public bool LogRotation { get; private set; }
		public int LogRotationInterval { get; private set; }
		public bool LogCleaning { get; private set; }
		public int LogCleaningInterval { get; private set; }

		public short CountProfiles { get { return (short)m_profiles.Count; } }

		/// <summary>
		/// The List indexer throws ArgumentOutOfRangeException for an index outside 0 to
		/// CountProfiles minus 1.
		/// </summary>
		public CoProfile GetProfile(short i)
		{
			return m_profiles[i];
		}

		public short CountServers { get { return (short)m_servers.Count; } }

		public CoServer GetServer(short i)
		{
			return m_servers[i];
		}

		public CoReportLog GetReportLog()
		{
			return m_reportLog;
		}

		public CoReportMail GetReportMail()
		{
			return m_reportMail;
		}

		public CoMail GetMail()
		{
			return m_mail;
		}
	}
}
