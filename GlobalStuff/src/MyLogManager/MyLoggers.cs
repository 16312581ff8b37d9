/*
 * Routes the program's log messages to one Logger and sends telemetry events either to App Center
 * or through a service command, with a local queue file as fallback. Init must run first: it
 * creates the logger, writes a header line and, outside the service, reads a LogLevel number from
 * the config file that switches on the AvLog2 family, which otherwise drops its messages.
 * InitAppCenter_Async starts or disables App Center on a background task and records the outcome
 * in AppCenterInitialized, which AnalyticsTrackEvent checks later. Error paths such as
 * OnInternalError feed TrackTelemetryEvent, which skips same-day repeats, adds common properties
 * and hands off to AnalyticsTrackEvent; events that cannot be delivered are appended as lines to
 * the .tte file.
 */
#define LANDEFEN_ALWAYS_DEFINED_SYMBOL

using GlobalStuff;
using GlobalStuff.ComBasic.LowLevelLogic;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;

namespace MyLogManager
{
    public static class MyLoggers
    {
        /// <summary>
        /// Base name shared by the Logger and the queue file path, so Init's argument changes both.
        /// </summary>
        static string MainLogFileName = "av";
		static Logger AvLogger;
        /// <summary>
        /// Gates every AvLog2 overload; Init sets it to true when LogLevel is above zero.
        /// </summary>
        public static bool AvLog2Enabled = false;

        /// <summary>
        /// Holds the App Center state reached by the last completed InitAppCenter_Async task and is
        /// compared with each new request.
        /// </summary>
        static bool AppCenterInitialized = false;
        /// <summary>
        /// Once Start has run, later enables go through SetEnabledAsync instead of starting again.
        /// </summary>
        static bool AppCenterStartedOnce = false;

        /// <summary>
        /// ConfigFolder is concatenated directly, so it must end with a path separator; with the
        /// default name the file is ConfigFolder + "av.tte".
        /// </summary>
        static string TteQueueFilePath { get { return Variables.ConfigFolder + MainLogFileName + ".tte"; } }

        /// <summary>
        /// Counts the filtered JSON exceptions between two summary lines.
        /// </summary>
        static int NewtonsoftJsonExceptionCount = 0;

        public static void Init(string avLogFileName="av")
        {
            MainLogFileName = avLogFileName;
			// Every AvLog method dereferences AvLogger, so any of them called before Init throws a
			// NullReferenceException.
			AvLogger = new Logger(MainLogFileName, true);

            AvLog("------------------------ " + Variables.Version + " / " + Variables.SysInfoStr + " -------------------");

            // The lambda returns false only when reading throws, which asks Util.RetryUntil (with
            // its 10000 and 250 arguments) to try again; a file with no usable LogLevel entry
            // still counts as done.
            if (!Variables.RunningAsService)
                Util.RetryUntil(() =>
                {
                    try
                    {
                        string txt = File.ReadAllText(Variables.AvConfigFile);
                        var startIdx = txt?.IndexOf("LogLevel");
                        // Only the first "LogLevel" occurrence is examined, and it must be
                        // followed case-insensitively by ` value="` and by more than 9 further
                        // characters. Example: for `<LogLevel value="2" />` the 16-character
                        // prefix matches and the number is read right after the quote.
                        if (startIdx != null && startIdx != - 1 && txt.Length > startIdx + "LogLevel value=\"".Length + 9 && txt.SafeSubstring(startIdx.Value, "LogLevel value=\"".Length).Equals("LogLevel value=\"", StringComparison.OrdinalIgnoreCase))
                        {
                            Variables.LogLevel = Util.SafeReadIntFromString(txt, startIdx.Value + "LogLevel value=\"".Length);
                            // The flag is only ever turned on here; a zero or negative level
                            // leaves it as it was.
                            if (Variables.LogLevel > 0)
                                AvLog2Enabled = true;
                        }
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }, 10000, 250);
        }

		public static void InitAppCenter_Async(bool telemetryEnabled)
		{
			// Runs only when the request differs from the current state, so repeated calls with
			// the same value after a completed task do nothing.
			if (telemetryEnabled != AppCenterInitialized)
				Util.TaskRun("MyLoggers-AppCenter.Start()", () =>
				{
					try
					{
						var stopwatch = Stopwatch.StartNew();
						if (telemetryEnabled)
						{
							if (AppCenterStartedOnce)
							{
								AppCenter.SetEnabledAsync(true);
							}
							else
							{
								// The country code is set before Start, on the first enable only.
								AppCenter.SetCountryCode(RegionInfo.CurrentRegion.TwoLetterISORegionName);
								AppCenter.Start("<APPCENTER_APP_SECRET>", typeof(Analytics), typeof(Crashes));
								AppCenterStartedOnce = true;
							}
							AppCenterInitialized = true;
						}
						else
						{
							// Disabling leaves AppCenterStartedOnce set, so a later enable goes
							// through SetEnabledAsync.
							AppCenter.SetEnabledAsync(false);
							AppCenterInitialized = false;
						}
						AvLog2("AppCenter init in " + stopwatch.Elapsed);
					}
					catch (Exception ex)
					{
						// An exception stops the task before the flags that follow it are updated,
						// so a later call with the same request tries again if
						// AppCenterInitialized did not change.
						AvLog2Error("AppCenter.Start()", ex);
					}
				});
		}

		/// <summary>
		/// Caller information is passed on explicitly so the report names the original caller, not
		/// this overload; only ex.Message is included.
		/// </summary>
		public static void OnInternalError(string errorMessage, Exception ex, [CallerLineNumber] int sourceLineNumber = 0, [CallerFilePath] string sourceFilePath = "", [CallerMemberName] string memberName = "")
		{
			OnInternalError(errorMessage + " Exception: " + ex.Message, sourceLineNumber, sourceFilePath, memberName);
		}
        public static void OnInternalError(string errorMessage, [CallerLineNumber] int sourceLineNumber = 0, [CallerFilePath] string sourceFilePath = "", [CallerMemberName] string memberName = "")
        {
            string errMsg;
			try
			{
				errMsg = string.Format("ERROR '{0}' in {1}(): {2}:{3} #### ", errorMessage, memberName, sourceFilePath, sourceLineNumber) + Util.CallerCallStack(1000);
			}
			catch (Exception ex2)
			{
				// Fallback used if formatting or capturing the call stack throws.
				errMsg = "OnInternalError(string.Format('" + errorMessage + "') Exception: " + ex2.ToString() + ")";
			}
            // The error goes out as telemetry only, so an identical event name on the same day is
            // skipped by TrackTelemetryEvent.
            TrackTelemetryEvent("OnInternalError", errMsg);
        }

		/// <summary>
		/// Walks the InnerException chain outermost first, writing each message followed by its
		/// stack trace; a null input yields only the header.
		/// </summary>
		public static string FullExceptionStr(Exception exception)
		{
			var sb = new StringBuilder("\n\n\n######### Exception #########\n");
			while (exception != null)
            {
                sb.AppendLine(exception.Message);
                sb.AppendLine(exception.StackTrace);
                exception = exception.InnerException;
            }
			return sb.ToString();
		}

#region AvLog Helpers

		/// <summary>
		/// [Conditional] is checked where each call is compiled: calls in this file are kept
		/// because of the #define at the top, while other files keep them only if they define the
		/// symbol too.
		/// </summary>
		[Conditional("LANDEFEN_ALWAYS_DEFINED_SYMBOL")]
		public static void AvLog(string msg)
        {
			AvLogger.LogMsg(msg);
        }
	    // Use to register into AV's interface for registering logger callbacks.
		public static void AvLog_delegate(string msg)
		{
			// A plain wrapper is needed because C# does not allow a delegate to be created from a
			// method marked [Conditional].
			AvLog(msg);
		}
		public static void AvLog(string format, object arg0)
		{
			AvLogger.LogMsg(format, arg0);
        }
		public static void AvLog(string format, params object[] args)
		{
			AvLogger.LogMsg(format, args);
		}
		/// <summary>
		/// Exception overloads record only ex.Message; FullExceptionStr gives inner exceptions and
		/// stack traces.
		/// </summary>
		public static void AvLog(string msg, Exception ex)
		{
			AvLogger.LogMsg(msg + " Exception: " + ex.Message);
		}

		[Conditional("LANDEFEN_ALWAYS_DEFINED_SYMBOL")]
		public static void AvLogWarn(string msg)
        {
			AvLogger.LogWarn(msg);
        }
	    // Use to register into AV's interface for registering logger callbacks.
		public static void AvLogWarn_delegate(string msg)
		{
			AvLogWarn(msg);
		}
		public static void AvLogWarn(string format, object arg0)
		{
			AvLogger.LogWarn(format, arg0);
        }
		public static void AvLogWarn(string format, object arg0, object arg1)
		{
			AvLogger.LogWarn(format, arg0, arg1);
		}
		public static void AvLogWarn(string format, params object[] args)
		{
			AvLogger.LogWarn(format, args);
		}
		public static void AvLogWarn(string msg, Exception ex)
		{
			AvLogger.LogWarn(msg + " Exception: " + ex.Message);
		}

		[Conditional("LANDEFEN_ALWAYS_DEFINED_SYMBOL")]
		public static void AvLogError(string msg)
        {
			AvLogger.LogError(msg);
        }
	    // Use to register into AV's interface for registering logger callbacks.
		public static void AvLogError_delegate(string msg)
		{
			AvLogError(msg);
		}
		public static void AvLogError(string format, object arg0)
		{
			AvLogger.LogError(format, arg0);
		}
		public static void AvLogError(string format, object arg0, object arg1)
		{
			AvLogger.LogError(format, arg0, arg1);
		}
		public static void AvLogError(string format, params object[] args)
		{
			AvLogger.LogError(format, args);
		}
		public static void AvLogError(string msg, Exception ex)
		{
			AvLogger.LogError(msg + " Exception: " + ex.Message);
		}

		[Conditional("LANDEFEN_ALWAYS_DEFINED_SYMBOL")]
		public static void AvLog2(string msg)
        {
			// The flag is read on every call, so a change to AvLog2Enabled takes effect at once,
			// though the caller still builds the message.
			if (AvLog2Enabled)
				AvLogger.LogMsg(msg);
        }
		// Use to register into AV's interface for registering logger callbacks.
		public static void AvLog2_delegate(string msg)
		{
			AvLog2(msg);
		}
		public static void AvLog2(string format, object arg0)
		{
			if (AvLog2Enabled)
				AvLogger.LogMsg(format, arg0);
		}
		public static void AvLog2(string format, params object[] args)
		{
			if (AvLog2Enabled)
				AvLogger.LogMsg(format, args);
		}
		public static void AvLog2(string msg, Exception ex)
		{
			if (AvLog2Enabled)
				AvLogger.LogMsg(msg + " Exception: " + ex.Message);
		}

		[Conditional("LANDEFEN_ALWAYS_DEFINED_SYMBOL")]
		public static void AvLog2Warn(string msg)
        {
			if (AvLog2Enabled)
				AvLogger.LogWarn(msg);
        }
		// Use to register into AV's interface for registering logger callbacks.
		public static void AvLog2Warn_delegate(string msg)
		{
			AvLog2Warn(msg);
		}

		public static void AvLog2Warn(string format, object arg0)
		{
			if (AvLog2Enabled)
				AvLogger.LogWarn(format, arg0);
		}
		public static void AvLog2Warn(string format, object arg0, object arg1)
		{
			if (AvLog2Enabled)
				AvLogger.LogWarn(format, arg0, arg1);
		}
		public static void AvLog2Warn(string format, params object[] args)
		{
			if (AvLog2Enabled)
				AvLogger.LogWarn(format, args);
		}
		public static void AvLog2Warn(string msg, Exception ex)
		{
			if (AvLog2Enabled)
				AvLogger.LogWarn(msg + " Exception: " + ex.Message);
		}

		[Conditional("LANDEFEN_ALWAYS_DEFINED_SYMBOL")]
		public static void AvLog2Error(string msg)
        {
			if (AvLog2Enabled)
				AvLogger.LogError(msg);
        }
		// Use to register into AV's interface for registering logger callbacks.
		public static void AvLog2Error_delegate(string msg)
		{
			AvLog2Error(msg);
		}
		public static void AvLog2Error(string format, object arg0)
		{
			if (AvLog2Enabled)
				AvLogger.LogError(format, arg0);
		}
		public static void AvLog2Error(string format, object arg0, object arg1)
		{
			if (AvLog2Enabled)
				AvLogger.LogError(format, arg0, arg1);
		}
		public static void AvLog2Error(string format, params object[] args)
		{
			if (AvLog2Enabled)
				AvLogger.LogError(format, args);
		}
		public static void AvLog2Error(string msg, Exception ex)
		{
			if (AvLog2Enabled)
				AvLogger.LogError(msg + " Exception: " + ex.Message);
		}

		/// <summary>
		/// Matches the AppDomain.FirstChanceException handler signature, which fires for every
		/// thrown exception, including those caught later; output appears only when AvLog2 is
		/// enabled.
		/// </summary>
		public static void FirstChanceExceptionLogger(object sender, FirstChanceExceptionEventArgs eventArgs)
		{
			// A specific JSON deserialization message, raised while the current stack trace
			// contains the marker string checked here, is counted instead of logged.
			if (eventArgs.Exception.Message.StartsWith("Cannot deserialize the current JSON array") && Environment.StackTrace.Contains("PaddleSDK"))
			{
				// Every 100th such exception writes one summary line and resets the counter; 250
				// occurrences give two lines and leave the counter at 50.
				if (++NewtonsoftJsonExceptionCount >= 100)
				{
					AvLog2Error(string.Format("'Cannot deserialize the current JSON array' Paddle Exception occured {0} times", NewtonsoftJsonExceptionCount));
					NewtonsoftJsonExceptionCount = 0;
				}
				return;
			}

            // Each level of the chain gets its own line, labelled "First Chance" for the outer
            // exception and "First Chance Inner" below it.
            string exType = "First Chance";
            var ex = eventArgs.Exception;
            while (ex != null)
            {
			    AvLog2Error(exType, ex);
                exType = "First Chance Inner";
                ex = ex.InnerException;
            }
        }

        #endregion AvLog Helpers

        #region TrackTelemetryEvent

        public static void TrackTelemetryEvent(string eventName, string errMsg)
        {
			TrackTelemetryEvent(eventName, "ErrorMessage", errMsg);
        }
        public static void TrackTelemetryEvent(string eventName, string key, string value)
        {
			IDictionary<string, string> dict = new Dictionary<string, string> { { key, value } };
			TrackTelemetryEvent(eventName, dict);
        }
        public static void TrackTelemetryEvent(string eventName, string key1, string value1, string key2, string value2)
        {
			IDictionary<string, string> dict = new Dictionary<string, string> { { key1, value1 }, { key2, value2 } };
			TrackTelemetryEvent(eventName, dict);
        }

		/// <summary>
		/// Deduplication state: the last event name sent, its local date and how many repeats were
		/// logged.
		/// </summary>
		static string lastTelemetryEventName = "";
		static DateTime lastTelemetryEventDate = DateTime.MinValue;
		static int lastTelemetryEventLocalLogCount = 0;

        public static void TrackTelemetryEvent(string eventName, IDictionary<string, string> properties = null)
		{
            var date = DateTime.Now.Date;
            // Only consecutive calls with the same name on the same local date are skipped; "A",
            // "A", "B", "A" sends three events.
            if (eventName == lastTelemetryEventName && date == lastTelemetryEventDate)
            {
				// Only the first 9 skipped repeats produce a log line.
				if(++lastTelemetryEventLocalLogCount < 10)
					AvLog2("TTE(" + eventName + ") <skipped>");
                return;
            }
			lastTelemetryEventName = eventName;
            lastTelemetryEventDate = date;
            lastTelemetryEventLocalLogCount = 0;

			// A caller's dictionary is modified in place, and Add throws ArgumentException if it
			// already holds one of these keys, such as "Timestamp".
			if (properties == null)
				properties = new Dictionary<string, string>();
			properties.Add("Timestamp", Util.SafeConvertDatetimeToString(DateTime.Now));
			properties.Add("AppVersion", Variables.Version);
			properties.Add("LastUpdate", Variables.LastUpdate);
			properties.Add("SavapiVersion", Variables.SavapiVersion);
			properties.Add("EngineVersion", Variables.EngineVersion);
			properties.Add("VDFVersion", Variables.VDFVersion);
			properties.Add("LicenseInfo", LicensingManager.PartialLicenseInfo() ?? "");
			properties.Add("SystemInfo", Variables.SysInfoStr);

			AnalyticsTrackEvent(eventName, properties);
		}

		public static void AnalyticsTrackEvent(string eventName, IDictionary<string, string> properties = null)
		{
            // Called directly, this skips TrackTelemetryEvent's deduplication and common
            // properties.
            AvLog2("TTE(" + eventName + ")");
            string strToSend;
			// The service sends straight to App Center and falls through to the queue file when
			// that fails or App Center is not initialized.
			if (Variables.RunningAsService)
			{
				if (AppCenterInitialized)
				{
					try
					{
						Analytics.TrackEvent(eventName, properties);
						return;
					}
					catch (Exception ex)
					{
                        AvLog2Error("TTE(" + eventName + ")", ex);
					}
                }
                else
                {
                    AvLog2Error("TTE(" + eventName + ") - AppCenter not initialized");
                }
                // Queued form is name|json; null properties serialize as "null".
                strToSend = eventName + "|" + JsonConvert.SerializeObject(properties);
			}
			else
			{
				strToSend = eventName + "|" + JsonConvert.SerializeObject(properties);
				// Outside the service the event is forwarded to the service synchronously, and a
				// failed command falls through to the queue file.
				if (!LicensingManager.LicensingInfoLocked)
				{
					var dto = StaticComUi.ServiceCommand(GlobalStuff.Enums.SvCmd.TrackTelemetryEvent, strToSend);
					if (StaticComUi.ServiceCmdSucceeded(dto, GlobalStuff.Enums.SvCmd.TrackTelemetryEvent))
						return;
					
					AvLog2Error($"TTE({eventName}) service command failed: " + dto);
				}
				else
				{
					// While licensing info is locked, a background thread waits for it to unlock;
					// the lambda returns true after a single send attempt whatever the result,
					// queuing on failure, and a RetryUntil failure means it stayed locked, so the
					// event is queued.
					Util.StartNewThread("TTE RCk LIL", () => {
						if (!Util.RetryUntil(() =>
						{
							if (LicensingManager.LicensingInfoLocked)
								return false;
							var dto = StaticComUi.ServiceCommand(GlobalStuff.Enums.SvCmd.TrackTelemetryEvent, strToSend);
							if (!StaticComUi.ServiceCmdSucceeded(dto, GlobalStuff.Enums.SvCmd.TrackTelemetryEvent))
							{
								AvLog2Error($"TTE({eventName}) service command failed: " + dto);
								EnqueueAnalyticsTrackEvent(strToSend);
							}
							return true;
						}, 7000, 250))
						{
							AvLog2Error($"Could not send TTE({eventName}) because LicensingInfoLocked");
							EnqueueAnalyticsTrackEvent(strToSend);
						}
					});
					// Returning here leaves queuing to the background thread instead of queuing at
					// once.
					return;
				}
			}
			EnqueueAnalyticsTrackEvent(strToSend);
        }

		public static void EnqueueAnalyticsTrackEvent(string serializedEvent)
		{
            // A blank event is reported but processing continues, so a blank line is still
            // written.
            if (string.IsNullOrWhiteSpace(serializedEvent))
            {
                AvLog2Error("EnqTTE - Empty string");
            }
            try
            {
                // Once the file exceeds 10 MB (10,485,760 bytes) it is deleted whole before the
                // append, dropping every queued event rather than trimming.
                if (File.Exists(TteQueueFilePath) && new FileInfo(TteQueueFilePath).Length > 10 * 1024 * 1024) // 10 MB
                    File.Delete(TteQueueFilePath);
            }
            catch (Exception ex) { AvLog2Error("EnqTTE0", ex); }
			try
			{
                // One event per line; SerializeObject's default formatting adds no line breaks
                // inside the JSON.
                File.AppendAllText(TteQueueFilePath, serializedEvent + "\n");
            }
			catch (Exception ex) { AvLog2Error("EnqTTE", ex); }
            // Logged when AvLog2 is enabled, even if the append failed.
            AvLog2Warn("EnqTTE: " + serializedEvent);
		}

        #endregion TrackTelemetryEvent
    }
}
