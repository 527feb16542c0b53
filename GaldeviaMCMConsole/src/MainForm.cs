/*
 * Shows a status window for the MCM Windows service and, when started with command-line switches,
 * edits its settings instead of showing any window. Main refuses a second running copy, then
 * either runs the GUI under AppContext or collects the switches into a dictionary, applies them to
 * the static ConfigurationData fields, writes the config file and offers to start or notify the
 * service. In the GUI, MainForm_Load reads the config, sets the topology banner and SIP server
 * rows, and calls screenRefresh, which timer1 repeats every 5 seconds on the UI thread. The
 * service and communications server tiles come from two ServiceControllers, the SIP tiles and the
 * call count from the shared ExchangeData object, and menu handlers start, stop or restart the
 * service, back up or restore the config file and open the other dialogs.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using System.ServiceProcess;
using System.IO;
using Galdevia.MCM.Shared;
using System.Reflection;
using System.Collections.Generic;
using System.Net;
namespace Galdevia.MCM.Console
{
	/// <summary>
	/// The main status window. It shows four tiles for the service, the communications server and
	/// the primary and secondary SIP servers, and holds the Actions, Tools and Help menus.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
        /// <summary>
        /// Shown by Main when "/h" appears or when any argument is not recognised. Each
        /// "&lt;what&gt;&lt;with&gt;" value is split by Main at the first "&gt;&lt;" into a text to
        /// replace and its replacement.
        /// </summary>
        private const string help = "Usage: MCMConsole.exe [/h] [/MedSrvHealthCheck:[true|false]] [/Remove100rel:[true|false]] [/VoIPChange:[<what><with>]] [/RCCChange:[<what><with>]]\r\n   /h       - show help\r\n   /MedSrvHealthCheck:\r\n      true  - enable Mediation server health checking process\r\n      false - disable Mediation server health checking process\r\n   /Remove100rel:\r\n      true  - delete 100rel from Supported header\r\n      false - do not delete 100rel from Supported header\r\n   /VoIPChange:\r\n      <what><with>  - what replace in FROM:<> SIP address with new value \r\n   /RCCChange:\r\n      <what><with>  - what replace in Calling Device ID with new value \r\n";
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem menuItem16;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// The white tile images: pictureBox1 sits at the top for the service, pictureBox2 and
        /// pictureBox3 hold the primary and secondary SIP server rows, and the communications
        /// server tile is pictureBox4, declared further down.
        /// </summary>
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.PictureBox pictureBox3;
        private System.Windows.Forms.MenuItem menuItem8;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.SaveFileDialog saveFileDialog1;
        /// <summary>
        /// A System.Timers.Timer whose SynchronizingObject is this form, so Elapsed is marshalled
        /// onto the UI thread and screenRefresh can change controls directly. It is enabled in
        /// InitializeComponent with a 5000 millisecond interval.
        /// </summary>
        private System.Timers.Timer timer1;
        /// <summary>
        /// Created at field initialisation rather than in InitializeComponent. MainForm_Load sets
        /// its delays and the fixed tile texts, and the topology code changes the SIP row texts.
        /// </summary>
        public System.Windows.Forms.ToolTip toolTip = new System.Windows.Forms.ToolTip();
        private System.Windows.Forms.MenuItem menuItem15;
        private System.Windows.Forms.MenuItem menuItem17;
        private System.Windows.Forms.MenuItem menuItem21;
        private System.Windows.Forms.Label labelMCM;
        private System.Windows.Forms.Label labelLCS;
        private System.Windows.Forms.Label labelPriNRS;
        private System.Windows.Forms.Label labelSecNRS;
        private System.Windows.Forms.MenuItem menuItemToolsConfig;
        private System.Windows.Forms.MenuItem menuItemHelpAbout;
        private System.Windows.Forms.MenuItem menuItemHelpTopics;
        private System.Windows.Forms.MenuItem menuItemActionsExit;
        private System.Windows.Forms.MenuItem menuItemToolsAD;
        private System.Windows.Forms.MenuItem menuItemToolsBackup;
        private System.Windows.Forms.MenuItem menuItemToolsRestore;
        private System.Windows.Forms.MenuItem menuItemToolsLog;
        private System.Windows.Forms.MenuItem menuItemActionsStart;
        private System.Windows.Forms.MenuItem menuItemActionsStop;
        private System.Windows.Forms.MenuItem menuItemActionsRestart;
        private System.Windows.Forms.MenuItem menuItemActions;
        private System.Windows.Forms.MenuItem menuItemTools;
        private System.Windows.Forms.MenuItem menuItemHelp;
        /// <summary>
        /// The large status banners. Their Image is swapped among the blue, red and gray images
        /// held by hidden picture boxes, and the phone-icon logic in screenRefresh tests colour by
        /// comparing these Image references.
        /// </summary>
        private System.Windows.Forms.Label labelStatusMCM;
        private System.Windows.Forms.Label labelStatusLCS;
        private System.Windows.Forms.Label labelStatusSecNRS;
        /// <summary>
        /// Each red square sits at the same position as a green label of the same row, for example
        /// both at (238, 76) for the service, so every status change sets one Visible and the other
        /// hidden to show a single colour.
        /// </summary>
        private System.Windows.Forms.PictureBox pictureBoxErrorMCM;
        private System.Windows.Forms.PictureBox pictureBoxErrorLCS;
        private System.Windows.Forms.PictureBox pictureBoxErrorPriNRS;
        private System.Windows.Forms.PictureBox pictureBoxErrorSecNRS;
        /// <summary>
        /// Read and written by other forms as the chosen log level.
        /// </summary>
        public static string SelectedLoglevel = Log.None;
        /// <summary>
        /// Bound to the service named "MCM" through SetServiceName. Status is cached by the
        /// controller, which is why every handler calls Refresh before reading it.
        /// </summary>
        private System.ServiceProcess.ServiceController mcmServiceController;
        /// <summary>
        /// Opens the active call count read from shared data; see menuItemCallsCount_Click.
        /// </summary>
        private System.Windows.Forms.MenuItem menuItemCallsCount;
        /// <summary>
        /// The primary SIP server banner. It plays the same role as labelStatusSecNRS for the
        /// secondary row.
        /// </summary>
        private System.Windows.Forms.Label priNRSStatusLabel;
        private System.Windows.Forms.PictureBox pictureBox4;
    
    /// <summary>
    /// Shared between refreshes and the call-count menu. It stays null while the shared data cannot
    /// be opened, and every user checks for that.
    /// </summary>
    public static ExchangeData exchangeData = null;
    private System.Windows.Forms.MenuItem menuItem1;
    /// <summary>
    /// Hidden in the designer together with the separator menuItem1 just above it, so the update
    /// check runs only if this item is made visible.
    /// </summary>
    private System.Windows.Forms.MenuItem menuItemToolsUpdate;
    /// <summary>
    /// Green squares for the four rows; each overlaps the red square of the same row.
    /// </summary>
    private System.Windows.Forms.Label mcmGreenLabel;
    private System.Windows.Forms.Label lcsGreenLabel;
    private System.Windows.Forms.Label priNrsGreenLabel;
    private System.Windows.Forms.Label secNrsGreenLabel;
    /// <summary>
    /// The blue, red and gray picture boxes are never shown and lie mostly left of the client area;
    /// they only hold the three banner images that the tiles copy by reference.
    /// </summary>
    private PictureBox pictureBoxBlue;
    private PictureBox pictureBoxRed;
    /// <summary>
    /// Drawn over the service tile; screenRefresh shows it only when the tiles required by the
    /// topology are all blue.
    /// </summary>
    private System.Windows.Forms.PictureBox pictureBoxPhone;
    private Label labelTopology;
    /// <summary>
    /// Bound to the service named "RtcSrv"; its status drives the communications server tile and
    /// gates the RUNNING state of the service tile.
    /// </summary>
    private ServiceController lcsServiceController;
    private PictureBox pictureBoxGray;
    /// <summary>
    /// The two status-strip labels show the topology name and whether the mediation server is
    /// enabled; both start as blank text and are filled by MainForm_Load and UpdateMainForm.
    /// </summary>
    private StatusStrip statusStrip1;
    private ToolStripStatusLabel toolStripStatusLabel1;
    private ToolStripStatusLabel toolStripStatusLabel2;
    /// <summary>
    /// Opens the traffic analyser dialog.
    /// </summary>
    private MenuItem mnuTraffic;


		/// <summary>
		/// Only builds the controls; reading the config and the first refresh happen in
		/// MainForm_Load.
		/// </summary>
		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only managed components are released when disposing. The base class handles the
			// rest.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}

			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Under Mono the service controller takes the name and then throws from Close, which it
		/// does not implement; the name stands all the same.
		/// </summary>
		private static void SetServiceName(ServiceController controller, string name)
		{
			// Only NotImplementedException is absorbed here; any other exception from setting the
			// name still propagates out of InitializeComponent.
			try
			{
				controller.ServiceName = name;
			}
			catch (NotImplementedException)
			{
			}
		}

		/// <summary>
		/// The MCM service's status; one that cannot be read matches no status, as a service
		/// that does not answer.
		/// </summary>
		private ServiceControllerStatus MCMServiceStatus
		{
			get
			{
				try
				{
					// Returns the cached status; screenRefresh refreshes mcmServiceController
					// before it reads this property.
					return mcmServiceController.Status;
				}
				catch (Exception)
				{
					// ServiceControllerStatus members start at 1 for Stopped, so 0 equals none of
					// them. In screenRefresh this makes the SIP tiles skip both the Running branch
					// and the stopped branch, leaving them as they were on the previous tick.
					return 0;
				}
			}
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.mainMenu1 = new System.Windows.Forms.MainMenu(this.components);
            this.menuItemActions = new System.Windows.Forms.MenuItem();
            this.menuItemActionsStart = new System.Windows.Forms.MenuItem();
            this.menuItemActionsStop = new System.Windows.Forms.MenuItem();
            this.menuItemActionsRestart = new System.Windows.Forms.MenuItem();
            this.menuItem8 = new System.Windows.Forms.MenuItem();
            this.menuItemActionsExit = new System.Windows.Forms.MenuItem();
            this.menuItemTools = new System.Windows.Forms.MenuItem();
            this.menuItemToolsConfig = new System.Windows.Forms.MenuItem();
            this.menuItem21 = new System.Windows.Forms.MenuItem();
            this.menuItemCallsCount = new System.Windows.Forms.MenuItem();
            this.menuItemToolsAD = new System.Windows.Forms.MenuItem();
            this.mnuTraffic = new System.Windows.Forms.MenuItem();
            this.menuItem15 = new System.Windows.Forms.MenuItem();
            this.menuItemToolsBackup = new System.Windows.Forms.MenuItem();
            this.menuItemToolsRestore = new System.Windows.Forms.MenuItem();
            this.menuItem17 = new System.Windows.Forms.MenuItem();
            this.menuItemToolsLog = new System.Windows.Forms.MenuItem();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuItemToolsUpdate = new System.Windows.Forms.MenuItem();
            this.menuItemHelp = new System.Windows.Forms.MenuItem();
            this.menuItemHelpTopics = new System.Windows.Forms.MenuItem();
            this.menuItem16 = new System.Windows.Forms.MenuItem();
            this.menuItemHelpAbout = new System.Windows.Forms.MenuItem();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.pictureBox3 = new System.Windows.Forms.PictureBox();
            this.labelStatusMCM = new System.Windows.Forms.Label();
            this.labelPriNRS = new System.Windows.Forms.Label();
            this.labelSecNRS = new System.Windows.Forms.Label();
            this.priNRSStatusLabel = new System.Windows.Forms.Label();
            this.labelStatusSecNRS = new System.Windows.Forms.Label();
            this.labelLCS = new System.Windows.Forms.Label();
            this.labelStatusLCS = new System.Windows.Forms.Label();
            this.pictureBoxErrorMCM = new System.Windows.Forms.PictureBox();
            this.pictureBoxErrorLCS = new System.Windows.Forms.PictureBox();
            this.pictureBoxErrorPriNRS = new System.Windows.Forms.PictureBox();
            this.pictureBoxErrorSecNRS = new System.Windows.Forms.PictureBox();
            this.mcmServiceController = new System.ServiceProcess.ServiceController();
            this.lcsServiceController = new System.ServiceProcess.ServiceController();
            this.timer1 = new System.Timers.Timer();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.labelMCM = new System.Windows.Forms.Label();
            this.pictureBox4 = new System.Windows.Forms.PictureBox();
            this.mcmGreenLabel = new System.Windows.Forms.Label();
            this.lcsGreenLabel = new System.Windows.Forms.Label();
            this.priNrsGreenLabel = new System.Windows.Forms.Label();
            this.secNrsGreenLabel = new System.Windows.Forms.Label();
            this.pictureBoxBlue = new System.Windows.Forms.PictureBox();
            this.pictureBoxRed = new System.Windows.Forms.PictureBox();
            this.pictureBoxPhone = new System.Windows.Forms.PictureBox();
            this.labelTopology = new System.Windows.Forms.Label();
            this.pictureBoxGray = new System.Windows.Forms.PictureBox();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabel2 = new System.Windows.Forms.ToolStripStatusLabel();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxErrorMCM)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxErrorLCS)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxErrorPriNRS)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxErrorSecNRS)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.timer1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBlue)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxRed)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxPhone)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxGray)).BeginInit();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItemActions,
            this.menuItemTools,
            this.menuItemHelp});
            // 
            // menuItemActions
            // 
            this.menuItemActions.Index = 0;
            this.menuItemActions.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItemActionsStart,
            this.menuItemActionsStop,
            this.menuItemActionsRestart,
            this.menuItem8,
            this.menuItemActionsExit});
            this.menuItemActions.Text = "Actions";
            this.menuItemActions.Click += new System.EventHandler(this.menuItemActions_Click);
            // 
            // menuItemActionsStart
            // 
            this.menuItemActionsStart.Index = 0;
            this.menuItemActionsStart.Text = "Start";
            this.menuItemActionsStart.Click += new System.EventHandler(this.menuItemActionsStart_Click);
            // 
            // menuItemActionsStop
            // 
            this.menuItemActionsStop.Enabled = false;
            this.menuItemActionsStop.Index = 1;
            this.menuItemActionsStop.Text = "Stop";
            this.menuItemActionsStop.Click += new System.EventHandler(this.menuItemActionsStop_Click);
            // 
            // menuItemActionsRestart
            // 
            this.menuItemActionsRestart.Enabled = false;
            this.menuItemActionsRestart.Index = 2;
            this.menuItemActionsRestart.Text = "Restart";
            this.menuItemActionsRestart.Click += new System.EventHandler(this.menuItemActionsRestart_Click);
            // 
            // menuItem8
            // 
            this.menuItem8.Index = 3;
            this.menuItem8.Text = "-";
            // 
            // menuItemActionsExit
            // 
            this.menuItemActionsExit.Index = 4;
            this.menuItemActionsExit.Text = "Exit";
            this.menuItemActionsExit.Click += new System.EventHandler(this.menuItemActionsExit_Click);
            // 
            // menuItemTools
            // 
            this.menuItemTools.Index = 1;
            this.menuItemTools.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItemToolsConfig,
            this.menuItem21,
            this.menuItemCallsCount,
            this.menuItemToolsAD,
            this.mnuTraffic,
            this.menuItem15,
            this.menuItemToolsBackup,
            this.menuItemToolsRestore,
            this.menuItem17,
            this.menuItemToolsLog,
            this.menuItem1,
            this.menuItemToolsUpdate});
            this.menuItemTools.Text = "Tools";
            this.menuItemTools.Click += new System.EventHandler(this.menuItemTools_Click);
            // 
            // menuItemToolsConfig
            // 
            this.menuItemToolsConfig.Index = 0;
            this.menuItemToolsConfig.Text = "Configuration";
            this.menuItemToolsConfig.Click += new System.EventHandler(this.menuItemToolsConfig_Click);
            // 
            // menuItem21
            // 
            this.menuItem21.Index = 1;
            this.menuItem21.Text = "-";
            // 
            // menuItemCallsCount
            // 
            this.menuItemCallsCount.Index = 2;
            this.menuItemCallsCount.Text = "Active Calls Count";
            this.menuItemCallsCount.Click += new System.EventHandler(this.menuItemCallsCount_Click);
            // 
            // menuItemToolsAD
            // 
            this.menuItemToolsAD.Index = 3;
            this.menuItemToolsAD.Text = "Active Directory Query";
            this.menuItemToolsAD.Click += new System.EventHandler(this.menuItemToolsAD_Click);
            // 
            // mnuTraffic
            // 
            this.mnuTraffic.Index = 4;
            this.mnuTraffic.Text = "Traffic Analyzer";
            this.mnuTraffic.Click += new System.EventHandler(this.mnuTraffic_Click);
            // 
            // menuItem15
            // 
            this.menuItem15.Index = 5;
            this.menuItem15.Text = "-";
            // 
            // menuItemToolsBackup
            // 
            this.menuItemToolsBackup.Index = 6;
            this.menuItemToolsBackup.Text = "Backup";
            this.menuItemToolsBackup.Click += new System.EventHandler(this.menuItemToolsBackup_Click);
            // 
            // menuItemToolsRestore
            // 
            this.menuItemToolsRestore.Index = 7;
            this.menuItemToolsRestore.Text = "Restore";
            this.menuItemToolsRestore.Click += new System.EventHandler(this.menuItemToolsRestore_Click);
            // 
            // menuItem17
            // 
            this.menuItem17.Index = 8;
            this.menuItem17.Text = "-";
            // 
            // menuItemToolsLog
            // 
            this.menuItemToolsLog.Index = 9;
            this.menuItemToolsLog.Text = "Log Level";
            this.menuItemToolsLog.Click += new System.EventHandler(this.menuItemToolsLog_Click);
            // 
            // menuItem1
            // 
            this.menuItem1.Index = 10;
            this.menuItem1.Text = "-";
            this.menuItem1.Visible = false;
            // 
            // menuItemToolsUpdate
            // 
            this.menuItemToolsUpdate.Index = 11;
            this.menuItemToolsUpdate.Text = "Check for Updates";
            this.menuItemToolsUpdate.Visible = false;
            this.menuItemToolsUpdate.Click += new System.EventHandler(this.menuItemToolsUpdate_Click);
            // 
            // menuItemHelp
            // 
            this.menuItemHelp.Index = 2;
            this.menuItemHelp.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItemHelpTopics,
            this.menuItem16,
            this.menuItemHelpAbout});
            this.menuItemHelp.Text = "Help";
            this.menuItemHelp.Click += new System.EventHandler(this.menuItemHelp_Click);
            // 
            // menuItemHelpTopics
            // 
            this.menuItemHelpTopics.Index = 0;
            this.menuItemHelpTopics.Text = "Help Topics";
            this.menuItemHelpTopics.Click += new System.EventHandler(this.menuItemHelpTopics_Click);
            // 
            // menuItem16
            // 
            this.menuItem16.Index = 1;
            this.menuItem16.Text = "-";
            // 
            // menuItemHelpAbout
            // 
            this.menuItemHelpAbout.Index = 2;
            this.menuItemHelpAbout.Text = "About MCM";
            this.menuItemHelpAbout.Click += new System.EventHandler(this.menuItemHelpAbout_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.White;
            this.pictureBox1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(56, 70);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(216, 72);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Click += new System.EventHandler(this.pictureBox1_Click);
            // 
            // pictureBox2
            // 
            this.pictureBox2.BackColor = System.Drawing.Color.White;
            this.pictureBox2.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pictureBox2.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
            this.pictureBox2.Location = new System.Drawing.Point(56, 310);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(216, 72);
            this.pictureBox2.TabIndex = 1;
            this.pictureBox2.TabStop = false;
            this.pictureBox2.Click += new System.EventHandler(this.pictureBox2_Click);
            // 
            // pictureBox3
            // 
            this.pictureBox3.BackColor = System.Drawing.Color.White;
            this.pictureBox3.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pictureBox3.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox3.Image")));
            this.pictureBox3.Location = new System.Drawing.Point(56, 430);
            this.pictureBox3.Name = "pictureBox3";
            this.pictureBox3.Size = new System.Drawing.Size(216, 72);
            this.pictureBox3.TabIndex = 2;
            this.pictureBox3.TabStop = false;
            this.pictureBox3.Click += new System.EventHandler(this.pictureBox3_Click);
            // 
            // labelStatusMCM
            // 
            this.labelStatusMCM.BackColor = System.Drawing.Color.Transparent;
            this.labelStatusMCM.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelStatusMCM.ForeColor = System.Drawing.Color.White;
            this.labelStatusMCM.Image = ((System.Drawing.Image)(resources.GetObject("labelStatusMCM.Image")));
            this.labelStatusMCM.Location = new System.Drawing.Point(278, 68);
            this.labelStatusMCM.Name = "labelStatusMCM";
            this.labelStatusMCM.Size = new System.Drawing.Size(408, 75);
            this.labelStatusMCM.TabIndex = 3;
            this.labelStatusMCM.Text = "UNKNOWN";
            this.labelStatusMCM.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelStatusMCM.Click += new System.EventHandler(this.labelStatusMCM_Click);
            // 
            // labelPriNRS
            // 
            this.labelPriNRS.BackColor = System.Drawing.Color.White;
            this.labelPriNRS.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.labelPriNRS.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelPriNRS.ForeColor = System.Drawing.Color.Black;
            this.labelPriNRS.Location = new System.Drawing.Point(123, 362);
            this.labelPriNRS.Name = "labelPriNRS";
            this.labelPriNRS.Size = new System.Drawing.Size(145, 16);
            this.labelPriNRS.TabIndex = 5;
            this.labelPriNRS.Text = "Primary SPS";
            this.labelPriNRS.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelPriNRS.Click += new System.EventHandler(this.labelPriNRS_Click);
            // 
            // labelSecNRS
            // 
            this.labelSecNRS.BackColor = System.Drawing.Color.White;
            this.labelSecNRS.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.labelSecNRS.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelSecNRS.ForeColor = System.Drawing.Color.Black;
            this.labelSecNRS.Location = new System.Drawing.Point(123, 482);
            this.labelSecNRS.Name = "labelSecNRS";
            this.labelSecNRS.Size = new System.Drawing.Size(145, 16);
            this.labelSecNRS.TabIndex = 6;
            this.labelSecNRS.Text = "Secondary SPS";
            this.labelSecNRS.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelSecNRS.Click += new System.EventHandler(this.labelSecNRS_Click);
            // 
            // priNRSStatusLabel
            // 
            this.priNRSStatusLabel.BackColor = System.Drawing.Color.Transparent;
            this.priNRSStatusLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.priNRSStatusLabel.ForeColor = System.Drawing.Color.White;
            this.priNRSStatusLabel.Image = ((System.Drawing.Image)(resources.GetObject("priNRSStatusLabel.Image")));
            this.priNRSStatusLabel.Location = new System.Drawing.Point(278, 308);
            this.priNRSStatusLabel.Name = "priNRSStatusLabel";
            this.priNRSStatusLabel.Size = new System.Drawing.Size(408, 75);
            this.priNRSStatusLabel.TabIndex = 7;
            this.priNRSStatusLabel.Text = "UNKNOWN";
            this.priNRSStatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.priNRSStatusLabel.Click += new System.EventHandler(this.labelStatusPriNRS_Click);
            // 
            // labelStatusSecNRS
            // 
            this.labelStatusSecNRS.BackColor = System.Drawing.Color.Transparent;
            this.labelStatusSecNRS.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelStatusSecNRS.ForeColor = System.Drawing.Color.White;
            this.labelStatusSecNRS.Image = ((System.Drawing.Image)(resources.GetObject("labelStatusSecNRS.Image")));
            this.labelStatusSecNRS.Location = new System.Drawing.Point(278, 428);
            this.labelStatusSecNRS.Name = "labelStatusSecNRS";
            this.labelStatusSecNRS.Size = new System.Drawing.Size(408, 75);
            this.labelStatusSecNRS.TabIndex = 8;
            this.labelStatusSecNRS.Text = "UNKNOWN";
            this.labelStatusSecNRS.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelStatusSecNRS.Click += new System.EventHandler(this.labelStatusSecNRS_Click);
            // 
            // labelLCS
            // 
            this.labelLCS.BackColor = System.Drawing.Color.White;
            this.labelLCS.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.labelLCS.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelLCS.ForeColor = System.Drawing.Color.Black;
            this.labelLCS.Location = new System.Drawing.Point(123, 242);
            this.labelLCS.Name = "labelLCS";
            this.labelLCS.Size = new System.Drawing.Size(145, 16);
            this.labelLCS.TabIndex = 10;
            this.labelLCS.Text = "OCS";
            this.labelLCS.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelLCS.Click += new System.EventHandler(this.labelLCS_Click);
            // 
            // labelStatusLCS
            // 
            this.labelStatusLCS.BackColor = System.Drawing.Color.Transparent;
            this.labelStatusLCS.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelStatusLCS.ForeColor = System.Drawing.Color.White;
            this.labelStatusLCS.Image = ((System.Drawing.Image)(resources.GetObject("labelStatusLCS.Image")));
            this.labelStatusLCS.Location = new System.Drawing.Point(278, 188);
            this.labelStatusLCS.Name = "labelStatusLCS";
            this.labelStatusLCS.Size = new System.Drawing.Size(408, 75);
            this.labelStatusLCS.TabIndex = 11;
            this.labelStatusLCS.Text = "UNKNOWN";
            this.labelStatusLCS.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelStatusLCS.Click += new System.EventHandler(this.labelStatusLCS_Click);
            // 
            // pictureBoxErrorMCM
            // 
            this.pictureBoxErrorMCM.BackColor = System.Drawing.Color.Red;
            this.pictureBoxErrorMCM.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBoxErrorMCM.Location = new System.Drawing.Point(238, 76);
            this.pictureBoxErrorMCM.Name = "pictureBoxErrorMCM";
            this.pictureBoxErrorMCM.Size = new System.Drawing.Size(30, 30);
            this.pictureBoxErrorMCM.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBoxErrorMCM.TabIndex = 12;
            this.pictureBoxErrorMCM.TabStop = false;
            this.pictureBoxErrorMCM.Click += new System.EventHandler(this.pictureBoxErrorMCM_Click);
            // 
            // pictureBoxErrorLCS
            // 
            this.pictureBoxErrorLCS.BackColor = System.Drawing.Color.Red;
            this.pictureBoxErrorLCS.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBoxErrorLCS.Location = new System.Drawing.Point(238, 196);
            this.pictureBoxErrorLCS.Name = "pictureBoxErrorLCS";
            this.pictureBoxErrorLCS.Size = new System.Drawing.Size(30, 30);
            this.pictureBoxErrorLCS.TabIndex = 13;
            this.pictureBoxErrorLCS.TabStop = false;
            // 
            // pictureBoxErrorPriNRS
            // 
            this.pictureBoxErrorPriNRS.BackColor = System.Drawing.Color.Red;
            this.pictureBoxErrorPriNRS.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBoxErrorPriNRS.Location = new System.Drawing.Point(238, 316);
            this.pictureBoxErrorPriNRS.Name = "pictureBoxErrorPriNRS";
            this.pictureBoxErrorPriNRS.Size = new System.Drawing.Size(30, 30);
            this.pictureBoxErrorPriNRS.TabIndex = 14;
            this.pictureBoxErrorPriNRS.TabStop = false;
            // 
            // pictureBoxErrorSecNRS
            // 
            this.pictureBoxErrorSecNRS.BackColor = System.Drawing.Color.Red;
            this.pictureBoxErrorSecNRS.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBoxErrorSecNRS.Location = new System.Drawing.Point(238, 437);
            this.pictureBoxErrorSecNRS.Name = "pictureBoxErrorSecNRS";
            this.pictureBoxErrorSecNRS.Size = new System.Drawing.Size(30, 30);
            this.pictureBoxErrorSecNRS.TabIndex = 15;
            this.pictureBoxErrorSecNRS.TabStop = false;
            this.pictureBoxErrorSecNRS.Click += new System.EventHandler(this.pictureBoxErrorSecNRS_Click);
            // 
            // mcmServiceController
            // 
            SetServiceName(this.mcmServiceController, "MCM");
            // 
            // lcsServiceController
            // 
            SetServiceName(this.lcsServiceController, "RtcSrv");
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 5000;
            this.timer1.SynchronizingObject = this;
            this.timer1.Elapsed += new System.Timers.ElapsedEventHandler(this.timer1_Elapsed);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.AddExtension = false;
            this.openFileDialog1.DefaultExt = "ini";
            this.openFileDialog1.FileName = "MCM.ini";
            this.openFileDialog1.RestoreDirectory = true;
            this.openFileDialog1.Title = "Restore Data";
            this.openFileDialog1.FileOk += new System.ComponentModel.CancelEventHandler(this.openFileDialog1_FileOk);
            // 
            // saveFileDialog1
            // 
            this.saveFileDialog1.AddExtension = false;
            this.saveFileDialog1.DefaultExt = "ini";
            this.saveFileDialog1.FileName = "MCM.ini";
            this.saveFileDialog1.RestoreDirectory = true;
            this.saveFileDialog1.Title = "Backup Data";
            // 
            // labelMCM
            // 
            this.labelMCM.BackColor = System.Drawing.Color.White;
            this.labelMCM.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.labelMCM.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelMCM.ForeColor = System.Drawing.Color.Black;
            this.labelMCM.Location = new System.Drawing.Point(123, 122);
            this.labelMCM.Name = "labelMCM";
            this.labelMCM.Size = new System.Drawing.Size(145, 16);
            this.labelMCM.TabIndex = 17;
            this.labelMCM.Text = "MCM";
            this.labelMCM.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelMCM.Click += new System.EventHandler(this.labelMCM_Click);
            // 
            // pictureBox4
            // 
            this.pictureBox4.BackColor = System.Drawing.Color.White;
            this.pictureBox4.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pictureBox4.ForeColor = System.Drawing.Color.White;
            this.pictureBox4.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox4.Image")));
            this.pictureBox4.Location = new System.Drawing.Point(56, 190);
            this.pictureBox4.Name = "pictureBox4";
            this.pictureBox4.Size = new System.Drawing.Size(216, 72);
            this.pictureBox4.TabIndex = 9;
            this.pictureBox4.TabStop = false;
            // 
            // mcmGreenLabel
            // 
            this.mcmGreenLabel.BackColor = System.Drawing.Color.LimeGreen;
            this.mcmGreenLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.mcmGreenLabel.Location = new System.Drawing.Point(238, 76);
            this.mcmGreenLabel.Name = "mcmGreenLabel";
            this.mcmGreenLabel.Size = new System.Drawing.Size(30, 30);
            this.mcmGreenLabel.TabIndex = 22;
            // 
            // lcsGreenLabel
            // 
            this.lcsGreenLabel.BackColor = System.Drawing.Color.LimeGreen;
            this.lcsGreenLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lcsGreenLabel.Location = new System.Drawing.Point(238, 196);
            this.lcsGreenLabel.Name = "lcsGreenLabel";
            this.lcsGreenLabel.Size = new System.Drawing.Size(30, 30);
            this.lcsGreenLabel.TabIndex = 23;
            // 
            // priNrsGreenLabel
            // 
            this.priNrsGreenLabel.BackColor = System.Drawing.Color.LimeGreen;
            this.priNrsGreenLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.priNrsGreenLabel.Location = new System.Drawing.Point(238, 316);
            this.priNrsGreenLabel.Name = "priNrsGreenLabel";
            this.priNrsGreenLabel.Size = new System.Drawing.Size(30, 30);
            this.priNrsGreenLabel.TabIndex = 24;
            // 
            // secNrsGreenLabel
            // 
            this.secNrsGreenLabel.BackColor = System.Drawing.Color.LimeGreen;
            this.secNrsGreenLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.secNrsGreenLabel.Location = new System.Drawing.Point(238, 437);
            this.secNrsGreenLabel.Name = "secNrsGreenLabel";
            this.secNrsGreenLabel.Size = new System.Drawing.Size(30, 30);
            this.secNrsGreenLabel.TabIndex = 25;
            // 
            // pictureBoxBlue
            // 
            this.pictureBoxBlue.Image = ((System.Drawing.Image)(resources.GetObject("pictureBoxBlue.Image")));
            this.pictureBoxBlue.Location = new System.Drawing.Point(-373, 10);
            this.pictureBoxBlue.Name = "pictureBoxBlue";
            this.pictureBoxBlue.Size = new System.Drawing.Size(417, 82);
            this.pictureBoxBlue.TabIndex = 26;
            this.pictureBoxBlue.TabStop = false;
            this.pictureBoxBlue.Visible = false;
            // 
            // pictureBoxRed
            // 
            this.pictureBoxRed.Image = ((System.Drawing.Image)(resources.GetObject("pictureBoxRed.Image")));
            this.pictureBoxRed.Location = new System.Drawing.Point(-377, 138);
            this.pictureBoxRed.Name = "pictureBoxRed";
            this.pictureBoxRed.Size = new System.Drawing.Size(427, 82);
            this.pictureBoxRed.TabIndex = 27;
            this.pictureBoxRed.TabStop = false;
            this.pictureBoxRed.Visible = false;
            // 
            // pictureBoxPhone
            // 
            this.pictureBoxPhone.BackColor = System.Drawing.Color.White;
            this.pictureBoxPhone.Image = ((System.Drawing.Image)(resources.GetObject("pictureBoxPhone.Image")));
            this.pictureBoxPhone.Location = new System.Drawing.Point(162, 72);
            this.pictureBoxPhone.Name = "pictureBoxPhone";
            this.pictureBoxPhone.Size = new System.Drawing.Size(67, 52);
            this.pictureBoxPhone.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxPhone.TabIndex = 28;
            this.pictureBoxPhone.TabStop = false;
            // 
            // labelTopology
            // 
            this.labelTopology.BackColor = System.Drawing.Color.Transparent;
            this.labelTopology.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTopology.ForeColor = System.Drawing.Color.White;
            this.labelTopology.Image = ((System.Drawing.Image)(resources.GetObject("labelTopology.Image")));
            this.labelTopology.Location = new System.Drawing.Point(22, 525);
            this.labelTopology.Name = "labelTopology";
            this.labelTopology.Size = new System.Drawing.Size(693, 59);
            this.labelTopology.TabIndex = 29;
            this.labelTopology.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pictureBoxGray
            // 
            this.pictureBoxGray.Image = ((System.Drawing.Image)(resources.GetObject("pictureBoxGray.Image")));
            this.pictureBoxGray.Location = new System.Drawing.Point(-367, 268);
            this.pictureBoxGray.Name = "pictureBoxGray";
            this.pictureBoxGray.Size = new System.Drawing.Size(416, 82);
            this.pictureBoxGray.TabIndex = 30;
            this.pictureBoxGray.TabStop = false;
            this.pictureBoxGray.Visible = false;
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1,
            this.toolStripStatusLabel2});
            this.statusStrip1.Location = new System.Drawing.Point(0, 577);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(750, 22);
            this.statusStrip1.TabIndex = 31;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.BackColor = System.Drawing.Color.Transparent;
            this.toolStripStatusLabel1.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.All;
            this.toolStripStatusLabel1.BorderStyle = System.Windows.Forms.Border3DStyle.Sunken;
            this.toolStripStatusLabel1.ForeColor = System.Drawing.Color.Black;
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(17, 17);
            this.toolStripStatusLabel1.Text = "  ";
            // 
            // toolStripStatusLabel2
            // 
            this.toolStripStatusLabel2.BackColor = System.Drawing.Color.Transparent;
            this.toolStripStatusLabel2.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.All;
            this.toolStripStatusLabel2.BorderStyle = System.Windows.Forms.Border3DStyle.Sunken;
            this.toolStripStatusLabel2.ForeColor = System.Drawing.Color.Black;
            this.toolStripStatusLabel2.Name = "toolStripStatusLabel2";
            this.toolStripStatusLabel2.Size = new System.Drawing.Size(17, 17);
            this.toolStripStatusLabel2.Text = "  ";
            // 
            // MainForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(6, 13);
            this.BackColor = System.Drawing.Color.DimGray;
            this.ClientSize = new System.Drawing.Size(750, 599);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.pictureBoxGray);
            this.Controls.Add(this.labelMCM);
            this.Controls.Add(this.labelTopology);
            this.Controls.Add(this.pictureBoxPhone);
            this.Controls.Add(this.labelStatusMCM);
            this.Controls.Add(this.pictureBoxRed);
            this.Controls.Add(this.pictureBoxBlue);
            this.Controls.Add(this.labelStatusLCS);
            this.Controls.Add(this.labelLCS);
            this.Controls.Add(this.labelStatusSecNRS);
            this.Controls.Add(this.priNRSStatusLabel);
            this.Controls.Add(this.labelSecNRS);
            this.Controls.Add(this.labelPriNRS);
            this.Controls.Add(this.mcmGreenLabel);
            this.Controls.Add(this.pictureBoxErrorMCM);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.lcsGreenLabel);
            this.Controls.Add(this.pictureBoxErrorLCS);
            this.Controls.Add(this.pictureBox4);
            this.Controls.Add(this.priNrsGreenLabel);
            this.Controls.Add(this.pictureBoxErrorPriNRS);
            this.Controls.Add(this.pictureBox2);
            this.Controls.Add(this.secNrsGreenLabel);
            this.Controls.Add(this.pictureBox3);
            this.Controls.Add(this.pictureBoxErrorSecNRS);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = System.Drawing.Color.White;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(768, 664);
            this.Menu = this.mainMenu1;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Multimedia Convergence Manager ";
            this.Load += new System.EventHandler(this.MainForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxErrorMCM)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxErrorLCS)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxErrorPriNRS)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxErrorSecNRS)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.timer1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBlue)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxRed)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxPhone)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxGray)).EndInit();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args) 
		{
            // Instances are matched by process name, so a second copy of this executable, even
            // launched from a different folder, is refused.
            Process thisProcess = Process.GetCurrentProcess();
            // The result holds every process with the same name, this one included.
            Process[] localByName = Process.GetProcessesByName(thisProcess.ProcessName);

            // The current process is included in the list, so more than one entry means another
            // instance exists.
            if (localByName.Length > 1)
            {
                // The box is modal, and the early return means this copy neither shows the GUI nor
                // applies any switch.
                System.Windows.Forms.MessageBox.Show(thisProcess.ProcessName + " is already running      ", thisProcess.ProcessName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                
                return;
            }

            // With no arguments the GUI runs. With arguments the program only edits settings and
            // never shows the main window.
            if (args.Length == 0)
            {
                // Application.Run with an application context rather than a form, so the message
                // loop ends when the context ends instead of when one window closes.
                System.Windows.Forms.Application.Run(new AppContext());
                return;
            }

            // Keys are fixed internal names, not the switch text, so the second loop dispatches on
            // them and each setting can be given at most once.
            Dictionary<string, object> argumentList = new Dictionary<string,object>();
            // Declared outside the loop but assigned at the start of every pass, so it never
            // carries over between arguments.
            bool showHelp;

            try
            {
                foreach(string arg in args)
                {
                    // Reset for each argument, so one unknown argument anywhere in the list shows
                    // help and aborts before any setting is written.
                    showHelp = false;

                    // Matching is exact and case-sensitive: "/H", "/?" or "/Remove100rel:TRUE"
                    // fall to the default branch and show help.
                    switch (arg)
                    {
                        case "/h": showHelp = true; break;
                        case "/MedSrvHealthCheck:true":
                            // Dictionary.Add throws ArgumentException when a key repeats, for
                            // example "/Remove100rel:true /Remove100rel:false". The catch below
                            // turns that into the duplicate-keys message.
                            argumentList.Add("enableMedHealthChecking", true);
                            break;
                        case "/MedSrvHealthCheck:false":
                            argumentList.Add("enableMedHealthChecking", false);
                            break;
                        case "/Remove100rel:true":
                            argumentList.Add("remove100rel", true);
                            break;
                        case "/Remove100rel:false":
                            argumentList.Add("remove100rel", false);
                            break;
                        default:
                            // Ordinal comparison keeps the prefix match independent of the current
                            // culture.
                            if (arg.StartsWith("/VoIPChange:", StringComparison.Ordinal))
                            {
                                // 12 is the length of "/VoIPChange:", so only the "<what><with>"
                                // part is stored.
                                argumentList.Add("VoIPChange", arg.Substring(12));
                            }
                            else if (arg.StartsWith("/RCCChange:", StringComparison.Ordinal))
                            {
                                // 11 is the length of "/RCCChange:".
                                argumentList.Add("RCCChange", arg.Substring(11));
                            }
                            else
                            {
                                // Any unmatched argument, including "/VoIPChange" without its
                                // colon, ends up here.
                                showHelp = true;
                            }
                            break;
                    }

                    // Help ends the program at the first bad argument; earlier arguments were only
                    // collected, so nothing has been written yet.
                    if (showHelp)
                    {
                        System.Windows.Forms.MessageBox.Show(help, "Help", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                        return;
                    }
                }
            }
            catch(System.ArgumentException)
            {
                // Only Dictionary.Add throws ArgumentException in this loop. "/VoIPChange:<a><b>
                // /VoIPChange:<c><d>" also lands here, because both store under the one VoIPChange
                // key.
                System.Windows.Forms.MessageBox.Show("Two duplicate keys in command line", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                return;
            }

            // The whole config file is read before the command-line values are applied, so
            // settings not named on the command line are written back unchanged.
            ConfigurationData cd = new ConfigurationData();
            // The settings live in static fields of ConfigurationData; this instance is used only
            // to read and later write the file.
            cd.ReadConfigFile();
            
            // i and s are scratch values reused by the VoIPChange and RCCChange cases.
            int i = 0;

            string s = "";

            try
            {
                // Each key touches a different setting, so the order in which the dictionary
                // yields them does not change the result.
                foreach (string key in argumentList.Keys)
                {
                    switch (key)
                    {
                        case "enableMedHealthChecking":
                            // The object stored for this key is a boxed bool added by the first
                            // loop, so the cast cannot fail.
                            ConfigurationData.enableMediationServerHealthChecking = (bool)argumentList["enableMedHealthChecking"];
                            break;
                        case "remove100rel":
                            ConfigurationData.remove100rel = (bool)argumentList["remove100rel"];
                            break;
                        case "VoIPChange":
                            // An empty value from "/VoIPChange:" makes the Substring below throw,
                            // because its length of 0 minus 2 is negative, and the catch reports
                            // "Invalid parameters".
                            s = (string)argumentList["VoIPChange"];
                            
                            // The value arrives as "<what><with>". Dropping the first and last
                            // character leaves "what><with", so for "/VoIPChange:<a><b>" the split
                            // at "><" gives what = "a" and with = "b".
                            s = s.Substring(1, s.Length - 2);
                            // Only the first "><" splits, so "<a><b><c>" gives what "a" and with
                            // "b><c". The outer characters are dropped without checking that they
                            // are "<" and ">".
                            i = s.IndexOf("><");

                            // A separator at index 0 means an empty "what", and -1 means there is
                            // no separator. Either way the pair is ignored silently rather than
                            // reported.
                            if (i > 0)
                            {
                                string what = s.Substring(0, i);
                                // An empty replacement is accepted: "<a><>" becomes "a><", the
                                // separator is at index 1, and "a" maps to an empty string.
                                string with = s.Substring(i + 2);

                                // An entry that already exists for the same text is overwritten,
                                // so a switch can change a replacement already stored in the file.
                                if (ConfigurationData.VoIP_ConfigTable.ContainsKey(what))
                                {
                                    ConfigurationData.VoIP_ConfigTable[what] = with;
                                }
                                else
                                {
                                    ConfigurationData.VoIP_ConfigTable.Add(what, with);
                                }
                            }
                            break;
                        case "RCCChange":
                            s = (string)argumentList["RCCChange"];

                            // Uses the same "<what><with>" format as VoIPChange. A value shorter
                            // than two characters makes Substring throw, which the catch below
                            // reports as "Invalid parameters".
                            s = s.Substring(1, s.Length - 2);
                            // Same rules as VoIPChange: only the first separator counts, and a
                            // separator at index 0 or none at all leaves the table unchanged.
                            i = s.IndexOf("><");

                            if (i > 0)
                            {
                                string what = s.Substring(0, i);
                                string with = s.Substring(i + 2);

                                // Existing RCC entries are overwritten; new ones are added.
                                if (ConfigurationData.RCC_ConfigTable.ContainsKey(what))
                                {
                                    ConfigurationData.RCC_ConfigTable[what] = with;
                                }
                                else
                                {
                                    ConfigurationData.RCC_ConfigTable.Add(what, with);
                                }
                            }
                            break;
                    }
                }
            }
            catch(Exception)
            {
                // Catches every exception from the apply loop, for example an out-of-range
                // Substring, and returns before WriteConfigFile, so the file stays as it was.
                System.Windows.Forms.MessageBox.Show("Invalid parameters", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                return;
            }

            // Reached only if every argument parsed and applied; any failure above returns before
            // the file is touched.
            cd.WriteConfigFile();

            try
            {
                // Main is static and has no form, so it builds its own controller for the "MCM"
                // service instead of using the form's.
                ServiceController mcmserCon = (new System.ServiceProcess.ServiceController("MCM"));
                

                // A service that is neither Stopped nor Running, such as StartPending or Paused,
                // gets no prompt and no command, and the program ends with the file already
                // written.
                if (mcmserCon.Status == ServiceControllerStatus.Stopped)
                {
                    if (System.Windows.Forms.MessageBox.Show("MCM Service is stopped. Do you want to start MCM service now?\r\nMCM service must be restarted for your changes to take effect.",
                        "MCM", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                    {
                        // Start returns once the request is sent; the wait below is what ties the
                        // following command to a running service.
                        mcmserCon.Start();
                        // Waits at most 5 seconds. If the service is not Running by then,
                        // WaitForStatus throws, and the catch below shows "not responding" without
                        // sending the custom command.
                        mcmserCon.WaitForStatus(ServiceControllerStatus.Running, new System.TimeSpan(0, 0, 5));
                        // Custom command 128 is sent to the service right after it starts, the
                        // same command sent after a settings restore.
                        mcmserCon.ExecuteCommand(ServiceCommand.UpdateConfigData);
                    }
                }
                else
                {
                    // Running is checked on a second Status read, which may differ from the first
                    // if the service changes state in between.
                    if (mcmserCon.Status == ServiceControllerStatus.Running)
                    {
                        if (System.Windows.Forms.MessageBox.Show("MCM Service is running. Do you want to restart MCM service now?\r\nMCM service must be restarted for your changes to take effect.",
                                                                    "MCM", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                        {
                            // On a running service no Stop/Start is issued; only custom command
                            // 128 is sent.
                            mcmserCon.ExecuteCommand(ServiceCommand.UpdateConfigData);
                        }
                    }
                }

            }
            catch (Exception)
            {
                // Also shown when no "MCM" service exists, because reading Status then throws.
                System.Windows.Forms.MessageBox.Show("MCM service is not responding              ", "Configuration", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            }
        }

        private void MainForm_Load(object sender, System.EventArgs e)
        {
            // Runs once, when the form is first loaded; InitializeComponent has already run, and
            // timer1 was enabled there.
            string proVer;
            try
            {
                
                // Only major.minor is appended to the window title, for example "2.1" from version
                // 2.1.0.5.
                proVer = Assembly.GetExecutingAssembly().GetName().Version.ToString(2);
            }
            catch(ArgumentException)
            {
                // The title then stays without a version.
                proVer = String.Empty;
            }

            // The designer title ends with a space, so version 2.1 gives "Multimedia Convergence
            // Manager 2.1".
            this.Text += proVer;

            // 50 * 100 milliseconds keeps a tooltip up for 5 seconds.
            toolTip.AutoPopDelay = 50 * 100;
            // Tooltips appear 100 ms after hover and reappear as quickly when moving between
            // controls.
            toolTip.InitialDelay = 100;
            toolTip.ReshowDelay = 100;
            // Shows tooltips even while the form is not the active window.
            toolTip.ShowAlways = true;

            // Only the service and communications server tips are fixed; the SIP row tips depend
            // on the topology and are set below.
            toolTip.SetToolTip(this.pictureBox1, "Multimedia Convergence Manager");
            toolTip.SetToolTip(this.labelMCM, "Multimedia Convergence Manager");
            toolTip.SetToolTip(this.pictureBox4, "Office Communications Server");
            toolTip.SetToolTip(this.labelLCS, "Office Communications Server");

            ConfigurationData readConfig = new ConfigurationData();
            // Fills the static settings that screenRefresh and UpdateMainForm read later without
            // reading the file again.
            readConfig.ReadConfigFile();

            // csType 0, 1 and 2 map to the 1000, 2100 and 2000 modes in that order, so the number
            // is not the model in sorted order.
            if (ConfigurationData.csType == 0)
            {
                labelTopology.Text = "Communication Server 1000 Mode";
            }
            else
            {
                if (ConfigurationData.csType == 1)
                {
                    labelTopology.Text = "Communication Server 2100 Mode";
                }
                else
                {
                    if (ConfigurationData.csType == 2)
                    {
                        labelTopology.Text = "Communication Server 2000 Mode";
                    }
                    else
                    {
                        // A csType other than 0, 1 or 2 leaves the topology banner empty.
                        labelTopology.Text = "";
                    }
                }
            }

            // The topology flags are tried SRS first, then SPS, then Direct. If none is set, the
            // status strip keeps its blank text and the SIP rows keep their designer look.
            if (ConfigurationData.enableSRS)
            {
                toolStripStatusLabel1.Text = "SRS Topology    ";
                if (ConfigurationData.enableMediationServer)
                {
                    toolStripStatusLabel2.Text = "Mediation Server: Enabled   ";
                }
                else
                {
                    toolStripStatusLabel2.Text = "Mediation Server: Disabled   ";
                }
                labelPriNRS.Text = "PRIMARY SRS";
                labelSecNRS.Text = "SECONDARY SRS";

                toolTip.SetToolTip(this.pictureBox2, "Primary SIP Redirect Server");
                toolTip.SetToolTip(this.labelPriNRS, "Primary SIP Redirect Server");
                toolTip.SetToolTip(this.pictureBox3, "Secondary SIP Redirect Server");
                toolTip.SetToolTip(this.labelSecNRS, "Secondary SIP Redirect Server");

                if (ConfigurationData.primaryNRS == null || ConfigurationData.primaryNRS == "" ||ConfigurationData.primaryNRS == "0.0.0.0")
                {
                    priNRSStatusLabel.Image = pictureBoxGray.Image;
                    priNRSStatusLabel.Text = "NOT CONFIGURED";
                    pictureBoxErrorPriNRS.Visible = false;
                    priNrsGreenLabel.Visible = false;
                }

                if (ConfigurationData.secondaryNRS == null || ConfigurationData.secondaryNRS == "" || ConfigurationData.secondaryNRS == "0.0.0.0")
                {
                    labelStatusSecNRS.Image = pictureBoxGray.Image;
                    labelStatusSecNRS.Text = "NOT CONFIGURED";
                    pictureBoxErrorSecNRS.Visible = false;
                    secNrsGreenLabel.Visible = false;
                }
            }
            else
            {
                // Reached only when SRS is off; the SPS branch differs from SRS only in texts and
                // tooltips.
                if (ConfigurationData.enableSPS)
                {
                    toolStripStatusLabel1.Text = "SPS Topology    ";
                    if (ConfigurationData.enableMediationServer)
                    {
                        toolStripStatusLabel2.Text = "Mediation Server: Enabled   ";
                    }
                    else
                    {
                        toolStripStatusLabel2.Text = "Mediation Server: Disabled   ";
                    }
                    labelPriNRS.Text = "PRIMARY SPS";
                    labelSecNRS.Text = "SECONDARY SPS";

                    toolTip.SetToolTip(this.pictureBox2, "Primary SIP Proxy Server");
                    toolTip.SetToolTip(this.labelPriNRS, "Primary SIP Proxy Server");
                    toolTip.SetToolTip(this.pictureBox3, "Secondary SIP Proxy Server");
                    toolTip.SetToolTip(this.labelSecNRS, "Secondary SIP Proxy Server");

                    if (ConfigurationData.primaryNRS == null || ConfigurationData.primaryNRS == "" || ConfigurationData.primaryNRS == "0.0.0.0")
                    {
                        priNRSStatusLabel.Image = pictureBoxGray.Image;
                        priNRSStatusLabel.Text = "NOT CONFIGURED";
                        pictureBoxErrorPriNRS.Visible = false;
                        priNrsGreenLabel.Visible = false;
                    }

                    if (ConfigurationData.secondaryNRS == null || ConfigurationData.secondaryNRS == "" || ConfigurationData.secondaryNRS == "0.0.0.0")
                    {
                        labelStatusSecNRS.Image = pictureBoxGray.Image;
                        labelStatusSecNRS.Text = "NOT CONFIGURED";
                        pictureBoxErrorSecNRS.Visible = false;
                        secNrsGreenLabel.Visible = false;
                    }
                }
                else
                {
                    // Direct is considered only when neither SRS nor SPS is set.
                    if (ConfigurationData.enableDirect)
                    {
                        toolStripStatusLabel1.Text = "Direct Topology    ";
                        if (ConfigurationData.enableMediationServer)
                        {
                            toolStripStatusLabel2.Text = "Mediation Server: Enabled   ";
                        }
                        else
                        {
                            toolStripStatusLabel2.Text = "Mediation Server: Disabled   ";
                        }

                        // In Direct topology both SIP server rows are hidden completely, not
                        // greyed out.
                        priNRSStatusLabel.Visible = false;
                        pictureBoxErrorPriNRS.Visible = false;
                        priNrsGreenLabel.Visible = false;
                        pictureBox2.Visible = false;
                        labelPriNRS.Visible = false;


                        labelStatusSecNRS.Visible = false;
                        pictureBoxErrorSecNRS.Visible = false;
                        secNrsGreenLabel.Visible = false;
                        pictureBox3.Visible = false;
                        labelSecNRS.Visible = false;
                    }
                }
            }

            // The "UNSUPPORTED" text set here is later compared by screenRefresh to keep Start
            // disabled.
            labelLCS.Text = SharedUtils.getLCSVersion();
            // The comparison depends on the exact text returned by SharedUtils.getLCSVersion.
            if (labelLCS.Text == "UNSUPPORTED")
            {
                menuItemActionsStart.Enabled = false;
            }

            // Paints the initial state at once instead of waiting the 5 seconds for the first
            // timer tick.
            screenRefresh();
        }

        private void menuItemActionsExit_Click(object sender, System.EventArgs e)
        {
            // Closing this form ends its refresh; what happens to the process then depends on
            // AppContext.
            this.Close();
        }

        private void menuItemHelpTopics_Click(object sender, System.EventArgs e)
        {
            // The help file is named without a folder.
            System.Windows.Forms.Help.ShowHelp(this, "MCMHelp.chm");
        }

        private void menuItemHelpAbout_Click(object sender, System.EventArgs e)
        {
            HelpAboutForm helpAboutForm = new HelpAboutForm();
            // Modal; the main window accepts no input until About is closed.
            helpAboutForm.ShowDialog();
        }

        /// <summary>
        /// Shows PENDING at once, starts the service only if it is Stopped, then sets the tiles
        /// from both services' states. Any state other than Stopped leaves PENDING on the tile
        /// until the next timer refresh repaints it.
        /// </summary>
        private void menuItemActionsStart_Click(object sender, System.EventArgs e)
        {	
            try
            {
                labelStatusMCM.Image = pictureBoxRed.Image;
                labelStatusMCM.Text = "PENDING";
                mcmGreenLabel.Visible = false;
                pictureBoxErrorMCM.Visible = true;
                // Repaints before the blocking start so PENDING is visible while the UI thread
                // waits.
                this.Refresh();

                // Both controllers are refreshed because the outcome below depends on the
                // communications server as well.
                mcmServiceController.Refresh();
                lcsServiceController.Refresh();


                if (mcmServiceController.Status == ServiceControllerStatus.Stopped)
                {
                    mcmServiceController.Start();
                    // Start waits at most 5 seconds. A TimeoutException is caught below with its
                    // own message and leaves the tiles at PENDING.
                    mcmServiceController.WaitForStatus(ServiceControllerStatus.Running, new System.TimeSpan(0, 0, 5));
                    // The service tile turns blue only when both services run; the SIP tiles are
                    // then set to wait for shared data.
                    if (mcmServiceController.Status == ServiceControllerStatus.Running && lcsServiceController.Status == ServiceControllerStatus.Running)
                    {
                        menuItemActionsStart.Enabled = false;
                        menuItemActionsStop.Enabled = true;
                        menuItemActionsRestart.Enabled = true;

                        pictureBoxErrorMCM.Visible = false;
                        mcmGreenLabel.Visible = true;

                        labelStatusMCM.Image = pictureBoxBlue.Image;
                        labelStatusMCM.Text = "RUNNING";

                        // With SRS or SPS, each configured SIP row shows CHECKING until
                        // screenRefresh reads its status; unset rows are left as they are.
                        if (ConfigurationData.enableSRS || ConfigurationData.enableSPS)
                        {
                            if (ConfigurationData.primaryNRS != null
                                    && ConfigurationData.primaryNRS != ""
                                    && ConfigurationData.primaryNRS != "0.0.0.0")
                            {
                                priNRSStatusLabel.Image = pictureBoxRed.Image;
                                priNRSStatusLabel.Text = "CHECKING...";
                                priNrsGreenLabel.Visible = false;
                                pictureBoxErrorPriNRS.Visible = true;
                            }

                            if (ConfigurationData.secondaryNRS != null
                                && ConfigurationData.secondaryNRS != ""
                                && ConfigurationData.secondaryNRS != "0.0.0.0")
                            {
                                labelStatusSecNRS.Text = "CHECKING...";
                            }
                        }
                        else
                        {
                            // Without SIP servers nothing else is needed, so the phone icon shows
                            // at once.
                            pictureBoxPhone.Visible = true;
                        }

                    }
                    else
                    {
                       
                        // The service runs but the communications server is stopped: Stop and
                        // Restart become usable while the tile stays red PENDING. Any other
                        // communications server state leaves the tiles unchanged here.
                        if (mcmServiceController.Status == ServiceControllerStatus.Running && lcsServiceController.Status == ServiceControllerStatus.Stopped)
                        {
                            menuItemActionsStart.Enabled = false;
                            menuItemActionsStop.Enabled = true;
                            menuItemActionsRestart.Enabled = true;

                            mcmGreenLabel.Visible = false;
                            pictureBoxErrorMCM.Visible = true;

                            labelStatusMCM.Image = pictureBoxRed.Image;
                            pictureBoxPhone.Visible = false;
                            labelStatusMCM.Text = "PENDING";
                        }
                    }
                }
            }
            catch(System.ServiceProcess.TimeoutException)
            {
                // The menus and the PENDING tile are left as they were; the next timer tick
                // repaints them from the real status.
                System.Windows.Forms.MessageBox.Show("The MCM Service has not been started yet. Please check the MCM Service event log", "MCM Service starting", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            }
            catch (Exception ex)
            {
                // For any other failure, such as a missing service or refused access, Start stays
                // enabled so the user can try again.
                menuItemActionsStart.Enabled = true;
                menuItemActionsStop.Enabled = false;
                mcmGreenLabel.Visible = false;
                pictureBoxErrorMCM.Visible = true;
                labelStatusMCM.Image = pictureBoxRed.Image;
                labelStatusMCM.Text = "NOT RESPONDING";
                System.Windows.Forms.MessageBox.Show("MCM Service can not be started." +
                        "\n\nError message: \n" + ex.Message +
                        "\n\nBase exception: \n" + ex.GetBaseException().Message, "MCM Service starting", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
             
            }

        }

        /// <summary>
        /// Stops the service and waits for it, then marks it STOPPED and resets the SIP rows
        /// through UpdateMainForm; an already stopped or stopping service is left alone.
        /// </summary>
        private void menuItemActionsStop_Click(object sender, System.EventArgs e)
        {
            try
            {
                mcmServiceController.Refresh();
                // Stop is skipped when the service is already stopped or stopping. WaitForStatus
                // here has no timeout and blocks the UI thread until the service stops.
                if (mcmServiceController.Status != ServiceControllerStatus.Stopped && mcmServiceController.Status != ServiceControllerStatus.StopPending)
                {
                    mcmServiceController.Stop();
                    mcmServiceController.WaitForStatus(ServiceControllerStatus.Stopped);
                    // Rechecks the refreshed status before changing the menus.
                    if (mcmServiceController.Status == ServiceControllerStatus.Stopped)
                    {
                        menuItemActionsStart.Enabled = true;
                        menuItemActionsStop.Enabled = false;
                        menuItemActionsRestart.Enabled = false;

                        mcmGreenLabel.Visible = false;
                        pictureBoxErrorMCM.Visible = true;

                        labelStatusMCM.Image = pictureBoxRed.Image;
                        pictureBoxPhone.Visible = false;
                        labelStatusMCM.Text = "STOPPED";
                        // Re-applies the topology layout after a stop, because the SIP tiles
                        // otherwise keep their last live status.
                        UpdateMainForm();
                    }
                }
            }
            catch (Exception)
            {
                // On failure the tile shows NOT RESPONDING and the SIP rows are still reset.
                menuItemActionsStart.Enabled = true;
                menuItemActionsStop.Enabled = false;
                mcmGreenLabel.Visible = false;
                pictureBoxErrorMCM.Visible = true;
                labelStatusMCM.Image = pictureBoxRed.Image;
                labelStatusMCM.Text = "NOT RESPONDING";
				UpdateMainForm();
            }
        }

        /// <summary>
        /// This and the other empty handlers are subscribed in InitializeComponent, so removing one
        /// also needs its "+=" line there removed or the form no longer compiles.
        /// </summary>
        private void labelStatusMCM_Click(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Replaces the config file with a chosen file, reloads the settings and then tells the
        /// running service to reload them.
        /// </summary>
        private void menuItemToolsRestore_Click(object sender, System.EventArgs e)
        {
            bool restoreError = false;
            // Offers .ini files first, with all files as the second choice.
            openFileDialog1.Filter = "ini files (*.ini)|*.ini|All files (*.*)|*.*";
            // RestoreDirectory is set in the designer, so the process's working directory is put
            // back after the dialog; the update check's relative "Download" folder depends on it.
            openFileDialog1.InitialDirectory = "C:\\";
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // The config file sits beside the running programs.
                    // Overwrites the live config file with no copy of the old one kept.
                    File.Copy(openFileDialog1.FileName, SharedUtils.FileBesidePrograms("MCM.ini"), true);
                    // Reloading updates the static settings that screenRefresh reads on its next
                    // tick; the topology banner and SIP layout are rebuilt only by UpdateMainForm.
                    ConfigurationData restoreconfig = new ConfigurationData();
                    restoreconfig.ReadConfigFile();
                    // Despite its name, this flag is set only after a successful copy and reload.
                    // It gates the notification to the service below.
                    restoreError = true;
                    System.Windows.Forms.MessageBox.Show("Data Restore Completed!            ", "Data Restore", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
                catch (Exception)
                {
                    System.Windows.Forms.MessageBox.Show("Data Restore Failed!            ", "Data Restore", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }

                // Only a successful copy and reload notify the service; a failed restore sends
                // nothing.
                if (restoreError)
                {
                    try
                    {
                        // Sends custom command 128 to the service after the restored file has been
                        // copied and read.
                        mcmServiceController.ExecuteCommand(ServiceCommand.UpdateConfigData);
                    }
                    catch (Exception)
                    {
                        // The restored file is already in place, so only the service notification
                        // failed.
                        System.Windows.Forms.MessageBox.Show("MCM service is not responding              ", "Configuration", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    }
                }
            }
        }

        private void menuItemToolsLog_Click(object sender, System.EventArgs e)
        {
            // Modal; the chosen level is kept in SelectedLoglevel.
            LogForm logform = new LogForm();
            logform.ShowDialog();
        }

        /// <summary>
        /// Opens the configuration form without giving it this form, unlike
        /// menuItemToolsConfig_Click.
        /// </summary>
        private void menuItem10_Click(object sender, System.EventArgs e)
        {
            ConfigurationForm ConfigurationForm = new ConfigurationForm();
            ConfigurationForm.ShowDialog();
        }
        private void pictureBox3_Click(object sender, System.EventArgs e)
        {

        }
        private void labelStatusPriNRS_Click(object sender, System.EventArgs e)
        {
        }


        private void menuItemToolsAD_Click(object sender, System.EventArgs e)
        {
            ADQueryForm adQueryForm = new ADQueryForm();
            adQueryForm.ShowDialog();
        }

        private void pictureBox1_Click(object sender, System.EventArgs e)
        {

        }

        private void pictureBox2_Click(object sender, System.EventArgs e)
        {

        }

        private void labelStatusSecNRS_Click(object sender, System.EventArgs e)
        {

        }

        private void pictureBoxErrorMCM_Click(object sender, System.EventArgs e)
        {

        }

        /// <summary>
        /// Stops and then starts the service, repainting between steps so STOPPED and PENDING can
        /// be seen; a service already stopped or stopping is not touched, which leaves Start as the
        /// way to bring it up.
        /// </summary>
        private void menuItemActionsRestart_Click(object sender, System.EventArgs e)
        {
            try
            {
                mcmServiceController.Refresh();
                // Same guard as Stop.
                if (mcmServiceController.Status != ServiceControllerStatus.Stopped && mcmServiceController.Status != ServiceControllerStatus.StopPending)
                {
                    labelStatusMCM.Image = pictureBoxRed.Image;
                    pictureBoxPhone.Visible = false;
                    labelStatusMCM.Text = "RESTARTING";
                    menuItemActionsStart.Enabled = true;
                    menuItemActionsStop.Enabled = false;
                    menuItemActionsRestart.Enabled = false;

                    mcmGreenLabel.Visible = false;
                    pictureBoxErrorMCM.Visible = true;
                    // Forces a repaint now, because the waits below keep the UI thread from
                    // painting.
                    this.Refresh();
                    // Short pauses around Stop and Start let the repainted status show. Both waits
                    // block the UI thread. The Running wait ends after 5 seconds, as Start's does,
                    // and a service that does not come up then shows NOT RESPONDING below.
                    System.Threading.Thread.Sleep(1000); 
                    mcmServiceController.Stop();
                    // No timeout here, so a service that never stops keeps the window frozen.
                    mcmServiceController.WaitForStatus(ServiceControllerStatus.Stopped);
                    if (mcmServiceController.Status == ServiceControllerStatus.Stopped)
                    {
                        labelStatusMCM.Image = pictureBoxRed.Image;
                        pictureBoxPhone.Visible = false;
                        labelStatusMCM.Text = "STOPPED";
                        menuItemActionsStart.Enabled = true;
                        menuItemActionsStop.Enabled = false;
                        menuItemActionsRestart.Enabled = false;

                        mcmGreenLabel.Visible = false;
                        pictureBoxErrorMCM.Visible = true;
                    }
                    // Shows STOPPED before the start begins.
                    this.Refresh();
                    System.Threading.Thread.Sleep(1000); 
                    mcmServiceController.Start();
                    labelStatusMCM.Text = "PENDING";
                    mcmServiceController.WaitForStatus(ServiceControllerStatus.Running, new System.TimeSpan(0, 0, 5));
                    // Only a Running service sets the tiles back to blue; reaching here after the
                    // 5 second wait means it is running.
                    if (mcmServiceController.Status == ServiceControllerStatus.Running)
                    {
                        menuItemActionsStart.Enabled = false;
                        menuItemActionsStop.Enabled = true;
                        menuItemActionsRestart.Enabled = true;

                        pictureBoxErrorMCM.Visible = false;
                        mcmGreenLabel.Visible = true;

                        labelStatusMCM.Image = pictureBoxBlue.Image;
                        labelStatusMCM.Text = "RUNNING";
                    }
                }
            }
            catch (Exception)
            {
                // Restart is disabled too, and the next timer tick sets the menus again from the
                // real status.
                menuItemActionsStart.Enabled = true;
                menuItemActionsStop.Enabled = false;
                menuItemActionsRestart.Enabled = false;
                mcmGreenLabel.Visible = false;
                pictureBoxErrorMCM.Visible = true;
                labelStatusMCM.Image = pictureBoxRed.Image;
                labelStatusMCM.Text = "NOT RESPONDING";
            }
        }

        private void timer1_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // With SynchronizingObject set, this runs on the UI thread, so screenRefresh runs on
            // the same thread as the menu handlers.
            screenRefresh();
        }

        /// <summary>
        /// Called once on load and then every 5 seconds by timer1. It updates the service,
        /// communications server and SIP server tiles in that order, then decides whether the phone
        /// icon shows.
        /// </summary>
        private void screenRefresh()
        {
            // The shared-data object is created lazily and creation is retried on every tick until
            // it succeeds. Failures are swallowed so the timer keeps running.
            if (exchangeData == null)
            {
                try
                {
                    // Each failed attempt leaves exchangeData null and is tried again on the next
                    // tick.
                    exchangeData = new ExchangeData(true, null);
                }
                catch (Exception)
                {
                    exchangeData = null;
                }
            }

            if (exchangeData != null)
            {
                // Called before any getValue in this method.
                exchangeData.Refresh();
            }

            try
            {
                // Both controllers are refreshed here; the communications server block below reads
                // lcsServiceController without refreshing again. If this first Refresh throws, the
                // second is skipped and that block uses the previous status.
                mcmServiceController.Refresh();
                lcsServiceController.Refresh();

                // StartPending is shown as STOPPED too, so a service that is still starting reads
                // as stopped until it reaches Running.
                if (mcmServiceController.Status == ServiceControllerStatus.Stopped || mcmServiceController.Status == ServiceControllerStatus.StopPending || mcmServiceController.Status == ServiceControllerStatus.StartPending)
                {
                    // The Start item is never enabled while the communications server label reads
                    // "UNSUPPORTED". This check is repeated in every branch that re-enables Start.
                    if (labelLCS.Text == "UNSUPPORTED")
                    {
                        menuItemActionsStart.Enabled = false;
                    }
                    else
                    {
                        menuItemActionsStart.Enabled = true;
                    }
                    menuItemActionsStop.Enabled = false;
                    mcmGreenLabel.Visible = false;
                    pictureBoxErrorMCM.Visible = true;
                    labelStatusMCM.Image = pictureBoxRed.Image;
                    pictureBoxPhone.Visible = false;
                    labelStatusMCM.Text = "STOPPED";
                }
                else
                {
                    // Running enables Stop and Restart, and the tile then depends on the
                    // communications server and on shared data.
                    if (mcmServiceController.Status == ServiceControllerStatus.Running)
                    {
                        menuItemActionsStart.Enabled = false;
                        menuItemActionsStop.Enabled = true;
                        menuItemActionsRestart.Enabled = true;

                        // The communications server is stopped or stopping, so the service tile
                        // shows red PENDING however the service itself is doing.
                        if (lcsServiceController.Status == ServiceControllerStatus.Stopped || lcsServiceController.Status == ServiceControllerStatus.StopPending)
                        {
                            labelStatusMCM.Image = pictureBoxRed.Image;
                            pictureBoxPhone.Visible = false;
                            labelStatusMCM.Text = "PENDING";
                            
                            mcmGreenLabel.Visible = false;
                            pictureBoxErrorMCM.Visible = true;
                        }
                        else
                        {
                            // Only when both services run does the service tile take its text from
                            // shared value 5, or RUNNING while the shared data cannot be opened. Any
                            // text other than "PENDING" is treated as healthy and painted blue.
                            labelStatusMCM.Text = exchangeData != null ? exchangeData.getValue(ExchangeData.mcmConnectStatus) : "RUNNING";
                            // For example, shared value "PENDING" gives a red tile, while
                            // "RUNNING" or any other text gives a blue one with that text.
                            if (labelStatusMCM.Text == "PENDING")
                            {
                                labelStatusMCM.Image = pictureBoxRed.Image;
                                mcmGreenLabel.Visible = false;
                                pictureBoxErrorMCM.Visible = true;
                            }
                            else
                            {
                                labelStatusMCM.Image = pictureBoxBlue.Image;

                                pictureBoxErrorMCM.Visible = false;
                                mcmGreenLabel.Visible = true;
                            }
                        }
                    }
                    else
                    {
                        // The states left after the checks above are Paused, PausePending and
                        // ContinuePending, all shown as NOT RESPONDING.
                        if (labelLCS.Text == "UNSUPPORTED")
                        {
                            menuItemActionsStart.Enabled = false;
                        }
                        else
                        {
                            menuItemActionsStart.Enabled = true;
                        }
                        menuItemActionsStop.Enabled = false;
                        menuItemActionsRestart.Enabled = false;
                        mcmGreenLabel.Visible = false;
                        pictureBoxErrorMCM.Visible = true;
                        labelStatusMCM.Image = pictureBoxRed.Image;
                        labelStatusMCM.Text = "NOT RESPONDING";
                    }
                }
            }
            catch (Exception)
            {
                // Reached for instance when the service does not exist, because Refresh or Status
                // then throws.
                if (labelLCS.Text == "UNSUPPORTED")
                {
                    menuItemActionsStart.Enabled = false;
                }
                else
                {
                    menuItemActionsStart.Enabled = true;
                }
                menuItemActionsStop.Enabled = false;
                menuItemActionsRestart.Enabled = false;
                mcmGreenLabel.Visible = false;
                pictureBoxErrorMCM.Visible = true;
                labelStatusMCM.Image = pictureBoxRed.Image;
                labelStatusMCM.Text = "NOT RESPONDING";
            }

            try
            {
                // The phone icon is hidden here as well, because a stopped communications server
                // rules it out.
                if (lcsServiceController.Status == ServiceControllerStatus.Stopped ||
                     lcsServiceController.Status == ServiceControllerStatus.StopPending)
                {
                    lcsGreenLabel.Visible = false;
                    pictureBoxErrorLCS.Visible = true;
                    labelStatusLCS.Image = pictureBoxRed.Image;
                    pictureBoxPhone.Visible = false;
                    labelStatusLCS.Text = "STOPPED";
                }
                else
                {
                    // Running is the only state painted blue.
                    if (lcsServiceController.Status == ServiceControllerStatus.Running)
                    {
                        pictureBoxErrorLCS.Visible = false;
                        lcsGreenLabel.Visible = true;
                        labelStatusLCS.Image = pictureBoxBlue.Image;
                        labelStatusLCS.Text = "RUNNING";
                    }
                    else
                    {
                        // StartPending, Paused, PausePending and ContinuePending are all shown as
                        // NOT RESPONDING.
                        lcsGreenLabel.Visible = false;
                        pictureBoxErrorLCS.Visible = true;
                        labelStatusLCS.Image = pictureBoxRed.Image;
                        labelStatusLCS.Text = "NOT RESPONDING";
                    }
                }
            }
            catch (Exception)
            {
                // Reached for example when no "RtcSrv" service exists.
                lcsGreenLabel.Visible = false;
                pictureBoxErrorLCS.Visible = true;
                labelStatusLCS.Image = pictureBoxRed.Image;
                labelStatusLCS.Text = "NOT RESPONDING";
            }

            // The SIP server tiles query shared data only while the service runs and the topology
            // is not Direct. Errors here are swallowed so one bad read does not stop the refresh.
            if (MCMServiceStatus == ServiceControllerStatus.Running && !ConfigurationData.enableDirect)
            {
                try
                {
                    // A row without an address is gray whatever shared data says.
                    if (ConfigurationData.primaryNRS == null
                                    || ConfigurationData.primaryNRS == ""
                                    || ConfigurationData.primaryNRS == "0.0.0.0")
                    {
                        priNRSStatusLabel.Image = pictureBoxGray.Image;
                        priNRSStatusLabel.Text = "NOT CONFIGURED";
                        pictureBoxErrorPriNRS.Visible = false;
                        priNrsGreenLabel.Visible = false;
                    }
                    else
                    {
                        // Shared value 0 is the primary server status and value 1 the secondary.
                        // An empty string is shown as UNKNOWN.
                        string priStatus = exchangeData.getValue(ExchangeData.primaryNrsStatus);
                        // "NOT RESPONDING" and "UNKNOWN" are shown as received, in red.
                        if (priStatus == "NOT RESPONDING" || priStatus == "UNKNOWN")
                        {
                            priNRSStatusLabel.Image = pictureBoxRed.Image;
                            priNRSStatusLabel.Text = priStatus;
                            priNrsGreenLabel.Visible = false;
                            pictureBoxErrorPriNRS.Visible = true;
                        }
                        else
                        {
                            if (priStatus == "")
                            {
                                priNRSStatusLabel.Image = pictureBoxRed.Image;
                                priNRSStatusLabel.Text = "UNKNOWN";
                                priNrsGreenLabel.Visible = false;
                                pictureBoxErrorPriNRS.Visible = true;
                            }
                            else
                            {
                                // The service itself may report the server as not configured; the
                                // row is then gray even though an address is set.
                                if (priStatus == "NOT CONFIGURED")
                                {
                                    priNRSStatusLabel.Image = pictureBoxGray.Image;
                                    priNRSStatusLabel.Text = "NOT CONFIGURED";
                                    pictureBoxErrorPriNRS.Visible = false;
                                    priNrsGreenLabel.Visible = false;
                                }
                                else
                                {
                                    // Any other text, for example a status word written by the
                                    // service, is shown as received on a blue tile.
                                    priNRSStatusLabel.Image = pictureBoxBlue.Image;
                                    priNRSStatusLabel.Text = priStatus;
                                    pictureBoxErrorPriNRS.Visible = false;
                                    priNrsGreenLabel.Visible = true;
                                }
                            }
                        }
                    }

                    // The secondary row follows the same rules as the primary row above.
                    if (ConfigurationData.secondaryNRS == null
                                    || ConfigurationData.secondaryNRS == ""
                                    || ConfigurationData.secondaryNRS == "0.0.0.0")
                    {
                        labelStatusSecNRS.Image = pictureBoxGray.Image;
                        labelStatusSecNRS.Text = "NOT CONFIGURED";
                        pictureBoxErrorSecNRS.Visible = false;
                        secNrsGreenLabel.Visible = false;
                    }
                    else
                    {
                        // Read only when a secondary address is set.
                        string secStatus = exchangeData.getValue(ExchangeData.secondaryNrsStatus);

                        if (secStatus == "NOT RESPONDING" || secStatus == "UNKNOWN")
                        {
                            labelStatusSecNRS.Image = pictureBoxRed.Image;
                            labelStatusSecNRS.Text = secStatus;
                            secNrsGreenLabel.Visible = false;
                            pictureBoxErrorSecNRS.Visible = true;
                        }
                        else
                        {
                            if (secStatus == "")
                            {
                                labelStatusSecNRS.Image = pictureBoxRed.Image;
                                labelStatusSecNRS.Text = "UNKNOWN";
                                secNrsGreenLabel.Visible = false;
                                pictureBoxErrorSecNRS.Visible = true;
                            }
                            else
                            {
                                if (secStatus == "NOT CONFIGURED")
                                {
                                    labelStatusSecNRS.Image = pictureBoxGray.Image;
                                    labelStatusSecNRS.Text = "NOT CONFIGURED";
                                    pictureBoxErrorSecNRS.Visible = false;
                                    secNrsGreenLabel.Visible = false;
                                }
                                else
                                {
                                    labelStatusSecNRS.Image = pictureBoxBlue.Image;
                                    labelStatusSecNRS.Text = secStatus;
                                    pictureBoxErrorSecNRS.Visible = false;
                                    secNrsGreenLabel.Visible = true;
                                }
                            }
                        }
                    }

                    // Repaints once after both rows are set.
                    this.Refresh();

                }
                catch (Exception)
                {
                }
            }
            else
            {
                // Reads the status again, through the property that returns 0 on failure.
                ServiceControllerStatus mcmStatus = MCMServiceStatus;
                // In other states, such as Paused or the 0 from a failed read, the SIP rows keep
                // their previous look.
                if (mcmStatus == ServiceControllerStatus.Stopped || mcmStatus == ServiceControllerStatus.StopPending || mcmStatus == ServiceControllerStatus.StartPending)
                {
                    // In Direct topology the SIP rows are hidden, so they are not changed.
                    if (!ConfigurationData.enableDirect)
                    {
                        if (ConfigurationData.primaryNRS == null
                            || ConfigurationData.primaryNRS == ""
                            || ConfigurationData.primaryNRS == "0.0.0.0")
                        {
                            priNRSStatusLabel.Image = pictureBoxGray.Image;
                            priNRSStatusLabel.Text = "NOT CONFIGURED";
                            pictureBoxErrorPriNRS.Visible = false;
                            priNrsGreenLabel.Visible = false;
                        }
                        else
                        {
                            // A configured server cannot be checked while the service is down, so
                            // it shows red UNKNOWN.
                            priNRSStatusLabel.Image = pictureBoxRed.Image;
                            priNRSStatusLabel.Text = "UNKNOWN";
                            priNrsGreenLabel.Visible = false;
                            pictureBoxErrorPriNRS.Visible = true;
                        }
                        if (ConfigurationData.secondaryNRS == null || ConfigurationData.secondaryNRS == "" || ConfigurationData.secondaryNRS == "0.0.0.0")
                        {
                            labelStatusSecNRS.Image = pictureBoxGray.Image;
                            labelStatusSecNRS.Text = "NOT CONFIGURED";
                            pictureBoxErrorSecNRS.Visible = false;
                            secNrsGreenLabel.Visible = false;
                        }
                        else
                        {
                            labelStatusSecNRS.Image = pictureBoxRed.Image;
                            labelStatusSecNRS.Text = "UNKNOWN";
                            secNrsGreenLabel.Visible = false;
                            pictureBoxErrorSecNRS.Visible = true;
                        }
                    }
                }
            }

            // The phone icon needs both the service and communications server tiles blue, plus at
            // least one SIP server tile blue. Blue is detected by image identity, so the tiles
            // must keep sharing pictureBoxBlue.Image for this to work.
            if (ConfigurationData.enableSPS || ConfigurationData.enableSRS)
            {
                // Example: blue service and communications server tiles with a gray primary and a
                // blue secondary show the phone; if both SIP tiles are red or gray it stays
                // hidden.
                if (labelStatusMCM.Image == pictureBoxBlue.Image &&
                      labelStatusLCS.Image == pictureBoxBlue.Image)
                {
                    if ((priNRSStatusLabel.Image == pictureBoxBlue.Image) ||
                            (labelStatusSecNRS.Image == pictureBoxBlue.Image))
                    {
                        pictureBoxPhone.Visible = true;
                    }
                    else
                    {
                        pictureBoxPhone.Visible = false;
                    }
                }
                else
                {
                    pictureBoxPhone.Visible = false;
                }
            }

            // In Direct topology there are no SIP servers, so only the first two tiles count
            // toward the phone icon.
            if (ConfigurationData.enableDirect)
            {
                if (labelStatusMCM.Image == pictureBoxBlue.Image &&
                      labelStatusLCS.Image == pictureBoxBlue.Image)
                {
                    pictureBoxPhone.Visible = true;
                }
                else
                {
                    pictureBoxPhone.Visible = false;
                }
            }
        }
        /// <summary>
        /// Copies the live config file to a file the user chooses.
        /// </summary>
        private void menuItemToolsBackup_Click(object sender, System.EventArgs e)
        {
            // Starts in C:\; the designer already proposes the file name "MCM.ini".
            saveFileDialog1.InitialDirectory = "C:\\";
            saveFileDialog1.Filter = "ini files (*.ini)|*.ini";
            // Only the .ini filter is offered, unlike the restore dialog.
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // Copies the config file that sits beside the running programs. The chosen
                    // target file is overwritten if it exists.
                    System.IO.File.Copy(SharedUtils.FileBesidePrograms("MCM.ini"), saveFileDialog1.FileName, true);
                    System.Windows.Forms.MessageBox.Show("Data Backup Completed!            ", "Data BackUp", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
                catch (Exception)
                {
                    // Nothing is partly written on the config file itself, since it is only read
                    // here.
                    System.Windows.Forms.MessageBox.Show("Data Backup failed!            ", "Data BackUp", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
        }

        private void openFileDialog1_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {

        }

        private void menuItemToolsConfig_Click(object sender, System.EventArgs e)
        {
            ConfigurationForm ConfigurationForm = new ConfigurationForm();
            // Gives the configuration dialog a reference to this form before it opens modally.
            ConfigurationForm.MainForm = this;
            ConfigurationForm.ShowDialog();
        }

        /// <summary>
        /// Rebuilds the topology and SIP server tiles from the static configuration. It is public
        /// so the configuration form can call it after settings change. At most one topology branch
        /// applies, with SRS checked before SPS and SPS before Direct.
        /// </summary>
        public void UpdateMainForm()
        {
            // Hides the phone icon; the next screenRefresh decides it again from the tiles.
            pictureBoxPhone.Visible = false;

            // Same csType mapping as MainForm_Load.
            if (ConfigurationData.csType == 0)
            {
                labelTopology.Text = "Communication Server 1000 Mode";
            }
            else
            {
                if (ConfigurationData.csType == 1)
                {
                    labelTopology.Text = "Communication Server 2100 Mode";
                }
                else
                {
                    if (ConfigurationData.csType == 2)
                    {
                        labelTopology.Text = "Communication Server 2000 Mode";
                    }
                    else
                    {
                        labelTopology.Text = "";
                    }
                }
            }

            // Unlike MainForm_Load, each branch also turns the SIP rows visible or hidden again,
            // so switching between Direct and a server topology works in both directions.
            if (ConfigurationData.enableSRS)
            {
                toolStripStatusLabel1.Text = "SRS Topology    ";
                if (ConfigurationData.enableMediationServer)
                {
                    toolStripStatusLabel2.Text = "Mediation Server: Enabled   ";
                }
                else
                {
                    toolStripStatusLabel2.Text = "Mediation Server: Disabled   ";
                }

                // Rows hidden by an earlier Direct layout are shown again; the indicator squares
                // are set below for each address.
                priNRSStatusLabel.Visible = true;
                pictureBox2.Visible = true;
                labelPriNRS.Visible = true;

                labelStatusSecNRS.Visible = true;
                pictureBox3.Visible = true;
                labelSecNRS.Visible = true;

                labelPriNRS.Text = "PRIMARY SRS";
                labelSecNRS.Text = "SECONDARY SRS";
                // Only the picture boxes get new tooltips here; MainForm_Load also sets them on
                // the row labels.
                toolTip.SetToolTip(this.pictureBox2, "Primary SIP Redirect Server");
                toolTip.SetToolTip(this.pictureBox3, "Secondary SIP Redirect Server");

                if (ConfigurationData.primaryNRS == null || ConfigurationData.primaryNRS == "" || ConfigurationData.primaryNRS == "0.0.0.0")
                {
                    priNRSStatusLabel.Image = pictureBoxGray.Image;
                    priNRSStatusLabel.Text = "NOT CONFIGURED";
                    pictureBoxErrorPriNRS.Visible = false;
                    priNrsGreenLabel.Visible = false;
                }
                else
                {
                    // A configured server is reset to red UNKNOWN until the next refresh reads
                    // shared data.
                    priNRSStatusLabel.Text = "UNKNOWN";
                    priNRSStatusLabel.Image = pictureBoxRed.Image;

                    priNrsGreenLabel.Visible = false;
                    pictureBoxErrorPriNRS.Visible = true;
                }

                if (ConfigurationData.secondaryNRS == null || ConfigurationData.secondaryNRS == "" || ConfigurationData.secondaryNRS == "0.0.0.0")
                {
                    labelStatusSecNRS.Image = pictureBoxGray.Image;
                    labelStatusSecNRS.Text = "NOT CONFIGURED";
                    pictureBoxErrorSecNRS.Visible = false;
                    secNrsGreenLabel.Visible = false;
                }
                else
                {
                    labelStatusSecNRS.Image = pictureBoxRed.Image;
                    labelStatusSecNRS.Text = "UNKNOWN";

                    secNrsGreenLabel.Visible = false;
                    pictureBoxErrorSecNRS.Visible = true;

                }
                // Returning here keeps the SPS and Direct branches from running after SRS.
                return;
            }


            if (ConfigurationData.enableSPS)
            {
                toolStripStatusLabel1.Text = "SPS Topology    ";
                if (ConfigurationData.enableMediationServer)
                {
                    toolStripStatusLabel2.Text = "Mediation Server: Enabled   ";
                }
                else
                {
                    toolStripStatusLabel2.Text = "Mediation Server: Disabled   ";
                }

                priNRSStatusLabel.Visible = true;
                // The indicators are made visible here and then reset just below, depending on
                // whether each server address is set.
                pictureBoxErrorPriNRS.Visible = true;
                // For example, with only the primary address set, the primary row ends red UNKNOWN
                // and the secondary row gray NOT CONFIGURED.
                priNrsGreenLabel.Visible = true;
                pictureBox2.Visible = true;
                labelPriNRS.Visible = true;

                labelStatusSecNRS.Visible = true;
                pictureBoxErrorSecNRS.Visible = true;
                secNrsGreenLabel.Visible = true;
                pictureBox3.Visible = true;
                labelSecNRS.Visible = true;

                labelPriNRS.Text = "PRIMARY SPS";
                labelSecNRS.Text = "SECONDARY SPS";

                toolTip.SetToolTip(this.pictureBox2, "Primary SIP Proxy Server");
                toolTip.SetToolTip(this.pictureBox3, "Secondary SIP Proxy Server");

                if (ConfigurationData.primaryNRS == null || ConfigurationData.primaryNRS == "" || ConfigurationData.primaryNRS == "0.0.0.0")
                {
                    priNRSStatusLabel.Image = pictureBoxGray.Image;
                    priNRSStatusLabel.Text = "NOT CONFIGURED";
                    pictureBoxErrorPriNRS.Visible = false;
                    priNrsGreenLabel.Visible = false;
                }
                else
                {
                    priNRSStatusLabel.Image = pictureBoxRed.Image;
                    priNRSStatusLabel.Text = "UNKNOWN";

                    priNrsGreenLabel.Visible = false;
                    pictureBoxErrorPriNRS.Visible = true;
                }

                if (ConfigurationData.secondaryNRS == null || ConfigurationData.secondaryNRS == "" || ConfigurationData.secondaryNRS == "0.0.0.0")
                {
                    labelStatusSecNRS.Image = pictureBoxGray.Image;
                    labelStatusSecNRS.Text = "NOT CONFIGURED";
                    pictureBoxErrorSecNRS.Visible = false;
                    secNrsGreenLabel.Visible = false;
                }
                else
                {
                    labelStatusSecNRS.Image = pictureBoxRed.Image;
                    labelStatusSecNRS.Text = "UNKNOWN";

                    secNrsGreenLabel.Visible = false;
                    pictureBoxErrorSecNRS.Visible = true;
                }
                return;
            }


            // If no topology flag is set at all, only the banner and the phone icon change.
            if (ConfigurationData.enableDirect)
            {
                toolStripStatusLabel1.Text = "Direct Topology    ";
                if (ConfigurationData.enableMediationServer)
                {
                    toolStripStatusLabel2.Text = "Mediation Server: Enabled   ";
                }
                else
                {
                    toolStripStatusLabel2.Text = "Mediation Server: Disabled   ";
                }


                // Hides all five controls of each SIP row, the same set MainForm_Load hides.
                priNRSStatusLabel.Visible = false;
                pictureBoxErrorPriNRS.Visible = false;
                priNrsGreenLabel.Visible = false;
                pictureBox2.Visible = false;
                labelPriNRS.Visible = false;


                labelStatusSecNRS.Visible = false;
                pictureBoxErrorSecNRS.Visible = false;
                secNrsGreenLabel.Visible = false;
                pictureBox3.Visible = false;
                labelSecNRS.Visible = false;
                return;
            }
        }

        private void labelMCM_Click(object sender, System.EventArgs e)
        {
        }

        private void labelLCS_Click(object sender, System.EventArgs e)
        {
        }

        private void labelPriNRS_Click(object sender, System.EventArgs e)
        {
        }

        private void labelSecNRS_Click(object sender, System.EventArgs e)
        {
        }

     

        private void menuItemActions_Click(object sender, EventArgs e)
        {

        }

        private void menuItemTools_Click(object sender, EventArgs e)
        {

        }

        private void menuItemHelp_Click(object sender, EventArgs e)
        {

        }

        private void labelStatusLCS_Click(object sender, EventArgs e)
        {

        }

        private void pictureBoxErrorSecNRS_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Sends the call-count command; a failure shows the not-responding box, and the count box
        /// follows either way.
        /// </summary>
        private void menuItem1_Click(object sender, EventArgs e)
        {
            try
            {
                mcmServiceController.ExecuteCommand(ServiceCommand.GetActiveCallsCount);
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("MCM service is not responding              ", "Count", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }

            // The count shown here is always "0", whatever the command returns.
            string cnt = "0";

            System.Windows.Forms.MessageBox.Show("Active Calls Count = " + cnt + "   ");
        }

        /// <summary>
        /// Opens the shared data if needed, asks the service to publish the active call count, then
        /// reads and shows it.
        /// </summary>
        private void menuItemCallsCount_Click(object sender, EventArgs e)
        {
            try
            {
                // The same lazy creation as in screenRefresh, so this menu works before the first
                // tick has opened the shared data.
                if (exchangeData == null)
                {
                    try
                    {
                        exchangeData = new ExchangeData(true, null);
                    }
                    catch (Exception)
                    {
                        exchangeData = null;
                    }
                }

                // Custom command 129 is sent first. The short sleep gives the service time before
                // shared value 2 is read as the call count.
                mcmServiceController.ExecuteCommand(ServiceCommand.GetActiveCallsCount);
                // Blocks the UI thread for 100 ms.
                System.Threading.Thread.Sleep(100);
                // Shown as "0" when the shared data could not be opened.
                string cnt = "0";

                if (exchangeData != null)
                {
                    exchangeData.Refresh();
                    // Shared value 2 holds the count as text and is shown as received.
                    cnt = exchangeData.getValue(ExchangeData.activeCallsCount);
                }
                System.Windows.Forms.MessageBox.Show("Active Calls Count = " + cnt + "   ", "Count");
            }
            catch (Exception)
            {
                // Reached for example when the service is stopped, because sending a command then
                // throws.
                System.Windows.Forms.MessageBox.Show("MCM service is not responding              ", "Count", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Compares the installed MCM assembly version with package names at a fixed location and
        /// offers to download a newer package.
        /// </summary>
        private void menuItemToolsUpdate_Click(object sender, EventArgs e)
        {
           
            try
            {
                // Loads the assembly by its simple name "MCM".
                System.Reflection.Assembly mcm_assy = System.Reflection.Assembly.Load("MCM");
                int versionStart = mcm_assy.FullName.IndexOf("Version=");
                int versionPartLength = mcm_assy.FullName.Substring(versionStart).IndexOf(",");
                string mcmVersion = mcm_assy.FullName.Substring(versionStart + 8, versionPartLength - 8);
                string packageLocation = "\\\\fileserver.example\\MCM_Engineering\\releases\\";

                string[] mcmVersionChunks = mcmVersion.Split('.');
                if (mcmVersionChunks.Length == 4)
                {
                    string mcmversionMajor = mcmVersionChunks[0];
                    string mcmversionMinor = mcmVersionChunks[1];
                    if (mcmversionMinor.Length == 1) { mcmversionMinor = "0" + mcmversionMinor; }
                    string mcmversionGlobal = mcmVersionChunks[2];
                    if (mcmversionGlobal.Length == 1) { mcmversionGlobal = "0" + mcmversionGlobal; }
                    string mcmversionLocal = mcmVersionChunks[3];
                    if (mcmversionLocal.Length == 1) { mcmversionLocal = "0" + mcmversionLocal; }

                    mcmVersion = mcmversionMajor + mcmversionMinor + mcmversionGlobal + mcmversionLocal;
                }

                WebClient objWeb = new WebClient();

                // Each line of what the package location returns is scanned below.
                System.IO.Stream stream = objWeb.OpenRead(packageLocation);

                System.IO.StreamReader sr = new System.IO.StreamReader(stream);
                string Line = "";
                string latestVersionOnServer = "";
                string latestVersionPackage = "";
                string versionOnServer = "";

                int mcmVersionOnServerIndex;
                int mcmVersionOnServerIndex2;

                int mcmVersionOnServerNumeric;
                int mcmVersionNumeric = 0;

                // Line starts as "" rather than null so the loop body runs once before the first
                // ReadLine. That first pass finds nothing.
                while (Line != null)
                {
                    mcmVersionOnServerIndex = Line.IndexOf("MCM-");
                    mcmVersionOnServerIndex2 = Line.IndexOf("_install.zip");

                    if (mcmVersionOnServerIndex != -1 && mcmVersionOnServerIndex2 != -1)
                    {
                        // The 12 added is the length of "_install.zip", so the file name is kept
                        // including that suffix.
                        latestVersionOnServer = Line.Substring(mcmVersionOnServerIndex, mcmVersionOnServerIndex2 + 12 - mcmVersionOnServerIndex);
                        // Drops the "MCM-" prefix.
                        versionOnServer = latestVersionOnServer.Substring(4);
                        versionOnServer = versionOnServer.Substring(0, 2) + versionOnServer.Substring(3, 2) + versionOnServer.Substring(6, 2) + versionOnServer.Substring(9, 2);
                        // A name whose fields are not digits throws FormatException here, which
                        // ends the whole check with the exception message.
                        mcmVersionOnServerNumeric = System.Convert.ToInt32(versionOnServer);
                        // Computed only when a package name is found; with no match it stays 0 and
                        // is never used.
                        mcmVersionNumeric = System.Convert.ToInt32(mcmVersion);

                        // Each line is compared with the installed version, not with the best
                        // found so far. The package kept is the last newer one listed, not
                        // necessarily the newest.
                        if (mcmVersionOnServerNumeric > mcmVersionNumeric)
                        {
                            latestVersionPackage = latestVersionOnServer;
                        }

                    }

                    Line = sr.ReadLine();
                }

                // When no newer package is found, nothing is shown at all.
                if (latestVersionPackage != "")
                {
                    string message = "  A newer version is available to download    \n" +
                                "      Version " + latestVersionPackage + "  \n" +
                                "      Would you like to download ?  \n";
                    string title = "Check For Updates";
                    System.Windows.Forms.MessageBoxButtons buttons = MessageBoxButtons.YesNo;
                    System.Windows.Forms.DialogResult result;

                    result = System.Windows.Forms.MessageBox.Show(this, message, title, buttons, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                    if (result == System.Windows.Forms.DialogResult.Yes)
                    {
                        // The relative "Download" folder resolves against the current working
                        // directory.
                        objWeb.DownloadFile(packageLocation + latestVersionPackage, "Download\\" + latestVersionPackage);
                    } 
                
                }
                
                // Reached only when no exception occurred.
                sr.Close();
                stream.Close();
            }
            catch (Exception ex)
            {
                // Any failure, from loading the assembly to the download, is shown by its message
                // only.
                System.Windows.Forms.MessageBox.Show(ex.Message, "Exception");
            }
        }

        private void mnuTraffic_Click(object sender, EventArgs e)
        {
            // Modal, like the other tool dialogs.
            TrafficAnalyser frmTrafficAnalyser = new TrafficAnalyser();

            frmTrafficAnalyser.ShowDialog();

            
        }


	}
}
