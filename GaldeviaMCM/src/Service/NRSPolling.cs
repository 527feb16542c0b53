/*
 * Tracks the health of a primary and a secondary NRS by sending SIP OPTIONS or REGISTER requests
 * and turning the responses into status strings that the rest of the service reads. The
 * constructor sets both statuses from configuration and starts a thread that resolves the service
 * domain; for TLS it also starts a thread that only logs FIPS and localhost settings. The timer
 * and startPolling only set the public sendPollingEvent, and sendPolling is public and not called
 * inside this class. sendPolling builds one request per configured NRS, each with its own CSeq
 * counter and a Call-ID starting with 0000000 or 0000001. pollingResponseHandler uses that prefix
 * to choose which status to update and drops responses whose CSeq is not newer; status changes go
 * to MCM.exchangeData and the event log, and some set sendPollingEvent again to poll at once. The
 * remaining public methods rewrite Request-URI parameters so a request is routed to the active
 * NRS.
 */
using System;
using System.Timers;
using System.Collections.Generic;
using System.Reflection;
using Galdevia.MCM.Shared;

namespace Galdevia.MCM.Service
{
	public class NRSPolling
	{
		#region fields	
		/// <summary>
		/// Fires every (nrsTimeToLive - 2) seconds, so polling runs ahead of expiry; with the
		/// default 30 the interval is 28000 ms. Its handler only sets sendPollingEvent.
		/// </summary>
		private System.Timers.Timer pollingTimer;
		/// <summary>
		/// Time of the last 200 that made the primary ACTIVE. A 504 is treated as transient while
		/// fewer than nrsTimeToLive + 5 seconds have passed since it. It starts at construction
		/// time, so a 504 soon after start triggers a re-poll rather than NOT RESPONDING.
		/// </summary>
		private DateTime timeLastRegSuccessPrimary = System.DateTime.Now;
		/// <summary>
		/// Holds NOT CONFIGURED, UNKNOWN, ACTIVE, HOT STANDBY, TIME TO LIVE ADJUSTING, STANDBY or
		/// NOT RESPONDING. These exact strings are compared in sendPolling, getNRSAddress and the
		/// response handler, so the spellings must match everywhere.
		/// </summary>
		private string primaryNrsStatus = "";
		/// <summary>
		/// Same role as timeLastRegSuccessPrimary, for responses whose Call-ID starts with 0000001.
		/// </summary>
		private DateTime timeLastRegSuccessSecondary = System.DateTime.Now;
		/// <summary>
		/// Same set of values as primaryNrsStatus. It is compared against the primary's state to
		/// decide which NRS gets REGISTER.
		/// </summary>
		private string secondaryNrsStatus = "";
		/// <summary>
		/// Auto-reset event: each Set releases one waiter and then clears itself, so several Sets
		/// before a wait count as one poll request.
		/// </summary>
		public System.Threading.AutoResetEvent sendPollingEvent;
		/// <summary>
		/// Filled by getDomainThread, so it is null until that thread finishes. sendPolling returns
		/// early while the thread is alive, and createOPTIONS and createREGISTER rely on this value
		/// being set.
		/// </summary>
		private string _domainName;

		/// <summary>
		/// Seconds, shared by both NRS entries. An Expires or Min-Expires value from either NRS
		/// replaces it. It drives the timer interval and the expires values in REGISTER.
		/// </summary>
		private long nrsTimeToLive = 30; //default 30
		/// <summary>
		/// Incremented before each primary request, so every request carries a new, higher CSeq.
		/// </summary>
		private long primaryNrsCSeq;
		/// <summary>
		/// Highest CSeq accepted from the primary. A response whose CSeq is at or below it is
		/// ignored, which drops retransmissions and out-of-order replies.
		/// </summary>
		private long primaryNrsCSeqRec;
		/// <summary>
		/// Replaced by a new transaction on every primary poll.
		/// </summary>
		private Socket_ClientTransaction primaryNrsClientTransaction;
		private long secondaryNrsCSeq;
		private long secondaryNrsCSeqRec;
		private Socket_ClientTransaction secondaryNrsClientTransaction;

		/// <summary>
		/// Cache for MCMUserAgent; the empty string means it has not been built yet.
		/// </summary>
		private static string mcmUserAgent = string.Empty;

		private System.Threading.Thread getDomainThread;
		private System.Threading.Thread checkLocalhostThread;

		#endregion

		#region public properties
		public string domainName
		{
			get { return _domainName; }
		}

		#endregion

		#region constructor & destructor
		/// <summary>
		/// Sets both statuses from configuration, prepares the timer without starting it, and
		/// launches the worker threads.
		/// </summary>
		public NRSPolling()
		{
			// An NRS counts as configured only when SRS or SPS is enabled and its address is not
			// null, empty or 0.0.0.0.
			if (ConfigurationData.enableSRS || ConfigurationData.enableSPS)
			{
				if (
					ConfigurationData.primaryNRS == null ||
					ConfigurationData.primaryNRS == "" ||
					ConfigurationData.primaryNRS == "0.0.0.0"
					)
				{
					primaryNrsStatus = "NOT CONFIGURED";
				}
				else
				{
					primaryNrsStatus = "UNKNOWN";
				}

				if (
					ConfigurationData.secondaryNRS == null ||
					ConfigurationData.secondaryNRS == "" ||
					ConfigurationData.secondaryNRS == "0.0.0.0"
					)
				{
					secondaryNrsStatus = "NOT CONFIGURED";
				}
				else
				{
					secondaryNrsStatus = "UNKNOWN";
				}
			}
			else
			{
				primaryNrsStatus = "NOT CONFIGURED";
				secondaryNrsStatus = "NOT CONFIGURED";
			}
			// The timer is only created here; startPolling starts it.
			pollingTimer = new Timer();
			// Uses the default 30-second TTL, giving 28000 ms until a response supplies a new TTL.
			pollingTimer.Interval = (nrsTimeToLive - 2) * 1000;
			pollingTimer.Elapsed += new ElapsedEventHandler(this.onPollingTimer);
			primaryNrsCSeq = 0;
			primaryNrsCSeqRec = 0;
			secondaryNrsCSeq = 0;
			secondaryNrsCSeqRec = 0;

			sendPollingEvent = new System.Threading.AutoResetEvent(false);

			// Domain lookup can block on a WMI query, so it runs on its own thread; sendPolling
			// does nothing until the thread ends.
			this.getDomainThread = new System.Threading.Thread(getDomainHandler);
			this.getDomainThread.Start();

			// The localhost and FIPS check only writes debug logs and is run just for TLS.
			if (ConfigurationData.regTransport == (int)ConfigurationData.Transport.TLS)
			{
				this.checkLocalhostThread = new System.Threading.Thread(checkLocalhostHandler);
				this.checkLocalhostThread.Start();
			}
		}

		#endregion

		#region public methods
		/// <summary>
		/// Sets the event before starting the timer so the first poll happens at once instead of
		/// after a full interval.
		/// </summary>
		public void startPolling()
		{
			sendPollingEvent.Set();
			this.pollingTimer.Start();
		}

		/// <summary>
		/// Stops the timer and resets both statuses with the same rules as the constructor. It then
		/// pushes the statuses out; a failure there is written to the event log and syslog and is
		/// not rethrown.
		/// </summary>
		public void stopPolling()
		{
			this.pollingTimer.Stop();
			if (ConfigurationData.enableSRS || ConfigurationData.enableSPS)
			{
				if (
					ConfigurationData.primaryNRS == null ||
					ConfigurationData.primaryNRS == "" ||
					ConfigurationData.primaryNRS == "0.0.0.0"
					)
				{
					primaryNrsStatus = "NOT CONFIGURED";
				}
				else
				{
					primaryNrsStatus = "UNKNOWN";
				}

				if (
					ConfigurationData.secondaryNRS == null ||
					ConfigurationData.secondaryNRS == "" ||
					ConfigurationData.secondaryNRS == "0.0.0.0"
					)
				{
					secondaryNrsStatus = "NOT CONFIGURED";
				}
				else
				{
					secondaryNrsStatus = "UNKNOWN";
				}
			}
			else
			{
				primaryNrsStatus = "NOT CONFIGURED";
				secondaryNrsStatus = "NOT CONFIGURED";
			}
			try
			{
				this.refreshExchangeData();
			}
			catch (Exception e1)
			{
				MCM.MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(306) + e1.Message, logEvents.GetEntryTypeByID(306), 306);
				MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_ERR, "NRSPolling: pollingResponseHandler: Exception: " + e1.Message);
			}
		}

		private void checkLocalhostHandler()
		{
			MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_DEBUG, "NRSPolling: checkLocalhostHandler: invoked");

			try
			{
				// A missing key makes OpenSubKey return null, and the GetValue call then throws.
				// That exception, or a cast failure, is caught and logged as FIPS not enabled.
				object fipsEnabled = Microsoft.Win32.Registry.LocalMachine.OpenSubKey
				 (@"system\CurrentControlSet\Control\Lsa").GetValue("fipsalgorithmpolicy");

				if (fipsEnabled == null || (Int32)fipsEnabled != 1)
				{
					MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_DEBUG, "NRSPolling: checkLocalhostHandler: FIPS is NOT enabled ... ");
				}
				else
				{
					MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_DEBUG, "NRSPolling: checkLocalhostHandler: FIPS is enabled ...");
				}
			}
			catch (Exception)
			{
				MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_DEBUG, "NRSPolling: checkLocalhostHandler: FIPS is NOT enabled ...");
			}

			try
			{
				System.Management.ManagementObjectSearcher msp = new System.Management.ManagementObjectSearcher("SELECT * FROM MSFT_SIPRemoteAddressData");

				System.Management.ManagementObjectCollection mProxy = msp.Get();

				foreach (System.Management.ManagementObject mProp in mProxy)
				{
					if (mProp["Server"].ToString() == "127.0.0.1" &&
						mProp["TreatAsAuthenticated"].ToString().ToLower() == "true")
					{
						MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_DEBUG, "NRSPolling: checkLocalhostHandler: localhost is authenticated ...");
						return;
					}
				}
				MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_DEBUG, "NRSPolling: checkLocalhostHandler: localhost is NOT authenticated ...");
			}
			catch (Exception e2)
			{
				MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_DEBUG, "NRSPolling: checkLocalhostHandler: failed due to exception: " + e2.Message);
			}
		}

		private void getDomainHandler()
		{
			_domainName = getDomain();
		}
		/// <summary>
		/// Returns the text after '@' in registerationId. When there is no '@', or '@' is the last
		/// character, it takes the Address of the first WMI SIP domain entry, appends it to
		/// registerationId and saves the configuration file. Any exception is logged and gives an
		/// empty string.
		/// </summary>
		public string getDomain()
		{
			try
			{
				int atIndex = ConfigurationData.registerationId.IndexOf("@");
				string domain = string.Empty;

				// Example: "alice" gives atIndex -1 and becomes "alice@" plus the domain. "alice@"
				// gives atIndex 5, which equals Length - 1, so only the domain is appended. If WMI
				// returns no entries, the domain stays empty.
				if (atIndex < 0 || atIndex == ConfigurationData.registerationId.Length - 1)
				{
					System.Management.ManagementObjectSearcher msp = new System.Management.ManagementObjectSearcher("SELECT * FROM MSFT_SIPDomainData");

					System.Management.ManagementObjectCollection mProxy = msp.Get();

					foreach (System.Management.ManagementObject mProp in mProxy)
					{
						domain = mProp["Address"].ToString();
						break;
					}
					if (atIndex == -1)
					{
						ConfigurationData.registerationId += '@' + domain;
					}
					else
					{
						ConfigurationData.registerationId += domain;
					}

					// Writes the changed registerationId back, so the next start finds the domain
					// already present.
					ConfigurationData cd = new ConfigurationData();
					cd.WriteConfigFile();
				}
				else
				{
					domain = ConfigurationData.registerationId.Substring(atIndex + 1, ConfigurationData.registerationId.Length - atIndex - 1);
				}
				return domain;
			}
			catch (Exception e3)
			{
				MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_ERR, "NRSPolling: getDomain: Failed to get the service domain name. Exception: " + e3.Message);
			}
			return string.Empty;
		}

		/// <summary>
		/// Publishes both statuses to the shared exchange data and stores them, and does nothing
		/// when MCM.exchangeData is null. Exceptions from Store reach the caller, which catches
		/// them in stopPolling and pollingResponseHandler.
		/// </summary>
		public void refreshExchangeData()
		{
			if (MCM.exchangeData != null)
			{
				MCM.exchangeData.setValue(ExchangeData.primaryNrsStatus, this.primaryNrsStatus);
				MCM.exchangeData.setValue(ExchangeData.secondaryNrsStatus, this.secondaryNrsStatus);
				MCM.exchangeData.Store();
			}
		}

		/// <summary>
		/// Only ACTIVE counts, and the primary wins when both are ACTIVE. HOT STANDBY or any other
		/// state returns null, and setMAddr then leaves the URI unchanged.
		/// </summary>
		public string getNRSAddress()
		{
			if (this.primaryNrsStatus == "ACTIVE")
				return ConfigurationData.primaryNRS;
			else if (this.secondaryNrsStatus == "ACTIVE")
				return ConfigurationData.secondaryNRS;
			else
				return null;
		}

		/// <summary>
		/// Removes ";param=value" up to the next ';' or the end of the string. The search runs on a
		/// lowercased copy but param is not lowercased, so param must be given in lowercase.
		/// Example: "sip:a@b;x-nt-trusted=1;transport=tcp" with "x-nt-trusted" gives loc 7 and next
		/// 22, so 15 characters are removed and "sip:a@b;transport=tcp" is left.
		/// </summary>
		public string removeParameter(string RequestURI, string param)
		{
			if (string.IsNullOrEmpty(param))
			{
				return RequestURI;
			}
			if (RequestURI == null)
			{
				return null;
			}
			int loc = RequestURI.ToLower().IndexOf(";" + param + "=");
			if (loc != -1)
			{
				// The scan for ';' starts past ";" + param + "=", which is param.Length + 2
				// characters.
				int next = RequestURI.IndexOf(';', loc + param.Length + 2);
				if (next == -1)
				{
					next = RequestURI.Length;
				}
				RequestURI = RequestURI.Remove(loc, next - loc);
			}
			return RequestURI;
		}

		/// <summary>
		/// Replaces the value of x-nt-net-feature, or appends the parameter if it is missing. 17 is
		/// the length of "x-nt-net-feature=". Example:
		/// "...;x-nt-net-feature=x-nt-home;transport=tls" with "x-nt-redirect" keeps
		/// ";transport=tls" and swaps only the value.
		/// </summary>
		public string setXNtNetFeature(string RequestURI, string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return RequestURI;
			}
			if (RequestURI == null)
			{
				return null;
			}
			int loc = RequestURI.ToLower().IndexOf("x-nt-net-feature=");
			if (loc == -1)
			{
				RequestURI = RequestURI + ";x-nt-net-feature=" + value;
			}
			else
			{
				int next = RequestURI.IndexOf(';', loc + 17);
				if (next == -1)
				{
					next = RequestURI.Length;
				}
				RequestURI = RequestURI.Substring(0, loc + 17) + value + RequestURI.Substring(next);
			}
			return RequestURI;
		}

		/// <summary>
		/// Same replace-or-append rule for maddr, where 6 is the length of "maddr=". A null or
		/// empty address leaves the URI unchanged, which happens when getNRSAddress finds no ACTIVE
		/// NRS.
		/// </summary>
		public string setMAddr(string RequestURI, string MAddr)
		{
			if (string.IsNullOrEmpty(MAddr))
			{
				return RequestURI;
			}
			if (RequestURI == null)
			{
				return null;
			}
			int loc = RequestURI.ToLower().IndexOf("maddr=");
			if (loc == -1)
			{
				RequestURI = RequestURI + ";maddr=" + MAddr;
			}
			else
			{
				int next = RequestURI.IndexOf(';', loc + 6);
				if (next == -1)
				{
					next = RequestURI.Length;
				}
				RequestURI = RequestURI.Substring(0, loc + 6) + MAddr + RequestURI.Substring(next);
			}

			return RequestURI;
		}

		/// <summary>
		/// Sets the port of the host after "sip:". It replaces an existing port that sits before
		/// the first ';' after the host, or inserts one there. Example: "sip:a@host;transport=tcp"
		/// with "5061" gives at 5 and end 10, so the result is "sip:a@host:5061;transport=tcp".
		/// "sip:a@host:5060;x" gives port 10 and end 15, so only the digits are swapped.
		/// </summary>
		public string setPort(string RequestURI, string Port)
		{
			if (string.IsNullOrEmpty(Port))
			{
				return RequestURI;
			}
			if (RequestURI == null)
			{
				return null;
			}
			int loc = RequestURI.ToLower().IndexOf("sip:");
			if (loc == -1)
			{
				return RequestURI;
			}
			int at = RequestURI.IndexOf('@', loc + 4);
			if (at == -1)
			{
				// With no '@', at points at the colon of "sip:", so the scans below begin at the
				// host.
				at = loc + 3;
			}

			int end = RequestURI.IndexOf(';', at + 1);
			if (end == -1)
			{
				end = RequestURI.Length;
			}

			int port = RequestURI.IndexOf(':', at + 1);
			// A colon after the first ';' belongs to a parameter and is not treated as a port.
			if (port == -1 || port > end)
			{
				return RequestURI.Substring(0, end) + ":" + Port + RequestURI.Substring(end);
			}
			else
			{
				return RequestURI.Substring(0, port + 1) + Port + RequestURI.Substring(end);
			}
		}

		/// <summary>
		/// Same replace-or-append rule for transport, where 10 is the length of "transport=".
		/// </summary>
		public string setTransport(string RequestURI, string Transport)
		{
			if (string.IsNullOrEmpty(Transport))
			{
				return RequestURI;
			}
			if (RequestURI == null)
			{
				return null;
			}
			int loc = RequestURI.ToLower().IndexOf("transport=");
			if (loc == -1)
			{
				RequestURI = RequestURI + ";transport=" + Transport;
			}
			else
			{
				int next = RequestURI.IndexOf(';', loc + 10);
				if (next == -1)
				{
					next = RequestURI.Length;
				}
				RequestURI = RequestURI.Substring(0, loc + 10) + Transport + RequestURI.Substring(next);
			}

			return RequestURI;
		}

		/// <summary>
		/// Rewrites a Request-URI for the configured transport. It sets maddr to the active NRS
		/// when SRS or SPS is enabled, or to nodeIP otherwise, then sets transport, port and
		/// domain. Next it sets x-nt-net-feature and removes the x-nt-trusted and x-nt-redirect
		/// parameters. For an unknown transport maddr and transport stay unchanged, but the later
		/// steps still run.
		/// </summary>
		public string routeToNRS(string requestURI, int messageType)
		{
			switch (ConfigurationData.regTransport)
			{
				case (int)ConfigurationData.Transport.TCP:
					if (ConfigurationData.enableSRS || ConfigurationData.enableSPS)
					{
						requestURI = this.setMAddr(requestURI, this.getNRSAddress());
					}
					else
					{
						requestURI = this.setMAddr(requestURI, ConfigurationData.nodeIP);
					}
					requestURI = this.setTransport(requestURI, "tcp");
					break;
				case (int)ConfigurationData.Transport.TLS:
					// For TLS the address is passed through DnsUtils.resolveIPAddress before it
					// becomes maddr.
					Galdevia.MCM.Shared.DnsUtils dnsUtils = new DnsUtils(MCM.MCMSyslog);

					if (ConfigurationData.enableSRS || ConfigurationData.enableSPS)
					{
						requestURI = this.setMAddr(requestURI, dnsUtils.resolveIPAddress(this.getNRSAddress()));
					}
					else
					{
						requestURI = this.setMAddr(requestURI, dnsUtils.resolveIPAddress(ConfigurationData.nodeIP));
					}
					requestURI = this.setTransport(requestURI, "tls");
					break;
				default:
					MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_ERR, "NRSPolling: routeToNRS: Unknown transport configured");
					break;
			}
			// setPort runs before updateDomain because updateDomain keeps everything from the port
			// colon onward; without a port it drops everything after '@' up to '>' or the end.
			requestURI = this.setPort(requestURI, ConfigurationData.regPort);

			requestURI = this.updateDomain(requestURI);
			if (ConfigurationData.enableSRS)
			{
				requestURI = this.setXNtNetFeature(requestURI, "x-nt-redirect");
			}
			else if (ConfigurationData.enableSPS)
			{
				requestURI = this.updateSpsParameters(requestURI, messageType);
			}
			// removeParameter only matches ";x-nt-redirect=", so the value x-nt-redirect set in
			// x-nt-net-feature above follows '=' and is not removed.
			requestURI = this.removeParameter(requestURI, "x-nt-trusted");
			requestURI = this.removeParameter(requestURI, "x-nt-redirect");

			return requestURI;
		}

		/// <summary>
		/// Reads the number before the first space, so "42 OPTIONS" gives 42. A value with no space
		/// or with a non-numeric prefix is logged and gives 0, which the caller then treats as
		/// stale because the received counters start at 0.
		/// </summary>
		private long getCSeqNumber(Microsoft.Rtc.Sip.Header cseqHeader)
		{
			try
			{
				string s = cseqHeader.Value.Substring(0, cseqHeader.Value.IndexOf(" "));
				return Convert.ToInt64(s);
			}
			catch (Exception e)
			{
				MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_ERR, "NRSPolling: getCSeqNumber: Exception: " + e.Message);
				return 0;
			}
		}

		/// <summary>
		/// Handles a response for either NRS. The Call-ID prefix picks the side, stale CSeqs are
		/// dropped, the status code is mapped to a new status, and on a change the handler
		/// publishes it, writes an event and may trigger an immediate poll.
		/// </summary>
		public void pollingResponseHandler(object sender, Socket_ResponseReceivedEventArgs e)
		{
			if (e == null)
			{
				return;
			}

			MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_ERR, "NRSPolling: pollingResponseHandler " + "\r\n" + e.Response.Content);

			Microsoft.Rtc.Sip.Header header = e.Response.AllHeaders.FindFirst(Microsoft.Rtc.Sip.Header.StandardHeaderType.CallId);
			Microsoft.Rtc.Sip.Header cseqHeader = e.Response.AllHeaders.FindFirst(Microsoft.Rtc.Sip.Header.StandardHeaderType.CSeq);
			// Responses without Call-ID or CSeq are ignored; a Call-ID starting with neither
			// prefix also falls through without effect.
			if (header == null)
			{
				//the response is not to me.
				return;
			}
			if (cseqHeader == null)
			{
				return;
			}
			long cSeqNumber = getCSeqNumber(cseqHeader);

			// sendPolling uses Call-IDs starting with 0000000 for the primary and 0000001 for the
			// secondary, so the first seven characters identify the NRS.
			if (header.Value.Substring(0, 7) == "0000000") //primary NRS
			{
				if (cSeqNumber <= this.primaryNrsCSeqRec)
				{
					return; //ignore smaller cseq
				}
				this.primaryNrsCSeqRec = cSeqNumber;
				string oldStatus = primaryNrsStatus;
				switch (e.Response.StatusCode)
				{
					case 200:
						// A 200 to REGISTER, or to any request when registration is off, means
						// ACTIVE. A 200 to OPTIONS with registration on means HOT STANDBY, and in
						// that state the next sendPolling sends REGISTER.
						if (!ConfigurationData.supportRegistration || e.ClientTransaction.Request.Method == "REGISTER")
						{
							this.timeLastRegSuccessPrimary = System.DateTime.Now;
							this.primaryNrsStatus = "ACTIVE";
						}
						else
						{
							this.primaryNrsStatus = "HOT STANDBY";
						}

						//refresh time2live
						Microsoft.Rtc.Sip.Header expiresHeader = null;
						// When several Expires headers are present, the last one wins.
						foreach (Microsoft.Rtc.Sip.Header h in e.Response.AllHeaders)
						{
							if (h.Type.ToLower() == "expires")
							{
								expiresHeader = h;
							}
						}
						if (expiresHeader != null)
						{
							try
							{
								// Parse failure falls back to 30 seconds. Example: Expires 3600
								// gives an interval of 3598000 ms.
								this.nrsTimeToLive = Int64.Parse(expiresHeader.Value);
							}
							catch (Exception e1)
							{
								MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_ERR, "NRSPolling: pollingResponseHandler: Failed to parse Expires: Exception: " + e1.Message);
								this.nrsTimeToLive = 30;
							}
							this.pollingTimer.Interval = (this.nrsTimeToLive - 2) * 1000;
						}

						break;
					// 423 is interval too brief; the TTL is taken from Min-Expires. Without that
					// header neither the status nor the TTL changes.
					case 423:
						Microsoft.Rtc.Sip.Header minExpiresHeader = null;
						foreach (Microsoft.Rtc.Sip.Header h in e.Response.AllHeaders)
						{
							if (h.Type.ToLower() == "min-expires")
							{
								minExpiresHeader = h;
							}
						}
						if (minExpiresHeader != null)
						{
							try
							{
								this.nrsTimeToLive = Int64.Parse(minExpiresHeader.Value);
							}
							catch (Exception e2)
							{
								MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_ERR, "NRSPolling: pollingResponseHandler: Failed to parse Expires: Exception: " + e2.Message);
								this.nrsTimeToLive = 30;
							}
							this.primaryNrsStatus = "TIME TO LIVE ADJUSTING";
							this.pollingTimer.Interval = (this.nrsTimeToLive - 2) * 1000;
						}
						break;
					case 503:
						this.primaryNrsStatus = "STANDBY";
						break;
					case 504:
						// Example with a TTL of 30: a last success 20 seconds ago is below 35, so
						// the status stays and a new poll is requested. At 40 seconds the status
						// becomes NOT RESPONDING.
						TimeSpan tsp = System.DateTime.Now - this.timeLastRegSuccessPrimary;
						MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_ERR, "NRSPolling: pollingResponseHandler: last reg success at " + this.timeLastRegSuccessPrimary.ToLongTimeString() + " span: " + tsp.TotalSeconds.ToString());
						if (tsp.TotalSeconds < (this.nrsTimeToLive + 5))
						{
							MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_ERR, "NRSPolling: pollingResponseHandler: 504 Response within the TTL timeout - re-sending REGISTER");

							//expect to see retransmitted 200 OK again. the status should be reexamined
							sendPollingEvent.Set();
						}
						else
						{
							this.primaryNrsStatus = "NOT RESPONDING";
						}
						break;
					// Any other status code makes the status UNKNOWN.
					default:
						this.primaryNrsStatus = "UNKNOWN";
						break;
				}

				try
				{
					// Exchange data is written only when the status really changed, keeping Store
					// calls to transitions.
					if (oldStatus != primaryNrsStatus) refreshExchangeData();
				}
				catch (Exception e3)
				{
					MCM.MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(306) + e3.Message, logEvents.GetEntryTypeByID(306), 306);
					MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_ERR, "NRSPolling: pollingResponseHandler: Exception: " + e3.Message);
				}

				// print log
				if (oldStatus != primaryNrsStatus)
				{
					// ACTIVE and STANDBY only log. TIME TO LIVE ADJUSTING logs and re-polls so
					// REGISTER goes out with the new TTL, while HOT STANDBY re-polls without
					// logging so REGISTER follows at once.
					switch (this.primaryNrsStatus)
					{
						case "ACTIVE":
							MCM.MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(104) + this.primaryNrsStatus + "\n\n" + logEvents.GetActionByID(104), logEvents.GetEntryTypeByID(104), 104);
							break;
						case "TIME TO LIVE ADJUSTING":
							MCM.MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(104) + this.primaryNrsStatus + "\n\n" + logEvents.GetActionByID(104), logEvents.GetEntryTypeByID(104), 104);
							//expect the retransmitted 200 OK. which will be filtered out.
							sendPollingEvent.Set();
							break;
						case "HOT STANDBY":
							//as MCM supports poll even hot standby, a hot standby state is considered as the REGISTER transaction complete
							//therefore we need to send another OPTIONS to examine the primary NRS's status
							sendPollingEvent.Set();
							break;
						case "STANDBY":
							MCM.MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(201) + this.primaryNrsStatus + "\n\n" + logEvents.GetActionByID(201), logEvents.GetEntryTypeByID(201), 201);
							break;
						default:
							MCM.MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(307) + this.primaryNrsStatus + "\n\n" + logEvents.GetActionByID(307), logEvents.GetEntryTypeByID(307), 307);
							// When the primary drops out of ACTIVE while the secondary is HOT
							// STANDBY, an immediate poll lets sendPolling send REGISTER to the
							// secondary, because the primary is no longer in a registering state.
							if (oldStatus == "ACTIVE" && this.secondaryNrsStatus == "HOT STANDBY")
							{
								sendPollingEvent.Set();
							}
							break;
					}
				}
			}
			else if (header.Value.Substring(0, 7) == "0000001") //secondary
			{
				// Same stale-CSeq filter as the primary, using the secondary's own counter.
				if (cSeqNumber <= this.secondaryNrsCSeqRec)
				{
					return; //ignore smaller cseq
				}
				this.secondaryNrsCSeqRec = cSeqNumber;
				string oldStatus = secondaryNrsStatus;
				switch (e.Response.StatusCode)
				{
					case 200:
						if (!ConfigurationData.supportRegistration || e.ClientTransaction.Request.Method == "REGISTER")
						{
							this.timeLastRegSuccessSecondary = System.DateTime.Now;
							this.secondaryNrsStatus = "ACTIVE";
						}
						else
						{
							this.secondaryNrsStatus = "HOT STANDBY";
						}

						//refresh time2live
						Microsoft.Rtc.Sip.Header expiresHeader = null;
						foreach (Microsoft.Rtc.Sip.Header h in e.Response.AllHeaders)
						{
							if (h.Type.ToLower() == "expires")
							{
								expiresHeader = h;
							}
						}
						if (expiresHeader != null)
						{
							try
							{
								this.nrsTimeToLive = Int64.Parse(expiresHeader.Value);
							}
							catch (Exception e4)
							{
								MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_ERR, "NRSPolling: pollingResponseHandler: Failed to parse Expires: Exception: " + e4.Message);
								this.nrsTimeToLive = 30;
							}
							this.pollingTimer.Interval = (this.nrsTimeToLive - 2) * 1000;
						}
						break;
					case 423:
						Microsoft.Rtc.Sip.Header minExpiresHeader = null;
						foreach (Microsoft.Rtc.Sip.Header h in e.Response.AllHeaders)
						{
							if (h.Type.ToLower() == "min-expires")
							{
								minExpiresHeader = h;
							}
						}
						if (minExpiresHeader != null)
						{
							try
							{
								this.nrsTimeToLive = Int64.Parse(minExpiresHeader.Value);
							}
							catch (Exception e5)
							{
								MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_ERR, "NRSPolling: pollingResponseHandler: Failed to parse Expires: Exception: " + e5.Message);
								this.nrsTimeToLive = 30;
							}
							this.secondaryNrsStatus = "TIME TO LIVE ADJUSTING";
							this.pollingTimer.Interval = (this.nrsTimeToLive - 2) * 1000;
						}
						break;
					case 503:
						this.secondaryNrsStatus = "STANDBY";
						break;
					case 504:
						// Same 504 window as the primary, measured from the secondary's last
						// ACTIVE time.
						TimeSpan tss = System.DateTime.Now - this.timeLastRegSuccessSecondary;
						MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_ERR, "NRSPolling: pollingResponseHandler: last reg success at " + this.timeLastRegSuccessSecondary.ToLongTimeString() + " span: " + tss.TotalSeconds.ToString());
						if (tss.TotalSeconds < (this.nrsTimeToLive + 5))
						{
							MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_ERR, "NRSPolling: pollingResponseHandler: 504 Response within the TTL timeout - re-sending REGISTER");

							//expect to see retransmitted 200 OK again. the status should be reexamined
							sendPollingEvent.Set();
						}
						else
						{
							this.secondaryNrsStatus = "NOT RESPONDING";
						}
						break;
					default:
						this.secondaryNrsStatus = "UNKNOWN";
						break;
				}
				try
				{
					if (oldStatus != secondaryNrsStatus) refreshExchangeData();
				}
				catch (Exception e6)
				{
					MCM.MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(306) + e6.Message, logEvents.GetEntryTypeByID(306), 306);
					MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_ERR, "NRSPolling: pollingResponseHandler: Exception: " + e6.Message);
				}

				// print log
				if (oldStatus != secondaryNrsStatus)
				{
					switch (this.secondaryNrsStatus)
					{
						case "ACTIVE":
							MCM.MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(202) + this.secondaryNrsStatus + "\n\n" + logEvents.GetActionByID(202), logEvents.GetEntryTypeByID(202), 202);
							break;
						case "TIME TO LIVE ADJUSTING":
							MCM.MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(105) + this.secondaryNrsStatus + "\n\n" + logEvents.GetActionByID(105), logEvents.GetEntryTypeByID(105), 105);
							//expect the retransmitted 200 OK. which will be filtered out.
							sendPollingEvent.Set();
							break;
						case "HOT STANDBY":
							// Re-polls so the secondary gets REGISTER when the primary is neither
							// ACTIVE, STANDBY nor TIME TO LIVE ADJUSTING. Otherwise it only logs
							// and the secondary stays as a hot standby.
							if (e.Response.StatusCode == 200 &&
								this.primaryNrsStatus != "ACTIVE" &&
								this.primaryNrsStatus != "STANDBY" &&
								this.primaryNrsStatus != "TIME TO LIVE ADJUSTING")
							{
								sendPollingEvent.Set();
							}
							else
							{
								MCM.MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(105) + this.secondaryNrsStatus + "\n\n" + logEvents.GetActionByID(105), logEvents.GetEntryTypeByID(105), 105);
							}
							break;
						case "STANDBY":
							MCM.MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(105) + this.secondaryNrsStatus + "\n\n" + logEvents.GetActionByID(105), logEvents.GetEntryTypeByID(105), 105);
							break;
						default:
							MCM.MCMEventLog.WriteEntry(logEvents.GetDescriptionByID(308) + this.secondaryNrsStatus + "\n\n" + logEvents.GetActionByID(308), logEvents.GetEntryTypeByID(308), 308);
							break;
					}
				}
			}
		}

		/// <summary>
		/// Builds an OPTIONS probe. The Request-URI targets the service domain and registration
		/// port and routes to the NRS through maddr for TCP, or through maddr-hidden with a
		/// DNS-resolved address for TLS. From uses the user part of registerationId with a new GUID
		/// tag each time. An unknown transport throws, and sendPolling catches it.
		/// </summary>
		private Socket_Request createOPTIONS(string nrsIPAddress, string callID, long CSeq)
		{
			// The user part is everything before '@', or the whole id when it has no '@'.
			int atIndex = ConfigurationData.registerationId.IndexOf("@");
			string uri;
			if (atIndex == -1)
			{
				uri = ConfigurationData.registerationId;
			}
			else
			{
				uri = ConfigurationData.registerationId.Substring(0, atIndex);
			}

			Socket_Request request;
			switch (ConfigurationData.regTransport)
			{
				case (int)ConfigurationData.Transport.TCP:
					request = new Socket_Request("OPTIONS", "sip:" + this.domainName + ":" + ConfigurationData.regPort + ";maddr=" + nrsIPAddress + ";transport=tcp");
					break;
				case (int)ConfigurationData.Transport.TLS:
					Galdevia.MCM.Shared.DnsUtils dnsUtils = new DnsUtils(MCM.MCMSyslog);

					request = new Socket_Request("OPTIONS", "sip:" + this.domainName + ":" + ConfigurationData.regPort + ";maddr-hidden=" + dnsUtils.resolveIPAddress(nrsIPAddress) + ";transport=tls");
					break;
				default:
					throw new Exception("Unknown transport");
			}

			request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.From, "<sip:" + uri + "@" + this.domainName + ">" + ";tag=" + Guid.NewGuid().ToString()));
			request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.To, "<sip:" + this.domainName + ">"));
			request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.CallId, callID));
			request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.CSeq, CSeq.ToString() + " OPTIONS"));
			request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.MaxForwards, "70"));
			request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.Supported, "100rel, sipvc, replaces"));
			request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.UserAgent, MCMUserAgent));
			request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.ContentLength, "0"));
			return request;
		}

		/// <summary>
		/// Builds a REGISTER with the same Request-URI scheme as createOPTIONS. It adds a Contact
		/// pointing at registerationIPAddress, with an expires parameter and an Expires header both
		/// set to the current nrsTimeToLive. An unknown transport throws.
		/// </summary>
		private Socket_Request createREGISTER(string nrsIPAddress, string callID, long CSeq)
		{
			int atIndex = ConfigurationData.registerationId.IndexOf("@");
			string uri;
			if (atIndex == -1)
			{
				uri = ConfigurationData.registerationId;
			}
			else
			{
				uri = ConfigurationData.registerationId.Substring(0, atIndex);
			}

			Socket_Request request;

			switch (ConfigurationData.regTransport)
			{
				case (int)ConfigurationData.Transport.TCP:
					request = new Socket_Request("REGISTER", "sip:" + this.domainName + ":" 
						+ ConfigurationData.regPort + ";maddr=" + nrsIPAddress + ";transport=tcp"); 
					request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.Contact,
					"<sip:" + uri + "@" + this.domainName + ":" 
							+ ConfigurationData.regPort + ">;expires=" + nrsTimeToLive.ToString() + ";maddr=" +
							ConfigurationData.registerationIPAddress + ";Transport=TCP"));

					break;
				case (int)ConfigurationData.Transport.TLS:
					Galdevia.MCM.Shared.DnsUtils dnsUtils = new DnsUtils(MCM.MCMSyslog);

					request = new Socket_Request("REGISTER", "sip:" + this.domainName + ":" + ConfigurationData.regPort + ";maddr-hidden=" + dnsUtils.resolveIPAddress(nrsIPAddress) + ";transport=tls"); 
					request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.Contact,
					"<sip:" + uri + "@" + this.domainName + ":"
							+ ConfigurationData.regPort + ">;expires=" + nrsTimeToLive.ToString() + ";maddr=" +
							ConfigurationData.registerationIPAddress + ";Transport=TLS"));
					break;
				default:
					throw new Exception("Unknown transport");
			}

			request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.From, "<sip:" + uri + "@" 
				+ this.domainName + ">" + ";tag=" + Guid.NewGuid().ToString()));
			// For TLS the To host gets an "nrs_0000." prefix; updateRegister removes it again by
			// turning "@nrs_0000." back into "@".
			if (ConfigurationData.regTransport == (int)ConfigurationData.Transport.TLS)
			{
				request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.To, "<sip:"
					+ uri + "@nrs_0000." + this.domainName + ">"));
			}
			else
			{
				request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.To, "<sip:"
					+ uri + "@" + this.domainName + ">"));
			}
			request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.CallId, callID));
			request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.CSeq, CSeq.ToString() + " REGISTER"));
			request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.MaxForwards, "70"));
			request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.Expires, nrsTimeToLive.ToString()));
			request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.Supported, "100rel, sipvc, replaces"));
			request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.UserAgent, MCMUserAgent));
			request.AllHeaders.Add(new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.ContentLength, "0"));
			return request;
		}
		/// <summary>
		/// Sends one request to each configured NRS when SRS or SPS is enabled and does nothing
		/// otherwise. It returns at once while the domain thread is still running, since requests
		/// need domainName.
		/// </summary>
		public void sendPolling(object state)
		{
			if (this.getDomainThread.IsAlive)
			{
				return;
			}
			try
			{
				if (ConfigurationData.enableSRS || ConfigurationData.enableSPS)
				{
					if (
						ConfigurationData.primaryNRS != null &&
						ConfigurationData.primaryNRS != "" &&
						ConfigurationData.primaryNRS != "0.0.0.0"
						)
					{
						// The counter is incremented before the request is built so the response
						// carries a CSeq above every one already accepted.
						this.primaryNrsCSeq++;
						// A new transaction with the response handler attached is created for
						// every poll.
						this.primaryNrsClientTransaction = new Socket_ClientTransaction();
						this.primaryNrsClientTransaction.ResponseReceived += new Socket_ClientTransaction.ResponseReceivedEventHandler(this.pollingResponseHandler);
						Socket_Request request;

						// With registration on, REGISTER goes to the primary while it is ACTIVE,
						// TIME TO LIVE ADJUSTING or HOT STANDBY; otherwise OPTIONS is sent to
						// probe it.
						if (ConfigurationData.supportRegistration && (this.primaryNrsStatus == "ACTIVE" || this.primaryNrsStatus == "TIME TO LIVE ADJUSTING" || this.primaryNrsStatus == "HOT STANDBY"))
						{

							request = this.createREGISTER(ConfigurationData.primaryNRS,
                                                              "0000000-00000000-0000-00000000-000002-0000",
                                                              this.primaryNrsCSeq);
						}
						else
						{
							request = this.createOPTIONS(ConfigurationData.primaryNRS,
                                                              "0000000-00000000-0000-00000000-000000-0000",
                                                              this.primaryNrsCSeq);
						}

						if (ConfigurationData.regTransport == (int)ConfigurationData.Transport.TLS)
						{
							// useLocalHost is set for every TLS request.
							this.primaryNrsClientTransaction.useLocalHost = true;
						}
						this.primaryNrsClientTransaction.SendRequest(request);
						MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_ERR, "NRSPolling: sendPolling: request sent to the Primary NRS");

					}
					else if ("NOT CONFIGURED" != primaryNrsStatus)
					{
						primaryNrsStatus = "NOT CONFIGURED";
						refreshExchangeData();
					}


					if (
						ConfigurationData.secondaryNRS != null &&
						ConfigurationData.secondaryNRS != "" &&
						ConfigurationData.secondaryNRS != "0.0.0.0"
						)
					{
						this.secondaryNrsCSeq++;
						this.secondaryNrsClientTransaction = new Socket_ClientTransaction();
						this.secondaryNrsClientTransaction.ResponseReceived += new Socket_ClientTransaction.ResponseReceivedEventHandler(this.pollingResponseHandler);
						Socket_Request request;

						// The secondary gets REGISTER only when the primary is in none of the
						// three registering states, so in one call at most one NRS receives
						// REGISTER.
						if (ConfigurationData.supportRegistration && (this.secondaryNrsStatus == "ACTIVE" || this.secondaryNrsStatus == "TIME TO LIVE ADJUSTING" || this.secondaryNrsStatus == "HOT STANDBY")
							&& (this.primaryNrsStatus != "ACTIVE" && this.primaryNrsStatus != "HOT STANDBY" && this.primaryNrsStatus != "TIME TO LIVE ADJUSTING"))
						{
							request = this.createREGISTER(ConfigurationData.secondaryNRS,
                                                              "0000001-00000000-0000-00000000-000001-0001",
                                                              this.secondaryNrsCSeq);
						}
						else
						{
							request = this.createOPTIONS(ConfigurationData.secondaryNRS,
                                                              "0000001-00000000-0000-00000000-000000-0001",
                                                              this.secondaryNrsCSeq);
						}
						if (ConfigurationData.regTransport == (int)ConfigurationData.Transport.TLS)
						{
							this.secondaryNrsClientTransaction.useLocalHost = true;
						}
						this.secondaryNrsClientTransaction.SendRequest(request);
						MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_ERR, "NRSPolling: sendPolling: request sent to the Secondary NRS");

					}
					else if ("NOT CONFIGURED" != secondaryNrsStatus)
					{
						secondaryNrsStatus = "NOT CONFIGURED";
						refreshExchangeData();
					}
				}
			}
			catch (Exception e1)
			{
				MCM.MCMSyslog.Write(MCMSyslogProtocol.MCMSyslog.LOG_DEBUG, "NRSPolling: sendPolling: got exception " + e1.Message);
			}
		}

		public string updateDomain(string RequestURI)
		{
			if (RequestURI == null)
			{
				return null;
			}
			int loc = RequestURI.ToLower().IndexOf("sip:");
			if (loc == -1)
			{
				return RequestURI;
			}
			int at = RequestURI.IndexOf('@', loc + 4);
			if (at == -1)
			{
				at = loc + 3;
			}
			int end = RequestURI.IndexOf('>', at + 1);

			if (end == -1)
			{
				end = RequestURI.Length;
			}
			int port = RequestURI.IndexOf(':', at + 1);
			if (port > -1 && port < end)
			{
				return RequestURI.Substring(0, at + 1) + this.domainName + RequestURI.Substring(port);
			}
			else
			{
				return RequestURI.Substring(0, at + 1) + this.domainName + RequestURI.Substring(end);
			}
		}

		/// <summary>
		/// Chooses the x-nt-net-feature value from SPS mode and message type. MCMONLY with INVITE
		/// gives x-nt-home. MIXMODE gives x-nt-home for INVITE and x-nt-redirect for REGISTRATION.
		/// SPSONLY gives x-nt-home-redirect for INVITE and x-nt-redirect for REGISTRATION. Any
		/// other combination returns the URI unchanged.
		/// </summary>
		public string updateSpsParameters(string requestURI, int messageType)
		{
			if (ConfigurationData.spsMode == (int)ConfigurationData.SPSMODE.MCMONLY && messageType ==
				(int)ConfigurationData.MESSAGETYPE.INVITE)
			{
				requestURI = this.setXNtNetFeature(requestURI, "x-nt-home");
			}

			if (ConfigurationData.spsMode == (int)ConfigurationData.SPSMODE.MIXMODE)
			{
				if (messageType == (int)ConfigurationData.MESSAGETYPE.INVITE)
				{
					requestURI = this.setXNtNetFeature(requestURI, "x-nt-home");
				}
				if (messageType == (int)ConfigurationData.MESSAGETYPE.REGISTRATION)
				{
					requestURI = this.setXNtNetFeature(requestURI, "x-nt-redirect");
				}
			}

			if (ConfigurationData.spsMode == (int)ConfigurationData.SPSMODE.SPSONLY)
			{
				if (messageType == (int)ConfigurationData.MESSAGETYPE.INVITE)
				{
					requestURI = this.setXNtNetFeature(requestURI, "x-nt-home-redirect");
				}
				if (messageType == (int)ConfigurationData.MESSAGETYPE.REGISTRATION)
				{
					requestURI = this.setXNtNetFeature(requestURI, "x-nt-redirect");
				}
			}
			return requestURI;
		}
		#endregion

		#region private methods
		/// <summary>
		/// Runs on a timer thread and only signals, leaving the sending to whoever handles
		/// sendPollingEvent.
		/// </summary>
		private void onPollingTimer(object sender, ElapsedEventArgs e)
		{
			sendPollingEvent.Set();
		}
		
		/// <summary>
		/// True only when the User-Agent header equals MCMUserAgent, which marks requests built by
		/// createOPTIONS or createREGISTER; a null request or missing header gives false.
		/// </summary>
		public bool isByMCM(Microsoft.Rtc.Sip.Request req) 
		{
			if (req == null) 
			{
				return false;
			}
			Microsoft.Rtc.Sip.Header UAHeader = req.AllHeaders.FindFirst(Microsoft.Rtc.Sip.Header.StandardHeaderType.UserAgent);
			if (UAHeader != null && UAHeader.Value == NRSPolling.MCMUserAgent) 
			{
				return true;
			}
			return false;
		}
		public Microsoft.Rtc.Sip.Request updateRegister(Microsoft.Rtc.Sip.Request req)
		{
			if (req == null)
			{
				return null;
			}
			Microsoft.Rtc.Sip.Header toH = req.AllHeaders.FindFirst(Microsoft.Rtc.Sip.Header.StandardHeaderType.To);
			if (toH == null)
			{
				return req;
			}

			Microsoft.Rtc.Sip.Header toH1 = new Microsoft.Rtc.Sip.Header(Microsoft.Rtc.Sip.Header.StandardHeaderType.To,
				toH.Value.Replace("@nrs_0000.","@"));
			req.AllHeaders.Remove(toH);
			req.AllHeaders.Add(toH1);

			return req;
		}

		/// <summary>
		/// Built on first use from the executing assembly's version and cached in a static field,
		/// so every instance sends and checks the same string.
		/// </summary>
		public static string MCMUserAgent
		{
			get
			{
				if (mcmUserAgent == string.Empty)
				{
					mcmUserAgent = "Galdevia MCM release_" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
				}

				return mcmUserAgent;
			}
		}
		#endregion
	
	}
}
