/*
 * Windows service class whose start, stop and shutdown callbacks hand the actual work to
 * ServiceRoutines. OnStart launches two tasks through Util.TaskRun. The first initializes
 * licensing; if a License value is stored under the service's registry key, it passes that value
 * to the GUI executable and deletes the value when that process returns 0. The second keeps asking
 * the service control manager for more start time until the static ServiceInitialized flag becomes
 * true. OnStop, OnShutdown and Dispose each raise the internal stop signal first, so the event
 * processor thread is released whichever of them ends the service.
 */
using GlobalStuff;
using ServiceManagers.API;
using ServiceManagers.ServiceRoutine;
using System;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading;

namespace LandeFenService
{
    /// <summary>
    /// Service host registered as LANDEFEN. CanShutdown makes the service control manager call
    /// OnShutdown at system shutdown.
    /// </summary>
    public class LandeFenService : ServiceBase
    {
        /// <summary>
        /// Set only at the end of OnStart, whether ServiceRoutines.OnServiceStart returned normally
        /// or threw; the extra-time task polls it to know when to stop asking.
        /// </summary>
        static Boolean ServiceInitialized;
        /// <summary>
        /// Capability flags are set before InitializeComponent. Any exception is only logged, so
        /// the object is still constructed and handed to ServiceBase.Run.
        /// </summary>
        public LandeFenService()
        {
            try
            {
                CanShutdown = true;
                CanHandleSessionChangeEvent = true;
                CanHandlePowerEvent = true;
                AutoLog = true;

                InitializeComponent();
            }
            catch (Exception e)
            {
                MyLogManager.MyLoggers.AvLog2Error("LandeFenService()", e);
            }
        }


        protected override void OnStart(string[] args)
        {
            try
            {
                Util.TaskRun(
                    "OnStart-InitLicense",
                    true,
                    delegate ()
                    {
                        //
                        // Init Licensing
                        //
                        LicensingManager.Init(null);
                        try
                        {
                            // Opened writable because the License value is deleted after a
                            // successful activation. The key path matches the ServiceName that
                            // InitializeComponent sets. A null key is reported as an internal
                            // error and licensing activation is skipped.
                            using (Microsoft.Win32.RegistryKey landeFenSubkey
                                = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LANDEFEN", true))
                            {
                                if (landeFenSubkey != null)
                                {
                                    String licKeyName = "License";
                                    String licLine = landeFenSubkey.GetValue(licKeyName)?.ToString();
                                    if (!String.IsNullOrEmpty(licLine))
                                    {
                                        MyLogManager.MyLoggers.AvLog2("Activating license...");
                                        // The stored license line is appended as a command-line
                                        // argument to the GUI executable. A return code of 0
                                        // counts as success. Any other code is logged and the
                                        // value stays in the registry, so the next start reads it
                                        // and tries again.
                                        Int32 rc = Util.SvcStartGuiProcess(Variables.GuiExeFullPath + " " + licLine, true);
                                        if (rc == 0)
                                        {
                                            MyLogManager.MyLoggers.AvLog("License activated successfully");

                                            try
                                            {
                                                // Removing the value stops the activation from
                                                // repeating on later starts. A failure here is only
                                                // logged and does not affect the activation that
                                                // already succeeded.
                                                landeFenSubkey.DeleteValue(licKeyName);
                                            }
                                            catch (Exception ex)
                                            {
                                                MyLogManager.MyLoggers.AvLog2Error("Activation", ex);
                                            }
                                        }
                                        else
                                        {
                                            MyLogManager.MyLoggers.AvLogError("Activation: " + rc);
                                        }
                                    }
                                }
                                else
                                {
                                    MyLogManager.MyLoggers.OnInternalError("Could not open services key");
                                }
                            }

                        }
                        catch (Exception)
                        {
                        }
                    }
                    );

                // pentru ca cu toate combogardurile cu task-urile ideea mai veche de a apela RequestAdditionalTime(20000) nu mai
                // functioneaza, trebuie sa apelam nefericitul asta peridoic
                Util.TaskRun(
                    "OnStart-RequestAdditionalTime",
                    true,
                    delegate ()
                    {
                        // The first request comes 10 s in, then one every 10 s while
                        // ServiceInitialized is false. Each asks for 20 000 ms, twice the polling
                        // interval. Once OnStart sets the flag, the loop ends after its current
                        // sleep.
                        Thread.Sleep(10000);
                        while (ServiceInitialized == false)
                        {
                            MyLogManager.MyLoggers.AvLog2("OnStart.RequestAdditionalTime()");
                            try
                            {
                                RequestAdditionalTime(20_000);
                            }
                            catch (Exception e)
                            {
                                MyLogManager.MyLoggers.AvLog2Error("OnStart.RequestAdditionalTime()", e);
                            }
                            Thread.Sleep(10000);
                        }
                    }
                    );
                // Runs on the start thread. ServiceInitialized is set only after this returns or
                // throws, and that ends the extra-time requests.
                ServiceRoutines.OnServiceStart();
                MyLogManager.MyLoggers.AvLog2("[!] Service Started SUCCESS");
            }
            catch (Exception e)
            {
                MyLogManager.MyLoggers.OnInternalError("Service OnStart()", e);
            }
            ServiceInitialized = true;
        }


        protected override void OnStop()
        {
            // Raised before any other stop work, so the event processor thread can leave its wait
            // even if OnServiceStop throws. OnServiceStop raises it again, but the lock inside
            // turns that second call into a no-op.
            ServiceRoutines.RaiseServiceStopInternalSignal();
            try
            {

                MyLogManager.MyLoggers.AvLogWarn("Service is being Stopped ...");
                ServiceRoutines.OnServiceStop();
                // Reached only if OnServiceStop did not throw; otherwise control jumps to the
                // catch and the success line is not logged.
                WSC.SendMsg("disable");
                MyLogManager.MyLoggers.AvLog2Warn("[!] Service Stopped SUCCESS");
            }
            catch (Exception e)
            {
                MyLogManager.MyLoggers.OnInternalError("Service OnStop()", e);
            }
        }

        protected override void OnShutdown()
        {
            // At system shutdown the service control manager calls OnShutdown rather than OnStop,
            // so the stop signal has to be raised here too. ServiceRoutines.OnShutdown has an
            // empty body.
            ServiceRoutines.RaiseServiceStopInternalSignal();
            ServiceRoutines.OnShutdown();
            base.OnShutdown();
        }

        protected override void OnContinue()
        {
        }

        protected override void OnCustomCommand(int command)
        {
        }

        protected override void OnPause()
        {
        }

        /// <summary>
        /// Returns whatever the base class returns, so power events reach this service because of
        /// CanHandlePowerEvent but get no handling of their own.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            return base.OnPowerEvent(powerStatus);
        }

        /// <summary>
        /// Session change notifications are delivered because of CanHandleSessionChangeEvent but
        /// are ignored.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
        }

        protected override void Dispose(bool disposing)
        {
            // Covers disposal without OnStop or OnShutdown having run; if either already raised
            // the signal, this call does nothing.
            ServiceRoutines.RaiseServiceStopInternalSignal();
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// ServiceName must stay equal to the registry key name that OnStart's licensing task
        /// opens.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "LANDEFEN";
        }

        #endregion

    }
}
