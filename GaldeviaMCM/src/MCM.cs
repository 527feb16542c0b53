/*
 * Runs the MCM Windows service. OnStart reads the settings and builds the mediation tables. It
 * then publishes PENDING through exchangeData, builds the SIP polling, AD cache, mapper, call
 * table and health checker, and starts the traffic job and a worker thread. Only after all of that
 * does it publish RUNNING. OnStop stops those jobs, then signals stopEvent and joins the worker.
 * Console commands reach OnCustomCommand, which rereads settings, reports the call count, renews
 * the cache or clears the log. Results go back through exchangeData followed by Store.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using Galdevia.MCM.Shared;

namespace Galdevia.MCM.Service
{
	/// <summary>
	/// The MCM Windows service: it joins the SIP server polling, the mediation server health
	/// checking, the call table and the AD cache, and answers the console's commands.
	/// </summary>
	public class MCM : ServiceBase
	{
		/// <summary>
		/// Shared by the whole service; Socket_ClientTransaction writes through MCM.MCMSyslog too.
		/// </summary>
		public static Syslog MCMSyslog = new Syslog();
		public static EventLog MCMEventLog = new EventLog("MCM Service", ".", "Multimedia Convergence Manager");
		/// <summary>
		/// Stays null until OnStart creates it; every result is set on it and then written with
		/// Store.
		/// </summary>
		public static ExchangeData exchangeData = null;

		public class LogLevel
		{
			/// <summary>
			/// Matches the Debug bit (2) that Syslog.Write tests against
			/// ConfigurationData.LogLevel.
			/// </summary>
			public const int LOG_LEVEL_DEBUG = 2;
		}

		private ConfigurationData configurationData;
		private ADCache adCache;
		private ADMapper adMapper;
		private IMDB imdb;
		private NRSPolling nrsPolling;
		private MedServersHealthChecker medServersHealthChecker;
		private Traffic traffic;
		private Thread workerThread;
		/// <summary>
		/// Index 0 of the worker's wait array, so setting it ends the worker loop.
		/// </summary>
		private ManualResetEvent stopEvent = new ManualResetEvent(false);

		public MCM()
		{
			this.ServiceName = "MCM";
		}

		static void Main()
		{
			ServiceBase.Run(new MCM());
		}

		protected override void OnStart(string[] args)
		{
			try
			{
				configurationData = new ConfigurationData();
				configurationData.setSyslog(MCMSyslog);
				configurationData.ReadConfigFile();
				updateMediationTables();

				exchangeData = new ExchangeData(false, MCMSyslog);
				// If startup throws after this point, the stored status stays PENDING, because
				// RUNNING is written only as the last step.
				exchangeData.setValue(ExchangeData.mcmConnectStatus, "PENDING");
				exchangeData.Store();
				MCMEventLog.WriteEntry(logEvents.GetDescriptionByIDWithMCMVersion(101), logEvents.GetEntryTypeByID(101), 101);

				// Polling is made first: its domain lookup runs while the cache loads.
				nrsPolling = new NRSPolling();
				adCache = new ADCache(MCMSyslog, MCMEventLog, exchangeData);
				adCache.Initialize();
				adCache.setRenewTimer(ConfigurationData.adSyncTime);
				adMapper = new ADMapper(adCache);
				imdb = new IMDB(adMapper);

				medServersHealthChecker = new MedServersHealthChecker(ConfigurationData.mediationStatusTable);
				// Needs both nrsPolling and medServersHealthChecker already built, since it stops
				// and starts them.
				applyConfiguration();
				traffic = new Traffic();
				traffic.Start(MCMSyslog);

				// A set event left over from an earlier OnStop would end the new worker at once.
				stopEvent.Reset();
				workerThread = new Thread(new ThreadStart(worker));
				// A background thread does not keep the process alive on its own.
				workerThread.IsBackground = true;
				workerThread.Start();

				exchangeData.setValue(ExchangeData.mcmConnectStatus, "RUNNING");
				exchangeData.Store();
			}
			catch (Exception e)
			{
				// LOG_ERR is 3, so this line is written at every log level but None.
				MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_ERR, "MCM: OnStart: Exception: " + e.Message);
				MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(315) + e.Message, logEvents.GetEntryTypeByID(315), 315);
				// Rethrowing makes the service start fail after both logs are written.
				throw;
			}
		}

		protected override void OnStop()
		{
			// The job sources stop before stopEvent is set; Join then waits only for the worker
			// loop, not for jobs it already queued.
			nrsPolling.stopPolling();
			medServersHealthChecker.StopHealthChecking();
			traffic.Stop();
			adCache.turnOff();
			stopEvent.Set();
			workerThread.Join();
			MCMEventLog.WriteEntry(logEvents.GetDescriptionByIDWithMCMVersion(102), logEvents.GetEntryTypeByID(102), 102);
		}

		protected override void OnCustomCommand(int command)
		{
			switch (command)
			{
				// Settings are reread, tables rebuilt and jobs restarted in the same order as
				// OnStart; a failure is logged as event 303 and the service keeps running.
				case ServiceCommand.UpdateConfigData:
					try
					{
						configurationData.ReadConfigFile();
						updateMediationTables();
						applyConfiguration();
					}
					catch (Exception e)
					{
						MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(303) + e.Message, logEvents.GetEntryTypeByID(303), 303);
					}
					break;
				case ServiceCommand.GetActiveCallsCount:
					try
					{
						exchangeData.setValue(ExchangeData.activeCallsCount, imdb.Count());
						exchangeData.Store();
					}
					catch (Exception e)
					{
						MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(304) + e.Message, logEvents.GetEntryTypeByID(304), 304);
					}
					break;
				case ServiceCommand.RenewADCache:
					// The renewal runs on its own thread so the command handler returns at once.
					new Thread(new ThreadStart(adCache.renew)).Start();
					break;
				case ServiceCommand.ClearLog:
					// Stores "TRUE" or "FALSE" depending on whether mcm.log could be emptied.
					exchangeData.setValue(ExchangeData.logClearStatus, MCMSyslog.Clear() ? "TRUE" : "FALSE");
					exchangeData.Store();
					break;
			}
		}

		private void updateMediationTables()
		{
			configurationData.updateMediationRoundRobinTable();
			configurationData.updateMediationStatusTable();
			configurationData.updateMediationSipGWTable();
		}

		/// <summary>
		/// Polling and health checking run as the settings say
		/// </summary>
		private void applyConfiguration()
		{
			// Both jobs are stopped before either is started, so the same method serves the first
			// start and each reload.
			nrsPolling.stopPolling();
			if (ConfigurationData.enableSRS || ConfigurationData.enableSPS)
			{
				nrsPolling.startPolling();
			}
			medServersHealthChecker.StopHealthChecking();
			if (ConfigurationData.enableMediationServer && ConfigurationData.enableMediationServerHealthChecking)
			{
				medServersHealthChecker.StartHealthChecking();
			}
		}

		/// <summary>
		/// Hands each polling and audit signal to the thread pool
		/// </summary>
		private void worker()
		{
			// Order matters: index 0 ends the loop, index 1 queues sendPolling, and any other
			// index queues Audit.
			WaitHandle[] events = { stopEvent, nrsPolling.sendPollingEvent, imdb.runAuditEvent };
			int signalled;
			// WaitAny returns the lowest signalled index, so a stop wins over pending polling or
			// audit signals.
			while ((signalled = WaitHandle.WaitAny(events)) != 0)
			{
				try
				{
					WaitCallback job = signalled == 1 ? new WaitCallback(nrsPolling.sendPolling) : new WaitCallback(imdb.Audit);
					// QueueUserWorkItem returning false is logged as event 309; an exception is
					// logged as 310, and in both cases the loop keeps waiting.
					if (!ThreadPool.QueueUserWorkItem(job))
					{
						MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(309), logEvents.GetEntryTypeByID(309), 309);
					}
				}
				catch (Exception e)
				{
					MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(310) + e.Message, logEvents.GetEntryTypeByID(310), 310);
				}
			}
		}
	}
}
