/*
 * Routes messages to five named Logger instances: Savapi, OnAccess, SingleScan and AlertsOnDemand
 * each get plain, warning and error methods with single-string and formatted overloads, while
 * AlertsOnAccess has one method. The single-string methods carry [Conditional] on the symbol
 * defined on this line. That definition keeps the calls made inside this file, such as those in
 * the _delegate wrappers, but a call from another file is compiled only if that file defines the
 * symbol too. InitOnDemandScanLogFiles swaps in new SingleScan and AlertsOnDemand loggers, and the
 * alert methods also bump StatManager counters.
 */
#define LANDEFEN_ALWAYS_DEFINED_SYMBOL
using System;
using System.Diagnostics;
using GlobalStuff;

namespace DormeNix.Managers
{
   internal static class SvcLoggers
   {
      /// <summary>
      /// Replaces the SingleScan and AlertsOnDemand loggers with ones named from the scan type and
      /// timestamp, e.g. "Quick" and "0101" give "Quick0101" and "alertsQuick0101"; later
      /// SingleScanLog and AlertsLog calls reach the new loggers, which is why those two fields are
      /// not readonly.
      /// </summary>
      public static void InitOnDemandScanLogFiles(string scanType, string timestamp)
      {
         SingleScanLogger = new Logger(scanType + timestamp, false);
         AlertsOnDemandLogger = new Logger("alerts" + scanType + timestamp, false);
      }

      /// <summary>
      /// Created during type initialization and kept for the life of the process; all three Savapi
      /// levels below write through it.
      /// </summary>
      static readonly Logger SavapiLogger = new Logger("Savapi", false);
      /*
         --------------------------------------- */

      [Conditional("LANDEFEN_ALWAYS_DEFINED_SYMBOL")]
      public static void SavapiLog(string msg) { SavapiLogger.LogMsg(msg); }

      /// <summary>
      /// A conditional method cannot be the target of a delegate, so this plain wrapper exists to
      /// be passed as a callback; the call inside it is kept because this file defines the symbol.
      /// </summary>
      public static void SavapiLog_delegate(string msg) { SavapiLog(msg); }

      /// <summary>
      /// The formatted overloads carry no [Conditional] attribute, so calls to them are compiled in
      /// from every caller regardless of symbols.
      /// </summary>
      public static void SavapiLog(string format, Object arg0) { SavapiLogger.LogMsg(format, arg0); }
      public static void SavapiLog(string format, Object arg0, Object arg1) { SavapiLogger.LogMsg(format, arg0, arg1); }
      public static void SavapiLog(string format, params Object[] args) { SavapiLogger.LogMsg(format, args); }

      /// <summary>
      /// Same rule as SavapiLog: the attribute only drops calls made from files that lack the
      /// symbol.
      /// </summary>
      [Conditional("LANDEFEN_ALWAYS_DEFINED_SYMBOL")]
      public static void SavapiLogWarn(string msg) { SavapiLogger.LogWarn(msg); }

      public static void SavapiLogWarn(string format, Object arg0) { SavapiLogger.LogWarn(format, arg0); }
      public static void SavapiLogWarn(string format, Object arg0, Object arg1) { SavapiLogger.LogWarn(format, arg0, arg1); }
      public static void SavapiLogWarn(string format, params Object[] args) { SavapiLogger.LogWarn(format, args); }

      [Conditional("LANDEFEN_ALWAYS_DEFINED_SYMBOL")]
      public static void SavapiLogError(string msg) { SavapiLogger.LogError(msg); }

      public static void SavapiLogError(string format, Object arg0) { SavapiLogger.LogError(format, arg0); }
      public static void SavapiLogError(string format, Object arg0, Object arg1) { SavapiLogger.LogError(format, arg0, arg1); }
      public static void SavapiLogError(string format, params Object[] args) { SavapiLogger.LogError(format, args); }
      /*
         --------------------------------------- */

      static readonly Logger OnAccessLogger = new Logger("OnAccess", false);

      [Conditional("LANDEFEN_ALWAYS_DEFINED_SYMBOL")]
      public static void OALog(string msg) { OnAccessLogger.LogMsg(msg); }

      /// <summary>
      /// Delegate-capable wrapper for OALog, for the same reason as SavapiLog_delegate.
      /// </summary>
      public static void OALog_delegate(string msg) { OALog(msg); }

      public static void OALog(string format, Object arg0) { OnAccessLogger.LogMsg(format, arg0); }
      public static void OALog(string format, Object arg0, Object arg1) { OnAccessLogger.LogMsg(format, arg0, arg1); }
      public static void OALog(string format, params Object[] args) { OnAccessLogger.LogMsg(format, args); }

      [Conditional("LANDEFEN_ALWAYS_DEFINED_SYMBOL")]
      public static void OALogWarn(string msg) { OnAccessLogger.LogWarn(msg); }

      public static void OALogWarn(string format, Object arg0) { OnAccessLogger.LogWarn(format, arg0); }
      public static void OALogWarn(string format, Object arg0, Object arg1) { OnAccessLogger.LogWarn(format, arg0, arg1); }
      public static void OALogWarn(string format, params Object[] args) { OnAccessLogger.LogWarn(format, args); }

      [Conditional("LANDEFEN_ALWAYS_DEFINED_SYMBOL")]
      public static void OALogError(string msg) { OnAccessLogger.LogError(msg); }

      public static void OALogError(string format, Object arg0) { OnAccessLogger.LogError(format, arg0); }
      public static void OALogError(string format, Object arg0, Object arg1) { OnAccessLogger.LogError(format, arg0, arg1); }
      public static void OALogError(string format, params Object[] args) { OnAccessLogger.LogError(format, args); }
      /*
         --------------------------------------- */

      static Logger SingleScanLogger = new Logger("SingleScan", false);

      /// <summary>
      /// Writes to whichever SingleScan logger is current: the one created at startup or the last
      /// one set by InitOnDemandScanLogFiles.
      /// </summary>
      [Conditional("LANDEFEN_ALWAYS_DEFINED_SYMBOL")]
      public static void SingleScanLog(string msg) { SingleScanLogger.LogMsg(msg); }

      public static void SingleScanLog_delegate(string msg) { SingleScanLog(msg); }

      public static void SingleScanLog(string format, Object arg0) { SingleScanLogger.LogMsg(format, arg0); }
      public static void SingleScanLog(string format, Object arg0, Object arg1) { SingleScanLogger.LogMsg(format, arg0, arg1); }
      public static void SingleScanLog(string format, params Object[] args) { SingleScanLogger.LogMsg(format, args); }

      [Conditional("LANDEFEN_ALWAYS_DEFINED_SYMBOL")]
      public static void SingleScanLogWarn(string msg) { SingleScanLogger.LogWarn(msg); }

      public static void SingleScanLogWarn(string format, Object arg0) { SingleScanLogger.LogWarn(format, arg0); }
      public static void SingleScanLogWarn(string format, Object arg0, Object arg1) { SingleScanLogger.LogWarn(format, arg0, arg1); }
      public static void SingleScanLogWarn(string format, params Object[] args) { SingleScanLogger.LogWarn(format, args); }

      [Conditional("LANDEFEN_ALWAYS_DEFINED_SYMBOL")]
      public static void SingleScanLogError(string msg) { SingleScanLogger.LogError(msg); }

      /// <summary>
      /// SingleScan is the only logger here whose error method also has a delegate wrapper.
      /// </summary>
      public static void SingleScanLogError_delegate(string msg) { SingleScanLogError(msg); }

      public static void SingleScanLogError(string format, Object arg0) { SingleScanLogger.LogError(format, arg0); }
      public static void SingleScanLogError(string format, Object arg0, Object arg1) { SingleScanLogger.LogError(format, arg0, arg1); }
      public static void SingleScanLogError(string format, params Object[] args) { SingleScanLogger.LogError(format, args); }
      /*
         --------------------------------------- */

      static Logger AlertsOnDemandLogger = new Logger("AlertsOnDemand", false);

      /// <summary>
      /// Like SingleScanLog, follows the logger most recently installed by
      /// InitOnDemandScanLogFiles.
      /// </summary>
      [Conditional("LANDEFEN_ALWAYS_DEFINED_SYMBOL")]
      public static void AlertsLog(string msg) { AlertsOnDemandLogger.LogMsg(msg); }

      public static void AlertsLog_delegate(string msg) { AlertsLog(msg); }

      public static void AlertsLog(string format, Object arg0) { AlertsOnDemandLogger.LogMsg(format, arg0); }
      public static void AlertsLog(string format, Object arg0, Object arg1) { AlertsOnDemandLogger.LogMsg(format, arg0, arg1); }
      public static void AlertsLog(string format, params Object[] args) { AlertsOnDemandLogger.LogMsg(format, args); }

      [Conditional("LANDEFEN_ALWAYS_DEFINED_SYMBOL")]
      public static void AlertsLogWarn(string msg) { AlertsOnDemandLogger.LogWarn(msg); }

      public static void AlertsLogWarn(string format, Object arg0) { AlertsOnDemandLogger.LogWarn(format, arg0); }
      public static void AlertsLogWarn(string format, Object arg0, Object arg1) { AlertsOnDemandLogger.LogWarn(format, arg0, arg1); }
      public static void AlertsLogWarn(string format, params Object[] args) { AlertsOnDemandLogger.LogWarn(format, args); }

      /// <summary>
      /// Every AlertsLogError overload also counts one ScanErrors statistic, and IncStat's default
      /// save appends a stats line on each call.
      /// </summary>
      [Conditional("LANDEFEN_ALWAYS_DEFINED_SYMBOL")]
      public static void AlertsLogError(string msg) { AlertsOnDemandLogger.LogError(msg); StatManager.IncStat(StatManager.IDs.ScanErrors); }

      public static void AlertsLogError(string format, Object arg0) { AlertsOnDemandLogger.LogError(format, arg0); StatManager.IncStat(StatManager.IDs.ScanErrors); }
      public static void AlertsLogError(string format, Object arg0, Object arg1) { AlertsOnDemandLogger.LogError(format, arg0, arg1); StatManager.IncStat(StatManager.IDs.ScanErrors); }
      public static void AlertsLogError(string format, params Object[] args) { AlertsOnDemandLogger.LogError(format, args); StatManager.IncStat(StatManager.IDs.ScanErrors); }
      /*
         --------------------------------------- */

      static Logger AlertsOnAccessLogger = new Logger("alertsOnAccess", false);

      /// <summary>
      /// Has no [Conditional] attribute, so calls are kept from any file; each message adds one to
      /// OaDetectedItems and OaDetectedFiles without saving, and the next StatManager call that
      /// writes persists them.
      /// </summary>
      public static void AlertsOnAccessLog(string msg) { AlertsOnAccessLogger.LogMsg(msg);
         StatManager.IncStats(StatManager.IDs.OaDetectedItems, StatManager.IDs.OaDetectedFiles, false); 
      }
   }
}
