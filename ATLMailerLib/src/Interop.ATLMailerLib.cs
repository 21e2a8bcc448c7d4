/*
 * Declares the COM interop contract of a mailer component and a managed class that implements it.
 * A caller sets the sender, server, port, optional login, subject and text, adds recipients, then
 * calls Send. Send builds a plain MailMessage, delivers it through SmtpClient and then raises
 * OnSend. The event provider attaches each managed OnSend handler to the COM object's connection
 * point through its own sink helper. It keeps the sinks in a list so that a handler can later be
 * detached by its cookie.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ATLMailerLib
{
    /// <summary>
    /// Takes no arguments, because the event reports only that a send has completed.
    /// </summary>
    [ComVisible(false)]
    public delegate void _ICoMailerEvents_OnSendEventHandler();

    #region Event proxies for ATLMailerLib._ICoMailerEvents_Event
    
    /// <summary>
    /// COM calls OnSend on this object once it is registered with a connection point, and the call
    /// is passed on to the stored delegate.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    public sealed class _ICoMailerEvents_SinkHelper : _ICoMailerEvents
    {
        public _ICoMailerEvents_OnSendEventHandler m_OnSendDelegate;
        /// <summary>
        /// Cookie returned by Advise; remove_OnSend passes it to Unadvise to detach this sink.
        /// </summary>
        public int m_dwCookie;

        public void OnSend()
        {
            // add_OnSend calls Advise before it assigns the delegate, so a callback in that gap
            // finds null and is ignored.
            if (m_OnSendDelegate != null) m_OnSendDelegate();
        }

        internal _ICoMailerEvents_SinkHelper()
        {
            m_dwCookie = 0;
            m_OnSendDelegate = null;
        }
    }

    internal sealed partial class _ICoMailerEvents_EventProvider : _ICoMailerEvents_Event, IDisposable
    {
        System.Runtime.InteropServices.ComTypes.IConnectionPointContainer  m_ConnectionPointContainer;
        System.Collections.ArrayList   m_aEventSinkHelpers;
        System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;

        /// <summary>
        /// Finds the connection point for the event interface by its GUID and starts an empty sink
        /// list; add_OnSend calls it lazily.
        /// </summary>
        void Init()
        {
            Guid tmpGuid = typeof(_ICoMailerEvents).GUID;
            m_ConnectionPointContainer.FindConnectionPoint(ref tmpGuid, out m_ConnectionPoint);
            m_aEventSinkHelpers = new System.Collections.ArrayList();
        }

        public void add_OnSend(_ICoMailerEvents_OnSendEventHandler handler)
        {
            lock(this)
            {
                // Null on the first subscription and again after remove_OnSend has released
                // everything, so subscribing again reconnects.
                if (m_ConnectionPoint == null) Init();
                _ICoMailerEvents_SinkHelper newSink = new _ICoMailerEvents_SinkHelper();
                int newCookie = 0;
                // Each handler gets its own sink and cookie, so adding the same handler twice
                // makes two sinks and takes two removals.
                m_ConnectionPoint.Advise(newSink, out newCookie);
                newSink.m_dwCookie = newCookie;
                newSink.m_OnSendDelegate = handler;
                m_aEventSinkHelpers.Add(newSink);
            }
        }

        /// <summary>
        /// Detaches only the first sink whose delegate equals the handler; an unknown handler
        /// changes nothing.
        /// </summary>
        public void remove_OnSend(_ICoMailerEvents_OnSendEventHandler handler)
        {
            lock(this)
            {
                if (m_aEventSinkHelpers == null) return;
                int count = m_aEventSinkHelpers.Count;
                for (int index = 0; index < count; index++)
                {
                    _ICoMailerEvents_SinkHelper sinkHelper = (_ICoMailerEvents_SinkHelper) m_aEventSinkHelpers[index];
                    if ((sinkHelper.m_OnSendDelegate != null) && sinkHelper.m_OnSendDelegate.Equals(handler))
                    {
                        m_aEventSinkHelpers.RemoveAt(index);
                        m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                        // count was read before RemoveAt, so 1 means the list is now empty; the
                        // connection point is released and both fields reset so Init runs again on
                        // the next add.
                        if (count == 1)
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                            m_ConnectionPoint = null;
                            m_aEventSinkHelpers = null;
                        }
                        break;
                    }
                }
            }
        }
    
        /// <summary>
        /// The container must implement IConnectionPointContainer, or the cast throws
        /// InvalidCastException.
        /// </summary>
        public _ICoMailerEvents_EventProvider(object pContainer)
        {
            m_ConnectionPointContainer = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)pContainer;
        }
        
        public void Dispose()
        {
            Cleanup();
            GC.SuppressFinalize(this);
        }
    }
    
    #endregion

    /// <summary>
    /// Dual interface; late-bound callers use the DispIds, so they must stay matched with those on
    /// CoMailerClass.
    /// </summary>
    [ComImport]
    [Guid("96AFD0DF-F850-4FB3-873B-B097C88B4EC9")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDual)]
    public interface ICoMailer
    {
        [DispId(1)]
        string From { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(2)]
        string SMTPServer { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(3)]
        int SMTPPort { get; [param: In] set; }
        [DispId(4)]
        string UserLogin { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(5)]
        string UserPassword { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(6)]
        string Subject { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(7)]
        string MessageText { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(8)]
        void Send();
        [DispId(12)]
        void Free();
        [DispId(13)]
        void AddRecipient([In][MarshalAs(UnmanagedType.BStr)] string Val);
        [DispId(14)]
        void RemoveAllRecipients();
    }

    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [Guid("52D08778-2DBC-4DC2-8EE8-446DD10C842D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _ICoMailerEvents
    {
        [DispId(1)]
        void OnSend();
    }

    /// <summary>
    /// Through the CoClass attribute, C# code can write new CoMailer() and get a CoMailerClass.
    /// </summary>
    [ComImport]
    [Guid("96AFD0DF-F850-4FB3-873B-B097C88B4EC9")]
    [CoClass(typeof(CoMailerClass))]
    public interface CoMailer : ICoMailer, _ICoMailerEvents_Event
    {
    }

    /// <summary>
    /// Links the managed OnSend event to the COM source interface, with the provider class handling
    /// add and remove.
    /// </summary>
    [ComEventInterface(typeof(_ICoMailerEvents), typeof(_ICoMailerEvents_EventProvider))]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    [ComVisible(false)]
    public interface _ICoMailerEvents_Event
    {
        event _ICoMailerEvents_OnSendEventHandler OnSend;
    }

    /// <summary>
    /// Lists the source interfaces as a string ended by two null characters.
    /// </summary>
    [ComSourceInterfaces("ATLMailerLib._ICoMailerEvents\0\0")]
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [Guid("C0E40B81-14C0-4632-8691-E3A3C173F9F1")]
    public class CoMailerClass : ICoMailer, CoMailer, _ICoMailerEvents_Event
    {
        /// <summary>
        /// Stays filled across Send calls until Free or RemoveAllRecipients clears it.
        /// </summary>
        private List<string> m_recipients = new List<string>();

        [DispId(1)]
        public virtual string From { get; set; }
        [DispId(2)]
        public virtual string SMTPServer { get; set; }
        [DispId(3)]
        public virtual int SMTPPort { get; set; }
        [DispId(4)]
        public virtual string UserLogin { get; set; }
        [DispId(5)]
        public virtual string UserPassword { get; set; }
        [DispId(6)]
        public virtual string Subject { get; set; }
        [DispId(7)]
        public virtual string MessageText { get; set; }

        public virtual event _ICoMailerEvents_OnSendEventHandler OnSend;

        /// <summary>
        /// Sends MessageText as plain text to the recipients added; throws when the server refuses.
        /// </summary>
        [DispId(8)]
        public virtual void Send()
        {
            // Both objects are disposed once the block ends, and any exception from sending skips
            // the OnSend raise below.
            using (MailMessage message = new MailMessage())
            using (SmtpClient client = new SmtpClient(SMTPServer, SMTPPort))
            {
                // MailAddress throws when From is null, empty or badly formed.
                message.From = new MailAddress(From);
                foreach (string recipient in m_recipients)
                {
                    // MailAddressCollection.Add parses its string, so one entry may hold several
                    // comma-separated addresses.
                    message.To.Add(recipient);
                }
                message.Subject = Subject;
                message.Body = MessageText;
                // Without a login the server is used anonymously.
                if (!String.IsNullOrEmpty(UserLogin))
                {
                    client.Credentials = new NetworkCredential(UserLogin, UserPassword);
                }
                client.Send(message);
            }
            // Handlers run on the caller's thread, and only after client.Send has returned.
            if (OnSend != null) OnSend();
        }
        [DispId(12)]
        public virtual void Free()
        {
            // Clears only the recipient list, as RemoveAllRecipients does; the properties keep
            // their values.
            m_recipients.Clear();
        }
        [DispId(13)]
        public virtual void AddRecipient([In][MarshalAs(UnmanagedType.BStr)] string Val)
        {
            m_recipients.Add(Val);
        }
        [DispId(14)]
        public virtual void RemoveAllRecipients()
        {
            m_recipients.Clear();
        }
    }

}
