/*
 * Runs Service1 under the service control manager, or, from a console, calls its OnStart directly
 * and exits once Enter is pressed.
 */
using System;
using System.ServiceProcess;

namespace PLSMain
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (Environment.UserInteractive)
            {
                Service1 service = new Service1();
                service.TestStartupAndStop(args);
            }
            else
            {
                ServiceBase.Run(new ServiceBase[]
                {
                    new Service1()
                });
            }
        }
    }
}
