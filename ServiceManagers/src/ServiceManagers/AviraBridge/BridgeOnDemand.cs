/*
 * Turns the scanner's event callbacks into per-item and per-file scan reports. CreateFileScanner
 * configures a scanner from settings and hooks OnPreScan, OnArchiveOpen, OnReportError and
 * OnReportFileStatus. A pre-scan, or a file-open error, resets the Crt* context for the next item.
 * At level zero it also starts a new top-level file, first logging the previous item or file if
 * their completion was never reported. Detections collect into shared static fields, and a DONE
 * answer calls LogItemHealthStatus, which writes log lines and, at level zero, summarises the
 * whole file through LogFileHealthStatus. Results go to the UI over the scan socket, with clean
 * items and statistics throttled by two stopwatches.
 */
using GlobalStuff.ComBasic;
using static GlobalStuff.Enums;
using Avira.SavapiNET;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using DormeNix.Managers;
using MyLogManager;
using GlobalStuff;
using ServiceManagers.API;
using ErrorEventArgs = Avira.SavapiNET.ErrorEventArgs;


namespace ServiceManagers.AviraBridge
{
    public static class BridgeOnDemand
    {
        /// <summary>
        /// LogFileHealthStatus appends one entry for each top-level file reported as unclean.
        /// ResetScanCounters does not clear this list.
        /// </summary>
        public static List<SavapiBridge.FileStatus> InfectedFiles { get; } = new List<SavapiBridge.FileStatus>();
        /// <summary>
        /// Status of the top-level archive currently being finished. LogItemHealthStatus pops it
        /// from the stack and replaces it with a fresh instance once the archive's level-zero item
        /// has been logged.
        /// </summary>
        public static SavapiBridge.FileStatus archiveOnDisk = new SavapiBridge.FileStatus();
        /// <summary>
        /// OnArchiveOpen pushes one entry for every archive opened, at any nesting level.
        /// LogItemHealthStatus pops one entry when a level-zero archive is done and one for each
        /// EML attachment.
        /// </summary>
        public static System.Collections.Generic.Stack<SavapiBridge.FileStatus> archiveFileStatusStack = new Stack<SavapiBridge.FileStatus>();
        /// <summary>
        /// Set only when a level-zero archive is opened, and cleared when that archive is logged.
        /// Included files and attachments are reported as "archivePath|innerName", for example
        /// "d.zip|x.exe".
        /// </summary>
        public static string archivePath = string.Empty;
        /// <summary>
        /// Started in CreateFileScanner and restarted each time statistics are sent, so statistics
        /// go out at most about every 300 ms, and only when an item is logged.
        /// </summary>
        private static Stopwatch statisticStopwatch = new Stopwatch();
        /// <summary>
        /// Gates clean-item messages to the UI to at most one per 250 ms. Detections are not gated.
        /// </summary>
        private static Stopwatch displayCleanFileStopwatch = new Stopwatch();
        /// <summary>
        /// ScannedFiles counts top-level files, ScannedItems counts every logged item,
        /// DetectedFiles counts unclean top-level files, DetectedItems counts every malware or
        /// warning answer, and NrOfErrors counts error callbacks. ErrorsDuringApplyingActions is
        /// only reset here.
        /// </summary>
        public static ulong ScannedFiles = 0, DetectedFiles = 0, ScannedItems = 0, DetectedItems = 0, NrOfErrors = 0, ErrorsDuringApplyingActions = 0;

        /// <summary>
        /// Set to true when each top-level file starts, and to false by any detection inside it,
        /// including detections in nested archive members.
        /// </summary>
        public static bool crtLvlZeroFileIsClean;
        public static string crtLvlZeroFileName;
        /// <summary>
        /// These Crt* malware fields hold the latest detection answer and are emptied at each
        /// item's pre-scan, so they describe only the current item. CrtFileMalwareCount is reset
        /// only per top-level file.
        /// </summary>
        public static string CrtFileMalwareName;
        public static string CrtFileMalwareInfo;
        public static string CrtFileMalwareType;
        public static int CrtFileMalwareCount;
        public static string CrtFileName;
        /// <summary>
        /// Together with CrtFileType, set from the pre-scan or a file-open error.
        /// LogItemHealthStatus reads them when it is called without event args.
        /// </summary>
        public static uint CrtFileLevel;
        public static FileType CrtFileType;
        /// <summary>
        /// LastDetectionName and LastDetectionInfo are set when an item is logged as a detection
        /// and emptied per item. LogFileHealthStatus uses them for the file's alert line.
        /// </summary>
        public static string LastDetectionName;
        public static string LastDetectionInfo;
        public static int timesInThisFunction;

        /// <summary>
        /// Encrypts and sends only while the scan socket is connected; otherwise the message is
        /// dropped without notice.
        /// </summary>
        private static void TcpWriteMsg(Dto dto)
        {
            if (ScanApi.IsScanSocketConnected)
            {
                TCP.StaticSocket.SrvTcpWriteMsg(OffuscationManager.DtoEncrypt(dto), ScanApi.ScanCtx);
            }
        }



        /// <summary>
        /// Setting the finished flag to true means the first level-zero pre-scan of a new scan has
        /// no earlier file to summarise.
        /// </summary>
        public static void ResetScanCounters()
        {
            ScannedFiles = 0;
            ScannedItems = 0;
            DetectedFiles = 0;
            DetectedItems = 0;
            NrOfErrors = 0;
            ErrorsDuringApplyingActions = 0;
            lastCallbackWas_onReportLevelZeroFileStatus_Finished = true;
            CrtItemNeedsProcessing = false;
            crtLvlZeroFileIsClean = true;
            crtLvlZeroFileName = "";
        }



        /// <summary>
        /// False while a top-level file is open and its completion has not been logged. If it is
        /// still false at the next level-zero pre-scan or file-open error,
        /// PrepareNextFileScanContext writes the pending file's summary before starting the new
        /// one.
        /// </summary>
        public static bool lastCallbackWas_onReportLevelZeroFileStatus_Finished = true;

        /// <summary>
        /// The most recent detection data from any file. These values survive the per-item clearing
        /// and serve as fallbacks when the current item's fields are empty. They start as
        /// "undefined".
        /// </summary>
        public static string LastValidFileMalwareName = "undefined";
        public static string LastValidFileMalwareInfo = "undefined";
        public static string LastValidFileMalwareType = "undefined";

        /// <summary>
        /// Set after a detection, pending, error or unrecognised answer, and cleared once the item
        /// is logged. If it is still set at the next pre-scan, no DONE arrived for the item, so
        /// PrepareNextItemScanContext logs it then from the Crt* fields.
        /// </summary>
        public static bool CrtItemNeedsProcessing = false;

        /// <summary>
        /// Fixed by CreateFileScanner. Only its ToString text goes into detection reports for the
        /// UI.
        /// </summary>
        private static ODActionOnDetection odActionOnDetection = ODActionOnDetection.Delete;


        /// <summary>
        /// Accumulates the milliseconds spent inside each callback across a scan; Init sets all
        /// three back to zero.
        /// </summary>
        public class TSavapiCallbacksTimers
        {
            public double tmOnArchiveOpen;
            public double tmOnReportError;
            public double tmOnReportFileStatus;

            public void Init()
            {
                tmOnArchiveOpen = 0;
                tmOnReportError = 0;
                tmOnReportFileStatus = 0;
            }

            public void TraceReport(double TotalScanTimeMs)
            {
                double Total = tmOnArchiveOpen + tmOnReportError + tmOnReportFileStatus;
            }


        }

        /// <summary>
        /// Single shared instance. Each callback adds its own elapsed time to it after its try
        /// block, so time is counted even when the callback throws.
        /// </summary>
        public static TSavapiCallbacksTimers SavapiCallbacksTimers = new TSavapiCallbacksTimers();

        /// <summary>
        /// Returns null after logging if the scanner cannot be created or any step throws. On
        /// success, options are taken from configuration and the four handlers are subscribed on
        /// the new scanner.
        /// </summary>
        public static Scanner CreateFileScanner(ODActionOnDetection actionOnDetection)
        {
            try
            {
                Scanner scanner = SavapiBridge.CreateScanner();
                if (scanner is null)
                {
                    MyLoggers.AvLogError("CreateFileScanner Failed!");
                    return null;
                }

                odActionOnDetection = actionOnDetection;

                scanner.Options.ScanArchive = ConfigApi.GetBoolValue(ConfigKeys.OdScanInsideCompressedFiles);
                // 1024 * 1024 * 1024 = 1,073,741,824. The same value is used for both the archive
                // count and size limits.
                scanner.Options.ArchiveMaxCount = 1024 * 1024 * 1024;
                scanner.Options.ArchiveMaxRatio = 1000;
                scanner.Options.ArchiveMaxRecursion = 500;
                scanner.Options.ArchiveMaxSize = 1024 * 1024 * 1024;

                // All categories are enabled first, so the two calls below can then switch adware
                // and PUA on or off from configuration.
                scanner.Options.EnableAllCategories();


                scanner.Options.EnableCategory(DetectionCategory.SCAN_CATEGORY_ADSPY, ConfigApi.GetBoolValue(ConfigKeys.OdAdware));
                scanner.Options.EnableCategory(DetectionCategory.SCAN_CATEGORY_APPL, ConfigApi.GetBoolValue(ConfigKeys.OdPua));

                scanner.Options.ScanMode = "SMART";

                scanner.Options.HeuristicLevel = HeuristicDetectionLevels.SCAN_HEUR_MEDIUM;
                scanner.Options.MimeScan = ConfigApi.GetBoolValue(ConfigKeys.OdScanMimAttachSeparately);
                scanner.Options.MailboxScan = true;
                scanner.Options.Fpc = ConfigApi.GetBoolValue(ConfigKeys.OdFileProtectionDriver);

                scanner.OnReportFileStatus += OnReportFileStatus;
                scanner.OnReportError += OnReportError;

                scanner.OnArchiveOpen += OnArchiveOpen;
                scanner.OnPreScan += OnPreScan;
                // Start has no effect on a stopwatch that is already running, so later calls keep
                // the existing timing. Only Restart in LogItemHealthStatus resets them.
                statisticStopwatch.Start();
                displayCleanFileStopwatch.Start();
                return scanner;
            }
            catch (Exception ex)
            {
                MyLoggers.AvLog2Error($"CreateFileScanner()", ex);
                return null;
            }
        }

        /// <summary>
        /// The pending item must be logged before CrtFileName and the malware fields are
        /// overwritten, because LogItemHealthStatus without args reads exactly these fields and
        /// CrtFileLevel and CrtFileType.
        /// </summary>
        private static void PrepareNextItemScanContext(string filePath)
        {
            if (CrtItemNeedsProcessing)
            {
                LogItemHealthStatus();
            }
            CrtFileName = filePath;
            CrtFileMalwareName = string.Empty;
            CrtFileMalwareInfo = string.Empty;
            CrtFileMalwareType = string.Empty;
            LastDetectionInfo = string.Empty;
            LastDetectionName = string.Empty;
        }

        /// <summary>
        /// Item preparation runs first. If the flushed previous item was at level zero,
        /// LogItemHealthStatus has already summarised its file and set the finished flag, so the
        /// check below does not log the same file twice.
        /// </summary>
        private static void PrepareNextFileScanContext(string filePath)
        {
            PrepareNextItemScanContext(filePath);
            if (!lastCallbackWas_onReportLevelZeroFileStatus_Finished)
            {
                LogFileHealthStatus(crtLvlZeroFileName, crtLvlZeroFileIsClean);
            }
            // One count per top-level file. The file becomes clean, with zero detections, until a
            // detection arrives.
            ScannedFiles++;
            crtLvlZeroFileName = filePath;
            crtLvlZeroFileIsClean = true;
            CrtFileMalwareCount = 0;
            lastCallbackWas_onReportLevelZeroFileStatus_Finished = false;
        }

        /// <summary>
        /// Level and type are stored only after the preparation calls, because those calls may
        /// flush the previous item using the previous level and type.
        /// </summary>
        private static void OnPreScan(object sender, PreScanEventArgs e)
        {
            if (e.PreScanData.FileDetails.Level == 0)
            {
                PrepareNextFileScanContext(e.PreScanData.FileDetails.Name);
            }
            else
            {
                PrepareNextItemScanContext(e.PreScanData.FileDetails.Name);
            }
            CrtFileLevel = e.PreScanData.FileDetails.Level;
            CrtFileType = e.PreScanData.FileDetails.Type;
        }


        public static string GetLogFileContentODScan(SvCmd comType, string file, string text, string malwareName = "")
        {
            if (comType == SvCmd.Error)
            {
                return "<ERROR> <" + file + "> <" + text + ">";
            }

            if (comType == SvCmd.ScanDetection)
            {
                return "<DETECTION> <" + file + "> <" + malwareName + "> <" + text + ">";
            }

            if (!string.IsNullOrEmpty(text))
            {
                return "<" + file + "> <" + text + ">";
            }

            if (!string.IsNullOrEmpty(file))
            {
                return file;
            }

            MyLoggers.AvLog2Error($"! GetLogFileContentODScan({comType}, {file}, {text}, {malwareName})");
            return null;
        }

        /// <summary>
        /// Writes the summary for one top-level file. An unclean file bumps both detected-file
        /// counters, fills empty LastDetection fields from the LastValid* fallbacks, records an
        /// InfectedFiles entry and writes an alert. Any exception is logged and swallowed.
        /// </summary>
        public static void LogFileHealthStatus(string fileName, bool isFileClean)
        {
            try
            {
                SvCmd comType;

                if (isFileClean)
                {
                    comType = SvCmd.ScanClean;
                }
                else
                {
                    StatManager.IncStat(StatManager.IDs.OdDetectedFiles);
                    DetectedFiles++;
                    comType = SvCmd.ScanDetection;
                    if (string.IsNullOrEmpty(LastDetectionInfo))
                    {
                        LastDetectionInfo = LastValidFileMalwareInfo;
                    }
                    if (string.IsNullOrEmpty(LastDetectionName))
                    {
                        LastDetectionName = LastValidFileMalwareName;
                    }
                    // The Crt* fields describe the most recent item and were emptied at its
                    // pre-scan. After a clean last member, the entry therefore takes its type from
                    // LastValidFileMalwareType and its name and info from the LastDetection
                    // fallbacks.
                    InfectedFiles.Add(new SavapiBridge.FileStatus
                    {
                        Path = fileName,
                        Status = SvCmd.ScanDetection,
                        MalwareType = !string.IsNullOrEmpty(CrtFileMalwareType) ? CrtFileMalwareType : LastValidFileMalwareType,
                        MalwareInfo = !string.IsNullOrEmpty(CrtFileMalwareInfo) ? CrtFileMalwareInfo : LastDetectionInfo,
                        MalwareName = !string.IsNullOrEmpty(CrtFileMalwareName) ? CrtFileMalwareName : LastDetectionName,
                        NrOfMalwareInFile = CrtFileMalwareCount
                    });
                    SvcLoggers.AlertsLog(GetLogFileContentODScan(SvCmd.ScanDetection, fileName, LastDetectionInfo, LastDetectionName));
                }
                // Clean files reach the single-scan log only when LogLevel is above zero;
                // detections are always written.
                if (Variables.LogLevel > 0 || comType != SvCmd.ScanClean)
                {
                    SvcLoggers.SingleScanLog(GetLogFileContentODScan(comType, fileName, LastDetectionInfo, LastDetectionName));
                }
            }
            catch (Exception ex)
            {
                MyLoggers.AvLog2Error($"LogFileHealthStatus('{fileName}', {isFileClean})", ex);
            }
        }



        /// <summary>
        /// A level-zero open leaves the file marked unfinished. Only a top-level archive sets
        /// archivePath, but every open pushes a status entry that LogItemHealthStatus later pops.
        /// </summary>
        private static void OnArchiveOpen(object sender, OpenArchiveEventArgs openArchiveEventArgs)
        {
            Stopwatch callbackTimer = new Stopwatch();
            callbackTimer.Start();


            try
            {
                if (openArchiveEventArgs.OpenArchiveData.FileDetails.Level == 0)
                {
                    lastCallbackWas_onReportLevelZeroFileStatus_Finished = false;
                }
                OpenArchiveData  openArchiveData = openArchiveEventArgs.OpenArchiveData;
                if (openArchiveData.FileDetails.Type==FileType.SCAN_TYPE_ARCHIVE && openArchiveData.FileDetails.Level == 0)
                {
                    archivePath = openArchiveData.FileDetails.Name;
                }
                
                archiveFileStatusStack.Push(new SavapiBridge.FileStatus { Path = openArchiveData.FileDetails.Name, NrOfMalwareInFile = 0 });
            }
            catch (Exception ex)
            {
                MyLoggers.AvLog2Error("OD OnArchiveOpen(" + openArchiveEventArgs.OpenArchiveData.FileDetails.Name + ")", ex);
            }

            SavapiCallbacksTimers.tmOnArchiveOpen += callbackTimer.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// A file-open failure arrives without a pre-scan, so it starts a new file context from the
        /// error's details and takes the level and type from there. The error item is then marked
        /// for catch-up logging by the next pre-scan. Exceptions in this handler are swallowed.
        /// </summary>
        private static void OnReportError(object sender, ErrorEventArgs args)
        {
            Stopwatch callbackTimer = new Stopwatch();
            callbackTimer.Start();


            try
            {
                if (args?.ErrorCode == "FileOpen" && args != null && args.ErrorData.Category == ErrorCategory.SCAN_ERR_FILE_OPEN)
                {
                    PrepareNextFileScanContext(args?.ErrorData.FileDetails.Name);
                    CrtFileLevel = args.ErrorData.FileDetails.Level;
                    CrtFileType = args.ErrorData.FileDetails.Type;
                }

                if (args!=null && args.ErrorData.FileDetails.Level == 0)
                {
                    lastCallbackWas_onReportLevelZeroFileStatus_Finished = false;
                }
                CrtItemNeedsProcessing = true;

                NrOfErrors++;
                string errorText;
                // The exception message is preferred; otherwise the text is built from the numeric
                // code and the error code string, as in "Error 5 'FileOpen'".
                if (!string.IsNullOrEmpty(args.Exception?.Message))
                {
                    errorText = args.Exception?.Message;
                }
                else
                {
                    errorText = $"Error {args.ErrorData.Code} '{args.ErrorCode}'";
                }

                // The file name and error text are joined with no separator.
                MyLoggers.AvLog2Error(args.ErrorData.FileDetails.Name + errorText);

                SvcLoggers.SingleScanLog(GetLogFileContentODScan(SvCmd.Error, args.ErrorData.FileDetails.Name, errorText,"" ));
            }
            catch (Exception)
            {

            }

            SavapiCallbacksTimers.tmOnReportError += callbackTimer.Elapsed.TotalMilliseconds;
        }


        /// <summary>
        /// Only SCAN_ST_DONE logs an item. Detections just gather data into the Crt* fields, and
        /// CrtFileMalwareCount counts one per detection within the current level-zero file.
        /// </summary>
        private static void OnReportFileStatus(object sender, FileStatusEventArgs fileStatusEventArgs)
        {
            Stopwatch callbackTimer = new Stopwatch();
            callbackTimer.Start();


            try
            {
                // Only DONE writes anything. The other answers update shared state that DONE, or
                // the next pre-scan, turns into log lines.
                switch (fileStatusEventArgs.FileStatusData.ScanAnswer)
                {
                    case ScanStatus.SCAN_ST_MALWARE_FOUND:
                    case ScanStatus.SCAN_ST_WARNING:

                        // Any detection in any nested member marks the whole top-level file as
                        // unclean.
                        crtLvlZeroFileIsClean = false;

                        CrtFileMalwareName = fileStatusEventArgs.FileStatusData.MalwareInfo.Name;
                        CrtFileMalwareInfo = fileStatusEventArgs.FileStatusData.MalwareInfo.Message;
                        CrtFileMalwareType = fileStatusEventArgs.FileStatusData.MalwareInfo.Type;

                        LastValidFileMalwareName = CrtFileMalwareName; // obs: not thread safe
                        LastValidFileMalwareInfo = CrtFileMalwareInfo;
                        LastValidFileMalwareType = CrtFileMalwareType;

                        StatManager.IncStat(StatManager.IDs.OdDetectedItems);
                        // Counts every detection answer in the current top-level file, including
                        // repeats on one item. The value goes into NrOfMalwareInFile of the
                        // InfectedFiles entry.
                        CrtFileMalwareCount++;
                        DetectedItems++;

                        if (fileStatusEventArgs.FileStatusData.FileDetails.Level == 0)
                        {
                            lastCallbackWas_onReportLevelZeroFileStatus_Finished = false;
                        }

                        CrtItemNeedsProcessing = true;

                        break;

                    // A clean answer only keeps a level-zero file open; the item is logged when
                    // its DONE arrives.
                    case ScanStatus.SCAN_ST_OK:
                        if (fileStatusEventArgs.FileStatusData.FileDetails.Level == 0)
                        {
                            lastCallbackWas_onReportLevelZeroFileStatus_Finished = false;
                        }
                        break;

                    // A pending answer marks the item so it is still logged at the next pre-scan
                    // if no DONE follows.
                    case ScanStatus.SCAN_ST_PENDING:
                        if (fileStatusEventArgs.FileStatusData.FileDetails.Level == 0)
                        {
                            lastCallbackWas_onReportLevelZeroFileStatus_Finished = false;
                        }
                        CrtItemNeedsProcessing = true;

                        break;

                    // For level zero the flag is set before logging. LogItemHealthStatus then
                    // writes the file summary and sets the flag again.
                    case ScanStatus.SCAN_ST_DONE:

                        if (fileStatusEventArgs.FileStatusData.FileDetails.Level == 0)
                        {
                            lastCallbackWas_onReportLevelZeroFileStatus_Finished = true;
                        }

                        LogItemHealthStatus(fileStatusEventArgs);

                        break;

                    // Unknown answers are reported as internal errors and treated as pending.
                    default:
                        MyLoggers.OnInternalError($"OnReportFileStatus() invalid scan answer {fileStatusEventArgs.FileStatusData.ScanAnswer}");
                        lastCallbackWas_onReportLevelZeroFileStatus_Finished = false;
                        CrtItemNeedsProcessing = true;

                        break;
                }
            }
            catch (Exception ex)
            {
                MyLoggers.AvLog2Error($"OnReportFileStatus('{fileStatusEventArgs.FileStatusData.FileDetails.Name}', {fileStatusEventArgs.FileStatusData.FileDetails.Level}, {fileStatusEventArgs.FileStatusData.ScanAnswer})", ex);
            }

            SavapiCallbacksTimers.tmOnReportFileStatus += callbackTimer.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// With event args, the name, type and level come from the event. Without them, at the
        /// pre-scan catch-up, they come from CrtFileName, CrtFileType and CrtFileLevel, which the
        /// item's pre-scan (or its file-open error) set.
        /// </summary>
        public static void LogItemHealthStatus(FileStatusEventArgs fileStatusEventArgs = null)
        {
            try
            {

                // With event args, the name, type and level come from the event. Otherwise they
                // come from the values the item's pre-scan stored.
                string fileName = fileStatusEventArgs != null ? fileStatusEventArgs.FileStatusData.FileDetails.Name : CrtFileName;
                FileType fileType = fileStatusEventArgs != null ? fileStatusEventArgs.FileStatusData.FileDetails.Type : CrtFileType;
                uint level = fileStatusEventArgs != null ? fileStatusEventArgs.FileStatusData.FileDetails.Level : CrtFileLevel;

                ScannedItems++;
                // The item counts as a detection if the event carries a malware name or the
                // current item recorded one.
                SvCmd scanResponse = (fileStatusEventArgs?.FileStatusData.MalwareInfo.Name != null || !string.IsNullOrEmpty(CrtFileMalwareName)) ? SvCmd.ScanDetection : SvCmd.ScanClean;

                string file;
                string MalwareInfo;
                string MalwareName;

                // A level-zero archive takes back the entry its open pushed. A popped entry that
                // already has info and type decides the reported status. Otherwise the current
                // item's malware data and response are stored into it with a count of 1. With an
                // empty stack, the previous archiveOnDisk instance is used.
                if (fileType == FileType.SCAN_TYPE_ARCHIVE && level == 0)
                {
                    archivePath = string.Empty;
                    if (archiveFileStatusStack.Count > 0)
                    {
                        archiveOnDisk = archiveFileStatusStack.Pop();
                    }

                    if (archiveOnDisk.MalwareInfo != null && archiveOnDisk.MalwareType != null)
                    {
                        file = fileName;
                        MalwareInfo = archiveOnDisk.MalwareInfo;
                        MalwareName = archiveOnDisk.MalwareName;
                        scanResponse = archiveOnDisk.Status;
                    }
                    else
                    {
                        file = fileName;
                        MalwareInfo = CrtFileMalwareInfo;
                        MalwareName = CrtFileMalwareName;
                        archiveOnDisk.MalwareInfo = MalwareInfo;
                        archiveOnDisk.MalwareName = MalwareName;
                        archiveOnDisk.MalwareType = CrtFileMalwareType;
                        archiveOnDisk.NrOfMalwareInFile = 1;
                        archiveOnDisk.Status = scanResponse;
                    }

                }
                else
                {
                    // Archive members are reported under the top-level archive path, and their
                    // malware text is kept only for detections.
                    if (fileType == FileType.SCAN_TYPE_ARCHIVE_INCLUDED_FILE)
                    {
                        file = archivePath + "|" + fileName;
                        MalwareInfo = scanResponse == SvCmd.ScanDetection ? CrtFileMalwareInfo : string.Empty;
                        MalwareName = scanResponse == SvCmd.ScanDetection ? CrtFileMalwareName : string.Empty;

                    }
                    else
                    {
                            
                        if (fileType == FileType.SCAN_TYPE_EML_ATTACHMENT)
                        {
                            // Each attachment removes one stack entry. On an empty stack Pop
                            // throws, the catch logs the exception and nothing is reported for the
                            // item.
                            archiveFileStatusStack.Pop();
                            

                            file = archivePath + "|" + fileName;
                            MalwareInfo = scanResponse == SvCmd.ScanDetection ? CrtFileMalwareInfo : string.Empty;
                            MalwareName = scanResponse == SvCmd.ScanDetection ? CrtFileMalwareName : string.Empty;

                        }
                        else
                        {
                            file = fileName;
                            MalwareInfo = scanResponse == SvCmd.ScanDetection ? CrtFileMalwareInfo : string.Empty;
                            MalwareName = scanResponse == SvCmd.ScanDetection ? CrtFileMalwareName : string.Empty;

                        }
                    }
                }

                // Recorded so that the file summary, which may come later, can name this
                // detection.
                if (scanResponse == SvCmd.ScanDetection)
                {
                    LastDetectionInfo = MalwareInfo;
                    LastDetectionName = MalwareName;

                }



                // A level-zero item gets no line of its own; the file summary from
                // LogFileHealthStatus stands in for it. Nested items get their own alert and
                // single-scan lines.
                if (level == 0)
                {
                    if (fileType == FileType.SCAN_TYPE_ARCHIVE)
                    {
                        // A fresh status is used so the next top-level archive does not reuse this
                        // archive's malware data in the check above.
                        archiveOnDisk = new SavapiBridge.FileStatus();
                    }
                    LogFileHealthStatus(crtLvlZeroFileName, crtLvlZeroFileIsClean);
                    lastCallbackWas_onReportLevelZeroFileStatus_Finished = true;
                }
                else
                {

                    // Empty text falls back to the current item's fields.
                    if (scanResponse == SvCmd.ScanDetection)
                    {
                        if (string.IsNullOrEmpty(MalwareInfo))
                        {
                            MalwareInfo = CrtFileMalwareInfo;
                        }
                        if (string.IsNullOrEmpty(MalwareName))
                        {
                            MalwareName = CrtFileMalwareName;
                        }

                        SvcLoggers.AlertsLog(GetLogFileContentODScan(SvCmd.ScanDetection, file, MalwareInfo, MalwareName));
                    }

                    if (Variables.LogLevel > 0 || scanResponse != SvCmd.ScanClean)
                    {
                        SvcLoggers.SingleScanLog(GetLogFileContentODScan(scanResponse, file, MalwareInfo, MalwareName));
                    }
                }
                bool shouldDisplay = true;
                if (scanResponse == SvCmd.ScanClean)
                {
                    // we do not want to follow each clean file as this will hang the agent with the display
                    // clean files are reported to the display at most once every 250 milliseconds.
                    if (displayCleanFileStopwatch.ElapsedMilliseconds< 250)
                    {
                        shouldDisplay = false;
                    }
                    else
                    {
                        displayCleanFileStopwatch.Restart();
                    }

                }

                // Detections are always sent; clean items only when the 250 ms gate allows.
                if (shouldDisplay)
                {
                    TcpWriteMsg(new Dto(scanResponse, GetReportForUi(scanResponse, file, MalwareInfo, odActionOnDetection.ToString(), MalwareName)));
                }

                if (statisticStopwatch.ElapsedMilliseconds > 300)
                {
                    // The receiver gets the counters in this fixed order.
                    // ErrorsDuringApplyingActions is not sent.
                    TcpWriteMsg(new Dto(SvCmd.ScanStatistics, new ulong[] {
                        ScannedFiles, ScannedItems, DetectedFiles, DetectedItems,NrOfErrors
                    }));
                    statisticStopwatch.Restart();
                }
                // Cleared so the next pre-scan does not log this item a second time.
                CrtItemNeedsProcessing = false;
            }
            catch (Exception ex)
            {
                MyLoggers.AvLog2Error("OD LogItemHealthStatus(" + fileStatusEventArgs?.FileStatusData.FileDetails.Name + ")", ex);
            }
        }

        /// <summary>
        /// Rewinds the scanned stream and reads all of it into a buffer. A clean or malware verdict
        /// fills a report with cache storage on and Ttl 300, attaches it and returns REPLACE. Any
        /// other verdict returns PROCEED without a report.
        /// </summary>
        private static ApcScanResult GetMyCloudResponse(ref ApcScanData apcScanData)
        {
            ScannedFileStream fileStream = apcScanData.GetScannedFileStream();
            fileStream.Position = 0;
            long size = fileStream.Size;
            byte[] fileBytes = new byte[size];

            fileStream.Read(fileBytes, (ulong)size);

            ApcReportData apcReportData = new ApcReportData
            {
                StoreCache = 1,
                Ttl = 300,
            };


            switch (MyCloudScan())
            {
                case MyCloudResponse.Clean:
                    apcReportData.ScanAnswer = ApcScanAnswer.APC_SCAN_ANSWER_CLEAN;
                    apcScanData.SetReportInfo(ref apcReportData);
                    return ApcScanResult.APC_SCAN_RESULT_REPLACE;

                case MyCloudResponse.Malware:
                    apcReportData.ScanAnswer = ApcScanAnswer.APC_SCAN_ANSWER_INFECTED;
                    apcReportData.MalwareInfo.Name = "myMalwareName";
                    apcReportData.MalwareInfo.Type = "myMalwareType";
                    apcReportData.MalwareInfo.Message = "myMalwareMessage";
                    apcScanData.SetReportInfo(ref apcReportData);
                    return ApcScanResult.APC_SCAN_RESULT_REPLACE;

                default:
                    return ApcScanResult.APC_SCAN_RESULT_PROCEED;
            }
        }

        private enum MyCloudResponse
        {
            Unknown,
            Clean,
            Malware
        }

        /// <summary>
        /// Returns Unknown, so GetMyCloudResponse takes its PROCEED branch.
        /// </summary>
        private static MyCloudResponse MyCloudScan()
        {
            return MyCloudResponse.Unknown;
        }

        /// <summary>
        /// Single-entry cache of the last path and its result, starting as ":" and -1.
        /// </summary>
        struct FileZoneIdentifier_LastResult
        {
            public static string filePath = ":";
            public static int result = -1;
        }

        private static int FileZoneIdentifier(string filePath)
        {
            if (filePath == FileZoneIdentifier_LastResult.filePath)
            {
                return FileZoneIdentifier_LastResult.result;
            }
            FileZoneIdentifier_LastResult.filePath = filePath;
            return FileZoneIdentifier_LastResult.result = FileZoneIdentifier_(filePath);
        }

        /// <summary>
        /// Reads the file's Zone.Identifier NTFS alternate data stream. It returns -2 for an empty
        /// path, and -1 when the stream is missing, cannot be opened, has no "ZoneId=" line or has
        /// an unparsable value. Otherwise it returns the parsed number; for example, the line
        /// "ZoneId=7" gives 7.
        /// </summary>
        private static int FileZoneIdentifier_(string filePath)
        {
            if (filePath == "")
            {
                return -2;
            }

            if (filePath == FileZoneIdentifier_LastResult.filePath)
            {
                return FileZoneIdentifier_LastResult.result;
            }

            string ZoneIdFilePath = filePath + @":Zone.Identifier";
            if (!File.Exists(ZoneIdFilePath))
            {
                return -1;
            }

            StreamReader fileStream;

            try
            {
                fileStream = new StreamReader(ZoneIdFilePath);
            }
            catch (Exception)
            {
                return -1;
            }

            try
            {
                // The first line that contains "ZoneId=" decides the result, using everything
                // after that marker.
                while (fileStream.ReadLine() is string line)
                {
                    int idx = line.IndexOf("ZoneId=");
                    if (idx != -1)
                    {
                        // int.Parse throws on a value that is not a number; the catch then falls
                        // through to -1. The stream is closed on either path.
                        return int.Parse(line.Substring(idx + "ZoneId=".Length));
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                try
                {
                    fileStream.Close();
                }
                catch (Exception) { }
            }

            return -1;
        }




        /// <summary>
        /// Builds the UI text. Clean gives just the path; a detection gives
        /// "name|info|action|path", for example "W32/X|found|Delete|a.exe". Any other type is
        /// logged and gives null.
        /// </summary>
        public static string GetReportForUi(SvCmd comType, string filePath, string malwareInfo, string action, string malwareName = "")
        {

            if (comType == SvCmd.ScanClean)
            {
                return $"{filePath}";
            }

            if (comType == SvCmd.ScanDetection)
            {
                return $"{malwareName}|{malwareInfo}|{action}|{filePath}";
            }

            MyLoggers.AvLog2Error("! GetReportForUi({0}, {1}, {2}, {3}, {4})", comType, filePath, malwareInfo, malwareName, action);
            return null;
        }



    }
}
