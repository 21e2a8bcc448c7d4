using System;
using foldersyncLib;

namespace FTPSyncSrv
{
    partial class CFolder
    {
        /// <summary>
        /// Runs the folder synchronization with its messages going to the log; false when it threw.
        /// </summary>
        private bool ComExec(string strArguments)
        {
            try
            {
                CoFolderClass folder = new CoFolderClass();
                folder.Log += new _ICoFolderEvents_LogEventHandler(Log);
                folder.Synchronize(strArguments);
                folder.Log -= new _ICoFolderEvents_LogEventHandler(Log);
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                return false;
            }
            return true;
        }
    }
}
