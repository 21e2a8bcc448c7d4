using System;

namespace foldersyncLib
{
	/// <summary>
	/// The event and the cleanup that the provider's add_Log/remove_Log and Dispose need.
	/// </summary>
	internal sealed partial class _ICoFolderEvents_EventProvider
	{
		event _ICoFolderEvents_LogEventHandler _ICoFolderEvents_Event.Log
		{
			add { add_Log(value); }
			remove { remove_Log(value); }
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
					foreach (_ICoFolderEvents_SinkHelper sinkHelper in m_aEventSinkHelpers)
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
