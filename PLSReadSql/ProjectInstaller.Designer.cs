namespace PLSReadSql
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.ServiceProcess.ServiceProcessInstaller PLSSQLReadserviceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller PLSSQLReadserviceInstaller;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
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
            this.PLSSQLReadserviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.PLSSQLReadserviceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // PLSSQLReadserviceProcessInstaller
            // 
            this.PLSSQLReadserviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.PLSSQLReadserviceProcessInstaller.Password = null;
            this.PLSSQLReadserviceProcessInstaller.Username = null;
            // 
            // PLSSQLReadserviceInstaller
            // 
            this.PLSSQLReadserviceInstaller.Description = "Parent login sync for SQL";
            this.PLSSQLReadserviceInstaller.ServiceName = "PLSReadSql";
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.PLSSQLReadserviceProcessInstaller,
            this.PLSSQLReadserviceInstaller});

        }

        #endregion
    }
}
