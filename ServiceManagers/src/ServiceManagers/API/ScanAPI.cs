/*
 * Runs antivirus scans in the background and keeps an automatic-scan timer. It handles full, quick
 * and custom scans and the rescan of one quarantined file. Each public scan method first calls
 * SavapiBridge.TryEnterSavapiSemaphore. If that succeeds, it starts ScanThread, which calls
 * OnScanStart, scans a path list through SavapiBridge.ScanFileOrFolderList, and in its finally
 * calls OnScanFinished; its ClearScanContext resets the progress flags, shuts the scan socket and
 * exits the semaphore. Each scan reuses the static fields ScanCtx, stopWatch, scanStartTimeStr and
 * ScanCanceledMsg, and starts only after the semaphore has been entered. The nested Exclusions
 * class answers path and extension exclusion queries from config-built lists, and ScanScheduler
 * works out the next automatic scan and starts it through TrySilentScan from a one-shot timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using DormeNix.Managers;
using GlobalStuff;
using GlobalStuff.ComBasic;
using static GlobalStuff.Enums;
using Quarantine;
using ServiceManagers.AviraBridge;
using ServiceManagers.Managers;
using ServiceManagers.TCP;

namespace ServiceManagers.API
{
    public static class ScanApi
    {
        /// <summary>
        /// Started by OnScanStart and stopped by OnScanFinished, which logs its elapsed whole
        /// seconds.
        /// </summary>
        public static Stopwatch stopWatch;
        /// <summary>
        /// Session that TcpWriteMsg sends scan errors to; ClearScanContext shuts its socket down
        /// and sets it to null after every scan.
        /// </summary>
        public static StaticSocket.TcpSessionContext ScanCtx;
        /// <summary>
        /// Set by ScheduleScanAfter to the current time plus the delay just given to the timer.
        /// </summary>
        public static DateTime NextScanScheduledTime;
        /// <summary>
        /// Local start time in yyyyMMddHHmmss form. It names the scan's log files and is stored as
        /// LastScanTime only when a scan returns without an exception.
        /// </summary>
        private static string scanStartTimeStr;
        /// <summary>
        /// Non-null only after OnScanCancelCmdHandled. OnScanFinished logs it, and ClearScanContext
        /// resets it so it does not carry into the next scan.
        /// </summary>
        private static string ScanCanceledMsg;

        /// <summary>
        /// TcpWriteMsg checks this, so messages are silently dropped when no client session is
        /// connected.
        /// </summary>
        public static bool IsScanSocketConnected => TCP.Extensions.IsSocketConnected(ScanCtx);

        /// <summary>
        /// Shared cleanup, called from OnScanFinished and from each scan method when its thread
        /// fails to start. A shutdown failure is only logged, so the context and message are still
        /// cleared and the semaphore entered by TryEnterSavapiSemaphore is still exited.
        /// </summary>
        public static void ClearScanContext()
        {
            Variables.ScanInProgress = false;
            Variables.RescanInProgress = false;
            try
            {
                // The null-conditional calls skip shutdown when there is no context or no socket.
                ScanCtx?.socket?.Shutdown(SocketShutdown.Both);
            }
            catch (Exception e)
            {
                MyLogManager.MyLoggers.AvLog2Error("ClearScanContext() - ScanCtx.socket.Shutdown()", e);
            }
            ScanCtx = null;
            ScanCanceledMsg = null;
            SavapiBridge.ExitSavapiSemaphore();
        }

        /// <summary>
        /// Marks the scan as running, optionally raises the tray event, stamps the start time,
        /// opens the per-scan log files and writes header lines. With scanParams "C:\Data" and
        /// logName "CustomScan", the main log gets "CUSTOM SCAN 'C:\Data' STARTED, &lt;action&gt;";
        /// with null scanParams the quoted part is left out. The stopwatch starts last, so it times
        /// the scan rather than the log setup.
        /// </summary>
        private static void OnScanStart(string scanName, string logName, string scanParams,
            SavapiActionInitiator actionInitiator, ODActionOnDetection actionOnDetection, bool showTrayBaloon = false)
        {
            Variables.ScanInProgress = true;
            if (showTrayBaloon)
            {
                Variables.SetLandeFenTrayEvent(Variables.TrayEvent.ScheduledScanStarted);
            }
            // Must be set before InitOnDemandScanLogFiles, which receives it to name the log
            // files.
            scanStartTimeStr = DateTime.Now.ToString("yyyyMMddHHmmss");
            SvcLoggers.InitOnDemandScanLogFiles(logName, scanStartTimeStr);
            MyLogManager.MyLoggers.AvLog2(
                $"{scanName}{(scanParams != null ? " '" + scanParams + "'" : "")} STARTED, {actionOnDetection}");
            SvcLoggers.SingleScanLog(
                $"{logName}{(scanParams != null ? " '" + scanParams + "', " : "")} {Environment.OSVersion}, {actionInitiator}");
            stopWatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Runs from the finally of every scan thread, so it follows success, an exception, or an
        /// early return (as in QuickScan). It logs any cancel message first, then the duration, and
        /// only then clears the context and semaphore.
        /// </summary>
        private static void OnScanFinished(string scanName, bool showTrayBaloon = false)
        {
            stopWatch.Stop();
            if (ScanCanceledMsg != null)
            {
                Util.MultiLog(ScanCanceledMsg, new Util.LogDelegate[]
                {
                    SvcLoggers.SingleScanLog_delegate,
                    SvcLoggers.AlertsLog_delegate,
                    MyLogManager.MyLoggers.AvLog2_delegate
                });
            }
            // Integer division truncates: 61999 ms is logged as "61 seconds".
            Util.MultiLog($"{scanName} FINISHED in {stopWatch.ElapsedMilliseconds / 1000} seconds", new Util.LogDelegate[]
            {
                MyLogManager.MyLoggers.AvLog2_delegate,
                SvcLoggers.SingleScanLog_delegate
            });
            // Reset only when OnScanStart raised the ScheduledScanStarted event for the same flag.
            if (showTrayBaloon)
            {
                Variables.SetLandeFenTrayEvent(Variables.TrayEvent.ResetTooltip);
            }
            // Kept last so all finish logging is done before the semaphore is exited.
            ClearScanContext();
        }

        public static void Init()
        {
            InitScanScheduler();
        }

        /// <summary>
        /// Passes the Dto through OffuscationManager.DtoEncrypt before writing it to ScanCtx.
        /// </summary>
        private static void TcpWriteMsg(Dto dto)
        {
            if (IsScanSocketConnected)
            {
                StaticSocket.SrvTcpWriteMsg(OffuscationManager.DtoEncrypt(dto), ScanCtx);
            }
        }

        /// <summary>
        /// Depends on the declared order of ScanStage. A stage at or before Scanning gives "no
        /// action taken", ApplyingActions gives the partial-action text, and any later stage leaves
        /// the message ending in "- ".
        /// </summary>
        public static void OnScanCancelCmdHandled(SavapiBridge.ScanStage scanStage)
        {
            ScanCanceledMsg = "--- Scan Canceled - " +
                              (scanStage <= SavapiBridge.ScanStage.Scanning
                                  ? "no action taken"
                                  : scanStage == SavapiBridge.ScanStage.ApplyingActions
                                      ? "selected action not applied to all detections"
                                      : "");
        }

        /// <summary>
        /// Replies on the caller's ctx, not on ScanCtx. It does not stop the thread; it only sets
        /// SavapiBridge.CancelScanCmdReceived for the scan loop to act on. Any exception is logged,
        /// and then no reply is sent.
        /// </summary>
        public static void CancelScan_Async(StaticSocket.TcpSessionContext ctx)
        {
            try
            {
                // Rejects when no scan thread is running, or when a cancel has already been
                // requested, so a second cancel gets NothingToCancel.
                if (ScanThread == null || !ScanThread.IsAlive || SavapiBridge.CancelScanCmdReceived)
                {
                    StaticSocket.SrvTcpWriteMsg(new Dto(SvCmd.NothingToCancel), ctx);
                    return;
                }
                // The flag is set before the confirmation, so even if the write throws, the cancel
                // request stands.
                SavapiBridge.CancelScanCmdReceived = true;
                StaticSocket.SrvTcpWriteMsg(new Dto(SvCmd.CancelConfirmation), ctx);
            }
            catch (Exception e)
            {
                MyLogManager.MyLoggers.AvLog2Error("CANCEL Scan", e);
            }
        }

        /// <summary>
        /// Returns as soon as the thread is started, so Success means "scan launched", not "scan
        /// done". If the semaphore cannot be entered, its result and message are returned, logged
        /// to both logs, and no thread starts.
        /// </summary>
        public static ICoreAntiVirusGw.ApiResult FullScan_Async(SavapiActionInitiator actionInitiator,
            ODActionOnDetection actionOnDetection, out string errMsg, bool showTrayBaloon = false)
        {
            string semaphoreErrMsg;
            var ret = SavapiBridge.TryEnterSavapiSemaphore(SavapiActionCategory.Scan, SavapiAction.FullScan,
                actionInitiator, null, out semaphoreErrMsg);
            if (ret != ICoreAntiVirusGw.ApiResult.Success)
            {
                MyLogManager.MyLoggers.AvLog2(semaphoreErrMsg);
                SvcLoggers.SingleScanLog(semaphoreErrMsg);
                errMsg = semaphoreErrMsg;
                return ret;
            }
            try
            {
                // If starting the thread throws, the thread's finally never runs, so the catch
                // below must call ClearScanContext to exit the semaphore.
                ScanThread = Util.StartNewThread("FullScan_Async", () =>
                {
                    try
                    {
                        OnScanStart("FULL SCAN", "FullScan", null, actionInitiator, actionOnDetection, showTrayBaloon);
                        // Collects every drive root, for example "C:\" and "D:\", skipping any
                        // whose root string is empty, and scans them as one list.
                        List<string> drives = new List<string>();
                        foreach (DriveInfo drive in DriveInfo.GetDrives())
                        {
                            string root = drive.RootDirectory.ToString();
                            if (!string.IsNullOrEmpty(root))
                            {
                                drives.Add(root);
                            }
                        }
                        SavapiBridge.ScanFileOrFolderList(drives, actionOnDetection);
                        // Skipped when the scan throws; OnScanFinished still runs in the finally.
                        ConfigApi.SetValue(ConfigKeys.LastScanTime, scanStartTimeStr);
                    }
                    catch (Exception e)
                    {
                        MyLogManager.MyLoggers.AvLog2Error("FULL SCAN", e);
                    }
                    finally
                    {
                        OnScanFinished("FULL SCAN", showTrayBaloon);
                    }
                });
                MyLogManager.MyLoggers.AvLog2("FullScan thread started");
                errMsg = null;
                return ICoreAntiVirusGw.ApiResult.Success;
            }
            catch (Exception e)
            {
                MyLogManager.MyLoggers.AvLog2Error("FullScan_Async()", e);
                ClearScanContext();
                errMsg = e.Message;
                return ICoreAntiVirusGw.ApiResult.InternalError;
            }
        }

        /// <summary>
        /// Same flow as FullScan_Async with a single target. The path is also given to
        /// TryEnterSavapiSemaphore and appears in the start log and the thread-started log.
        /// </summary>
        public static ICoreAntiVirusGw.ApiResult CustomScan_Async(SavapiActionInitiator actionInitiator,
            ODActionOnDetection actionOnDetection, string fileOrFolderToScan, out string errMsg, bool showTrayBaloon = false)
        {
            string semaphoreErrMsg;
            var ret = SavapiBridge.TryEnterSavapiSemaphore(SavapiActionCategory.Scan, SavapiAction.CustomScan,
                actionInitiator, fileOrFolderToScan, out semaphoreErrMsg);
            if (ret != ICoreAntiVirusGw.ApiResult.Success)
            {
                MyLogManager.MyLoggers.AvLog2(semaphoreErrMsg);
                SvcLoggers.SingleScanLog(semaphoreErrMsg);
                errMsg = semaphoreErrMsg;
                return ret;
            }
            try
            {
                // As in FullScan_Async, a failed thread start is cleaned up by the outer catch.
                ScanThread = Util.StartNewThread("CustomScan_Async", () =>
                {
                    try
                    {
                        OnScanStart("CUSTOM SCAN", "CustomScan", fileOrFolderToScan, actionInitiator, actionOnDetection, showTrayBaloon);
                        SavapiBridge.ScanFileOrFolderList(new List<string> { fileOrFolderToScan }, actionOnDetection);
                        ConfigApi.SetValue(ConfigKeys.LastScanTime, scanStartTimeStr);
                    }
                    catch (Exception e)
                    {
                        MyLogManager.MyLoggers.AvLog2Error("CUSTOM SCAN", e);
                    }
                    finally
                    {
                        OnScanFinished("CUSTOM SCAN", showTrayBaloon);
                    }
                });
                MyLogManager.MyLoggers.AvLog2($"CustomScan('{fileOrFolderToScan}') thread started");
                errMsg = null;
                return ICoreAntiVirusGw.ApiResult.Success;
            }
            catch (Exception e)
            {
                MyLogManager.MyLoggers.AvLog2Error("CustomScan_Async()", e);
                ClearScanContext();
                errMsg = e.Message;
                return ICoreAntiVirusGw.ApiResult.InternalError;
            }
        }

        /// <summary>
        /// Rescans one quarantined file and never shows a tray balloon or updates LastScanTime.
        /// RescanInProgress is set inside the thread and reset by ClearScanContext.
        /// </summary>
        public static ICoreAntiVirusGw.ApiResult Rescan_Async(SavapiActionInitiator actionInitiator,
            ODActionOnDetection actionOnDetection, out string errMsg, string quarantineFileName)
        {
            string semaphoreErrMsg;
            var ret = SavapiBridge.TryEnterSavapiSemaphore(SavapiActionCategory.Scan, SavapiAction.Rescan,
                actionInitiator, null, out semaphoreErrMsg);
            if (ret != ICoreAntiVirusGw.ApiResult.Success)
            {
                MyLogManager.MyLoggers.AvLog2(semaphoreErrMsg);
                SvcLoggers.SingleScanLog(semaphoreErrMsg);
                errMsg = semaphoreErrMsg;
                return ret;
            }
            try
            {
                ScanThread = Util.StartNewThread("Rescan_Async", () =>
                {
                    try
                    {
                        Variables.RescanInProgress = true;
                        OnScanStart("RESCAN", "Rescan", null, actionInitiator, actionOnDetection, false);
                        // The file's malware count is reset before the scan, so the rescan's own
                        // results decide the new count.
                        QuarantineXmlConnector.ResetMalwareCount(quarantineFileName);
                        // The name is appended directly to Variables.QuarantineFolder, so that
                        // string has to end with its own separator.
                        string quarantineFile = Variables.QuarantineFolder + quarantineFileName;
                        string encryptedFile = quarantineFile + "_enc";
                        string transferError;
                        // The file named quarantineFile plus "_enc" is the source. The scan runs
                        // only if TransferQuarantineFile produces quarantineFile from it;
                        // otherwise the error is logged and OnScanFinished still runs.
                        if (OffuscationManager.TransferQuarantineFile(encryptedFile, quarantineFile, out transferError))
                        {
                            SavapiBridge.ScanFileOrFolderList(new List<string> { quarantineFile }, actionOnDetection);
                        }
                        else
                        {
                            MyLogManager.MyLoggers.AvLog2Error(
                                $"TransferQuarantineFile('{encryptedFile}', '{quarantineFile}') Failed: {transferError}");
                        }
                    }
                    catch (Exception e)
                    {
                        MyLogManager.MyLoggers.AvLog2Error("RESCAN", e);
                    }
                    finally
                    {
                        OnScanFinished("RESCAN", false);
                    }
                });
                MyLogManager.MyLoggers.AvLog2("Rescan thread started");
                errMsg = null;
                return ICoreAntiVirusGw.ApiResult.Success;
            }
            catch (Exception e)
            {
                MyLogManager.MyLoggers.AvLog2Error("Rescan_Async()", e);
                ClearScanContext();
                errMsg = e.Message;
                return ICoreAntiVirusGw.ApiResult.InternalError;
            }
        }

        /// <summary>
        /// Runs the external QuickScanExeFile, which writes target paths into a temporary file. It
        /// then reads that file, keeps the paths that still exist and scans them.
        /// </summary>
        public static ICoreAntiVirusGw.ApiResult QuickScan_Async(SavapiActionInitiator actionInitiator,
            ODActionOnDetection actionOnDetection, out string errMsg, bool showTrayBaloon = false)
        {
            string semaphoreErrMsg;
            var ret = SavapiBridge.TryEnterSavapiSemaphore(SavapiActionCategory.Scan, SavapiAction.QuickScan,
                actionInitiator, null, out semaphoreErrMsg);
            if (ret != ICoreAntiVirusGw.ApiResult.Success)
            {
                MyLogManager.MyLoggers.AvLog2(semaphoreErrMsg);
                SvcLoggers.SingleScanLog(semaphoreErrMsg);
                errMsg = semaphoreErrMsg;
                return ret;
            }
            try
            {
                ScanThread = Util.StartNewThread("QuickScan_Async", () =>
                {
                    List<string> allQuickScanPaths;
                    // This path is deleted in the finally whether the quick scan succeeds or
                    // fails.
                    string targetsToScanTempFile = Variables.DumpQuickScanPathsFolder;
                    try
                    {
                        OnScanStart("QUICK SCAN", "QuickScan", null, actionInitiator, actionOnDetection, showTrayBaloon);
                        // Both the program path and the file path are quoted so spaces survive. On
                        // failure the client gets a localized error if connected, and the return
                        // still runs the finally.
                        if (!CmdManager.TryExec_Sync($"\"{Variables.QuickScanExeFile}\" \"{targetsToScanTempFile}\""))
                        {
                            Util.MultiLog("QuickScan Failed (1)", new Util.LogDelegate[]
                            {
                                MyLogManager.MyLoggers.AvLog2Error_delegate,
                                SvcLoggers.SingleScanLogError_delegate
                            });
                            TcpWriteMsg(new Dto(SvCmd.Error,
                                Localizer.Res("IDS_SC_CouldNotReadActiveProcessesList:Could not read Active Processes list")));
                            return;
                        }

                        // Cleared before the retry loop, so it is non-null only after a read that
                        // ended with the marker.
                        allQuickScanPaths = null;
                        // The file may still be being written. It is accepted only once its last
                        // line equals LandeFenTag, as an end marker, retried every 250 ms for up to
                        // 5000 ms.
                        if (!Util.RetryUntil(() =>
                            {
                                string[] lines;
                                try
                                {
                                    lines = File.ReadAllLines(targetsToScanTempFile);
                                }
                                catch (Exception e)
                                {
                                    MyLogManager.MyLoggers.AvLog2Error("QuickScan Failed (2)", e);
                                    return false;
                                }
                                // The marker line is copied into the list too. The File.Exists
                                // filter below drops it unless it names an existing file.
                                if (lines != null && lines.Length != 0 && lines[lines.Length - 1] == Variables.LandeFenTag)
                                {
                                    allQuickScanPaths = new List<string>(lines);
                                    return true;
                                }
                                return false;
                            }, 5000, 250))
                        {
                            Util.MultiLog("QuickScan Failed (2)", new Util.LogDelegate[]
                            {
                                MyLogManager.MyLoggers.AvLog2Error_delegate,
                                SvcLoggers.SingleScanLogError_delegate
                            });
                            TcpWriteMsg(new Dto(SvCmd.Error,
                                Localizer.Res("IDS_SC_CouldNotReadActiveProcessesList:Could not read Active Processes list")));
                            return;
                        }

                        // Lines naming files that are gone are dropped. From the lines "A", "B"
                        // (deleted) and the marker, only "A" is logged as " 1 files" and scanned.
                        allQuickScanPaths.RemoveAll(path => !File.Exists(path));
                        Util.MultiLog($" {allQuickScanPaths.Count} files", new Util.LogDelegate[]
                        {
                            MyLogManager.MyLoggers.AvLog2_delegate,
                            SvcLoggers.SingleScanLog_delegate
                        });
                        SavapiBridge.ScanFileOrFolderList(allQuickScanPaths, actionOnDetection);
                        ConfigApi.SetValue(ConfigKeys.LastScanTime, scanStartTimeStr);
                    }
                    catch (Exception e)
                    {
                        MyLogManager.MyLoggers.AvLog2Error("QUICK SCAN", e);
                    }
                    finally
                    {
                        OnScanFinished("QUICK SCAN", showTrayBaloon);
                        // The deletion has its own try, so a locked or missing file is only logged
                        // and cannot escape the thread.
                        if (targetsToScanTempFile != null)
                        {
                            try
                            {
                                File.Delete(targetsToScanTempFile);
                            }
                            catch (Exception e)
                            {
                                MyLogManager.MyLoggers.AvLog2Error($"QuickScan File.Delete({targetsToScanTempFile})", e);
                            }
                        }
                    }
                });
                MyLogManager.MyLoggers.AvLog2("QuickScan thread started");
                errMsg = null;
                return ICoreAntiVirusGw.ApiResult.Success;
            }
            catch (Exception e)
            {
                MyLogManager.MyLoggers.AvLog2Error("QuickScan_Async()", e);
                ClearScanContext();
                errMsg = e.Message;
                return ICoreAntiVirusGw.ApiResult.InternalError;
            }
        }

        /// <summary>
        /// Can be called again: it creates or disposes the timer to match the current license
        /// state, then reloads and reschedules.
        /// </summary>
        public static void InitScanScheduler()
        {
            scanScheduler.Init();
        }

        /// <summary>
        /// ScanScheduler.UpdateParam rereads the key from ConfigApi, so the new value must already
        /// be stored in config before this call.
        /// </summary>
        public static void UpdateScheduledScanParam(ConfigKeys key, string value)
        {
            scanScheduler.UpdateParam(key, value);
        }

        /// <summary>
        /// Stores all seven schedule values in memory and config, then recomputes the next scan
        /// time.
        /// </summary>
        public static void SetScheduledScanParams(ScheduledScanIntervalType intervalType, int dayOfTheMonth1To31,
            DayOfWeek dayOfTheWeek, int hour, int minute, ScanType scanType, string customPath)
        {
            scanScheduler.SetParams(intervalType, dayOfTheMonth1To31, dayOfTheWeek, hour, minute, scanType, customPath);
        }

        /// <summary>
        /// Entry point for scheduled scans. The Av license is checked before any semaphore is
        /// taken. Only Quick, Full and Custom are dispatched; folderToScan is used only for Custom,
        /// and any other type is logged as an internal error.
        /// </summary>
        public static ICoreAntiVirusGw.ApiResult TrySilentScan(ScanType scanType, SavapiActionInitiator actionInitiator,
            ODActionOnDetection actionOnDetection, out string errMsg, bool showTrayBaloon = false, string folderToScan = null)
        {
            if (!LicensingManager.IsFeatureEnabled(LicensingManager.Feature.Av))
            {
                errMsg = "Feature not enabled";
                return ICoreAntiVirusGw.ApiResult.FeatureNotEnabled;
            }
            switch (scanType)
            {
                case ScanType.Quick:
                    return QuickScan_Async(actionInitiator, actionOnDetection, out errMsg, showTrayBaloon);
                case ScanType.Full:
                    return FullScan_Async(actionInitiator, actionOnDetection, out errMsg, showTrayBaloon);
                case ScanType.Custom:
                    return CustomScan_Async(actionInitiator, actionOnDetection, folderToScan, out errMsg, showTrayBaloon);
                default:
                    MyLogManager.MyLoggers.OnInternalError(
                        $"TrySilentScan({scanType}, {actionOnDetection}, showTrayBaloon={showTrayBaloon}) Error: unimplemented scan type");
                    errMsg = "Unimplemented scan type";
                    return ICoreAntiVirusGw.ApiResult.InternalError;
            }
        }

        /// <summary>
        /// Path entries are kept uppercased, with backslashes, as full paths with no trailing
        /// backslash. The queries normalize the file path the same way, so the StartsWith test
        /// compares like with like. The three lists are built from config when the class is first
        /// used.
        /// </summary>
        public static class Exclusions
        {
            private static List<string> ExcludedPathsOD =
                BuildExcludedPathsList(ConfigApi.GetValue(ConfigKeys.FoldersExcludedFromScan, ""));
            
            private static List<string> ExcludedPathsOA =
                BuildExcludedPathsList(ConfigApi.GetValue(ConfigKeys.UpdateWhitelist, ""));

            private static string[] ExcludedExtensions =
                BuildExcludedExtensionsList(ConfigApi.GetValue(ConfigKeys.ExcludedExtensions, ""));

            /// <summary>
            /// Splits a '|'-separated list and normalizes each entry. "c:/Temp/|d:\x" gives
            /// "C:\TEMP" and "D:\X". Relative entries resolve against the process's current
            /// directory. An entry that Path.GetFullPath rejects is logged and skipped, and a null
            /// or empty input gives an empty list.
            /// </summary>
            private static List<string> BuildExcludedPathsList(string excludedPaths)
            {
                MyLogManager.MyLoggers.AvLog2($"BuildExcludedPathsList('{excludedPaths}')");
                List<string> excludedPathsList = new List<string>();
                if (string.IsNullOrEmpty(excludedPaths))
                {
                    MyLogManager.MyLoggers.AvLog2($"BuildExcludedPathsList('{excludedPaths}') NullOrEmpty list");
                    return excludedPathsList;
                }
                // Uppercasing is done on the whole string before GetFullPath, so stored entries
                // match the uppercased paths built in IsFileExcludedFromScan.
                string[] paths = excludedPaths.ToUpper().Replace('/', '\\').Split('|');
                if (paths.Length == 0)
                {
                    MyLogManager.MyLoggers.AvLog2($"BuildExcludedPathsList('{excludedPaths}') Empty list");
                    return excludedPathsList;
                }
                foreach (string path in paths)
                {
                    try
                    {
                        // The trailing backslash is trimmed so "C:\TEMP\" and "C:\TEMP" store the
                        // same entry, which the boundary check in IsFileExcludedFromScan relies
                        // on.
                        string fullPath = Path.GetFullPath(path.TrimEnd('\\')).Replace('/', '\\');
                        excludedPathsList.Add(fullPath);
                        MyLogManager.MyLoggers.AvLog2($"BuildExcludedPathsList('{excludedPaths}') Added '{fullPath}'");
                        
                    }
                    catch (Exception e)
                    {
                        MyLogManager.MyLoggers.AvLog2Error($"BuildExcludedPathsList('{excludedPaths}') -> Invalid path '{path}'", e);
                    }
                }

                return excludedPathsList;
            }

            /// <summary>
            /// Splits a '|'-separated list into uppercased entries. A null or empty input gives
            /// null, which HasExcludedExtension treats as "nothing excluded". Entries are compared
            /// without a leading dot, so "exe|tmp" gives "EXE" and "TMP".
            /// </summary>
            private static string[] BuildExcludedExtensionsList(string excludedExtensions)
            {
                MyLogManager.MyLoggers.AvLog2($"BuildExcludedExtensionsList({excludedExtensions})");
                if (string.IsNullOrEmpty(excludedExtensions))
                {
                    return null;
                }
                try
                {
                    return excludedExtensions.ToUpper().Split('|');
                }
                catch (Exception e)
                {
                    MyLogManager.MyLoggers.AvLog2Error(
                        $"BuildExcludedExtensionsList({excludedExtensions})", e);
                    return new string[0];
                }
            }


            //----------------------//
            //-- Static functions --//
            //----------------------//
            
            public static void SetExcludedPathsOD(string excludedPaths)
            {
                MyLogManager.MyLoggers.AvLog($"ExcludedPathsOD = {excludedPaths}");
                // Only the in-memory list is rebuilt here; nothing is written to config.
                ExcludedPathsOD = BuildExcludedPathsList(excludedPaths);
            }

            public static void SetExcludedPathsOA(string excludedPaths)
            {
                MyLogManager.MyLoggers.AvLog($"ExcludedPathsOA = {excludedPaths}");
                // As with the OD list, only memory is updated.
                ExcludedPathsOA = BuildExcludedPathsList(excludedPaths);
            }

            
            
            public static void SetExcludedExtensions(string excludedExtensions)
            {
                // Unlike the path setters, this stores the value in config before rebuilding the
                // in-memory array.
                ConfigApi.SetValue(ConfigKeys.ExcludedExtensions, excludedExtensions);
                ExcludedExtensions = BuildExcludedExtensionsList(excludedExtensions);
            }

            /// <summary>
            /// Takes the extension without its dot, uppercases it and looks it up exactly. For
            /// "C:\a\report.Pdf" it looks up "PDF". A file with no extension, an empty list or any
            /// exception gives false.
            /// </summary>
            public static bool HasExcludedExtension(string filePath)
            {
                try
                {
                    if (ExcludedExtensions == null || ExcludedExtensions.Length == 0) return false;
                    string fileExtWithDot = Path.GetExtension(filePath);
                    if (string.IsNullOrEmpty(fileExtWithDot)) return false;
                    // Substring(1) drops the leading dot that Path.GetExtension returns.
                    string fileExt = fileExtWithDot.Substring(1).ToUpper();
                    if (string.IsNullOrWhiteSpace(fileExt))
                    {
                        MyLogManager.MyLoggers.AvLog2Error(
                            $"HasExcludedExtension({filePath}) GetExtension() => ext = '{fileExt}'");
                        return false;
                    }
                    if (Array.IndexOf(ExcludedExtensions, fileExt)!= -1) 
                        return true;
                }
                catch (Exception e)
                {
                    MyLogManager.MyLoggers.AvLog2Error($"HasExcludedExtension({filePath})", e);
                }

                return false;
            }

            /// <summary>
            /// OD queries use the FoldersExcludedFromScan list, and OA queries use the
            /// UpdateWhitelist list.
            /// </summary>
            public static bool IsFileExcludedFromODScan(string filePath) => IsFileExcludedFromScan(ExcludedPathsOD, filePath);
            public static bool IsFileExcludedFromOAScan(string filePath) => IsFileExcludedFromScan(ExcludedPathsOA, filePath);

            /// <summary>
            /// Matches when the normalized file path equals an entry or continues it at a
            /// backslash. With entry "C:\TEMP", "C:\TEMP\A.TXT" and "C:\TEMP" match, but
            /// "C:\TEMPORARY\A.TXT" does not. Any failure returns false, so the file is scanned.
            /// </summary>
            private static bool IsFileExcludedFromScan(List<string> excludedFilesOrFolders, string filePath)
            {
                try
                {
                    
                    if (excludedFilesOrFolders == null || excludedFilesOrFolders.Count == 0) return false;
                    string fullPath;
                    try
                    {
                        fullPath = Path.GetFullPath(filePath).ToUpper().Replace('/', '\\').TrimEnd('\\');
                    }
                    catch (Exception e)
                    {
                        MyLogManager.MyLoggers.AvLog2Error($"IsFileExcluded({filePath})", e);
                        return false;
                    }
                    
                    
                    foreach (var excludedPath in excludedFilesOrFolders)
                    {
                        if (fullPath.StartsWith(excludedPath))
                            if (fullPath.Length == excludedPath.Length || fullPath[excludedPath.Length] == '\\')
                            {
                                return true;
                            }
                    }
                }
                catch (Exception e)
                {
                    MyLogManager.MyLoggers.AvLog2Error($"IsIntoExcludedFolder({filePath})", e);
                }

                return false;
            }
        }

        /// <summary>
        /// The single scheduler instance that InitScanScheduler, UpdateScheduledScanParam and
        /// SetScheduledScanParams all forward to.
        /// </summary>
        private static ScanScheduler scanScheduler = new ScanScheduler();
        /// <summary>
        /// Null while the Av feature is off. It is created once by ScanScheduler.Init, and every
        /// firing reschedules it.
        /// </summary>
        private static Timer scheduledScanTimer = null;
        /// <summary>
        /// Last started scan thread. CancelScan_Async uses its IsAlive to decide whether anything
        /// can be canceled.
        /// </summary>
        public static Thread ScanThread = null;

        /// <summary>
        /// Holds the automatic scan schedule. Init loads every field from config; UpdateParam and
        /// SetParams refresh them.
        /// </summary>
        private class ScanScheduler
        {
            /// <summary>
            /// The seven keys that Init loads through LoadParam before computing the first
            /// schedule.
            /// </summary>
            private static readonly ConfigKeys[] ScheduleKeys =
            {
                ConfigKeys.AutomaticScanIntervalType, ConfigKeys.AutomaticScanDayInMonth, ConfigKeys.AutomaticScanDayInWeek,
                ConfigKeys.AutomaticScanHour, ConfigKeys.AutomaticScanMinutes, ConfigKeys.AutomaticScanType, ConfigKeys.AutomaticScanCustomPath
            };

            /// <summary>
            /// These hold zero values until loaded. LoadParam passes Weekly, day 1, Wednesday,
            /// 10:00, Quick and "" as the ConfigApi default arguments.
            /// </summary>
            private ScheduledScanIntervalType scheduledScanIntervalType;
            private int scheduledScanDayOfTheMonth;
            private DayOfWeek scheduledScanDayOfTheWeek;
            private int scheduledScanHour;
            private int scheduledScanMinute;
            private ScanType scheduledScanType;
            private string scheduledScanCustomPath;

            /// <summary>
            /// The value argument is not read; the field is reloaded from config and the next scan
            /// time is recomputed.
            /// </summary>
            public void UpdateParam(ConfigKeys key, string value)
            {
                LoadParam(key);
                ScheduleNextScan();
            }

            /// <summary>
            /// A key that is not one of the seven schedule keys falls through the switch and
            /// changes nothing.
            /// </summary>
            private void LoadParam(ConfigKeys key)
            {
                switch (key)
                {
                    case ConfigKeys.AutomaticScanIntervalType:
                        scheduledScanIntervalType = ConfigApi
                            .GetValue(ConfigKeys.AutomaticScanIntervalType, ScheduledScanIntervalType.Weekly);
                        break;
                    case ConfigKeys.AutomaticScanDayInMonth:
                        scheduledScanDayOfTheMonth =
                            ConfigApi.GetIntValue(ConfigKeys.AutomaticScanDayInMonth, 1);
                        break;
                    case ConfigKeys.AutomaticScanDayInWeek:
                        scheduledScanDayOfTheWeek =
                            ConfigApi.GetValue(ConfigKeys.AutomaticScanDayInWeek, DayOfWeek.Wednesday);
                        break;
                    case ConfigKeys.AutomaticScanHour:
                        scheduledScanHour =
                            ConfigApi.GetIntValue(ConfigKeys.AutomaticScanHour, 10);
                        break;
                    case ConfigKeys.AutomaticScanMinutes:
                        scheduledScanMinute = 
                            ConfigApi.GetIntValue(ConfigKeys.AutomaticScanMinutes, 0);
                        break;
                    case ConfigKeys.AutomaticScanType:
                        scheduledScanType =
                            ConfigApi.GetValue(ConfigKeys.AutomaticScanType, ScanType.Quick);
                        break;
                    case ConfigKeys.AutomaticScanCustomPath:
                        scheduledScanCustomPath =
                            ConfigApi.GetValue(ConfigKeys.AutomaticScanCustomPath, "");
                        break;
                }
            }

            /// <summary>
            /// Each field is written to memory and config in turn, and the timer is rescheduled
            /// once at the end. No range checks are made here.
            /// </summary>
            public void SetParams(ScheduledScanIntervalType intervalType, int dayOfTheMonth1To31,
                DayOfWeek dayOfTheWeek, int hour, int minute, ScanType scanType, string customPath)
            {
                scheduledScanIntervalType = intervalType;
                ConfigApi.SetValue(ConfigKeys.AutomaticScanIntervalType, scheduledScanIntervalType);
                
                scheduledScanDayOfTheMonth = dayOfTheMonth1To31;
                ConfigApi.SetValue(ConfigKeys.AutomaticScanDayInMonth, scheduledScanDayOfTheMonth);
                
                scheduledScanDayOfTheWeek = dayOfTheWeek;
                ConfigApi.SetValue(ConfigKeys.AutomaticScanDayInWeek, scheduledScanDayOfTheWeek);
                
                scheduledScanHour = hour;
                ConfigApi.SetValue(ConfigKeys.AutomaticScanHour, scheduledScanHour);
                
                scheduledScanMinute = minute;
                ConfigApi.SetValue(ConfigKeys.AutomaticScanMinutes, scheduledScanMinute);
                
                scheduledScanType = scanType;
                ConfigApi.SetValue(ConfigKeys.AutomaticScanType, scheduledScanType);
                
                scheduledScanCustomPath = customPath;
                ConfigApi.SetValue(ConfigKeys.AutomaticScanCustomPath, scheduledScanCustomPath);

                ScheduleNextScan();
            }

            /// <summary>
            /// With the license on, it creates the timer if needed and reschedules. With it off, it
            /// disposes the timer, and later scheduling attempts do nothing.
            /// </summary>
            public void Init()
            {
                if (LicensingManager.IsFeatureEnabled(LicensingManager.Feature.Av))
                {
                    if (scheduledScanTimer == null)
                    {
                        // The due time and period given here are replaced right away when
                        // ScheduleNextScan calls Change with a period of -1, which makes the timer
                        // one-shot.
                        scheduledScanTimer = new Timer(arg => DoScheduledScan(), null, 0x02932E00, Variables.ScanSchedulerIntervalMs);
                    }
                    // The stored schedule, not the fields' defaults, decides the first scan.
                    foreach (ConfigKeys key in ScheduleKeys)
                    {
                        LoadParam(key);
                    }
                    ScheduleNextScan();
                }
                else
                {
                    if (scheduledScanTimer != null)
                    {
                        scheduledScanTimer.Dispose();
                        scheduledScanTimer = null;
                    }
                }
            }

            /// <summary>
            /// Gives the timer a one-shot due time. If the timer was disposed, it calls Init once
            /// to recreate it, and gives up when the license is still off. This does not loop,
            /// because Init only reaches here after the timer exists.
            /// </summary>
            private void ScheduleScanAfter(long ms)
            {
                if (scheduledScanTimer == null)
                {
                    Init();
                    if (scheduledScanTimer == null)
                    {
                        return;
                    }
                }
            
                // A period of -1 stops the timer from repeating, so the next firing depends on
                // DoScheduledScan rescheduling it.
                scheduledScanTimer.Change(ms, -1);
                NextScanScheduledTime = DateTime.Now.AddMilliseconds(ms);
            }

            /// <summary>
            /// The configured day of the month (the GUI offers 0..31) within 1..days of that month.
            /// </summary>
            private int DayOfTheMonthIn(int year, int month)
            {
                // Clamps the day to 1 and the month's last day. Day 31 in February of a non-leap
                // year gives 28, and day 0 gives 1.
                return Math.Max(1, Math.Min(scheduledScanDayOfTheMonth, DateTime.DaysInMonth(year, month)));
            }

            /// <summary>
            /// Builds the target time from the stored hour and minute, moves it forward when it is
            /// already past, and hands the remaining milliseconds to ScheduleScanAfter.
            /// </summary>
            private void ScheduleNextScan()
            {
                DateTime now = DateTime.Now;
                // The target reuses now's second, so a target at the current hour and minute lies
                // within the current second rather than up to a minute earlier.
                var currentSecond = now.Second;
                DateTime scanScheduledTime;

                switch (scheduledScanIntervalType)
                {
                    // With None, the scan time is today's hour and minute, moved to tomorrow if
                    // already past.
                    case ScheduledScanIntervalType.None:
                        scanScheduledTime = Util.SafeCreateDateTime(now.Year, now.Month, now.Day,
                            scheduledScanHour, scheduledScanMinute, currentSecond);
                        if (scanScheduledTime == DateTime.MinValue)
                            scanScheduledTime = now + new TimeSpan(0, 7, 0);
                        else if (scanScheduledTime < now)
                            scanScheduledTime = scanScheduledTime.AddDays(1);
                        break;
                        
                    case ScheduledScanIntervalType.Monthly:
                        scanScheduledTime = Util.SafeCreateDateTime(now.Year, now.Month, DayOfTheMonthIn(now.Year, now.Month),
                            scheduledScanHour, scheduledScanMinute, currentSecond);
                        // The day is kept within the month (day 31 in a short month runs on its
                        // last day), so only an invalid hour or minute gives DateTime.MinValue; the
                        // scan is then retried seven minutes from now.
                        if (scanScheduledTime == DateTime.MinValue)
                            scanScheduledTime = now + new TimeSpan(0, 7, 0);
                        else if (scanScheduledTime < now)
                        {
                            // Rolls to the next month. For December, 12 % 12 + 1 gives 1 and the
                            // year advances; for November, 11 % 12 + 1 gives 12.
                            int month = (now.Month % 12) + 1;
                            int year = (month == 1) ? now.Year + 1 : now.Year;
                            scanScheduledTime = Util.SafeCreateDateTime(year, month, DayOfTheMonthIn(year, month),
                                scheduledScanHour, scheduledScanMinute, currentSecond);
                            if (scanScheduledTime == DateTime.MinValue)
                                scanScheduledTime = now + new TimeSpan(0, 7, 0);
                        }
                        break;
                        
                    case ScheduledScanIntervalType.Weekly:
                        scanScheduledTime = Util.SafeCreateDateTime(now.Year, now.Month, now.Day,
                            scheduledScanHour, scheduledScanMinute, currentSecond);
                        if (scanScheduledTime == DateTime.MinValue)
                            scanScheduledTime = now + new TimeSpan(0, 7, 0);
                        // DayOfWeek runs from Sunday (0) to Saturday (6). On a Friday (5) with a
                        // Wednesday (3) target, it moves back 2 days, finds that past, and adds 7
                        // to reach next Wednesday.
                        scanScheduledTime = scanScheduledTime.AddDays(scheduledScanDayOfTheWeek - scanScheduledTime.DayOfWeek);
                        if (scanScheduledTime < now)
                            scanScheduledTime = scanScheduledTime.AddDays(7);
                        break;
                        
                    default:
                        MyLogManager.MyLoggers.OnInternalError("ConfigAutomaticScanSchedule() - Unhandled ScheduledScanIntervalType: " + scheduledScanIntervalType.ToString());
                        // Unknown interval types are logged and retried in seven minutes rather
                        // than leaving the timer unset.
                        scanScheduledTime = now + new TimeSpan(0, 7, 0);
                        break;
                }
            
                // The difference is never negative on the shown paths, because each branch moves a
                // past time forward. The delay is passed to the timer in milliseconds, rounded up so
                // the reported time (now plus the delay) is not a second before the scheduled one.
                ScheduleScanAfter((long) Math.Ceiling((scanScheduledTime - now).TotalMilliseconds));
            }
            
            /// <summary>
            /// Timer callback. It tries to start the scheduled scan with a tray balloon, then
            /// either sets the next regular time or waits a retry interval.
            /// </summary>
            private void DoScheduledScan()
            {
                // Read on each firing, so a change to the on-demand action applies to the next
                // scheduled scan. A missing or unparsable value falls back to ProvideFeedback.
                ODActionOnDetection scheduledActionOnDetection =
                    ConfigApi.GetValue(ConfigKeys.ODActionOnDetection, "")
                        .SafeConvertEnum(ODActionOnDetection.ProvideFeedback);

                string errMsg;
                //-- Attempt to launch right now
                var ret = TrySilentScan(scheduledScanType, SavapiActionInitiator.Scheduler,
                    scheduledActionOnDetection, out errMsg, true, scheduledScanCustomPath);

                // Success means only that the scan thread started. The next time is computed right
                // away from now, so a scan started at its scheduled minute moves the target one
                // period ahead.
                if (ret == ICoreAntiVirusGw.ApiResult.Success)
                {
                    ScheduleNextScan();
                    return;
                }
                
                // Failures, such as an unlicensed feature or a semaphore already held by another
                // scan, are logged with their message and retried after a fixed wait instead of at
                // the next regular time.
                MyLogManager.MyLoggers.AvLog2("Rescheduling automatic scan because: " + errMsg);
                ScheduleScanAfter(Variables.ScanRetryWaitDurationMs); //-- 15 minutes
            }
            
        }
        
        
    }
}
