using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;

namespace ParentLoginSync.Class
{
    class clsConnection
    {
        public static SqlConnection conSqlRegLog = null;
        public static OleDbConnection conAccessRegLog = null;

        /// <summary>
        /// Opens the sync database that clsGeneral.gSchoolDB selects, closing the one the last call
        /// opened: REGLOG.MDB in DataPath for Access, catalog REGLOG on ServerName for SQL Server.
        /// </summary>
        public static void initConnection()
        {
            if (conSqlRegLog != null && conSqlRegLog.State == ConnectionState.Open)
                conSqlRegLog.Close();
            if (conAccessRegLog != null && conAccessRegLog.State == ConnectionState.Open)
                conAccessRegLog.Close();

            if (clsGeneral.gSchoolDB == "A")
            {
                conAccessRegLog = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + clsGeneral.gDataPath + "\\REGLOG.MDB;Persist Security Info=False");
                conAccessRegLog.Open();
            }
            else
            {
                conSqlRegLog = new SqlConnection("Persist Security Info=True; Password=" + clsGeneral.decrypt("Ž€…‹j|‰") + "; User ID=SA; Initial Catalog = REGLOG; Data SOURCE = " + clsGeneral.gServerName);
                conSqlRegLog.Open();
            }
        }
    }
}
