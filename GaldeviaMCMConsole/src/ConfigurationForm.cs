/*
 * Shows MCM.ini's settings on three tabs built in code, each a two-column table of label and
 * control. The constructor reads the file into ConfigurationData's static fields and copies them
 * into the controls. OK checks every pattern box in creation order and stops at the first failure.
 * When all pass, it copies the controls back into those statics, writes the file, refreshes the
 * main window and sends UpdateConfigData. The service handles that command by rereading the file.
 * Settings never reach the service except through MCM.ini.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Galdevia.MCM.Controls;
using Galdevia.MCM.Shared;

namespace Galdevia.MCM.Console
{
	/// <summary>
	/// Tools > Configuration: the settings of MCM.ini that the service's jobs read
	/// </summary>
	public class ConfigurationForm : Form
	{
		private const string IP_ADDRESS_PATTERN = @"^((25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)(\.(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)){3})?$";
		/// <summary>
		/// Both transport lists share these entries, and the chosen index is what gets saved.
		/// </summary>
		private static readonly string[] TRANSPORTS = { "TCP", "TLS" };

		internal ComboBox comboBoxTopology, comboBoxSpsMode, comboBoxRegTransport, comboBoxCsType, comboBoxDialPlan, comboBoxMediationTransport;
		internal CheckBox checkBoxRegistration, checkBoxMediation, checkBoxHealthChecking, checkBoxLdapDefault, checkBoxSubDomains, checkBoxEncryption;
		internal RegExpTextBox textBoxPrimary, textBoxSecondary, textBoxNodeIP, textBoxRegIP, textBoxLdapIP, textBoxAdSync;
		internal TextBox textBoxRegPort, textBoxRegId, textBoxAccessCode, textBoxPhoneContext, textBoxMediationPort, textBoxPools, textBoxLdapPort;
		/// <summary>
		/// Filled by NewCheckedBox in creation order, which is the order ValidateFields checks:
		/// Network boxes first, then the sync time and the LDAP address.
		/// </summary>
		private List<RegExpTextBox> checkedBoxes = new List<RegExpTextBox>();

		/// <summary>The main window, updated when the settings are saved</summary>
		public MainForm MainForm { get; set; }

		public ConfigurationForm()
		{
			// The controls must exist before the constructor fills them.
			InitializeComponent();
			// Only the statics filled by ReadConfigFile are used; the instance is discarded.
			new ConfigurationData().ReadConfigFile();

			// SRS wins over SPS, and SPS over Direct; with none enabled the index is -1 and
			// nothing is selected.
			comboBoxTopology.SelectedIndex = ConfigurationData.enableSRS ? 0 : ConfigurationData.enableSPS ? 1 : ConfigurationData.enableDirect ? 2 : -1;
			// Stored indexes must lie within each list (0–2 here), because a ComboBox throws for
			// an index outside its items.
			comboBoxSpsMode.SelectedIndex = ConfigurationData.spsMode;
			checkBoxRegistration.Checked = ConfigurationData.supportRegistration;
			textBoxPrimary.Text = ConfigurationData.primaryNRS;
			textBoxSecondary.Text = ConfigurationData.secondaryNRS;
			textBoxNodeIP.Text = ConfigurationData.nodeIP;
			comboBoxRegTransport.SelectedIndex = ConfigurationData.regTransport;
			textBoxRegPort.Text = ConfigurationData.regPort;
			textBoxRegId.Text = ConfigurationData.registerationId;
			textBoxRegIP.Text = ConfigurationData.registerationIPAddress;
			comboBoxCsType.SelectedIndex = ConfigurationData.csType;
			// Enum.GetNames lists names by value (Site = 0, Enterprise = 1), so the index equals
			// the enum value.
			comboBoxDialPlan.SelectedIndex = ConfigurationData.dialPlan;
			textBoxAccessCode.Text = ConfigurationData.accessCode;
			textBoxPhoneContext.Text = ConfigurationData.phoneContext;

			checkBoxMediation.Checked = ConfigurationData.enableMediationServer;
			checkBoxHealthChecking.Checked = ConfigurationData.enableMediationServerHealthChecking;
			comboBoxMediationTransport.SelectedIndex = ConfigurationData.mediationTransport;
			textBoxMediationPort.Text = ConfigurationData.mediationPort;
			// Each pool becomes one "name;value" line, the same form SaveSettings splits at the
			// first ';'.
			List<string> pools = new List<string>();
			foreach (string key in ConfigurationData.mediationConfigTableSorted)
			{
				pools.Add(key + ";" + ConfigurationData.mediationConfigTable[key]);
			}
			textBoxPools.Lines = pools.ToArray();

			// TimeSpan prints hh:mm:ss, for example 02:30:00, which the sync-time pattern accepts.
			textBoxAdSync.Text = ConfigurationData.adSyncTime.ToString();
			checkBoxLdapDefault.Checked = ConfigurationData.ldapDefaultSrv;
			textBoxLdapIP.Text = ConfigurationData.ldapSrvIPAddress;
			textBoxLdapPort.Text = ConfigurationData.ldapSrvPort;
			checkBoxSubDomains.Checked = ConfigurationData.ldapForceSubDomains;
			checkBoxEncryption.Checked = ConfigurationData.ldapEncryption;
		}

		private void InitializeComponent()
		{
			TabControl tabControl = new TabControl();
			tabControl.Location = new Point(8, 8);
			tabControl.Size = new Size(416, 400);

			TableLayoutPanel network = NewTab(tabControl, "Network");
			comboBoxTopology = AddRow(network, "Topology", NewComboBox(new string[] { "SRS", "SPS", "Direct" }));
			comboBoxSpsMode = AddRow(network, "SPS mode", NewComboBox(new string[] { "MCM only", "Mixed mode", "SPS only" }));
			checkBoxRegistration = AddRow(network, "Registration", new CheckBox());
			textBoxPrimary = AddRow(network, "Primary SIP server", NewAddressBox("The primary SIP server's IP address is not valid."));
			textBoxSecondary = AddRow(network, "Secondary SIP server", NewAddressBox("The secondary SIP server's IP address is not valid."));
			textBoxNodeIP = AddRow(network, "Node IP", NewAddressBox("The node IP address is not valid."));
			comboBoxRegTransport = AddRow(network, "Transport", NewComboBox(TRANSPORTS));
			textBoxRegPort = AddRow(network, "Port", new TextBox());
			textBoxRegId = AddRow(network, "Registration ID", new TextBox());
			textBoxRegIP = AddRow(network, "Registration IP", NewAddressBox("The registration IP address is not valid."));
			comboBoxCsType = AddRow(network, "Call server", NewComboBox(new string[] { "Communication Server 1000", "Communication Server 2100", "Communication Server 2000" }));
			comboBoxDialPlan = AddRow(network, "Dial plan", NewComboBox(Enum.GetNames(typeof(GaldeviaConstants.SiteAndDialPlan))));
			textBoxAccessCode = AddRow(network, "Access code", new TextBox());
			textBoxPhoneContext = AddRow(network, "Phone context", new TextBox());

			TableLayoutPanel mediation = NewTab(tabControl, "Mediation");
			checkBoxMediation = AddRow(mediation, "Mediation server", new CheckBox());
			checkBoxHealthChecking = AddRow(mediation, "Health checking", new CheckBox());
			comboBoxMediationTransport = AddRow(mediation, "Transport", NewComboBox(TRANSPORTS));
			textBoxMediationPort = AddRow(mediation, "Port", new TextBox());
			textBoxPools = new TextBox();
			textBoxPools.Multiline = true;
			textBoxPools.ScrollBars = ScrollBars.Both;
			textBoxPools.Height = 160;
			AddRow(mediation, "Pools (name;transport;count;addresses)", textBoxPools);

			TableLayoutPanel activeDirectory = NewTab(tabControl, "Active Directory");
			textBoxAdSync = AddRow(activeDirectory, "Daily sync time", NewCheckedBox(@"^([01]?\d|2[0-3]):[0-5]\d(:[0-5]\d)?$", "The sync time must be given as hh:mm:ss."));
			checkBoxLdapDefault = AddRow(activeDirectory, "Default LDAP server", new CheckBox());
			textBoxLdapIP = AddRow(activeDirectory, "LDAP server", NewAddressBox("The LDAP server's IP address is not valid."));
			textBoxLdapPort = AddRow(activeDirectory, "LDAP port", new TextBox());
			checkBoxSubDomains = AddRow(activeDirectory, "Search sub-domains", new CheckBox());
			checkBoxEncryption = AddRow(activeDirectory, "Encryption", new CheckBox());

			Button buttonOK = new Button();
			buttonOK.Text = "OK";
			buttonOK.Location = new Point(268, 416);
			buttonOK.Click += new EventHandler(this.buttonOK_Click);
			Button buttonCancel = new Button();
			buttonCancel.Text = "Cancel";
			buttonCancel.DialogResult = DialogResult.Cancel;
			buttonCancel.Location = new Point(349, 416);

			this.Controls.AddRange(new Control[] { tabControl, buttonOK, buttonCancel });
			this.AcceptButton = buttonOK;
			this.CancelButton = buttonCancel;
			this.ClientSize = new Size(432, 448);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Configuration";
		}

		private static TableLayoutPanel NewTab(TabControl tabControl, string text)
		{
			TabPage page = new TabPage(text);
			TableLayoutPanel panel = new TableLayoutPanel();
			panel.Dock = DockStyle.Fill;
			panel.ColumnCount = 2;
			panel.AutoScroll = true;
			// The label column is 150 pixels wide and the control column takes the rest.
			panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
			panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			page.Controls.Add(panel);
			tabControl.TabPages.Add(page);
			return panel;
		}

		/// <summary>
		/// With two columns, each label and its control fill one row; returning the control lets
		/// the caller store it in one statement.
		/// </summary>
		private static T AddRow<T>(TableLayoutPanel panel, string text, T control) where T : Control
		{
			Label label = new Label();
			label.Text = text;
			label.AutoSize = true;
			label.Anchor = AnchorStyles.Left;
			control.Dock = DockStyle.Fill;
			panel.Controls.Add(label);
			panel.Controls.Add(control);
			return control;
		}

		private static ComboBox NewComboBox(string[] items)
		{
			ComboBox comboBox = new ComboBox();
			comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
			comboBox.Items.AddRange(items);
			return comboBox;
		}

		private RegExpTextBox NewAddressBox(string errorMessage)
		{
			return NewCheckedBox(IP_ADDRESS_PATTERN, errorMessage);
		}

		/// <summary>
		/// Adding the box to checkedBoxes is what makes ValidateFields check it.
		/// </summary>
		private RegExpTextBox NewCheckedBox(string pattern, string errorMessage)
		{
			RegExpTextBox textBox = new RegExpTextBox();
			textBox.RegularExpression = pattern;
			textBox.ErrorMessage = errorMessage;
			textBox.ErrorMessageCaption = "Configuration";
			checkedBoxes.Add(textBox);
			return textBox;
		}

		/// <returns>the error message of the first field that is wrong, or null</returns>
		public string ValidateFields()
		{
			foreach (RegExpTextBox textBox in checkedBoxes)
			{
				// The loop returns at the first box not in a correct state, so later boxes are not
				// checked.
				textBox.Validate();
				if (!textBox.IsStateCorrect)
				{
					return textBox.ErrorMessage;
				}
			}
			return null;
		}

		/// <summary>
		/// Takes the fields into ConfigurationData and writes MCM.ini
		/// </summary>
		public void SaveSettings()
		{
			// At most one topology flag becomes true; no selection (-1) clears all three.
			ConfigurationData.enableSRS = comboBoxTopology.SelectedIndex == 0;
			ConfigurationData.enableSPS = comboBoxTopology.SelectedIndex == 1;
			ConfigurationData.enableDirect = comboBoxTopology.SelectedIndex == 2;
			ConfigurationData.spsMode = comboBoxSpsMode.SelectedIndex;
			ConfigurationData.supportRegistration = checkBoxRegistration.Checked;
			ConfigurationData.primaryNRS = textBoxPrimary.Text;
			ConfigurationData.secondaryNRS = textBoxSecondary.Text;
			ConfigurationData.nodeIP = textBoxNodeIP.Text;
			ConfigurationData.regTransport = comboBoxRegTransport.SelectedIndex;
			ConfigurationData.regPort = textBoxRegPort.Text;
			ConfigurationData.registerationId = textBoxRegId.Text;
			ConfigurationData.registerationIPAddress = textBoxRegIP.Text;
			ConfigurationData.csType = comboBoxCsType.SelectedIndex;
			ConfigurationData.dialPlan = comboBoxDialPlan.SelectedIndex;
			ConfigurationData.accessCode = textBoxAccessCode.Text;
			ConfigurationData.phoneContext = textBoxPhoneContext.Text;

			ConfigurationData.enableMediationServer = checkBoxMediation.Checked;
			ConfigurationData.enableMediationServerHealthChecking = checkBoxHealthChecking.Checked;
			ConfigurationData.mediationTransport = comboBoxMediationTransport.SelectedIndex;
			ConfigurationData.mediationPort = textBoxMediationPort.Text;
			// Both pool collections are emptied first, so lines removed from the box drop out of
			// the settings.
			ConfigurationData.mediationConfigTable.Clear();
			ConfigurationData.mediationConfigTableSorted.Clear();
			foreach (string line in textBoxPools.Lines)
			{
				int separator = line.IndexOf(';');
				if (separator > 0 && !ConfigurationData.mediationConfigTable.ContainsKey(line.Substring(0, separator)))
				{
					ConfigurationData.mediationConfigTable.Add(line.Substring(0, separator), line.Substring(separator + 1));
					ConfigurationData.mediationConfigTableSorted.Add(line.Substring(0, separator));
				}
			}

			// The box has already passed its pattern; for example "7:05" parses to 07:05:00.
			ConfigurationData.adSyncTime = TimeSpan.Parse(textBoxAdSync.Text);
			ConfigurationData.ldapDefaultSrv = checkBoxLdapDefault.Checked;
			ConfigurationData.ldapSrvIPAddress = textBoxLdapIP.Text;
			ConfigurationData.ldapSrvPort = textBoxLdapPort.Text;
			ConfigurationData.ldapForceSubDomains = checkBoxSubDomains.Checked;
			ConfigurationData.ldapEncryption = checkBoxEncryption.Checked;

			// Writes every static just set, including those this dialog left unchanged.
			new ConfigurationData().WriteConfigFile();
		}

		private void buttonOK_Click(object sender, EventArgs e)
		{
			string error = ValidateFields();
			if (error != null)
			{
				// The dialog stays open until every field is right.
				MessageBox.Show(error, "Configuration", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			// The file is saved before the command is sent, so the service rereads the new
			// settings.
			SaveSettings();
			// Setting DialogResult closes the dialog when it was shown modally.
			this.DialogResult = DialogResult.OK;
			if (MainForm != null)
			{
				MainForm.UpdateMainForm();
			}
			// The service handles UpdateConfigData by rereading MCM.ini, rebuilding its mediation
			// tables and restarting its jobs.
			LogForm.SendCommand(ServiceCommand.UpdateConfigData, "Configuration");
		}
	}
}
