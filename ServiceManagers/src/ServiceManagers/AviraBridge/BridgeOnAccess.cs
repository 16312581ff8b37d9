/*
 * Connects the service to the Savapi on-access scanner and turns its per-file callbacks into
 * logged, quarantined and reported detections. Scanner callbacks (OnPrescan, OnReportFileStatus,
 * OnAccessFileResult, OnReportError) run on scanner threads, set per-scanner userData flags and
 * push OAEvent records into a bounded queue. One background thread started by Init drains that
 * queue and does the slow work: logging, quarantine moves, the tray balloon text and rate-limited
 * telemetry. OnAccessStartScan registers the scanner init/uninit callbacks and creates the
 * scanners on first use, and OnAccessUnload undoes that. Other code can borrow a scanner through
 * UseSavapiScanner.
 */
#define LANDEFEN_ALWAYS_DEFINED_SYMBOL

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Avira.SavapiNET;

using Quarantine;

using MyLogManager;

using GlobalStuff;
using static GlobalStuff.Enums;
using static GlobalStuff.Variables;

using ServiceManagers.ServiceRoutine;
using ServiceManagers.API;

using DormeNix.Managers;
using ErrorEventArgs = Avira.SavapiNET.ErrorEventArgs;

namespace ServiceManagers.AviraBridge
{
    public static class BridgeOnAccess
    {
        /// <summary>
        /// Set true only after Savapi.OnAccessStartScan succeeds and cleared first thing in
        /// OnAccessStopScan; UseSavapiScanner reuses the on-access scanner only while this is true.
        /// </summary>
        public static bool OnAccessEnabled { get; private set; } = false;

        /// <summary>
        /// Written by the event processor thread on each detection event, whether or not the
        /// quarantine move succeeds.
        /// </summary>
        public static string OALastMalwareFound = null;

        /// <summary>
        /// OAFilesScanned counts files that pass the exclusion checks in OnPrescan;
        /// OAMalwareRemoved counts every detection event processed, whatever action was configured.
        /// </summary>
        public static ulong OAFilesScanned = 0,
                            OAMalwareRemoved = 0;

        /// <summary>
        /// Filled by the processor thread on each detection and taken atomically by
        /// PopMsgToBeDisplayedInTrayBaloon, so only the latest unread message survives.
        /// </summary>
        private static string msgToBeDisplayedInTrayBaloon = null;

        /// <summary>
        /// These fields keep per-day telemetry throttling: the first 3 detections of a day are
        /// reported one by one, after that one summary is sent for every 7 unreported ones.
        /// </summary>
        private const int maxTelemetryReportedOaDetectionsPerDay = 3;
        private static DateTime lastTelemetryReportedOaDetectionDate = DateTime.MinValue;
        private static int lastDayTelemetryReportedOaDetections = 0;
        private const int lastDayTelemetryReportedOaDetectionsSetSize = 7;
        private static int lastDayTelemetryUnreportedOaDetections = 0;

        /// <summary>
        /// Bounded, lock-protected FIFO between scanner callback threads (producers) and the single
        /// processor thread (consumer); each Enqueue also wakes the consumer.
        /// </summary>
        public class OAEventsQueue
        {
            /// <summary>
            /// Used both as the storage and as the lock object, so every change goes through
            /// lock(eventQueue).
            /// </summary>
            protected System.Collections.Generic.Queue<OAEvent> eventQueue = new Queue<OAEvent>(QueueSize);

            /// <summary>
            /// One queued record; msg carries the file path for scanner events or the marker text
            /// for queue problems.
            /// </summary>
            public struct OAEvent
            {
                public OALogType logType;
                public string msg;
                public string malwareName;
                public string malwareDescription;
                public string malwareType;
                public OAActionOnDetection actionOnDetection;

                public OAEvent( OALogType logType_, string msg_, string malwareName_ = "", string malwareDescription_ = "",
                                string malwareType_ = "", OAActionOnDetection actionOnDetection_ = OAActionOnDetection.Undefined)
                {   logType = logType_;
                    msg = msg_;  
                    malwareName = malwareName_;  
                    malwareDescription = malwareDescription_;
                    malwareType = malwareType_;
                    actionOnDetection = actionOnDetection_;
                }
            };

            /// <summary>
            /// Normal events are accepted up to 1023 entries; the last slot is reserved for the
            /// overload marker.
            /// </summary>
            private const int QueueSize = 1024;

            /// <summary>
            /// Markers stand in for the path in BadLogEvent records, so the processor thread can
            /// log what went wrong instead of an empty message.
            /// </summary>
            public const string QueueOverloadedMarker = "<OA_OVERLOADED>",
                                QueueNullMarker = "<NULL>",
                                QueueEmptyMarker = "<EMPTY>";

            /// <summary>
            /// Returns true when the event was queued as given, false when it was replaced by the
            /// overload marker or dropped; e.g. with 1023 entries queued the next call adds the
            /// marker (1024) and returns false, and later calls only log and send telemetry until
            /// the consumer catches up.
            /// </summary>
            public bool Enqueue(OALogType logType, string fileFullPath, string malwareName = "", string malwareDescription = "", string malwareType = "",
                                OAActionOnDetection actionOnDetection = OAActionOnDetection.Undefined)
            {
                // A null or empty path turns the event into a BadLogEvent carrying a marker; the
                // malware fields are still stored but the processor only logs the marker.
                if (fileFullPath == null)
                {   fileFullPath = QueueNullMarker;
                    logType = OALogType.BadLogEvent;
                }
                else
                if (fileFullPath == "")
                {   fileFullPath = QueueEmptyMarker;
                    logType = OALogType.BadLogEvent;
                }

                bool retVal;
                lock (eventQueue)
                {   if (eventQueue.Count < (QueueSize - 1))
                    {   eventQueue.Enqueue(new OAEvent(logType, fileFullPath, malwareName, malwareDescription, malwareType, actionOnDetection));
                        retVal = true;
                    }
                    else
                    if (eventQueue.Count == (QueueSize - 1))
                    {   eventQueue.Enqueue(new OAEvent(OALogType.BadLogEvent, QueueOverloadedMarker));
                        retVal = false;
                    }
                    else
                    {   MyLoggers.AvLog2Error($"OAEventsQueue({logType}, {fileFullPath}, {malwareName}, {malwareDescription}, {malwareType}, {actionOnDetection}) QUEUE FULL!!!!!");
                        MyLoggers.TrackTelemetryEvent("OAEventsQueue FULL");
                        retVal = false;
                    }
                }
                // Signalled even when the event was dropped, so a full queue always gets the
                // consumer running.
                BridgeOnAccess.oaQueueThreadWakeupEvent.Set();
                return retVal;
            }

            /// <summary>
            /// The first Count check skips the lock on an empty queue; the check is repeated inside
            /// the lock because another reader could have taken the last item in between.
            /// </summary>
            public OAEvent? Dequeue()
            {   if (eventQueue.Count == 0)
                    return null;
                lock (eventQueue)
                {   if (eventQueue.Count > 0)
                    {   return eventQueue.Dequeue();
                    }
                    else
                        return null;
                }
            }

            public int Count
            {   get { return eventQueue.Count; }
            }
        }

        /// <summary>
        /// Single shared instance; every scanner callback writes here and only
        /// OAEventsProcessorThread reads from it.
        /// </summary>
        private static readonly OAEventsQueue oaEventsQueue = new OAEventsQueue();

        ////////////////////////////////////////////////
        ///// Savapi scanner on access mode support code

        static bool OnAccessInitialized = false;
        /// <summary>
        /// AutoResetEvent: each Set releases one WaitOne, and signals arriving while the thread is
        /// busy collapse into one, which is enough because the thread drains the whole queue per
        /// wake.
        /// </summary>
        static AutoResetEvent oaQueueThreadWakeupEvent = new AutoResetEvent(false);
        static bool threadExitCmdReceived = false;

        /// <summary>
        /// Read from config at type load with MoveToQuarantine as fallback; overwritten by
        /// OnAccessStartScan and OnOaAutomaticActionChanged, and captured into each detection event
        /// when it is queued.
        /// </summary>
        private static OAActionOnDetection crtActionOnDetection = ConfigApi.GetValue(ConfigKeys.OAAutomaticAction, "").SafeConvertEnum(OAActionOnDetection.MoveToQuarantine);

        private static OAExtensions oaExtensions;
        
        /// <summary>
        /// Any setting other than AllFiles maps to "SMART", so only the explicit AllFiles choice
        /// makes scanners use "ALL".
        /// </summary>
        private static string ScanModeStr(OAExtensions oaExt)
        {
            if (oaExt != OAExtensions.AllFiles)
                return "SMART";
            else
                return "ALL";
        }

        /// <summary>
        /// Built-in process names that are always part of the excepted list, ahead of any
        /// configured ones.
        /// </summary>
        private const string ExcludedProcessesInternal = "LandeFen.exe|LandeFenService.exe|quick.exe|csrss.exe";

        /// <summary>
        /// Semicolon-joined list handed to Savapi.onAccess.ExceptedProcesses; null until Init or
        /// SetExcludedProcessesList builds it.
        /// </summary>
        private static string ExcludedProcesses = null;

        /// <summary>
        /// Formats file details for error logs as Type:LLevel:Name, e.g. a level-2 entry gives
        /// "Archive:L2:foo.exe" style text.
        /// </summary>
        private static string ToStr(this FileDetails fd)
        {
            return string.Format("{0}:L{1}:{2}", fd.Type, fd.Level, fd.Name);
        }


        /// <summary>
        /// Created once when the class is initialised; since a Thread can be started only once,
        /// calling Init a second time would make Start throw.
        /// </summary>
        static readonly Thread logThread = new Thread(new ThreadStart(OAEventsProcessorThread));

        /// <summary>
        /// Must run before scanning starts: it prepares the excepted process list that
        /// OnAccessStartScan hands to the scanners and starts the queue consumer as a background
        /// thread so it does not keep the process alive.
        /// </summary>
        public static void  Init()
        {
            BuildExcludedProcessesList(ConfigApi.GetValue(ConfigKeys.ExcludedProcessesList, ""));
            QuarantineManager.Init();
            logThread.IsBackground = true;
            logThread.Start();
        }

        /// <summary>
        /// Merges the built-in names with the configured ones, split on '|', removes duplicates and
        /// joins with ';'; e.g. config "a.exe|csrss.exe" adds only a.exe after the four built-in
        /// names. On an exception the previous list is kept.
        /// </summary>
        static void BuildExcludedProcessesList(string excludedProcesses)
        {
            try
            {   string resulted_string = ExcludedProcessesInternal;
                if (!string.IsNullOrEmpty(excludedProcesses))
                    resulted_string += '|' + excludedProcesses;
                var list = resulted_string.Split('|').Distinct().ToList();
                ExcludedProcesses = string.Join(";", list);
            }
            catch (Exception ex)
            {   MyLoggers.AvLog2Error("BuildExcludedProcessesList(" + excludedProcesses + ")", ex);
            }
        }

        /// <summary>
        /// Interlocked.Exchange returns the pending text and clears it in one step, so a message is
        /// shown once even if the processor thread writes concurrently.
        /// </summary>
        public static string PopMsgToBeDisplayedInTrayBaloon()
        {
            return Interlocked.Exchange(ref msgToBeDisplayedInTrayBaloon, null);
        }

        /// <summary>
        /// Sleeps until signalled, then drains the queue completely before checking the exit flag
        /// again; an exception in one event is logged and the loop continues with the next.
        /// </summary>
        private static void OAEventsProcessorThread()
        {
            while (!threadExitCmdReceived)
            {
                oaQueueThreadWakeupEvent.WaitOne();
                OAEventsQueue.OAEvent? oaEvent;

                while ((oaEvent = oaEventsQueue.Dequeue()) != null)
                {   try
                    {   var msg = oaEvent.Value.msg;
                        var malwareDescription = oaEvent.Value.malwareDescription;
                        var malwareName = oaEvent.Value.malwareName;
                        var malwareType = oaEvent.Value.malwareType;

                        switch (oaEvent.Value.logType)
                        {
                        case OALogType.GenericLogMsg:
                            // Plain file-status messages are only written when the configured log
                            // level reaches the on-access minimum; detections, errors and bad
                            // events are logged regardless.
                            if (Variables.LogLevel >= OnAccessMinLogLevel) {
                                if (!string.IsNullOrWhiteSpace(malwareDescription))
                                    SvcLoggers.OALog($"<{msg}> <{malwareDescription}>");
                                else
                                if (!string.IsNullOrWhiteSpace(msg))
                                    SvcLoggers.OALog(msg);
                                else
                                    MyLoggers.AvLog2Error("Invalid OAEvent('{file}', '{malwareDescription}', '{malwareName}')");
                            }
                            break;

                        case OALogType.DetectionEvent:
                            SvcLoggers.OALog($"<DETECTION> <{msg}> <{malwareDescription}> <{malwareName}> <{malwareType}>");
                            SvcLoggers.AlertsOnAccessLog($"<DETECTION> <{msg}> <{malwareName}> <{malwareType}>");

                            // For MoveToQuarantine the scanner was told to Deny access in
                            // OnAccessFileResult, and the move itself happens here on the
                            // processor thread; other actions were already applied by the scanner
                            // and are only logged.
                            if (oaEvent.Value.actionOnDetection == OAActionOnDetection.MoveToQuarantine)
                            {   MoveToQuarantine(msg, malwareName, malwareType);
                            }
                            else
                                SvcLoggers.OALog($"<{oaEvent.Value.actionOnDetection}> <{msg}> <{malwareName}> <{malwareType}>");

                            OAMalwareRemoved++;
                            OALastMalwareFound = malwareName;

                            // Balloon text is capped at 256 characters: a prefix under 249
                            // characters leaves the path 256 minus the prefix length (e.g. a
                            // 60-character prefix gives it 196), otherwise the prefix is cut to
                            // 253 and "..." is appended.
                            string bfr = string.Format(Localizer.Res("IDS_TY_RealtimeProtectionDetected:Realtime Protection detected {0} in "), malwareName);
                            if (bfr.Length < 249)
                                msgToBeDisplayedInTrayBaloon = bfr + Util.ShrinkPathWithEllipsis(msg, 256 - bfr.Length);
                            else    // unlikely, very long LandeFen localization?!
                                msgToBeDisplayedInTrayBaloon = bfr.SafeTruncate(253) + "...";

                            Variables.SetLandeFenTrayEvent(Variables.TrayEvent.ShowMsgFromService);

                            #region  Report some OA detections @ VS AI

                            // Only the date part is compared, so the counters reset at the first
                            // detection after local midnight.
                            var now = DateTime.Now;
                            var day = new DateTime(now.Year, now.Month, now.Day);

                            // Trace for one day: detections 1 to 3 are reported singly; from the
                            // 4th the unreported count rises, and at the 10th it reaches 7, so a
                            // summary naming 7 more detections is sent and the count restarts; the
                            // 17th, 24th and so on give the next summaries.
                            if (day != lastTelemetryReportedOaDetectionDate)
                            {   lastTelemetryReportedOaDetectionDate = day;
                                lastDayTelemetryReportedOaDetections = 1;
                                lastDayTelemetryUnreportedOaDetections = 0;
                            }
                            else
                            {   if (++lastDayTelemetryReportedOaDetections > maxTelemetryReportedOaDetectionsPerDay)
                                {   if (++lastDayTelemetryUnreportedOaDetections >= lastDayTelemetryReportedOaDetectionsSetSize)
                                    {   lastDayTelemetryUnreportedOaDetections = 0;
                                        bfr = string.Format("{0} more OA detections, last one being {1} in ", lastDayTelemetryReportedOaDetectionsSetSize, malwareName);
                                    }
                                    else
                                        break;
                                }
                            }

                            // bfr holds either the localized detection text or the summary text;
                            // only the file name, not the full path, is appended.
                            MyLoggers.TrackTelemetryEvent("OA Detection", "Message", bfr + Path.GetFileName(msg));

                            #endregion
                            break;

                        case OALogType.ErrorEvent:
                            SvcLoggers.OALog ($"<ERROR> <{msg}> <{malwareDescription}>");
                            break;

                        // Queue markers and null/empty-path events land here and go to the error
                        // log and telemetry.
                        case OALogType.BadLogEvent:
                            SvcLoggers.OALogError(msg);
                            MyLoggers.TrackTelemetryEvent($"OA BadLog {msg}");
                            break;
                        }
                    }
                    catch (Exception ex)
                    {   MyLoggers.AvLog2Error("OAEventsProcessorThread()", ex);
                    }
                }
            }
        }

        /// <summary>
        /// The flag is checked only after the queue is drained, so queued events are still
        /// processed before the thread ends; the Set wakes it if it is waiting.
        /// </summary>
        public static void StopOAEventsProcessorThread()
        {   threadExitCmdReceived = true;
            oaQueueThreadWakeupEvent.Set();
        }

        /// <summary>
        /// Returns true when scanning runs afterwards, including the already-running case, and
        /// false when Savapi is not ready or any step throws; on success it also notifies WSC, the
        /// tray and the GUI.
        /// </summary>
        public static bool OnAccessStartScan()
        {   try {
                if (!Savapi.IsInitialized) {
                    MyLoggers.AvLog2Error("OnAccessStartScan - Savapi not initialized");
                    return false;
                }
                if (!Savapi.IsOnAccessInitialized) { 
                    MyLoggers.AvLog2Error("OnAccessStartScan - Savapi.IsOnAccessInitialized = false");
                    return false;
                }

                if (OnAccessEnabled) {
                    MyLoggers.AvLog2Error("OnAccessStartScan - OnAccess scan already started");
                    return true;
                }

                // Settings are re-read on each start, so a stop/start cycle picks up config
                // changes even without the change handlers.
                oaExtensions = ConfigApi.GetValue(ConfigKeys.OAExtensions, OAExtensions.Smart);
                crtActionOnDetection = ConfigApi.GetValue(ConfigKeys.OAAutomaticAction, OAActionOnDetection.MoveToQuarantine);

                // Callbacks are subscribed before OnAccessCreateScanners so they are attached when
                // scanners are created; on failure they are removed so a later retry does not
                // attach them twice and get duplicate calls.
                if (!OnAccessInitialized) {
                    Savapi.OnAccessScannerInitCallback += OnAccessScannerInitCallback;
                    Savapi.OnAccessScannerUninitCallback += OnAccessScannerUninitCallback;
                    try
                    {   Savapi.OnAccessCreateScanners();
                    }
                    catch (Exception ex)
                    {   MyLoggers.AvLog2Error("OnAccessStartScan() - Savapi.OnAccessCreateScanners()", ex);
                        Savapi.OnAccessScannerInitCallback -= OnAccessScannerInitCallback;
                        Savapi.OnAccessScannerUninitCallback -= OnAccessScannerUninitCallback;
                        return false;
                    }

                    // Global on-access settings applied once per initialisation; network drives
                    // are not scanned, and the excepted process list comes from Init or
                    // SetExcludedProcessesList.
                    Savapi.onAccess.ScanAtFileChanges = true;
                    Savapi.onAccess.ScanTimeout = 5;
                    Savapi.onAccess.ScanNetworkDrives = false;
                    Savapi.onAccess.ExceptedProcesses = ExcludedProcesses;
                    Savapi.onAccess.ExceptedFiles = "";
                    Savapi.onAccess.ExtensionsList =
                        ".386;.htm;.html;.hta;.ani;.apk;.bas;.bat;.bin;.chm;.class;.cmd;.cpl;.cpx;.crt;.csh;.dll;.dlo;.doc;.docx;.flt;" +
                        ".fot;.jar;.job;.js;.lnk;.lsp;.mdb;.mpp;.mpt;.ocx;.olb;.osd;.pcd;.pdf;.pif;.pkg;.pl;.pot;.pps;.pptx;.ppt;.prg;.ps1;" +
                        ".psh;.pwz;.reg;.rpl;.rtf;.scr;.script;.sys;.shtm;.shtml;.swf;.sys;.tsp;.ttf;.vb;.vir;.vbs;.vxd;.vxo;.xls;.xlsx;.xxx";

                    // Set only after creation and configuration succeed, so a failure above
                    // retries the whole setup next time.
                    OnAccessInitialized = true;

                    if (LogLevel >= OnAccessMinLogLevel)
                        SvcLoggers.OALog($"------------------------ {Variables.Version} / {SysInfoStr} / {crtActionOnDetection} / {oaExtensions} -------------------");

                    MyLoggers.AvLog2("OnAccess succesfully initialized");
                }

                MyLoggers.AvLog2("OnAccess starting scan");
                try
                {   Savapi.OnAccessStartScan();
                }
                catch (Exception ex)
                {   MyLoggers.AvLog2Error("OnAccessStartScan", ex);
                    return false;
                }
                // Flagged enabled only after Savapi confirms the start; an exception there returns
                // false and leaves the state unchanged.
                OnAccessEnabled = true;
                MyLoggers.AvLog("OnAccess started scan");

                WSC.SendMsg("enable");
                Variables.SetLandeFenTrayEvent(Variables.TrayEvent.UpdateOnAccessStatus);
                Variables.SetLandeFenGuiEvent(Variables.GuiEvent.UpdateOnAccessStatus);
            }
            catch (Exception ex)
            {   MyLoggers.AvLog2Error("OnAccess OnAccessStartScan()", ex);
                return false;
            }
            MyLoggers.AvLog2("OnAccessStartScan completed succesfully");
            return true;
        }

        /// <summary>
        /// Rebuilds the merged list, then saves the raw input to config and pushes the merged list
        /// to Savapi only when the new string differs from the old and, when both are non-empty,
        /// their Util.SortedListAsString forms also differ.
        /// </summary>
        public static void SetExcludedProcessesList(string excludedProcesses)
        {   try
            {   var oldExcludedProcesses = ExcludedProcesses;
                BuildExcludedProcessesList(excludedProcesses);
                if (ExcludedProcesses != oldExcludedProcesses && (string.IsNullOrEmpty(oldExcludedProcesses) || string.IsNullOrEmpty(ExcludedProcesses) ||
                    Util.SortedListAsString('|', ExcludedProcesses) != Util.SortedListAsString('|', oldExcludedProcesses)))
                {   ConfigApi.SetValue(ConfigKeys.ExcludedProcessesList, excludedProcesses);
                    Avira.SavapiNET.Savapi.onAccess.ExceptedProcesses = ExcludedProcesses;
                }
            }
            catch (Exception ex)
            {   MyLoggers.AvLog2Error("SetExcludedProcessesList()", ex);
            }
        }

        /// <summary>
        /// Clears OnAccessEnabled before stopping Savapi so that UseSavapiScanner stops handing out
        /// the on-access scanner; sendNotifications false skips the WSC, tray and GUI updates.
        /// </summary>
        public static void OnAccessStopScan(bool sendNotifications = true)
        {
            try
            {   if (OnAccessEnabled)
                {   OnAccessEnabled = false;
                    if (sendNotifications)
                    {   WSC.SendMsg("snooze");
                        Variables.SetLandeFenTrayEvent(Variables.TrayEvent.UpdateOnAccessStatus);
                        Variables.SetLandeFenGuiEvent(Variables.GuiEvent.UpdateOnAccessStatus);
                    }
                    Savapi.OnAccessStopScan();
                    MyLoggers.AvLog("OnAccess stopped scan");
                }
                else
                    MyLoggers.AvLog2Error("OnAccess scan already stopped");
            }
            catch (Exception ex)
            {   MyLoggers.AvLog2Error("OnAccessStopScan()", ex);
            }
        }

        /// <summary>
        /// Stops scanning if needed and detaches the init/uninit callbacks; resetting
        /// OnAccessInitialized makes the next OnAccessStartScan create and configure the scanners
        /// again.
        /// </summary>
        public static void OnAccessUnload()
        {
            try
            {   if (OnAccessInitialized)
                {   if (OnAccessEnabled)
                        OnAccessStopScan();

                    Savapi.OnAccessScannerInitCallback -= OnAccessScannerInitCallback;
                    Savapi.OnAccessScannerUninitCallback -= OnAccessScannerUninitCallback;

                    OnAccessInitialized = false;
                }
                MyLoggers.AvLog2("OnAccess unload");
            }
            catch (Exception ex)
            {   MyLoggers.AvLog2Error("OnAccessUnload()", ex);
            }
        }

        /// <summary>
        /// Live on-access scanners, used by OnOaExtensionsChanged to push a new scan mode;
        /// lastOaScanner is the newest one, borrowed by UseSavapiScanner.
        /// </summary>
        private static List<Scanner> oaScannerList = new List<Scanner>();
        private static Scanner lastOaScanner = null;

        /// <summary>
        /// Reference of the Savapi global init properties the list belongs to; a different
        /// reference means Savapi was re-initialised and the old scanners are discarded.
        /// </summary>
        private static SavapiGlobalInitProperties crtSavapiGlobalInitProperties = null;

        /// <summary>
        /// Called for each new on-access scanner: configures its options from the current settings,
        /// attaches the per-file handlers and records it as the newest scanner.
        /// </summary>
        private static void OnAccessScannerInitCallback(object sender, OnAccessInstanceEventArgs args)
        {
            if (crtSavapiGlobalInitProperties != Savapi.GlobalInitProperties)
            {   oaScannerList.Clear();
                crtSavapiGlobalInitProperties = Savapi.GlobalInitProperties;
            }

            // Keeps at most the 64 newest entries before adding, dropping the oldest from the
            // front.
            if (oaScannerList.Count > 64)
                oaScannerList.RemoveRange(0, oaScannerList.Count - 64);

            try {
	            MyLoggers.AvLog2($"OnAccess init callback {crtSavapiGlobalInitProperties?.GetHashCode()} {args?.scanner.GetHashCode()}");
                // Scan mode comes from the current oaExtensions, so scanners created after a
                // change already get the new mode.
                args.scanner.Options.ScanMode = ScanModeStr(oaExtensions);
                args.scanner.Options.HeuristicLevel = Avira.SavapiNET.HeuristicDetectionLevels.High;
                args.scanner.Options.ScanArchive = false;
                args.scanner.Options.EnableAllCategories();
                args.scanner.Options.Fpc = true;
                args.scanner.OnPreScan += OnPrescan;
                args.scanner.OnReportFileStatus += OnReportFileStatus;
                args.scanner.OnAccessFileResult += OnAccessFileResult;
                args.scanner.OnReportError += OnReportError;
                oaScannerList.Add(args.scanner);
                lastOaScanner = args.scanner;
            }
            catch (Exception ex)
            {   MyLoggers.AvLog2Error("OnAccessScannerInitCallback()", ex);
            }
        }

        /// <summary>
        /// Undoes the init callback for one scanner: removes it from the list, forgets it as
        /// lastOaScanner and detaches all four handlers.
        /// </summary>
        private static void OnAccessScannerUninitCallback(object sender, OnAccessInstanceEventArgs args)
        {
            try
            {   MyLoggers.AvLog2($"OnAccess uninit callback {sender?.GetHashCode()}");

                if (args?.scanner == null)
                {   MyLoggers.AvLog2Error("OnAccessScannerUninitCallback() null scanner");
                    return;
                }

                foreach (Scanner scanner in oaScannerList)
                    if (scanner == args.scanner)
                    {   oaScannerList.Remove(scanner);  // in theory there should be only one and it should be sender!!!!!!!!!!!!!!!
                        break;
                    }

                if (args.scanner == lastOaScanner) lastOaScanner = null;

                args.scanner.OnPreScan -= OnPrescan;
                args.scanner.OnReportFileStatus -= OnReportFileStatus;
                args.scanner.OnAccessFileResult -= OnAccessFileResult;
                args.scanner.OnReportError -= OnReportError;
            }
            catch (Exception ex)
            {   MyLoggers.AvLog2Error("OnAccessScannerUninitCallback()", ex);
            }
        }

        /// <summary>
        /// Runs before each file is scanned: clears the previous file's detection state on this
        /// scanner, then cancels the scan for excluded paths or extensions.
        /// </summary>
        private static void OnPrescan(object sender, PreScanEventArgs args)
        {
            try
            {   Scanner scanner = (Scanner)sender;
                // userData carries detection state from OnReportFileStatus to OnAccessFileResult
                // for the same scanner, so it must be reset per file or a clean file would inherit
                // the last verdict.
                if (scanner.userData.malwareFound)
                {   scanner.userData.malwareFound = false;
                    scanner.userData.malwareName = string.Empty;
                }

                string filePath = args.PreScanData.FileDetails.Name;
                if (ScanApi.Exclusions.IsFileExcludedFromOAScan(filePath) ||
                    ScanApi.Exclusions.HasExcludedExtension(filePath))
                {   args.Cancel = true;
                }
                else
                    BridgeOnAccess.OAFilesScanned++;
            }
            catch (Exception ex)
            {   MyLoggers.AvLog2Error("OnAccess OnPrescan("+ToStr(args.PreScanData.FileDetails)+")", ex);
            }
        }

        /// <summary>
        /// Infected and suspicious answers mark the scanner and queue a detection with the action
        /// in effect right now; any other answer with a path is queued as a plain log message.
        /// </summary>
        private static void OnReportFileStatus(object sender, FileStatusEventArgs fileStatusEventArgs)
        {
            try
            {
                Scanner scanner = (Scanner)sender;
            ScanStatus answ = fileStatusEventArgs.FileStatusData.ScanAnswer;
            switch (answ)
            {
            case ScanStatus.Infected:
            case ScanStatus.Suspicuous:
                  scanner.userData.malwareFound = true;
                  scanner.userData.malwareName = fileStatusEventArgs.FileStatusData.MalwareInfo.Name;
                  oaEventsQueue.Enqueue(OALogType.DetectionEvent, fileStatusEventArgs.FileStatusData.FileDetails.Name,
                                        fileStatusEventArgs.FileStatusData.MalwareInfo.Name,
                                        fileStatusEventArgs.FileStatusData.MalwareInfo.Message, 
                                        fileStatusEventArgs.FileStatusData.MalwareInfo.Type, crtActionOnDetection);
                  break;

            default:
                if (!string.IsNullOrEmpty(fileStatusEventArgs.FileStatusData.FileDetails.Name))
                    oaEventsQueue.Enqueue(OALogType.GenericLogMsg, fileStatusEventArgs.FileStatusData.FileDetails.Name);
                break;
            }
            }
            catch (Exception ex)
            {   MyLoggers.AvLog2Error("OnAccess OnReportFileStatus()", ex);
            }
        }

        /// <summary>
        /// Chooses the on-access verdict only for files marked as found: Ignore allows, DeleteFile
        /// deletes, Undefined gives None, and any other value (MoveToQuarantine) denies access.
        /// </summary>
        private static void OnAccessFileResult(object sender, OnAccessFileResultEventArgs args)
        {
            try
            {   Scanner scanner = (Scanner)sender;
                if (scanner.userData.malwareFound)
                {   args.OnAccessScanAction = crtActionOnDetection.TranslateEnum(OnAccessScanAction.Deny,   // Move = Deny (we move the file ourselves)
                                new Enum[] { OAActionOnDetection.Ignore,   OnAccessScanAction.Allow,
                                             OAActionOnDetection.DeleteFile,   OnAccessScanAction.Delete,
                                             OAActionOnDetection.Undefined, OnAccessScanAction.None
                                });
                }
            }
            catch (Exception ex)
            {   MyLoggers.AvLog2Error("OnAccessFileResult()", ex);
            }
        }

        /// <summary>
        /// Counts the error, uses the exception message or falls back to the error code text, and
        /// queues an ErrorEvent; a null path reaches Enqueue, which turns it into a BadLogEvent.
        /// </summary>
        private static void OnReportError(object sender, ErrorEventArgs args)
        {
            try
            {   Scanner scanner = (Scanner)sender;
                StatManager.IncStat(StatManager.IDs.ScanErrors);
                string txt = args?.Exception?.Message;
                if (string.IsNullOrEmpty(txt))
                    txt = $"Error {args?.ErrorData.Code} '{args?.ErrorCode}'";
                oaEventsQueue.Enqueue(OALogType.ErrorEvent, args?.ErrorData.FileDetails.Name, string.Empty, txt);
            }
            catch (Exception ex)
            {   MyLoggers.AvLog2Error("OA OnReportError()", ex);
            }
        }

        /// <summary>
        /// Affects only later detections; events already queued keep the action captured when they
        /// were enqueued.
        /// </summary>
        public static void OnOaAutomaticActionChanged(string newActionStr)
        {
            crtActionOnDetection = Util.SafeConvertEnum(newActionStr, OAActionOnDetection.MoveToQuarantine);
        }

        /// <summary>
        /// Updates the setting for future scanners and applies the new mode to the listed ones only
        /// if they belong to the current Savapi init properties.
        /// </summary>
        public static void OnOaExtensionsChanged(string newOaExtensions)
        {   oaExtensions = Util.SafeConvertEnum(newOaExtensions, OAExtensions.Smart);
            string savapiScanMode = ScanModeStr(oaExtensions);
            if ((crtSavapiGlobalInitProperties != null) && (crtSavapiGlobalInitProperties == Savapi.GlobalInitProperties))
                foreach(Scanner scanner in oaScannerList)
                    try {
                        scanner.Options.ScanMode = savapiScanMode;
                    } catch (Exception ex) { 
                        MyLoggers.AvLog2Error($"OnOaExtensionsChanged({newOaExtensions}) setting scanner.Options.ScanMode", ex);
                    }
        }

        /// <summary>
        /// Empties the scanner list; the init callback refills it as new scanners are created.
        /// </summary>
        public static void OnSavapiReload()
        {   oaScannerList.Clear();
        }

        /// <summary>
        /// On failure the error is logged and the OaUnsolvedFiles statistic is incremented.
        /// </summary>
        public static void MoveToQuarantine(string filePath, string malwareName, string malwareType)
        {
            bool result = QuarantineManager.QuarantineFile(filePath,
                Util.CreateQuarantineFileName(filePath),
                malwareName + "%",
                "Infected%",
                "virus%",
                "1",
                out string errMsg);

            if (result)
            {   SvcLoggers.OALog($"<MoveToQuarantine> <{filePath}> <{malwareName}> <{malwareType}>");
            }
            else
            {   SvcLoggers.OALogError($"<MoveToQuarantine Failed> <{filePath}> <{malwareName}> <{malwareType}> <{errMsg}>");
                StatManager.IncStat(StatManager.IDs.OaUnsolvedFiles);
            }
        }



        public delegate bool SavapiScannerUserDelegate(Scanner scanner);
        /// <summary>
        /// Runs the callback with a scanner and returns its result, or false if Savapi is not
        /// initialised or anything throws; the on-access scanner is borrowed while scanning is
        /// enabled, otherwise a temporary one is created and disposed afterwards.
        /// </summary>
        public static bool UseSavapiScanner(SavapiScannerUserDelegate callback)
        {
            bool result = false;
            try
            {   Scanner scanner = null;
                bool closeScanner = false;

                if (Avira.SavapiNET.Savapi.IsInitialized)
                {
                    if (OnAccessEnabled && (lastOaScanner != null))
                        scanner = lastOaScanner;
                    else
                    {   scanner = Avira.SavapiNET.Savapi.CreateScanner();
                        if (scanner != null)
                            closeScanner = true;
                        else
                            MyLoggers.AvLog2Error($"UseSavapiScanner could not create scanner - {GlobalStuff.Util.GetCallerMethod()}");
                    }

                    // An exception from the callback is logged and result stays false.
                    try { result = callback(scanner);
                        }
                    catch (Exception ex) { MyLoggers.AvLog2Error($"UseSavapiScanner() Exception in delegate: {ex.Message} - {GlobalStuff.Util.GetCallerMethod()}"); }
                }
                else
                    MyLoggers.AvLog2Error($"UseSavapiScanner could not provide scanner - Savapi not initialized - {GlobalStuff.Util.GetCallerMethod()}");

                // Only a scanner created here is disposed; the borrowed on-access scanner stays in
                // use.
                if (closeScanner)   scanner.Dispose();
            }
            catch (Exception ex)
            {  MyLoggers.OnInternalError(GlobalStuff.Util.GetCallerMethod() + " - UseSavapiScanner()", ex); }
            return result;
        }

        /// <summary>
        /// Stores the Savapi version first, then the engine and VDF versions read through a
        /// scanner; returns false when Savapi is not initialised or no scanner could run the
        /// callback.
        /// </summary>
        public static bool WriteSavapiVersionsToConfig(string callerName)
        {
            if (Avira.SavapiNET.Savapi.IsInitialized) {
                string savapiVersion = Variables.SavapiVersion = Avira.SavapiNET.Savapi.Version.ToString();
                ConfigApi.SetValue(ConfigKeys.Spv, savapiVersion);

                return  UseSavapiScanner((Scanner scanner) => {
                        string savapiEngineVersion = Variables.EngineVersion = scanner.Options.SavapiEngineVersion.ToString();
                        string vdfVersion = Variables.VDFVersion = scanner.Options.VdfVersion.ToString();
                        ConfigApi.SetValue(ConfigKeys.Eng, savapiEngineVersion);
                        ConfigApi.SetValue(ConfigKeys.Vdf, vdfVersion);
                        MyLoggers.AvLog2($"WriteSavapiVersionsToConfig({callerName}) => {savapiVersion}, {savapiEngineVersion}, {vdfVersion}");
                        return true;
                    }
                );
            }
            MyLoggers.AvLog2Error($"WriteSavapiVersionsToConfig({callerName}, Savapi.IsInitialized = {Avira.SavapiNET.Savapi.IsInitialized}, OnAccessEnabled = {OnAccessEnabled}) Failed");
            return false;
        }

        /// <summary>
        /// Returns the VDF expiration date read from the scanner options, or DateTime.MinValue when
        /// Savapi, the scanner or its options are unavailable or reading throws.
        /// </summary>
        public static DateTime GetVdfExpirationDate()
        {
            try
            {   DateTime retVal = DateTime.MinValue;
                if (UseSavapiScanner(scanner => {
                        if (scanner.Options != null)
                        {   // 2017	 OPTION_VDF_DATE "Expiration.SDB"
                            // 2004	 "OPTION_EXPIRE"
                            MyLoggers.AvLog2("OPTION_VDF_DATE = '{0}', OPTION_EXPIRE = '{1}'",
                                             scanner.Options.SavapiGetStringPublic(Options.OPTION_VDF_DATE), scanner.Options.SavapiGetStringPublic(Options.OPTION_EXPIRE));

                            // The lambda writes this captured local, which is returned only when
                            // UseSavapiScanner reports success.
                            retVal = scanner.Options.VdfExpirationData;
                            MyLoggers.AvLog2($"VdfExpirationDate = {retVal}");
                            MyLoggers.AvLog2($"SavapiExpirationData = {scanner.Options.SavapiExpirationData}");
                            return true;
                        }
                        else
                        {   MyLoggers.AvLog2Error("GetVdfExpirationDate - Could not read Scanner Options");
                            return false;
                        }
                    }
                ))
                        return retVal;
            }
            catch (Exception ex)
            {   MyLoggers.AvLog2Error("Could not read VdfExpirationDate from Savapi", ex);
            }
            MyLoggers.AvLog2Error("GetVdfExpirationDate failed");
            return DateTime.MinValue;
        }
    }
}
