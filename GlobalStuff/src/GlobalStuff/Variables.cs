/*
 * Holds process-wide constants and mutable statics used by the service, GUI and tray processes:
 * folder and file paths, TCP settings, timeouts, scheduling and license defaults, and run-time
 * status values. Paths are built from the common application data folder and the application base
 * directory, and static initializers run in textual order, so a field that uses another must stay
 * below it. Cross-process signals go through named events: each Set*Event method logs the enum's
 * number, uses it as an index into the matching name array, and sets the event opened from that
 * name. Each array's order must follow its enum.
 */
using System;
using System.CodeDom.Compiler;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using ICoreAntiVirusGw;

namespace GlobalStuff
{
  /// <summary>
  /// Global variables
  /// </summary>
  public static class Variables
  {
    public static Enums.LandeFenProcessType CrtProcessType = Enums.LandeFenProcessType.Other;
    public static int LogLevel = 0;

    public const int OnAccessMinLogLevel = 2;

    public const string AppCenterId = "<APP_CENTER_APP_SECRET>";
    public const string BuildType = "RELEASE";

    public const string BuildInfoStr = "1.0.181.0";
    /// <summary>
    /// The running product version, compared with the version offered by an update.
    /// </summary>
    public const string Version = ProductVersion.Version.ProductVersion;

    public const string AppTitle = "Core Antivirus";

    public const string ServiceProcName = "LandeFenService";
    public const string GuiProcName = "LandeFen";
    public const string TrayProcName = "LandeFenTray";

    /// <summary>
    /// Read once when the class initializes, so it names whichever process loaded this class.
    /// </summary>
    public static readonly string CrtProcessName = Process.GetCurrentProcess()?.ProcessName;

    /// <summary>
    /// Executable names are the process names plus ".exe", so renaming a process constant also
    /// renames its file and full path below.
    /// </summary>
    public const string GuiExeName = GuiProcName + ".exe";
    public const string TrayExeName = TrayProcName + ".exe";
    public const string ServiceExeName = ServiceProcName + ".exe";

    public const string ServiceName = "LANDEFEN";
    public const string ServiceDisplayName = AppTitle + " Service";
    public const string ServiceDescription = AppTitle + " Real-Time Protection Service";

    public static bool RunningAsService = false;

    /// <summary>
    /// Computed once by Util.SysInfoStr during type initialization, not refreshed later.
    /// </summary>
    public static string SysInfoStr = Util.SysInfoStr();

    public static string LandeFenTag = "CBAV";

    public const string CmdWaitForProcessToExitSyntax = "/c ";
    public const uint SavapiProdId = 12485;

    /// <summary>
    /// CProgramData and the folders built from it end with a backslash, so file names such as
    /// "quarantine.db" are concatenated with no separator.
    /// </summary>
    public static readonly string CProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\LandeFen\";
    /// <summary>
    /// BaseDirectory normally ends with a separator, so file names are appended directly, except
    /// SavapiFolder, which is left without one. Under Mono a test runner's AppDomain gives it without
    /// one, so it is added there.
    /// </summary>
    public static readonly string CProgramFiles = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + System.IO.Path.DirectorySeparatorChar;
    public static readonly string CSystemDirectory = Environment.SystemDirectory;

    public static readonly string ConfigFolder = CProgramData + @"config\";
    /// <summary>
    /// SavapiFolder has no trailing separator, so SavapiFolder2 is the same path with "2" appended
    /// to the last folder name.
    /// </summary>
    public static readonly string SavapiFolder = $"{CProgramFiles}savapi";
    public static readonly string SavapiFolder2 = $"{SavapiFolder}2";
    public static readonly string QuarantineFolder = CProgramData + @"quarantine\";
    public static readonly string LogFolder = CProgramData + @"logs\";

    public static readonly string OnAccessAlertsLogFileName = LogFolder + "alertsOnAccess.log";

    public static readonly string QuarantineDbFile = ConfigFolder + "quarantine.db";
    public static readonly string UpdateHistoryDbFile = ConfigFolder + "updateHistory.json";
    public static readonly string StatsFile = ConfigFolder + "stats";
    public static readonly string AvConfigFile = CProgramFiles + "av.config";
    public static readonly string UiConfigFile = ConfigFolder + "ui.config";

    public static readonly string QuickScanExeFile = CProgramFiles + "quick.exe";
    public static readonly string AvSyncExeFile = CProgramFiles + "avsync.exe";
    /// <summary>
    /// The 10-character name comes from Util.RandomString when the class initializes, so each
    /// process run computes its own value.
    /// </summary>
    public static readonly string DumpQuickScanPathsFolder = ConfigFolder + Util.RandomString(10);

    /// <summary>
    /// Environment.SystemDirectory has no trailing separator, hence the explicit backslash before
    /// the file name.
    /// </summary>
    public static readonly string ScExeFile = CSystemDirectory + @"\sc.exe";
    public static readonly string ServiceExeFullPath = CProgramFiles + ServiceExeName;
    public static readonly string GuiExeFullPath = CProgramFiles + GuiExeName;
    public static readonly string TrayExeFullPath = CProgramFiles + TrayExeName;

    public const int TcpBufferByteSize = 4096;
    public const int ConnChallengeByteSize = 32;
    public const int ConnPwdByteSize = 32;
    public const int ClnTcpRead_MaxRetries = 7;
    public const int ClnTcpRead_MaxRetries2 = 7;
    public const int SrvTcpRead_MaxRetries = 7;
    public const int SrvTcpRead_MaxRetries2 = 7;
    public const int SrvTcpWrite_MaxRetries = 7;
    public const int SrvTcpWrite_MaxRetries2 = 7;
    public static readonly TimeSpan TcpTimeout = TimeSpan.FromSeconds(30.0);
    public const int TcpServerPort = 7172;

    /// <summary>
    /// Separate counter sets for the server and client roles; the fields are plain public longs
    /// that callers update directly.
    /// </summary>
    public static TcpStatistics TcpServerStats = new TcpStatistics();
    public static TcpStatistics TcpClientStats = new TcpStatistics();
    public class TcpStatistics
    {
      public long SentMsgs;
      public long ReceivedMsgs;
      public long SentMsgsEx;
      public long ReceivedMsgsEx;
    }
    /// <summary>
    /// In each event enum, Count equals the number of real members and the length of the matching
    /// name array: GuiEvent 4, SvcEvent 1, TrayEvent 8. Passing Count indexes past the array and
    /// throws in the wrapper, before the try in SetLandeFenEvent.
    /// </summary>
    public enum GuiEvent
    {
      ReloadLicenseInfoFile,
      UpdateOnAccessStatus,
      BringToFront,
      ExitingLandeFenApp,
      Count
    }
    public enum SvcEvent
    {
      StoppingSvc,
      Count
    }
    public enum TrayEvent
    {
      UpdateOnAccessStatus,
      ScheduledUpdateStarted,
      ScheduledScanStarted,
      ShowMsgFromService,
      ResetTooltip,
      ReloadLicenseInfoFile,
      VerifyLicenseActivation,
      TrayClosed,
      Count
    }
    /// <summary>
    /// Only opens an event that some process has already created, asking for Modify rights, which
    /// is enough to call Set. It returns true once the event is set, without waiting for any
    /// receiver. It returns false when the name cannot be opened, which is logged, or on any
    /// exception, which is swallowed without logging.
    /// </summary>
    public static bool SetLandeFenEvent(string evtName)
    {
      try
      {
        EventWaitHandle eve;
        // The using block disposes this process's handle right after Set; the event itself stays
        // alive while other handles to it exist.
        if (EventWaitHandle.TryOpenExisting(evtName, EventWaitHandleRights.Modify, out eve)) { using (eve) eve.Set(); return true; }
        MyLogManager.MyLoggers.AvLog2Error($"SetLandeFenEvent() could not open evt");
      }
      catch (Exception)
      { }
      return false;
    }
    public static bool SetLandeFenTrayEvent(TrayEvent evt)
    {
      MyLogManager.MyLoggers.AvLog2($"Teps->{(int)evt}");
      return SetLandeFenEvent(TrayEventIDs[(int)evt]);
    }
    public static bool SetLandeFenSvcEvent(SvcEvent evt)
    {
      MyLogManager.MyLoggers.AvLog2($"Seps->{(int)evt}");
      return SetLandeFenEvent(SvcEventIDs[(int)evt]);
    }
    public static bool SetLandeFenGuiEvent(GuiEvent evt)
    {
      MyLogManager.MyLoggers.AvLog2($"Geps->{(int)evt}");
      return SetLandeFenEvent(GuiEventIDs[(int)evt]);
    }

    /// <summary>
    /// A static field rather than a constant, so callers can change the delimiter at run time.
    /// </summary>
    public static char TcpInfoDelimiter = '|';

    public const int RaMaxNrOfDetectionsInReport = 1000;
    public const uint RaMaxNrOfItemsInStatHistory = 10000;

    public const char QuarantineDivider = '%';
    public const int QuarantineMaxFileNameLength = 150;

    /// <summary>
    /// Service start, stop and response each get 20 seconds.
    /// </summary>
    public static readonly TimeSpan TimeoutForServiceStart = new TimeSpan(0, 0, 20);
    public static readonly TimeSpan TimeoutServiceStop = new TimeSpan(0, 0, 20);
    public static readonly TimeSpan TimeoutServiceResponse = new TimeSpan(0, 0, 20);
    /// <summary>
    /// Unlike the named events below, this one is unnamed and local to the process; as an
    /// AutoResetEvent, each Set releases one waiting thread and then resets.
    /// </summary>
    public static readonly EventWaitHandle RescanEvent = new AutoResetEvent(false);

    public static int SleepingTimeForUiInteraction = 500;

    public static bool ServiceStartedFromGUI = false;
    public static bool StoppingService = false;

    public const int PaddleCreateProductTimeoutMs = 30_000;
    public const int PaddleFirstActivationTimeoutMs = 30_000;
    public const int PaddleRecheckActivationTimeoutMs = 30_000;
    public const int PaddleRecheckActivationShortTimeoutMs = 5_000;
    public const int PaddleRecheckActivationBeforeUpdateTimeoutMs = 20_000;
    public const int PaddleRecoverActivationWithEmailTimeoutMs = 5_000;
    public const int PaddleDeactivateLicenseTimeoutMs = 5_000;

    public const int ScanSchedulerIntervalMs = 86_400_000; //24 hours
    public const int ScanRetryWaitDurationMs = 900_000;    //15 minutes

    public const string LicenseInfoFileName = "VarData";
    public const int TrialDurationDays = 14;
    public const int LicenseDurationDays = 365;
    public const int DaysToAlertAfterVdfExpired = 7;
    public const int VdfAgeCheckInterval = 86_400_000; //24 hours
    public static readonly string LicenseInfoFileFolder = ConfigFolder;
    /// <summary>
    /// Resolves to the config folder under common application data plus "VarData", with no
    /// extension.
    /// </summary>
    public static readonly string LicenseInfoFile = LicenseInfoFileFolder + LicenseInfoFileName;

    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes.
    /// </summary>
    public const int MaxLogFileSize = 10 * 1024 * 1024;
    public const int MaxAllowedLogAgeDays = 30;
    public const int DeprecatedLogCheckIntervalMs = 86_400_000; //24 hours

    /// <summary>
    /// Sample paths climb four directories above the base directory and then enter Samples, so they
    /// point at real files only if that folder exists there.
    /// </summary>
    public static readonly string CleanFolderSample = CProgramFiles + @"..\..\..\..\Samples\FolderSample.clean";
    public static readonly string CleanFileSample = CProgramFiles + @"..\..\..\..\Samples\FileSample.clean";
    public static readonly string InfectedFileSample = CProgramFiles + @"..\..\..\..\Samples\FileSample.infected";
    public static readonly string InfectedFolderSample = CProgramFiles + @"..\..\..\..\Samples\FolderSample.infected";
    public static readonly string InfectedFileToBeDeleted = CProgramFiles + @"..\..\..\..\Samples\FileSample.infectedToBeDeleted";

    /// <summary>
    /// 12 retries at 30,000 ms apart add up to 360,000 ms, six minutes.
    /// </summary>
    public const int LandeFenTrayStartTryInterval = 30_000;
    public const int LandeFenTrayStartMaxRetryCount = 12;

    public const int UpdateDefaultSchedulerIntervalHr = 2;
    public const int NextUpdateReservedMarginMs = 300_000; //5 minutes

    public const int CkSvcStatusTimerIntervalMs = 60_000; //1 minute

    /// <summary>
    /// 1000 * 60 * 90 = 5,400,000 ms.
    /// </summary>
    public const int LicenseVerificationTimerIntervalMs = 1000 * 60 * 90; //90 minutes
    public const int LicenseVerificationTimeoutMs = 60_000;
    public const int LicenseVerificationGuiRetCode = 33;
    
    /// <summary>
    /// Scheduled scan defaults are a weekly quick scan on Wednesday at 10:00; the day-of-month
    /// default is 15.
    /// </summary>
    public const Enums.ScheduledScanIntervalType ScheduledScanIntervalTypeDefault = Enums.ScheduledScanIntervalType.Weekly;
    public const DayOfWeek ScheduledScanWeekDayDefault = DayOfWeek.Wednesday;
    public const int ScheduledScanMonthDayDefault = 15;
    public const Enums.ScanType ScheduledScanTypeDefault = Enums.ScanType.Quick;
    public const int ScheduledScanHourDefault = 10;
    public const int ScheduledScanMinuteDefault = 0;

    /// <summary>
    /// These flags and version strings start as false or null and are written at run time; as
    /// statics they exist separately in each process, so values are not shared between the service,
    /// GUI and tray.
    /// </summary>
    public static bool ScanInProgress;
    public static bool RescanInProgress;
    public static bool UpdateInProgress;
    public static bool ScanIsFinished;
    public static string LastUpdate;
    public static string SavapiVersion;
    public static string EngineVersion;
    public static string VDFVersion;

    /// <summary>
    /// The "Global\" prefix puts the name in the global kernel namespace, so every session on the
    /// machine sees the same object.
    /// </summary>
    public static string TraySingleInstanceMutexName = "Global\\{{{2A0D23E8BC834F20AE65AF2D67DCF900}}}";
    /// <summary>
    /// Order must follow TrayEvent: index 0 is UpdateOnAccessStatus, index 6 is
    /// VerifyLicenseActivation, index 7 is TrayClosed.
    /// </summary>
    public static string[] TrayEventIDs =new string[]{
      "Global\\{{{2A0D23E8BC834F20AE65AF2D67DCF901}}}",
      "Global\\{{{2A0D23E8BC834F20AE65AF2D67DCF902}}}",
      "Global\\{{{2A0D23E8BC834F20AE65AF2D67DCF903}}}",
      "Global\\{{{2A0D23E8BC834F20AE65AF2D67DCF904}}}",
      "Global\\{{{2A0D23E8BC834F20AE65AF2D67DCF905}}}",
      "Global\\{{{2A0D23E8BC834F20AE65AF2D67DCF906}}}",
      "Global\\{{{2A0D23E8BC834F20AE65AF2D67DCF907}}}",
      "Global\\{{{2A0D23E8BC834F20AE65AF2D67DCF908}}}"
    };
    /// <summary>
    /// The single entry is the name for SvcEvent.StoppingSvc.
    /// </summary>
    public static string[] SvcEventIDs = new string[]{
      "Global\\{{{33EF5209FEAB45FC81A2AD6478C3AD61}}}"
    };
    public static string GuiSingleInstanceMutexName = "Global\\{{{A47ABF518E404C519F448D0A4FF45080}}}";
    /// <summary>
    /// Order must follow GuiEvent: ReloadLicenseInfoFile, UpdateOnAccessStatus, BringToFront, ExitingLandeFenApp.
    /// </summary>
    public static string[] GuiEventIDs = new string[]{
      "Global\\{{{A47ABF518E404C519F448D0A4FF45081}}}",
      "Global\\{{{A47ABF518E404C519F448D0A4FF45082}}}",
      "Global\\{{{A47ABF518E404C519F448D0A4FF45083}}}",
      "Global\\{{{A47ABF518E404C519F448D0A4FF45084}}}"
    };
    /// <summary>
    /// Equals TcpTimeout (30 seconds) in milliseconds, but the two are defined separately, so
    /// changing one leaves the other as it is.
    /// </summary>
    public const int LocalClientTcpTimeoutMs = 30_000;
  }
}
