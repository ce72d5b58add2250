/*
 * Reads the fee-sync settings and the database's current time as text, from SQL Server or Access
 * through connections held in clsConnection, and appends timestamped lines to a log file. Service1
 * compares the server time with each of the three sync times, so each time query must render text
 * in the same shape as its sync-time queries.
 */
using System;
using System.Data.OleDb;
using System.Data.SqlClient;
using ParentLoginSync.Class;

namespace PLSMain.Class
{
    class clsProject
    {
        /// <summary>
        /// The log that every line of the service goes to.
        /// </summary>
        public const string filePath = @"C:\LORRATRA\ParentLoginSync\PLSMainlog.txt";

        /// <summary>
        /// ExecuteScalar returns the first column of the first row, so only one FeesSyncSettings
        /// row is read; with no rows it returns null and ToString throws. Service1 calls
        /// clsConnection.initConnection before any of these queries.
        /// </summary>
        public static string getSQLAutoSync()
        {
            SqlCommand SQLCmd = new SqlCommand("SELECT FeesAutoSync FROM FeesSyncSettings",
                ParentLoginSync.Class.clsConnection.conSqlRegLog);

            // Disposing the command does not close the shared connection, which later queries
            // reuse.
            using (SQLCmd)
                return SQLCmd.ExecuteScalar().ToString();
        }

        public static string getSQLFirstSyncTime()
        {
            // REPLACE strips every space, so a stored "2:30 PM" comes back as "2:30PM", the shape
            // getSQLServerTime produces.
            SqlCommand SQLCmd = new SqlCommand("SELECT  REPLACE(SyncTime1,' ','') AS SyncTime1 FROM FeesSyncSettings",
                ParentLoginSync.Class.clsConnection.conSqlRegLog);

            using (SQLCmd)
                return SQLCmd.ExecuteScalar().ToString();
        }

        public static string getSQLSecondSyncTime()
        {
            SqlCommand SQLCmd = new SqlCommand("SELECT  REPLACE(SyncTime2,' ','') AS SyncTime2 FROM FeesSyncSettings",
                ParentLoginSync.Class.clsConnection.conSqlRegLog);

            using (SQLCmd)
                return SQLCmd.ExecuteScalar().ToString();
        }

        public static string getSQLThirdSyncTime()
        {
            SqlCommand SQLCmd = new SqlCommand("SELECT  REPLACE(SyncTime3,' ','') AS SyncTime3 FROM FeesSyncSettings",
                ParentLoginSync.Class.clsConnection.conSqlRegLog);

            using (SQLCmd)
                return SQLCmd.ExecuteScalar().ToString();
        }

        public static string getSQLServerTime()
        {
            // Style 100 ends with a 12-hour time padded with a space for single-digit hours; RIGHT
            // keeps 7 characters and LTRIM drops the pad, so 2:30 PM gives " 2:30PM" then
            // "2:30PM". Seconds are dropped, so any check within that minute can match.
            SqlCommand SQLCmd = new SqlCommand("SELECT  LTRIM(RIGHT(CONVERT(VARCHAR(20), GETDATE(), 100), 7)) AS Time",
                ParentLoginSync.Class.clsConnection.conSqlRegLog);

            using (SQLCmd)
                return SQLCmd.ExecuteScalar().ToString();
        }

        public static string getSQLAutoUpload()
        {
            SqlCommand SQLCmd = new SqlCommand("SELECT FeesAutoUpload FROM FeesSyncSettings",
                ParentLoginSync.Class.clsConnection.conSqlRegLog);

            using (SQLCmd)
                return SQLCmd.ExecuteScalar().ToString();
        }


        public static string getAccessAutoSync()
        {
            OleDbCommand AccessCmd = new OleDbCommand("SELECT FeesAutoSync FROM FeesSyncSettings",
                ParentLoginSync.Class.clsConnection.conAccessRegLog);

            using (AccessCmd)
                return AccessCmd.ExecuteScalar().ToString();
        }

        public static string getAccessFirstSyncTime()
        {
            // Uses the same named format as getAccessServerTime so the two results compare as
            // plain strings.
            OleDbCommand AccessCmd = new OleDbCommand("SELECT Format(SyncTime1,\"Medium Time\") AS SyncTime1 FROM FeesSyncSettings",
                ParentLoginSync.Class.clsConnection.conAccessRegLog);

            using (AccessCmd)
                return AccessCmd.ExecuteScalar().ToString();
        }

        public static string getAccessSecondSyncTime()
        {
            OleDbCommand AccessCmd = new OleDbCommand("SELECT Format(SyncTime2,\"Medium Time\") AS SyncTime2 FROM FeesSyncSettings",
                ParentLoginSync.Class.clsConnection.conAccessRegLog);

            using (AccessCmd)
                return AccessCmd.ExecuteScalar().ToString();
        }

        public static string getAccessThirdSyncTime()
        {
            OleDbCommand AccessCmd = new OleDbCommand("SELECT Format(SyncTime3,\"Medium Time\") AS SyncTime3 FROM FeesSyncSettings",
                ParentLoginSync.Class.clsConnection.conAccessRegLog);

            using (AccessCmd)
                return AccessCmd.ExecuteScalar().ToString();
        }

        public static string getAccessServerTime()
        {
            OleDbCommand AccessCmd = new OleDbCommand("SELECT Format(TIME(),\"Medium Time\") AS ServerTime",
                 ParentLoginSync.Class.clsConnection.conAccessRegLog);

            using (AccessCmd)
                return AccessCmd.ExecuteScalar().ToString();
        }

        /// <summary>
        /// Opens, appends to and closes the file on each call, creating it if absent. Each line is
        /// the content, three spaces, then the local time as yyyy-MM-dd HH:mm:ss in 【】 brackets.
        /// </summary>
        public static void AppendLine(string filePath, string content)
        {
            System.IO.File.AppendAllText(filePath,
                string.Format("{0}   【{1}】{2}", content, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Environment.NewLine));
        }
    }
}
