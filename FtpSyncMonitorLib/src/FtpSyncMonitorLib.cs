/*
 * Provides a COM monitor object whose message and mode live in files under the user's temp folder,
 * plus the interop plumbing for its two events. Callers write with SetMsg and SetMode and read
 * back with GetMsg and GetMode. Log appends the current pair to a log file and raises OnLog, while
 * SetPos only raises OnPos. Every instance using the same temp folder sees the same values, but
 * events reach only handlers attached to the instance that raised them. The event provider links
 * .NET delegates to a COM connection point, giving each added handler its own sink and advise
 * cookie and releasing the connection point when the last handler goes.
 */
namespace FtpSyncMonitorLib {
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Collections;

    /// <summary>
    /// One sink is created per added handler and holds at most one delegate, so a sink made for
    /// OnLog silently ignores OnPos calls and vice versa.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), TypeLibType(TypeLibTypeFlags.FHidden)]
    public sealed class _ICoMonitorEvents_SinkHelper : _ICoMonitorEvents {
        /// <summary>
        /// Cookie returned by Advise; the provider passes it to Unadvise when this sink's handler
        /// is removed.
        /// </summary>
        public int m_dwCookie;
        public _ICoMonitorEvents_OnLogEventHandler m_OnLogDelegate;
        public _ICoMonitorEvents_OnPosEventHandler m_OnPosDelegate;
        /// <summary>
        /// Reached through the _ICoMonitorEvents dispinterface when the source fires DispId 1.
        /// </summary>
        public void OnLog(string msg, FTPSYNC mode) {
            if (this.m_OnLogDelegate != null) this.m_OnLogDelegate(msg, mode);
        }
        public void OnPos(short pos) {
            if (this.m_OnPosDelegate != null) this.m_OnPosDelegate(pos);
        }
        internal _ICoMonitorEvents_SinkHelper() {
            this.m_dwCookie = 0;
            this.m_OnLogDelegate = null;
            this.m_OnPosDelegate = null;
        }
    }

    internal sealed partial class _ICoMonitorEvents_EventProvider : _ICoMonitorEvents_Event, IDisposable {
        /// <summary>
        /// Set once in the constructor; Init asks it for the connection point on first
        /// subscription.
        /// </summary>
        private IConnectionPointContainer m_ConnectionPointContainer;
        /// <summary>
        /// Sinks in the order they were added; null both before Init and after the last handler is
        /// removed.
        /// </summary>
        private ArrayList m_aEventSinkHelpers;
        /// <summary>
        /// Null whenever no handler is attached, which is what makes the next add run Init again.
        /// </summary>
        private IConnectionPoint m_ConnectionPoint;
        /// <summary>
        /// Looks up the connection point by the GUID of the outgoing interface and starts a fresh
        /// sink list.
        /// </summary>
        private void Init() {
            Guid g = typeof(_ICoMonitorEvents).GUID;
            m_ConnectionPointContainer.FindConnectionPoint(ref g, out m_ConnectionPoint);
            m_aEventSinkHelpers = new ArrayList();
        }
        public event _ICoMonitorEvents_OnLogEventHandler OnLog {
            add {
                lock(this) {
                    // Lazily connects on the first handler, or reconnects after the last one was
                    // removed.
                    if (m_ConnectionPoint == null) this.Init();
                    _ICoMonitorEvents_SinkHelper sinkHelper = new _ICoMonitorEvents_SinkHelper();
                    int dwCookie = 0;
                    // Advise hands the sink to the COM source; the cookie identifies this one
                    // subscription.
                    this.m_ConnectionPoint.Advise(sinkHelper, out dwCookie);
                    sinkHelper.m_dwCookie = dwCookie;
                    sinkHelper.m_OnLogDelegate = value;
                    this.m_aEventSinkHelpers.Add(sinkHelper);
                }
            }
            // Removes only the first sink whose delegate equals value, so a handler added twice
            // needs two removes.
            remove {
                lock(this) {
                    if (m_aEventSinkHelpers != null) {
                        // Count is read before RemoveAt, but the loop breaks right after removing,
                        // so the stale bound is never used again.
                        int count = m_aEventSinkHelpers.Count;
                        for (int i=0;i<count;i++) {
                        _ICoMonitorEvents_SinkHelper sinkHelper = (_ICoMonitorEvents_SinkHelper) m_aEventSinkHelpers[i];
                        if (sinkHelper.m_OnLogDelegate != null && sinkHelper.m_OnLogDelegate.Equals(value)) {
                            m_aEventSinkHelpers.RemoveAt(i);
                            m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                            // With two handlers attached, count is 2 and the connection point
                            // stays; removing the final one gives count 1 and tears the connection
                            // down.
                            if (count <= 1) {
                                Marshal.ReleaseComObject(m_ConnectionPoint);
                                m_ConnectionPoint = null;
                                // Nulling the list makes later removes do nothing until a new add
                                // calls Init.
                                m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Same scheme as OnLog, but the sink carries only the OnPos delegate.
        /// </summary>
        public event _ICoMonitorEvents_OnPosEventHandler OnPos {
            add {
                lock(this) {
                    if (m_ConnectionPoint == null) this.Init();
                    _ICoMonitorEvents_SinkHelper sinkHelper = new _ICoMonitorEvents_SinkHelper();
                    int dwCookie = 0;
                    this.m_ConnectionPoint.Advise(sinkHelper, out dwCookie);
                    sinkHelper.m_dwCookie = dwCookie;
                    sinkHelper.m_OnPosDelegate = value;
                    this.m_aEventSinkHelpers.Add(sinkHelper);
                }
            }
            remove {
                lock(this) {
                    if (m_aEventSinkHelpers != null) {
                        int count = m_aEventSinkHelpers.Count;
                        for (int i=0;i<count;i++) {
                        _ICoMonitorEvents_SinkHelper sinkHelper = (_ICoMonitorEvents_SinkHelper) m_aEventSinkHelpers[i];
                        if (sinkHelper.m_OnPosDelegate != null && sinkHelper.m_OnPosDelegate.Equals(value)) {
                            m_aEventSinkHelpers.RemoveAt(i);
                            m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                            if (count <= 1) {
                                Marshal.ReleaseComObject(m_ConnectionPoint);
                                m_ConnectionPoint = null;
                                m_aEventSinkHelpers = null;
                            }
                            break;
                        }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The cast throws InvalidCastException if the object does not implement
        /// IConnectionPointContainer.
        /// </summary>
        public _ICoMonitorEvents_EventProvider(object container) {
            this.m_ConnectionPointContainer = (IConnectionPointContainer) container;
        }
        public void Dispose() {
            typeof(object).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, null);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// DispIds on these methods match ICoMonitor, so late-bound callers reach the same members.
    /// </summary>
    [Guid("CE4016D2-4F00-45EA-8F99-54ADD99DA3F0"), ClassInterface(ClassInterfaceType.None), TypeLibType(TypeLibTypeFlags.FCanCreate), ComSourceInterfaces("FtpSyncMonitorLib._ICoMonitorEvents\0\0")]
    public class CoMonitorClass : ICoMonitor, CoMonitor, _ICoMonitorEvents_Event {
        // Stands in for the one object that the separate monitor program served (that program is
        // not part of this project). As with that object, every CoMonitorClass on the machine
        // shares one state, kept in FtpSyncMonitor.mode, .msg and .log in the temp folder. Writing
        // FTPSYNC_WORK's number (2) into FtpSyncMonitor.mode stands in for "synchronize now".
        private static readonly string m_modeFile = Path.Combine(Path.GetTempPath(), "FtpSyncMonitor.mode");
        private static readonly string m_msgFile = Path.Combine(Path.GetTempPath(), "FtpSyncMonitor.msg");
        private static readonly string m_logFile = Path.Combine(Path.GetTempPath(), "FtpSyncMonitor.log");

        [DispId(1)]
        public virtual void SetMsg([In, MarshalAs(UnmanagedType.BStr)] string msg) {
            // Overwrites the whole file, so only the most recent message is kept.
            File.WriteAllText(m_msgFile, msg);
        }
        [DispId(2)]
        public virtual void SetMode([In] FTPSYNC mode) {
            // Stores the enum's number as text, for example FTPSYNC_REPORT becomes "4", which
            // GetMode parses back.
            File.WriteAllText(m_modeFile, ((int)mode).ToString());
        }
        /// <summary>
        /// Appends "time mode message" to FtpSyncMonitor.log and raises OnLog.
        /// </summary>
        [DispId(3)]
        public virtual void Log() {
            string msg = GetMsg();
            FTPSYNC mode = GetMode();
            // Each entry uses local time in yyyy-MM-dd HH:mm:ss form, then the mode's name (or its
            // number if unnamed), then the message.
            File.AppendAllText(m_logFile, String.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}", DateTime.Now, mode, msg, Environment.NewLine));
            // Raised after the append, so handlers can already find the entry in the log file.
            if (OnLog != null) OnLog(msg, mode);
        }
        [DispId(4)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual string GetMsg() {
            // Returns an empty string when nothing has been written yet.
            return File.Exists(m_msgFile) ? File.ReadAllText(m_msgFile) : "";
        }
        /// <summary>
        /// FTPSYNC_IDLE until a mode has been written.
        /// </summary>
        [DispId(5)]
        public virtual FTPSYNC GetMode() {
            if (!File.Exists(m_modeFile)) return FTPSYNC.FTPSYNC_IDLE;
            // Trim tolerates surrounding whitespace or a trailing newline, but non-numeric text
            // makes Int32.Parse throw FormatException; a number outside the enum casts without
            // error.
            return (FTPSYNC) Int32.Parse(File.ReadAllText(m_modeFile).Trim());
        }
        [DispId(6)]
        public virtual void SetPos([In] Int16 pos) {
            // The position is not stored anywhere; it exists only as this event argument.
            if (OnPos != null) OnPos(pos);
        }
        /// <summary>
        /// Ordinary .NET events on this instance, separate from the connection-point provider used
        /// when the object is reached through COM.
        /// </summary>
        public virtual event _ICoMonitorEvents_OnLogEventHandler OnLog;
        public virtual event _ICoMonitorEvents_OnPosEventHandler OnPos;
    }

    /// <summary>
    /// These numbers are what the mode file holds, so changing one changes how existing files are
    /// read.
    /// </summary>
    [Guid("137758EE-A019-45E8-8E9E-483E333A9FF6")]
    public enum FTPSYNC {
        FTPSYNC_STOP = 0,
        FTPSYNC_IDLE = 1,
        FTPSYNC_WORK = 2,
        FTPSYNC_TITLE = 3,
        FTPSYNC_REPORT = 4,
    }

    /// <summary>
    /// Dual interface: callable through the vtable or through IDispatch by the DispIds shown.
    /// </summary>
    [ComImport, Guid("3CFE9752-77EE-421C-98EF-7875F7B2E564"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDispatchable)]
    public interface ICoMonitor {
        [DispId(1)]
        void SetMsg([In, MarshalAs(UnmanagedType.BStr)] string msg);
        [DispId(2)]
        void SetMode([In] FTPSYNC mode);
        [DispId(3)]
        void Log();
        [DispId(4)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetMsg();
        [DispId(5)]
        FTPSYNC GetMode();
        [DispId(6)]
        void SetPos([In] Int16 pos);
    }

    /// <summary>
    /// Shares ICoMonitor's GUID, and the CoClass attribute lets C# code write new CoMonitor() to
    /// create a CoMonitorClass.
    /// </summary>
    [ComImport, Guid("3CFE9752-77EE-421C-98EF-7875F7B2E564"), CoClass(typeof(CoMonitorClass))]
    public interface CoMonitor : ICoMonitor, _ICoMonitorEvents_Event {
    }

    /// <summary>
    /// ComEventInterface ties this event interface to _ICoMonitorEvents_EventProvider, which
    /// handles subscriptions on imported objects.
    /// </summary>
    [ComEventInterface(typeof(_ICoMonitorEvents), typeof(_ICoMonitorEvents_EventProvider)), TypeLibType(TypeLibTypeFlags.FHidden), ComVisible(false)]
    public interface _ICoMonitorEvents_Event {
        event _ICoMonitorEvents_OnLogEventHandler OnLog;
        event _ICoMonitorEvents_OnPosEventHandler OnPos;
    }

    /// <summary>
    /// Outgoing dispinterface; its DispIds 1 and 2 are the calls the sink helper receives.
    /// </summary>
    [ComImport, Guid("E4C673C5-D871-4A3E-ABC9-E373D7B78E57"), TypeLibType(TypeLibTypeFlags.FDispatchable), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _ICoMonitorEvents {
        [DispId(1)]
        void OnLog([In, MarshalAs(UnmanagedType.BStr)] string msg, [In] FTPSYNC mode);
        [DispId(2)]
        void OnPos([In] Int16 pos);
    }

    /// <summary>
    /// Parameters match _ICoMonitorEvents.OnLog so the sink can forward arguments unchanged.
    /// </summary>
    [ComVisible(false)]
    public delegate void _ICoMonitorEvents_OnLogEventHandler([In, MarshalAs(UnmanagedType.BStr)] string msg, [In] FTPSYNC mode);
    [ComVisible(false)]
    public delegate void _ICoMonitorEvents_OnPosEventHandler([In] Int16 pos);
}
