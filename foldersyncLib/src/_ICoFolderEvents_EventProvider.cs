namespace foldersyncLib
{

    using System;
    using System.Collections;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;


    internal sealed partial class _ICoFolderEvents_EventProvider : _ICoFolderEvents_Event, System.IDisposable
    {
        // IConnectionPointContainer object implemented by the connectable
        // object.
        private IConnectionPointContainer m_ConnectionPointContainer;
    
        // ArrayList to store multiple Advise sinks.
        private ArrayList m_aEventSinkHelpers;

        // IConnectionPoint object reference returned by FindConnectionPoint
        // method.
        private IConnectionPoint m_ConnectionPoint;

        // Method to initialize the connection point container and
        // connection point members.
        private void Init()
        {
            // Runs only under the lock in add_Log while m_ConnectionPoint is null. It replaces the
            // sink list with a new empty one.

            // Get the _ICoFolderEvents sink interface IID.
            Guid _ICoFolderEventsGuid = typeof(_ICoFolderEvents).GUID;

            // Find the connection point object implemented by the connectable
            // object and the sink interface, and store it to use in future calls to
            // Advise and Unadvise.
            m_ConnectionPointContainer.FindConnectionPoint(
                ref _ICoFolderEventsGuid, out m_ConnectionPoint);

            // Create storage for the Advise sinks.
            m_aEventSinkHelpers = new ArrayList();
        }

        // Method to add an Advise sink for a single sink delegate to the
        // connection point.
        public void add_Log (_ICoFolderEvents_LogEventHandler handler)
        {
            // Acquire a lock on this object.
            System.Threading.Monitor.Enter(this);

            // If Advise throws, the helper is never stored, and the finally block still releases
            // the lock.
            try
            {
                // Create the connection point and storage if this is the first Advise sink.
                // This must occur within any add_EventName() method.
                if (m_ConnectionPoint == null)
                    Init();

                // An object to help wrap the single sink delegate as a type-specific
                // connection point object.
                _ICoFolderEvents_SinkHelper sinkHelper = new _ICoFolderEvents_SinkHelper();

            
                // Unique identifier in the connection point.
                int iCookie = 0;

                // Advise just this delegate to this connection point object as the sink.
                m_ConnectionPoint.Advise(sinkHelper, out iCookie);

                // Record the cookie in the sink helper wrapper along with the delegate.
                sinkHelper.m_dwCookie = iCookie;
                // A null handler is stored as is, and remove_Log skips entries whose delegate is
                // null.
                sinkHelper.m_LogDelegate = handler;
            
                // Save the sink helper in an array for subsequent Unadvise or Invoke.
                m_aEventSinkHelpers.Add(sinkHelper);
            }
            finally
            {
                // Release the lock on this object regardless of whether an exception occurred.
                System.Threading.Monitor.Exit(this);
            }
        }

        // Method to remove an Advise sink for a single sink delegate from the
        // connection point.
        public void remove_Log (_ICoFolderEvents_LogEventHandler handler)
        {
            // Acquire a lock on this object.
            System.Threading.Monitor.Enter(this);

            // This takes the same lock as add_Log, so the list and connection point are changed by
            // one thread at a time.
            try
            {
                // The list is null before the first add_Log and after the last sink is removed,
                // and removing then does nothing.
                if (m_aEventSinkHelpers != null)
                {
                    // Get the number of current Advise sinks.
                    int iCount = m_aEventSinkHelpers.Count;

                    // Initial position to start the search for an unadvised sink.
                    int iPosition = 0;

                    // This guard keeps the do-while body from indexing an empty list.
                    if (iPosition < iCount)
                    {
                        do
                        {
                            // The cast holds because add_Log stores only sink helpers in this
                            // list.
                            _ICoFolderEvents_SinkHelper tmpSinkHelper = (_ICoFolderEvents_SinkHelper) m_aEventSinkHelpers[iPosition];

                            // The delegate that serves as a key in the store matches the method.
                            // Remove the sink from storage so it isn't called again in Invoke.
                            if (tmpSinkHelper.m_LogDelegate != null && true == tmpSinkHelper.m_LogDelegate.Equals(handler))
                            {
                                // Stop future callbacks to the sink.
                                m_aEventSinkHelpers.RemoveAt(iPosition);

                                // Stop receiving event callbacks by removing the
                                // connection point at the unique cookie position.
                                m_ConnectionPoint.Unadvise(tmpSinkHelper.m_dwCookie);


                                // Compare the number of sinks in the array prior to removal with 1.
                                // Release the connection point members if this is the last one.
                                if (iCount <= 1)
                                {
                                    // iCount is the count before removal, so this branch runs only
                                    // when the removed sink was the last one. Clearing both fields
                                    // makes the next add_Log call Init again for a fresh
                                    // connection point and list. The container is kept.
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                                    m_ConnectionPoint = null;
                                    m_aEventSinkHelpers = null;
                                }

                                // Allow the loop to terminate.
                                iPosition = iCount;
                            }
                            // After a match iPosition was set to iCount, so this step ends the
                            // loop. Only the first matching sink is removed, so a handler added
                            // twice needs two removals.
                            iPosition ++;
                        }
                        while (iPosition < iCount);
                    }
                }
            }
            finally
            {
                // Release the lock on this object regardless of whether an exception occurred.
                System.Threading.Monitor.Exit(this);
            }
        }

        // Constructor to wrap the IConnectionPointContainer object
        // implemented by the connectable object inside a typed wrapper.
        public _ICoFolderEvents_EventProvider(System.Object container)
        {
            // The cast throws if the object does not expose IConnectionPointContainer.
            m_ConnectionPointContainer =
                (IConnectionPointContainer) container;
        }

        // Method to clean up the connection point container object.
        public void Dispose()
        {
            Cleanup();
            // This keeps the garbage collector from running the finalizer again after the cleanup
            // above.
            GC.SuppressFinalize(this);
        }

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
