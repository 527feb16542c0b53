/*
 * Edits the log settings held in ConfigurationData's statics. The constructor reads the config
 * file and shows the level, size and DN filter. OK writes them back through SaveSettings and then
 * asks the MCM service to reload its configuration, and Clear Log asks the service to empty its
 * log. The level is kept as an index into SysLogLevelNames, which also fills the combo box, so an
 * index and its name match.
 */
using System;
using System.Drawing;
using System.ServiceProcess;
using System.Windows.Forms;
using Galdevia.MCM.Shared;

namespace Galdevia.MCM.Console
{
	/// <summary>
	/// Tools > Log Level: the [MCM Log] section of MCM.ini
	/// </summary>
	public class LogForm : Form
	{
		internal ComboBox comboBoxLevel;
		internal NumericUpDown numericUpDownSize;
		internal TextBox textBoxFilter;

		public LogForm()
		{
			InitializeComponent();

			ConfigurationData configurationData = new ConfigurationData();
			configurationData.ReadConfigFile();
			comboBoxLevel.Items.AddRange(ConfigurationData.SysLogLevelNames);
			// A stored level outside the array falls back to index 0, because setting an
			// out-of-range SelectedIndex would throw.
			comboBoxLevel.SelectedIndex = ConfigurationData.LogLevel >= 0 && ConfigurationData.LogLevel < ConfigurationData.SysLogLevelNames.Length ? ConfigurationData.LogLevel : 0;
			// NumericUpDown throws on values outside 1..1024, so the stored size is clamped first:
			// 0 shows as 1, and 5000 as 1024.
			numericUpDownSize.Value = Math.Max(numericUpDownSize.Minimum, Math.Min(numericUpDownSize.Maximum, ConfigurationData.LogSize));
			textBoxFilter.Text = ConfigurationData.dnFilter;
		}

		private void InitializeComponent()
		{
			this.comboBoxLevel = new ComboBox();
			this.numericUpDownSize = new NumericUpDown();
			this.textBoxFilter = new TextBox();
			Button buttonOK = new Button();
			Button buttonCancel = new Button();
			Button buttonClear = new Button();

			this.comboBoxLevel.DropDownStyle = ComboBoxStyle.DropDownList;
			this.comboBoxLevel.Location = new Point(120, 16);
			this.comboBoxLevel.Size = new Size(160, 21);
			this.numericUpDownSize.Location = new Point(120, 48);
			this.numericUpDownSize.Minimum = 1;
			this.numericUpDownSize.Maximum = 1024;
			this.textBoxFilter.Location = new Point(120, 80);
			this.textBoxFilter.Size = new Size(160, 20);

			buttonClear.Text = "Clear Log";
			buttonClear.Location = new Point(16, 120);
			buttonClear.Click += new EventHandler(this.buttonClear_Click);
			buttonOK.Text = "OK";
			buttonOK.DialogResult = DialogResult.OK;
			buttonOK.Location = new Point(124, 120);
			buttonOK.Click += new EventHandler(this.buttonOK_Click);
			buttonCancel.Text = "Cancel";
			buttonCancel.DialogResult = DialogResult.Cancel;
			buttonCancel.Location = new Point(205, 120);

			this.Controls.Add(NewLabel("Log level", 16));
			this.Controls.Add(NewLabel("Log size (MB)", 48));
			this.Controls.Add(NewLabel("DN filter", 80));
			this.Controls.AddRange(new Control[] { this.comboBoxLevel, this.numericUpDownSize, this.textBoxFilter, buttonClear, buttonOK, buttonCancel });
			this.AcceptButton = buttonOK;
			this.CancelButton = buttonCancel;
			this.ClientSize = new Size(296, 156);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Log Level";
		}

		private static Label NewLabel(string text, int y)
		{
			Label label = new Label();
			label.Text = text;
			label.Location = new Point(16, y + 3);
			label.Size = new Size(100, 16);
			return label;
		}

		/// <summary>
		/// Writes the chosen level, size and filter into MCM.ini
		/// </summary>
		public void SaveSettings()
		{
			ConfigurationData.LogLevel = comboBoxLevel.SelectedIndex;
			ConfigurationData.LogSize = (int)numericUpDownSize.Value;
			ConfigurationData.dnFilter = textBoxFilter.Text;
			new ConfigurationData().WriteConfigFile();
			MainForm.SelectedLoglevel = ConfigurationData.SysLogLevelNames[ConfigurationData.LogLevel];
		}

		private void buttonOK_Click(object sender, EventArgs e)
		{
			SaveSettings();
			// Saving comes first, so the file already holds the new values when the service
			// handles UpdateConfigData.
			SendCommand(ServiceCommand.UpdateConfigData, "Log Level");
		}

		private void buttonClear_Click(object sender, EventArgs e)
		{
			SendCommand(ServiceCommand.ClearLog, "Log Level");
		}

		/// <summary>
		/// Sends a custom command to the MCM service, or says that it does not answer
		/// </summary>
		internal static void SendCommand(int command, string caption)
		{
			try
			{
				ServiceController mcmServiceController = new ServiceController("MCM");
				mcmServiceController.ExecuteCommand(command);
			}
			catch (Exception)
			{
				MessageBox.Show("MCM service is not responding              ", caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
	}
}
