using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace ResLib
{
	/// <summary>
	/// Matches the local and FTP listings by their path relative to FolderPath and FtpFolderPath, and
	/// compares each side with the state of the last synchronization kept in DbFilePath.
	/// State file: one line per relative path, "F|D TAB yyyy-MM-ddTHH:mm:ssZ TAB size TAB rel/path"
	/// (F file, D folder; UTC time to the second; '/' separators).
	/// </summary>
	public class CoResolverClass : CoResolver
	{
		// This build has no registration: always trial; only a test may switch it.
		private static bool m_trial = true;

		private const string TIME_FORMAT = "yyyy-MM-ddTHH:mm:ssZ";

		/// <summary>An item as one side lists it, or as the state remembers it (m_path null).</summary>
		private class Version
		{
			public string m_path;
			public DateTime m_time;
			public long m_size;
			public bool m_dir;
		}

		private List<Version> m_local = new List<Version>();
		private List<Version> m_ftp = new List<Version>();
		private List<Regex> m_masks = new List<Regex>();
		private List<CoItem> m_resolved = new List<CoItem>();
		private Dictionary<string, Version> m_state = new Dictionary<string, Version>(StringComparer.Ordinal);
		private Dictionary<string, Version> m_newState = new Dictionary<string, Version>(StringComparer.Ordinal);

		internal static void SetTrial(bool trial)
		{
			m_trial = trial;
		}

		public bool Trial
		{
			get { return m_trial; }
		}

		public string DbFilePath { get; set; } = "";
		public CONFLICT_RESOLVING ConflictResolving { get; set; }
		public bool Download { get; set; }
		public bool Upload { get; set; }
		public bool Recurrent { get; set; }
		public bool FindObsoleteLocal { get; set; }
		public bool FindObsoleteFTP { get; set; }
		public bool ExcludeMasks { get; set; }
		public bool NoSync { get; set; }
		public string FolderPath { get; set; } = "";
		public string FtpFolderPath { get; set; } = "";

		public void AddMask(CfgLib.CoMaskItem mask)
		{
			string pattern = "^" + Regex.Escape(mask.Mask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
			m_masks.Add(new Regex(pattern, RegexOptions.IgnoreCase));
		}

		public void RemoveAllMasks()
		{
			m_masks.Clear();
		}

		public void RemoveAll()
		{
			m_local.Clear();
			m_ftp.Clear();
			m_resolved.Clear();
		}

		public void AddNewItem1(string path, DateTime t, int len)
		{
			m_local.Add(NewVersion(path, t, len));
		}

		public void AddNewItem2(string path, DateTime t, string len)
		{
			m_local.Add(NewVersion(path, t, long.Parse(len, CultureInfo.InvariantCulture)));
		}

		public void MarkItemAsDir()
		{
			m_local[m_local.Count - 1].m_dir = true;
		}

		public void AddNewFtpItem1(string path, DateTime t, int len)
		{
			m_ftp.Add(NewVersion(path, t, len));
		}

		public void AddNewFtpItem2(string path, DateTime t, string len)
		{
			m_ftp.Add(NewVersion(path, t, long.Parse(len, CultureInfo.InvariantCulture)));
		}

		public void MarkFtpItemAsDir()
		{
			m_ftp[m_ftp.Count - 1].m_dir = true;
		}

		public int CountLocalItems
		{
			get { return m_local.Count; }
		}

		public int CountFtpItems
		{
			get { return m_ftp.Count; }
		}

		public int CountResolvedItems
		{
			get { return m_resolved.Count; }
		}

		public CoItem GetResolvedItem(int i)
		{
			return m_resolved[i];
		}

		/// <summary>A local item (and, for a folder, its content) was deleted: forget it.</summary>
		public void FileWasRemoved(string path)
		{
			string rel = LocalRelative(LocalKey(FolderPath), path);
			List<string> keys = new List<string>(m_newState.Keys);
			foreach (string key in keys)
			{
				if (key == rel || key.StartsWith(rel + "/", StringComparison.Ordinal))
				{
					m_newState.Remove(key);
				}
			}
		}

		/// <summary>Reads the last synchronization's state; no file means a first synchronization.</summary>
		public void Load()
		{
			m_state.Clear();
			if (File.Exists(DbFilePath))
			{
				foreach (string line in File.ReadAllLines(DbFilePath))
				{
					string[] parts = line.Split(new char[] { '\t' }, 4);
					Version v = new Version();
					v.m_dir = parts[0] == "D";
					v.m_time = DateTime.ParseExact(parts[1], TIME_FORMAT, CultureInfo.InvariantCulture,
						DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
					v.m_size = long.Parse(parts[2], CultureInfo.InvariantCulture);
					m_state[parts[3]] = v;
				}
			}
			m_newState = new Dictionary<string, Version>(m_state, StringComparer.Ordinal);
		}

		/// <summary>Writes the state as both sides hold it once this run's actions are done.</summary>
		public void Save()
		{
			string dir = Path.GetDirectoryName(DbFilePath);
			if (!String.IsNullOrEmpty(dir))
			{
				Directory.CreateDirectory(dir);
			}
			List<string> keys = new List<string>(m_newState.Keys);
			keys.Sort(StringComparer.Ordinal);
			List<string> lines = new List<string>();
			foreach (string key in keys)
			{
				Version v = m_newState[key];
				lines.Add(String.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}\t{3}", v.m_dir ? "D" : "F",
					v.m_time.ToString(TIME_FORMAT, CultureInfo.InvariantCulture), v.m_size, key));
			}
			File.WriteAllLines(DbFilePath, lines.ToArray());
		}

		public void Resolve()
		{
			m_resolved.Clear();
			m_newState = new Dictionary<string, Version>(StringComparer.Ordinal);

			string localBase = LocalKey(FolderPath);
			string ftpBase = FtpClean(FtpFolderPath);
			if (ftpBase.Length > 0 && ftpBase[0] != '/')
			{
				ftpBase = "/" + ftpBase;
			}

			Dictionary<string, Version> locals = new Dictionary<string, Version>(StringComparer.Ordinal);
			Dictionary<string, Version> ftps = new Dictionary<string, Version>(StringComparer.Ordinal);
			SortedSet<string> rels = new SortedSet<string>(StringComparer.Ordinal);
			foreach (Version v in m_local)
			{
				string rel = LocalRelative(localBase, v.m_path);
				locals[rel] = v;
				rels.Add(rel);
			}
			foreach (Version v in m_ftp)
			{
				string rel = FtpRelative(ftpBase, v.m_path);
				ftps[rel] = v;
				rels.Add(rel);
			}

			// decide each item; sorted by relative path, so a folder precedes its content
			Dictionary<string, CoItem> items = new Dictionary<string, CoItem>(StringComparer.Ordinal);
			foreach (string rel in rels)
			{
				Version l, f, s;
				locals.TryGetValue(rel, out l);
				ftps.TryGetValue(rel, out f);
				m_state.TryGetValue(rel, out s);

				CoItem item = new CoItem();
				item.path = l != null ? l.m_path : Path.Combine(FolderPath ?? "", rel.Replace('/', Path.DirectorySeparatorChar));
				item.FtpPath = f != null ? FtpClean(f.m_path) : ftpBase + "/" + rel;
				item.Dir = (l ?? f).m_dir;
				Decide(item, l, f, NoSync ? null : s);

				bool action = item.Upload || item.Download || item.Obsolete || item.ObsoleteFTP;
				if (action && ExcludeMasks && IsBanned(rel))
				{
					item.BannedByMask = true;
					item.Obsolete = false;
					item.ObsoleteFTP = false;
				}
				items[rel] = item;
			}

			// a transferred item's folders must exist on the target side: send them too
			foreach (KeyValuePair<string, CoItem> pair in items)
			{
				CoItem item = pair.Value;
				if (item.BannedByMask || !(item.Upload || item.Download))
				{
					continue;
				}
				string rel = pair.Key;
				for (int i = rel.LastIndexOf('/'); 0 < i; i = rel.LastIndexOf('/', i - 1))
				{
					string parentRel = rel.Substring(0, i);
					CoItem parent;
					if (!items.TryGetValue(parentRel, out parent))
					{
						continue;
					}
					if (item.Upload && !ftps.ContainsKey(parentRel))
					{
						parent.Upload = true;
					}
					else if (item.Download && !locals.ContainsKey(parentRel))
					{
						parent.Download = true;
					}
					else
					{
						continue;
					}
					parent.Obsolete = false;
					parent.ObsoleteFTP = false;
				}
			}

			foreach (string rel in rels)
			{
				CoItem item = items[rel];
				if (item.Upload || item.Download || item.Obsolete || item.ObsoleteFTP || item.BannedByMask)
				{
					m_resolved.Add(item);
				}

				// the state once this run is done; what is left as it is (or is to be deleted) keeps
				// its old state, dropped once gone from both sides
				Version l, f, s;
				locals.TryGetValue(rel, out l);
				ftps.TryGetValue(rel, out f);
				m_state.TryGetValue(rel, out s);
				Version next = s;
				if (!item.BannedByMask)
				{
					if (item.Upload)
					{
						next = l;
					}
					else if (item.Download)
					{
						next = f;
					}
					else if (l != null && f != null && Same(l, f))
					{
						next = l;
					}
				}
				if (next != null)
				{
					m_newState[rel] = next;
				}
			}
		}

		/// <summary>Sets the item's action from both sides and the last state (null: none known).</summary>
		private void Decide(CoItem item, Version l, Version f, Version s)
		{
			if (l != null && f != null)
			{
				// a file on one side and a folder on the other is left alone
				if (Same(l, f) || l.m_dir != f.m_dir)
				{
					return;
				}
				bool localChanged = s == null || !Same(l, s);
				bool ftpChanged = s == null || !Same(f, s);
				if (NoSync && Upload != Download)
				{
					Send(item, Upload);
				}
				else if (localChanged && ftpChanged)
				{
					Conflict(item, l, f);
				}
				else
				{
					Send(item, localChanged);
				}
				return;
			}

			Version v = l ?? f;
			if (s != null && Same(v, s))
			{
				// known before and gone from the other side: deleted there
				if (l != null)
				{
					item.Obsolete = FindObsoleteLocal;
				}
				else
				{
					item.ObsoleteFTP = FindObsoleteFTP;
				}
				return;
			}
			// new, or changed since the last synchronization
			Send(item, l != null);
		}

		private void Conflict(CoItem item, Version l, Version f)
		{
			int cmp = l.m_time.CompareTo(f.m_time);
			if (cmp == 0 || ConflictResolving == CONFLICT_RESOLVING.IGNORE_CONFLICT)
			{
				return;
			}
			bool localNewer = 0 < cmp;
			Send(item, ConflictResolving == CONFLICT_RESOLVING.LATEST_CONFLICT ? localNewer : !localNewer);
		}

		private void Send(CoItem item, bool up)
		{
			if (up)
			{
				item.Upload = Upload;
			}
			else
			{
				item.Download = Download;
			}
		}

		// an item is banned when its name, or the name of a folder holding it, matches a mask
		private bool IsBanned(string rel)
		{
			foreach (string name in rel.Split('/'))
			{
				foreach (Regex mask in m_masks)
				{
					if (mask.IsMatch(name))
					{
						return true;
					}
				}
			}
			return false;
		}

		// folders compare by existence only, files by UTC time to the second and size
		private static bool Same(Version a, Version b)
		{
			return a.m_dir == b.m_dir && (a.m_dir || (a.m_time == b.m_time && a.m_size == b.m_size));
		}

		private static Version NewVersion(string path, DateTime t, long len)
		{
			if (t.Kind != DateTimeKind.Utc)
			{
				t = t.ToUniversalTime();
			}
			Version v = new Version();
			v.m_path = path;
			v.m_time = new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
			v.m_size = len;
			return v;
		}

		// a local path with '/' separators, single slashes, no trailing '/'
		private static string LocalKey(string path)
		{
			string p = (path ?? "").Replace('\\', '/').Replace(Path.DirectorySeparatorChar, '/');
			return Regex.Replace(p, "/+", "/").TrimEnd('/');
		}

		private static string LocalRelative(string localBase, string path)
		{
			string p = LocalKey(path);
			if (p.StartsWith(localBase + "/", StringComparison.Ordinal))
			{
				return p.Substring(localBase.Length + 1);
			}
			return p.TrimStart('/');
		}

		private static string FtpClean(string path)
		{
			return Regex.Replace(path ?? "", "/+", "/").TrimEnd('/');
		}

		private static string FtpRelative(string ftpBase, string path)
		{
			string p = FtpClean(path);
			if (p.StartsWith(ftpBase + "/", StringComparison.Ordinal))
			{
				return p.Substring(ftpBase.Length + 1);
			}
			return p.TrimStart('/');
		}
	}
}
