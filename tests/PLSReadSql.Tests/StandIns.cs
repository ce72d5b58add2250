using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Mono.Data.Sqlite;
using Xunit;

namespace PLSReadSql.Tests
{
    /// <summary>
    /// Starts the SQL Server and portal stand-ins on the loopback, and lays out the databases, the
    /// payments file, the registry values and the folders a start of the service needs.
    /// </summary>
    public class StandIns : IDisposable
    {
        public const int SqlPort = 11433, PortalPort = 18080;
        public const string Log = "/C:/LORRATRA/ParentLoginSync/PLSReadlog.txt";
        public static readonly string Work = Path.Combine(Path.GetTempPath(), "plsreadsql-tests");
        public static readonly string Data = Path.Combine(Work, "data");
        public static readonly string Uploads = Path.Combine(Work, "uploads");
        public static readonly string Payments = Path.Combine(Work, "payments.jsonl");
        internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        readonly Process sql, portal;

        public StandIns()
        {
            Directory.CreateDirectory(Data);
            sql = Start(Root + "/stubs/sqlserver/tds_sqlite.py --port " + SqlPort + " --data " + Data, SqlPort);
            portal = Start(Root + "/stubs/portal.py --port " + PortalPort + " --payments " + Payments + " --uploads " + Uploads, PortalPort);
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + PortalPort);
            // The folders of the README's "Start a service", for PLSReadSql and for PLSReadAccess, which
            // PLSMain's tests start too. Mono maps C:\ paths when it opens a file but not in Directory
            // calls: each upload folder answers to its Windows names too.
            foreach (string root in new[] { "LORRATRA", "SCPRN" })
            {
                Directory.CreateDirectory("/C:/" + root + "/ParentLoginSync");
                Directory.CreateDirectory("/C:/" + root + "/TOWEB");
                Process.Start("ln", "-sfn /C:/" + root + "/TOWEB '/C:\\" + root + "\\TOWEB'").WaitForExit();
                Process.Start("ln", "-sfn /C:/" + root + "/TOWEB '/C:\\" + root + "\\TOWEB\\'").WaitForExit();
            }
        }

        internal static Process Start(string arguments, int port)
        {
            Process process = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); return process; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("stand-in did not start: " + arguments);
        }

        public void Dispose()
        {
            sql.Kill();
            portal.Kill();
        }

        /// <summary>Fresh databases from database/ and the seed files, no payments, uploads or log.</summary>
        public void Reset(string schoolDB = "S")
        {
            Environment.CurrentDirectory = "/";
            if (Directory.Exists(Uploads))
                Directory.Delete(Uploads, true);
            File.WriteAllText(Payments, "");
            File.Delete(Log);
            foreach (string file in Directory.GetFiles("/C:/LORRATRA/TOWEB"))
                File.Delete(file);
            Build("REGLOG", "reglog");
            Build("REGISTER", "register");
            Build("SCHOOL20262027", "school");
            Execute("REGLOG", "UPDATE School SET DBLocation = '127.0.0.1," + SqlPort + "'");
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ParentLoginSync", "SchoolDB", schoolDB);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ParentLoginSync", "ServerName", "127.0.0.1," + SqlPort);
        }

        /// <summary>
        /// Empties the database in place, since the stand-in may still hold the file open for a
        /// pooled connection, then runs the schema script and the seed.
        /// </summary>
        void Build(string catalog, string script)
        {
            var tables = new System.Collections.Generic.List<string>();
            using (var con = new SqliteConnection("Data Source=" + Path.Combine(Data, catalog + ".db")))
            {
                con.Open();
                using (var reader = new SqliteCommand("SELECT name FROM sqlite_master WHERE type = 'table'", con).ExecuteReader())
                    while (reader.Read())
                        tables.Add(reader.GetString(0));
            }
            foreach (string table in tables)
                Execute(catalog, "DROP TABLE " + table);
            Execute(catalog, File.ReadAllText(Root + "/database/" + script + ".sql"));
            Execute(catalog, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, script + ".seed.sql")));
        }

        public void Pay(string feed, string record, string paid = "2026-12-10", string orgId = "ORG1")
        {
            File.AppendAllText(Payments, "{\"feed\": \"" + feed + "\", \"orgid\": \"" + orgId + "\", \"paid\": \"" + paid + "\", \"record\": \"" + record + "\"}\n");
        }

        public static void Execute(string catalog, string sql)
        {
            using (var con = new SqliteConnection("Data Source=" + Path.Combine(Data, catalog + ".db")))
            {
                con.Open();
                new SqliteCommand(sql, con).ExecuteNonQuery();
            }
        }

        /// <summary>The value as text: numbers in the invariant form, dates as the stand-in stores them.</summary>
        public static string Scalar(string catalog, string sql)
        {
            using (var con = new SqliteConnection("Data Source=" + Path.Combine(Data, catalog + ".db")))
            {
                con.Open();
                object value = new SqliteCommand(sql, con).ExecuteScalar();
                return value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Starts the service as a console run does: OnStart, then return at once.</summary>
        public static string Run()
        {
            Console.SetIn(new StringReader(Environment.NewLine));
            typeof(Service1).GetMethod("TestStartupAndStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Service1(), new object[] { null });
            return File.Exists(Log) ? File.ReadAllText(Log) : "";
        }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }
}
