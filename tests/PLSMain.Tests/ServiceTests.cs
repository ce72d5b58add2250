using System;
using System.IO;
using System.Reflection;
using System.Timers;
using Xunit;

namespace PLSMain.Tests
{
    public class ServiceTests
    {
        const string MainLog = "/C:/LORRATRA/ParentLoginSync/PLSMainlog.txt";

        public ServiceTests()
        {
            // As a Windows service works in the system folder, the services' C:\ paths are
            // relative to / here (MONO_IOMAP=all).
            Environment.CurrentDirectory = "/";
            Directory.CreateDirectory("/C:/LORRATRA/ParentLoginSync");
        }

        [Fact]
        public void TestStartupAndStop()
        {
            File.Delete(MainLog);
            Service1 service = new Service1();
            Console.SetIn(new StringReader(Environment.NewLine));

            service.TestStartupAndStop(null);

            Assert.Contains("Main Service Starting...", File.ReadAllText(MainLog));
            Timer timer = (Timer)typeof(Service1).GetField("timer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.True(timer.Enabled);
            Assert.Equal(60000, timer.Interval);
            timer.Stop();
        }
    }
}
