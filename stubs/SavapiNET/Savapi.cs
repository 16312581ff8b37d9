// Stand-in for the scan-engine SDK (namespace Avira.SavapiNET, not to be had here): a plain signature engine with only
// the members the service (ServiceManagers) calls. No archive unpacking, no heuristics, no cloud lookups.
//
// Engine folder: <program folder>\savapi (Variables.SavapiFolder); ReloadEngine switches to the folder it is given.
// Definitions file: <engine folder>\signatures.vdf, plain text, one entry per line, '#' starts a comment line:
//     version=1.0.0.1                 the definitions (VDF) version: Options.VdfVersion, compared by the updater
//     date=2025-01-01                 the definitions date: Options.VdfExpirationData (the service warns when >= 7 days old)
//     <name>|<type>|<hex pattern>     one signature: a file containing these bytes anywhere is detected as <name>;
//                                     type adspy / appl follow Options.EnableCategory(SCAN_CATEGORY_ADSPY / _APPL)
// On-access: the environment variable SAVAPI_ONACCESS_FOLDERS names the watched folders (';'-separated, subfolders
//     included), read by OnAccessStartScan; a file created, renamed into or (ScanAtFileChanges) changed there is scanned
//     once it has been quiet for 300 ms. The excepted processes / files / extensions lists are not applied here: the
//     service skips what it excludes through PreScanEventArgs.Cancel.
// Update source (--internet-srvs=, the service's config key UpdateIdxUrl): a file: URL or a local folder holding
//     <source>\savapi\signatures.vdf; it is copied into --install-dir when its version is higher than the one there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Avira.SavapiNET
{
    public static class Savapi
    {
        internal const string OnAccessFoldersVariable = "SAVAPI_ONACCESS_FOLDERS";
        private const int OnAccessScannerCount = 2, OnAccessQuietMs = 300;

        public static bool IsInitialized { get; private set; }
        public static bool IsOnAccessInitialized { get; private set; }
        /// <summary>No cloud here: stays false.</summary>
        public static bool IsApcInitialized { get; private set; }
        public static LoggingLevel LogLevel { get; set; } = LoggingLevel.ERROR;
        public static Version Version { get; } = new Version(1, 0, 0, 0);
        /// <summary>A new object on every (re)load, so callers can tell scanners of an older load apart.</summary>
        public static SavapiGlobalInitProperties GlobalInitProperties { get; private set; }
        public static OnAccessSettings onAccess = new OnAccessSettings();
        public static SavapiUpdater Updater = new SavapiUpdater();

        public static event EventHandler<LoggerMessageEventArgs> OnLoggerMessage;
        public static event EventHandler<EngineReloadedEventArgs> EngineReloaded;
        public static event EventHandler<OnAccessInstanceEventArgs> OnAccessScannerInitCallback, OnAccessScannerUninitCallback;

        /// <summary>The loaded definitions; replaced whole on reload, read by every scan.</summary>
        internal static volatile Definitions Vdf;

        private static readonly object sync = new object();
        private static readonly List<Scanner> oaScanners = new List<Scanner>();
        private static readonly Dictionary<string, DateTime> oaPending = new Dictionary<string, DateTime>();
        private static volatile List<FileSystemWatcher> oaWatchers;
        private static int oaNext;

        /// <summary>
        /// Loads the definitions from the engine folder beside the program; throws when they are missing or malformed.
        /// </summary>
        public static void Initialize(uint productId, ProtectionCloud apc, EngineReloadHandling reloadHandling)
        {
            lock (sync)
            {
                if (IsInitialized)
                    return;
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "savapi");
                Vdf = Definitions.Load(folder);
                GlobalInitProperties = new SavapiGlobalInitProperties { ProductId = productId, EngineDirectoryPath = folder, VdfsDirectoryPath = folder };
                IsInitialized = IsOnAccessInitialized = true;
            }
            Log(LoggingLevel.INFO, $"Initialized: {Vdf.Signatures.Count} signatures, definitions {Vdf.Version} from '{Vdf.Folder}'");
        }

        public static void Uninitialize()
        {
            OnAccessStopScan();
            DestroyOnAccessScanners();
            lock (sync)
            {
                IsInitialized = IsOnAccessInitialized = false;
                Vdf = null;
            }
            Log(LoggingLevel.INFO, "Uninitialized");
        }

        public static Scanner CreateScanner()
        {
            if (!IsInitialized)
                throw new InvalidOperationException("The engine is not initialized");
            return new Scanner();
        }

        /// <summary>
        /// Replaces the on-access scanners: the uninit callback for each old one, the init callback for each new one.
        /// </summary>
        public static void OnAccessCreateScanners()
        {
            if (!IsOnAccessInitialized)
                throw new InvalidOperationException("On-access is not initialized");
            DestroyOnAccessScanners();
            for (int i = 0; i < OnAccessScannerCount; i++)
            {
                var scanner = new Scanner();
                lock (oaScanners)
                    oaScanners.Add(scanner);
                OnAccessScannerInitCallback?.Invoke(scanner, new OnAccessInstanceEventArgs { scanner = scanner });
            }
        }

        private static void DestroyOnAccessScanners()
        {
            Scanner[] old;
            lock (oaScanners)
            {
                old = oaScanners.ToArray();
                oaScanners.Clear();
            }
            foreach (Scanner scanner in old)
            {
                OnAccessScannerUninitCallback?.Invoke(scanner, new OnAccessInstanceEventArgs { scanner = scanner });
                scanner.Dispose();
            }
        }

        /// <summary>
        /// Watches the folders named in SAVAPI_ONACCESS_FOLDERS; a folder that does not exist is logged and skipped.
        /// </summary>
        public static void OnAccessStartScan()
        {
            lock (sync)
            {
                if (!IsOnAccessInitialized)
                    throw new InvalidOperationException("On-access is not initialized");
                lock (oaScanners)
                    if (oaScanners.Count == 0)
                        throw new InvalidOperationException("No on-access scanners: call OnAccessCreateScanners first");
                if (oaWatchers != null)
                    return;
                var watchers = new List<FileSystemWatcher>();
                string setting = Environment.GetEnvironmentVariable(OnAccessFoldersVariable) ?? "";
                foreach (string entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string folder = FixPath(entry.Trim());
                    if (!Directory.Exists(folder))
                    {
                        Log(LoggingLevel.ERROR, $"On-access folder '{folder}' does not exist");
                        continue;
                    }
                    var watcher = new FileSystemWatcher(folder)
                    {
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
                    };
                    watcher.Created += OnFileEvent;
                    watcher.Renamed += OnFileEvent;
                    if (onAccess.ScanAtFileChanges)
                        watcher.Changed += OnFileEvent;
                    watcher.EnableRaisingEvents = true;
                    watchers.Add(watcher);
                    Log(LoggingLevel.INFO, $"On-access watching '{folder}'");
                }
                if (watchers.Count == 0)
                    Log(LoggingLevel.INFO, $"On-access watches no folder: {OnAccessFoldersVariable} names none");
                oaWatchers = watchers;
                new Thread(OnAccessWorker) { IsBackground = true, Name = "Savapi on-access" }.Start();
            }
        }

        public static void OnAccessStopScan()
        {
            lock (sync)
            {
                if (oaWatchers == null)
                    return;
                foreach (FileSystemWatcher watcher in oaWatchers)
                    watcher.Dispose();
                oaWatchers = null;
                lock (oaPending)
                    oaPending.Clear();
            }
            Log(LoggingLevel.INFO, "On-access stopped");
        }

        private static void OnFileEvent(object sender, FileSystemEventArgs e)
        {
            lock (oaPending)
                oaPending[e.FullPath] = DateTime.UtcNow;
        }

        /// <summary>
        /// Scans each changed file once it has been quiet for a while, on the on-access scanners in turn; ends when the
        /// watchers it started with are stopped or replaced.
        /// </summary>
        private static void OnAccessWorker()
        {
            var watchers = oaWatchers;
            while (oaWatchers == watchers)
            {
                Thread.Sleep(100);
                DateTime now = DateTime.UtcNow;
                string[] due;
                lock (oaPending)
                {
                    due = oaPending.Where(p => (now - p.Value).TotalMilliseconds >= OnAccessQuietMs).Select(p => p.Key).ToArray();
                    foreach (string path in due)
                        oaPending.Remove(path);
                }
                foreach (string path in due)
                {
                    if (!File.Exists(path))
                        continue;
                    Scanner scanner;
                    lock (oaScanners)
                    {
                        if (oaScanners.Count == 0)
                            break;
                        scanner = oaScanners[oaNext++ % oaScanners.Count];
                    }
                    try
                    {
                        scanner.ScanOnAccess(path);
                    }
                    catch (Exception ex)
                    {
                        Log(LoggingLevel.ERROR, $"On-access scan of '{path}': {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Loads the definitions of the given folder and makes every later scan use them; on-access scanners are
        /// replaced (uninit / init callbacks) and EngineReloaded is raised. InternalError when they cannot be loaded.
        /// </summary>
        public static Status ReloadEngine(SavapiGlobalInitProperties properties)
        {
            if (!IsInitialized || properties == null)
                return Status.InternalError;
            Definitions vdf;
            try
            {
                vdf = Definitions.Load(properties.VdfsDirectoryPath ?? properties.EngineDirectoryPath);
            }
            catch (Exception ex)
            {
                Log(LoggingLevel.ERROR, "ReloadEngine: " + ex.Message);
                return Status.InternalError;
            }
            bool onAccessScanners;
            lock (sync)
            {
                Vdf = vdf;
                GlobalInitProperties = new SavapiGlobalInitProperties { ProductId = properties.ProductId, EngineDirectoryPath = properties.EngineDirectoryPath, VdfsDirectoryPath = properties.VdfsDirectoryPath };
            }
            lock (oaScanners)
                onAccessScanners = oaScanners.Count > 0;
            if (onAccessScanners)
                OnAccessCreateScanners();
            Log(LoggingLevel.INFO, $"Reloaded: {vdf.Signatures.Count} signatures, definitions {vdf.Version} from '{vdf.Folder}'");
            EngineReloaded?.Invoke(null, new EngineReloadedEventArgs(vdf.Version, vdf.Folder));
            return Status.OK;
        }

        internal static void Log(LoggingLevel level, string message)
        {
            if (level > LogLevel)
                return;
            try
            {
                OnLoggerMessage?.Invoke(null, new LoggerMessageEventArgs { LogMessage = $"{level}: {message}" });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>The callers' paths keep their backslashes; turn them into this system's separators.</summary>
        internal static string FixPath(string path)
        {
            return path == null || Path.DirectorySeparatorChar == '\\' ? path : path.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
