namespace Galdevia.MCM
{
    using System;
    using System.ServiceProcess;
    
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        private System.ComponentModel.Container components;

        public ProjectInstaller()
        {
            this.InitializeComponent();
            this.serviceInstaller1.DisplayName = "Multimedia Convergence Manager";
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && (this.components != null))
                {
                    this.components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        #region Component Designer generated code
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceProcessInstaller1.AfterUninstall += new System.Configuration.Install.InstallEventHandler(this.serviceProcessInstaller1_AfterUninstall);
            this.serviceProcessInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceProcessInstaller1_AfterInstall);
            
            this.serviceInstaller1.ServiceName = "MCM";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_AfterInstall);
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {            
            this.serviceProcessInstaller1,            
            this.serviceInstaller1});
        }		
        
        private void serviceInstaller1_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e) {
            checkEventLog();
        }
                
        private void serviceProcessInstaller1_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
        }

        /// <summary>
        /// This function will check if the follwing entries are present in the Event Log
        /// If they are not present, it creates them.
        /// 
        /// - HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Eventlog\MCM Service\Retention : DWORD 
        /// - HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Eventlog\MCM Service\MaxSize : DWORD
        /// </summary>
        private void checkEventLog()
        {
            if (!System.Diagnostics.EventLog.SourceExists("Multimedia Convergence Manager")) {
                System.Diagnostics.EventLog.CreateEventSource("Multimedia Convergence Manager", "MCM Service");
            }
            
            try {                
                Microsoft.Win32.RegistryKey MCMEventLog = null;                
                Microsoft.Win32.RegistryKey LocalMachine = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("system");                
                Microsoft.Win32.RegistryKey CurrentControlSet = LocalMachine.OpenSubKey("CurrentControlSet");                
                Microsoft.Win32.RegistryKey Services = CurrentControlSet.OpenSubKey("Services");                
                Microsoft.Win32.RegistryKey Eventlog = Services.OpenSubKey("Eventlog", true);
                
                MCMEventLog = Eventlog.CreateSubKey("MCM Service");
                if (MCMEventLog != null) {
                    MCMEventLog.SetValue("Retention", 0);
                    
                    if (MCMEventLog.GetValue("MaxSize") == null) {
                        MCMEventLog.SetValue("MaxSize", 524288);
                    }
                    
                    MCMEventLog.Close();
                }
            }
            catch (System.Exception exc) {                
                System.Windows.Forms.MessageBox.Show("Unable to update the MCM Service EventLog configuration. You might have to add MCM Sevice user to the local Administrators group or give appropriate permissions on " + 
                                                     "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Eventlog. Exception: " + exc.Message);
            }
        }
        
        /// <summary>
        /// This function will unregister the application from OCS. It will be
        /// called when the windows service is uninstalled from the machine 
        /// hosting it.
        /// </summary>
        private void serviceProcessInstaller1_AfterUninstall(object sender, System.Configuration.Install.InstallEventArgs e) {
            try {
                Galdevia.MCM.Service.SIPProcessingEngine.UnregisterApplication();
            }
            catch (System.Exception) {
                System.Windows.Forms.MessageBox.Show("Unable to unregister the MCM Application with OCS, please contact OCS Administrator");
            }
        }

        /// <summary>
        /// This is overridden Install() method. This will be called when MCM Service
        /// is installed in the machine. This method will display a User Prompt
        /// with textboxes to enter Username and password.
        /// </summary>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            string appLocation = this.Context.Parameters["AppLocation"];
            
            // The location that is passed has a "\" at the end. We are removing it here.
            appLocation = appLocation.Remove (appLocation.Length-1, 1);
            
            Shared.ServiceAccountEditForm userPromptForm = new Shared.ServiceAccountEditForm(appLocation);            
            if (userPromptForm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.serviceProcessInstaller1.Username = userPromptForm.userName;
                this.serviceProcessInstaller1.Password = userPromptForm.password;
                base.Install(stateSaver);
            }
            else
            {
                this.serviceProcessInstaller1.Account = ServiceAccount.LocalService;
                base.Install(stateSaver);
                throw new System.Configuration.Install.InstallException("User has canceled installation of service.");
            }
        }
        #endregion
    }
}
