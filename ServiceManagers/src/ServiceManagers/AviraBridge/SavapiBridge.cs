/*
 * Runs on-demand scans through the antivirus engine, applies the chosen action to each detected
 * file, and reports progress to the GUI over the scan socket. A caller first takes the
 * single-permit semaphore with TryEnterSavapiSemaphore, which also records the current action, and
 * gives it back later with ExitSavapiSemaphore. ScanFileOrFolderList resets the shared static scan
 * state and creates the scanner. It walks the list through ScanFileOrFolder, ScanFolder and
 * ScanFile, sends the totals, then passes the detections held in BridgeOnDemand.InfectedFiles to
 * ApplyActionToDetectedFiles. The public cancel flag is polled between items and between actions,
 * and the scanner is disposed on a background task once the engine is idle.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using static GlobalStuff.ComBasic.OffuscationManager;
using GlobalStuff.ComBasic;
using MyLogManager;

using GlobalStuff;
using static GlobalStuff.Enums;

using ServiceManagers.API;
using ServiceManagers.TCP;

using DormeNix.Managers;

namespace ServiceManagers.AviraBridge
{
    // Declared inside the namespace: at file level the alias is shadowed by the namespace ServiceManagers.Managers.
    using Managers = DormeNix.Managers;
    using Avira.SavapiNET;
    using ICoreAntiVirusGw;
    using Quarantine;

    public class SavapiBridge
    {
        /// <summary>
        /// With one permit, at most one holder runs an engine action at a time, and
        /// TryEnterSavapiSemaphore tests it with WaitOne(0), which never blocks.
        /// </summary>
        public static Semaphore SavapiSemaphore = new Semaphore(1, 1);
        /// <summary>
        /// These three fields describe what the current semaphore holder is doing. They are set on
        /// entry, cleared on exit, and stay at None or null while the permit is free.
        /// </summary>
        public static SavapiAction CrtSavapiAction = SavapiAction.None;
        public static SavapiActionInitiator CrtSavapiActionInitiator = SavapiActionInitiator.None;
        public static string CrtSavapiActionDetails = null;
        /// <summary>
        /// Set to true to request a cancel. ScanFileOrFolderList clears it, together with the
        /// processed flag, at the start of each scan.
        /// </summary>
        public static bool CancelScanCmdReceived = false;
        /// <summary>
        /// Makes the cancel log line, event and CancelConfirmation go out once per scan, even
        /// though CancelScanCmdHandled is polled many times after the request.
        /// </summary>
        private static bool CancelScanCmdReceivedAndProcessed = false;

        /// <summary>
        /// Check if the user requested Cancel on an active scan.
        /// Trigger event to send the status to GUI
        /// </summary>
        /// <returns></returns>
        private static bool CancelScanCmdHandled()
        {
            if (CancelScanCmdReceived == true)
            {
                // Only the first call after the request reports the cancel. The stage passed to
                // OnScanCancelCmdHandled tells whether the cancel came during scanning or while
                // actions were applied.
                if (!CancelScanCmdReceivedAndProcessed)
                {
                    CancelScanCmdReceivedAndProcessed = true;
                    Managers.SvcLoggers.SingleScanLog("--------- Scan canceled ---------");
                    ScanApi.OnScanCancelCmdHandled(CrtScanStage);
                    TcpWriteMsg(new Dto(SvCmd.CancelConfirmation)); // from the scan thread, the only writer of the scan stream
                }
                // Every call after the request returns true, which lets each loop level unwind in
                // turn: ScanFolder returns first, then the list loop stops.
                return true;
            }

            return false;
        }

        /// <summary>
        /// When no scan client is connected the message is dropped, so a scan keeps running with no
        /// GUI attached. Otherwise the Dto is encrypted and written on the scan context.
        /// </summary>
        private static void TcpWriteMsg(Dto dto)
        {
            if (ScanApi.IsScanSocketConnected)
            {
                StaticSocket.SrvTcpWriteMsg(DtoEncrypt(dto), ScanApi.ScanCtx);
            }
        }

        public static ApiResult TryEnterSavapiSemaphore(SavapiActionCategory savapiActionCategory, SavapiAction crtSavapiAction, SavapiActionInitiator crtSavapiActionInitiator, string crtSavapiActionDetails, out string errMsg)
        {
            try
            {
                // A true result takes the single permit, and the action is recorded only then. A
                // false result means another caller holds the permit.
                if (SavapiSemaphore.WaitOne(0) == true)
                {
                    CrtSavapiAction = crtSavapiAction;
                    CrtSavapiActionInitiator = crtSavapiActionInitiator;
                    CrtSavapiActionDetails = crtSavapiActionDetails;

                    errMsg = null;
                    return ApiResult.Success;
                }
                else
                {
                    // Each refusal is counted as a functional error before its reason is worked
                    // out.
                    Managers.StatManager.IncStat(Managers.StatManager.IDs.FunctionalErrors, true);

                    // The reason comes from the global flags, with an update checked before a
                    // scan. The text depends on the requested category: for example, a Scan
                    // request during an update gets the "An update is in progress" text and
                    // ApiResult.UpdateInProgress.
                    if (Variables.UpdateInProgress)
                    {
                        errMsg = Localizer.Res(savapiActionCategory == SavapiActionCategory.Scan ?
                            "IDS_SC_AnUpdateIsInProgress:An update is in progress" :
                            "IDS_UP_AnUpdateIsAlreadyInProgress::Starting an update is not possible because another update is already in progress");

                        return ApiResult.UpdateInProgress;
                    }
                    else if (Variables.ScanInProgress)
                    {
                        errMsg = Localizer.Res(savapiActionCategory == SavapiActionCategory.Scan ?
                            "IDS_SC_AScanIsAlreadyInProgress:Starting a scan is not possible because another scan is already in progress" :
                            "IDS_UP_AScanIsInProgress:A scan is in progress");

                        return ApiResult.ScanInProgress;
                    }

                    // The permit is taken but neither flag is set, so the holder is unknown and
                    // the caller gets InternalError with a generic message.
                    MyLoggers.OnInternalError("TryEnterSavapiSemaphore() Failed for an unknown reason");

                    errMsg = Localizer.Res("IDS__AnotherOperationIsInProgress:Another operation is in progress");
                    return ApiResult.InternalError;
                }
            }
            catch (Exception ex)
            {
                MyLoggers.OnInternalError($"EnterSavapiSemaphore({savapiActionCategory}) - {Util.CallerCallStack(3)}", ex);
                errMsg = Localizer.Res("IDS__InternalError:Internal error");
                return ApiResult.InternalError;
            }
        }

        public static void ExitSavapiSemaphore()
        {
            try
            {
                // The fields are cleared before Release. After Release another thread may enter
                // and set its own values, and a reset done later would wipe them.
                CrtSavapiAction = SavapiAction.None;
                CrtSavapiActionInitiator = SavapiActionInitiator.None;
                CrtSavapiActionDetails = null;
                // Release on a semaphore already at its maximum count of one throws
                // SemaphoreFullException, which the catch logs instead of passing on.
                SavapiSemaphore.Release();
            }
            catch (Exception ex)
            {
                MyLoggers.AvLog2Error("ExitSavapiSemaphore() - " + Util.CallerCallStack(3), ex);
            }
        }

        /// <summary>
        /// Returns null, not an exception, when the engine is not initialized or creation throws,
        /// so callers must test the result for null.
        /// </summary>
        public static Scanner CreateScanner()
        {
            if (!Savapi.IsInitialized)
            {
                MyLoggers.AvLog2Error("SavapiBridge.CreateScanner() - Savapi not initialized");
                return null;
            }

            try
            {
                return Savapi.CreateScanner();
            }
            catch (Exception ex)
            {
                MyLoggers.AvLog2Error("SavapiBridge.CreateScanner()", ex);
            }

            return null;
        }

        #region ScanFileOrFolder...

        /// <summary>
        /// Shared by every scan method during one scan. It is assigned in ScanFileOrFolderList and
        /// set back to null by the dispose task.
        /// </summary>
        private static Scanner scanner = null;
        /// <summary>
        /// Within one scan the stage moves forward only: Uninitialized, then Scanning, then
        /// ApplyingActions (only when detections exist), then Finished.
        /// </summary>
        public enum ScanStage
        {
            Uninitialized,
            Scanning,
            ApplyingActions,
            Finished
        }
        /// <summary>
        /// Passed with the cancel event so its handler knows how far the scan got.
        /// </summary>
        private static ScanStage CrtScanStage = ScanStage.Uninitialized;


        #region FileStatus

        /// <summary>
        /// One detected file as held in BridgeOnDemand.InfectedFiles. Status is an SvCmd whose text
        /// is stored in the quarantine info field, and NrOfMalwareInFile is the count stored with a
        /// first quarantine.
        /// </summary>
        public class FileStatus
        {
            public string Path { get; set; }
            public int NrOfMalwareInFile { get; set; }
            public SvCmd Status { get; set; }
            public string MalwareType { get; set; }
            public string MalwareName { get; set; }
            public string MalwareInfo { get; set; }
            public string QuarantineFileName { get; set; }
        }

 #endregion FileStatus

        /// <summary>
        /// Scans a Folder or a File
        /// </summary>
        private static void ScanFileOrFolder(String fileOrFolder)
        {
            // The cancel check comes first, so recursion stops at the next item after a cancel
            // request.
            if (CancelScanCmdHandled())
            {
                return;
            }

            // Exclusions are tested on folders as well as files, so an excluded folder is skipped
            // without being enumerated.
            if (ScanApi.Exclusions.IsFileExcludedFromODScan(fileOrFolder))
            {
                return;
            }

            try
            {
                // Folders recurse: ScanFolder calls back into this method for each file it finds,
                // so the cancel and exclusion checks also run per file.
                if (Util.IsFolder(fileOrFolder))
                {
                    ScanFolder(fileOrFolder);
                }
                else
                {
                    ScanFile(fileOrFolder);
                }

                // Flushes the health status of the item and the top-level file that were still
                // pending when the scan call returned. This runs after every file and again after
                // each folder.
                if (BridgeOnDemand.CrtItemNeedsProcessing)
                {
                    BridgeOnDemand.LogItemHealthStatus(null);
                }

                if (!BridgeOnDemand.lastCallbackWas_onReportLevelZeroFileStatus_Finished)
                {
                    BridgeOnDemand.LogFileHealthStatus(BridgeOnDemand.crtLvlZeroFileName, BridgeOnDemand.crtLvlZeroFileIsClean);
                }
            }
            catch (Exception ex)
            {
                MyLoggers.AvLog2Error("ScanFileOrFolder(" + fileOrFolder + ")", ex);
            }
        }

        /// <summary>
        /// considerExclusions is false only for the single-file scan in ScanFileOrFolderList, so an
        /// explicitly chosen file is scanned whatever its extension.
        /// </summary>
        private static void ScanFile(String file, bool considerExclusions = true)
        {
            if (considerExclusions && ScanApi.Exclusions.HasExcludedExtension(file))
            {
                return;
            }

            Status scanResult;
            try
            {
                scanResult = scanner.ScanFile(file);
            } catch(Exception ex)
            {
                // Any exception from the engine is reported to the GUI as SavapiErrorNoBlocking,
                // whatever the cause.
                TcpWriteMsg(new Dto(SvCmd.SavapiErrorNoBlocking, ex.Message));

                MyLoggers.AvLog2Error("scanner.ScanFile(" + file + ")", ex);
                return;
            }

            // A non-success status that is not an exception is only logged. It is not sent to the
            // GUI or counted as a scan error.
            if (scanResult != Status.STATUS_SUCCESS)
            {
                MyLoggers.AvLog2Error("Scan failed with code '" + scanResult.ToString() + "' | File Path :" + file);
            }
        }

        private static void ScanFolder(String folder)
        {
            try
            {
                // The callback counts each enumeration error as a scan error and logs its message.
                foreach (string file in Util.EnumerateFilesRecursive_Safe(folder, (msg) => {
                    Managers.StatManager.IncStat(Managers.StatManager.IDs.ScanErrors, true);
                    MyLoggers.AvLog2Error(msg);
                }))
                {
                    // Polled before every file, so a cancel takes effect between files, never in
                    // the middle of one.
                    if (CancelScanCmdHandled())
                    {
                        return;
                    }

                    ScanFileOrFolder(file);
                }
            }
            catch (Exception ex)
            {
                // An exception here ends only this folder, and the list loop in the caller goes on
                // with its next item.
                MyLoggers.AvLog2Error("ScanFolder(" + folder + ")", ex);
            }
        }

 #endregion ScanFileOrFolder...

        /// <summary>
        /// The order matters. State is reset, the scanner is created, config is logged, items are
        /// scanned, totals are sent, actions are applied, and the scanner is disposed. Returning
        /// because of a cancel skips the totals, ScanStage_ActionOnDetectionFinished and stats save.
        /// </summary>
        public static void ScanFileOrFolderList(List<string> itemToScanList, ODActionOnDetection actionOnDetection)
        {
            try
            {
                // All scan methods share this static state, so it is reset first, before anything
                // reads it.
                CrtScanStage = ScanStage.Uninitialized;
                CancelScanCmdReceived = CancelScanCmdReceivedAndProcessed = false;
                BridgeOnDemand.InfectedFiles.Clear();
                BridgeOnDemand.SavapiCallbacksTimers.Init();

                var crtScanTimer = Stopwatch.StartNew();

                BridgeOnDemand.ResetScanCounters();

                Managers.StatManager.IncStat(Managers.StatManager.IDs.OdScansCount, true);

                // The scanner is built for the given action. On a null result the GUI gets an
                // Error message and the scan ends, with no totals or stage messages.
                scanner = BridgeOnDemand.CreateFileScanner(actionOnDetection);
                if (scanner == null)
                {
                    MyLoggers.AvLog2Error("ScanFileOrFolderList().CreateFileScanner() Failed");
                    Managers.SvcLoggers.SingleScanLogError("Could not initialize scanning engine");
                    TcpWriteMsg(new Dto(SvCmd.Error, Localizer.Res("IDS_SC_CouldNotInitializeScanningEngine:Could not initialize scanning engine")));
                    return;
                }

                // These lines go to the scan log before any file is scanned, recording the
                // versions and settings the results came from.
                Managers.SvcLoggers.SingleScanLog("Product version: " + Variables.Version);
                Managers.SvcLoggers.SingleScanLog("Engine version: " + scanner.Options.SavapiEngineVersion.ToString());
                Managers.SvcLoggers.SingleScanLog("VDF version: " + scanner.Options.VdfVersion.ToString());
                Managers.SvcLoggers.SingleScanLog("Enable False Positive Control: " + scanner.Options.Fpc.ToString());
                Managers.SvcLoggers.SingleScanLog("Enable Real-time Cloud Control: " + Savapi.IsApcInitialized.ToString());
                Managers.SvcLoggers.SingleScanLog("Detect Possibly Fraudulent Software: " + ConfigApi.GetBoolValue(ConfigKeys.OdAdware) .ToString());
                Managers.SvcLoggers.SingleScanLog("Detect Potentially Unwanted Programs: " + ConfigApi.GetBoolValue(ConfigKeys.OdPua).ToString());
                Managers.SvcLoggers.SingleScanLog("Scan Archives: " + ConfigApi.GetBoolValue(ConfigKeys.OdScanInsideCompressedFiles).ToString());
                Managers.SvcLoggers.SingleScanLog("Emails: " + ConfigApi.GetBoolValue(ConfigKeys.OdScanMimAttachSeparately).ToString());
                Managers.SvcLoggers.SingleScanLog("Exceptions: " + ConfigApi.GetValue(ConfigKeys.FoldersExcludedFromScan));
                Managers.SvcLoggers.SingleScanLog("Action on detection: " + actionOnDetection.ToString());

                CrtScanStage = ScanStage.Scanning;

                // Special case - full scan of a single file does not need AutoFileDetection configuration
                if (itemToScanList.Count == 1 &&
                    !Util.IsFolder(itemToScanList[0]))
                {
                    // Every category is enabled and ScanMode is set to ALL on this scanner only.
                    // Because ScanFile is called directly, the file also bypasses both folder and
                    // extension exclusions, and no cancel check runs.
                    scanner.Options.EnableAllCategories();
                    scanner.Options.ScanMode = "ALL";

                    ScanFile(itemToScanList[0], false);
                }
                else
                {
                    //scan only the selected files/folders
                    foreach (string itemToScan in itemToScanList)
                    {
                        // A cancel seen between items disposes the scanner and returns at once. A
                        // cancel during the last item is not seen here, so the totals and
                        // ScanStage_ScanFinished are still sent and only the actions are skipped.
                        if (CancelScanCmdHandled())
                        {
                            ScannerDispose_Async();
                            return;
                        }

                        ScanFileOrFolder(itemToScan);
                    }
                }

                Managers.SvcLoggers.SingleScanLog("Number of files scanned: " + BridgeOnDemand.ScannedFiles.ToString());
                Managers.SvcLoggers.SingleScanLog("Number of items scanned: " + BridgeOnDemand.ScannedItems.ToString());
                Managers.SvcLoggers.SingleScanLog("Number of detected files: " + BridgeOnDemand.DetectedFiles.ToString());
                Managers.SvcLoggers.SingleScanLog("Number of detected items: " + BridgeOnDemand.DetectedItems.ToString());
                Managers.SvcLoggers.SingleScanLog("Number of errors or warnings: " + BridgeOnDemand.NrOfErrors.ToString());

                BridgeOnDemand.SavapiCallbacksTimers.TraceReport(crtScanTimer.Elapsed.TotalMilliseconds);

                // Send the results to GUI
                ulong[] results = { BridgeOnDemand.ScannedFiles,
                                    BridgeOnDemand.ScannedItems,
                                    BridgeOnDemand.DetectedFiles,
                                    BridgeOnDemand.DetectedItems,
                                    BridgeOnDemand.NrOfErrors };
                // The array order is files scanned, items scanned, detected files, detected items,
                // errors. Index 4 is updated below when actions fail.
                TcpWriteMsg(new Dto(SvCmd.ScanStatistics, results));

                TcpWriteMsg(new Dto(SvCmd.ScanStage_ScanFinished));


                //Apply selected actions
                if (!CancelScanCmdHandled())
                {
                    // Actions run only when InfectedFiles holds entries. ApplyingActions is set
                    // just before they start.
                    if (BridgeOnDemand.InfectedFiles.Count > 0)
                    {
                        Managers.SvcLoggers.SingleScanLog($"--------------------------- Applying selected action to {BridgeOnDemand.DetectedFiles} files ---------------------------");

                        CrtScanStage = ScanStage.ApplyingActions;
                        ApplyActionToDetectedFiles(actionOnDetection);

                        if (BridgeOnDemand.ErrorsDuringApplyingActions > 0)
                        {
                            // Action failures are added to the scan errors and the statistics are
                            // sent again. For example, 2 scan errors and 3 failed actions put 5 in
                            // slot 4.
                            results[4] = BridgeOnDemand.NrOfErrors + BridgeOnDemand.ErrorsDuringApplyingActions;
                            TcpWriteMsg(new Dto(SvCmd.ScanStatistics, results));
                            Managers.SvcLoggers.SingleScanLog($"Number of errors or warnings: {BridgeOnDemand.NrOfErrors + BridgeOnDemand.ErrorsDuringApplyingActions }");
                        }

                        BridgeOnDemand.InfectedFiles.Clear();
                    }
                }

                // Reached also when a cancel came during the last item, so the GUI still gets the
                // final stage message on that path.
                CrtScanStage = ScanStage.Finished;
                TcpWriteMsg(new Dto(SvCmd.ScanStage_ActionOnDetectionFinished));

                // cool-down / delay between two scans
                Thread.Sleep(700);

                // Disposal waits for the engine on a background task, so this call returns without
                // blocking.
                ScannerDispose_Async();

                Managers.StatManager.Save();
            }
            catch (Exception ex)
            {
                MyLoggers.AvLogError($"ScanFileOrFolderList({itemToScanList?.Count} items, {actionOnDetection})", ex);
                // On an exception the scanner is still released, but no stage message goes to the
                // GUI.
                if (scanner != null)
                    ScannerDispose_Async();
            }
        }

        #region Apply action to detected files

        /// <summary>
        /// Works through InfectedFiles in order and runs one action per file, picked by
        /// actionOnDetection. A ProvideFeedback choice only writes the log line. The GUI gets the
        /// start count and periodic progress.
        /// </summary>
        private static void ApplyActionToDetectedFiles(ODActionOnDetection actionOnDetection)
        {
            var sendDtoTimer = Stopwatch.StartNew();

            bool quarantineInMemory = false;
            // The number of files to process is sent before any action runs.
            TcpWriteMsg(new Dto(SvCmd.ScanStage_ActionOnDetectionStarted, BridgeOnDemand.InfectedFiles.Count));

            // The quarantine store is switched to InMemory mode for this loop and back to OnDisk
            // at the end, also when an action throws.
            if (actionOnDetection == ODActionOnDetection.Quarantine)
            {
                QuarantineXmlConnector.SetMode(QuarantineXmlConnector.Mode.InMemory);
                quarantineInMemory = true;
            }

            try
            {
                for (int poz = 0; poz< BridgeOnDemand.InfectedFiles.Count; poz++)
                {
                    // A cancel stops the loop before the next file, and files already handled keep
                    // their action.
                    if (CancelScanCmdHandled())
                    {
                        MyLoggers.AvLog("ApplyActionToDetectedFiles canceled");
                        break;
                    }

                    FileStatus infectedFileToBeAdded = BridgeOnDemand.InfectedFiles[poz];

                    switch (actionOnDetection)
                    {
                        case ODActionOnDetection.Quarantine:
                            ApplyActionQuarantineToDetectedFile(infectedFileToBeAdded);
                            break;

                        case ODActionOnDetection.Delete:
                            ApplyActionDeleteToDetectedFile(infectedFileToBeAdded.Path, infectedFileToBeAdded.MalwareName, infectedFileToBeAdded.MalwareType);
                            break;

                        case ODActionOnDetection.Rename:
                            ApplyActionRenameToDetectedFile(infectedFileToBeAdded.Path, infectedFileToBeAdded.MalwareName, infectedFileToBeAdded.MalwareType);
                            break;

                        case ODActionOnDetection.ProvideFeedback:
                            LogSucceededAction(ODActionOnDetection.ProvideFeedback, infectedFileToBeAdded.Path, infectedFileToBeAdded.MalwareName, infectedFileToBeAdded.MalwareType);
                            break;
                    }

                    //notify front-end - meaning that a detected file has been processed
                    if (sendDtoTimer.ElapsedMilliseconds > 300)
                    {
                        // Progress is sent at most once per 300 ms and carries the zero-based
                        // index of the file just done. For example, 10 files finished within 200
                        // ms send no progress message at all.
                        TcpWriteMsg(new Dto(SvCmd.ScanStage_ActionOnDetectionStatistics, poz));
                        sendDtoTimer.Restart();
                    }
                }
            }
            finally
            {
                if (quarantineInMemory)
                {
                    QuarantineXmlConnector.SetMode(QuarantineXmlConnector.Mode.OnDisk);
                }
            }
        }

        /// <summary>
        /// During a rescan, the file's existing quarantine record is replaced by one that adds the
        /// new detection. Otherwise a new record with a freshly created quarantine name is made. In
        /// both branches a failed quarantine falls back to renaming the file.
        /// </summary>
        private static void ApplyActionQuarantineToDetectedFile(FileStatus infectedFileToBeAdded)
        {
            if (GlobalStuff.Variables.RescanInProgress == true)
            {
                //Search the quarentine folder
                QuarantineFileRaw qFile = QuarantineXmlConnector.GetQuarantinedFileData(Path.GetFileName(infectedFileToBeAdded.Path));
                // The record is looked up by file name alone, and its old quarantine name and
                // original path are reused for the new record.
                string qFileName = qFile.QuarantineFileName;
                string fPath = qFile.FilePath;
                List<string> malwareName = qFile.MalwareName;
                List<string> malwareinfo = qFile.Info;
                List<string> malwareTypeLst = qFile.MalwareType;

                //Delete this file from the quarantine fromder
                QuarantineXmlConnector.DeleteFile(qFile.QuarantineFileName);

                // The old lists are joined with % and the new detection is appended with a
                // trailing %. For example, names A,B plus C give "A%B%C%", and a stored count of
                // "2" becomes "3". The old record was deleted just before this call.
                bool isQuarantined = QuarantineManager.QuarantineFile(fPath, qFileName, string.Join("%", malwareName.ToArray()) + "%" + infectedFileToBeAdded.MalwareName + "%",
                    string.Join("%", malwareinfo.ToArray()) + "%" + infectedFileToBeAdded.Status.ToString() + "%", string.Join("%", malwareTypeLst.ToArray()) + "%" + infectedFileToBeAdded.MalwareType + "%", (int.Parse(qFile.NrOfMalwareInFile) + 1).ToString(), out string errMsg);

                if (isQuarantined)
                {
                    LogSucceededAction(ODActionOnDetection.Quarantine, infectedFileToBeAdded.Path, infectedFileToBeAdded.MalwareName, infectedFileToBeAdded.MalwareType);
                }
                else
                {
                    LogFailedAction(ODActionOnDetection.Quarantine, infectedFileToBeAdded.Path, infectedFileToBeAdded.MalwareName, infectedFileToBeAdded.MalwareType, errMsg);
                    Managers.StatManager.IncStat(Managers.StatManager.IDs.ScanErrors, false);
                    BridgeOnDemand.ErrorsDuringApplyingActions++;
                    // A failed quarantine counts one error and then tries a rename. If the rename
                    // also fails it counts another, so one file can add 2 errors.
                    ApplyActionRenameToDetectedFile(infectedFileToBeAdded.Path, infectedFileToBeAdded.MalwareName, infectedFileToBeAdded.MalwareType);
                }
            }
            else
            {
                // A first detection stores single-entry lists ending in %, such as "C%", together
                // with the count recorded by the scan.
                bool isQuarantined = QuarantineManager.QuarantineFile(infectedFileToBeAdded.Path, GlobalStuff.Util.CreateQuarantineFileName(infectedFileToBeAdded.Path), infectedFileToBeAdded.MalwareName + "%",
                        infectedFileToBeAdded.Status.ToString() + "%", infectedFileToBeAdded.MalwareType + "%", infectedFileToBeAdded.NrOfMalwareInFile.ToString(), out string errMsg);

                if (isQuarantined)
                {
                    LogSucceededAction(ODActionOnDetection.Quarantine, infectedFileToBeAdded.Path, infectedFileToBeAdded.MalwareName, infectedFileToBeAdded.MalwareType);
                }
                else
                {
                    LogFailedAction(ODActionOnDetection.Quarantine, infectedFileToBeAdded.Path, infectedFileToBeAdded.MalwareName, infectedFileToBeAdded.MalwareType, errMsg);
                    Managers.StatManager.IncStat(Managers.StatManager.IDs.ScanErrors, false);
                    BridgeOnDemand.ErrorsDuringApplyingActions++;
                    ApplyActionRenameToDetectedFile(infectedFileToBeAdded.Path, infectedFileToBeAdded.MalwareName, infectedFileToBeAdded.MalwareType);
                }
            }
        }

        /// <summary>
        /// The infected file is renamed by appending ".landeFen". Move fails if that target already
        /// exists, and the failure is counted as an error.
        /// </summary>
        private static bool ApplyActionRenameToDetectedFile(string infectedFile, string threatName, string threatCategory)
        {
            try
            {
                File.Move(infectedFile, infectedFile + ".landeFen");
                LogSucceededAction(ODActionOnDetection.Rename, infectedFile, threatName, threatCategory);
                return true;
            }
            catch (Exception ex)
            {
                // The exception message becomes the error field of the scan log line.
                LogFailedAction(ODActionOnDetection.Rename, infectedFile, threatName, threatCategory, ex.Message);
                Managers.StatManager.IncStat(Managers.StatManager.IDs.ScanErrors, false);
                BridgeOnDemand.ErrorsDuringApplyingActions++;
                return false;
            }
        }

        private static bool ApplyActionDeleteToDetectedFile(string infectedFile, string threatName, string threatCategory)
        {
            try
            {
                File.Delete(infectedFile);
                LogSucceededAction(ODActionOnDetection.Delete, infectedFile, threatName, threatCategory);
                return true;
            }
            catch (Exception ex)
            {
                LogFailedAction(ODActionOnDetection.Delete, infectedFile, threatName, threatCategory, ex.Message);
                // A failed delete leaves the file in place, so it is counted both as an unsolved
                // file and as a scan error.
                Managers.StatManager.IncStats(Managers.StatManager.IDs.OdUnsolvedFiles, Managers.StatManager.IDs.ScanErrors, false);
                BridgeOnDemand.ErrorsDuringApplyingActions++;
                return false;
            }
        }

        #endregion Apply action to detected files

        #region What action was triggered...

        // The action is written under its on-access name, the one GetHealthStatus searches the scan log for.
        private static OAActionOnDetection LogName(ODActionOnDetection action)
        {
            // The pairs map ProvideFeedback to Ignore, Quarantine to MoveToQuarantine, Delete to
            // DeleteFile and Rename to RenameFile, and Undefined is passed as the first argument.
            return action.TranslateEnum(OAActionOnDetection.Undefined, ODActionOnDetection.ProvideFeedback, OAActionOnDetection.Ignore,
                ODActionOnDetection.Quarantine, OAActionOnDetection.MoveToQuarantine, ODActionOnDetection.Delete, OAActionOnDetection.DeleteFile,
                ODActionOnDetection.Rename, OAActionOnDetection.RenameFile);
        }
        private static void LogSucceededAction(ODActionOnDetection action, string file, string malwareName, string malwareType)
        {
            // A renamed file, for example, is logged as "<RenameFile> <path> <name> <type>".
            Managers.SvcLoggers.SingleScanLog($"<{LogName(action)}> <{file}> <{malwareName}> <{malwareType}>");
        }
        private static void LogFailedAction(ODActionOnDetection action, string file, string malwareName, string malwareType, string errMsg)
        {
            // A failure adds " Failed" inside the first bracket and puts the error text in a fifth
            // field.
            Managers.SvcLoggers.SingleScanLog($"<{LogName(action)} Failed> <{file}> <{malwareName}> <{malwareType}> <{errMsg}>");
        }
        #endregion What action was triggered...

        /// <summary>
        /// Waits for the engine to stop scanning before disposing, so a dispose never interrupts a
        /// running scan. The scanner is taken when called, so a next scan's scanner is left alone;
        /// the shared field is nulled only while it still holds the disposed one.
        /// </summary>
        private static void ScannerDispose_Async()
        {
            Scanner oldScanner = scanner;
            Util.TaskRun("ScannerDispose_Async", () =>
            {
                // Polls the engine every 100 ms, and the task stays alive until the engine reports
                // it is idle.
                while (oldScanner.IsScanning())
                {
                    Thread.Sleep(100);
                }
                oldScanner.Dispose();
                Interlocked.CompareExchange(ref scanner, null, oldScanner);
            });
        }
    }
}
