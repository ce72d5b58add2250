using System;
using System.ServiceProcess;

namespace PLSMain
{
    static class Program
    {
        /// <summary>
        /// Never assigned, so OnStart always receives null when the program is run from a console.
        /// </summary>
        static readonly string[] args;

        static void Main(string[] args)
        {
            // Running from a console or debugger takes the test path; running under the Service
            // Control Manager takes ServiceBase.Run.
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
