/*
 * Builds a fixed dialog in code with a value box, a drop-down of indexed cache columns and a
 * read-only result box. Each query opens a fresh ADCache with its own Syslog and no event log or
 * exchange data. It checks the static Initialized flag and fetches one record by the chosen column
 * and typed value, then turns the cache off. The result lists the four indexed columns first, in
 * the array's order, followed by every other non-empty column the record holds.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Galdevia.MCM.Shared;

namespace Galdevia.MCM.Console
{
	/// <summary>
	/// Tools > Active Directory Query: looks a user up in the service's AD cache
	/// </summary>
	public class ADQueryForm : Form
	{
		/// <summary>The indexed columns of the cache that ADCache.renew writes</summary>
		private static readonly string[] INDEXED_FIELDS = { "msRTCSIP-PrimaryUserAddress", "msRTCSIP-Line", "msRTCSIP-Line=tel:*;ext", "telephoneNumber" };

		internal TextBox textBoxValue;
		internal ComboBox comboBoxField;
		internal TextBox textBoxResult;

		public ADQueryForm()
		{
			this.textBoxValue = new TextBox();
			this.comboBoxField = new ComboBox();
			this.textBoxResult = new TextBox();
			Button buttonQuery = new Button();
			Button buttonClose = new Button();

			this.textBoxValue.Location = new Point(16, 16);
			this.textBoxValue.Size = new Size(200, 20);
			this.comboBoxField.DropDownStyle = ComboBoxStyle.DropDownList;
			// The list holds only INDEXED_FIELDS, so comboBoxField.Text is always one of them;
			// index 0 preselects the primary user address.
			this.comboBoxField.Items.AddRange(INDEXED_FIELDS);
			this.comboBoxField.SelectedIndex = 0;
			this.comboBoxField.Location = new Point(224, 16);
			this.comboBoxField.Size = new Size(200, 21);
			buttonQuery.Text = "Query";
			buttonQuery.Location = new Point(432, 15);
			buttonQuery.Click += new EventHandler(this.buttonQuery_Click);
			this.textBoxResult.Multiline = true;
			this.textBoxResult.ReadOnly = true;
			this.textBoxResult.ScrollBars = ScrollBars.Vertical;
			this.textBoxResult.Location = new Point(16, 48);
			this.textBoxResult.Size = new Size(491, 200);
			buttonClose.Text = "Close";
			buttonClose.DialogResult = DialogResult.Cancel;
			buttonClose.Location = new Point(432, 256);

			this.Controls.AddRange(new Control[] { this.textBoxValue, this.comboBoxField, buttonQuery, this.textBoxResult, buttonClose });
			// Enter runs a query and Esc closes the dialog.
			this.AcceptButton = buttonQuery;
			this.CancelButton = buttonClose;
			this.ClientSize = new Size(523, 288);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Active Directory Query";
		}

		private void buttonQuery_Click(object sender, EventArgs e)
		{
			Query();
		}

		/// <summary>
		/// Shows the record of the user whose indexed column holds the value, from ADCache.db
		/// </summary>
		public void Query()
		{
			// A new instance per query means each lookup loads the cache anew; null event log and
			// exchange data mean this instance reports only to its Syslog.
			ADCache adCache = new ADCache(new Syslog(), null, null);
			adCache.Initialize();
			// Initialized is static, so it reflects the Initialize call just made.
			if (!ADCache.Initialized)
			{
				textBoxResult.Text = "The Active Directory cache is not available.";
				return;
			}
			Hashtable record = adCache.getValues(comboBoxField.Text, textBoxValue.Text);
			// The cache is turned off as soon as the record is fetched, before any text is built.
			adCache.turnOff();
			if (record == null)
			{
				textBoxResult.Text = "No user was found.";
				return;
			}
			StringBuilder text = new StringBuilder();
			foreach (string field in INDEXED_FIELDS)
			{
				// A column the record lacks yields null, which StringBuilder appends as nothing,
				// so the line shows the name with an empty value.
				text.Append(field).Append(": ").Append(record[field]).Append("\r\n");
			}
			foreach (DictionaryEntry entry in record)
			{
				// The header's trailing separator makes an empty last column
				if (Array.IndexOf(INDEXED_FIELDS, entry.Key) == -1 && ((string)entry.Key).Length != 0)
				{
					text.Append(entry.Key).Append(": ").Append(entry.Value).Append("\r\n");
				}
			}
			textBoxResult.Text = text.ToString();
		}
	}
}
