namespace ResLib
{
	public enum CONFLICT_RESOLVING
	{
		IGNORE_CONFLICT,
		LATEST_CONFLICT,
		OLDEST_CONFLICT
	}

	/// <summary>
	/// What CActions reads from the resolver once Resolve has run.
	/// </summary>
	public interface CoResolver
	{
		int CountResolvedItems { get; }
		CoItem GetResolvedItem(int i);
		void FileWasRemoved(string path);
		bool Trial { get; }
	}

	/// <summary>
	/// One resolved item: its local and FTP paths and what to do with it.
	/// </summary>
	public class CoItem
	{
		public string path { get; internal set; }
		public string FtpPath { get; internal set; }
		public bool Dir { get; internal set; }
		public bool Upload { get; internal set; }
		public bool Download { get; internal set; }
		public bool Obsolete { get; internal set; }
		public bool ObsoleteFTP { get; internal set; }
		public bool BannedByMask { get; internal set; }
	}
}
