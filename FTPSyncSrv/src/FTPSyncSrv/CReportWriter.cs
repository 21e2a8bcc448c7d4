/*
 * Builds an HTML report of sync actions from a sectioned template. ReportRecord describes one
 * action on a file. CReportWriter splits template.mht into named fragments on marker lines, then
 * appends a filled fragment to a shared buffer for each server heading and each record. Write
 * wraps that buffer with the begin and end fragments and saves it as report.mht. Calls must run in
 * order: Load, then AddFtpServer and AddRecord, then Write. If the template file is missing, every
 * later call does nothing and no report is written.
 */
using System;
using System.IO;
using System.Collections;
using System.Net;
using System.Text;


namespace FTPSyncSrv
{
	public class ReportRecord
	{
		const string img_download = "<img src=\"download.gif\" width=\"16\" height=\"16\">";
		const string img_upload = "<img src=\"upload.gif\" width=\"16\" height=\"16\">";
		const string img_delete = "<img src=\"delete.gif\" width=\"16\" height=\"16\">";
		const string img_banned = "<img src=\"banned.gif\" width=\"16\" height=\"16\">";
        public ReportAction m_action = ReportAction.Download;
        public DateTime m_dt = DateTime.Now;
        public string m_path = "";
		public string m_ftpPath = "";
		/// <summary>
		/// Picks the icon markup for the action. Both delete kinds share one icon, and any action
		/// not listed gives an empty string.
		/// </summary>
		public string ToActionImage()
		{
			string img = "";
			if(m_action == ReportAction.Download)
			{
				img = img_download;
			}
			if(m_action == ReportAction.Upload)
			{
				img = img_upload;
			}
			if(m_action == ReportAction.Obsolete)
			{
				img = img_delete;
			}
			if(m_action == ReportAction.ObsoleteFTP)
			{
				img = img_delete;
			}
			if(m_action == ReportAction.Banned)
			{
				img = img_banned;
			}
			return img;
		}
		/// <summary>
		/// Download and Obsolete point "--&gt;" and Upload and ObsoleteFTP point "&lt;--". For
		/// example, a Download record gives "Download: /a.txt --&gt; C:\a.txt".
		/// </summary>
		public override string ToString()
		{
			string d = "---";
			if(m_action == ReportAction.Download)
			{
				d = "-->";
			}
			if(m_action == ReportAction.Upload)
			{
				d = "<--";
			}
			if(m_action == ReportAction.Obsolete)
			{
				d = "-->";
			}
			if(m_action == ReportAction.ObsoleteFTP)
			{
				d = "<--";
			}
			if(m_action == ReportAction.Banned)
			{
				d = "---";
			}
			string rec = string.Format("{0}: {1} {2} {3}", m_action.ToString(), m_ftpPath, d, m_path);
            return rec;
		}
	}
	
	public class CReportWriter
	{
		struct COLORS
		{
			public const string YELLOW = "#FFFFCC";
			public const string GREY = "#F7F7FF";
		}

		/// <summary>
		/// Marker names that split the template into sections, and the $ placeholders that are
		/// replaced inside those sections.
		/// </summary>
		struct TEMPLATES
		{
			public const string BEGIN = "@begin";
			public const string RECORD = "@record";
			public const string FTPRECORD = "@ftprecord";
			public const string END  = "@end";

			public const string VARFTP  = "$ftp";
			public const string VARCOLOR  = "$color";
			public const string VARDATE  = "$date";
			public const string VARACTION  = "$action";
			public const string VARFTPPATH  = "$ftppath";
			public const string VARPATH  = "$path";
		}
		const string TEMPLATE_FILE_NAME = "template.mht";
		const string REPORT_FILE_NAME = "report.mht";
		/// <summary>
		/// Set by Load when the template is absent. Nothing resets it, so AddFtpServer, AddRecord
		/// and Write stay inert for this instance.
		/// </summary>
		bool m_notExists = false;
		CLog m_log;
		ArrayList m_alRecords = new ArrayList();
		Hashtable m_keys = new Hashtable();
		Hashtable m_vars = new Hashtable();
		Hashtable m_templates = new Hashtable();
		StringBuilder m_htmlBuffer = new StringBuilder();
		string m_reportName = REPORT_FILE_NAME;
		/// <summary>
		/// Starts at GREY so that the first record's row gets YELLOW, because AddRecord toggles the
		/// colour before it uses it.
		/// </summary>
		string m_color = COLORS.GREY;
		public CReportWriter()
		{
			m_log = CLog.GetLog();
			m_keys.Add(TEMPLATES.BEGIN,  TEMPLATES.BEGIN);
			m_keys.Add(TEMPLATES.RECORD,  TEMPLATES.RECORD);
			m_keys.Add(TEMPLATES.FTPRECORD,  TEMPLATES.FTPRECORD);
			m_keys.Add(TEMPLATES.END,  TEMPLATES.END);
 
			m_vars.Add(TEMPLATES.VARFTP,  TEMPLATES.VARFTP);
			m_vars.Add(TEMPLATES.VARCOLOR,  TEMPLATES.VARCOLOR);
			m_vars.Add(TEMPLATES.VARDATE,  TEMPLATES.VARDATE);
            m_vars.Add(TEMPLATES.VARACTION,  TEMPLATES.VARACTION);
            m_vars.Add(TEMPLATES.VARFTPPATH,  TEMPLATES.VARFTPPATH);
			m_vars.Add(TEMPLATES.VARPATH,  TEMPLATES.VARPATH);

        }

		public void Load()
		{
			try
			{
				// The template is opened by a relative name, so it is looked up in the process's
				// current directory.
				if(!File.Exists(TEMPLATE_FILE_NAME))
				{
					m_notExists = true;
					string m = "File '" + TEMPLATE_FILE_NAME + "' not found in application directory";
					m_log.WriteLine(m);
					return;
				}
				ArrayList al = new ArrayList();
				StreamReader sr = new StreamReader(TEMPLATE_FILE_NAME);
				string line;
				while ((line = sr.ReadLine()) != null)
				{
					// ReadLine strips the line ends, so one "\n" is put back on each line. This
					// keeps the fragments multi-line and lets LoadTemplates trim it off when it
					// tests for a marker.
					al.Add(line + "\n");
				}
				sr.Close();
				LoadTemplates(al);
			}
			catch(Exception e)
			{
				m_log.WriteLine(e.Message);
			}
		}

		bool IsKey(string key)
		{
			if(m_keys.ContainsKey(key))
			{
				return true;
			}
			return false;
		}

		bool IsValue(string val)
		{
			if(m_keys.ContainsKey(val))
			{
				return true;
			}
			return false;
		}

		void LoadTemplates(ArrayList alLines)
		{
			StringBuilder sb = new StringBuilder();
			string key = "";
			for(int i = 0; i < alLines.Count; i++)
			{
				string line = (string)alLines[i];
				// Marker lines may be wrapped in HTML comment syntax. For example, "<!-- @record
				// -->\n" trims down to "@record" and is treated as a key.
				string l = line.Trim("<!-> \n".ToCharArray());
				if(IsKey(l))
				{		
					// Stores the text gathered so far under the previous key. Text before the
					// first marker goes under the key "". A repeated marker makes Hashtable.Add
					// throw, and Load catches and logs that.
					if(sb.Length != 0)
					{
						m_templates.Add(key, sb.ToString());
					}
					// The marker line itself is never added to any fragment.
					sb.Length = 0;
					key = l;
				}
				else
				{
					sb.Append(line);
				}
				// The last section has no marker after it, so it is stored when the loop reaches
				// the final line.
				if((i+1) == alLines.Count)
				{
					if(sb.Length != 0)
					{
						m_templates.Add(key, sb.ToString());
					}
				}
			}
		}
		public void Write()
		{
			try
			{
				if(m_notExists)
				{
					Clear();
					return;
				}
				// No file is written when there are no records, even if AddFtpServer has added
				// server headings.
				if(m_alRecords.Count == 0)
				{
					Clear();
					return;
				}
				StreamWriter sw = new StreamWriter(m_reportName);
				string htm = (string)m_templates[TEMPLATES.BEGIN];
				if(htm != null)
				{
					htm = htm.Replace(TEMPLATES.VARDATE, DateTime.Now.ToString());
					// The begin fragment goes in front of everything buffered so far, and its
					// $date is the time of writing, not the time of any record.
					m_htmlBuffer.Insert(0, htm);
				}
				htm = (string)m_templates[TEMPLATES.END];
				if(htm != null)
				{
					m_htmlBuffer.Append(htm);
				}
				sw.Write(m_htmlBuffer.ToString());
				sw.Flush();
				sw.Close();
			}
			catch(Exception e)
			{
				m_log.WriteLine(e.Message);
			}
			// Clear runs after both success and a logged exception, so the buffer and templates
			// are dropped either way.
			Clear();
		}
		public void Clear()
		{
			m_alRecords.Clear();
			m_keys.Clear();
			m_vars.Clear();
			m_templates.Clear();
			m_htmlBuffer.Length = 0;
		}
		public void AddFtpServer(string ftp)
		{
			if(m_notExists)
			{
				return;
			}
			string fragment = (string)m_templates[TEMPLATES.FTPRECORD];
			if(fragment != null)
			{
				fragment = fragment.Replace(TEMPLATES.VARFTP, ftp);
				m_htmlBuffer.Append(fragment);
			}
		}
		public void AddRecord(ReportRecord rec)
		{
			if(m_notExists)
			{
				return;
			}
			m_alRecords.Add(rec);
			// Alternates the row colours: the first record gets YELLOW, the second GREY, and so
			// on.
			if(m_color ==  COLORS.GREY)
			{
				m_color =  COLORS.YELLOW;
			}
			else
			{
				m_color =  COLORS.GREY;
			}
			string fragment = (string)m_templates[TEMPLATES.RECORD];
			if(fragment != null)
			{
				fragment = fragment.Replace(TEMPLATES.VARCOLOR, m_color);
				fragment = fragment.Replace(TEMPLATES.VARDATE, rec.m_dt.ToString());
				fragment = fragment.Replace(TEMPLATES.VARACTION, rec.ToActionImage());
                // Only the two paths are HTML-encoded. The date text and the image markup are put
                // in as they are.
                fragment = fragment.Replace(TEMPLATES.VARFTPPATH, WebUtility.HtmlEncode(rec.m_ftpPath));
				fragment = fragment.Replace(TEMPLATES.VARPATH, WebUtility.HtmlEncode(rec.m_path));
				
				m_htmlBuffer.Append(fragment);
			}
		}
		public int RecordCount
		{
			get
			{
				return m_alRecords.Count;
			}
		}
		public ReportRecord At(int index)
		{
			return (ReportRecord)m_alRecords[index];
		}
		public ReportRecord this[int index]
		{
			get
			{
				return (ReportRecord)m_alRecords[index];
			}
		}
		/// <summary>
		/// Obsolete and ObsoleteFTP are counted together as deletions. Banned records are counted
		/// but not shown in the summary.
		/// </summary>
		public override string ToString()
		{
			int d = 0; int u = 0;
			int o = 0; int b = 0;
			for(int i = 0; i < m_alRecords.Count; i++)
			{
				ReportRecord rr = (ReportRecord)m_alRecords[i];
                if(rr.m_action == ReportAction.Download)
                {
                    d++;
                }
                else if(rr.m_action == ReportAction.Upload)
                {
                    u++;
                }
                else if(rr.m_action == ReportAction.Obsolete)
                {
                    o++;
                }
                else if(rr.m_action == ReportAction.ObsoleteFTP)
                {
                    o++;
                }
                else if(rr.m_action == ReportAction.Banned)
                {
                    b++;
                }
			}
			string msg = string.Format("Files Downloaded: {0}; Uploaded: {1}; Deleted: {2}.", d, u, o);
			return msg;
		}
		
	}
}
