#pragma warning disable 1591

namespace foldersyncLib
{
    /// <summary>
    /// Delegate shape must match the Log event method: one BSTR marshalled in as a managed string,
    /// so handlers receive the native text unchanged.
    /// </summary>
    [global::System.Runtime.InteropServices.ComVisible(false)]
    public delegate void _ICoFolderEvents_LogEventHandler([global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string strMsg);

    /// <summary>
    /// Sink object handed to the native connection point; ClassInterfaceType.None keeps COM clients
    /// to the _ICoFolderEvents interface it implements.
    /// </summary>
    [global::System.Runtime.InteropServices.ClassInterface(global::System.Runtime.InteropServices.ClassInterfaceType.None)]
    [global::System.Runtime.InteropServices.TypeLibType(global::System.Runtime.InteropServices.TypeLibTypeFlags.FHidden)]
    public sealed class _ICoFolderEvents_SinkHelper : foldersyncLib._ICoFolderEvents
    {
        public _ICoFolderEvents_LogEventHandler m_LogDelegate;

        /// <summary>
        /// Cookie identifying this sink's connection; zero means not yet connected.
        /// </summary>
        public int m_dwCookie;

        /// <summary>
        /// Called by the component for each log message; with no delegate attached the message is
        /// dropped rather than raising.
        /// </summary>
        public void Log(string a)
        {
            if (m_LogDelegate != null) { m_LogDelegate(a); return; }
        }

        internal _ICoFolderEvents_SinkHelper()
        {
            m_dwCookie = 0;
            m_LogDelegate = null;
        }
    }

    /// <summary>
    /// ComSourceInterfaces names the event interface; the string is double-null terminated as the
    /// attribute requires for its list of names.
    /// </summary>
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.TypeLibType((short)2)]
    [global::System.Runtime.InteropServices.ClassInterface((short)0)]
    [global::System.Runtime.InteropServices.ComSourceInterfaces("foldersyncLib._ICoFolderEvents\0\0")]
    [global::System.Runtime.InteropServices.Guid("3B1821CC-0DBC-4F78-9E6B-6177D88E6CEF")]
    public class CoFolderClass : foldersyncLib.ICoFolder, foldersyncLib.CoFolder, foldersyncLib._ICoFolderEvents_Event
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void Synchronize([global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string strArg);
    }

    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.Guid("E5D700C5-0181-458C-85BC-9BBBD0C0FBDB")]
    [global::System.Runtime.InteropServices.InterfaceType((short)1)]
    public interface ICoFolder
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void Synchronize([global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string strArg);
    }

    /// <summary>
    /// InterfaceType 2 makes this a dispatch-only interface, so Log is invoked by DispId 1 and that
    /// id must match the component's.
    /// </summary>
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.TypeLibType((short)4096)]
    [global::System.Runtime.InteropServices.InterfaceType((short)2)]
    [global::System.Runtime.InteropServices.Guid("15AE15E3-CA5A-4C93-A47D-FC7A9CC52E8D")]
    public interface _ICoFolderEvents
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [global::System.Runtime.InteropServices.DispId(1)]
        void Log([global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string strMsg);
    }
}
