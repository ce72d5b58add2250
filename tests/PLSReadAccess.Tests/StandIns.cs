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

namespace PLSReadAccess.Tests
{
    /// <summary>
    /// Starts the portal stand-in on the loopback, and lays out the Access files (SQLite files behind the
    /// OleDb stand-in), the payments file, the registry values and the folders a start of the service needs.
    /// </summary>
    public class StandIns : IDisposable
    {
        public const int PortalPort = 18081;
        public const string StartLog = "/C:/LORRATRA/ParentLoginSync/PLSReadlog.txt", Log = "/C:/SCPRN/ParentLoginSync/PLSReadlog.txt";
        public static readonly string Work = Path.Combine(Path.GetTempPath(), "plsreadaccess-tests");
        public static readonly string Data = Path.Combine(Work, "data");
        public static readonly string Uploads = Path.Combine(Work, "uploads");
        public static readonly string Payments = Path.Combine(Work, "payments.jsonl");
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        readonly Process portal;

        public StandIns()
        {
            Directory.CreateDirectory(Work);
            portal = Process.Start(new ProcessStartInfo("python3", Root + "/stubs/portal.py --port " + PortalPort + " --payments " + Payments + " --uploads " + Uploads) { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", PortalPort).Close(); break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + PortalPort);
            foreach (string folder in new[] { "LORRATRA/ParentLoginSync", "SCPRN/ParentLoginSync", "SCPRN/TOWEB" })
                Directory.CreateDirectory("/C:/" + folder);
            // Mono maps C:\ paths when it opens a file but not in Directory calls: the upload folder
            // answers to its Windows names too.
            Process.Start("ln", "-sfn /C:/SCPRN/TOWEB '/C:\\SCPRN\\TOWEB'").WaitForExit();
            Process.Start("ln", "-sfn /C:/SCPRN/TOWEB '/C:\\SCPRN\\TOWEB\\'").WaitForExit();
        }

        public void Dispose()
        {
            portal.Kill();
        }

        /// <summary>Fresh Access files from database/ and the seed files, no payments, uploads or logs.</summary>
        public void Reset()
        {
            Environment.CurrentDirectory = "/";
            if (Directory.Exists(Work))
                Directory.Delete(Work, true);
            Directory.CreateDirectory(Data);
            File.WriteAllText(Payments, "");
            File.Delete(StartLog);
            File.Delete(Log);
            foreach (string file in Directory.GetFiles("/C:/SCPRN/TOWEB"))
                File.Delete(file);
            Build("REGLOG", "reglog");
            Build("REGISTER", "register");
            Build("SCHOOL20262027", "school");
            Execute("REGLOG", "UPDATE School SET DBLocation = '" + Data + "'");
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ParentLoginSync", "SchoolDB", "A");
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ParentLoginSync", "DataPath", Data);
        }

        static void Build(string file, string script)
        {
            Execute(file, File.ReadAllText(Root + "/database/" + script + ".sql"));
            Execute(file, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, script + ".seed.sql")));
        }

        public void Pay(string feed, string record, string paid = "2026-12-10")
        {
            File.AppendAllText(Payments, "{\"feed\": \"" + feed + "\", \"orgid\": \"ORG1\", \"paid\": \"" + paid + "\", \"record\": \"" + record + "\"}\n");
        }

        public static void Execute(string file, string sql)
        {
            using (var con = new SqliteConnection("Data Source=" + Path.Combine(Data, file + ".MDB")))
            {
                con.Open();
                new SqliteCommand(sql, con).ExecuteNonQuery();
            }
        }

        /// <summary>The value as text: numbers in the invariant form, dates as the stand-in stores them.</summary>
        public static string Scalar(string file, string sql)
        {
            using (var con = new SqliteConnection("Data Source=" + Path.Combine(Data, file + ".MDB")))
            {
                con.Open();
                object value = new SqliteCommand(sql, con).ExecuteScalar();
                return value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Starts the service as a console run does: OnStart, then return at once; gives both logs.</summary>
        public static string Run()
        {
            Console.SetIn(new StringReader(Environment.NewLine));
            typeof(Service1).GetMethod("TestStartupAndStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Service1(), new object[] { null });
            return (File.Exists(StartLog) ? File.ReadAllText(StartLog) : "") + (File.Exists(Log) ? File.ReadAllText(Log) : "");
        }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }
}
