/*
 * Collects listings of a remote FTP folder and a local folder into a resolver object, reading the
 * FTP side first and then the local side, and logs how many items each side produced. Load keeps
 * the resolver in a field while the two recursive walkers run, and they add each entry to it. The
 * FTP walk moves the connection's working directory into each subfolder and back out again. The
 * local walk instead swaps the current-path field around each recursive call. Sizes below
 * Int32.MaxValue go through the methods ending in 1, and larger sizes go through the methods
 * ending in 2 as decimal strings.
 */
namespace FTPSyncSrv {
    using FTPSLib;
    using System;
    using System.Collections;

    /// <summary>
    /// Holds a subfolder found during an FTP listing so it can be visited after the loop. A
    /// recursive listing through the same connection would replace what Count and GetAt return.
    /// </summary>
    internal class CFtpDir {
        public string m_name;
        public string m_path;

        public CFtpDir() {
        }
    }

    public class CNewCollections {
        private  bool m_recurrent;
        private  CoFTPS m_ftp;
        private CLog m_log;
        ResLib.CoResolverClass m_resolver;
        string m_path = ".";
        string m_ftpPath = ".";
        string m_curPath = ".";

        public CNewCollections(CoFTPS ftp, bool recurrent) {
            m_ftp = ftp;
            m_recurrent = recurrent;
            m_log = CLog.GetLog();
        }
        public bool Recurrent {
            get { return m_recurrent; }
            set { m_recurrent = value; }
        }
        public string Path {
            get { return m_path; }
            set { m_path = value; }
        }
        public string FtpPath {
            get { return m_ftpPath; }
            set { m_ftpPath = value; }
        }

        /// <summary>
        /// Runs the FTP load before the local load. If the FTP load fails, it returns false without
        /// reading local files.
        /// </summary>
        public bool Load(ResLib.CoResolverClass clRes) {
            try {
                m_resolver = clRes;
                if (! LoadFTP()) {
                    return false;
                }
                if (! LoadFileSystem()) {
                    return false;
                }
                m_log.WriteLine("Found " + m_resolver.CountLocalItems + " PC files");
                m_log.WriteLine("Found " + m_resolver.CountFtpItems + " FTP files");
            }
            catch (Exception e) {
                m_resolver = null;
                m_log.WriteLine(e.Message);
                return false;
            }
            m_resolver = null;
            return true;
        }

        private bool LoadFTP() {
            bool ok = true;
            try {
                m_ftp.SingleThread = true;
                // A blank FTP path skips the cd, so the walk starts in the connection's current
                // directory.
                if (m_ftpPath.Trim().Length > 0) {
                    m_ftp.cd(m_ftpPath);
                }
                ListR_FTP();
            }
            catch (Exception e) {
                m_log.WriteLine("Host: " + m_ftp.Host + "  " + e.Message);
                ok = false;
            }
            return ok;
        }
        private bool LoadFileSystem() {
            bool ok = true;
            try {
                // The walker reads m_curPath rather than taking a parameter, so this sets it to
                // the root first.
                m_curPath = m_path;
                ListR_FS();
            }
            catch (Exception e) {
                m_log.WriteLine(e.Message);
                ok = false;
            }
            return ok;
        }
        private void  ListR_FS()
        {
            // A missing folder counts as empty, not as an error.
            if(!System.IO.Directory.Exists(m_curPath)) {
                return;
            }

            String[] files;

            files = System.IO.Directory.GetFiles(m_curPath);
            foreach (String file in files)
            {
                DateTime t;
                int len;
                Int64 i64;


                t = System.IO.File.GetLastWriteTime(file);
                System.IO.FileInfo fi = new System.IO.FileInfo(file);
                i64 = fi.Length;
                // For example, a 3,000,000,000-byte file is above 2,147,483,647, so it is passed
                // as the string "3000000000".
                if (Int32.MaxValue > i64) {
                    len = (int)i64;
                    m_resolver.AddNewItem1(file, t, len);
                }
                else {
                    String slen;
                    slen = i64.ToString();
                    m_resolver.AddNewItem2(file, t, slen);
                }

            }
            files = System.IO.Directory.GetDirectories(m_curPath);
            foreach (String dir in files)
            {
                DateTime t;
                String path;

                t = System.IO.File.GetLastWriteTime(dir);
                m_resolver.AddNewItem1(dir, t, 0);
                // Takes no argument and follows the add, so it must stay directly after
                // AddNewItem1.
                m_resolver.MarkItemAsDir();
                if (m_recurrent) {
                    // Restores m_curPath after the recursive call so the field names this folder
                    // again when the call returns.
                    path = m_curPath;
                    m_curPath = dir;
                    ListR_FS();
                    m_curPath = path;
                }
            }
        }
        private void  ListR_FTP()
        {
            String ftpFolder;
            ArrayList dirs;

            dirs = new ArrayList();
            // Item paths are built from this folder name plus "/" plus the entry name.
            ftpFolder = m_ftp.pwd();
            m_ftp.list("-a");
            for (int i = 0; i < m_ftp.Count; i++)
            {
                bool notDots;
                String ftpItemPath;
                FileData data;

                data = new FileData(m_ftp.GetAt(i));
                ftpItemPath = ftpFolder + "/" + data.m_fileName;
                // Skipping "." and ".." keeps the walk from revisiting the same folder or its
                // parent.
                notDots = ! (data.m_fileName == ".."  || data.m_fileName == ".");
                if (data.m_dir) {
                    if (notDots) {
                        CFtpDir dir = new CFtpDir();
                        dir.m_name = data.m_fileName;
                        // At the root "/", the built path "//pub" becomes "/pub".
                        dir.m_path = ftpItemPath.Replace("//", "/");
                        dirs.Add(dir);
                    }
                }
                if (notDots) {
                    if (Int32.MaxValue > data.m_length) {
                        m_resolver.AddNewFtpItem1(ftpItemPath, data.m_dt, (int)data.m_length);
                    }
                    else {
                        m_resolver.AddNewFtpItem2(ftpItemPath, data.m_dt, data.m_length.ToString());
                    }
                    if (data.m_dir) {
                        m_resolver.MarkFtpItemAsDir();
                    }
                }
            }
            // Each subfolder is entered by name and left with "..", so the working directory is
            // back here before the next sibling.
            if (m_recurrent) {
                for (int i = 0; i < dirs.Count; i++)
                {
                    CFtpDir dir = (CFtpDir)dirs[i];
                    m_ftp.cd(dir.m_name);
                    ListR_FTP();
                    m_ftp.cd("..");
                }
            }
        }
    }
}
