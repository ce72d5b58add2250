/*
 * Chooses how to run the service: as a console program for testing, or under the Windows service
 * control manager.
 */
using System;
using System.ServiceProcess;

namespace PLSReadSql
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // ServiceBase.Run expects a launch by the service control manager, so interactive runs
            // call the start logic directly.
            if (Environment.UserInteractive)
        {
            Service1 service = new Service1();
            service.TestStartupAndStop(null);
        }
                else
                {
                    ServiceBase[] ServicesToRun;
                    ServicesToRun = new ServiceBase[]
                    {
                        new Service1()
                    };
                    ServiceBase.Run(ServicesToRun);
                }
        }
    }
}
