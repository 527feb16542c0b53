/*
 * A dialog that chooses the service account for MCM: it either checks an existing Windows account
 * or creates a new user in Active Directory, then puts that account in two local groups and grants
 * it full access to the MCM folder. On load, the account box is filled from the members of a local
 * group. The OK handler splits the typed name into a short-name form and a principal form, and
 * fills in the missing parts with LDAP and global catalog lookups. It then either tries a service
 * logon or creates the user. The lookup helpers share one rule: on failure they return an empty
 * string or null rather than throw.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;
using System.DirectoryServices;

namespace Galdevia.MCM.Shared
{
	public class ServiceAccountEditForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.RadioButton useExistingBtn;
		private System.Windows.Forms.RadioButton createNewBtn;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button CancelBtn;
		private System.Windows.Forms.Button OKBtn;
		private System.Windows.Forms.Label AccountNameLabel;
		private System.Windows.Forms.Label PasswordLabel;
		private System.Windows.Forms.Label ConfirmPwdLabel;
		private System.Windows.Forms.TextBox PasswordBox;
		private System.Windows.Forms.TextBox ConfirmPwdBox;
		private System.Windows.Forms.ComboBox AccountNameBox;
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// The folder path given to the constructor; it is used only at the end of a successful OK
		/// click, to grant the chosen account full access to that folder.
		/// </summary>
		private string		_mcmFolder;

		/// <summary>
		/// Called only by tryLogOn; the token comes back as an int and is wrapped in an IntPtr so
		/// CloseHandle can release it.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError=true)]
		public static extern bool LogonUser(string lpszUsername,
			string lpszDomain,    
			string lpszPassword,  
			int    dwLogonType,   
			int    dwLogonProvider,
			out int    phToken);

		[DllImport("kernel32.dll", SetLastError=true)]
		public static extern bool CloseHandle(IntPtr hObject);


		//---------------- Properties -------
		public string userName { get { return AccountNameBox.Text; } }
		public string password { get { return PasswordBox.Text; } }

//------------------------------------------------------

		public ServiceAccountEditForm(string mcmFolder)
		{
			// Required for Windows Form Designer support
			InitializeComponent();
			_mcmFolder = mcmFolder;
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ServiceAccountEditForm));
			this.useExistingBtn = new System.Windows.Forms.RadioButton();
			this.createNewBtn = new System.Windows.Forms.RadioButton();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.AccountNameBox = new System.Windows.Forms.ComboBox();
			this.ConfirmPwdBox = new System.Windows.Forms.TextBox();
			this.PasswordBox = new System.Windows.Forms.TextBox();
			this.ConfirmPwdLabel = new System.Windows.Forms.Label();
			this.PasswordLabel = new System.Windows.Forms.Label();
			this.AccountNameLabel = new System.Windows.Forms.Label();
			this.CancelBtn = new System.Windows.Forms.Button();
			this.OKBtn = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// useExistingBtn
			// 
			this.useExistingBtn.Checked = true;
			this.useExistingBtn.Location = new System.Drawing.Point(228, 8);
			this.useExistingBtn.Name = "useExistingBtn";
			this.useExistingBtn.Size = new System.Drawing.Size(160, 24);
			this.useExistingBtn.TabIndex = 0;
			this.useExistingBtn.TabStop = true;
			this.useExistingBtn.Text = "Use an existing account";
			this.useExistingBtn.CheckedChanged += new System.EventHandler(this.useExistingBtn_CheckedChanged);
			// 
			// createNewBtn
			// 
			this.createNewBtn.Location = new System.Drawing.Point(16, 8);
			this.createNewBtn.Name = "createNewBtn";
			this.createNewBtn.Size = new System.Drawing.Size(160, 24);
			this.createNewBtn.TabIndex = 6;
			this.createNewBtn.Text = "Create a new account";
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.groupBox1.Controls.Add(this.AccountNameBox);
			this.groupBox1.Controls.Add(this.ConfirmPwdBox);
			this.groupBox1.Controls.Add(this.PasswordBox);
			this.groupBox1.Controls.Add(this.ConfirmPwdLabel);
			this.groupBox1.Controls.Add(this.PasswordLabel);
			this.groupBox1.Controls.Add(this.AccountNameLabel);
			this.groupBox1.Location = new System.Drawing.Point(8, 32);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(360, 110);
			this.groupBox1.TabIndex = 2;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Account information";
			// 
			// AccountNameBox
			// 
			this.AccountNameBox.Location = new System.Drawing.Point(144, 21);
			this.AccountNameBox.Name = "AccountNameBox";
			this.AccountNameBox.Size = new System.Drawing.Size(192, 21);
			this.AccountNameBox.TabIndex = 1;
			this.AccountNameBox.Text = "MCMService";
			// 
			// ConfirmPwdBox
			// 
			this.ConfirmPwdBox.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.ConfirmPwdBox.Location = new System.Drawing.Point(144, 75);
			this.ConfirmPwdBox.Name = "ConfirmPwdBox";
			this.ConfirmPwdBox.PasswordChar = '*';
			this.ConfirmPwdBox.Size = new System.Drawing.Size(192, 20);
			this.ConfirmPwdBox.TabIndex = 3;
			this.ConfirmPwdBox.Visible = false;
			// 
			// PasswordBox
			// 
			this.PasswordBox.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.PasswordBox.Location = new System.Drawing.Point(144, 48);
			this.PasswordBox.Name = "PasswordBox";
			this.PasswordBox.PasswordChar = '*';
			this.PasswordBox.Size = new System.Drawing.Size(192, 20);
			this.PasswordBox.TabIndex = 2;
			// 
			// ConfirmPwdLabel
			// 
			this.ConfirmPwdLabel.Location = new System.Drawing.Point(24, 78);
			this.ConfirmPwdLabel.Name = "ConfirmPwdLabel";
			this.ConfirmPwdLabel.Size = new System.Drawing.Size(100, 16);
			this.ConfirmPwdLabel.TabIndex = 2;
			this.ConfirmPwdLabel.Text = "Confirm password";
			this.ConfirmPwdLabel.Visible = false;
			// 
			// PasswordLabel
			// 
			this.PasswordLabel.Location = new System.Drawing.Point(24, 49);
			this.PasswordLabel.Name = "PasswordLabel";
			this.PasswordLabel.Size = new System.Drawing.Size(100, 16);
			this.PasswordLabel.TabIndex = 1;
			this.PasswordLabel.Text = "Password";
			// 
			// AccountNameLabel
			// 
			this.AccountNameLabel.Location = new System.Drawing.Point(24, 24);
			this.AccountNameLabel.Name = "AccountNameLabel";
			this.AccountNameLabel.Size = new System.Drawing.Size(100, 16);
			this.AccountNameLabel.TabIndex = 0;
			this.AccountNameLabel.Text = "Account name";
			// 
			// CancelBtn
			// 
			this.CancelBtn.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.CancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancelBtn.Location = new System.Drawing.Point(292, 150);
			this.CancelBtn.Name = "CancelBtn";
			this.CancelBtn.Size = new System.Drawing.Size(75, 23);
			this.CancelBtn.TabIndex = 5;
			this.CancelBtn.Text = "Cancel";
			// 
			// OKBtn
			// 
			this.OKBtn.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.OKBtn.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.OKBtn.Location = new System.Drawing.Point(195, 150);
			this.OKBtn.Name = "OKBtn";
			this.OKBtn.Size = new System.Drawing.Size(75, 23);
			this.OKBtn.TabIndex = 4;
			this.OKBtn.Text = "OK";
			this.OKBtn.Click += new System.EventHandler(this.OKBtn_Click);
			// 
			// ServiceAccountEditForm
			// 
			this.AcceptButton = this.OKBtn;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.CancelBtn;
			this.ClientSize = new System.Drawing.Size(378, 180);
			this.Controls.Add(this.OKBtn);
			this.Controls.Add(this.CancelBtn);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.createNewBtn);
			this.Controls.Add(this.useExistingBtn);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ServiceAccountEditForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "MCM Service Account";
			this.TopMost = true;
			this.Load += new System.EventHandler(this.ServiceAccountEditForm_Load);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Only this radio button's event is wired, but both buttons sit in the same container, so
		/// checking createNewBtn unchecks this one and still fires the handler. The confirm field
		/// is therefore shown only while creating a new account.
		/// </summary>
		private void useExistingBtn_CheckedChanged(object sender, System.EventArgs e)
		{
			if( useExistingBtn.Checked ) 
			{
				ConfirmPwdLabel.Visible = false;
				ConfirmPwdBox.Visible = false;
			}
			else
			{
				ConfirmPwdLabel.Visible = true;
				ConfirmPwdBox.Visible = true;
			}
		}

		/// <summary>
		/// OKBtn has DialogResult.OK, so the form would close after this handler; each rejection
		/// sets DialogResult to None to keep it open. When a user answers Yes to an "ignore it?"
		/// prompt, the early return leaves DialogResult as OK, so the dialog closes without
		/// rewriting the name, joining groups or setting folder permissions.
		/// </summary>
		private void OKBtn_Click(object sender, System.EventArgs e)
		{
			string		nbDomainName	="";
			string		fqDomainName	="";
			string		nbUserName	="";
			string		prUserName	="";
			if(	AccountNameBox.Text == "" ||
				AccountNameBox.Text == null)
			{
				this.DialogResult = DialogResult.None;
				MessageBox.Show("The Account Name field is mandatory and can not be blank.","Account name is blank",MessageBoxButtons.OK, MessageBoxIcon.Error);			
				return;
			}
			if(	PasswordBox.Text == "" ||
				PasswordBox.Text == null)
			{
				this.DialogResult = DialogResult.None;
				MessageBox.Show("The password field is mandatory and can not be blank.","Password is blank",MessageBoxButtons.OK, MessageBoxIcon.Error);			
				return;
			}
			// The confirm box is hidden for an existing account, so the match is checked only when
			// creating one.
			if( createNewBtn.Checked && 
				ConfirmPwdBox.Text != PasswordBox.Text)
			{
				this.DialogResult = DialogResult.None;
				MessageBox.Show("The passwords you typed do not match. Try again.","Passwords do not match",MessageBoxButtons.OK, MessageBoxIcon.Error);			
				return;
			}

			int indexOfSlash = AccountNameBox.Text.IndexOf('\\');
			if( indexOfSlash == -1 )
			{
				int indexOfA = AccountNameBox.Text.IndexOf('@');
				if( indexOfA == -1 )
				{
					nbUserName = AccountNameBox.Text;
				}
				else
				{
					prUserName = AccountNameBox.Text.Substring(0,indexOfA);
					fqDomainName = AccountNameBox.Text.Substring(indexOfA + 1);
				}
			}
			else
			{
				// Only the text before the backslash is searched, so a dot in the user part does
				// not make the domain count as a DNS name.
				int indexOfDot = AccountNameBox.Text.IndexOf('.', 0, indexOfSlash);
				if( indexOfDot == -1 )
				{
					nbDomainName = AccountNameBox.Text.Substring(0,indexOfSlash);
					nbUserName = AccountNameBox.Text.Substring(indexOfSlash + 1);
				}
				else
				{
					fqDomainName = AccountNameBox.Text.Substring(0,indexOfSlash);
					prUserName = AccountNameBox.Text.Substring(indexOfSlash + 1);
				}
			}
			
			// Input such as "CORP\" or "@ad.test" passes the blank check above but leaves both
			// user parts empty.
			if( nbUserName == "" && prUserName == "" )
			{
				MessageBox.Show("User Name can not be blank.","User name is blank",MessageBoxButtons.OK, MessageBoxIcon.Error);			
				this.DialogResult = DialogResult.None;
				return;
			}

			if( useExistingBtn.Checked)
			{
				// Applies only to a bare name such as "svc": the global catalog supplies the DNS
				// domain from the account's userPrincipalName, and the next step then resolves the
				// short domain.
				if( nbDomainName == "" && fqDomainName == "" && nbUserName != "" )
				{
					fqDomainName = getFQDomainNameOfUser( nbUserName );
					if( fqDomainName == "" ) 
					{
						if( MessageBox.Show("The Account name you specified is not found.\n\n" +
							"Do you want to ignore it?","Bad credentials",MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes )
						{
							this.DialogResult = DialogResult.None;
						}
						return;
					}
				}
				if( nbDomainName == "" && fqDomainName != "" )
				{
					nbDomainName = getNBDomainName( fqDomainName );
					if( nbDomainName == "" ) 
					{
						if( MessageBox.Show("The domain name you specified is not found.\n\n" +
							"Do you want to ignore it?","Bad credentials",MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes )
						{
							this.DialogResult = DialogResult.None;
						}
						return;
					}
				}
				if( nbUserName == "" && prUserName != "" && fqDomainName != "" )
				{
					nbUserName = getNBUserName( prUserName, fqDomainName );
					if( nbUserName == "" ) 
					{
						if( MessageBox.Show("The user name you specified is not found.\n\n" +
							"Do you want to ignore it?","Bad credentials",MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes )
						{
							this.DialogResult = DialogResult.None;
						}
						return;
					}
				}

				// The short forms are preferred when they were resolved; otherwise the principal
				// user name and the DNS domain are passed as they are.
				string		errDescr="";
				if( tryLogOn( nbUserName == ""	? prUserName : nbUserName, 
							  nbDomainName == "" ? fqDomainName : nbDomainName, 
							  PasswordBox.Text,
							  ref errDescr) == false )
				{
					if( MessageBox.Show("Account validation failed.\n" + errDescr + "\n\nDo you want to ignore it?","Account validation",MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes )
					{
						this.DialogResult = DialogResult.None;
						return;
					}
				}
			}

			if( createNewBtn.Checked )
			{
				// A new account uses the same string for its sAMAccountName and its CN/UPN prefix,
				// so whichever user part was typed is copied into the other.
				if( nbUserName == "" )
					nbUserName = prUserName;
				else 
					prUserName = nbUserName;

				if( nbDomainName == "" && fqDomainName == "" ) 
				{
					// With no domain typed, the domain comes from defaultNamingContext of the
					// current RootDSE, and its short name is then looked up from that.
					fqDomainName = getDefaultFQDomainName();
					nbDomainName = getNBDomainName( fqDomainName );
					if( nbDomainName == ""  ) 
					{
						MessageBox.Show("You do not have access to Active Directory. New Account can not be created.",
							"Active Directory Access",MessageBoxButtons.OK, MessageBoxIcon.Error);
						this.DialogResult = DialogResult.None;	
						return;
					}
				}
				else
				{
					// Only one domain form was typed, so the other is looked up; an empty result
					// from either lookup counts as no directory access.
					if( nbDomainName == "" )
						nbDomainName = getNBDomainName( fqDomainName );
					else 
						fqDomainName = getFQDomainName( nbDomainName );

					if( nbDomainName == ""  || 
						fqDomainName == ""  ) 
					{
						MessageBox.Show("You do not have access to Active Directory. New Account can not be created.",
							"Active Directory Access",MessageBoxButtons.OK, MessageBoxIcon.Error);
						this.DialogResult = DialogResult.None;	
						return;
					}
				}
				// The account counts as existing if a CN of that name is under CN=Users, if the
				// UPN pr@fq matches, or if the short name is a sAMAccountName anywhere in the
				// global catalog.
				if( isValidNContext("CN=" + prUserName + ",CN=Users," + fqDomainNameToNContext(fqDomainName)) ||
					getNBUserName(prUserName,fqDomainName) != "" ||
					getFQDomainNameOfUser(nbUserName) != "")
				{
					MessageBox.Show("The account already exists.","Account exists",MessageBoxButtons.OK, MessageBoxIcon.Error);
					this.DialogResult = DialogResult.None;
					return;
				}

				DirectoryEntry dentry			= null;
				DirectoryEntry dEntry			= null;
				try
				{
					dEntry = new DirectoryEntry();
					dEntry.Path = string.Format("LDAP://{0}/CN=Users,{1}",fqDomainName,fqDomainNameToNContext(fqDomainName));
					DirectoryEntry newUser = dEntry.Children.Add("CN=" + prUserName, "user");
					// The object is committed with only its CN before SetPassword is invoked, so
					// the password is set on a stored object. dentry is assigned only after that
					// commit, which is what the catch block uses to tell the two failure stages
					// apart.
					newUser.CommitChanges();
					dentry = newUser;
					dentry.Invoke("SetPassword", new object[] { PasswordBox.Text });
					dentry.Properties["userAccountControl"].Value = 0x10000;
					dentry.Properties["userPrincipalName"].Value = prUserName + "@" + fqDomainName;
					dentry.Properties["sAMAccountName"].Value = nbUserName;
					dentry.Properties["givenName"].Value = prUserName;
					dentry.Properties["displayName"].Value = prUserName;
					dentry.Properties["description"].Value = "Service Account used by Multimedia Convergence Manager";
					dentry.CommitChanges();
				}
				catch( Exception e1)
				{
					// A non-null dentry means the user object was already committed, so the
					// half-created account is deleted before reporting. The message assumes the
					// password was the cause. A null dentry means the failure happened before the
					// object was created.
					if( dentry != null )
					{
						try
						{
							// A failure to delete is swallowed so that the error message below is
							// still shown.
							dentry.DeleteTree();
						}
						catch(Exception)
						{
						}
						MessageBox.Show("The password does not match AD rules.\n" + 
							"Exception: " + e1.Message,"Password does not match AD rules",MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					else
					{
						MessageBox.Show("You don't have permissions to create a new account.\n" + 
							"Exception: " + e1.Message,"Access denied",MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					this.DialogResult = DialogResult.None;
					return;
				}
			}
			// This normalizes the account box to the short form, for example "CORP\svc", whatever
			// form was typed; the userName property then returns this value.
			AccountNameBox.Text = nbDomainName + "\\" + nbUserName;

			// checkGroup reports its own failures in message boxes. checkFolderPermissions fails
			// silently, so the dialog still closes OK even if group or folder setup went wrong.
			checkGroup("RTC Server Applications", nbUserName, nbDomainName );
			checkGroup("RTC Server Local Group", nbUserName, nbDomainName );

			checkFolderPermissions(_mcmFolder, nbUserName, nbDomainName, true);			
		}

		/// <summary>
		/// Validates the credentials with a service-type logon and closes the token at once on
		/// success. A failure with Win32 error 1385 is also counted as valid. Any other error puts
		/// the system message text for its code into errDescr and returns false.
		/// </summary>
		private bool tryLogOn(string userName, string Domain, string userPassword, ref string errDescr)
		{
			int tokenLogon;
			int nlastError = 0;

			if(LogonUser(userName,
				Domain,    
				userPassword,  
				5, //LOGON32_LOGON_SERVICE,   
				0, //LOGON32_PROVIDER_DEFAULT,
				out tokenLogon))
			{
				CloseHandle(new IntPtr(tokenLogon));
				return true;
			}

			nlastError = Marshal.GetLastWin32Error();
			if( nlastError == 1385 )
				return true;

			errDescr = new System.ComponentModel.Win32Exception(nlastError).Message;
			return false;
		}

		private static string escapeLdapFilterValue( string value )
		{
			// The backslash is replaced first, so backslashes added by the later replacements are
			// not escaped again; for example "a*b" becomes "a\2ab".
			return value.Replace("\\","\\5c").Replace("*","\\2a").Replace("(","\\28").Replace(")","\\29").Replace("\0","\\00");
		}

		/// <summary>
		/// Binds to the named domain's RootDSE to find the configuration partition. It then
		/// searches CN=Partitions for an entry whose dnsRoot equals the lowercased DNS name and
		/// whose systemFlags is 3, and returns the first nETBIOSName value found. An empty input,
		/// no match or any exception returns "".
		/// </summary>
		private string getNBDomainName( string fqDomainName )
		{
			try
			{
				if( fqDomainName == "" )
					return "";
				DirectoryEntry rootDSE = new DirectoryEntry("LDAP://" + fqDomainName +"/RootDSE");
				string configNC  = rootDSE.Properties["configurationNamingContext"].Value.ToString();
			
				DirectorySearcher dsSearcher = new DirectorySearcher(new DirectoryEntry("LDAP://" + fqDomainName +"/CN=Partitions," + configNC));
				dsSearcher.PropertiesToLoad.Add("nETBIOSName");
				dsSearcher.Filter  = string.Format("(&(systemFlags=3)(dnsRoot={0}))",escapeLdapFilterValue(fqDomainName.ToLower()));
				dsSearcher.SearchScope = SearchScope.Subtree;
				foreach (SearchResult sr in dsSearcher.FindAll()) 
				{
					foreach (string propertyKey in sr.Properties.PropertyNames) 
					{
						foreach (object propertyValue in sr.Properties[propertyKey]) 
						{
							if (propertyKey.ToLower() == "netbiosname") 
							{
								return propertyValue.ToString();
							} 
						}
					}
				}
				return "";
			}
			catch(Exception )
			{
				return "";
			}
		}

		/// <summary>
		/// Binds directly to the Partitions entry whose CN is the uppercased short name, under the
		/// current RootDSE's configuration partition. It reads nCName, for example "DC=ad,DC=test",
		/// and converts it to "ad.test". Any failure returns "".
		/// </summary>
		private string getFQDomainName(string nbDomainName)
		{
			try
			{
				if( nbDomainName == "" )
					return "";
				DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE");
				string configNC  = rootDSE.Properties["configurationNamingContext"].Value.ToString();
			
				DirectoryEntry dEntry = new DirectoryEntry("LDAP://CN=" + nbDomainName.ToUpper() + ",CN=Partitions," + configNC );
				return NContextToFQDomainName(dEntry.Properties["nCName"].Value.ToString());
			}
			catch(Exception )
			{
				return "";
			}
		}

		/// <summary>
		/// This matches sAMAccountName across the global catalog and returns the part of the
		/// userPrincipalName after "@". Unlike the other lookups, it shows the exception message
		/// before returning an empty string.
		/// </summary>
		private string getFQDomainNameOfUser(string nbUserName)
		{
			try
			{
				if( nbUserName == "" )
					return "";
				DirectoryEntry rootDSE = new DirectoryEntry("GC://RootDSE");
				// The search is rooted at the global catalog on the host named by RootDSE
				// dnsHostName, so users in every domain of the forest are matched. A
				// userPrincipalName without "@" is skipped.
				DirectorySearcher dsSearcher = new DirectorySearcher(new DirectoryEntry("GC://" + rootDSE.Properties["dnsHostName"].Value.ToString()));
				dsSearcher.PropertiesToLoad.Add("userPrincipalName");
				dsSearcher.Filter  = string.Format("(&(objectClass=user)(sAMAccountName={0}))",escapeLdapFilterValue(nbUserName.ToLower()));
				dsSearcher.SearchScope = SearchScope.Subtree;
				foreach (SearchResult sr in dsSearcher.FindAll()) 
				{
					foreach (string propertyKey in sr.Properties.PropertyNames) 
					{
						foreach (object propertyValue in sr.Properties[propertyKey]) 
						{
							if (propertyKey.ToLower() == "userprincipalname") 
							{
								int indexOfA = propertyValue.ToString().IndexOf('@');
								if( indexOfA != -1)
								{
									return propertyValue.ToString().Substring(indexOfA + 1);
								}
							} 
						}
					}
				}
				return "";
			}
			catch(Exception ex)
			{
				System.Windows.Forms.MessageBox.Show( ex.Message );
				return "";
			}
		}

		/// <summary>
		/// Searches the subtree under the domain root of fqDomainName for a user whose
		/// userPrincipalName is pr@fq, with both parts lowercased and escaped. It returns that
		/// user's sAMAccountName, or "" on empty input, no match or any exception.
		/// </summary>
		private string getNBUserName( string prUserName, string fqDomainName)
		{
			try
			{
				if( prUserName == "" || fqDomainName == "" )
					return "";
				DirectoryEntry entry = new DirectoryEntry("LDAP://" + fqDomainName + "/" + fqDomainNameToNContext(fqDomainName));
				DirectorySearcher dsSearcher = new DirectorySearcher(entry);
				dsSearcher.PropertiesToLoad.Add("sAMAccountName");
				dsSearcher.Filter  = string.Format("(&(objectClass=user)(userPrincipalName={0}@{1}))",escapeLdapFilterValue(prUserName.ToLower()),escapeLdapFilterValue(fqDomainName.ToLower()));
				dsSearcher.SearchScope = SearchScope.Subtree;
				foreach (SearchResult sr in dsSearcher.FindAll()) 
				{
					foreach (string propertyKey in sr.Properties.PropertyNames) 
					{
						foreach (object propertyValue in sr.Properties[propertyKey]) 
						{
							if (propertyKey.ToLower() == "samaccountname") 
							{
								return propertyValue.ToString();
							} 
						}
					}
				}
				return "";
			}
			catch(Exception )
			{
				return "";
			}
		}

		private string getDefaultFQDomainName()
		{
			try
			{
				DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE");
				return NContextToFQDomainName(rootDSE.Properties["defaultNamingContext"].Value.ToString());
			}
			catch(Exception )
			{
				return "";
			}
		}

		/// <summary>
		/// Example: "ad.test" becomes "DC=ad,DC=test"; an empty name gives just "DC=".
		/// </summary>
		private string fqDomainNameToNContext( string fqDomainName )
		{
			return "DC=" + fqDomainName.Replace(".",",DC=");
		}

		private string NContextToFQDomainName( string NContext )
		{
			// Drops the leading three characters, expected to be "DC=", and turns each ",DC=" into
			// a dot, so "DC=ad,DC=test" becomes "ad.test". Other component types stay in the text
			// unchanged.
			if( NContext.Length < 3 )
				return "";
			return NContext.Substring(3).Replace(",DC=",".");
		}

		public void checkGroup(string groupName, string nbUserName, string nbDomainName)
		{
			try
			{
				string		nbuser = "WinNT://" + nbDomainName + "/" + nbUserName;
				DirectoryEntry de			= new DirectoryEntry("WinNT://127.0.0.1,computer");
				DirectoryEntry group		= de.Children.Find(groupName, "group");
				
				if (group == null || group.Name == "")
				{
					MessageBox.Show("Can not find the local group \"" + groupName +"\"","Local group check",MessageBoxButtons.OK, MessageBoxIcon.Error);	
					return;
				}
				if(bool.Parse(group.Invoke("IsMember", new object[] {nbuser}).ToString()) == true)
				{
					return;
				}
				group.Invoke("Add", new object[] {nbuser});
				group.CommitChanges();
			}
			catch(Exception e1)
			{
				MessageBox.Show("Can not check if the Account is a member of the group \"" + groupName +"\". \n" +
					"Exception:" + e1.Message,"Local group check",MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Pre-fills the account list with the current members of the local "RTC Server
		/// Applications" group. Any exception is swallowed, which leaves the designer default
		/// "MCMService" in place.
		/// </summary>
		private void ServiceAccountEditForm_Load(object sender, System.EventArgs e)
		{
			try
			{
				DirectoryEntry computerEntry = new DirectoryEntry("WinNT://127.0.0.1,computer");
				DirectoryEntry group = computerEntry.Children.Find("RTC Server Applications", "group");

				if( group == null || group.Name == "" )
				{
					return;
				}
				string usern;
				System.Collections.IEnumerable members = group.Invoke("Members", new object[] { }) as System.Collections.IEnumerable;
				if ( members == null ) return;
				foreach ( object member in members )
				{
					usern = member.GetType().InvokeMember("ADsPath",
						System.Reflection.BindingFlags.GetProperty, null, member, null ).ToString();
					if( usern.Length > 9 )
					{
						usern = usern.Substring(8).Replace('/','\\');
					}
					AccountNameBox.Items.Add(usern);
				}
				// Selecting the first member replaces the default text, so an existing group
				// member is offered first.
				if( AccountNameBox.Items.Count > 0 ) AccountNameBox.SelectedIndex = 0;
			}
			catch(Exception)
			{
			}
		}

		/// <summary>
		/// Returns the raw objectSid bytes of one user. When isNB is true, the short domain is
		/// first converted to its DNS name and the user is matched by sAMAccountName; otherwise it
		/// is matched by userPrincipalName. Empty input, no match or any exception gives null.
		/// </summary>
		private byte[] GetAccountSID(string userName, string domainName, bool isNB)
		{
			try
			{
				if( userName == "" || domainName == "" )
					return null;

				if( isNB )
					domainName = getFQDomainName( domainName );
				DirectoryEntry entry = new DirectoryEntry("LDAP://" + domainName + "/" + fqDomainNameToNContext(domainName));
				DirectorySearcher dsSearcher = new DirectorySearcher(entry);
				dsSearcher.PropertiesToLoad.Add("objectSid");

				if( isNB )
					dsSearcher.Filter  = string.Format("(&(objectClass=user)(sAMAccountName={0}))",escapeLdapFilterValue(userName.ToLower()));
				else
					dsSearcher.Filter  = string.Format("(&(objectClass=user)(userPrincipalName={0}@{1}))",escapeLdapFilterValue(userName.ToLower()),escapeLdapFilterValue(domainName.ToLower()));
				dsSearcher.SearchScope = SearchScope.Subtree;
				foreach (SearchResult sr in dsSearcher.FindAll()) 
				{
					foreach (string propertyKey in sr.Properties.PropertyNames) 
					{
						foreach (object propertyValue in sr.Properties[propertyKey]) 
						{
							if (propertyKey.ToLower() == "objectsid") 
							{
								return propertyValue as byte[];
							} 
						}
					}
				}
				return null;
			}
			catch(Exception )
			{
				return null;
			}
		}

		private void checkFolderPermissions(string folderPath, string userName, string domainName, bool isNB)
		{
			try
			{
				// The account's SID is looked up here and an allow entry with full access is added
				// before Apply writes the folder's ACL. Any exception, including one from the
				// lookup or from Apply, is swallowed.
				ACL fACL = new ACL(folderPath);
				fACL.addFullAccessAllowedACE( GetAccountSID( userName, domainName, isNB ) );
				fACL.Apply();
			}
			catch(Exception )
			{
			}
		}

		private bool isValidNContext( string NC)
		{
			try
			{
				// Binds to the distinguished name through the global catalog and reports true only
				// when the distinguishedName read back matches the input ignoring case. A failed
				// bind counts as false.
				DirectoryEntry ldapRoot = new DirectoryEntry("GC://" + NC );
				if( ldapRoot.Properties["distinguishedName"].Value.ToString().ToLower() == NC.ToLower())
				{
					return true;
				}
			}
			catch(Exception )
			{
			}
			return false;
		}
	}
}
