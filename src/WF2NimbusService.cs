/*
 * Hosts the worker loop WF2Nimbus.Run as a Windows service, and in console mode serves as a plain
 * object whose Start and Stop Main calls directly. Start runs Run on a new thread; Stop clears
 * WF2Nimbus.bIsRunning and blocks until Run reports that it has exited. OnStart, OnStop and
 * OnShutdown wrap these calls with event log and log file entries.
 */
using System.ServiceProcess;
using System.ComponentModel;
using System.Diagnostics;



namespace nsWF2Nimbus
{
	public class WF2NimbusService : ServiceBase
	{
		private System.ComponentModel.Container components;

		private System.Threading.Thread RunThread;


		public WF2NimbusService()
		{
			AutoLog = false;

			CanStop = true;
			CanShutdown = true;

			InitializeComponent();
	
		}

		private void InitializeComponent()
		{
			this.components = new Container();
			this.ServiceName = "WF2Nimbus";
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}


		protected override void OnStart(string[] args)
		{
			// Created before Start because Run writes to AppEventLog when not in console mode;
			// entries use the service name as their source.
			WF2Nimbus.AppEventLog = new EventLog("Application",".",ServiceName);

			// Start a worker thread

			Start();
			WF2Nimbus.AppEventLog.WriteEntry("WF2Nimbus was started", EventLogEntryType.Information);
			WF2Nimbus.SysLog.Write("WF2Nimbus was started as a Service");

		}


		public void Start()
		{
			RunThread = new System.Threading.Thread(new System.Threading.ThreadStart(nsWF2Nimbus.WF2Nimbus.Run));
			RunThread.Start();
		}


		protected override void OnStop()
		{
			WF2Nimbus.SysLog.Write("WF2Nimbus is stopping (running as Service)");
			WF2Nimbus.AppEventLog.WriteEntry("WF2Nimbus is stopping", EventLogEntryType.Information);
			
			// Stop our worker thread
			
			Stop();
    
			WF2Nimbus.AppEventLog.WriteEntry("WF2Nimbus was stopped", EventLogEntryType.Information);
			WF2Nimbus.SysLog.Write("WF2Nimbus was stopped (was run as Service)");
			WF2Nimbus.SysLog.Write("");
		}


		protected override void OnShutdown()
		{
			WF2Nimbus.SysLog.Write("WF2Nimbus is stopping  due to system shutdown (running as Service)");
			// Event log writes during shutdown may fail without stopping the rest of the shutdown
			// sequence.
			try
			{
				WF2Nimbus.AppEventLog.WriteEntry("WF2Nimbus is stopping due to system shutdown", EventLogEntryType.Information);
			}
			catch{}

			// Stop our worker thread
			
			Stop();
    
			try
			{
				WF2Nimbus.AppEventLog.WriteEntry("WF2Nimbus was stopped due to system shutdown", EventLogEntryType.Information);
			}
			catch{}
		
			WF2Nimbus.SysLog.Write("WF2Nimbus was stopped due to system shutdown (was run as Service)");
			WF2Nimbus.SysLog.Write("");
		}


		/// <summary>
		/// Blocks the caller, polling every 20 ms, until Run has ended its loop and stopped the TCP
		/// thread; this can last as long as a database update already in progress.
		/// </summary>
		public void Stop()
		{
			WF2Nimbus.bIsRunning = false;
			
			while(!WF2Nimbus.bRunHasExit)
			{
				System.Threading.Thread.Sleep(20);
			}
		}

		
	}
}
