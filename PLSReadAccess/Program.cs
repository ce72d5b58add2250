/*
 * Starts Service1 in one of two ways: as a console run that calls OnStart directly, or under the
 * Service Control Manager through ServiceBase.Run.
 */
using System.ServiceProcess;
using System;

namespace PLSReadAccess
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // This is true when the program is launched from a console or debugger, and false when
            // the Service Control Manager starts it.
            if (Environment.UserInteractive)
            {
                Service1 service = new Service1();
                service.TestStartupAndStop(args);
            }
            else
            {
                ServiceBase[] ServicesToRun = new ServiceBase[]
                {
                  new Service1()
                };

                ServiceBase.Run(ServicesToRun);
            }
        }
    }
}
