using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using PLSReadSql.Tests;
using Xunit;

namespace PLSMain.Tests
{
    /// <summary>
    /// PLSMain's tick and stop on a SQL school (REGLOG on the SQL Server stand-in) and on an Access school
    /// (the same SQLite file as REGLOG.MDB, behind the OleDb stand-in), with the readers run by
    /// mono-service from the test's folder, where they lie beside PLSMain.exe.
    /// </summary>
    [Collection("stand-ins")]
    public class ServiceTests : IDisposable
    {
        const string MainLog = "/C:/LORRATRA/ParentLoginSync/PLSMainlog.txt";
        string reader = "PLSReadSql";

        public ServiceTests(StandIns standIns)
        {
            standIns.Reset();
            Settings();
            File.Delete(MainLog);
        }

        /// <summary>Sets registry values and writes them out at once, for the readers' own processes to see.</summary>
        static void Settings(params string[] namesAndValues)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ParentLoginSync"))
            {
                for (int i = 0; i < namesAndValues.Length; i += 2)
                    key.SetValue(namesAndValues[i], namesAndValues[i + 1]);
                key.Flush();
            }
        }

        /// <summary>
        /// Stops the reader once its start is done, so that no test leaves one running; a lock file that
        /// names no live process would keep mono-service from starting the reader again.
        /// </summary>
        public void Dispose()
        {
            string lockFile = "/tmp/" + reader + ".exe.lock";
            if (Lock != "" && Directory.Exists("/proc/" + Lock))
            {
                Process.Start("kill", "-TERM " + Lock).WaitForExit();
                WaitFor(() => !File.Exists(lockFile));
            }
            File.Delete(lockFile);
        }

        static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(100);
        }

        /// <summary>Waits until the reader's log shows that many starts done, and tells whether it does.</summary>
        static bool Starts(int count)
        {
            Func<bool> done = () => Read(StandIns.Log).Split(new[] { "Sync Finished" }, StringSplitOptions.None).Length > count;
            WaitFor(done);
            return done();
        }

        static string Read(string path) { return File.Exists(path) ? File.ReadAllText(path) : ""; }

        string Lock { get { return Read("/tmp/" + reader + ".exe.lock").Trim(); } }

        /// <summary>An Access school: REGLOG.MDB in DataPath, the SQL side's REGLOG under its Access name; PLSReadAccess the reader.</summary>
        void AccessSchool()
        {
            reader = "PLSReadAccess";
            Process.Start("ln", "-sfn REGLOG.db " + Path.Combine(StandIns.Data, "REGLOG.MDB")).WaitForExit();
            Settings("SchoolDB", "A", "DataPath", StandIns.Data);
        }

        static void SyncTimes(string first, string second)
        {
            StandIns.Execute("REGLOG", "UPDATE FeesSyncSettings SET SyncTime1 = '" + first + "', SyncTime2 = '" + second + "'");
        }

        /// <summary>The reader runs and has done its start.</summary>
        void StartReader()
        {
            Process.Start("mono-service", "-d:/ " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, reader + ".exe")).WaitForExit();
            Assert.True(Starts(1));
        }

        /// <summary>One tick of the timer, as the minute's Elapsed event runs it; gives PLSMain's log.</summary>
        static string Tick()
        {
            typeof(Service1).GetMethod("timer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Service1(), new object[] { null, null });
            return Read(MainLog);
        }

        /// <summary>Now, but not in the last seconds of a minute, so that a tick right after falls in the same minute.</summary>
        static DateTime Now
        {
            get
            {
                WaitFor(() => DateTime.Now.Second < 58);
                return DateTime.Now;
            }
        }

        /// <summary>A clock time in the form the settings hold, e.g. "2:30 PM".</summary>
        static string Time(DateTime time) { return time.ToString("h:mm tt", CultureInfo.InvariantCulture); }

        [Fact]
        public void TestStartupAndStop()
        {
            Service1 service = new Service1();
            Console.SetIn(new StringReader(Environment.NewLine));

            service.TestStartupAndStop(null);

            Assert.Contains("Main Service Starting...", File.ReadAllText(MainLog));
            System.Timers.Timer timer = (System.Timers.Timer)typeof(Service1).GetField("timer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.True(timer.Enabled);
            Assert.Equal(60000, timer.Interval);
            timer.Stop();
        }

        [Fact]
        public void SqlSchool_AtFirstSyncTime_RestartsRunningReader()
        {
            StartReader();
            string pid = Lock;
            SyncTimes(Time(Now), "");

            string log = Tick();

            Assert.Contains("Attempting to Stop!", log);
            Assert.Contains("Service Stopped!!", log);
            Assert.Contains("Service Started!!", log);
            Assert.True(Starts(2));
            Assert.NotEqual(pid, Lock);
            Assert.Contains("Parent Login Read Service stopped....", Read(StandIns.Log));
        }

        [Fact]
        public void AccessSchool_AtSecondSyncTime_RestartsRunningReader()
        {
            AccessSchool();
            StartReader();
            string pid = Lock;
            SyncTimes("", Time(Now));

            string log = Tick();

            Assert.Contains("Service Stopped!!", log);
            Assert.Contains("Service Started!!", log);
            Assert.True(Starts(2));
            Assert.NotEqual(pid, Lock);
        }

        [Fact]
        public void AtSyncTime_StoppedReader_IsOnlyStarted()
        {
            AccessSchool();
            SyncTimes(Time(Now), "");

            string log = Tick();

            Assert.DoesNotContain("Attempting to Stop!", log);
            Assert.Contains("Attempting to Start!", log);
            Assert.True(Starts(1));
        }

        [Fact]
        public void AtSyncTime_ReaderThatDoesNotStart_TickGivesUp()
        {
            // A lock left by a reader that died in its start keeps mono-service from starting it.
            File.WriteAllText("/tmp/" + reader + ".exe.lock", "999999");
            SyncTimes(Time(Now), "");

            System.Threading.Tasks.Task<string> tick = System.Threading.Tasks.Task.Run(() => Tick());

            Assert.True(tick.Wait(TimeSpan.FromSeconds(60)));
            Assert.Contains("Status: Stopped", tick.Result);
            Assert.DoesNotContain("Service Started!!", tick.Result);
        }

        [Fact]
        public void AtAnotherMinute_NothingIsRestarted()
        {
            StartReader();
            string pid = Lock;
            SyncTimes(Time(DateTime.Now.AddMinutes(-2)), Time(DateTime.Now.AddMinutes(2)));

            string log = Tick();

            Assert.Contains("Databse connection established....", log);
            Assert.DoesNotContain("Attempting", log);
            Assert.Equal(pid, Lock);
        }

        [Fact]
        public void Tick_FailingDatabase_IsLoggedAndNextTickTriesAgain()
        {
            AccessSchool();
            Settings("DataPath", StandIns.Data + "/missing");
            Assert.Contains("Parent Login Main Service Error: ", Tick());

            Settings("DataPath", StandIns.Data);
            Assert.Contains("Databse connection established....", Tick());
        }

        [Fact]
        public void Stop_StopsReaderOfItsKind()
        {
            AccessSchool();
            StartReader();
            Tick();

            typeof(Service1).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Service1(), null);

            Assert.Contains("Parent Login Main Service stopped....", Read(MainLog));
            WaitFor(() => Lock == "");
            Assert.Contains("Parent Login Read Service stopped....", Read(StandIns.Log));
        }
    }
}
