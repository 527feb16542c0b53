/*
 * Tests the MCM service's parts in process. Some tests start the whole service through TestService
 * against a local SIP server and wait on the values it publishes through ExchangeData. Others
 * build NRSPolling, IMDB, MedServersHealthChecker or SipCtiE164Updater directly and feed them
 * hand-made replies. State is shared through ConfigurationData statics, MCM.exchangeData and
 * IMDB's static tables, so each test writes its own ini or clears IMDB before use.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using Galdevia.MCM.Service;
using Galdevia.MCM.Shared;
using Microsoft.Rtc.Sip;
using Xunit;

namespace Galdevia.Tests
{
	/// <summary>The service, started and commanded as the service host does</summary>
	class TestService : Galdevia.MCM.Service.MCM
	{
		/// <summary>
		/// The hooks are protected in the base class; these wrappers expose them and pass null as
		/// the start arguments.
		/// </summary>
		public void Start() { OnStart(null); }
		public void Halt() { OnStop(); }
		public void Command(int command) { OnCustomCommand(command); }
	}

	public class ServiceTests
	{
		public ServiceTests()
		{
			// Timeout is static, so this lowers it for every later test in the process, and
			// unanswered requests then fail quickly.
			Socket_ClientTransaction.Timeout = 500;
		}

		private static Request NewRequest(string callId)
		{
			// Only Call-ID is set, because IMDB keys its entries by it; a request without one gets
			// null from GetCallType.
			Request request = new Request("sip:100@example.test");
			request.AllHeaders.Add(new Header(Header.StandardHeaderType.CallId, callId));
			return request;
		}

		[Fact]
		public void PollsAndRegistersWithThePrimarySipServerUntilItIsGone()
		{
			SipServer server = new SipServer(200, "Expires: 3\r\n");
			// 0.0.0.0 is no valid address to read: a server that is not configured keeps it.
			ConfigurationData.secondaryNRS = "0.0.0.0";
			TestFiles.WriteIni("primaryNRS=127.0.0.1", "enableSRS=True", "enableSPS=False", "enableDirect=False", "supportRegistration=True",
				"regTransport=0", "regPort=" + server.Port, "registerationId=mcm@example.test", "registerationIPAddress=127.0.0.1", "enableMediation=False");
			TestService service = new TestService();
			service.Start();
			try
			{
				// ACTIVE needs both the OPTIONS poll and the REGISTER to be answered with 200; the
				// wait limit turns a stuck service into a failed assert.
				Assert.True(TestFiles.WaitFor(() => TestFiles.ExchangeValue(ExchangeData.primaryNrsStatus) == "ACTIVE", 10000));
				Assert.Equal("NOT CONFIGURED", TestFiles.ExchangeValue(ExchangeData.secondaryNrsStatus));
				Assert.Equal("RUNNING", TestFiles.ExchangeValue(ExchangeData.mcmConnectStatus));
				Assert.Equal("OPTIONS sip:example.test:" + server.Port + ";maddr=127.0.0.1;transport=tcp SIP/2.0", server.RequestLines[0]);
				Assert.Contains("REGISTER sip:example.test:" + server.Port + ";maddr=127.0.0.1;transport=tcp SIP/2.0", server.RequestLines);

				// Once the server is gone, polls go unanswered and the primary must turn NOT
				// RESPONDING; the finally block disposes the server a second time.
				server.Dispose();
				Assert.True(TestFiles.WaitFor(() => TestFiles.ExchangeValue(ExchangeData.primaryNrsStatus) == "NOT RESPONDING", 20000));
			}
			finally
			{
				server.Dispose();
				service.Halt();
			}
		}

		/// <summary>
		/// Fakes a server reply: it builds a transaction and a response by hand and calls
		/// pollingResponseHandler directly, as the transport would. The Call-ID and CSeq decide
		/// which poll the reply answers.
		/// </summary>
		private static void Answer(NRSPolling polling, string method, int statusCode, string callId, long cseq, params Header[] headers)
		{
			Socket_ClientTransaction transaction = new Socket_ClientTransaction();
			transaction.Request = new Socket_Request(method, "sip:example.test");
			Socket_Response response = new Socket_Response();
			response.StatusCode = statusCode;
			response.AllHeaders.Add(new Header(Header.StandardHeaderType.CallId, callId));
			// CSeq is the number followed by the method, so 2 and REGISTER give "2 REGISTER".
			response.AllHeaders.Add(new Header(Header.StandardHeaderType.CSeq, cseq + " " + method));
			foreach (Header header in headers)
				response.AllHeaders.Add(header);
			polling.pollingResponseHandler(null, new Socket_ResponseReceivedEventArgs(transaction, response));
		}

		private static NRSPolling NewPolling()
		{
			// Configures a primary and a secondary server with registration, loads the ini into
			// the statics and gives MCM a new ExchangeData. The poller may set domainName, the
			// part of registerationId after @, only after its constructor returns, hence the wait.
			TestFiles.WriteIni("primaryNRS=127.0.0.1", "secondaryNRS=127.0.0.2", "enableSRS=True", "enableSPS=False", "supportRegistration=True", "regTransport=0", "regPort=5070", "registerationId=mcm@example.test");
			new ConfigurationData().ReadConfigFile();
			Galdevia.MCM.Service.MCM.exchangeData = new ExchangeData(false, new Syslog());
			NRSPolling polling = new NRSPolling();
			Assert.True(TestFiles.WaitFor(() => polling.domainName == "example.test", 5000));
			return polling;
		}

		[Fact]
		public void TheServerStatusFollowsItsAnswers()
		{
			const string primary = "0000000-00000000-0000-00000000-000000-0000";
			NRSPolling polling = NewPolling();

			Answer(polling, "OPTIONS", 200, primary, 1);
			Assert.Equal("HOT STANDBY", TestFiles.ExchangeValue(ExchangeData.primaryNrsStatus));
			// WaitOne(0) tests the event without blocking; a set event means the 200 asked for the
			// next request to be sent.
			Assert.True(polling.sendPollingEvent.WaitOne(0));
			Answer(polling, "REGISTER", 200, primary, 2);
			Assert.Equal("ACTIVE", TestFiles.ExchangeValue(ExchangeData.primaryNrsStatus));
			Assert.Equal("127.0.0.1", polling.getNRSAddress());

			// A reply to an older request, and one that is no poll of this service, change nothing.
			Answer(polling, "REGISTER", 503, primary, 2);
			Answer(polling, "REGISTER", 503, "1234567-other", 9);
			Assert.Equal("ACTIVE", TestFiles.ExchangeValue(ExchangeData.primaryNrsStatus));

			// A 504 soon after a registration only polls again.
			Answer(polling, "REGISTER", 504, primary, 3);
			Assert.Equal("ACTIVE", TestFiles.ExchangeValue(ExchangeData.primaryNrsStatus));
			Assert.True(polling.sendPollingEvent.WaitOne(0));

			// A 423 with Min-Expires, the shortest registration time the server accepts, moves the
			// status to TIME TO LIVE ADJUSTING.
			Answer(polling, "REGISTER", 423, primary, 4, new Header("Min-Expires", "60"));
			Assert.Equal("TIME TO LIVE ADJUSTING", TestFiles.ExchangeValue(ExchangeData.primaryNrsStatus));
			// Each answer raises the CSeq, because one no newer than the last is ignored; 503 then
			// gives STANDBY and 486 gives UNKNOWN.
			Answer(polling, "REGISTER", 503, primary, 5);
			Assert.Equal("STANDBY", TestFiles.ExchangeValue(ExchangeData.primaryNrsStatus));
			Answer(polling, "REGISTER", 486, primary, 6);
			Assert.Equal("UNKNOWN", TestFiles.ExchangeValue(ExchangeData.primaryNrsStatus));
			Assert.Null(polling.getNRSAddress());

			Answer(polling, "OPTIONS", 503, "0000001-00000000-0000-00000000-000000-0001", 1);
			Assert.Equal("STANDBY", TestFiles.ExchangeValue(ExchangeData.secondaryNrsStatus));

			polling.stopPolling();
			Assert.Equal("UNKNOWN", TestFiles.ExchangeValue(ExchangeData.secondaryNrsStatus));
		}

		[Fact]
		public void ChecksTheMediationServers()
		{
			SipServer server = new SipServer(405, "");
			TestFiles.WriteIni("mediationPool=pool1;0;2;127.0.0.1;127.0.0.2", "mediationTransport=0", "mediationPort=" + server.Port);
			ConfigurationData configurationData = new ConfigurationData();
			configurationData.ReadConfigFile();
			configurationData.updateMediationStatusTable();
			Hashtable table = ConfigurationData.mediationStatusTable;
			table["127.0.0.1"] = false;
			MedServersHealthChecker checker = new MedServersHealthChecker(table);
			checker.Interval = 200;
			checker.StartHealthChecking();
			try
			{
				Assert.True(TestFiles.WaitFor(() => (bool)table["127.0.0.1"] && !(bool)table["127.0.0.2"], 5000));
				Assert.StartsWith("OPTIONS sip:127.0.0.1:" + server.Port + ";transport=tcp SIP/2.0", server.RequestLines[0]);
			}
			finally
			{
				checker.StopHealthChecking();
				server.Dispose();
			}
		}

		[Fact]
		public void KeepsTheCallAndRedirectEntries()
		{
			IMDB imdb = new IMDB(new ADMapper(null));
			// IMDB keeps its tables in statics shared by every instance, so Clear comes before any
			// count.
			imdb.Clear();
			Request incoming = NewRequest("call-1");
			imdb.AddIncomingEntry(incoming, "<sip:100@host>", "tel:+1555");
			// A second entry with the same Call-ID does not replace the first: the E.164 number
			// read below is still tel:+1555.
			imdb.AddIncomingEntry(incoming, "<sip:999@host>", "tel:+1999");
			// A display name may hold a comma; it stays within its own field.
			imdb.UpdateIncomingEntryToHeader(incoming, "\"Doe, John\" <sip:100@host>;tag=1");
			imdb.UpdateIncomingMediationEntry(incoming, "2", "1");
			imdb.SetNegotiatedCodec(incoming, IMDB.Alaw);
			Assert.Equal("I", imdb.GetCallType(incoming));
			Assert.Equal("\"Doe, John\" <sip:100@host>;tag=1", imdb.GetToHeaderContent(incoming));
			Assert.Equal("tel:+1555", imdb.GetE164ClidHeaderContent(incoming));
			Assert.Equal("2", imdb.GetSessionMediationPointer(incoming));
			Assert.Equal("1", imdb.GetSessionMediationCounter(incoming));
			Assert.Equal(IMDB.Alaw, imdb.GetNegotiatedCodec(incoming));

			Request outgoing = new Request("sip:200@gw");
			outgoing.AllHeaders.Add(new Header(Header.StandardHeaderType.CallId, "call-2"));
			imdb.AddOutgoingEntry(outgoing);
			imdb.UpdateIncomingEntryToHeader(outgoing, "<sip:200@gw>");
			Assert.Equal("O", imdb.GetCallType(outgoing));
			// For an outgoing entry, the To update leaves the field empty, while the original
			// request URI is kept.
			Assert.Equal("", imdb.GetToHeaderContent(outgoing));
			Assert.Equal("sip:200@gw", imdb.GetOriginalRequestURI(outgoing));
			Assert.Equal("2", imdb.Count());
			imdb.DeleteEntry(incoming);
			Assert.Equal("1", imdb.Count());
			Assert.Null(imdb.GetCallType(NewRequest("call-9")));
			Assert.Null(imdb.GetCallType(new Request("sip:no-call-id")));

			// Endpoints are queued per call id and handed out first in, first out; an exhausted
			// list gives an empty string and counts as empty.
			imdb.AddRedirectEndpoint("call-3", "sip:a@gw");
			imdb.AddRedirectEndpoint("call-3", "sip:b@gw");
			Assert.False(imdb.IsRedirectListEmpty(NewRequest("call-3")));
			Assert.Equal("sip:a@gw", imdb.GetNextRedirectEndPoint("call-3"));
			Assert.Equal("sip:b@gw", imdb.GetNextRedirectEndPoint("call-3"));
			Assert.Equal("", imdb.GetNextRedirectEndPoint("call-3"));
			Assert.True(imdb.IsRedirectListEmpty(NewRequest("call-3")));
		}

		[Fact]
		public void TheAuditRemovesStaleEntries()
		{
			IMDB imdb = new IMDB(new ADMapper(null));
			imdb.Clear();
			imdb.AddIncomingEntry(NewRequest("fresh"), "\"Doe, John\" <sip:100@host>", "tel:+1555");
			imdb.AddRedirectEndpoint("fresh", "sip:a@gw");
			Hashtable calls = CallTable();
			calls["stale"] = StaleEntry();
			imdb.AddRedirectEndpoint("stale", "sip:b@gw");
			// Both tables are private statics reached by reflection, so renaming UnSyn_callIdTable
			// or UnSyn_redirectTable breaks these tests. The redirect list is backdated a day to
			// make it stale.
			Hashtable redirects = (Hashtable)typeof(IMDB).GetField("UnSyn_redirectTable", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			((RedirectTableEntry)redirects["stale"]).creationDate = DateTime.Now.AddHours(-24);

			imdb.Audit(null);

			Assert.Equal("1", imdb.Count());
			Assert.Null(imdb.GetCallType(NewRequest("stale")));
			Assert.Equal("I", imdb.GetCallType(NewRequest("fresh")));
			Assert.Equal("", imdb.GetNextRedirectEndPoint("stale"));
			Assert.Equal("sip:a@gw", imdb.GetNextRedirectEndPoint("fresh"));
		}

		private static Hashtable CallTable()
		{
			return (Hashtable)typeof(IMDB).GetField("UnSyn_callIdTable", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		}

		private static string StaleEntry()
		{
			// Builds a raw call-table value: fields joined by FIELD_SEPARATOR, holding call type
			// I, a To header, a day of year two days back, an E.164 number and three empty fields.
			return string.Join(IMDB.FIELD_SEPARATOR.ToString(), "I", "<sip:200@host>", DateTime.Now.DayOfYear - 2, "tel:+1666", "", "", "");
		}

		[Fact]
		public void TheCallTableTakesCallsFromSeveralThreadsDuringTheAudit()
		{
			IMDB imdb = new IMDB(new ADMapper(null));
			imdb.Clear();
			for (int i = 0; i < 20000; i++)
				CallTable()["stale-" + i] = StaleEntry();
			Exception error = null;
			// Two threads add the same calls, as for a retransmitted invite.
			Thread[] threads = new Thread[2];
			for (int t = 0; t < threads.Length; t++)
			{
				threads[t] = new Thread(() =>
				{
					try
					{
						for (int i = 0; i < 20000; i++)
							imdb.AddIncomingEntry(NewRequest("call-" + i), "<sip:100@host>", "tel:+1555");
					}
					catch (Exception e)
					{
						// Keeps the last exception from either thread, so any failure while adding
						// shows in the assert below.
						error = e;
					}
				});
				threads[t].Start();
			}
			// The audit runs on this thread while both threads add. Afterwards every stale entry
			// is gone and the shared call ids are counted once, giving 20000.
			imdb.Audit(null);
			foreach (Thread thread in threads)
				thread.Join();
			Assert.Null(error);
			Assert.Equal("20000", imdb.Count());
		}

		[Fact]
		public void AnswersTheConsoleCommands()
		{
			TestFiles.WriteIni("enableSRS=False", "enableSPS=False", "enableDirect=True", "enableMediation=False", "registerationId=mcm@example.test", "mediationPool=pool1;0;1;127.0.0.9");
			TestService service = new TestService();
			service.Start();
			try
			{
				TestFiles.WriteIni("enableSRS=False", "enableSPS=False", "enableDirect=True", "enableMediation=False", "registerationId=mcm@example.test", "mediationPool=pool2;0;1;127.0.0.8");
				service.Command(ServiceCommand.UpdateConfigData);
				Assert.True(ConfigurationData.mediationStatusTable.ContainsKey("127.0.0.8"));
				Assert.False(ConfigurationData.mediationStatusTable.ContainsKey("127.0.0.9"));

				IMDB imdb = new IMDB(new ADMapper(null));
				imdb.Clear();
				imdb.AddIncomingEntry(NewRequest("call-1"), "<sip:100@host>", "tel:+1555");
				// The new IMDB shares the service's static tables, so the call added here is the
				// one the service counts.
				service.Command(ServiceCommand.GetActiveCallsCount);
				Assert.Equal("1", TestFiles.ExchangeValue(ExchangeData.activeCallsCount));

				Galdevia.MCM.Service.MCM.MCMSyslog.Write(3, "a line to clear");
				Assert.NotEqual(0, new FileInfo(Syslog.FileName).Length);
				service.Command(ServiceCommand.ClearLog);
				Assert.Equal(0, new FileInfo(Syslog.FileName).Length);
				Assert.Equal("TRUE", TestFiles.ExchangeValue(ExchangeData.logClearStatus));

				// No directory answers here, so the renew ends in its failure report.
				service.Command(ServiceCommand.RenewADCache);
				// The renew finishes in the background, so the test waits; a failed renew still
				// sets adSyncComplete to TRUE and the count to err.
				Assert.True(TestFiles.WaitFor(() => TestFiles.ExchangeValue(ExchangeData.adSyncComplete) == "TRUE", 10000));
				Assert.Equal("err", TestFiles.ExchangeValue(ExchangeData.adSyncCount));
			}
			finally
			{
				service.Halt();
			}
		}

		[Fact]
		public void RoutesRequestsToTheSipServer()
		{
			NRSPolling polling = NewPolling();
			// For an INVITE, the host becomes the domain and the port becomes regPort.
			// x-nt-trusted is dropped, and tcp transport and x-nt-redirect are added.
			Assert.Equal("sip:100@example.test:5070;user=phone;transport=tcp;x-nt-net-feature=x-nt-redirect",
				polling.routeToNRS("sip:100@old.host;x-nt-trusted=1;user=phone", (int)ConfigurationData.MESSAGETYPE.INVITE));

			// Without registration support, maddr comes from the server that the OPTIONS 200
			// marked, and the old port 5060 and udp are replaced.
			ConfigurationData.supportRegistration = false;
			Answer(polling, "OPTIONS", 200, "0000000-00000000-0000-00000000-000000-0000", 1);
			Assert.Equal("sip:100@example.test:5070;transport=tcp;maddr=127.0.0.1;x-nt-net-feature=x-nt-redirect",
				polling.routeToNRS("sip:100@old.host:5060;transport=udp", (int)ConfigurationData.MESSAGETYPE.INVITE));

			ConfigurationData.enableSRS = false;
			ConfigurationData.enableSPS = true;
			ConfigurationData.spsMode = (int)ConfigurationData.SPSMODE.SPSONLY;
			// With SPS on, spsMode picks the feature: SPSONLY gives x-nt-home-redirect, MIXMODE
			// gives x-nt-redirect even for a registration, and MCMONLY adds none.
			Assert.EndsWith(";x-nt-net-feature=x-nt-home-redirect", polling.routeToNRS("sip:100@h", (int)ConfigurationData.MESSAGETYPE.INVITE));
			ConfigurationData.spsMode = (int)ConfigurationData.SPSMODE.MIXMODE;
			Assert.EndsWith(";x-nt-net-feature=x-nt-redirect", polling.routeToNRS("sip:100@h", (int)ConfigurationData.MESSAGETYPE.REGISTRATION));
			ConfigurationData.spsMode = (int)ConfigurationData.SPSMODE.MCMONLY;
			Assert.EndsWith(";transport=tcp", polling.routeToNRS("sip:100@h", (int)ConfigurationData.MESSAGETYPE.REGISTRATION));

			ConfigurationData.enableSPS = false;
			ConfigurationData.nodeIP = "127.0.0.3";
			// With SRS and SPS both off, maddr is the node's own IP and no feature is added.
			Assert.Equal("sip:100@example.test:5070;maddr=127.0.0.3;transport=tcp", polling.routeToNRS("sip:100@h", (int)ConfigurationData.MESSAGETYPE.INVITE));
		}

		[Fact]
		public void EditsTheParametersOfAUri()
		{
			NRSPolling polling = NewPolling();
			// Each helper edits one part of a URI and keeps the parameters after it;
			// removeParameter leaves a URI without that parameter unchanged.
			Assert.Equal("sip:a;y=2", polling.removeParameter("sip:a;x=1;y=2", "x"));
			Assert.Equal("sip:a;y=2", polling.removeParameter("sip:a;y=2", "x"));
			Assert.Equal("sip:h;maddr=10.0.0.2;t", polling.setMAddr("sip:h;maddr=10.0.0.1;t", "10.0.0.2"));
			Assert.Equal("sip:h", polling.setMAddr("sip:h", null));
			Assert.Equal("sip:h:5070;x", polling.setPort("sip:h:5060;x", "5070"));
			Assert.Equal("sip:u@h:5061;x", polling.setPort("sip:u@h;x", "5061"));
			Assert.Equal("tel:1234", polling.setPort("tel:1234", "5061"));
			Assert.Equal("sip:h;transport=tls;x", polling.setTransport("sip:h;transport=tcp;x", "tls"));
			Assert.Equal("sip:h;x-nt-net-feature=b;x", polling.setXNtNetFeature("sip:h;x-nt-net-feature=a;x", "b"));
			// updateDomain swaps the host for example.test and drops the trailing parameters, yet
			// keeps a port and angle brackets.
			Assert.Equal("sip:u@example.test", polling.updateDomain("sip:u@old;a=1"));
			Assert.Equal("<sip:u@example.test:5060>", polling.updateDomain("<sip:u@old:5060>"));
			Assert.Null(polling.updateDomain(null));
		}

		[Fact]
		public void KnowsItsOwnRequestsAndMendsTheRegisterTo()
		{
			NRSPolling polling = NewPolling();
			Request request = new Request("sip:example.test");
			Assert.False(polling.isByMCM(request));
			Assert.False(polling.isByMCM(null));
			request.AllHeaders.Add(new Header(Header.StandardHeaderType.UserAgent, NRSPolling.MCMUserAgent));
			Assert.True(polling.isByMCM(request));

			Assert.Same(request, polling.updateRegister(request));
			// updateRegister returns the request it was given; once a To header is present, the
			// host label in front of the domain is removed.
			request.AllHeaders.Add(new Header(Header.StandardHeaderType.To, "<sip:mcm@nrs_0000.example.test>"));
			polling.updateRegister(request);
			Assert.Equal("<sip:mcm@example.test>", request.AllHeaders.FindFirst(Header.StandardHeaderType.To).Value);
			Assert.Null(polling.updateRegister(null));
		}

		[Fact]
		public void UpdatesCtiDeviceIdsFromTheDirectory()
		{
			TestFiles.WriteADCache();
			ADCache adCache = new ADCache(Galdevia.MCM.Service.MCM.MCMSyslog, null, null);
			adCache.Initialize();
			SipCtiE164Updater updater = new SipCtiE164Updater(new ADMapper(adCache), "cdp.udp");
			// A tel number in the updater's phone-context cdp.udp becomes the directory's E.164
			// number with ext=100; other contexts, or none, pass through.
			Assert.Equal("tel:+15550100;ext=100", updater.Update("tel:100;phone-context=cdp.udp"));
			Assert.Equal("tel:100;phone-context=other", updater.Update("tel:100;phone-context=other"));
			Assert.Equal("tel:100", updater.Update("tel:100"));

			// For 200, which is not in the cache, the dial plan decides: Site gives a dialstring
			// context, and Enterprise prefixes access code 9, making 9200.
			ConfigurationData.dialPlan = (int)GaldeviaConstants.SiteAndDialPlan.Site;
			Assert.Equal("tel:200;phone-context=dialstring", updater.Update("tel:200;phone-context=cdp.udp"));
			ConfigurationData.dialPlan = (int)GaldeviaConstants.SiteAndDialPlan.Enterprise;
			ConfigurationData.accessCode = "9";
			Assert.Equal("tel:9200;phone-context=dialstring", updater.Update("tel:200;phone-context=cdp.udp"));
			ConfigurationData.dialPlan = 0;

			// A number found once is kept until the cache is cleared.
			adCache.turnOff();
			Assert.Equal("tel:+15550100;ext=100", updater.Update("tel:100;phone-context=cdp.udp"));
			updater.ClearCache();
			// After ClearCache, with the cache off, 100 takes the same dialstring form as an
			// unknown number.
			Assert.Equal("tel:100;phone-context=dialstring", updater.Update("tel:100;phone-context=cdp.udp"));

			// GetXPath maps a CSTA response name to the XPath of its device element, and gives
			// null for an unknown name.
			Assert.Equal("//csta:forwardDN", updater.GetXPath("GetForwardingResponse"));
			Assert.Equal("//csta:deviceID", updater.GetXPath("TransferCallResponse"));
			Assert.Null(updater.GetXPath("UnknownEvent"));
		}
	}
}
