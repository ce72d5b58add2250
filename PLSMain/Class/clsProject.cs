using System;
using System.Data.OleDb;
using System.Data.SqlClient;
using ParentLoginSync.Class;

namespace PLSMain.Class
{
    class clsProject
    {
        /// <summary>
        /// Same path as the literal the service methods pass to AppendLine; if the log path
        /// changes, every one of those literals has to change with it.
        /// </summary>
        public const string filePath = @"C:\LORRATRA\ParentLoginSync\PLSMainlog.txt";

        /// <summary>
        /// Each getter reads the first row of FeesSyncSettings, so the table is assumed to hold one
        /// row. If it is empty, ExecuteScalar returns null and ToString throws
        /// NullReferenceException.
        /// </summary>
        public static string getSQLAutoSync()
        {
            string SQLAutoSync;
            // The connection comes from clsConnection.initConnection, which the timer tick calls
            // first.
            SqlCommand SQLCmd = new SqlCommand("SELECT FeesAutoSync FROM FeesSyncSettings",
                ParentLoginSync.Class.clsConnection.conSqlRegLog);

            using (SQLCmd)
                SQLAutoSync = (SQLCmd.ExecuteScalar().ToString());

            return SQLAutoSync;
        }

        public static string getSQLFirstSyncTime()
        {
            string SQLFirstSyncTime;
            SqlCommand SQLCmd = new SqlCommand("SELECT  REPLACE(SyncTime1,' ','') AS SyncTime1 FROM FeesSyncSettings",
                ParentLoginSync.Class.clsConnection.conSqlRegLog);

            using (SQLCmd)
                SQLFirstSyncTime = (SQLCmd.ExecuteScalar().ToString());

            return SQLFirstSyncTime;
        }

        public static string getSQLSecondSyncTime()
        {
            string SQLSecondSyncTime;
            SqlCommand SQLCmd = new SqlCommand("SELECT  REPLACE(SyncTime2,' ','') AS SyncTime2 FROM FeesSyncSettings",
                ParentLoginSync.Class.clsConnection.conSqlRegLog);

            using (SQLCmd)
                SQLSecondSyncTime = (SQLCmd.ExecuteScalar().ToString());

            return SQLSecondSyncTime;
        }

        public static string getSQLThirdSyncTime()
        {
            string SQLThirdSyncTime;
            SqlCommand SQLCmd = new SqlCommand("SELECT  REPLACE(SyncTime3,' ','') AS SyncTime3 FROM FeesSyncSettings",
                ParentLoginSync.Class.clsConnection.conSqlRegLog);

            using (SQLCmd)
                SQLThirdSyncTime = (SQLCmd.ExecuteScalar().ToString());

            return SQLThirdSyncTime;
        }

        public static string getSQLServerTime()
        {
            string SQLServerTime;
            // Style 100 gives "mon dd yyyy hh:miAM". The right 7 characters of "Jan  1 2024
            // 2:30PM" are " 2:30PM", which LTRIM turns into "2:30PM".
            SqlCommand SQLCmd = new SqlCommand("SELECT  LTRIM(RIGHT(CONVERT(VARCHAR(20), GETDATE(), 100), 7)) AS Time",
                ParentLoginSync.Class.clsConnection.conSqlRegLog);

            using (SQLCmd)
                SQLServerTime = (SQLCmd.ExecuteScalar().ToString());

            return SQLServerTime;
        }

        public static string getSQLAutoUpload()
        {
            string SQLAutoUpload;
            SqlCommand SQLCmd = new SqlCommand("SELECT FeesAutoUpload FROM FeesSyncSettings",
                ParentLoginSync.Class.clsConnection.conSqlRegLog);

            using (SQLCmd)
                SQLAutoUpload = (SQLCmd.ExecuteScalar().ToString());

            return SQLAutoUpload;
        }


        public static string getAccessAutoSync()
        {
            string AccessAutoSync;
            OleDbCommand AccessCmd = new OleDbCommand("SELECT FeesAutoSync FROM FeesSyncSettings",
                ParentLoginSync.Class.clsConnection.conAccessRegLog);

            using (AccessCmd)
                AccessAutoSync = (AccessCmd.ExecuteScalar().ToString());

            return AccessAutoSync;
        }

        public static string getAccessFirstSyncTime()
        {
            string AccessFirstSyncTime;
            // "Medium Time" gives a 12-hour time with no seconds, matching the format of
            // getAccessServerTime so the two strings can be compared.
            OleDbCommand AccessCmd = new OleDbCommand("SELECT Format(SyncTime1,\"Medium Time\") AS SyncTime1 FROM FeesSyncSettings",
                ParentLoginSync.Class.clsConnection.conAccessRegLog);

            using (AccessCmd)
                AccessFirstSyncTime = (AccessCmd.ExecuteScalar().ToString());

            return AccessFirstSyncTime;
        }

        public static string getAccessSecondSyncTime()
        {
            string AccessSecondSyncTime;
            OleDbCommand AccessCmd = new OleDbCommand("SELECT Format(SyncTime2,\"Medium Time\") AS SyncTime2 FROM FeesSyncSettings",
                ParentLoginSync.Class.clsConnection.conAccessRegLog);

            using (AccessCmd)
                AccessSecondSyncTime = (AccessCmd.ExecuteScalar().ToString());

            return AccessSecondSyncTime;
        }

        public static string getAccessThirdSyncTime()
        {
            string AccessThirdSyncTime;
            OleDbCommand AccessCmd = new OleDbCommand("SELECT Format(SyncTime3,\"Medium Time\") AS SyncTime3 FROM FeesSyncSettings",
                ParentLoginSync.Class.clsConnection.conAccessRegLog);

            using (AccessCmd)
                AccessThirdSyncTime = (AccessCmd.ExecuteScalar().ToString());

            return AccessThirdSyncTime;
        }

        public static string getAccessServerTime()
        {
            string AccessServerTime;
            // TIME() is the clock of the machine running the Access engine, which for a local .mdb
            // is this computer.
            OleDbCommand AccessCmd = new OleDbCommand("SELECT Format(TIME(),\"Medium Time\") AS ServerTime",
                 ParentLoginSync.Class.clsConnection.conAccessRegLog);

            using (AccessCmd)
                AccessServerTime = (AccessCmd.ExecuteScalar().ToString());

            return AccessServerTime;
        }

        /// <summary>
        /// Opens and closes the file on each call. The timestamp is placed after the message, in
        /// 24-hour local time.
        /// </summary>
        public static void AppendLine(string filePath, string content)
        {
            System.IO.File.AppendAllText(filePath,
                string.Format("{0}   【{1}】{2}", content, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Environment.NewLine));
        }
    }
}
