/*
 * Entry point that runs ServiceMain either as a Windows service or, when started interactively,
 * inside this process. A named global mutex stops a second copy from starting. The logger is then
 * started and the file version is logged before the service begins.
 */
using System;
using System.Threading;
using System.ServiceProcess;
using DataMigration.Utilities;
using System.Diagnostics;
using System.Reflection;

namespace dmService
{
    static class Program
    {
        static Mutex mutex = null;
        static ServiceMain service;
        static Semaphore exitSem = new Semaphore(0, 1);
        

        static void Main()
        {
            bool createNew;
            // Start to protect from started more than once.
             mutex = new System.Threading.Mutex(true, @"Global\com.evritra.datamigration.dmservice.runonce", out createNew);
             // The mutex is held in a static field for the life of the process. A second instance
             // finds that it already exists and returns before logging anything.
             if (!createNew) return;

            // Start the logger.
            LogHelper.InitiateLogger(LogHelper.Logger, "MaService");
            LogHelper.Logger.Trace(@"AppVersion:{0}", FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);

            // Start the service main .
            service = new ServiceMain();
            // For running in developer mode.
            if (Environment.UserInteractive)
            {
                service.Start();
                // In interactive mode the main thread blocks on this semaphore, which was created
                // with a count of zero. Stop runs only after the semaphore is released.
                exitSem.WaitOne();
                service.Stop();
            }
            else
            {
                ServiceBase.Run(new ServiceBase[] { service });
            }
        }
    }
}
