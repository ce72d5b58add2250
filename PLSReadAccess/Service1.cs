/*
 * Runs one pass of the Access read work when the service starts. It loads registry settings and
 * opens a connection. It then runs the fees collection sync if enabled, and the fees upload if
 * enabled and the server time falls in the configured window. Each step writes a line to a fixed
 * log file, and OnStop only logs.
 */
using ParentLoginSync.Class;
using PLSReadAccess.Class;
using System;
using System.ComponentModel;
using System.ServiceProcess;

namespace PLSReadAccess
{
    public class Service1 : ServiceBase
    {
        private System.ComponentModel.IContainer components;

        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // The registry is read before the connection opens; if either throws, the catch
                // logs the message and no later step runs.
                clsGeneral.GetRegistry();

                clsAccessRead.AppendLine(@"C:\LORRATRA\ParentLoginSync\PLSReadlog.txt", "Registry Accessed");
                ParentLoginSync.Class.clsConnection.initConnection();
                clsAccessRead.AppendLine(@"C:\LORRATRA\ParentLoginSync\PLSReadlog.txt", "Connection made with RegisterLog");

                // Only the exact string "Y" enables the sync; any other value skips it.
                if (clsAccessRead.getAccessAutoSync() == "Y")
                {
                    clsAccessRead.AppendLine(@"C:\LORRATRA\ParentLoginSync\PLSReadlog.txt", "Fees Collection Sync Started......");
                    clsAccessRead.getOnlineCollection();

                    clsAccessRead.AppendLine(@"C:\LORRATRA\ParentLoginSync\PLSReadlog.txt", "Fees Collection Sync Finished......");
                }
                // The upload check is independent of the sync check above, so either can run
                // without the other.
                if (clsAccessRead.getAccessAutoUpload() == "Y")
                {
                    // An empty second time makes the window open-ended; otherwise the window is
                    // first time <= server time < second time.
                    if (clsAccessRead.getAccessSecondSyncTime() != "")
                    {
                        // With first 10:00 and second 12:00, a server time of 11:30 uploads and
                        // 12:00 does not. Text that Convert.ToDateTime cannot parse throws and
                        // lands in the catch.
                        if (Convert.ToDateTime(clsAccessRead.getAccessServerTime()) >= Convert.ToDateTime(clsAccessRead.getAccessFirstSyncTime()) && 
                            Convert.ToDateTime(clsAccessRead.getAccessServerTime()) < Convert.ToDateTime(clsAccessRead.getAccessSecondSyncTime()))
                        {
                            clsAccessRead.AppendLine(@"C:\LORRATRA\ParentLoginSync\PLSReadlog.txt", "Fees Collection uploading Started......");
                            clsAccessRead.uploadFees();

                            clsAccessRead.AppendLine(@"C:\LORRATRA\ParentLoginSync\PLSReadlog.txt", "Fees Collection uploading Finished......");
                            

                        }
                    }
                    else
                    {
                        if (Convert.ToDateTime(clsAccessRead.getAccessServerTime()) >= Convert.ToDateTime(clsAccessRead.getAccessFirstSyncTime()))
                        {
                            clsAccessRead.AppendLine(@"C:\LORRATRA\ParentLoginSync\PLSReadlog.txt", "Fees Collection uploading Started......");
                            clsAccessRead.uploadFees();

                            clsAccessRead.AppendLine(@"C:\LORRATRA\ParentLoginSync\PLSReadlog.txt", "Fees Collection uploading Finished......");
                            

                        }
                    }
                }
            }
           catch (Exception ex)
            {
                // The exception is not rethrown, so OnStart returns normally and the service still
                // starts.
                clsAccessRead.AppendLine(@"C:\LORRATRA\ParentLoginSync\PLSReadlog.txt", "Parent Login Read Service Error: " + ex.Message);
            }
        }

        protected override void OnStop()
        {
            clsAccessRead.AppendLine(@"C:\LORRATRA\ParentLoginSync\PLSReadlog.txt", "Parent Login Read Service stopped....");
        }
        /// <summary>
        /// Program calls this in console mode; ReadLine keeps the process open after OnStart
        /// returns.
        /// </summary>
        internal void TestStartupAndStop(string[] args)
        {
            this.OnStart(args);
            Console.ReadLine();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "PLSReadAccess";
        }
    }
}
