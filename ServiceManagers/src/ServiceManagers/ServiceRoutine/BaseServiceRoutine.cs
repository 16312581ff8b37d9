/*
 * Static helpers shared by the service routines: an internet reachability probe, killing processes
 * by name, single-instance detection of the tray through a named mutex, a cached Windows Server
 * check read from the registry, and a licence recheck. TriggerLicenseRecheck builds on the mutex
 * probe: if the tray is not running it starts the GUI first, then signals the tray's event.
 */
using GlobalStuff;
using ServiceManagers.API;
using MyLogManager;
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using Avira.SavapiNET;
using DormeNix.Managers;
using ServiceManagers.AviraBridge;


namespace ServiceManagers.ServiceRoutine
{
    public class BaseServiceRoutine
    {
        /// <summary>
        /// Success only means the request opened a response stream. The body is never read, and any
        /// exception, such as DNS failure or a timeout, gives false.
        /// </summary>
        protected static bool Service_IsInternetOn()
        {
            try
            {
                using (System.Net.WebClient client = new System.Net.WebClient())
                {
                    using (System.IO.Stream stream = client.OpenRead("http://google.com/generate_204"))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }


        public static void KillProcessByName(String processName)
        {
            try
            {
                Process[] processes = Process.GetProcessesByName(processName);
                // Each kill is wrapped separately, so a process that cannot be killed or has
                // already exited is logged and the remaining ones are still tried.
                foreach (Process openProcess in processes)
                {
                    try
                    {
                        openProcess.Kill();
                    }
                    catch (Exception e)
                    {
                        MyLoggers.AvLog2Error("Kill(" + processName + ")", e);
                    }
                }
            }

            catch (Exception e)
            {
                MyLoggers.AvLog2Error("KillProcessByName " + processName, e);
            }

        }

        public static int GetCurrentThreadId()
        {
            return AppDomain.GetCurrentThreadId();
        }

        public static bool IsLandeFenTray_Running()
        {
            Mutex landeFenTrayMutex = null;
            bool createdNew = false;
            try
            {
                // Probes by trying to create the named mutex: createdNew is false when the name
                // already exists, meaning another instance holds it.
                landeFenTrayMutex = new Mutex(true, Variables.TraySingleInstanceMutexName, out createdNew);
            }
            catch (Exception e)
            {
                MyLoggers.AvLog2Error("IsLandeFenTray_Running", e);
            }
            finally
            {
                // Only a mutex this call created is owned and may be released. It is disposed in
                // every case, so the probe does not keep the name alive.
                if (createdNew)
                {
                    try
                    {
                        landeFenTrayMutex?.ReleaseMutex();
                    }
                    catch (Exception e)
                    {
                        MyLoggers.AvLog2Error("landeFenTrayMutex.ReleaseMutex()", e);
                    }
                }
                try
                {
                    landeFenTrayMutex?.Dispose();
                }
                catch (Exception e)
                {
                    MyLoggers.AvLog2Error("landeFenTrayMutex.Dispose()", e);
                }
            }
            // If creating the mutex threw, createdNew stays false and the tray is reported as
            // running.
            return !createdNew;
        }

        private static bool? _runningOnWindowsServer = null;

        public static bool RunningOnWindowsServer
        {
            get
            {
                if (_runningOnWindowsServer == null)
                {
                    // Set before the read, so a failed or missing read caches false. A null value
                    // throws on ToString and lands in the catch.
                    _runningOnWindowsServer = false;
                    try
                    {
                        string productName = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\", "ProductName", null).ToString(); 
                        if (!string.IsNullOrEmpty(productName))
                        {
                            // For example, "Windows Server Standard" matches case-insensitively
                            // and gives true.
                            if (productName.IndexOf("server", StringComparison.OrdinalIgnoreCase) != -1)
                            {
                                _runningOnWindowsServer = true;
                                // Reading the property here returns the cached true, so it does
                                // not recurse.
                                MyLoggers.AvLog2("RunningOnWindowsServer = " + RunningOnWindowsServer);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        MyLoggers.AvLog2Error("Read Windows ProductName", e);
                    }
                }
                return (bool)_runningOnWindowsServer;
            }
        } 

        public static bool TriggerLicenseRecheck()
        {
            MyLoggers.AvLog2("TriggerLicenseRecheck()");
            if (!IsLandeFenTray_Running())
            {
                // A non-zero result from the launch is treated as failure, and no event is sent.
                var result = Util.SvcStartGuiProcess(Variables.GuiExeFullPath + " 0", false);
                if (result != 0)
                {
                    return false;
                }
                // Waits one second after the launch before signalling the tray.
                Thread.Sleep(1000);
            }
            return Variables.SetLandeFenTrayEvent(Variables.TrayEvent.VerifyLicenseActivation);
        }
    }
}
