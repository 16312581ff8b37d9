/*
 * Process entry point that sets process-wide flags marking this process as the service, then
 * initializes debugging, logging, localization and the managers the service relies on. It reads
 * the configured log level and registers global handlers for first-chance, unhandled and
 * unobserved-task exceptions. Finally ServiceBase.Run hands control to the service control manager
 * and blocks until the service stops.
 */
using GlobalStuff;
using MyLogManager;
using ServiceManagers.API;
using ServiceManagers.AviraBridge;
using ServiceManagers.ServiceRoutine;
using ServiceManagers.ServiceRoutine.Toogle;
using ServiceManagers.TCP;
using System;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading.Tasks;


// Entry point for the AV Service
namespace LandeFenService
{
    static class ServiceMainEntry
    {


        static void Main()
        {

            Variables.RunningAsService = true;
            Variables.CrtProcessType = Enums.LandeFenProcessType.Service;


            Dbg.Init("#");

            // Init-ul loggerelor suprem
            MyLogManager.MyLoggers.Init("avsvc");
            Localizer.Init();

            BridgeOnAccess.Init();
            DormeNix.Managers.StatManager.Init();

            // 1-all, 0-nada
            Variables.LogLevel = ConfigApi.GetIntValue(Enums.ConfigKeys.LOG_LEVEL);
            // Any level above 0 turns AvLog2 output on, so the "started" line below is written
            // only when logging is enabled.
            MyLogManager.MyLoggers.AvLog2Enabled = Variables.LogLevel > 0;
            MyLogManager.MyLoggers.AvLog2("LandeFenService.exe started");
            Util.TaskRun("InitService-InitAppCenter_Async", delegate ()
            {
                MyLogManager.MyLoggers.InitAppCenter_Async(ConfigApi.GetBoolValue(Enums.ConfigKeys.LogOperationStateToCloud));
            });

            AppDomain.CurrentDomain.FirstChanceException += MyLoggers.FirstChanceExceptionLogger;
            AppDomain.CurrentDomain.UnhandledException += (sender, eventArgs) => 
            MyLoggers.OnInternalError(
                "Current Domain Unhandled Exception: " + (eventArgs.ExceptionObject as Exception).ToString()
                );
            TaskScheduler.UnobservedTaskException += (sender, eventArgs) => 
            MyLoggers.OnInternalError(
                "Unobserved Task Exception: " + eventArgs.Exception.ToString()
                );

            // Everything above must already be set up, because the service constructor and OnStart
            // log through the loggers initialized here.
            ServiceBase.Run(new ServiceBase[] { new LandeFenService() });
        }

    }
}
