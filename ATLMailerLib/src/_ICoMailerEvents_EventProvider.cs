using System;

namespace ATLMailerLib
{
	/// <summary>
	/// The event and the cleanup that the provider's add_OnSend/remove_OnSend and Dispose need.
	/// </summary>
	internal sealed partial class _ICoMailerEvents_EventProvider
	{
		event _ICoMailerEvents_OnSendEventHandler _ICoMailerEvents_Event.OnSend
		{
			add { add_OnSend(value); }
			remove { remove_OnSend(value); }
		}

		/// <summary>
		/// Unadvises every sink and drops the connection point.
		/// </summary>
		private void Cleanup()
		{
			lock (this)
			{
				if (m_ConnectionPoint != null)
				{
					foreach (_ICoMailerEvents_SinkHelper sinkHelper in m_aEventSinkHelpers)
					{
						m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
					}
					m_ConnectionPoint = null;
					m_aEventSinkHelpers = null;
				}
			}
		}
	}
}
