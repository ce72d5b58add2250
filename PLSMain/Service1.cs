using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Timers;

using ParentLoginSync.Class;
using PLSMain.Class;

namespace PLSMain
{
    /// <summary>
    /// Runs a one-minute timer that restarts the PLSReadAccess or PLSReadSql service when the
    /// database server's clock equals one of the configured sync times.
    /// </summary>
    public class Service1 : ServiceBase
    {
        /// <summary>
        /// Static so that start_timer, which is static, can reach the instance created in OnStart.
        /// </summary>
        static System.Timers.Timer timer;

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // Every log line in this class goes to the same file that clsProject.filePath
                // names; the directory has to exist, or AppendAllText throws.
                clsProject.AppendLine(clsProject.filePath, "Main Service Starting...");

                timer = new System.Timers.Timer();
                // Ticks every 60 seconds, so a sync time written to the minute gets at least one
                // tick inside that minute. A tick that drifts past the minute boundary can miss
                // it.
                timer.Interval = 60000 ;  // set the interval (60000 = 60 sec)
                timer.Elapsed += new ElapsedEventHandler(this.timer_Elapsed);  // set the event
                start_timer();  
            }
            catch (Exception ex)
            {
                // Errors during startup are only logged, so the service still reports as started
                // even if the timer was never created.
                clsProject.AppendLine(clsProject.filePath, "Parent Login Main Service Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Settings and the connection are reloaded on every tick, so changes to the school
        /// database type or the sync times take effect at the next minute.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                clsGeneral.GetRegistry();
                clsProject.AppendLine(clsProject.filePath, "Registry Accessed...");

                clsConnection.initConnection();
                clsProject.AppendLine(clsProject.filePath, "Databse connection established....");

                // "A" selects the OleDb (Access) path; any other value, including one that was
                // never set, selects SQL Server.
                if (clsGeneral.gSchoolDB == "A")
                {
                    connectAccessReadService();
                }
                else
                {
                    connectSQLReadService();
                } 
            }
            catch (Exception ex)
            {
                // One failed tick is only logged, and the next tick retries from the start.
                clsProject.AppendLine(clsProject.filePath, "Parent Login Main Service Error: " + ex.Message);
            }
        }

        private static void start_timer()
        {
            timer.Start();
        }

        protected override void OnStop()
        {
            // Uses whatever gSchoolDB the last tick loaded. If no tick has run yet, the value is
            // whatever it held at startup, so the SQL branch may run.
            if (clsGeneral.gSchoolDB == "A")
            {
                System.ServiceProcess.ServiceController oService;
                oService = new System.ServiceProcess.ServiceController("PLSReadAccess");
                oService.Refresh();
                if (oService.Status == ServiceControllerStatus.Running)
                {
                    oService.Stop();
                }
            }
            else
            {
                System.ServiceProcess.ServiceController oService;
                oService = new System.ServiceProcess.ServiceController("PLSReadSql");
                oService.Refresh();
                if (oService.Status == ServiceControllerStatus.Running)
                {
                    oService.Stop();
                }
            }
            clsProject.AppendLine(clsProject.filePath, "Parent Login Main Service stopped....");
        }

        public void connectAccessReadService()
        {
            // Both sides are strings, so they match only when the text is identical, formatted as
            // "Medium Time" for example "2:30 PM". The server time is queried again for each
            // comparison.
            if (clsProject.getAccessServerTime() == clsProject.getAccessFirstSyncTime() || clsProject.getAccessServerTime() == clsProject.getAccessSecondSyncTime() || clsProject.getAccessServerTime() == clsProject.getAccessThirdSyncTime())
            {
                System.ServiceProcess.ServiceController oService;
                oService = new System.ServiceProcess.ServiceController();
                oService.ServiceName = "PLSReadAccess";

                string s;
                // Status is compared as text. Any state other than Running or Stopped, such as
                // Paused, skips both the stop and the start.
                s = oService.Status.ToString();
                if (s == "Running")
                {
                    clsProject.AppendLine(clsProject.filePath, "Attempting to Stop!");
                    oService.Stop();
                    // Waits at most 30 seconds, looking four times a second, for the reader
                    // service to reach Stopped.
                    DateTime stopDeadline = DateTime.Now.AddSeconds(30);
                    while (s != "Stopped" && DateTime.Now < stopDeadline)
                    {
                        System.Threading.Thread.Sleep(250);
                        oService.Refresh();
                        s = oService.Status.ToString();
                    }

                    if (s == "Stopped")
                        clsProject.AppendLine(clsProject.filePath, "Service Stopped!!");
                }

                // Also true once the stop loop above sees Stopped, so a running service gets a restart,
                // not just a stop.
                if (s == "Stopped")
                {
                    clsProject.AppendLine(clsProject.filePath, "Attempting to Start!");

                    oService.Start();
                    string previousStatus = "";
                    // Logs each distinct status once while waiting. Like the stop loop, it waits at
                    // most 30 seconds.
                    DateTime startDeadline = DateTime.Now.AddSeconds(30);
                    while (s != "Running" && DateTime.Now < startDeadline)
                    {
                        if (s != previousStatus)
                        {
                            clsProject.AppendLine(clsProject.filePath, "Status: " + s);
                        }
                        previousStatus = s;
                        System.Threading.Thread.Sleep(250);
                        oService.Refresh();
                        s = oService.Status.ToString();
                    }

                    if (s == "Running")
                        clsProject.AppendLine(clsProject.filePath, "Service Started!!");
                }
                oService.Close();
            }
        }

        public void connectSQLReadService()
        {
            // The server time comes from CONVERT style 100 with the last 7 characters kept and
            // trimmed, for example "2:30PM". SyncTime1, SyncTime2 and SyncTime3 have their spaces
            // stripped so that "2:30 PM" compares equal.
            if (clsProject.getSQLServerTime() == clsProject.getSQLFirstSyncTime() || clsProject.getSQLServerTime() == clsProject.getSQLSecondSyncTime() || clsProject.getSQLServerTime() == clsProject.getSQLThirdSyncTime())
            {
                System.ServiceProcess.ServiceController oService;
                oService = new System.ServiceProcess.ServiceController();
                oService.ServiceName = "PLSReadSql";

                string s;
                s = oService.Status.ToString();
                if (s == "Running")
                {
                    clsProject.AppendLine(clsProject.filePath, "Attempting to Stop!");
                    oService.Stop();
                    // Waits at most 30 seconds for the reader service to report Stopped.
                    DateTime stopDeadline = DateTime.Now.AddSeconds(30);
                    while (s != "Stopped" && DateTime.Now < stopDeadline)
                    {
                        System.Threading.Thread.Sleep(250);
                        oService.Refresh();
                        s = oService.Status.ToString();
                    }

                    if (s == "Stopped")
                        clsProject.AppendLine(clsProject.filePath, "Service Stopped!!");
                }

                if (s == "Stopped")
                {
                    clsProject.AppendLine(clsProject.filePath, "Attempting to Start!");

                    oService.Start();
                    string previousStatus = "";
                    // Waits at most 30 seconds for the reader service to report Running; a status
                    // is logged only when it changes.
                    DateTime startDeadline = DateTime.Now.AddSeconds(30);
                    while (s != "Running" && DateTime.Now < startDeadline)
                    {
                        if (s != previousStatus)
                        {
                            clsProject.AppendLine(clsProject.filePath, "Status: " + s);
                        }
                        previousStatus = s;
                        System.Threading.Thread.Sleep(250);
                        oService.Refresh();
                        s = oService.Status.ToString();
                    }

                    if (s == "Running")
                        clsProject.AppendLine(clsProject.filePath, "Service Started!!");
                }
                oService.Close();
            }
        }

        /// <summary>
        /// Used when the program is started from a console. It calls OnStart and keeps the process
        /// alive until Enter is pressed, while the timer thread does the work.
        /// </summary>
        internal void TestStartupAndStop(string[] args)
        {
            this.OnStart(args);
            Console.ReadLine();
        }  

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
            components = new System.ComponentModel.Container();
            this.ServiceName = "PLSMain";
        }

        #endregion
    }
}
