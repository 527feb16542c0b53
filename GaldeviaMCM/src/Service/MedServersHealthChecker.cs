/*
 * Periodically probes every mediation server listed as a key in a caller-supplied Hashtable with a
 * SIP OPTIONS request and writes a boolean reachability flag back as that key's value. A
 * System.Timers.Timer fires every Interval milliseconds, and its handler queues the probe run on
 * the thread pool. The probe run builds one request per key and sends it through a new
 * Socket_ClientTransaction. Replies come back through ResponseReceived and are recorded under the
 * table's SyncRoot, the same lock held while the keys are enumerated. Probing begins only after
 * StartHealthChecking, and Dispose releases the timer.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using System.Threading;
using System.Timers;
using Galdevia.MCM.Shared;

namespace Galdevia.MCM.Service
{
	public class MedServersHealthChecker : IDisposable 
	{
		private const int RESP_405_METHOD_NOT_ALLOWED = 405;
		private const int RESP_200_OK = 200;
		/// <summary>
		/// 30*1000 gives 30000 ms; the Interval property can change it later.
		/// </summary>
		private const double DEFAULT_HEART_BEAT_INTERVAL = 30*1000;// Interval set to once in 30 sec
		private const string OPTIONS_HEADER = "OPTIONS";
		private const string DEFAULT_DOMAIN = "@sip.example";
		private const string DEFAULT_FROM = "MCM@sip.example";
		private const string DEFAULT_SUPPORTED = "100rel,x-nortel-sipvc,replaces,timer";
		private const string DEFAULT_CSEQ = "1 OPTIONS";
		private const string DEFAULT_MAX_FORWARDS = "70";
		private const string CONTENT_LENGTH_0 = "0";

		private System.Timers.Timer _heartBeatTimer = null;
		/// <summary>
		/// Keys are server IP strings and values become bool status; the table is shared by
		/// reference with the caller, not copied.
		/// </summary>
		private Hashtable _medServersTable = null;
		
		/// <summary>
		/// Leaves the table null, so probe runs and replies do nothing with it; the timer is
		/// created but not started.
		/// </summary>
		protected MedServersHealthChecker()
		{
			_medServersTable = null;
			_heartBeatTimer = new System.Timers.Timer(DEFAULT_HEART_BEAT_INTERVAL);
			_heartBeatTimer.Elapsed += new ElapsedEventHandler(OnHeartBeatTimer);
		}

		public MedServersHealthChecker(Hashtable msTable)
			:this()
		{
			_medServersTable = msTable;
		}
		/// <summary>
		/// Interval in miliseconds
		/// </summary>
		public double Interval
		{
			get
			{
				return _heartBeatTimer.Interval;
			}
			set
			{
				_heartBeatTimer.Interval = value;
			}
		}

		public Hashtable MedServersTable
		{
			get
			{
				return _medServersTable;
			}
		}

		/// <summary>
		/// Start heartbeat heaalth checking of Mediation servers.
		/// </summary>
		public void StartHealthChecking()
		{
			_heartBeatTimer.Start();
		}

		/// <summary>
		/// Stops heartbeat heaalth checking of Mediation servers.
		/// </summary>
		public void StopHealthChecking()
		{
			_heartBeatTimer.Stop();
		}

		/// <summary>
		/// Invokes whenever heartbeattimer interval elapses.
		/// </summary>
		private void OnHeartBeatTimer(object sender, ElapsedEventArgs args)
		{
			// If the work item cannot be queued, the failure is only logged and this tick sends no
			// probes; the next tick tries again.
			if(!ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessHeartBeatEvent)))
			{
				MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG,
					"Can not queue Mediation Servers Health Check task");
			}
		}

		/// <summary>
		/// Actual method which processes the OPTIONS 
		/// </summary>
		private void ProcessHeartBeatEvent(Object state)
		{
			MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG, "MediationServersHealthChecker: ProcessHeartBeatEvent invoked");
			if(_medServersTable != null)
			{
				// Holding the lock for the whole loop keeps the key set unchanged during foreach,
				// since Hashtable enumeration throws if the table is modified; replies that arrive
				// meanwhile wait on the same lock.
				lock(_medServersTable.SyncRoot)
				{
					Socket_ClientTransaction socketClientTransaction = null;
					foreach(DictionaryEntry de in _medServersTable)
					{
						// Each server gets a fresh transaction on each tick, with its own handler
						// subscription.
						socketClientTransaction = new Socket_ClientTransaction();
						socketClientTransaction.ResponseReceived += new Socket_ClientTransaction.ResponseReceivedEventHandler(SocketResponseReceivedHandler);
						if (ConfigurationData.mediationTransport == (int)ConfigurationData.Transport.TLS)
						{
							socketClientTransaction.useLocalHost = true;
						}
						socketClientTransaction.SendRequest(CreateOPTIONS((string)de.Key));
						// Sets destIPAddress to the table key so the reply handler can find the
						// entry, even when the request URI holds a resolved host name under TLS.
						socketClientTransaction.Request.destIPAddress = (string)de.Key;
					}
				}
			}
		}

		private void SocketResponseReceivedHandler(Object sender, Socket_ResponseReceivedEventArgs args)
		{
			MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG,
				"MediationServersHealthChecker: SocketResponseReceivedHandler response received for " + args.ClientTransaction.Request.destIPAddress + ", status: " + args.Response.StatusCode);
			bool ipStatus = false;
			// Both 200 and 405 count as reachable because either means the server answered the
			// OPTIONS; any other code, such as 503, stores false.
			if(args.Response.StatusCode == RESP_405_METHOD_NOT_ALLOWED ||
				args.Response.StatusCode == RESP_200_OK)
			{
				ipStatus = true;
			}

			if(_medServersTable != null)
			{
				try
				{
					lock(_medServersTable.SyncRoot)
					{
						// The indexer setter adds the key if it is missing and overwrites it
						// otherwise; a null key throws ArgumentNullException, which is caught and
						// logged below.
						_medServersTable[args.ClientTransaction.Request.destIPAddress] = ipStatus;
						MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG,
							"MediationServersHealthChecker: status changed " + args.ClientTransaction.Request.destIPAddress + " : " + _medServersTable[args.ClientTransaction.Request.destIPAddress]);
					}
				}
				catch(ArgumentNullException e)
				{
					MCM.MCMSyslog.Write(MCM.LogLevel.LOG_LEVEL_DEBUG,
						"MedServersHealthChecker: " + e.Message);
				}
			}
		}

		
		private Socket_Request CreateOPTIONS(string ipAddress)
		{
			string tempOutboundIPAddress = ipAddress;
			
			// Under TLS, the IP is replaced by the name that DnsUtils resolves for it before the
			// URI is built.
			if (ConfigurationData.mediationTransport == (int)ConfigurationData.Transport.TLS)
			{
				// This is to convert IP address to Hostname
				DnsUtils dnsUtils = new DnsUtils(MCM.MCMSyslog);
				tempOutboundIPAddress = dnsUtils.resolveIPAddress(tempOutboundIPAddress);
			}
			
			string ipAdd = new StringBuilder().Append(tempOutboundIPAddress).Append(":").Append(ConfigurationData.mediationPort).ToString();
			
			Socket_Request oSocket_Request = new Socket_Request(OPTIONS_HEADER,new StringBuilder().Append("sip:").Append(ipAdd).Append(";").Append(ConfigurationData.regTransport_ParameterStrings[ConfigurationData.mediationTransport]).ToString());
			
			// The From tag and the Call-ID each take a new Guid, so every probe is distinct; CSeq
			// stays "1 OPTIONS" because each transaction sends a single request.
			oSocket_Request.AllHeaders.Add( new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.From, new StringBuilder().Append("<sip:").Append(MedServersHealthChecker.DEFAULT_FROM).Append(">;tag=").Append(Guid.NewGuid().ToString()).ToString()));
			oSocket_Request.AllHeaders.Add( new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.To, new StringBuilder().Append("<sip:").Append(ipAdd).Append(">").ToString()));
			oSocket_Request.AllHeaders.Add( new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.CallId, new StringBuilder().Append(Guid.NewGuid().ToString()).Append(MedServersHealthChecker.DEFAULT_DOMAIN).ToString()));
			oSocket_Request.AllHeaders.Add( new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.CSeq, MedServersHealthChecker.DEFAULT_CSEQ));
			oSocket_Request.AllHeaders.Add( new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.MaxForwards, MedServersHealthChecker.DEFAULT_MAX_FORWARDS));
			oSocket_Request.AllHeaders.Add( new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.Supported, MedServersHealthChecker.DEFAULT_SUPPORTED));
			// The request carries no body, so Content-Length is 0.
			oSocket_Request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.ContentLength, MedServersHealthChecker.CONTENT_LENGTH_0));
			oSocket_Request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.UserAgent, NRSPolling.MCMUserAgent));
			return oSocket_Request;
		}

		public virtual void Dispose()
		{
			// Only the timer is released; the table and any transactions already sent are left
			// untouched.
			_heartBeatTimer.Dispose();
		}
	}
}
