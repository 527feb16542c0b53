/*
 * Drives the console's dialogs in process: each test prepares files through TestFiles, builds a
 * form, sets its internal controls directly and checks what the form shows or writes. Settings
 * live in ConfigurationData statics and in files beside the programs, so each test first writes
 * the ini, cache or traffic file it relies on.
 */
using System.Data;
using System.IO;
using System.Windows.Forms;
using Galdevia.MCM.Console;
using Galdevia.MCM.Shared;
using Xunit;

namespace Galdevia.Tests
{
	public class ConsoleTests
	{
		[Fact]
		public void TheLogFormWritesTheLogSection()
		{
			TestFiles.WriteIni("regPort=5070");
			LogForm form = new LogForm();
			// The ini has no logLevel line, so this expects ConfigurationData.LogLevel to hold 3
			// once the file is read.
			Assert.Equal(3, form.comboBoxLevel.SelectedIndex);

			form.comboBoxLevel.SelectedIndex = 1;
			form.numericUpDownSize.Value = 8;
			form.textBoxFilter.Text = "1234";
			form.SaveSettings();

			string[] written = TestFiles.WrittenIni();
			Assert.Contains("logLevel=1", written);
			Assert.Contains("logSize=8", written);
			Assert.Contains("dnFilter=1234", written);
			// regPort is not on this form, so the write must keep the settings that the dialog
			// does not edit.
			Assert.Contains("regPort=5070", written);
			// SaveSettings copies the name at index 1 of SysLogLevelNames, expected to be SIP,
			// into MainForm.SelectedLoglevel.
			Assert.Equal("SIP", MainForm.SelectedLoglevel);
		}

		[Fact]
		public void TheConfigurationFormWritesTheSettings()
		{
			TestFiles.WriteIni("primaryNRS=127.0.0.1", "enableSRS=True", "enableSPS=False", "enableDirect=False", "csType=0", "dialPlan=0", "mediationPool=pool1;0;1;10.0.0.1");
			ConfigurationForm form = new ConfigurationForm();
			Assert.Equal("127.0.0.1", form.textBoxPrimary.Text);
			Assert.Equal(0, form.comboBoxTopology.SelectedIndex);
			Assert.Equal("pool1;0;1;10.0.0.1", form.textBoxPools.Lines[0]);

			form.comboBoxTopology.SelectedIndex = 1;
			form.comboBoxSpsMode.SelectedIndex = 2;
			form.textBoxSecondary.Text = "10.0.0.2";
			form.comboBoxDialPlan.SelectedIndex = 1;
			form.textBoxAccessCode.Text = "9";
			form.textBoxPools.Lines = new string[] { "pool2;1;2;10.0.0.3;10.0.0.4" };
			form.textBoxAdSync.Text = "4:15:00";
			form.checkBoxEncryption.Checked = true;
			// ValidateFields gives null when all fields pass, and otherwise gives the message to
			// show.
			Assert.Null(form.ValidateFields());
			form.SaveSettings();

			string[] written = TestFiles.WrittenIni();
			Assert.Contains("enableSRS=False", written);
			Assert.Contains("enableSPS=True", written);
			Assert.Contains("spsMode=2", written);
			Assert.Contains("secondaryNRS=10.0.0.2", written);
			Assert.Contains("dialPlan=1", written);
			Assert.Contains("accessCode=9", written);
			Assert.Contains("mediationPool=pool2;1;2;10.0.0.3;10.0.0.4", written);
			// The pools box replaces the stored mediationPool lines instead of adding to them.
			Assert.DoesNotContain("mediationPool=pool1;0;1;10.0.0.1", written);
			Assert.Contains("adSyncTime=04:15:00", written);
			Assert.Contains("ldapEncryption=True", written);
		}

		[Fact]
		public void TheConfigurationFormRefusesAWrongAddress()
		{
			TestFiles.WriteIni("csType=0", "dialPlan=0");
			ConfigurationForm form = new ConfigurationForm();
			form.textBoxNodeIP.Text = "10.0.0";
			Assert.Equal("The node IP address is not valid.", form.ValidateFields());
			form.textBoxNodeIP.Text = "10.0.0.5";
			form.textBoxAdSync.Text = "25:00";
			// The node IP is corrected first so that the check reaches the sync time, which 25:00
			// fails.
			Assert.Equal("The sync time must be given as hh:mm:ss.", form.ValidateFields());
		}

		[Fact]
		public void TheTrafficAnalyzerShowsTheHourRows()
		{
			TestFiles.Delete("Traffic.xml");
			TrafficAnalyser empty = new TrafficAnalyser();
			Assert.Equal("No traffic has been recorded yet.", empty.labelStatus.Text);
			Assert.Null(empty.dataGridViewTraffic.DataSource);

			Traffic traffic = new Traffic();
			traffic.Start(new Syslog());
			traffic.SIPIncCount = 3;
			traffic.AllTransCount = 5;
			// Calling the timer handler by hand records one hour holding the counts set just
			// above.
			traffic.OnTimerEvent(null, null);
			traffic.Stop();

			TrafficAnalyser form = new TrafficAnalyser();
			DataTable hours = (DataTable)form.dataGridViewTraffic.DataSource;
			Assert.Equal(1, hours.Rows.Count);
			// The counts are longs from the file's schema, so the test compares them with 3L and
			// not 3.
			Assert.Equal(3L, hours.Rows[0]["Incoming"]);
			Assert.Equal(5L, hours.Rows[0]["All"]);
			Assert.Equal("1 hours recorded", form.labelStatus.Text);
		}

		[Fact]
		public void TheADQueryShowsTheUsersRecord()
		{
			TestFiles.WriteADCache();
			ADQueryForm form = new ADQueryForm();
			form.comboBoxField.SelectedItem = "telephoneNumber";
			form.textBoxValue.Text = "+15550100";
			form.Query();
			Assert.Contains("msRTCSIP-PrimaryUserAddress: sip:ann@example.test\r\n", form.textBoxResult.Text);
			Assert.Contains("displayName: Ann Lee\r\n", form.textBoxResult.Text);
			// No result line may start with an empty attribute name.
			Assert.DoesNotContain("\n: ", form.textBoxResult.Text);

			form.textBoxValue.Text = "+15550199";
			form.Query();
			Assert.Equal("No user was found.", form.textBoxResult.Text);

			TestFiles.Delete("ADCache.db");
			form.Query();
			Assert.Equal("The Active Directory cache is not available.", form.textBoxResult.Text);
		}

		private static string TextOf(Form form, string name)
		{
			// Searches the whole control tree by name and takes the first match; it throws if no
			// control has that name.
			return form.Controls.Find(name, true)[0].Text;
		}

		[Fact]
		public void TheMainWindowShowsTheTopologyOfMCMIni()
		{
			// The ini written next has no secondaryNRS line; with this value the secondary status
			// is expected to read NOT CONFIGURED.
			ConfigurationData.secondaryNRS = "0.0.0.0";
			TestFiles.WriteIni("csType=1", "enableSRS=False", "enableSPS=True", "enableDirect=False", "primaryNRS=127.0.0.1");
			using (MainForm form = new MainForm())
			{
				form.Show();
				Assert.Equal("Communication Server 2100 Mode", TextOf(form, "labelTopology"));
				Assert.Equal("PRIMARY SPS", TextOf(form, "labelPriNRS"));
				Assert.Equal("UNKNOWN", TextOf(form, "priNRSStatusLabel"));
				Assert.Equal("NOT CONFIGURED", TextOf(form, "labelStatusSecNRS"));
				// No service control answers here.
				Assert.Equal("NOT RESPONDING", TextOf(form, "labelStatusMCM"));

				ConfigurationData.csType = 2;
				ConfigurationData.enableSPS = false;
				ConfigurationData.enableDirect = true;
				// The statics are changed in memory only; UpdateMainForm is expected to redraw
				// from them, showing the csType 2 title and hiding the primary SPS label.
				form.UpdateMainForm();
				Assert.Equal("Communication Server 2000 Mode", TextOf(form, "labelTopology"));
				Assert.False(form.Controls.Find("labelPriNRS", true)[0].Visible);
				form.Close();
			}
		}
	}
}
