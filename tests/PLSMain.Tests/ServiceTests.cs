using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Timers;
using PLSReadSql.Tests;
using Xunit;

namespace PLSMain.Tests
{
    [Collection("stand-ins")]
    public class ServiceTests : IDisposable
    {
        const string MainLog = "/C:/LORRATRA/ParentLoginSync/PLSMainlog.txt";
        const string ReaderLock = "/tmp/PLSReadSql.exe.lock";
        readonly StandIns standIns;

        public ServiceTests(StandIns standIns)
        {
            this.standIns = standIns;
            standIns.Reset();
            File.Delete(MainLog);
        }

        public void Dispose()
        {
            if (File.Exists(ReaderLock))
                Process.Start("kill", "-TERM " + File.ReadAllText(ReaderLock)).WaitForExit();
            WaitFor(() => !File.Exists(ReaderLock));
        }

        static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
        }

        static string Read(string path) { return File.Exists(path) ? File.ReadAllText(path) : ""; }

        static void StartReader()
        {
            Process.Start("mono-service", "-d:/ " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PLSReadSql.exe")).WaitForExit();
            WaitFor(() => Read(StandIns.Log).Contains("Fees Collection Sync Finished"));
        }

        static string Tick()
        {
            MethodInfo tick = typeof(Service1).GetMethod("timer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance);
            tick.Invoke(new Service1(), new object[] { null, null });
            return Read(MainLog);
        }

        static void SyncTimes(string first, string second)
        {
            StandIns.Execute("REGLOG", "UPDATE FeesSyncSettings SET SyncTime1 = '" + first + "', SyncTime2 = '" + second + "'");
        }

        static string Now { get { return DateTime.Now.ToString("h:mm tt", CultureInfo.InvariantCulture); } }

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
            string pid = File.ReadAllText(ReaderLock);
            SyncTimes(Now, "11:59 PM");

            string log = Tick();

            Assert.Contains("Attempting to Stop!", log);
            Assert.Contains("Service Stopped!!", log);
            Assert.Contains("Service Started!!", log);
            Assert.NotEqual(pid, File.ReadAllText(ReaderLock));
            Assert.Contains("Parent Login Read Service stopped....", Read(StandIns.Log));
        }

        [Fact]
        public void Stop_StopsReader()
        {
            StartReader();

            typeof(Service1).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Service1(), null);

            Assert.Contains("Parent Login Main Service stopped....", Read(MainLog));
            WaitFor(() => !File.Exists(ReaderLock));
            Assert.Contains("Parent Login Read Service stopped....", Read(StandIns.Log));
        }
    }
}
