/*
 * Wraps the shared ConfigManager.ConfigAPI store with typed reads and writes keyed by ConfigKeys,
 * whose enum names serve as the stored string keys. Every write first compares the new value with
 * the stored one. Only a real change is written and, unless suppressed, passed to
 * OnConfigValueChanged, which pushes it into schedulers, on-access settings, exclusion lists or
 * the version fields in Variables. The remaining methods build positional string lists for the UI
 * screens. They also build the one-entry update history, which recovers the last update time from
 * the updater log when the config holds none.
 */
using Avira.SavapiNET;
using MyLogManager;
using System;
using System.Collections.Generic;
using GlobalStuff;
using static GlobalStuff.Enums;
using ServiceManagers.AviraBridge;
using static DormeNix.UpdateHistoryConnector;

namespace ServiceManagers.API
{
  public static class ConfigApi
  {
    public static string GetValue(string key, string defaultValue = "")
    {
      return ConfigManager.ConfigAPI.GetValue(key, defaultValue);
    }

    /// <summary>
    /// The enum member's name is the stored key, so renaming a ConfigKeys member leaves the value
    /// stored under the old name unreachable.
    /// </summary>
    public static string GetValue(ConfigKeys key, string defaultValue = "")
    {
      return ConfigApi.GetValue(key.ToString(), defaultValue);
    }

    public static T GetValue<T>(ConfigKeys key, T defaultValue) where T : Enum, IConvertible
    {
      // Reads with an empty string default and leaves the fallback to Util.SafeConvertEnum, which
      // is why defaultValue is typed T rather than string.
      return Util.SafeConvertEnum<T>(ConfigApi.GetValue(key.ToString(), ""), defaultValue);
    }

    public static string[] GetValues(ConfigKeys[] keys, string[] defaultValues = null)
    {
      string[] newKeys = new string[keys.Length];
      for (int i = 0; i < keys.Length; i++)
      {
        // Keys keep their order, and defaultValues, possibly null, is passed through unchanged.
        newKeys[i] = keys[i].ToString();
      }
      return ConfigManager.ConfigAPI.GetValues(newKeys, defaultValues);
    }

    public static bool GetBoolValue(ConfigKeys key, bool defaultValue = false)
    {
      // Any exception from reading or converting is logged with the key and swallowed, so callers
      // get defaultValue instead of an exception.
      try
      {
        return Util.SafeConvertBool(ConfigApi.GetValue(key.ToString(), ""), defaultValue);
      }
      catch (Exception ex)
      {
        MyLogManager.MyLoggers.AvLog2Error("ConfigApi.GetBoolValue(" + key + ")", ex);
        return defaultValue;
      }
    }

    public static int GetIntValue(ConfigKeys key, int defaultValue = 0)
    {
      // Same contract as GetBoolValue: failures are logged and yield defaultValue.
      try
      {
        return Util.SafeConvertInt(ConfigApi.GetValue(key.ToString(), ""), defaultValue);
      }
      catch (Exception ex)
      {
        MyLogManager.MyLoggers.AvLog2Error("ConfigApi.GetIntValue(" + key + ")", ex);
        return defaultValue;
      }
    }

    public static string GetCachedConfigValue(ConfigKeys key, ref string cache, string defaultValue = "")
    {
      // Null marks the cache as unread, and only then is the store consulted. An empty string
      // counts as already cached, so a key read once as "" is not read again while the field stays
      // empty.
      if (cache == null)
      {
        cache = ConfigApi.GetValue(key, defaultValue);
      }
      return cache;
    }

    public static void SetValue(ConfigKeys key, string value, bool triggerValueChangedEvt = true)
    {
      // Compares with the stored value, which is empty when the key is missing. Re-setting the
      // same value neither writes nor raises the change event, and setting "" on a missing key is
      // likewise a no-op.
      if (value == ConfigManager.ConfigAPI.GetValue(key.ToString(), ""))
      {
        return;
      }
      ConfigManager.ConfigAPI.AddValue(key.ToString(), value);
      // Passing false stores the value without the side effects in OnConfigValueChanged, so no
      // rescheduling or on-access update happens.
      if (triggerValueChangedEvt)
      {
        ConfigApi.OnConfigValueChanged(key, value);
      }
    }

    public static void SetValue(ConfigKeys key, bool value, bool triggerValueChangedEvt = true)
    {
      // Stored in the Util.BoolStr format, which GetBoolValue later reads back through
      // Util.SafeConvertBool.
      ConfigApi.SetValue(key, Util.BoolStr(value), triggerValueChangedEvt);
    }

    public static void SetValue(ConfigKeys key, int value, bool triggerValueChangedEvt = true)
    {
      ConfigApi.SetValue(key, value.ToString(), triggerValueChangedEvt);
    }

    public static void SetValue<T>(ConfigKeys key, T value) where T : Enum, IConvertible
    {
      // Enums are stored as their numeric value, not their name: a member whose value is 2 is
      // stored as "2". This overload always raises the change event.
      ConfigApi.SetValue(key, Convert.ToInt32(value).ToString(), true);
    }

    public static void SetValues(params object[] args)
    {
      // Arguments are key/value pairs, e.g. (ConfigKeys.AutomaticScanHour, 10,
      // ConfigKeys.AutomaticScanMinutes, 30). An odd count is reported and nothing is written.
      if (args.Length % 2 != 0)
      {
        MyLoggers.OnInternalError("SetValues() called with odd number of params");
        return;
      }
      for (int i = 0; i < args.Length; i += 2)
      {
        // Each key must be a boxed ConfigKeys or the cast throws, leaving the earlier pairs
        // already stored and announced.
        ConfigKeys key = (ConfigKeys)args[i];
        // Values become text through ToString rather than Util.BoolStr, so a bool here is stored
        // as "True" or "False". A null value throws at this point.
        string value = args[i + 1].ToString();
        if (value == ConfigManager.ConfigAPI.GetValue(key.ToString(), ""))
        {
          continue;
        }
        else
        {
          // Each changed pair is announced with its new value, as SetValue does.
          ConfigManager.ConfigAPI.AddValue(key.ToString(), value);
          ConfigApi.OnConfigValueChanged(key, value);
        }
      }
    }

    private static void OnConfigValueChanged(ConfigKeys key, string value)
    {
      // Only the keys listed below have side effects; every other key is just stored.
      switch (key)
      {
        case ConfigKeys.AutomaticScanType:
        case ConfigKeys.AutomaticScanHour:
        case ConfigKeys.AutomaticScanMinutes:
        case ConfigKeys.AutomaticScanCustomPath:
        case ConfigKeys.AutomaticScanIntervalType:
        case ConfigKeys.AutomaticScanDayInWeek:
        case ConfigKeys.AutomaticScanDayInMonth:
          // All seven schedule keys reach the scan scheduler together with their key, so one
          // handler covers them all.
          ScanApi.UpdateScheduledScanParam(key, value);
          break;

        case ConfigKeys.UpdateIntervalHour:
          // The new interval is already stored when this runs, because SetValue and SetValues
          // write before raising the event.
          UpdateApi.ScheduleNextUpdate();
          break;

        case ConfigKeys.OAAutomaticAction:
          BridgeOnAccess.OnOaAutomaticActionChanged(value);
          break;

        case ConfigKeys.OAExtensions:
          BridgeOnAccess.OnOaExtensionsChanged(value);
          break;

        case ConfigKeys.LastUpdate:
          // The last-update and version keys are mirrored into Variables, keeping the fields that
          // GetCachedConfigValue uses as caches in step with the store.
          Variables.LastUpdate = value;
          break;

        case ConfigKeys.Spv:
          Variables.SavapiVersion = value;
          break;

        case ConfigKeys.Eng:
          Variables.EngineVersion = value;
          break;

        case ConfigKeys.Vdf:
          Variables.VDFVersion = value;
          break;

        case ConfigKeys.LogOperationStateToCloud:
          // The stored string is parsed again as a bool to switch cloud logging on or off.
          MyLoggers.InitAppCenter_Async(Util.SafeConvertBool(value));
          break;

        case ConfigKeys.FoldersExcludedFromScan:
          // FoldersExcludedFromScan feeds the OD exclusions, while UpdateWhitelist feeds the OA
          // exclusions.
          ScanApi.Exclusions.SetExcludedPathsOD(value);
          break;

        case ConfigKeys.UpdateWhitelist:
          ScanApi.Exclusions.SetExcludedPathsOA(value);
          break;

        default:
          break;
      }
    }

    public static List<string> GetOverviewViewSettings()
    {
      // Positional list of eight strings, in this order: on-access state, files scanned, malware
      // removed, last scan time, last malware found, last update, next update time and next scan
      // time.
      List<string> rawUISettings = new List<string>();
      rawUISettings.Add(BridgeOnAccess.OnAccessEnabled.ToString());
      rawUISettings.Add(BridgeOnAccess.OAFilesScanned.ToString());
      rawUISettings.Add(BridgeOnAccess.OAMalwareRemoved.ToString());
      rawUISettings.Add(GetValue(ConfigKeys.LastScanTime, ""));
      rawUISettings.Add(BridgeOnAccess.OALastMalwareFound);
      rawUISettings.Add(GetValue(ConfigKeys.LastUpdate, ""));
      rawUISettings.Add(Util.SafeConvertDatetimeToString(UpdateApi.NextUpdateScheduledTime));
      rawUISettings.Add(Util.SafeConvertDatetimeToString(ScanApi.NextScanScheduledTime));

      return rawUISettings;
    }

    public static List<UpdateHistoryFileRaw> InitialUpdateHistoryValue()
    {
      // Returns an empty list when no last update time can be found. Otherwise it returns one
      // entry with the last update time and the product, SAVAPI, engine and VDF versions.
      List<UpdateHistoryFileRaw> updateHistoryFileRaw = new List<UpdateHistoryFileRaw>();

      // get last update from config manager
      string LASTUPDATE_VALUE = GetValue(ConfigKeys.LastUpdate, "");

      if (string.IsNullOrEmpty(LASTUPDATE_VALUE))
      {
        // re-read last update from avupdate.log
        String AVUPDATE_LOG = Variables.LogFolder + "avupdate.log";
        if (System.IO.File.Exists(AVUPDATE_LOG))
        {
          string text;
          try
          {
            text = System.IO.File.ReadAllText(AVUPDATE_LOG, System.Text.Encoding.UTF8);
          }
          catch (Exception ex)
          {
            MyLoggers.AvLog2Error("GetDefaultUpdateviewSettings.ReadAllText(" + AVUPDATE_LOG + ")", ex);
            // Any read failure ends with an empty history rather than an exception.
            return updateHistoryFileRaw;
          }
          if (!string.IsNullOrEmpty(text))
          {
            // Check the next-to-last line for a finished update
            string[] lines = text.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length >= 2)
            {
              string lastLine = lines[lines.Length - 2];
              if (lastLine.Contains("Update finished successfully") || lastLine.Contains("Nothing to update"))
              {
                DateTime creationDateTime;
                try
                {
                  // The log file's creation time stands in for the update time and goes through
                  // the same Util.SafeConvertDatetimeToString used for the schedule times.
                  creationDateTime = System.IO.File.GetCreationTime(AVUPDATE_LOG);
                }
                catch (Exception ex)
                {
                  MyLoggers.AvLog2Error("GetDefaultUpdateviewSettings.GetCreationTime(" + AVUPDATE_LOG + ")", ex);
                  return updateHistoryFileRaw;
                }
                LASTUPDATE_VALUE = Util.SafeConvertDatetimeToString(creationDateTime);
              }
              else
              {
                // Any other last line, such as a failed update, yields no history.
                return updateHistoryFileRaw;
              }
            }
            else
            {
              return updateHistoryFileRaw;
            }
          }
          else
          {
            return updateHistoryFileRaw;
          }
        }
        else
        {
          return updateHistoryFileRaw;
        }
      }
      // The found or recovered time is stored back. SetValue skips the write when it is unchanged,
      // and otherwise raises the change event, which sets Variables.LastUpdate again.
      Variables.LastUpdate = LASTUPDATE_VALUE;
      SetValue(ConfigKeys.LastUpdate, Variables.LastUpdate);

      string SAVAPI_VER = GetCachedConfigValue(ConfigKeys.Spv, ref Variables.SavapiVersion);
      string ENGINE_VER = GetCachedConfigValue(ConfigKeys.Eng, ref Variables.EngineVersion);
      string VDF_VER = GetCachedConfigValue(ConfigKeys.Vdf, ref Variables.VDFVersion);

      // If any version is still empty, BridgeOnAccess is asked to write the SAVAPI versions to
      // config, and all three are read again through their caches.
      if (string.IsNullOrEmpty(SAVAPI_VER) || string.IsNullOrEmpty(ENGINE_VER) || string.IsNullOrEmpty(VDF_VER))
      {
        BridgeOnAccess.WriteSavapiVersionsToConfig("GetDefaultUpdateviewSettings");

        SAVAPI_VER = GetCachedConfigValue(ConfigKeys.Spv, ref Variables.SavapiVersion);
        ENGINE_VER = GetCachedConfigValue(ConfigKeys.Eng, ref Variables.EngineVersion);
        VDF_VER = GetCachedConfigValue(ConfigKeys.Vdf, ref Variables.VDFVersion);
      }
      updateHistoryFileRaw.Add(new UpdateHistoryFileRaw
      {
        LastUpdate = LASTUPDATE_VALUE,
        ProductVersion = Variables.Version,
        SAVAPIVersion = SAVAPI_VER,
        EngineVersion = ENGINE_VER,
        VDFVersion = VDF_VER
      }
              );
      return updateHistoryFileRaw;
    }

    public static List<string> GetAboutViewSettings()
    {
      // Four entries in order: product version, last update, engine version and VDF version.
      List<string> rawUISettings = new List<string>();
      rawUISettings.Add(Variables.Version);
      rawUISettings.Add(GetValue(ConfigKeys.LastUpdate, ""));

      rawUISettings.Add(GetValue(ConfigKeys.Eng, ""));
      rawUISettings.Add(GetValue(ConfigKeys.Vdf, ""));

      return rawUISettings;
    }

    /// <summary>
    /// Positional list read by index in the scan screen; keep order in step with it. An unset
    /// schedule shows the scheduler's own defaults (ScanApi.ScanScheduler.LoadParam).
    /// </summary>
    public static List<string> GetScanViewSettings()
    {
      // The first five entries fall back to an empty string when unset.
      return new List<string>()
      {
        ConfigApi.GetValue(ConfigKeys.ODActionOnDetection),
        ConfigApi.GetValue(ConfigKeys.OdScanInsideCompressedFiles),
        ConfigApi.GetValue(ConfigKeys.OdScanMimAttachSeparately),
        ConfigApi.GetValue(ConfigKeys.AutomaticScanIntervalType),
        ConfigApi.GetValue(ConfigKeys.AutomaticScanDayInWeek),
        ConfigApi.GetValue(ConfigKeys.AutomaticScanDayInMonth, "1"),
        ConfigApi.GetValue(ConfigKeys.AutomaticScanHour, "10"),
        ConfigApi.GetValue(ConfigKeys.AutomaticScanMinutes, "0")
      };
    }

    public static List<string> GetConfigViewSettings()
    {
      // Nine entries read by position; unset keys come back as empty strings.
      return new List<string>()
      {
        ConfigApi.GetValue(ConfigKeys.OdFileProtectionDriver),
        ConfigApi.GetValue(ConfigKeys.security__is_savapi_header_heuristics),
        ConfigApi.GetValue(ConfigKeys.OdAdware),
        ConfigApi.GetValue(ConfigKeys.OdPua),
        ConfigApi.GetValue(ConfigKeys.UpdateScheduled),
        ConfigApi.GetValue(ConfigKeys.UpdateUpdate),
        ConfigApi.GetValue(ConfigKeys.EnableLogging),
        ConfigApi.GetValue(ConfigKeys.LogOperationStateToCloud),
        ConfigApi.GetValue(ConfigKeys.UpdateWhitelist)
      };
    }

    public static List<string> GetRealtimeViewSettings()
    {
      // The on-access state comes live from BridgeOnAccess, and the other two entries come from
      // the stored config.
      return new List<string>()
      {
        BridgeOnAccess.OnAccessEnabled.ToString(),
        ConfigApi.GetValue(ConfigKeys.OAAutomaticAction),
        ConfigApi.GetValue(ConfigKeys.OAExtensions)
      };
    }
  }
}
