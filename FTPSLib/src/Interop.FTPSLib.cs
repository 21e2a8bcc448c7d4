/*
 * Exposes the COM outgoing interface _ICoSimpleEvents as three .NET events by advising one sink
 * object on the source's connection point for each handler added. The constructor keeps the
 * container. The first add calls Init to find the connection point and create the sink list, and
 * removing the last sink releases the point so that a later add starts over. All three events
 * share one list and one connection point, and every accessor locks the provider instance.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;

#pragma warning disable 108
namespace FTPSLib
{
	/// <summary>
	/// This type hosts an event provider implementation for interface _ICoSimpleEvents
	/// </summary>
	[ComVisible(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal sealed partial class _ICoSimpleEvents_EventProvider : _ICoSimpleEvents_Event, IDisposable
	{
	
		#region Private Members
	
		private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;
		/// <summary>
		/// Holds one sink per subscribed handler across all three events; each sink carries only
		/// its own delegate and its Advise cookie.
		/// </summary>
		private System.Collections.ArrayList m_aEventSinkHelpers;
		private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;
	
		#endregion
	
		/// <summary>
		/// Looks up the connection point by the GUID of _ICoSimpleEvents and starts an empty list;
		/// reached only while m_ConnectionPoint is null.
		/// </summary>
		private void Init()
		{
			Guid guidInterface = typeof(_ICoSimpleEvents).GUID;
			m_ConnectionPointContainer.FindConnectionPoint(ref guidInterface, out m_ConnectionPoint);
			m_aEventSinkHelpers = new System.Collections.ArrayList();
		}
	
		#region _ICoSimpleEvents Event Members
	
		public event _ICoSimpleEvents_LogEventHandler Log
		{
			add
			{
				lock (this)
				{
					if (null == m_ConnectionPoint) Init();
					_ICoSimpleEvents_SinkHelper oSink = new _ICoSimpleEvents_SinkHelper();
					int nConnectionCookie = 0;
					// The cookie returned here is what Unadvise needs later, so it is stored on
					// the sink.
					m_ConnectionPoint.Advise(oSink, out nConnectionCookie);
					oSink.m_dwCookie = nConnectionCookie;
					oSink.m_LogDelegate = value;
					m_aEventSinkHelpers.Add(oSink);
				}
			}
			remove
			{
				lock (this)
				{
					// Nothing is subscribed or all sinks were already removed; a handler matching
					// no sink is likewise ignored.
					if (null == m_aEventSinkHelpers) return;
					int nCount = m_aEventSinkHelpers.Count;
					for (int i = 0; i < nCount; i++)
					{
						_ICoSimpleEvents_SinkHelper oSink = (_ICoSimpleEvents_SinkHelper) m_aEventSinkHelpers[i];
						if ((null != oSink.m_LogDelegate) && (oSink.m_LogDelegate.Equals(value)))
						{
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(oSink.m_dwCookie);
							// nCount was read before RemoveAt and counts sinks of all three
							// events. The point is released only when this sink was the last one:
							// with one Log and one OnSend handler, removing Log sees nCount 2 and
							// keeps the connection.
							if (nCount <= 1)
							{
								Marshal.ReleaseComObject(m_ConnectionPoint);
								m_ConnectionPoint = null;
								m_aEventSinkHelpers = null;
							}
							// Only the first matching sink is removed, so a delegate added twice
							// needs two removes.
							break;
						}
					}
				}
			}
		}
		public event _ICoSimpleEvents_OnSendEventHandler OnSend
		{
			add
			{
				lock (this)
				{
					if (null == m_ConnectionPoint) Init();
					_ICoSimpleEvents_SinkHelper oSink = new _ICoSimpleEvents_SinkHelper();
					int nConnectionCookie = 0;
					m_ConnectionPoint.Advise(oSink, out nConnectionCookie);
					oSink.m_dwCookie = nConnectionCookie;
					oSink.m_OnSendDelegate = value;
					m_aEventSinkHelpers.Add(oSink);
				}
			}
			remove
			{
				lock (this)
				{
					if (null == m_aEventSinkHelpers) return;
					int nCount = m_aEventSinkHelpers.Count;
					for (int i = 0; i < nCount; i++)
					{
						_ICoSimpleEvents_SinkHelper oSink = (_ICoSimpleEvents_SinkHelper) m_aEventSinkHelpers[i];
						if ((null != oSink.m_OnSendDelegate) && (oSink.m_OnSendDelegate.Equals(value)))
						{
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(oSink.m_dwCookie);
							if (nCount <= 1)
							{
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
		public event _ICoSimpleEvents_OnRcvEventHandler OnRcv
		{
			add
			{
				lock (this)
				{
					if (null == m_ConnectionPoint) Init();
					_ICoSimpleEvents_SinkHelper oSink = new _ICoSimpleEvents_SinkHelper();
					int nConnectionCookie = 0;
					m_ConnectionPoint.Advise(oSink, out nConnectionCookie);
					oSink.m_dwCookie = nConnectionCookie;
					oSink.m_OnRcvDelegate = value;
					m_aEventSinkHelpers.Add(oSink);
				}
			}
			remove
			{
				lock (this)
				{
					if (null == m_aEventSinkHelpers) return;
					int nCount = m_aEventSinkHelpers.Count;
					for (int i = 0; i < nCount; i++)
					{
						_ICoSimpleEvents_SinkHelper oSink = (_ICoSimpleEvents_SinkHelper) m_aEventSinkHelpers[i];
						if ((null != oSink.m_OnRcvDelegate) && (oSink.m_OnRcvDelegate.Equals(value)))
						{
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(oSink.m_dwCookie);
							if (nCount <= 1)
							{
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
	
		#endregion
	
		/// <summary>
		/// No connection is made until the first handler is added.
		/// </summary>
		public _ICoSimpleEvents_EventProvider(object pContainer)
		{
			m_ConnectionPointContainer = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer) pContainer;
		}
	
		public void Dispose()
		{
			Cleanup();
			GC.SuppressFinalize(this);
		}
	
	}
}
