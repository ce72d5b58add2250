/*
 * Describes how the PLSMain service is installed: under the LocalSystem account, started
 * automatically at boot, with the description "ParentLoginSync". Its ServiceName must match the
 * ServiceName that Service1 sets, or the installed entry will not correspond to the service the
 * process runs.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Timers;
using System.Net.NetworkInformation;
using ParentLoginSync.Class;
using PLSMain.Class;

namespace PLSMain
{
    /// <summary>
    /// With RunInstaller(true), installer tools create this class and run the two installers added
    /// in InitializeComponent.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller PLSserviceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller PLSserviceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components stays null unless InitializeComponent creates it, so the check avoids
            // disposing nothing.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.PLSserviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.PLSserviceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // PLSserviceProcessInstaller
            // 
            this.PLSserviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.PLSserviceProcessInstaller.Password = null;
            this.PLSserviceProcessInstaller.Username = null;
            // 
            // PLSserviceInstaller
            // 
            this.PLSserviceInstaller.Description = "ParentLoginSync";
            this.PLSserviceInstaller.ServiceName = "PLSMain";
            this.PLSserviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.PLSserviceProcessInstaller,
            this.PLSserviceInstaller});

        }

        #endregion
    }
}
