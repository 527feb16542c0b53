/*
 * Shows the hourly traffic counts that the service records. The constructor lays out a read-only
 * grid and a status label and calls LoadTraffic. LoadTraffic reads Traffic.xml from beside the
 * programs into a DataTable, renames its columns for display and binds the table to the grid. If
 * the file is missing, only the status text changes and the grid stays unbound.
 */
using System.Data;
using System.Drawing;
using System.IO;
using Galdevia.MCM.Shared;
using System.Windows.Forms;

namespace Galdevia.MCM.Console
{
	/// <summary>
	/// Tools > Traffic Analyzer: the hourly rows that the service keeps in Traffic.xml
	/// </summary>
	public class TrafficAnalyser : Form
	{
		internal DataGridView dataGridViewTraffic;
		internal Label labelStatus;

		public TrafficAnalyser()
		{
			this.dataGridViewTraffic = new DataGridView();
			this.labelStatus = new Label();

			this.dataGridViewTraffic.Location = new Point(8, 8);
			this.dataGridViewTraffic.Size = new Size(560, 320);
			this.dataGridViewTraffic.ReadOnly = true;
			this.dataGridViewTraffic.AllowUserToAddRows = false;
			this.dataGridViewTraffic.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
			this.labelStatus.Location = new Point(8, 336);
			this.labelStatus.Size = new Size(560, 16);

			this.Controls.Add(this.dataGridViewTraffic);
			this.Controls.Add(this.labelStatus);
			this.ClientSize = new Size(576, 360);
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Traffic Analyzer";
			LoadTraffic();
		}

		/// <summary>
		/// Reads Traffic.xml, written with its schema, beside the running programs
		/// </summary>
		public void LoadTraffic()
		{
			string fileName = SharedUtils.FileBesidePrograms("Traffic.xml");
			if (!File.Exists(fileName))
			{
				labelStatus.Text = "No traffic has been recorded yet.";
				return;
			}
			DataTable hourData = new DataTable();
			// ReadXml takes the column names and types from the schema stored in the file, which
			// must supply DateTime, sipIncCount, sipOutCount, sipCTICount and sipAllCount for the
			// renames below.
			hourData.ReadXml(fileName);
			hourData.Columns["DateTime"].ColumnName = "Hour";
			hourData.Columns["sipIncCount"].ColumnName = "Incoming";
			hourData.Columns["sipOutCount"].ColumnName = "Outgoing";
			hourData.Columns["sipCTICount"].ColumnName = "CTI";
			hourData.Columns["sipAllCount"].ColumnName = "All";
			dataGridViewTraffic.DataSource = hourData;
			// One stored hour gives "1 hours recorded".
			labelStatus.Text = hourData.Rows.Count + " hours recorded";
		}
	}
}
