#pragma warning disable 1591

namespace foldersyncLib
{
    /// <summary>
    /// Signature of a Log handler; the message is marshaled as a BSTR, as in _ICoFolderEvents.Log.
    /// </summary>
    [global::System.Runtime.InteropServices.ComVisible(false)]
    public delegate void _ICoFolderEvents_LogEventHandler([global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string strMsg);

    /// <summary>
    /// Implements _ICoFolderEvents so that each Log call on it reaches the delegate in
    /// m_LogDelegate; only code in this assembly can create one.
    /// </summary>
    [global::System.Runtime.InteropServices.ClassInterface(global::System.Runtime.InteropServices.ClassInterfaceType.None)]
    [global::System.Runtime.InteropServices.TypeLibType(global::System.Runtime.InteropServices.TypeLibTypeFlags.FHidden)]
    public sealed class _ICoFolderEvents_SinkHelper : foldersyncLib._ICoFolderEvents
    {
        public _ICoFolderEvents_LogEventHandler m_LogDelegate;

        public int m_dwCookie;

        public void Log(string strMsg)
        {
            // With no delegate set, the call is dropped without error.
            if (m_LogDelegate != null) { m_LogDelegate(strMsg); return; }
        }

        internal _ICoFolderEvents_SinkHelper()
        {
            m_dwCookie = 0;
            m_LogDelegate = null;
        }
    }

    /// <summary>
    /// ComSourceInterfaces names _ICoFolderEvents as the event source, so COM clients can sink Log;
    /// the string is null-separated and double-null-terminated.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeLibType(global::System.Runtime.InteropServices.TypeLibTypeFlags.FCanCreate)]
    [global::System.Runtime.InteropServices.ClassInterface(global::System.Runtime.InteropServices.ClassInterfaceType.None)]
    [global::System.Runtime.InteropServices.ComSourceInterfaces("foldersyncLib._ICoFolderEvents\0\0")]
    [global::System.Runtime.InteropServices.Guid("3B1821CC-0DBC-4F78-9E6B-6177D88E6CEF")]
    public class CoFolderClass : foldersyncLib.ICoFolder, foldersyncLib.CoFolder, foldersyncLib._ICoFolderEvents_Event
    {
        /// <summary>
        /// CopyNewer raises this once per copied file and checks it for null first, since it stays
        /// null while no handler is attached.
        /// </summary>
        public virtual event _ICoFolderEvents_LogEventHandler Log;

        /// <summary>
        /// Synchronizes the first two folders of the arguments both ways: a file missing on one side
        /// is copied there and a newer file overwrites the older one. Each copy is reported by Log.
        /// </summary>
        public virtual void Synchronize([global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string strArg)
        {
            // Example: "C:\A" "D:\My Docs" gives C:\A and D:\My Docs. At least two arguments are
            // required, since folders[i] on a shorter array throws IndexOutOfRangeException;
            // arguments past the second are ignored.
            string[] folders = Split(strArg);
            // Both folders are checked before any copy, so a missing one fails the whole call with
            // nothing changed.
            for (int i = 0; i < 2; i++)
            {
                if (!global::System.IO.Directory.Exists(folders[i]))
                {
                    throw new global::System.IO.DirectoryNotFoundException("Folder not found: " + folders[i]);
                }
            }
            SyncFolder(folders[0], folders[1]);
        }

        private void SyncFolder(string strFirst, string strSecond)
        {
            // After the first pass a copied file has the same write time on both sides, so the
            // second pass skips it instead of copying it back.
            CopyNewer(strFirst, strSecond);
            CopyNewer(strSecond, strFirst);
            // Subfolders of either side; one missing on the other side is made when a file is
            // copied into it.
            global::System.Collections.Generic.SortedSet<string> names = new global::System.Collections.Generic.SortedSet<string>();
            foreach (string strFolder in new string[] { strFirst, strSecond })
            {
                // Inside the recursion one side of a pair may not exist yet, so only existing
                // sides are listed.
                if (global::System.IO.Directory.Exists(strFolder))
                {
                    foreach (string strSub in global::System.IO.Directory.GetDirectories(strFolder))
                    {
                        // The set keeps one entry for a name found on both sides, so each
                        // subfolder pair is visited once, in sorted order.
                        names.Add(global::System.IO.Path.GetFileName(strSub));
                    }
                }
            }
            foreach (string strName in names)
            {
                // Recursion goes as deep as the deeper tree; CopyNewer returns at once for a side
                // that does not exist.
                SyncFolder(global::System.IO.Path.Combine(strFirst, strName), global::System.IO.Path.Combine(strSecond, strName));
            }
        }

        /// <summary>
        /// Copies the files of strSource that are missing in strDest or newer than the ones there.
        /// </summary>
        private void CopyNewer(string strSource, string strDest)
        {
            // A subfolder present only on the other side reaches here as a missing source and
            // copies nothing.
            if (!global::System.IO.Directory.Exists(strSource))
            {
                return;
            }
            foreach (string strFile in global::System.IO.Directory.GetFiles(strSource))
            {
                string strTarget = global::System.IO.Path.Combine(strDest, global::System.IO.Path.GetFileName(strFile));
                // Equal times count as up to date. Example: source 10:00 with target 10:00 is
                // skipped, with target 09:00 is overwritten, and with no target is copied.
                if (global::System.IO.File.Exists(strTarget) && global::System.IO.File.GetLastWriteTimeUtc(strTarget) >= global::System.IO.File.GetLastWriteTimeUtc(strFile))
                {
                    continue;
                }
                // Called only just before a copy, so a subfolder tree holding no files is never
                // created on the other side; an existing folder is left as is.
                global::System.IO.Directory.CreateDirectory(strDest);
                // File.Copy keeps the last write time, so the next run finds both sides equal.
                global::System.IO.File.Copy(strFile, strTarget, true);
                if (Log != null)
                {
                    // Example message: Copied 'C:\A\x.txt' to 'D:\B\x.txt'.
                    Log(string.Format("Copied '{0}' to '{1}'", strFile, strTarget));
                }
            }
        }

        /// <summary>
        /// Splits the arguments as the service's CUtils.Split does: spaces separate them, double
        /// quotes group and are dropped.
        /// </summary>
        private static string[] Split(string strArg)
        {
            global::System.Collections.Generic.List<string> result = new global::System.Collections.Generic.List<string>();
            global::System.Text.StringBuilder strArgument = new global::System.Text.StringBuilder();
            bool bQuotes = false;
            // Example: a"b c"d  e gives ab cd and e, since quotes group across the space mid-word
            // and repeated spaces add no empty argument.
            foreach (char ch in strArg)
            {
                if (ch == '"')
                {
                    // An unclosed quote keeps grouping to the end of the string; an empty pair ""
                    // adds nothing.
                    bQuotes = !bQuotes;
                }
                else if (ch == ' ' && !bQuotes)
                {
                    if (strArgument.Length != 0)
                    {
                        result.Add(strArgument.ToString());
                        strArgument.Length = 0;
                    }
                }
                else
                {
                    strArgument.Append(ch);
                }
            }
            // Flushes the last argument, which has no trailing space to end it.
            if (strArgument.Length != 0)
            {
                result.Add(strArgument.ToString());
            }
            return result.ToArray();
        }
    }

    /// <summary>
    /// With CoClass, new CoFolder() in C# creates a CoFolderClass; the interface shares ICoFolder's
    /// GUID.
    /// </summary>
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.Guid("E5D700C5-0181-458C-85BC-9BBBD0C0FBDB")]
    [global::System.Runtime.InteropServices.CoClass(typeof(foldersyncLib.CoFolderClass))]
    public interface CoFolder : foldersyncLib.ICoFolder, foldersyncLib._ICoFolderEvents_Event
    {
    }

    /// <summary>
    /// ComEventInterface links the Log event to the _ICoFolderEvents source interface and the named
    /// provider type.
    /// </summary>
    [global::System.Runtime.InteropServices.ComEventInterface(typeof(foldersyncLib._ICoFolderEvents), typeof(foldersyncLib._ICoFolderEvents_EventProvider))]
    [global::System.Runtime.InteropServices.TypeLibType(global::System.Runtime.InteropServices.TypeLibTypeFlags.FHidden)]
    [global::System.Runtime.InteropServices.ComVisible(false)]
    public interface _ICoFolderEvents_Event
    {
        event _ICoFolderEvents_LogEventHandler Log;
    }

    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.Guid("E5D700C5-0181-458C-85BC-9BBBD0C0FBDB")]
    [global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICoFolder
    {
        /// <summary>
        /// InternalCall leaves the body to the runtime, which forwards the call to the COM object.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void Synchronize([global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string strArg);
    }

    /// <summary>
    /// InterfaceIsIDispatch makes this a dispatch-only interface, so Log is invoked by DispId 1 and that
    /// id must match the component's.
    /// </summary>
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.TypeLibType(global::System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable)]
    [global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    [global::System.Runtime.InteropServices.Guid("15AE15E3-CA5A-4C93-A47D-FC7A9CC52E8D")]
    public interface _ICoFolderEvents
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [global::System.Runtime.InteropServices.DispId(1)]
        void Log([global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string strMsg);
    }
}
