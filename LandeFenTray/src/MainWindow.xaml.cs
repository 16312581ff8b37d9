/*
 * Keeps a tray icon whose image, tooltip and balloons follow the realtime (on-access) protection
 * status that the background service reports: enabled, disabled, or null when the query fails. The
 * constructor hooks global exception logging and starts a background task that initializes
 * licensing, reads the status and starts two timers, one polling the status and one running the
 * license check. It then finds the icon resource and starts a thread that waits on the tray event
 * handles and reacts to each signal. Every icon, tooltip and balloon change is queued to the UI
 * thread through Dispatcher.BeginInvoke. The static lastOA_processedVal holds the last status
 * acted on, so the poll timer and the event thread show a balloon only when it changes. OnClosing
 * sets exitingTrayApp and signals TrayClosed to stop the event loop, then disposes the icon.
 */
using Hardcodet.Wpf.TaskbarNotification;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GlobalStuff;
using System.Linq;
using GlobalStuff.ComBasic;
using GlobalStuff.ComBasic.LowLevelLogic;
using static GlobalStuff.Enums;

namespace LandeFenTray
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Indexed by the WaitAny result of the event loop, so the order of these eight entries
        /// must match the order of the event handles. An empty entry makes the loop fall back to
        /// the default status text, and an index past the eighth entry throws, which the loop's
        /// inner catch logs.
        /// </summary>
        public static string[] TrayEventTooltips =
        {
            string.Empty,
            Localizer.Res("IDS_TY_PerformingScheduledUpdate:Performing Scheduled Update"),
            Localizer.Res("IDS_TY_PerformingScheduledScan:Performing Scheduled Scan"),
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty
        };

        /// <summary>
        /// Maps the three-state status to its text: null gives the stopped text, because
        /// ReadOnAccessStatusFromSvc returns null on any failed query; true gives enabled and false
        /// gives disabled.
        /// </summary>
        private string DefaultTooltip(bool? onAccessEnabled)
            => onAccessEnabled == null ? Localizer.Res("IDS_TY_ServiceStopped:Service stopped") :
                                         onAccessEnabled == true ?
                                           Localizer.Res("IDS_TY_RealtimeProtectionEnabled:Realtime protection enabled") :
                                           Localizer.Res("IDS_TY_RealtimeProtectionDisabled:Realtime protection disabled");

        #region Tray and Baloon Stuff

        /// <summary>
        /// Null until the constructor finds the resource, and again after OnClosing, so every user
        /// checks it before touching the icon.
        /// </summary>
        private TaskbarIcon taskbarIcon;

        private void SetTooltip(string tooltip)
        {
            if (taskbarIcon != null)
            {
                // Callers include the timer and the event thread, so the change is queued to the
                // UI thread. The field is read again when the queued action runs, so an icon
                // cleared in the meantime ends in the logged exception.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        taskbarIcon.ToolTipText = tooltip;
                    }
                    catch (Exception ex)
                    {
                        MyLogManager.MyLoggers.AvLog2Error("SetTooltip(" + tooltip + ")", ex);
                    }
                }));
            }
        }

        // not both Async and use await, avoids closing the task before the inner action is finished
        private void ShowBaloon_Async(string text, int baloonDuration = 3000)
        {
            // Each call takes a new sequence number, and only the task holding the newest number
            // hides the balloon. Example: call A gets 1, and call B gets 2 one second later; at 3
            // s A wakes, sees 2 ≠ 1 and leaves B's balloon up, and B hides it at 4 s.
            var crtBaloonIdx = Interlocked.Increment(ref lastBaloonIdx);

            Util.TaskRun("ShowBaloon_Async-ShowBalloonTip", () =>
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        taskbarIcon.ShowBalloonTip("Core Antivirus", text, BalloonIcon.Info);
                    }
                    catch (Exception ex)
                    {
                        MyLogManager.MyLoggers.AvLog2Error("ShowBalloonTip(" + text + ")", ex);
                    }
                }));

                // Blocks only the worker that runs this task, not the UI thread, for the balloon's
                // display time.
                Thread.Sleep(baloonDuration);

                // lastBaloonIdx is volatile, so this read sees increments made by later calls on
                // other threads.
                if (crtBaloonIdx == lastBaloonIdx)
                {
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            taskbarIcon.HideBalloonTip();
                        }
                        catch (Exception ex)
                        {
                            MyLogManager.MyLoggers.AvLog2Error("HideBalloonTip()", ex);
                        }
                    }));
                }
            });
        }
        #endregion Tray and Baloon Stuff

        public MainWindow()
        {
            Util.RefreshNotificationArea();
            // Logs every exception at the moment it is thrown, including those that are caught and
            // handled later.
            AppDomain.CurrentDomain.FirstChanceException += MyLogManager.MyLoggers.FirstChanceExceptionLogger;

            //this catches exceptions from all managed threads
            AppDomain.CurrentDomain.UnhandledException += (sender, eventArgs) =>
                MyLogManager.MyLoggers.OnInternalError("Current Domain Unhandled Exception: " + (eventArgs.ExceptionObject as Exception));

            // report exceptions in async tasks that don't have a handler
            TaskScheduler.UnobservedTaskException += (sender, eventArgs) =>
                MyLogManager.MyLoggers.OnInternalError("Unobserved Task Exception: " + eventArgs.Exception);

            // this catches Dispatcher exceptions
            Application.Current.DispatcherUnhandledException += (sender, eventArgs) =>
                MyLogManager.MyLoggers.OnInternalError("Dispatcher Unhandled Exception" + ": " + eventArgs.Exception);

            #region Other init

            // Covers only the synchronous part of the constructor; exceptions inside the
            // background task are not caught here.
            try
            {
                Util.TaskRun("MainWindow-LicensingManager.Init", true, () => //otherwise there's an ~2sec delay in starting the tray app
                {
                    LicensingManager.Init(null); //do it first so it doesn't conflict with the Gui that is starting up when its phony license times out

                    //Periodically check the on-access protection status
                    // Set the timer to fire after 1 minute
                    ckSvcStatusTimer = new Timer(arg => //any calls via ComProvider need to be executed on a thread pool thread since the core tray icon will stop responding...WPF issue...
                    {
                        try //NEVER let it throw
                        {
                            var onAccessEnabled = ReadOnAccessStatusFromSvc();
                            // Acts only on a change. Example: if the last value was null and the
                            // service now reports true, the icon switches to the "On" file, the
                            // tooltip becomes the enabled text and one balloon appears.
                            if (onAccessEnabled != lastOA_processedVal)
                            {
                                UpdateTrayIcon(onAccessEnabled);
                                var tooltip = DefaultTooltip(onAccessEnabled);
                                SetTooltip(tooltip);
                                ShowBaloon_Async(tooltip);
                                // Recorded only after the updates are queued, so a later tick with
                                // the same value does nothing.
                                lastOA_processedVal = onAccessEnabled;
                            }
                        }
                        catch (Exception ex)
                        {
                            MyLogManager.MyLoggers.AvLog2Error("SStatus", ex);
                        }
                    },
                                        null, /* state */
                                        Variables.CkSvcStatusTimerIntervalMs, /* dueTime - when first executed */
                                        Variables.CkSvcStatusTimerIntervalMs); /* period - delay between consecutive executions */

                    // Seeds lastOA_processedVal with the first reading, so a timer tick or status
                    // event shows a balloon only if the status differs from this starting value.
                    var onAccessEnabledMW = lastOA_processedVal = ReadOnAccessStatusFromSvc();
                    // Queued on the UI thread, so it runs only after the constructor has found the
                    // icon resource and neither update is dropped.
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        // update tray icon and tooltip
                        SetTooltip(DefaultTooltip(onAccessEnabledMW));
                        UpdateTrayIcon(onAccessEnabledMW);
                    }));

                    //start license check thread
                    LicenseVerificationTimer = new Timer(arg =>
                    {
                        // Runs first after 1 s and then every 5,400,000 ms (1000 × 60 × 90, that
                        // is 90 minutes).
                        VerifyLicenseActivation();
                    },
                        null, /* state */
                        1000, /* dueTime - when first executed */
                        1000 * 60 * 90); /* period - delay between consecutive executions */
                });

                // Runs while the background task may still be working; its first status update
                // waits on the dispatcher until the icon is found.
                InitializeComponent();

                // Looked up by resource key; a null result means no welcome balloon and no event
                // thread, and UpdateTrayIcon and SetTooltip turn into no-ops.
                taskbarIcon = (TaskbarIcon)TryFindResource("LandeFenTrayIcon"); //taskbarIcon
                if (taskbarIcon != null)
                {
                    //show "CORE Antivirus is now running" msg, then start thread that listens to tray events
                    ShowBaloon_Async(Localizer.Res("IDS_TY_YourComputerIsProtected:Your computer is protected by CORE Antivirus"));

                    // Started only after the icon exists, because the loop updates the tooltip and
                    // balloons.
                    Util.TaskRun("TrayEventsProcessor_Thread", true, TrayEventsProcessor_Thread);
                }
                else
                {
                    MyLogManager.MyLoggers.OnInternalError("LandeFenTray.MainWindow.TryFindResource failed");
                }

            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error("LandeFenTray.MainWindow", ex);
            }
            #endregion Other init
        }

        /// <summary>
        /// The flag is set before TrayClosed is signalled, so the waiting loop wakes, sees the flag
        /// and exits without handling the event. Only then is the icon hidden and disposed.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // exit the loop thread and dispose the icon
            exitingTrayApp = true;
            Variables.SetLandeFenTrayEvent(Variables.TrayEvent.TrayClosed);

            if (taskbarIcon != null)
            {
                taskbarIcon.Visibility = Visibility.Collapsed;
                taskbarIcon.Dispose();
                taskbarIcon = null;
            }
        }

        /// <summary>
        /// Runs the GUI executable with "00" for the short-timeout variant and "0" otherwise, waits
        /// up to 60,000 ms for it, and logs its exit code in decimal and hex.
        /// </summary>
        private static void VerifyLicenseActivation(bool shortTimeout = false)
        {
            var argString = shortTimeout ? "00" : "0";
            var svcExitCode = Util.ProcessExecute(Variables.GuiExeFullPath, argString, false, 60 * 1000);
            MyLogManager.MyLoggers.AvLog2($@"LVTimer() ==> {svcExitCode} [{svcExitCode:X}]");
        }

        /// <summary>
        /// Queries the service with ServiceQuery
        /// </summary>
        /// <returns>TRUE if On-Access enabled, FALSE if disabled, NULL if error</returns>
        public static bool? ReadOnAccessStatusFromSvc()
        {
            try
            {
                // Returns null, after logging, when the reply is null, has a different command
                // type, has blank data, or the query throws. Otherwise it returns whatever
                // Util.SafeConvertBool makes of the data.
                var dto = StaticComUi.ServiceQuery(SvCmd.RaGetOnAccessActualStatus, "");
                var dtoData = dto?.DataStr;
                // The null check on dto comes first, so dtoData is read only when a reply exists.
                if (dto != null && dto.Type == SvCmd.RaGetOnAccessActualStatus && dtoData.IsNotNullOrWhiteSpace())
                {
                    return Util.SafeConvertBool(dto.Data);
                }

                MyLogManager.MyLoggers.AvLog2Error($@"ReadOnAccessStatusFromSvc() => ({dto?.Type}, {dtoData})");
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error($@"ReadOnAccessStatusFromSvc()", ex);
            }

            return null;
        }

        /// <summary>
        /// Picks "On 001.ico" only for true; both false and null (service stopped) show "Off
        /// 001.ico", with the file name appended to Variables.CProgramFiles.
        /// </summary>
        private void UpdateTrayIcon(bool? onAccessEnabled)
        {
            // Checked on the caller's thread before queuing; the queued action reads the field
            // again when it runs.
            if (taskbarIcon == null) return;

            try
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        //update icon, then free the one it replaces
                        var oldIcon = taskbarIcon.Icon;
                        // If loading the new file throws, the old icon stays in place, is not
                        // disposed, and the error is logged.
                        taskbarIcon.Icon = new Icon(Variables.CProgramFiles + (onAccessEnabled == true ? "On 001.ico" : "Off 001.ico"));
                        // The replaced icon is disposed only after the new one is set, which frees
                        // its handle while the tray never shows a disposed icon.
                        oldIcon?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        MyLogManager.MyLoggers.AvLog2Error($@"UpdateTrayIcon()", ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error($@"LandeFenTray.UpdateTrayIcon({onAccessEnabled})", ex);
            }
        }

        private bool exitingTrayApp = false;

        private Timer ckSvcStatusTimer;
        private Timer LicenseVerificationTimer;
        /// <summary>
        /// Volatile because it is incremented by Interlocked and read by sleeping balloon tasks on
        /// other threads.
        /// </summary>
        private volatile int lastBaloonIdx = 0;
        /// <summary>
        /// Static and shared by the poll timer callback, the event thread and the constructor's
        /// background task.
        /// </summary>
        private static bool? lastOA_processedVal = null;

        #region Tray Events
        public void TrayEventsProcessor_Thread()
        {
            try
            {
                // If the event handles cannot be set up, the thread ends at once and tray events
                // are never handled.
                if (!Util.InitEvtArray(Variables.TrayEventIDs, out var evtArr))
                    return; //we should never get here

                while (!exitingTrayApp)
                {
                    int evIdx;
                    Variables.TrayEvent CrtEvent;
                    try
                    {
                        // Blocks until one handle is signalled and returns its index, which the
                        // code below uses both as the enum value and as the index into
                        // TrayEventTooltips.
                        evIdx = WaitHandle.WaitAny(evtArr);
                        // Checked right after waking, so the TrayClosed signal from OnClosing ends
                        // the loop before any event handling.
                        if (exitingTrayApp) break;

                        CrtEvent = (Variables.TrayEvent)evIdx;
                        MyLogManager.MyLoggers.AvLog2("Tepr->" + evIdx);
                    }
                    catch (Exception ex)
                    {
                        MyLogManager.MyLoggers.AvLog2Error("TrayEventsProcessor_Thread WaitAny", ex);
                        // A failed wait skips this pass and waits again, unless the exit flag is
                        // set.
                        continue;
                    }

                    try
                    {
                        // reset the timer to fire during the next 1 minutes, to avoid doubling the sending of the prev evt request
                        ckSvcStatusTimer?.Change(Variables.CkSvcStatusTimerIntervalMs, Variables.CkSvcStatusTimerIntervalMs);

                        //default text        
                        var tooltipText = TrayEventTooltips[evIdx];

                        // tooltipText may be left as empty for those events that were handled in the switch
                        if (String.IsNullOrEmpty(tooltipText))
                            tooltipText = DefaultTooltip(lastOA_processedVal);

                        switch (CrtEvent)
                        {
                            case Variables.TrayEvent.UpdateOnAccessStatus:
                                // Unlike the table text, this case always reads a fresh status and
                                // updates the icon, but shows a balloon only when the status
                                // differs from lastOA_processedVal.
                                var onAccessEnabled = ReadOnAccessStatusFromSvc();

                                tooltipText = DefaultTooltip(onAccessEnabled);

                                //show baloon only if OA status changed
                                if (onAccessEnabled != lastOA_processedVal)
                                {
                                    ShowBaloon_Async(tooltipText);
                                    lastOA_processedVal = onAccessEnabled;
                                }

                                UpdateTrayIcon(onAccessEnabled);                            
                                break;

                            case Variables.TrayEvent.ScheduledUpdateStarted:
                            case Variables.TrayEvent.ScheduledScanStarted:
                            case Variables.TrayEvent.ResetTooltip:
                                // Shows the table text, or the default status text where the table
                                // entry is empty.
                                ShowBaloon_Async(tooltipText);
                                break;

                            case Variables.TrayEvent.ShowMsgFromService:
                                // Waits up to 3000 ms for the reply. An empty message shows
                                // nothing; a break here leaves only the switch, so the tooltip
                                // below is still set.
                                var dtoBM = StaticComUi.ServiceQuery(SvCmd.GetTrayBaloonMessageToBeDisplayed, string.Empty, 3000);
                                if (dtoBM != null && dtoBM.Type == SvCmd.GetTrayBaloonMessageToBeDisplayed)
                                {
                                    var dtoBmStr = dtoBM.DataStr;
                                    if (string.IsNullOrEmpty(dtoBmStr)) break;

                                    // Service messages stay up for 5000 ms instead of the default
                                    // 3000 ms.
                                    ShowBaloon_Async(dtoBmStr, 5000);
                                }
                                else
                                {
                                    MyLogManager.MyLoggers.OnInternalError($@"GetServiceBaloonMsg ServiceQuery received undexpected DTO {dtoBM?.Type}/{dtoBM?.DataStr}");
                                }
                                break;

                            case Variables.TrayEvent.ReloadLicenseInfoFile:
                                LicensingManager.ReloadLicenseInfoFile();
                                break;

                            case Variables.TrayEvent.VerifyLicenseActivation:
                                // Pushes the periodic check back a full 90 minutes, so it does not
                                // run again soon after this immediate short-timeout check.
                                LicenseVerificationTimer?.Change(1000 * 60 * 90, 1000 * 60 * 90);
                                VerifyLicenseActivation(true);
                                break;

                            // Nothing to do here, because the loop ends through exitingTrayApp.
                            case Variables.TrayEvent.TrayClosed: //end loop thread
                                break;

                            default:
                                MyLogManager.MyLoggers.OnInternalError("Unhandled case in TrayEventsProcessor_Thread(): " + evIdx);
                                break;
                        }

                        // Runs after every handled event, including unknown ones, so the tooltip
                        // always matches the last text chosen.
                        SetTooltip(tooltipText);
                    }
                    catch (Exception ex)
                    {
                        MyLogManager.MyLoggers.AvLog2Error("TrayEventsProcessor_Thread " + CrtEvent, ex);
                    }
                }

                // --exit loop thread and end
                // release event array
                Util.DisposeEvtArray(evtArr);
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error("TrayEventsProcessor_Thread()", ex);
            }
        }
        #endregion Tray Events

        #region "BIG" GUI Logic

        /// <summary>
        /// Null until the first accepted open, and after that measures the time since the last
        /// accepted open.
        /// </summary>
        private Stopwatch TimeSinceLastGuiOpen = null;

        private void OpenGui()
        {
            //avoid opening multiple forms which might occur if the user clicks multiple times on the form
            MyLogManager.MyLoggers.AvLog("LandeFenTray: OpenGui");

            // Ignores a request within 500 ms of the last accepted one. Rejected requests do not
            // restart the stopwatch. Example: clicks at 0, 300 and 700 ms open the GUI at 0 and
            // 700, and the click at 300 is ignored.
            if (TimeSinceLastGuiOpen != null)
            {
                var elapsedTime = TimeSinceLastGuiOpen.ElapsedMilliseconds;
                if (elapsedTime < 500)
                {
                    MyLogManager.MyLoggers.AvLog2("LandeFenTray.OpenGui() - canceled as elapsed = " + elapsedTime);
                    return;
                }

                TimeSinceLastGuiOpen.Restart();
            }
            else
            {
                TimeSinceLastGuiOpen = Stopwatch.StartNew();
            }

            WindowHelper.OpenGuiPage("5");
        }

        #region Mouse Events - tray icon
        private void TaskbarIcon_TrayLeftMouseDown(object sender, RoutedEventArgs e)
        {
            MyLogManager.MyLoggers.AvLog2("TaskbarIcon_TrayLeftMouseDown()");
            // A double click also raises this left-button event before its own handler, and the
            // 500 ms window in OpenGui stops the pair from opening twice.
            OpenGui();
        }

        private void TaskbarIcon_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
            MyLogManager.MyLoggers.AvLog2("TaskbarIcon_TrayMouseDoubleClick()");
            OpenGui();
        }

        private void TaskbarIcon_TrayMiddleMouseDown(object sender, RoutedEventArgs e)
        {
            // Only logs; the middle button opens nothing.
            MyLogManager.MyLoggers.AvLog2("TaskbarIcon_TrayMiddleMouseDown()");
        }
        #endregion Mouse Events - tray icon
        #endregion "BIG" GUI Logic 
    }    
}
