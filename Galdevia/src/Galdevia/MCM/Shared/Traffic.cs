using System;
using System.Diagnostics;
using System.Data;
using System.IO;
using System.Timers;

namespace Galdevia.MCM.Shared
{
	/// <summary>
	/// Keeps track of the hourly MCM traffic
	/// </summary>
	public class Traffic: IDisposable
	{
		private const int	halfHour = 30;
		private const int	_3sec = 3000;

		private Syslog _mcmLog;
		private long _allTransCount = 0;
		private long _sipIncCount = 0;
		private long _sipOutCount = 0;
		private long _sipCTICount = 0;
		private System.Timers.Timer trafficTimer;
		private String TrafficFileName;
		private DataTable _sipData;
		private bool disposed = false; // To detect redundant calls to the dispose method

		/// <summary>
		/// Total number of transactions since the last reset
		/// </summary>
		public long AllTransCount
		{
			get
			{
				return _allTransCount;
			}
			set
			{
				_allTransCount = value;
			}
		}

		/// <summary>
		/// Number of SIP calls inbound since the last reset
		/// </summary>
		public long SIPIncCount
		{
			get 
			{ 
				return _sipIncCount;
			}
			set 
			{ 
				_sipIncCount = value;
			}
		}

		/// <summary>
		/// Number of SIP calls originated since the last reset
		/// </summary>
		public long SIPOutCount
		{
			get 
			{ 
				return _sipOutCount;
			}
			set 
			{ 
				_sipOutCount = value;
			}
		}

		/// <summary>
		/// Number of SIP CTI adapter calls since the last reset
		/// </summary>
		public long SIPCTICount
		{
			get 
			{ 
				return _sipCTICount;
			}
			set 
			{ 
				_sipCTICount = value;
			}
		}

		
		/// <summary>
		/// Constructs the traffic tracking logic
		/// </summary>
		public Traffic()
		{
			try
			{
				// The file sits beside the running programs.
				TrafficFileName = SharedUtils.FileBesidePrograms("Traffic.xml");
				_sipData = new DataTable("hourData");
				DataColumn column;
				Type stype = System.Type.GetType("System.DateTime");
				column = new DataColumn("DateTime", stype, "", MappingType.Attribute);
				_sipData.Columns.Add(column);
				stype = System.Type.GetType("System.Int64");
				column = new DataColumn("sipIncCount", stype, "", MappingType.Attribute);
				_sipData.Columns.Add(column);
				column = new DataColumn("sipOutCount", stype, "", MappingType.Attribute);
				_sipData.Columns.Add(column);
				column = new DataColumn("sipCTICount", stype, "", MappingType.Attribute);
				_sipData.Columns.Add(column);
				column = new DataColumn("sipAllCount", stype, "", MappingType.Attribute);
				_sipData.Columns.Add(column);
				// Only the last column object is disposed; the others stay owned by the table.
				column.Dispose();
				trafficTimer = new System.Timers.Timer();
				trafficTimer.Elapsed += new ElapsedEventHandler(OnTimerEvent);
				// One-shot timer: every elapse rearms it through setTrafficTimer so each interval
				// is recomputed against the clock.
				trafficTimer.AutoReset = false;
			}
			catch(Exception)
			{
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing)
				{
					_sipData.Dispose();
					trafficTimer.Dispose();
				}
			}
			disposed = true;
		}
		

		~Traffic()           
		{
			// Do not re-create Dispose clean-up code here.
			// Calling Dispose(false) is optimal in terms of
			// readability and maintainability.
			Dispose(false);
		}

		private void setTrafficTimer()
		{
			// store the hourly traffic count (round down)
			// reset the current count after the store (timer on the hour + 3 seconds)
			TimeSpan ts = DateTime.Now.TimeOfDay;
			// Past half past the hour the next hour is skipped, e.g. at 10:40 the target is 12:00,
			// so the interval is never shorter than about half an hour.
			int hour = ts.Minutes > halfHour ?
				ts.Hours + 2 :
				ts.Hours + 1;
			ts = new TimeSpan(hour, 0, 0);
			// Add _3sec since elapsed can happen a little early
			trafficTimer.Interval = ts.TotalMilliseconds - DateTime.Now.TimeOfDay.TotalMilliseconds + _3sec; 
			trafficTimer.Start();
		}

		/// <summary>
		/// Stores the traffic of the past hour, resets the counters and rearms the timer
		/// </summary>
		/// <param name="sender">the system timer</param>
		/// <param name="e">the elasped event</param>
		public void OnTimerEvent(Object sender, ElapsedEventArgs e)
		{
			// The purge runs on the first dump after midnight, before the new hour row is added.
			if (DateTime.Now.Hour == 0)
			{
				NewDay();
			}
			DumpHourTraffic();
			// Counters reset only after the dump so the stored row holds the full hour.
			_sipIncCount = _sipOutCount = _sipCTICount = _allTransCount = 0;
			setTrafficTimer();
		}
		
		private void NewDay()
		{
			// The first one should be the oldest. Only keep at most 60 days.
			try
			{
				// Rows are assumed in time order, so only leading rows can be older than 60 days;
				// an empty table throws here and is logged.
				DataRow row = _sipData.Rows[0];
				DateTime curDate = (DateTime)(row["DateTime"]);
				while (curDate.AddDays(60) < DateTime.Now)
				{
					_sipData.Rows.Remove(row);
					if (_sipData.Rows.Count <= 0)
						break;
					row = _sipData.Rows[0];
					curDate = (DateTime)(row["DateTime"]);
				}
				_sipData.AcceptChanges();
				_sipData.WriteXml(TrafficFileName, XmlWriteMode.WriteSchema);
			}
			catch(Exception ex)
			{
				_mcmLog.Write(2, "Traffic:NewDay Exception: " + ex.Message);
			}
		}

		private void DumpHourTraffic()
		{
			try 
			{
				DataRow row = _sipData.NewRow();
				// The hour is stored as text and converted by the DateTime column, so minutes and
				// seconds are dropped.
				row["DateTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:00");
				row["sipIncCount"] = _sipIncCount;
				row["sipOutCount"] = _sipOutCount;
				row["sipCTICount"] = _sipCTICount;
				row["sipAllCount"] = _allTransCount;
				_sipData.Rows.Add(row);
				_sipData.AcceptChanges();
				_sipData.WriteXml(TrafficFileName, XmlWriteMode.WriteSchema);
			}
			catch(Exception ex)
			{
				_mcmLog.Write(2, "Traffic:DumpHourTraffic Exception: " + ex.Message);	
			}
		}

		/// <summary>
		/// Initialize the traffic monitoring
		/// </summary>
		/// <param name="mcmSysLog"></param>
		public void Start(Syslog mcmSysLog)
		{
			_mcmLog = mcmSysLog;

			try
			{
				_sipIncCount = _sipOutCount = _sipCTICount = _allTransCount = 0;
				_sipData.Clear();
				if (File.Exists(TrafficFileName))
				{
					// Rows read from disk are appended to the cleared table, restoring history
					// across restarts.
					_sipData.ReadXml(TrafficFileName);
				}
				setTrafficTimer();
			}
			catch(Exception ex)
			{
				_mcmLog.Write(2, "Traffic:Start Exception: " + ex.Message);
			}
		}

		/// <summary>
		/// Shut down the traffic monitoring
		/// </summary>
		public void Stop()
		{
			trafficTimer.Stop();
			_sipIncCount = _sipOutCount = _sipCTICount = _allTransCount = 0;
			// History is written before Clear so it survives a later Start.
			_sipData.WriteXml(TrafficFileName, XmlWriteMode.WriteSchema);
			_sipData.Clear();
			_mcmLog = null;
		}
	}
}
