// Stand-in for System.ServiceProcess.ServiceController, whose members throw NotImplementedException under
// Mono on Linux. Compiled into PLSMain off Windows only. It hands on to mono-service, which runs the
// services here: a service runs while mono-service's lock file /tmp/<ServiceName>.exe.lock names a live
// process; Start runs mono-service on <folder of this exe>/<ServiceName>.exe; Stop sends SIGTERM, which
// makes the service run its OnStop.
using System.Diagnostics;
using System.IO;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        public ServiceController()
        {
        }

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; set; }

        public ServiceControllerStatus Status
        {
            get { return Pid() > 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }

        /// <summary>Status is read anew at each call.</summary>
        public void Refresh()
        {
        }

        public void Start()
        {
            string folder = Path.GetDirectoryName(typeof(ServiceController).Assembly.Location);
            Process.Start(new ProcessStartInfo("mono-service", "-d:/ \"" + Path.Combine(folder, ServiceName + ".exe") + "\"")).WaitForExit();
        }

        /// <summary>Nothing is held between calls.</summary>
        public void Close()
        {
        }

        public void Stop()
        {
            int pid = Pid();
            if (pid > 0)
                Process.Start(new ProcessStartInfo("kill", "-TERM " + pid) { UseShellExecute = false }).WaitForExit();
        }

        int Pid()
        {
            int pid;
            try
            {
                if (int.TryParse(File.ReadAllText("/tmp/" + ServiceName + ".exe.lock").Trim(), out pid) && Directory.Exists("/proc/" + pid))
                    return pid;
            }
            catch (IOException)
            {
                // no lock file, or mono-service removed it as it stopped
            }
            return 0;
        }
    }
}
