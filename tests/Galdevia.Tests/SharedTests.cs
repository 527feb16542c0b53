/*
 * Exercises the shared MCM pieces through their public members: reading and writing MCM.ini, the
 * mediation tables built from its pool lines, the exchange file passed from a writer to a reader,
 * the AD cache and its mapper, hourly traffic rows, the level-filtered log, event texts, SIP URI
 * helpers and the pattern-checked text box. The settings live in ConfigurationData's static
 * fields, so most tests set a static first and check it after a call. Each test writes or deletes
 * the file it depends on through TestFiles, in the program's own folder, before it acts.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Galdevia.MCM.Controls;
using Galdevia.MCM.Shared;
using Microsoft.Rtc.Sip;
using Xunit;

namespace Galdevia.Tests
{
	/// <summary>
	/// Several tests preset a static before reading, so a value that survives the read shows that
	/// the read skipped or rejected the file's value.
	/// </summary>
	public class ConfigurationDataTests
	{
		[Fact]
		public void ReadsMCMIniAndWritesItBack()
		{
			ConfigurationData.primaryNRS = "0.0.0.0";
			TestFiles.WriteIni("primaryNRS=10.0.0.300", "secondaryNRS=127.0.0.2", "enableSPS=True", "regPort=5070", "adSyncTime=2:30:00",
				"VoIP_replace=<+1><00>", "mediationPool=pool1;0;1;127.0.0.5");
			ConfigurationData configurationData = new ConfigurationData();
			configurationData.ReadConfigFile();

			Assert.Equal("0.0.0.0", ConfigurationData.primaryNRS);
			Assert.Equal("127.0.0.2", ConfigurationData.secondaryNRS);
			Assert.True(ConfigurationData.enableSPS);
			Assert.Equal(TimeSpan.Parse("2:30:00"), ConfigurationData.adSyncTime);
			// The 3 comes from the [MCM Log] section that WriteIni appends, not from the listed
			// settings.
			Assert.Equal(3, ConfigurationData.LogLevel);

			// Values that are not asserted as statics above, such as regPort, VoIP_replace and
			// mediationPool, must still come back verbatim in the rewritten file.
			configurationData.WriteConfigFile();
			string[] written = TestFiles.WrittenIni();
			Assert.Contains("secondaryNRS=127.0.0.2", written);
			Assert.Contains("regPort=5070", written);
			Assert.Contains("VoIP_replace=<+1><00>", written);
			Assert.Contains("mediationPool=pool1;0;1;127.0.0.5", written);
			Assert.Contains("logLevel=3", written);
		}

		[Fact]
		public void WritesTheDefaultsWhenThereIsNoFile()
		{
			// With no MCM.ini, the read is expected to create one from the current statics, so the
			// preset regPort appears, and the configuration section comes first, followed by the
			// log section.
			TestFiles.Delete("MCM.ini");
			ConfigurationData.regPort = "5060";
			new ConfigurationData().ReadConfigFile();

			string[] written = TestFiles.WrittenIni();
			Assert.Equal("[MCM Configuration]", written[0]);
			Assert.Contains("regPort=5060", written);
			Assert.Contains("[MCM Log]", written);
		}

		[Fact]
		public void AnUnreadableValueStopsTheRead()
		{
			ConfigurationData.regPort = "5060";
			// enableSRS=maybe cannot be read as a boolean and precedes regPort=5999, so regPort
			// keeps 5060: the read stops at the first unreadable value and applies nothing after
			// it.
			TestFiles.WriteIni("enableSRS=maybe", "regPort=5999");
			new ConfigurationData().ReadConfigFile();

			Assert.Equal("5060", ConfigurationData.regPort);
		}

		[Fact]
		public void BuildsTheMediationTablesFromThePoolLines()
		{
			// The three update calls build on the pools read just before. The text after the slash
			// in poolA/east is dropped, as the ";poolA;" value shows.
			TestFiles.WriteIni("mediationPool=poolA/east;0;2;10.1.1.1;10.1.1.2", "mediationPool=poolB;1;1;10.1.1.2", "mediationPool=empty;0;0");
			ConfigurationData configurationData = new ConfigurationData();
			configurationData.ReadConfigFile();
			configurationData.updateMediationRoundRobinTable();
			configurationData.updateMediationStatusTable();
			configurationData.updateMediationSipGWTable();

			Assert.Equal(0, ConfigurationData.mediationRoundRobinTable["poolB"]);
			Assert.Equal(3, ConfigurationData.mediationRoundRobinTable.Count);
			Assert.Equal(2, ConfigurationData.mediationStatusTable.Count);
			Assert.Equal(true, ConfigurationData.mediationStatusTable["10.1.1.1"]);
			// Each address maps to the semicolon-delimited names of every pool that lists it, with
			// a semicolon at both ends.
			Assert.Equal(";poolA;", ConfigurationData.mediationSipGWTable["10.1.1.1"]);
			Assert.Equal(";poolA;poolB;", ConfigurationData.mediationSipGWTable["10.1.1.2"]);
		}

		[Fact]
		public void ChecksIPv4Addresses()
		{
			// Surrounding spaces are trimmed. A first octet of 255, a fifth part and empty text
			// are each rejected.
			Assert.True(ConfigurationData.IsValidIPAddress(" 192.168.0.1 "));
			Assert.False(ConfigurationData.IsValidIPAddress("255.1.1.1"));
			Assert.False(ConfigurationData.IsValidIPAddress("1.2.3.4.5"));
			Assert.False(ConfigurationData.IsValidIPAddress(""));
		}
	}

	public class ExchangeDataTests
	{
		[Fact]
		public void TheWriterStoresWhatAReaderReads()
		{
			// The first argument picks the role: false makes a writer, which is given a Syslog,
			// and true makes a reader, which is given null.
			ExchangeData writer = new ExchangeData(false, new Syslog());
			writer.setValue(ExchangeData.primaryNrsStatus, "ACTIVE");
			writer.setValue(ExchangeData.mcmConnectStatus, "RUNNING");
			// Index 99 is out of range and is expected to be ignored rather than to throw. Index
			// 7, never set, reads back as null.
			writer.setValue(99, "ignored");
			writer.Store();

			ExchangeData reader = new ExchangeData(true, null);
			reader.Refresh();
			Assert.Equal("ACTIVE", reader.getValue(ExchangeData.primaryNrsStatus));
			Assert.Equal("RUNNING", reader.getValue(ExchangeData.mcmConnectStatus));
			Assert.Null(reader.getValue(7));

			// A reader stores nothing.
			reader.setValue(ExchangeData.primaryNrsStatus, "STANDBY");
			reader.Store();
			// A fresh reader confirms that the file still holds the writer's value.
			Assert.Equal("ACTIVE", TestFiles.ExchangeValue(ExchangeData.primaryNrsStatus));
		}

		[Fact]
		public void AReaderNeedsTheFile()
		{
			TestFiles.Delete("mcm.dat");
			// A reader opens the file in its constructor, so a missing file fails at construction
			// rather than at Refresh.
			Assert.Throws<FileNotFoundException>(() => new ExchangeData(true, null));
		}
	}

	public class ADCacheTests
	{
		[Fact]
		public void LoadsTheCacheFileAndAnswers()
		{
			TestFiles.WriteADCache();
			ADCache adCache = new ADCache(new Syslog(), null, null);
			adCache.Initialize();

			Assert.True(ADCache.Initialized);
			// The arguments are the attribute to return, the attribute to match and the value to
			// match.
			Assert.Equal("Ann Lee", adCache.getValue("displayName", "telephoneNumber", "+15550100"));
			Assert.Equal("tel:+15550100;ext=100", adCache.getValue("msRTCSIP-Line", "msRTCSIP-PrimaryUserAddress", "SIP:Ann@Example.test"));
			// The derived column matched by extension returns the whole record as a Hashtable
			// keyed by attribute name.
			Hashtable record = adCache.getValues("msRTCSIP-Line=tel:*;ext", "100");
			Assert.Equal("Lee", record["sn"]);
			Assert.Equal("sip:ann@example.test", record["msRTCSIP-PrimaryUserAddress"]);

			Assert.Null(adCache.getValue("displayName", "telephoneNumber", "+15550199"));
			// displayName is stored but is not accepted as a lookup column, so the lookup yields
			// null.
			Assert.Null(adCache.getValues("displayName", "Ann Lee"));
			Assert.Throws<ArgumentNullException>(() => adCache.getValues(null, "100"));
			adCache.turnOff();
			Assert.Null(adCache.getValue("displayName", "telephoneNumber", "+15550100"));
		}

		[Fact]
		public void AnswersWhileTheCacheIsLoadedAgain()
		{
			TestFiles.WriteADCache();
			ADCache adCache = new ADCache(new Syslog(), null, null);
			adCache.Initialize();
			// The main thread keeps querying while another thread reloads 200 times, and every
			// answer must still be Ann Lee.
			Thread loader = new Thread(() => { for (int i = 0; i < 200; i++) adCache.Initialize(); });
			loader.Start();
			while (loader.IsAlive)
				Assert.Equal("Ann Lee", adCache.getValue("displayName", "telephoneNumber", "+15550100"));
			adCache.turnOff();
		}

		[Fact]
		public void WithoutAFileNothingIsLoaded()
		{
			TestFiles.Delete("ADCache.db");
			ADCache adCache = new ADCache(new Syslog(), null, null);
			adCache.Initialize();

			Assert.False(ADCache.Initialized);
			Assert.Null(adCache.getValues("telephoneNumber", "+15550100"));

			// Turned off, it renews no more: a renew would load the cache again.
			adCache.setRenewTimer(TimeSpan.Parse("04:00:00"));
			adCache.turnOff();
			// The private renewTimer is read by reflection, since only its Enabled state shows
			// that turnOff stopped renewal.
			Assert.False(((System.Timers.Timer)typeof(ADCache).GetField("renewTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(adCache)).Enabled);
		}

		[Fact]
		public void TheMapperFindsTheLineUriAndTheCallId()
		{
			TestFiles.WriteADCache();
			ADCache adCache = new ADCache(new Syslog(), null, null);
			adCache.Initialize();
			ADMapper mapper = new ADMapper(adCache);

			Assert.Equal("tel:+15550100;ext=100", mapper.LookupLineUriByPhone("100"));
			// The line URI is found both by the extension and by the full telephone number.
			Assert.Equal("tel:+15550100;ext=100", mapper.LookupLineUriByPhone("+15550100"));
			Assert.Null(mapper.LookupLineUriByPhone("200"));
			// GetCallId is checked after the cache is off, so it depends only on the request's
			// headers.
			adCache.turnOff();

			Request request = new Request("sip:ann@example.test");
			Assert.Null(mapper.GetCallId(request));
			request.AllHeaders.Add(new Header(Header.StandardHeaderType.CallId, "abc@host"));
			Assert.Equal("abc@host", mapper.GetCallId(request));
		}
	}

	public class TrafficTests
	{
		[Fact]
		public void StoresTheHourRowsAndRestoresThemOnStart()
		{
			TestFiles.Delete("Traffic.xml");
			Traffic traffic = new Traffic();
			traffic.Start(new Syslog());
			traffic.SIPIncCount = 4;
			traffic.SIPOutCount = 2;
			// Calling the timer handler directly, with null arguments, closes the hour: it stores
			// a row and resets the counters.
			traffic.OnTimerEvent(null, null);
			Assert.Equal(0, traffic.SIPIncCount);
			traffic.Stop();

			Traffic restarted = new Traffic();
			restarted.Start(new Syslog());
			// Starting and stopping again must add no row of its own, so the file holds exactly
			// the one hour, with its counts read back as long values.
			restarted.Stop();

			System.Data.DataTable hours = new System.Data.DataTable();
			hours.ReadXml(TestFiles.PathOf("Traffic.xml"));
			Assert.Equal(1, hours.Rows.Count);
			Assert.Equal(4L, hours.Rows[0]["sipIncCount"]);
			Assert.Equal(2L, hours.Rows[0]["sipOutCount"]);
		}
	}

	public class SyslogTests
	{
		/// <summary>
		/// Logs two lines at level 1 and one each at levels 2 and 3 into a cleared log. It resets
		/// the filter so later tests see none, and returns the written lines.
		/// </summary>
		private static string[] WriteAtLevel(int logLevel, string dnFilter)
		{
			ConfigurationData.LogLevel = logLevel;
			ConfigurationData.dnFilter = dnFilter;
			Syslog syslog = new Syslog();
			Assert.True(syslog.Clear());
			syslog.Write(1, "sip line 1234");
			syslog.Write(1, "sip line 5678");
			syslog.Write(2, "debug line");
			syslog.Write(3, "error line");
			ConfigurationData.dnFilter = "";
			return File.ReadAllLines(Syslog.FileName);
		}

		[Fact]
		public void WritesTheLinesThatTheLogLevelEnables()
		{
			// Level 0 writes nothing. Level 1 keeps the two level-1 lines and the error line,
			// level 2 keeps the debug and error lines, and level 3 keeps all four.
			Assert.Empty(WriteAtLevel(0, ""));
			string[] sip = WriteAtLevel(1, "");
			Assert.Equal(3, sip.Length);
			Assert.EndsWith(" sip line 1234", sip[0]);
			Assert.EndsWith(" error line", sip[2]);
			string[] debug = WriteAtLevel(2, "");
			Assert.Equal(2, debug.Length);
			Assert.EndsWith(" debug line", debug[0]);
			Assert.Equal(4, WriteAtLevel(3, "").Length);
		}

		[Fact]
		public void TheDNFilterKeepsOnlyTheSIPLinesThatHoldIt()
		{
			// At level 3 with filter 5678, only the 1234 line is dropped. The debug and error
			// lines are not filtered.
			string[] lines = WriteAtLevel(3, "5678");
			Assert.Equal(3, lines.Length);
			Assert.EndsWith(" sip line 5678", lines[0]);
		}

		[Fact]
		public void AFullLogStartsOver()
		{
			ConfigurationData.LogLevel = 2;
			ConfigurationData.LogSize = 1;
			// A file of 1048576 bytes already meets a LogSize of 1, so the next write starts the
			// file over. Afterwards LogSize goes back to the 16 that WriteIni writes.
			File.WriteAllText(Syslog.FileName, new string('x', 1048576));
			new Syslog().Write(2, "after the cap");
			ConfigurationData.LogSize = 16;

			Assert.EndsWith(" after the cap", File.ReadAllText(Syslog.FileName).TrimEnd());
			Assert.True(new FileInfo(Syslog.FileName).Length < 100);
		}
	}

	public class LogEventsTests
	{
		[Fact]
		public void GivesTheTextsOfKnownAndUnknownEvents()
		{
			Assert.Equal("MCM started", logEvents.GetDescriptionByID(101));
			Assert.Equal(EventLogEntryType.Warning, logEvents.GetEntryTypeByID(201));
			Assert.Equal("Please check secondary SPS/SRS Status.", logEvents.GetActionByID(202));
			Assert.Equal("IMDB: Daily Audit has been started\n\nMCM Version: " + Syslog.swVersion + "\n", logEvents.GetDescriptionByIDWithMCMVersion(108));

			// An unknown ID falls back to a generic description, the Information type and an empty
			// action.
			Assert.Equal("No description for the Event 999", logEvents.GetDescriptionByID(999));
			Assert.Equal(EventLogEntryType.Information, logEvents.GetEntryTypeByID(999));
			Assert.Equal("", logEvents.GetActionByID(999));
			Assert.StartsWith("No description for the Event 999\n\nMCM Version: ", logEvents.GetDescriptionByIDWithMCMVersion(999));
		}
	}

	public class SharedUtilsTests
	{
		[Fact]
		public void TakesSipUrisApart()
		{
			// A user is returned only when the URI has both the sip: scheme and an @. Angle
			// brackets are stripped.
			Assert.Equal("1234", SharedUtils.GetUserOfSIPURI("<sip:1234@host>"));
			Assert.Null(SharedUtils.GetUserOfSIPURI("sip:1234"));
			Assert.Null(SharedUtils.GetUserOfSIPURI("tel:1234"));
			Assert.Equal("1234", SharedUtils.GetAddressOfSIPURI("1234@host"));
			Assert.Equal("1234;ext=5", SharedUtils.GetAddressOfSIPURI("sip:1234;ext=5"));
			// A value in the ext parameter is preferred. Without one, the number before the first
			// semicolon is returned.
			Assert.Equal("42", SharedUtils.GetPhoneNumberFromSipURI("sip:+1555;ext=42@host"));
			Assert.Equal("+1555", SharedUtils.GetPhoneNumberFromSipURI("tel:+1555;phone-context=x"));
			Assert.Equal("ann", SharedUtils.GetUserID("ann@example.test"));
			Assert.Equal("ann", SharedUtils.GetUserID("ann"));
		}

		[Fact]
		public void ReplacesTheDialstring()
		{
			Assert.Equal("sip:456@gw", SharedUtils.UpdateSipAddress("sip:123@gw", "456", false));
			// The new user replaces the old one. The flag keeps the URI's parameters when true and
			// drops them when false.
			Assert.Equal("sip:456;phone-context=x@gw", SharedUtils.UpdateSipAddress("sip:123;phone-context=x@gw", "456", true));
			Assert.Equal("sip:456@gw", SharedUtils.UpdateSipAddress("sip:123;phone-context=x@gw", "456", false));
		}
	}

	public class RegExpTextBoxTests
	{
		[Fact]
		public void ValidatesItsTextAgainstThePattern()
		{
			RegExpTextBox textBox = new RegExpTextBox();
			bool? reported = null;
			textBox.OnErrorStateChanged += (sender, e) => reported = e.IsCorrect;

			textBox.RegularExpression = @"^\d+$";
			// An empty text fails ^\d+$. The event reports each later change.
			Assert.False(textBox.IsStateCorrect);
			textBox.Text = "1234";
			Assert.True(textBox.IsStateCorrect);
			Assert.True(reported);
			textBox.Text = "12a";
			Assert.False(textBox.IsStateCorrect);
			Assert.False(reported);

			// An invalid pattern makes the state incorrect rather than throwing, and a null
			// pattern accepts any text.
			textBox.RegularExpression = "(";
			Assert.False(textBox.IsStateCorrect);
			textBox.RegularExpression = null;
			Assert.True(textBox.IsStateCorrect);
		}
	}
}
