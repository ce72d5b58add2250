using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ParentLoginSync.Class
{
    class clsGeneral
    {
        /// <summary>
        /// Switch labels for the feesForm argument of getBillNoSeries.
        /// </summary>
        public const string GENERAL = "GEN";
        public const string MISC = "MISC";
        public const string BUS = "BUS";

        /// <summary>
        /// Loaded by GetRegistry from HKEY_LOCAL_MACHINE\SOFTWARE\ParentLoginSync. "A" selects Access.
        /// </summary>
        public static string gSchoolDB = "";
        public static string gServerName = "";
        public static string gDataPath = "";

        public static void GetRegistry()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ParentLoginSync"))
            {
                gSchoolDB = Convert.ToString(key.GetValue("SchoolDB", ""));
                gServerName = Convert.ToString(key.GetValue("ServerName", ""));
                gDataPath = Convert.ToString(key.GetValue("DataPath", ""));
            }
        }

        /// <summary>
        /// Hands the text back unchanged: the hidden strings are not to be decoded here.
        /// </summary>
        public static string decrypt(string text)
        {
            return text;
        }

        /// <summary>
        /// "2024-2025" gives "20242025", the short part of the school database name SCHOOL + short.
        /// </summary>
        public static string getConShort(string description)
        {
            return Regex.Replace(description, "[^A-Za-z0-9]", "");
        }

        public static string strSQL(string value)
        {
            return "'" + value.Replace("'", "''") + "'";
        }

        public static DataTable getDataTable(string strQry, SqlConnection con, SqlTransaction tran = null)
        {
            DataTable dttable = new DataTable();
            using (SqlDataAdapter oda = new SqlDataAdapter(new SqlCommand(strQry, con, tran)))
                oda.Fill(dttable);
            return dttable;
        }

        public static DataTable getAccessDataTable(string strQry, OleDbConnection con, OleDbTransaction tran = null)
        {
            DataTable dttable = new DataTable();
            using (OleDbDataAdapter oda = new OleDbDataAdapter(new OleDbCommand(strQry, con, tran)))
                oda.Fill(dttable);
            return dttable;
        }

        /// <summary>
        /// ParamValue of table Parameters in the REGISTER database; "" where there is none.
        /// </summary>
        public static string getParams(string name, SqlConnection con)
        {
            SqlCommand cmd = new SqlCommand("SELECT ParamValue FROM Parameters WHERE ParamName = @name", con);
            cmd.Parameters.AddWithValue("@name", name);
            using (cmd)
                return Convert.ToString(cmd.ExecuteScalar());
        }

        public static string getAccessParams(string name, OleDbConnection con)
        {
            OleDbCommand cmd = new OleDbCommand("SELECT ParamValue FROM Parameters WHERE ParamName = ?", con);
            cmd.Parameters.AddWithValue("@name", name);
            using (cmd)
                return Convert.ToString(cmd.ExecuteScalar());
        }

        /// <summary>
        /// The SQL Server's date as dd-Mon-yyyy, for example 14-Dec-2026.
        /// </summary>
        public static string getServerDate()
        {
            SqlCommand cmd = new SqlCommand("SELECT REPLACE(CONVERT(CHAR(11), GETDATE(), 106), ' ', '-') AS ServerDate",
                clsConnection.conSqlRegLog);
            using (cmd)
                return cmd.ExecuteScalar().ToString();
        }

        /// <summary>
        /// The Access engine's date as dd/Mon/yyyy, for example 14/Dec/2026.
        /// </summary>
        public static string getAccessServerDate()
        {
            OleDbCommand cmd = new OleDbCommand("SELECT Format(Date(),\"dd/MMM/yyyy\") AS ServerDate",
                clsConnection.conAccessRegLog);
            using (cmd)
                return cmd.ExecuteScalar().ToString();
        }
    }
}
