/*
 * Holds the settings objects that CoDocClass builds from the child elements of the project
 * document. Each constructor reads its attributes through the CfgXml helpers, which give a default
 * for a missing attribute and throw on one that does not parse. The properties have private
 * setters, so the values are fixed once the object is built. CoProfile and CoMail also collect
 * repeated child elements into private lists, which callers read by count and by short index.
 * CoReportLog, CoReportMail and CoMail accept a null element and then hold only defaults.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace CfgLib
{
	/// <summary>
	/// One &lt;CoProfile&gt; element; its exclude masks are &lt;CoMaskItem Mask=".."/&gt; children.
	/// </summary>
	public class CoProfile
	{
		/// <summary>
		/// Masks are stored in document order; GetExcludeMask indexes into this order.
		/// </summary>
		private List<CoMaskItem> m_masks = new List<CoMaskItem>();

		/// <summary>
		/// el must not be null: the attribute reads accept null, but the SelectNodes call at the
		/// end does not. CoDocClass only passes elements it actually found.
		/// </summary>
		internal CoProfile(XmlElement el)
		{
			Enabled = CfgXml.Bool(el, "Enabled", true);
			// When ProType is missing the profile is an FTP_PROFILE; a name that matches no member
			// makes Enum.Parse throw ArgumentException.
			ProType = CfgXml.Enum(el, "ProType", PROFILE_TYPE.FTP_PROFILE);
			HostName = CfgXml.Str(el, "HostName", "");
			FtpPath = CfgXml.Str(el, "FtpPath", "");
			// XML attribute names are case-sensitive, so only a lowercase "path" attribute is
			// read; an attribute named "Path" is ignored and the default "" is used.
			path = CfgXml.Str(el, "path", "");
			DbFilePath = CfgXml.Str(el, "DbFilePath", "");
			Download = CfgXml.Bool(el, "Download", true);
			Upload = CfgXml.Bool(el, "Upload", true);
			Recurrent = CfgXml.Bool(el, "Recurrent", true);
			NoSync = CfgXml.Bool(el, "NoSync", false);
			DelSourceFiles = CfgXml.Bool(el, "DelSourceFiles", false);
			DeleteObsoleteFiles = CfgXml.Bool(el, "DeleteObsoleteFiles", false);
			DelFtpObsoleteFiles = CfgXml.Bool(el, "DelFtpObsoleteFiles", false);
			ConflictAction = CfgXml.Enum(el, "ConflictAction", CONFLICT_ACTION.IGNORE_CONFLICT);
			UseMasks = CfgXml.Bool(el, "UseMasks", false);
			ExecPath = CfgXml.Str(el, "ExecPath", "");
			Args = CfgXml.Str(el, "Args", "");
			WorkingDirectory = CfgXml.Str(el, "WorkingDirectory", "");
			ArchiveFolderPaths = CfgXml.Str(el, "ArchiveFolderPaths", "");
			ArchiveFilePath = CfgXml.Str(el, "ArchiveFilePath", "");
			ArchiveCrypted = CfgXml.Bool(el, "ArchiveCrypted", false);
			ArchivePassword = CfgXml.Str(el, "ArchivePassword", "");
			// A CoMaskItem without a Mask attribute still adds an entry, holding the empty string.
			foreach (XmlElement m in el.SelectNodes("CoMaskItem"))
				m_masks.Add(new CoMaskItem(CfgXml.Str(m, "Mask", "")));
		}

		public bool Enabled { get; private set; }
		public PROFILE_TYPE ProType { get; private set; }
		public string HostName { get; private set; }
		public string FtpPath { get; private set; }
		/// <summary>The local folder.</summary>
		public string path { get; private set; }
		public string DbFilePath { get; private set; }
		public bool Download { get; private set; }
		public bool Upload { get; private set; }
		public bool Recurrent { get; private set; }
		public bool NoSync { get; private set; }
		public bool DelSourceFiles { get; private set; }
		public bool DeleteObsoleteFiles { get; private set; }
		public bool DelFtpObsoleteFiles { get; private set; }
		public CONFLICT_ACTION ConflictAction { get; private set; }
		public bool UseMasks { get; private set; }
		public string ExecPath { get; private set; }
		public string Args { get; private set; }
		public string WorkingDirectory { get; private set; }
		public string ArchiveFolderPaths { get; private set; }
		public string ArchiveFilePath { get; private set; }
		public bool ArchiveCrypted { get; private set; }
		public string ArchivePassword { get; private set; }

		public short CountExcludeMasks { get { return (short)m_masks.Count; } }

		public CoMaskItem GetExcludeMask(short i)
		{
			return m_masks[i];
		}
	}

	/// <summary>
	/// Unlike the other classes here it has a public constructor taking the mask text.
	/// CoResolverClass.AddMask turns '*' into ".*" and '?' into "." and matches case-insensitively
	/// against each path segment, so "*.tmp" matches "a.TMP".
	/// </summary>
	public class CoMaskItem
	{
		public CoMaskItem(string mask)
		{
			Mask = mask;
		}

		public string Mask { get; private set; }
	}

	public class CoServer
	{
		/// <summary>
		/// el must not be null for a real server; with a missing attribute Host is "", Port is 21
		/// and FtpMode is FTP_PASSIVE.
		/// </summary>
		internal CoServer(XmlElement el)
		{
			Host = CfgXml.Str(el, "Host", "");
			Port = CfgXml.Int(el, "Port", 21);
			// Enum.Parse accepts either the name or the number, so both "FTP_ACTIVE" and "1" give
			// active mode.
			FtpMode = CfgXml.Enum(el, "FtpMode", FTP_MODE.FTP_PASSIVE);
			User = CfgXml.Str(el, "User", "");
			Password = CfgXml.Str(el, "Password", "");
		}

		public string Host { get; private set; }
		public int Port { get; private set; }
		public FTP_MODE FtpMode { get; private set; }
		public string User { get; private set; }
		public string Password { get; private set; }
	}

	/// <summary>What goes to the log file; all on by default.</summary>
	public class CoReportLog
	{
		/// <summary>
		/// CoDocClass passes null when there is no CoReportLog child, so every flag is then true.
		/// </summary>
		internal CoReportLog(XmlElement el)
		{
			Enabled = CfgXml.Bool(el, "Enabled", true);
			ReportActions = CfgXml.Bool(el, "ReportActions", true);
			ReportConflicts = CfgXml.Bool(el, "ReportConflicts", true);
			ReportErrors = CfgXml.Bool(el, "ReportErrors", true);
			ReportNew = CfgXml.Bool(el, "ReportNew", true);
		}

		public bool Enabled { get; private set; }
		public bool ReportActions { get; private set; }
		public bool ReportConflicts { get; private set; }
		public bool ReportErrors { get; private set; }
		public bool ReportNew { get; private set; }
	}

	/// <summary>What goes to the report mail; all off by default.</summary>
	public class CoReportMail
	{
		/// <summary>
		/// With no CoReportMail element every flag, including Enabled, is false.
		/// </summary>
		internal CoReportMail(XmlElement el)
		{
			Enabled = CfgXml.Bool(el, "Enabled", false);
			ReportActions = CfgXml.Bool(el, "ReportActions", false);
			ReportConflicts = CfgXml.Bool(el, "ReportConflicts", false);
			ReportErrors = CfgXml.Bool(el, "ReportErrors", false);
			ReportNew = CfgXml.Bool(el, "ReportNew", false);
			SendEmpty = CfgXml.Bool(el, "SendEmpty", false);
		}

		public bool Enabled { get; private set; }
		public bool ReportActions { get; private set; }
		public bool ReportConflicts { get; private set; }
		public bool ReportErrors { get; private set; }
		public bool ReportNew { get; private set; }
		public bool SendEmpty { get; private set; }
	}

	/// <summary>Mail settings; recipients are &lt;Recipient&gt;address&lt;/Recipient&gt; children.</summary>
	public class CoMail
	{
		private List<string> m_recipients = new List<string>();

		/// <summary>
		/// With a null element every string is "", SmtpPort is 0 and the recipient list stays
		/// empty.
		/// </summary>
		internal CoMail(XmlElement el)
		{
			From = CfgXml.Str(el, "From", "");
			SmtpServer = CfgXml.Str(el, "SmtpServer", "");
			SmtpPort = CfgXml.Int(el, "SmtpPort", 0);
			SmtpUser = CfgXml.Str(el, "SmtpUser", "");
			SmtpPassword = CfgXml.Str(el, "SmtpPassword", "");
			Subject = CfgXml.Str(el, "Subject", "");
			// This guard is needed because the attribute reads accept null but SelectNodes would
			// not.
			if (el != null)
			{
				// Each address is the element's trimmed inner text, so surrounding spaces and line
				// breaks are dropped; an empty Recipient element still adds "".
				foreach (XmlElement r in el.SelectNodes("Recipient"))
					m_recipients.Add(r.InnerText.Trim());
			}
		}

		public string From { get; private set; }
		public string SmtpServer { get; private set; }
		public int SmtpPort { get; private set; }
		public string SmtpUser { get; private set; }
		public string SmtpPassword { get; private set; }
		public string Subject { get; private set; }

		public short CountRecipients { get { return (short)m_recipients.Count; } }

		/// <summary>
		/// The index must be in the range 0 to CountRecipients minus 1, otherwise the List indexer
		/// throws.
		/// </summary>
		public string GetRecipient(short i)
		{
			return m_recipients[i];
		}
	}
}
