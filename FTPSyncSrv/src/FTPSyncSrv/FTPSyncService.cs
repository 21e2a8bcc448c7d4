using System;
using System.ServiceProcess;
using System.Threading;

namespace FTPSyncSrv
{
	/// <summary>
	/// The Windows service: runs CMain.RunLoop on a thread of its own and stops it through CMain.Stop.
	/// </summary>
	public class FTPSyncService : ServiceBase
	{
		public FTPSyncService()
		{
			ServiceName = "FTPSyncSrv";
		}

		protected override void OnStart(string[] args)
		{
			CMain.GLog = EventLog;
			Thread loop = new Thread(new ThreadStart(CMain.RunLoop));
			loop.Start();
		}

		protected override void OnStop()
		{
			CMain.Stop();
		}

		static void Main()
		{
			ServiceBase.Run(new FTPSyncService());
		}
	}
}
