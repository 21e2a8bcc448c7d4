using System;
using System.Collections.Generic;
using System.IO;
using ResLib;
using Xunit;

namespace FTPSync.Tests
{
	/// <summary>
	/// The resolver fed as NewDiff feeds it: full local paths (local-kind times) and FTP paths
	/// "pwd/name" (UTC times), with the state saved between runs.
	/// </summary>
	public class ResolverTests
	{
		private static readonly DateTime T0 = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
		private readonly string m_folder = TestServer.NewFolder("res-local");
		private readonly CoResolverClass m_res = new CoResolverClass();

		public ResolverTests()
		{
			// the state's folder does not exist yet: Save creates it
			m_res.DbFilePath = Path.Combine(TestServer.NewFolder("res-db"), "db", "state.txt");
			m_res.FolderPath = m_folder;
			m_res.FtpFolderPath = "/";
			m_res.Upload = true;
			m_res.Download = true;
		}

		// items: "name@minutes:size" files, "name/" folders; returns "ftpPath:flags" of the resolved items
		private string Run(string local, string ftp)
		{
			m_res.RemoveAll();
			m_res.Load();
			foreach (string spec in local.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string rel = spec.Split('@')[0].TrimEnd('/');
				string path = Path.Combine(m_folder, rel.Replace('/', Path.DirectorySeparatorChar));
				if (spec.EndsWith("/"))
				{
					m_res.AddNewItem1(path, T0.ToLocalTime(), 0);
					m_res.MarkItemAsDir();
				}
				else
				{
					string[] p = spec.Split('@')[1].Split(':');
					// sub-second noise: times compare to the second
					DateTime t = T0.AddMinutes(int.Parse(p[0])).AddMilliseconds(300).ToLocalTime();
					if (p[1].Length > 9)
						m_res.AddNewItem2(path, t, p[1]);
					else
						m_res.AddNewItem1(path, t, int.Parse(p[1]));
				}
			}
			foreach (string spec in ftp.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string rel = spec.Split('@')[0].TrimEnd('/');
				int slash = rel.LastIndexOf('/');
				string path = "/" + (slash < 0 ? "" : rel.Substring(0, slash)) + "/" + rel.Substring(slash + 1);
				if (spec.EndsWith("/"))
				{
					m_res.AddNewFtpItem1(path, T0, 4096);
					m_res.MarkFtpItemAsDir();
				}
				else
				{
					string[] p = spec.Split('@')[1].Split(':');
					DateTime t = T0.AddMinutes(int.Parse(p[0]));
					if (p[1].Length > 9)
						m_res.AddNewFtpItem2(path, t, p[1]);
					else
						m_res.AddNewFtpItem1(path, t, int.Parse(p[1]));
				}
			}
			m_res.Resolve();
			List<string> res = new List<string>();
			for (int i = 0; i < m_res.CountResolvedItems; i++)
			{
				CoItem it = m_res.GetResolvedItem(i);
				res.Add(it.FtpPath + ":" + (it.Upload ? "U" : "") + (it.Download ? "D" : "") + (it.Obsolete ? "O" : "")
					+ (it.ObsoleteFTP ? "F" : "") + (it.BannedByMask ? "B" : ""));
			}
			return string.Join(" ", res);
		}

		[Fact]
		public void NewAndChangedGoAcross_AndARunAfterSaveResolvesNothing()
		{
			Assert.Equal("/a.txt:U /big.bin:D /sub:U /sub/b.txt:U", Run("a.txt@0:5 sub/ sub/b.txt@0:3", "big.bin@0:3000000000"));
			Assert.Equal(Path.Combine(m_folder, "big.bin"), m_res.GetResolvedItem(1).path);
			Assert.Equal(Path.Combine(m_folder, "sub", "b.txt"), m_res.GetResolvedItem(3).path);
			Assert.True(m_res.GetResolvedItem(2).Dir);
			m_res.Save();

			const string synced = "a.txt@0:5 big.bin@0:3000000000 sub/ sub/b.txt@0:3";
			Assert.Equal("", Run(synced, synced));
			m_res.Save();

			// changed on one side (time, size) goes to the other; only where that direction is on
			const string local = "a.txt@1:5 big.bin@0:3000000000 sub/ sub/b.txt@0:3";
			const string ftp = "a.txt@0:5 big.bin@0:3000000000 sub/ sub/b.txt@0:4";
			Assert.Equal("/a.txt:U /sub/b.txt:D", Run(local, ftp));
			m_res.Upload = false;
			Assert.Equal("/sub/b.txt:D", Run(local, ftp));
		}

		[Theory]
		[InlineData(false, "/d:U /d/n.txt:U /e.txt:U")]
		[InlineData(true, "/a.txt:O /b.txt:F /d:U /d/n.txt:U /e.txt:U /sub:O /sub/c.txt:O")]
		public void DeletedOnOneSide_IsObsoleteOnlyWithTheOption(bool obsolete, string expected)
		{
			m_res.FindObsoleteLocal = obsolete;
			m_res.FindObsoleteFTP = obsolete;
			const string synced = "a.txt@0:1 b.txt@0:1 d/ e.txt@0:1 sub/ sub/c.txt@0:1";
			Assert.Equal("", Run(synced, synced));
			m_res.Save();

			// a, sub, d gone from FTP, b gone locally; e changed locally since: sent, not deleted;
			// d holds a new file: sent with it
			Assert.Equal(expected, Run("a.txt@0:1 d/ d/n.txt@0:1 e.txt@5:1 sub/ sub/c.txt@0:1", "b.txt@0:1"));
			if (!obsolete)
				return;

			// removed items (a folder with its content) are forgotten: if they come back they are new
			m_res.FileWasRemoved(Path.Combine(m_folder, "a.txt"));
			m_res.FileWasRemoved(Path.Combine(m_folder, "sub"));
			m_res.Save();
			Assert.Equal("/a.txt:U /sub:U /sub/c.txt:U", Run("a.txt@0:1 sub/ sub/c.txt@0:1", ""));
		}

		[Theory]
		[InlineData(CONFLICT_RESOLVING.IGNORE_CONFLICT, "", "")]
		[InlineData(CONFLICT_RESOLVING.LATEST_CONFLICT, "/a.txt:U", "/b.txt:D")]
		[InlineData(CONFLICT_RESOLVING.OLDEST_CONFLICT, "/a.txt:D", "/b.txt:U")]
		public void Conflicts(CONFLICT_RESOLVING action, string firstSync, string bothChanged)
		{
			m_res.ConflictResolving = action;
			// first synchronization: a differs (local newer), b is the same
			Assert.Equal(firstSync, Run("a.txt@5:1 b.txt@0:1", "a.txt@0:1 b.txt@0:1"));
			m_res.Save();
			// b changed on both sides since (FTP newer)
			Assert.Equal(bothChanged, Run("b.txt@3:2", "b.txt@4:1"));
		}

		[Fact]
		public void BannedItemsAreReportedNotObsolete_AndNoSyncIgnoresTheState()
		{
			m_res.FindObsoleteFTP = true;
			Assert.Equal("/a.txt:U", Run("a.txt@0:1 x.tmp@0:1", "x.tmp@0:1"));
			m_res.Save();

			m_res.ExcludeMasks = true;
			m_res.AddMask(new CfgLib.CoMaskItem("*.TMP"));
			// a banned folder bans its content
			Assert.Equal("/n.tmp:UB /t.tmp:UB /t.tmp/f.txt:UB /x.tmp:B",
				Run("a.txt@0:1 n.tmp@0:1 t.tmp/ t.tmp/f.txt@0:1", "a.txt@0:1 x.tmp@0:1"));

			// upload only: a (known, gone from FTP) and c (different) go up; x (known, gone
			// locally) is not obsolete
			m_res.ExcludeMasks = false;
			m_res.NoSync = true;
			m_res.Download = false;
			m_res.FindObsoleteLocal = true;
			Assert.Equal("/a.txt:U /c.txt:U", Run("a.txt@0:1 c.txt@2:1", "c.txt@0:1 x.tmp@0:1"));
		}
	}
}
