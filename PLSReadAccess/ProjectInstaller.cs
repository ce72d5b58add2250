/*
 * Registers the PLSReadAccess Windows service with installer tools, which discover this class
 * through RunInstaller(true). The process installer sets the account the service runs under, and
 * the service installer sets its name and description.
 */
using System.Collections.Generic;
using System.Configuration.Install;
using System.ServiceProcess;

namespace PLSReadAccess
{
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller PLSAccessReadserviceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller PLSAccessReadserviceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName here matches the name Service1 sets on itself. The LocalSystem account needs
        /// no credentials, so Username and Password stay null.
        /// </summary>
        private void InitializeComponent()
        {
            this.PLSAccessReadserviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.PLSAccessReadserviceInstaller = new System.ServiceProcess.ServiceInstaller();
            this.PLSAccessReadserviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.PLSAccessReadserviceProcessInstaller.Password = null;
            this.PLSAccessReadserviceProcessInstaller.Username = null;
            this.PLSAccessReadserviceInstaller.Description = "Parent login sync for Access";
            this.PLSAccessReadserviceInstaller.ServiceName = "PLSReadAccess";
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.PLSAccessReadserviceProcessInstaller,
            this.PLSAccessReadserviceInstaller});

        }
    }

}
