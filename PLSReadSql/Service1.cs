/*
 * Runs one sync pass when the service starts. It first calls the registry and connection setup,
 * then pulls online fee collections if that is enabled. If uploading is enabled, it uploads fees
 * when the server time falls inside the configured window. Progress is appended to the log at
 * clsReadProject.filePath, and a failed step ends the pass with a logged message.
 */
using PLSReadSql.Class;
using ParentLoginSync.Class;
using System;
using System.ServiceProcess;

namespace PLSReadSql
{
    public partial class Service1 : ServiceBase
    {
        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Every exception, including a FormatException from an unparseable time string, is
            // caught and logged. OnStart therefore returns normally and the service still starts.
            try
            {
                clsGeneral.GetRegistry();
                clsReadProject.AppendLine(clsReadProject.filePath, "Registry Accessed");
                clsConnection.initConnection();
                clsReadProject.AppendLine(clsReadProject.filePath, "Connection made with RegisterLog");
                // The comparison is exact and case-sensitive, so only "Y" enables the step.
                if (clsReadProject.getSQLAutoSync() == "Y")
                {
                    clsReadProject.AppendLine(clsReadProject.filePath, "Fees Collection Sync Started......");
                    clsReadProject.getOnlineCollection();
                    clsReadProject.AppendLine(clsReadProject.filePath, "Fees Collection Sync Finished......");
                }
                if (clsReadProject.getSQLAutoUpload() == "Y")
                {
                    // An empty second time means no upper bound, so uploading runs whenever the
                    // server time is at or after the first sync time.
                    if (clsReadProject.getSQLSecondSyncTime() != "")
                    {
                        // The window is half-open. With a first time of 10:00 and a second of
                        // 12:00, uploading runs at 10:00 and 11:59 but not at 12:00.
                        if ((Convert.ToDateTime(clsReadProject.getSQLServerTime()) >= Convert.ToDateTime(clsReadProject.getSQLFirstSyncTime())) && (Convert.ToDateTime(clsReadProject.getSQLServerTime()) < Convert.ToDateTime(clsReadProject.getSQLSecondSyncTime())))
                        {
                            clsReadProject.AppendLine(clsReadProject.filePath, "Fees Collection uploading Started......");
                            clsReadProject.uploadFees();
                            clsReadProject.AppendLine(clsReadProject.filePath, "Fees Collection uploading Finished......");
                        }
                    }
                    else
                    {
                        if (Convert.ToDateTime(clsReadProject.getSQLServerTime()) >= Convert.ToDateTime(clsReadProject.getSQLFirstSyncTime()))
                        {
                            clsReadProject.AppendLine(clsReadProject.filePath, "Fees Collection uploading Started......");
                            clsReadProject.uploadFees();
                            clsReadProject.AppendLine(clsReadProject.filePath, "Fees Collection uploading Finished......");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                clsReadProject.AppendLine(clsReadProject.filePath, "Parent Login Read Service Error: " + ex.Message);
            }
        }

        protected override void OnStop()
        {
            clsReadProject.AppendLine(clsReadProject.filePath, "Parent Login Read Service stopped....");
        }

        /// <summary>
        /// The start logic runs, then console input blocks so the process stays alive until Enter
        /// is pressed. OnStop is not called.
        /// </summary>
        internal void TestStartupAndStop(string[] args)
        {
            this.OnStart(args);
            Console.ReadLine();
        }
    }
}
