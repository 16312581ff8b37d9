/*
 * Static routines for starting the service, stopping it and processing its named events.
 * OnServiceStart starts the TCP listener and a timer that deletes old log files. On non-server
 * Windows it also starts a timer that relaunches the tray executable when it is not running. It
 * then starts background tasks for bridge and update initialization and for the event processor
 * thread. Stopping hinges on Variables.StoppingService and the StoppingSvc event:
 * RaiseServiceStopInternalSignal sets both once, the processor thread wakes and exits, and the
 * tray timer disposes itself on its next tick. OnServiceStop then saves statistics and stops
 * on-access scanning and TCP.
 */
using DormeNix.Managers;
using GlobalStuff;
using ServiceManagers.API;
using ServiceManagers.AviraBridge;
using ServiceManagers.ServiceRoutine;
using ServiceManagers.TCP;
using ServiceManagers.ServiceRoutine.Toogle;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Threading.Timer;

namespace LandeFenService
{
    public class ServiceRoutines
    {
        /// <summary>
        /// Counts consecutive failed tray launches. Any successful launch resets it to 0; when it
        /// reaches LandeFenTrayStartMaxRetryCount, the watchdog timer is disposed.
        /// </summary>
        private static int landeFenTrayStartTryCount = 0;
        /// <summary>
        /// Timers are held in static fields so they stay referenced, and keep firing, after
        /// OnServiceStart returns.
        /// </summary>
        private static Timer deprecatedLogsCheckTimer;
        private static Timer avTrayWatchdogTimer;

        public static void OnServiceStart()
        {
            try
            {
                MyLogManager.MyLoggers.AvLog2("LandeFenService | Initializing ...");
                Tcp.Start();
                MyLogManager.MyLoggers.AvLog2Warn("Started TCP on 7172 ( user/pass )");
                
                // The first sweep runs 30 s after start, then one runs every
                // DeprecatedLogCheckIntervalMs. Files older than MaxAllowedLogAgeDays are
                // selected. Each failed delete is logged and skipped, so one locked file does not
                // block the rest.
                deprecatedLogsCheckTimer = new Timer(delegate (object arg)
                {
                    foreach (string logFile in Util.EnumerateAllFilesOlderThan(TimeSpan.FromDays(Variables.MaxAllowedLogAgeDays), Variables.LogFolder))
                    {
                        try
                        {
                            FileInfo fileInfo = new FileInfo(logFile);
                            MyLogManager.MyLoggers.AvLog2Warn(string.Format("Deleting deprecated log file '{0}' ({1} bytes, lastWriteTime={2})", logFile, fileInfo.Length, fileInfo.LastWriteTime));
                            File.Delete(logFile);
                        }
                        catch (Exception ex)
                        {
                            MyLogManager.MyLoggers.AvLog2Error("Could not delete deprecated log file " + logFile, ex);
                        }
                    }
                }, null, 30000, Variables.DeprecatedLogCheckIntervalMs);

                // On Windows Server no tray watchdog is created, and avTrayWatchdogTimer stays
                // null.
                if (!BaseServiceRoutine.RunningOnWindowsServer)
                {
                    avTrayWatchdogTimer = new Timer(delegate (object arg)
                    {
                        Thread.CurrentThread.IsBackground = true;
                        // Once the stop flag is set, the timer disposes itself from its own
                        // callback instead of launching the tray during shutdown.
                        if (Variables.StoppingService)
                        {
                            avTrayWatchdogTimer.Dispose();
                            return;
                        }
                        if (!BaseServiceRoutine.IsLandeFenTray_Running())
                        {
                            MyLogManager.MyLoggers.AvLog2("Starting " + Variables.TrayExeFullPath + " from service...");
                            // Example with a maximum retry count of 3: two failures leave the
                            // count at 2, and a success resets it to 0. Three failures in a row
                            // take it to 3, the timer is disposed, and the tray is not relaunched
                            // again for the rest of this run.
                            if (Util.SvcStartGuiProcess(Variables.TrayExeFullPath) == 0)
                            {
                                landeFenTrayStartTryCount = 0;
                            }
                            else if (++landeFenTrayStartTryCount >= Variables.LandeFenTrayStartMaxRetryCount)
                            {
                                MyLogManager.MyLoggers.AvLog2("Started LandeFenTray.exe from service {0} times, stoping timer", Variables.LandeFenTrayStartMaxRetryCount);
                                avTrayWatchdogTimer.Dispose();
                            }
                        }
                    }, null, 10000, Variables.LandeFenTrayStartTryInterval);

                }

                // The two folders are cleared of "*.ToDel" files only after the bridge and update
                // initialization calls have returned, because all of them run in order inside this
                // one delegate.
                Util.TaskRun(
                    "InitService - Async stuff", true, 
                    delegate ()
                    {
                        ToogleBridge.Service_InitSavapi();

                        UpdateApi.Init();

                        Util.SafeDeleteFiles(Variables.SavapiFolder, "*.ToDel");
                        Util.SafeDeleteFiles(Variables.SavapiFolder2, "*.ToDel");
                    }
                    );

                // o launchest ...
                Util.TaskRun("SvcEventsProcessor_Thread", true, SvcEventsProcessor_Thread);
                MyLogManager.MyLoggers.AvLog2("LandeFenService | Initialize DONE");
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so OnStart still completes and sets
                // ServiceInitialized. Anything started before the failure, such as TCP or the
                // timers, keeps running.
                MyLogManager.MyLoggers.AvLog2("ERROR BARIER | Init AV Service | " + e?.ToString());
            }
        }

        private delegate void CloseMethod(Form form);
        public static Object RaiseServiceStopInternalSignal_SyncObj = new Object();

        /// <summary>
        /// StoppingSvc is signalled at most once, however many of OnStop, OnShutdown and Dispose call
        /// this. StoppingService is set before the event, so when WaitAny wakes the processor
        /// thread it sees the flag and leaves its loop.
        /// </summary>
        public static void RaiseServiceStopInternalSignal()
        {
            lock (RaiseServiceStopInternalSignal_SyncObj)
                if (Variables.StoppingService == false)
                {
                    Variables.StoppingService = true;
                    Variables.SetLandeFenSvcEvent(Variables.SvcEvent.StoppingSvc);
                }
        }


        public static void OnServiceStop()
        {
            // Repeated so that a caller of OnServiceStop alone still releases the processor
            // thread. When OnStop already raised the signal, this call does nothing.
            RaiseServiceStopInternalSignal();

            try
            {

                MyLogManager.MyLoggers.AvLog2("LandeFenService | Uninitializing ...");

                // Statistici, pe langa save-ul cat mai frecvent, le mai salvam aici
                
                StatManager.Save();

                // On-access scanning is stopped only when it is enabled. Its events processor
                // thread is stopped either way, and the TCP instance is stopped last.
                if (BridgeOnAccess.OnAccessEnabled)
                {
                    BridgeOnAccess.OnAccessStopScan(true);
                }
                BridgeOnAccess.StopOAEventsProcessorThread();
                Tcp.StopInstance();

                MyLogManager.MyLoggers.AvLog2("LandeFenService | Uninitialize DONE");
            }
            catch (Exception e)
            {
                MyLogManager.MyLoggers.AvLog2("ERROR BARIER | Deinit AV Service | " + e?.ToString());
            }
        }


        public static void OnShutdown()
        {
        }

        /// <summary>
        /// Creates one named auto-reset event (evtCount is 1), named from SvcEventIDs[0], with an
        /// access rule that grants full control to LocalSystem. There are up to 9 attempts, each
        /// failure followed by a 300 ms sleep, so about 2.7 s of sleep when all fail. If every
        /// attempt fails, or the security objects cannot be built, the process exits with code 0.
        /// An already existing event with the same name is opened and only logged.
        /// </summary>
        private static EventWaitHandle[] CreateSvcEvtArray(out Int32 evtCount)
        {
            evtCount = 1;
            EventWaitHandleSecurity svcEvtSecurity;
            EventWaitHandle[] result = null;
            EventWaitHandleSecurity[] svcEvtSecurityArray = null;
            try
            {
                EventWaitHandleSecurity guiEvtSecurity = new EventWaitHandleSecurity();
                guiEvtSecurity.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), EventWaitHandleRights.FullControl, AccessControlType.Allow));
                svcEvtSecurity = new EventWaitHandleSecurity();
                svcEvtSecurity.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), EventWaitHandleRights.FullControl, AccessControlType.Allow));

                result = new EventWaitHandle[evtCount];
                svcEvtSecurityArray = new EventWaitHandleSecurity[] { svcEvtSecurity };
            }
            catch (Exception e)
            {
                MyLogManager.MyLoggers.OnInternalError("SEA", e);
                Environment.Exit(0);
            }
            Boolean eventsCreated = false;
            for (int crtTry = 0; crtTry < 9; ++crtTry)
            {
                try
                {
                    for (int i = 0; i < evtCount; ++i)
                    {
                        // A retry creates only the slots that are still null, so handles made in
                        // an earlier attempt are kept.
                        if (result[i] == null)
                        {
                            result[i] = new EventWaitHandle(false, EventResetMode.AutoReset, Variables.SvcEventIDs[i], out bool createdNew, svcEvtSecurityArray[i]);
                            if (!createdNew)
                            {
                                MyLogManager.MyLoggers.AvLog2Error(String.Format("SvcEventsProcessor_Thread EventWaitHandle({0}, {1}) createdNew = false", i, Variables.SvcEventIDs[i]));
                            }
                        }
                    }
                    eventsCreated = true;
                    break;
                }
                catch (Exception e)
                {
                    MyLogManager.MyLoggers.AvLog2Error("SvcEventsProcessor_Thread could not initialize events table (maybe another instance is already running)", e);
                    Thread.Sleep(300);
                }
            }
            if (!eventsCreated)
            {
                MyLogManager.MyLoggers.OnInternalError("SvcEventsProcessor_Thread could not initialize events table in expected time frame (probably another instance is already running)");
                Environment.Exit(0);
            }
            return result;
        }
        /// <summary>
        /// Waits on the service events until the stop flag is set. Index 0 is StoppingSvc; any other index
        /// is logged and ignored.
        /// </summary>
        static void SvcEventsProcessor_Thread()
        {
            // Built on this thread before the loop starts. If creation fails, the whole process
            // exits inside CreateSvcEvtArray and this method never continues.
            EventWaitHandle[] wh = CreateSvcEvtArray(out Int32 evtCount);
            while (Variables.StoppingService == false)
            {
                Int32 sig;
                try
                {
                    // Blocks with no timeout, so StoppingService is re-checked only after an event
                    // is signalled or WaitAny throws. An exception is logged and the loop waits
                    // again.
                    sig = WaitHandle.WaitAny(wh);
                    MyLogManager.MyLoggers.AvLog2("Sepr->" + sig);
                }
                catch(Exception e)
                {
                    MyLogManager.MyLoggers.AvLog2Error("SvcEventsProcessor_Thread WaitAny", e);
                    continue;
                }

                // event 0 = QUIT_EVT
                if (sig != 0)
                {
                    MyLogManager.MyLoggers.OnInternalError("Unhandled case in SvcEventsProcessor_Thread(): " + sig);
                    continue;
                }
            }
        }


    }
}
