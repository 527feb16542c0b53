using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Galdevia.MCM.Shared
{
	public class DnsUtils
	{
		/// <summary>
		/// One shared event and result fields: an instance handles one lookup at a time, and only
		/// the callback of the lookup in progress writes them.
		/// </summary>
		private AutoResetEvent resolveDone;
		private string hostName;
		private string ipAddress;
		private Syslog MCMSyslog;
		// The lookup being waited for: a callback of an earlier one, which timed out, is dropped.
		private object lookup;

		/// <summary>
		/// Prepare for a DNS request
		/// </summary>
		/// <param name="mcmSyslog"></param>
		public DnsUtils(Syslog mcmSyslog)
		{
			MCMSyslog = mcmSyslog;

			// Resolve completion event
			resolveDone = new AutoResetEvent(false);
		}

		private void resolveIPAddressCallback(IAsyncResult ar)
		{
			lock (resolveDone)
			{
				if (ar.AsyncState != lookup)
					return;
				// End async name resolve op
				try 
				{
					hostName = Dns.EndGetHostEntry(ar).HostName;
				}
				catch(Exception ex)
				{
					if (MCMSyslog != null)
					{
						MCMSyslog.Write(2, "DnsUtils: resolveCallback: Exception: " + ex.Message);
					}  
					// On failure the caller gets the IP back in place of a name.
					hostName = ipAddress;
				}
				// Signal completion to resolveIP()
				resolveDone.Set();
			}
		}

		/// <summary>
		/// Starts a lookup: from here on the callbacks of earlier lookups are dropped
		/// </summary>
		private object newLookup()
		{
			lock (resolveDone)
			{
				lookup = new object();
				resolveDone.Reset();
				return lookup;
			}
		}

		/// <summary>
		/// Resolve an IP address
		/// </summary>
		/// <param name="ip">the IP whose DNS name is unknown</param>
		/// <returns>the known DNS name or the original IP if we can't resolve it</returns>
		public string resolveIPAddress(string ip)
		{
			if (MCMSyslog != null)
			{
				MCMSyslog.Write(2, "DnsUtils: resolveIPAddress: invoked for " + ip);
			}  

			if (ConfigurationData.IsValidIPAddress(ip) == false)
			{
				// failed sanity check don't even try to look it up
				if (MCMSyslog != null)
				{
					MCMSyslog.Write(2, "DnsUtils: resolveIPAddress: rejected. It's not an valid IP address.");
				}  
				return ip;
			}
			object thisLookup = newLookup();
			ipAddress = ip;

			// Perform resolution async.
			Dns.BeginGetHostEntry(ipAddress, new AsyncCallback(resolveIPAddressCallback), thisLookup);

			// Wait until resolve completes input ip
			if(resolveDone.WaitOne(1000, true))
			{//Operation completion signaled
				if (MCMSyslog != null)
				{
					MCMSyslog.Write(2, "DnsUtils: resolveIPAddress: resolved into " + hostName);
				}  
				return hostName;
			}
			else 
			{ //Timeout.
				if (MCMSyslog != null)
				{
					MCMSyslog.Write(2, "DnsUtils: resolveIPAddress: timed out");
				}  
				return ipAddress;
			}
		}

		///////////////////////////////////////////////////////////////////
		//
		// resolveHost
		//

		private void resolveHostCallback(IAsyncResult ar)
		{
			lock (resolveDone)
			{
				if (ar.AsyncState != lookup)
					return;
				// End async name resolve op
				try 
				{
					IPHostEntry hostInfo = Dns.EndGetHostEntry(ar);
			
					// If no IPv4 address is found the host name is returned unchanged.
					ipAddress = hostName; // in case we have problems with the name loop

					if (hostInfo != null)
					{
						foreach(IPAddress addr in hostInfo.AddressList)
						{
							// Keeps the last IPv4 address in the list; IPv6 entries are skipped.
							if (addr.AddressFamily.ToString() == ProtocolFamily.InterNetwork.ToString())
							{
								ipAddress = addr.ToString();
							}
						}
					}
				}
				catch(Exception ex)
				{
					if (MCMSyslog != null)
					{
						MCMSyslog.Write(2, "DnsUtils: resolveHostCallback: Exception: " + ex.Message);
					}  
					ipAddress = hostName;
				}

				// Signal completion to resolveHost()
				resolveDone.Set();
			}
		}

		/// <summary>
		/// Resolve a DNS name to an IP address
		/// </summary>
		/// <param name="host"></param>
		/// <returns></returns>
		public string resolveHost(string host)
		{			
			if (host == null && MCMSyslog != null)
			{
				MCMSyslog.Write(2, "DnsUtils: resolveHost: null parameter");
			}  
			if (MCMSyslog != null)
			{
				MCMSyslog.Write(2, "DnsUtils: resolveHost: invoked for " + host);
			}  
			object thisLookup = newLookup();
			hostName = host;

			// Perform resolution async.
			Dns.BeginGetHostEntry(host, new AsyncCallback(resolveHostCallback), thisLookup);

			// Wait until resolve completes input ip
			if(resolveDone.WaitOne(1000, true))
			{//Operation completion signaled
				if (MCMSyslog != null)
				{
					MCMSyslog.Write(2, "DnsUtils: resolveHost: resolved into " + ipAddress);
				}  
				return ipAddress;
			}
			else 
			{ 
				//Timeout.
				if (MCMSyslog != null)
				{
					MCMSyslog.Write(2, "DnsUtils: resolveHost: timed out");
				}  
				return hostName;
			}
		}
	}
}
