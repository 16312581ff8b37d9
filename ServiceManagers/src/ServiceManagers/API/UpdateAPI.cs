/*
 * Runs scheduled and on-demand updates of the product installer and of the Savapi engine with its
 * virus definitions. Init arms the schedule timer and a daily definition-age check, and fills in
 * the last-update record if it is missing. ScheduleNextUpdate's timer and StartUpdateNow each call
 * DoUpdate only after TryEnterSavapiSemaphore returns Success, and DoUpdate's finally block
 * releases that semaphore. DoUpdate first tries UpdateApp, which checks a hash-protected idx file,
 * compares versions, downloads and verifies the installer and starts it. Only when no installer is
 * started does DoUpdate wait for a recent license check and run UpdateEngine, which updates a
 * second engine folder, reloads from it and swaps the folder roles.
 */
using Avira.SavapiNET;
using DormeNix.Managers;
using GlobalStuff;
using GlobalStuff.ComBasic;
using static GlobalStuff.Enums;
using ICoreAntiVirusGw;
using MyLogManager;
using Newtonsoft.Json;
using ServiceManagers.AviraBridge;
using ServiceManagers.ServiceRoutine;
using ServiceManagers.TCP;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using static DormeNix.UpdateHistoryConnector;

namespace ServiceManagers.API
{
    /// <summary>
    /// All state is held in static fields, which the timer callbacks, the task started by
    /// StartUpdateNow and the Savapi UpdateFinished callback all read and write.
    /// </summary>
    public static class UpdateApi
    {
        // read where used, so a changed UpdateIdxUrl takes effect without a restart
        public static string UpdateUrlBase => ConfigApi.GetValue(ConfigKeys.UpdateIdxUrl, "https://update.vendor.example/").AddTrailingCharIfMissing('/');
        /// <summary>
        /// Built from UpdateUrlBase each time it is read, so it follows the same configuration
        /// value.
        /// </summary>
        public static string AppUpdateIdxUrl => UpdateUrlBase + @"idx/landefen-product.idx";
        /// <summary>
        /// The installer is fetched from the package path under the same base, and its expected
        /// hash comes from the HASH line of the idx.
        /// </summary>
        public static string AppUpdateInstallerUrl => UpdateUrlBase + @"package/" + AppUpdateInstallerFilename;
        /// <summary>
        /// The file holds two lines separated by '\n': the SHA-256 line of the last idx that was
        /// acted on, and how many times it was seen. UpdateApp reads and rewrites it.
        /// </summary>
        public static string AppUpdateIdxLastCheckedHash = Variables.CProgramData + @"idx";            // this file is used to track the number of times (repeated) an idx file appears, in order to trigger alerts/breaks loops

        public const string AppUpdateInstallerFilename = "CORE-Antivirus-update.exe";

        /// <summary>
        /// 5 * 60 * 1000 = 300,000 ms. ScheduleNextUpdate keeps this margin at both ends of the
        /// random delay it picks.
        /// </summary>
        private const int retryWaitDuration = 5 * 60 * 1000;

        /// <summary>
        /// The engine runs from crtSavapiFolder, and secondarySavapiFolder is the work copy that
        /// avupdate changes. UpdateEngine swaps the two after a successful reload, so
        /// crtSavapiFolder then names the folder that was loaded.
        /// </summary>
        private static string crtSavapiFolder = Variables.SavapiFolder;
        private static string secondarySavapiFolder = Variables.SavapiFolder2;
        // The "not OK" start value of the engine reload result.
        private static readonly Status EngineNotReloaded = Status.InternalError;

        /// <summary>
        /// Set to true only when UpdateSecondaryFolder sees Status.OK, and reset at the start of
        /// each UpdateEngine run. A new update-history entry is written only when it is true at the
        /// end.
        /// </summary>
        private static bool newVersionFound = false;

        /// <summary>
        /// This single timer runs scheduled updates. Later calls only move it with Change, and it
        /// is disposed and set to null when the update feature is not licensed.
        /// </summary>
        private static Timer scheduledUpdateTimer = null;
        /// <summary>
        /// Set to DateTime.MinValue while the update feature is disabled.
        /// </summary>
        public static DateTime NextUpdateScheduledTime;

        /// <summary>
        /// Falls back to 2 hours when the key is not set. ScheduleNextUpdate treats a negative
        /// stored value as a delay in seconds.
        /// </summary>
        public static int GetUpdateIntervalHr()
        {
            return ConfigApi.GetIntValue(ConfigKeys.UpdateIntervalHour, 2);
        }
        public static void SetUpdateIntervalHr(int hours, bool triggerValueChangedEvt = true)
        {
            ConfigApi.SetValue(ConfigKeys.UpdateIntervalHour, hours, triggerValueChangedEvt);
        }

        /// <summary>
        /// Each of these wrappers binds the StaticSocket call to the current UpdateCtx session.
        /// </summary>
        private static bool TcpRead(out byte[] recvBytesBuffer, out int recvBytesStartingIdx, out int recvBytesCount)
        {
            return StaticSocket.SrvTcpRead(out recvBytesBuffer, out recvBytesStartingIdx, out recvBytesCount, UpdateCtx);
        }
        private static string TcpReadMsg()
        {
            return StaticSocket.SrvTcpReadMsg(UpdateCtx);
        }
        private static void TcpWrite(byte[] data)
        {
            StaticSocket.SrvTcpWrite(data, UpdateCtx);
        }
        private static void TcpWriteMsg(string text)
        {
            StaticSocket.SrvTcpWriteMsg(text, UpdateCtx);
        }

        /// <summary>
        /// True only when a session exists, it has a socket, and that socket reports Connected.
        /// ReportStatus sends nothing otherwise.
        /// </summary>
        public static bool UpdateSocketConnected { get { return UpdateCtx != null && UpdateCtx.socket != null && UpdateCtx.socket.Connected; } }
        /// <summary>
        /// DoUpdate sets this to null when it finishes, so later ReportStatus calls only log until
        /// a new session is assigned.
        /// </summary>
        public static StaticSocket.TcpSessionContext UpdateCtx;

        /// <summary>
        /// Any exception in the steps below is caught and logged here, so a failure in the history
        /// seeding does not stop the service start.
        /// </summary>
        public static void Init()
        {
            try
            {
                ScheduleNextUpdate();

                // The first check runs one minute after Init, and later checks run every 24 hours.
                vdfAgeCheckTimer = new Timer(new TimerCallback((arg) =>
                {
                    var vdfDate = BridgeOnAccess.GetVdfExpirationDate();
                    // MinValue means no definition date could be read, and the check is skipped
                    // for this round.
                    if (vdfDate != DateTime.MinValue)
                    {
                        var now = DateTime.Now;
                        var age = (now - vdfDate);
                        MyLoggers.AvLog2("vdfDate = {0}, age = {1}, age.Days = {2}", vdfDate, age, age.Days);
                        // age.Days counts whole days only. An age of 6 days 23 hours gives 6 and
                        // raises no alert, while exactly 7 days sends "expired" to WSC.
                        if (age.Days >= 7)      // check after 7 days
                        {
                            MyLoggers.AvLogError("VdfAge.Days = {0} --> VDF EXPIRED", age.Days);
                            WSC.SendMsg("expired");
                        }
                    }
                }), null, 1000 * 60, 1000 * 60 * 60 * 24);

                string lastUpdate = "";
                // Loads the cached value into Variables.LastUpdate by reference. The seeding below
                // runs only when that value is still empty.
                ConfigApi.GetCachedConfigValue(ConfigKeys.LastUpdate, ref Variables.LastUpdate);
                if (string.IsNullOrEmpty(Variables.LastUpdate))
                {
                    // With no history at all, the history is seeded from
                    // ConfigApi.InitialUpdateHistoryValue, but only when that gives exactly one
                    // entry.
                    var hist = GetAllData();
                    if (hist.Count == 0)
                    {
                        hist = ConfigApi.InitialUpdateHistoryValue();
                        if (hist.Count == 1)
                        {
                            AddFile(hist[0].LastUpdate, hist[0].ProductVersion, hist[0].SAVAPIVersion, hist[0].EngineVersion, hist[0].VDFVersion);
                        }
                    }
                    else
                    {
                        // When history exists but LastUpdate is empty, the creation time of the
                        // newest avupdate* log is used. These are the logs that
                        // UpdateSecondaryFolder names.
                        string file = Util.LastFile(Variables.LogFolder, "avupdate*");
                        if (file != null)
                        {
                            try
                            {
                                DateTime lastUpdateDatetime = File.GetCreationTime(file);
                                lastUpdate = Util.SafeConvertDatetimeToString(lastUpdateDatetime);
                                // This one assignment sets both Variables.LastUpdate and the
                                // stored config value.
                                ConfigApi.SetValue(ConfigKeys.LastUpdate, Variables.LastUpdate = lastUpdate);
                            } catch (Exception e)
                            {
                                MyLoggers.AvLog2Error("GetCreationTime(" + file + ")", e);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MyLoggers.AvLog2Error("UpdateApi Init()", e);
            }
        }



        // if afterMs is not specified, pick a random delay within the update interval
        public static void ScheduleNextUpdate(int afterMs = -1)
        {
            // With the feature unlicensed, the timer is removed. A later call made while the
            // feature is enabled creates a new timer.
            if (LicensingManager.IsFeatureEnabled(LicensingManager.Feature.VirusDefinitionUpdate) == false)
            {
                if (scheduledUpdateTimer != null)
                {
                    MyLoggers.AvLog2("scheduledUpdateTimer disposed");
                    scheduledUpdateTimer.Dispose();
                    scheduledUpdateTimer = null;
                }
                NextUpdateScheduledTime = DateTime.MinValue;
                return;
            }

            int updateIntervalHr = GetUpdateIntervalHr();
            // A negative interval gives a one-off delay in seconds. For example, -30 gives afterMs
            // = 30,000, and the interval is then stored as 2 hours without raising the
            // value-changed event.
            if (updateIntervalHr < 0)       // used for testing purposes
            {
                afterMs = -updateIntervalHr * 1000;
                updateIntervalHr = 2;
                SetUpdateIntervalHr(updateIntervalHr, false);
            }

            // For example, 2 hours gives 7,200,000 ms, which is used both as the timer period and
            // as the range for the random first delay.
            int scheduleIntervalMs = 1000 * 60 * 60 * updateIntervalHr;

            if (afterMs == -1)
            {
                // With 2 hours, the bounds passed to GsRand.Next are 300,000 and 6,900,000 ms. The
                // first run therefore falls at least 5 minutes after now and at least 5 minutes
                // before one full interval.
                afterMs = new GsRand().Next(retryWaitDuration, scheduleIntervalMs - retryWaitDuration);     // 5 minutes is the retry duration after a failed attempt; avoid updating close to such events
            }

            NextUpdateScheduledTime = DateTime.Now.AddMilliseconds(afterMs);
            MyLoggers.AvLog2("Next Update scheduled for " + NextUpdateScheduledTime.ToString());

            // The timer is created only once. Its period is scheduleIntervalMs, so after the first
            // due time it fires once per interval.
            if (scheduledUpdateTimer == null)
            {
                scheduledUpdateTimer = new Timer(new TimerCallback((arg) =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    MyLoggers.AvLog2("scheduledUpdateTimer fired");
                    string errMsg;
                    // When the semaphore cannot be taken, this run is dropped with a log line, and
                    // the timer fires again one interval later.
                    if (SavapiBridge.TryEnterSavapiSemaphore(SavapiActionCategory.User, SavapiAction.UpUpdate, SavapiActionInitiator.Scheduler, null, out errMsg) == ApiResult.Success)       // if it takes long, we'll update next time
                    {
                        DoUpdate();
                    }
                    else
                    {
                        MyLoggers.AvLog2("Scheduled update skipped: " + errMsg);
                    }
                }), null, afterMs, scheduleIntervalMs);
                MyLoggers.AvLog2("scheduledUpdateTimer created");
            }
            else
            {
                // Change resets both the due time and the period, so a new interval value takes
                // effect here as well.
                scheduledUpdateTimer.Change(afterMs, scheduleIntervalMs);
            }
        }

        /// <summary>
        /// Set by OnSavapiUpdateFinished and waited on in UpdateSecondaryFolder. Being auto-reset,
        /// each successful WaitOne uses up one signal.
        /// </summary>
        static AutoResetEvent savapiUpdateFinishedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Stays null until the first UpdateFinished callback arrives, and UpdateSecondaryFolder
        /// checks for that case.
        /// </summary>
        static UpdateFinishedEventArgs savapiUpdateFinishedResult;

        static void OnSavapiUpdateFinished(object sender, UpdateFinishedEventArgs args)
        {
            // The result is stored before Set, so the waiting thread reads it only after it is in
            // place.
            savapiUpdateFinishedResult = args;
            savapiUpdateFinishedEvent.Set();
        }

        // W A R N I N G: DO NOT use MyLoggers.AvLogError or TrackException - this code is run inside an API callback 
        // NOTE: ReportStatus does not send anything if socket is not connected; it does th logging still.
        private static bool UpdateSecondaryFolder(ref string errMsg)
        {
            // Returns true only for Status.OK. For "nothing to update" it returns false and leaves
            // errMsg unchanged, which UpdateEngine reads as a result that is not an error.
            ReportStatus("Preparing Update folder");
            try
            {
                // avupdate then works on a full copy of the running engine folder, while the
                // loaded engine keeps using crtSavapiFolder.
                Util.CopyFolderResilient(crtSavapiFolder, secondarySavapiFolder);
            }
            catch (Exception e)
            {
                // W A R N I N G: DO NOT use MyLoggers.AvLogError or TrackException - this code is run inside an API callback 
                MyLoggers.AvLog2Error("UpdateEngine copy folder1 '" + crtSavapiFolder + "' to '" + secondarySavapiFolder + "'", e);
                errMsg = "Failed copying folder";
                return false;
            }

            try
            {
                // The handler is subscribed before UpdateEngine starts, so a quick callback is not
                // missed. The finally block below unsubscribes it on every path.
                Savapi.Updater.UpdateFinished += OnSavapiUpdateFinished;
                ReportStatus("Updating Engine...");
                // This timestamp, without milliseconds, names the avupdate log. On a no-change or
                // successful update it also becomes LastUpdate.
                crtEngineUpdateDateTime = Util.DateTimeNowWithoutMs();
                var sw = Stopwatch.StartNew();
                // Modules are installed into the secondary folder. The log name gets the timestamp
                // in yyMMddHHmmss form, which is twelve digits.
                Savapi.Updater.UpdateEngine(secondarySavapiFolder + @"\avupdate.exe", "--no-config --internet-srvs=" + UpdateUrlBase + " --master-file=/idx/master.idx --product-file=/idx/savapi4lib-win32-en.info.gz --update-modules-list=VDF,AVE2 --log=\"" + Variables.LogFolder + "avupdate" + crtEngineUpdateDateTime.ToString("yyMMddHHmmss") + ".log\" --install-dir=\"" + secondarySavapiFolder + "\" --temp-dir=C:\\ProgramData\\LandeFen\\temp --check-product");
                // The wait is 10 × 60 × 1000 = 600,000 ms. A timeout returns "Timeout" even if the
                // updater later finishes.
                if (!savapiUpdateFinishedEvent.WaitOne(10 /* minutes */ * 60 * 1000))
                {
                    errMsg = "Timeout";
                    return false;
                }
                MyLoggers.AvLog2("Savapi.UpdateEngine => " + savapiUpdateFinishedResult.UpdateResult.ToString() + " in " + sw.Elapsed.TotalSeconds.ToString() + " sec");
            }
            catch (Exception e)
            {
                // W A R N I N G: DO NOT use MyLoggers.AvLogError or TrackException - this code is run inside an API callback 
                MyLoggers.AvLog2Error("UpdateEngine", e);
                errMsg = "Failed";
                return false;
            } finally
            {
                try
                {
                    Savapi.Updater.UpdateFinished -= OnSavapiUpdateFinished;
                } catch (Exception e)
                {
                    // W A R N I N G: DO NOT use MyLoggers.AvLogError or TrackException - this code is run inside an API callback 
                    MyLoggers.AvLog2Error("Savapi.Updater.UpdateFinished", e);
                }
            }

            // A non-null result here means a callback has been stored at some point, and its
            // UpdateResult picks the outcome.
            if (savapiUpdateFinishedResult != null)
            {
                switch (savapiUpdateFinishedResult.UpdateResult)
                {
                    // Only this case sets newVersionFound and counts an engine update.
                    case Status.OK:           
                        ReportStatus("Success");
                        newVersionFound = true;
                        StatManager.IncStat(StatManager.IDs.EngineUpdatesCount);

                        return true;
                    // errMsg is left as it was passed in, so UpdateEngine records the check time
                    // and a history entry without reloading.
                    case Status.AvNoModulesUpdate:
                        ReportStatus("Nothing to update");
                        return false;
                    case Status.InternalError:
                        // W A R N I N G: DO NOT use MyLoggers.AvLogError or TrackException - this code is run inside an API callback 
                        errMsg = "Error";
                        return false;
                    // Any other status is logged, reported as an internal error, and treated as a
                    // failure.
                    default:
                        // W A R N I N G: DO NOT use MyLoggers.AvLogError or TrackException - this code is run inside an API callback 
                        MyLoggers.AvLog2Error("SavapiUpdate unhandled response: " + savapiUpdateFinishedResult.UpdateResult.ToString());
                        errMsg = "Unhandled response";
                        MyLoggers.OnInternalError(errMsg);           
                        return false;
                }
            }

            // W A R N I N G: DO NOT use MyLoggers.AvLogError or TrackException - this code is run inside an API callback 
            MyLoggers.AvLog2Error("Savapi UpdateFinished callback not called");
            // Reached only when no callback result was ever stored.
            errMsg = "Update not properly finished";
            return false;
        }

        /// <summary>
        /// Notifies BridgeOnAccess first and then reloads with the engine and VDF paths both set to
        /// the given folder. The Savapi status is returned as it is, and only an exception sets
        /// errMsg.
        /// </summary>
        private static Status ReloadEngine(string reloadfolder, ref string errMsg)
        {
            // W A R N I N G: DO NOT use MyLoggers.AvLogError or TrackException - this code is run inside an API callback 
            MyLoggers.AvLog2("-UpdateApi.UpdateEngine.ReloadEngine({0})", reloadfolder);
            BridgeOnAccess.OnSavapiReload();
            try
            {
                var sw = Stopwatch.StartNew();
                MyLoggers.AvLog2("--ReloadEngine({0})", reloadfolder);

                var r = Savapi.ReloadEngine(new SavapiGlobalInitProperties() { ProductId = Variables.SavapiProdId, EngineDirectoryPath = reloadfolder, VdfsDirectoryPath = reloadfolder });

                MyLoggers.AvLog2("--ReloadEngine => " + r.ToString() + " in " + sw.Elapsed.ToString() + " sec");

                return r;
            }
            catch (Exception e)
            {
                // W A R N I N G: DO NOT use MyLoggers.AvLogError or TrackException - this code is run inside an API callback 
                MyLoggers.AvLog2Error("Reload Engine", e);
                errMsg = "Reload Engine Failed";
                return Status.UserAbortError;        // cannot specify reason, so fail generically
            }
        }

        // NOTE: ReportStatus does not send anything if socket is not connected; it does th logging still.
        private static void ReportStatus(string msg, string internalMsg = null)
        {
            // internalMsg goes only to the log. The UI receives msg alone.
            MyLoggers.AvLog2("-ReportStatus: " + (internalMsg != null ? msg + " - " + internalMsg : msg));

            // W A R N I N G: DO NOT use MyLoggers.AvLogError or TrackException - this code is run inside an API callback 

            if (UpdateSocketConnected)
            {
                // The text is wrapped in a Dto with SvCmd.ExecuteUpdateStatus and passed through
                // OffuscationManager.DtoEncrypt before it is written.
                TcpWriteMsg(OffuscationManager.DtoEncrypt(new Dto(SvCmd.ExecuteUpdateStatus, msg)));
            }
        }

        /// <summary>
        /// Writes LastUpdate and then the Savapi versions to config. AddToUpdateHistory reads both,
        /// so it must be called after this method.
        /// </summary>
        private static void WriteLastUpdateInfoToConfig(string callerName, DateTime tm)
        {
            string lastUpdate = Util.SafeConvertDatetimeToString(tm);
            ConfigApi.SetValue(ConfigKeys.LastUpdate, Variables.LastUpdate = lastUpdate);
            BridgeOnAccess.WriteSavapiVersionsToConfig(callerName);

            MyLoggers.AvLog2("WriteLastUpdateInfoToConfig(" + callerName + ") LastUpdate = '" + lastUpdate + "'");
        }

        /// <summary>
        /// Every value except the product version is read back from config, so this reflects
        /// whatever WriteLastUpdateInfoToConfig stored last.
        /// </summary>
        private static void AddToUpdateHistory(string appVersion)
        {
            string lastUpdate = ConfigApi.GetValue(ConfigKeys.LastUpdate);
            string productVersion = appVersion;
            string savapiVersion = ConfigApi.GetValue(ConfigKeys.Spv);
            string engineVersion = ConfigApi.GetValue(ConfigKeys.Eng);
            string vdfVersion = ConfigApi.GetValue(ConfigKeys.Vdf);

            AddFile(lastUpdate, productVersion, savapiVersion, engineVersion, vdfVersion);
        }

        private static DateTime crtEngineUpdateDateTime;

        private static Timer vdfAgeCheckTimer;
        /// <summary>
        /// Shared with the finally block of UpdateEngine, which reports the elapsed whole seconds.
        /// </summary>
        private static Stopwatch ueStopWatch;

        /// <summary>
        /// The steps run in this order: update the secondary folder, reload the engine from it,
        /// copy it back over the active folder, and swap the folder roles. errMsg decides the
        /// outcome in the finally block, where null means success. A failed reload restarts the
        /// service.
        /// </summary>
        private static void UpdateEngine()
        {
            string errMsg = null;

            try
            {

                // Reset here so that the finally block records history only for the current run.
                newVersionFound = false;

                ueStopWatch = Stopwatch.StartNew();

                ReportStatus("Update Engine");

                if (!UpdateSecondaryFolder(ref errMsg))
                {
                    // An empty errMsg means "nothing to update". The check time and a history
                    // entry are still recorded, and the finally block then reports the run as
                    // finished rather than failed.
                    if (string.IsNullOrEmpty(errMsg))
                    {
                        WriteLastUpdateInfoToConfig("UpdateEngine", crtEngineUpdateDateTime);
                        AddToUpdateHistory(Variables.Version);
                    }
                    return;
                }

                ReportStatus("Reloading Engine...");
                // Note: in case the UpdateSecondaryFolder updated the engine itself, UpdateSecondaryFolder() will fail due to files in use 
                //          but in Savapi.ReloadEngine( new folder ) all the modules will be refreshed; so the next time UpdateSecondaryFolder() runs, it will find 
                //          nothing new to do there to update.
                var r = EngineNotReloaded;
                // Up to four reloads are tried, and the loop stops at the first Status.OK.
                for (int i = 0; i < 4; i++)                // if engine version and vidus definition version are not matching each other we can try again to synchronize them.
                {
                    r = ReloadEngine(secondarySavapiFolder, ref errMsg);
                    if (r == Status.OK)
                        break;
                }

                if (r == Status.OK)
                {
                    ReportStatus("Updating folders...");

                    // Up to three copy attempts are made. If all three fail, errMsg keeps "Could
                    // not update folder" and the finally block reports FAILED, but the swap below
                    // still runs.
                    for (int retries = 0; retries < 3; retries++)
                    {
                        try
                        {
                            Util.CopyFolderResilient(secondarySavapiFolder, crtSavapiFolder);
                            errMsg = null;      // reloaded and copied: earlier failed attempts are not the outcome
                            break;
                        }
                        catch (Exception e)
                        {
                            // W A R N I N G: DO NOT use MyLoggers.AvLogError or TrackException - this code is run inside an API callback 
                            MyLoggers.AvLog2Error("UpdateEngine copy folder2 '" + secondarySavapiFolder + "' to '" + crtSavapiFolder + "'", e);
                            errMsg = "Could not update folder";
                        }
                    }

                    // After the swap, crtSavapiFolder names the folder the engine was just loaded
                    // from. The old active folder becomes the work copy, which the next run
                    // overwrites with a fresh copy.
                    Util.swap(ref crtSavapiFolder, ref secondarySavapiFolder);
                    return;
                }
                else
                {
                    if (r != Status.OK)
                    {
                        MyLoggers.AvLogError("ReloadEngine failed 4 times - restarting service...");
                        // Setting errMsg makes the finally block report the failure before the
                        // restart takes effect.
                        errMsg = "Reload Engine Failed";
                        Thread.Sleep(100);
                        // The /C switch runs the command line and exits, and '&' runs net start
                        // after net stop in the same shell.
                        Process.Start("CMD.exe", "/C net stop LANDEFEN &net start LANDEFEN");
                    }
                }
            }
            catch (Exception e)
            {
                // W A R N I N G: DO NOT use MyLoggers.AvLogError or TrackException - this code is run inside an API callback 
                MyLoggers.AvLog2Error("UpdateEngine", e);
                errMsg = "UpdateEngine Failed.";
            }
            finally
            {
                // On failure the error text is logged and sent, and then FAILED is sent. On
                // success, config and history are updated only when a new engine version was
                // installed.
                if (errMsg != null)
                {
                    MyLoggers.AvLogError(errMsg);
                    ReportStatus(errMsg);
                    ReportStatus("FAILED");
                }
                else
                {
                    if (newVersionFound)
                    {
                        WriteLastUpdateInfoToConfig("UpdateEngine", crtEngineUpdateDateTime);
                        AddToUpdateHistory(Variables.Version);
                    }

                    // Elapsed time is cut to whole seconds, so 83.7 s is reported as 83.
                    ReportStatus(string.Format("Update Engine finished in {0} sec", (int)ueStopWatch.Elapsed.TotalSeconds));
                }
            }
        }

        private static bool IsNewerVersionGreater(string newVer, string oldVer)             // look for invalid parameters
        {
            if (ConfigApi.GetBoolValue(ConfigKeys.ForceUpgradeTest))
                return true;

            // man sample: newVer="1.0.138.0\n", oldVer="1.0.137.0\n", returns true
            bool newVerIsValid = Regex.IsMatch(newVer, @"\d+\.\d+\.\d+\.\d+");
            bool oldVerIsValid = Regex.IsMatch(oldVer, @"\d+\.\d+\.\d+\.\d+");
            if (!newVerIsValid || !oldVerIsValid)
            {
                MyLoggers.AvLog2Error("IsNewerVersionGreater({0}, {1}) - Invalid parameter in {2}", newVer, oldVer, Util.GetCallerSourceCodeInfo());
                return false;
            }
            var verNew = newVer.Split(new char[] { '.' });
            var verOld = oldVer.Split(new char[] { '.' });
            if (verNew.Length != verOld.Length)
            {
                MyLoggers.AvLog2Error("IsNewerVersionGreater({0}, {1}) - Invalid version in {2}", newVer, oldVer, Util.GetCallerSourceCodeInfo());
                return false;
            }
            for (int i = 0; i < verNew.Length; i++)
            {
                // -1 is the default for a failed conversion, so a part that does not parse stops
                // the comparison.
                int newVal = Util.SafeConvertInt32(verNew[i], -1);
                if (newVal == -1)
                {
                    MyLoggers.AvLog2Error("IsNewerVersionGreater({0}, {1}) - Invalid newVal in {2}", newVer, oldVer, Util.GetCallerSourceCodeInfo());
                    return false;
                }
                int oldVal = Util.SafeConvertInt32(verOld[i], -1);
                if (oldVal == -1)
                {
                    MyLoggers.AvLog2Error("IsNewerVersionGreater({0}, {1}) - Invalid oldVal in {2}", newVer, oldVer, Util.GetCallerSourceCodeInfo());
                    return false;
                }
                if (newVal > oldVal)
                {
                    return true;
                }
                if (newVal < oldVal)
                {
                    return false;
                }
            }
            // All parts equal means the same version, which does not count as newer.
            return false;
        }

        // download the idx; if it lists a version greater than the current one, download the installer and run it
        private static bool UpdateApp()
        {
            // Returns true only once the installer has been started. Every other outcome,
            // including "no newer version", returns false, and DoUpdate then goes on to update the
            // engine.
            ReportStatus("Update App...");
            string appUpdateFilePath = Variables.CProgramData + AppUpdateInstallerFilename;

            // Both are disposed in the finally block, which runs after any of the early returns
            // below.
            WebClient wc = null;
            SHA256 sha = null;

            string strVersion = string.Empty;

            try
            {
                ReportStatus("Checking for new version...");

                wc = new WebClient();
                string strIdx = "";
                try
                {
                    strIdx = wc.DownloadString(AppUpdateIdxUrl);
                }
                catch (Exception e)
                {
                    ReportStatus("Update failed - error 1", e.Message);
                    return false;
                }
                string[] lines = strIdx.Split(new char[] { '\n' });
                if (lines.Length < 6)
                {
                    ReportStatus("Update failed - error 2");
                    return false;
                }

                // find payload end pos and payload
                int lastLFpos = strIdx.LastIndexOf('\n');
                if (lastLFpos == -1)
                {
                    ReportStatus("Update failed - error 3");
                    return false;
                }
                int secondlastLFpos = strIdx.LastIndexOf('\n', lastLFpos - 1);
                if (secondlastLFpos == -1)
                {
                    ReportStatus("Update failed - error 4");
                    return false;
                }
                int payloadEndPos = secondlastLFpos + 1;
                sha = SHA256.Create();
                byte[] payload = new byte[payloadEndPos];
                // The hash is computed over the ASCII bytes of those first payloadEndPos
                // characters.
                Encoding.ASCII.GetBytes(strIdx, 0, payloadEndPos, payload, 0);

                // verify SHA256 integrity
                string shaFileValidation = lines[lines.Length - 2];
                string shaComputed = Util.ByteArrayToHexStr(sha.ComputeHash(payload));
                // The hex strings are compared without regard to case.
                if (!String.Equals(shaComputed, shaFileValidation, StringComparison.OrdinalIgnoreCase))
                {
                    ReportStatus("Update failed - error 5");
                    // we don't retry at this point, maybe is just a temporary issue in idx file
                    return false;
                }

                // version -> strVersion
                var ssVersion = lines[3].Split(new char[] { '=' });
                if (ssVersion.Length != 2)
                {
                    ReportStatus("Update failed - error 6");
                    return false;
                }
                if (ssVersion[0] != "VERSION")
                {
                    ReportStatus("Update failed - error 7");
                    return false;
                }
                strVersion = ssVersion[1];
                MyLoggers.AvLog2("UpdateApp() found version {0}, current version is {1}", strVersion.RemoveChars("\n\r"), Variables.Version);

                if (!IsNewerVersionGreater(strVersion, Variables.Version))
                {
                    ReportStatus(" -> no newer version");
                    return false;
                }

                ReportStatus("New version found: " + strVersion);

                // hash of installer -> ssHash
                var ssHash = lines[2].Split(new char[] { '=' });
                if (ssHash.Length != 2)
                {
                    ReportStatus("Update failed - error 8");
                    return false;
                }
                if (ssHash[0] != "HASH")
                {
                    ReportStatus("Update failed - error 9");
                    return false;
                }
                string installerHash = ssHash[1];

                // check if this idx has already been checked 10 times: break loops
                ReportStatus("Downloading update...");
                string lastIdxCheckedHash = null;
                int repeatedCount = 0;
                try
                {
                    // A missing or unreadable file ends up in the catch below with repeatedCount
                    // still 0.
                    string fileContents = File.ReadAllText(AppUpdateIdxLastCheckedHash);
                    var fileContentsParts = fileContents.Split(new char[] { '\n' });
                    if (fileContentsParts.Length != 2)
                    {
                        MyLoggers.AvLog2("UpdateApp() error 11: Length = " + fileContentsParts.Length);
                        ReportStatus("Downloading update..", "11");
                    }
                    else
                    {
                        lastIdxCheckedHash = fileContentsParts[0];
                        if (!int.TryParse(fileContentsParts[1], out repeatedCount))
                        {
                            MyLoggers.AvLog2("UpdateApp() error 12: TryParse " + fileContentsParts[1]);
                            ReportStatus("Downloading update...", "12");
                        }
                        else
                        {
                            if ((shaFileValidation == lastIdxCheckedHash) && !UpdateSocketConnected)
                            {
                                if (repeatedCount >= 10)
                                {
                                    MyLoggers.AvLog2("UpdateApp() - idx already checked {0} times", 10);
                                    ReportStatus("Update failed - error 121");
                                    return false;
                                }
                            }
                            else
                            {
                                repeatedCount = 0;      // reset repeat count for a new idx
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ReportStatus("Downloading update.", e.Message);
                }
                try
                {
                    // The count is written before the download, so a download that fails still
                    // counts toward the limit of ten.
                    File.WriteAllText(AppUpdateIdxLastCheckedHash, string.Format("{0}\n{1}", shaFileValidation, repeatedCount + 1));
                }
                catch (Exception e)
                {
                    MyLoggers.AvLog2("UpdateApp() error 13: " + e.Message);
                    ReportStatus("Downloading update....", e.Message);
                }

                // download and check the installer
                byte[] installerDataBuffer = null;
                try
                {
                    installerDataBuffer = wc.DownloadData(AppUpdateInstallerUrl);
                }
                catch (Exception e)
                {
                    ReportStatus("Update failed - error 14", e.Message);
                    return false;
                }
                // The same SHA256 instance hashes the installer bytes, which must match the HASH
                // value from the idx.
                if (!String.Equals(Util.ByteArrayToHexStr(sha.ComputeHash(installerDataBuffer)), installerHash, StringComparison.OrdinalIgnoreCase))
                {
                    ReportStatus("Update failed - error 15");
                    // we don't retry at this point, maybe is just a temporary issue in idx file
                    return false;
                }
                try
                {
                    // A failed delete is only logged, because WriteAllBytes below overwrites the
                    // file anyway.
                    File.Delete(appUpdateFilePath);
                }
                catch (Exception e)
                {
                    // W A R N I N G: DO NOT use MyLoggers.AvLogError or TrackException - this code is run inside an API callback 
                    MyLoggers.AvLog2Error("UpdateApp() File.Delete(" + appUpdateFilePath + ")", e);
                }
                try
                {
                    File.WriteAllBytes(appUpdateFilePath, installerDataBuffer);
                }
                catch (Exception e)
                {
                    ReportStatus("Update failed - error 16", e.Message);
                    return false;
                }
                // if we get here the installer seem to be valid, so let's try to run it
                MyLoggers.TrackTelemetryEvent("App Update", "ExistingVersion", Variables.Version, "NewVersion", strVersion);
            }
            catch (Exception e)
            {
                ReportStatus("Update failed - error 17", e.Message);
                return false;
            }
            finally
            {
                // Runs on every path out of the try, including the early returns.
                if (wc != null)
                    wc.Dispose();
                if (sha != null)
                    sha.Dispose();
            }

            // maximum wait: 2 hours
            Util.RetryUntil(() => { return !Variables.ScanInProgress; }, 2 * 60 * 60 * 1000, 60 * 1000);

            // LastUpdate and a history entry with the new version are recorded before the
            // installer starts.
            WriteLastUpdateInfoToConfig("UpdateApp", DateTime.Now);
            AddToUpdateHistory(strVersion);
            StatManager.IncStat(StatManager.IDs.ProductUpdatesCount);

            ReportStatus("Update download succeeded. Starting installer...");
            try
            {
                // The installer runs silently without a restart and writes a log whose name
                // carries a yyMMddHHmmss timestamp.
                Process.Start(appUpdateFilePath, "/NORESTART /VERYSILENT /LOG=" + Variables.LogFolder + "AppUpdate" + DateTime.Now.ToString("yyMMddHHmmss") + ".log");
            }
            catch (Exception e)
            {
                ReportStatus("Update failed - error 18", e.Message);
                return false;
            }
            ReportStatus("Installer started");
            return true;
        }

        /// <summary>
        /// Reports FINISHED itself only when it returns early. Otherwise DoUpdate, running on a
        /// task, sends FINISHED and releases the semaphore taken here.
        /// </summary>
        public static ApiResult StartUpdateNow(SavapiActionInitiator actionInitiator)
        {
            if (LicensingManager.IsFeatureEnabled(LicensingManager.Feature.VirusDefinitionUpdate) == false)
            {
                StatManager.IncStat(StatManager.IDs.FunctionalErrors);
                ReportStatus("Update feature not enabled");
                ReportStatus("FINISHED");
                return ApiResult.FeatureNotEnabled;
            }

            ApiResult r;
            string errMsg;
            r = SavapiBridge.TryEnterSavapiSemaphore(SavapiActionCategory.User, SavapiAction.UpUpdate, actionInitiator, null, out errMsg);
            if (r != ApiResult.Success)
            {
                ReportStatus(errMsg);
                ReportStatus("FINISHED");
                return r;
            }

            try
            {
                ReportStatus("Update procedure initiated");
                // From this point the semaphore belongs to DoUpdate. This method releases it only
                // if starting the task throws.
                Util.TaskRun("UpdateAPI-DoUpdate", new Action(DoUpdate));
                // Pushes the scheduled run one full interval out, for example 2 × 3,600,000 =
                // 7,200,000 ms, so it does not fire soon after this manual run.
                ScheduleNextUpdate(GetUpdateIntervalHr() * 1000 * 3600);
                return ApiResult.Success;
            } catch (Exception e)
            {
                MyLoggers.AvLog2Error("StartUpdateNow()", e);
                SavapiBridge.ExitSavapiSemaphore();
                return ApiResult.InternalError;
            }
        }

        /// <summary>
        /// The finally block always sends FINISHED, clears UpdateCtx, clears UpdateInProgress,
        /// releases the semaphore and saves statistics, so both callers depend on it to release
        /// what they took.
        /// </summary>
        public static void DoUpdate()
        {
            try
            {
                ReportStatus("Starting Update...");
                GlobalStuff.Variables.UpdateInProgress = true;
                // The tray event is raised only when no UI session is connected, and it is reset
                // at the end of the try block.
                bool tempIcon = !UpdateSocketConnected;   // create a temporary icon if not linked to UI
                if (tempIcon)
                    Variables.SetLandeFenTrayEvent(Variables.TrayEvent.ScheduledUpdateStarted);
                // The recheck is started first, and the wait below looks for its effect on
                // LastLicenseVerification.
                BaseServiceRoutine.TriggerLicenseRecheck();

                // check for app updates first; the engine update is skipped when a new app version is going to be installed
                bool installingNewAppVersion = UpdateApp();
                if (!installingNewAppVersion)
                {
                    bool licenseVerifiedRecently = false;
                    string lastLicenseVerificationTimeStr = ConfigApi.GetValue(ConfigKeys.LastLicenseVerification);
                    MyLoggers.AvLog2("Last Lv " + lastLicenseVerificationTimeStr);
                    // 1.5 hours is 5,400,000 ms. A verification newer than that skips the wait.
                    if ((DateTime.Now - Util.SafeConvertStringToDatetime(lastLicenseVerificationTimeStr)).TotalMilliseconds < 1.5 * 60 * 60 * 1000)
                        licenseVerifiedRecently = true;
                    else
                    {
                        // Checks every 250 ms, for up to 20 s, until the stored verification time
                        // changes or the service is stopping. For example, if a new value 10 s old
                        // appears, the license counts as recent and the engine update runs.
                        Util.RetryUntil(() =>
                        {
                            if (GlobalStuff.Variables.StoppingService)
                                return true;
                            string crtLastLicenseVerificationTimeStr = ConfigApi.GetValue(ConfigKeys.LastLicenseVerification);
                            if (crtLastLicenseVerificationTimeStr != lastLicenseVerificationTimeStr)
                            {
                                if ((DateTime.Now - Util.SafeConvertStringToDatetime(crtLastLicenseVerificationTimeStr)).TotalMilliseconds < 1.5 * 60 * 60 * 1000)
                                    licenseVerifiedRecently = true;
                                return true;
                            }
                            return false;
                        }, 20 * 1000, 250);
                    }

                    if (licenseVerifiedRecently)
                    {
                        if (LicensingManager.IsFeatureEnabled(LicensingManager.Feature.VirusDefinitionUpdate))
                        {
                            UpdateEngine();
                        }
                        else
                        {
                            ReportStatus("Feature not enabled - Update canceled");
                            MyLoggers.AvLogError("Engine Update not performed because Feature is not enabled");
                        }
                    }
                    else
                    {
                        ReportStatus("Could not confirm activation - Update canceled");
                        MyLoggers.AvLogError("Engine Update not performed because activation could not be checked");
                    }
                }
                else
                {
                    ReportStatus("Skipping Engine Update, as a new app version is going to be installed now");
                }

                // Not reached if an exception leaves the try block early, because the finally
                // block does not reset the tooltip.
                if (tempIcon)
                    Variables.SetLandeFenTrayEvent(Variables.TrayEvent.ResetTooltip);
            }
            finally
            {
                // FINISHED is sent before UpdateCtx is cleared, so a connected UI still receives
                // it.
                ReportStatus("FINISHED");
                UpdateCtx = null;
                GlobalStuff.Variables.UpdateInProgress = false;
                SavapiBridge.ExitSavapiSemaphore();
                StatManager.Save();
            }
        }   // DoUpdate()
    }
}
