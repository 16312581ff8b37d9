using Avira.SavapiNET;
using DormeNix.Managers;
using GlobalStuff;
using MyLogManager;
using ServiceManagers.API;
using ServiceManagers.AviraBridge;
using System;
using System.Threading;
using static GlobalStuff.Variables;
using ConfigKeys = GlobalStuff.Enums.ConfigKeys;
using Enums = GlobalStuff.Enums;

namespace ServiceManagers.ServiceRoutine.Toogle
{
    public class ToogleBridge
    {
#region Properties  
        /// <summary>
        /// 0 means free and 1 means busy; it is only claimed through Interlocked.CompareExchange,
        /// so just one caller at a time toggles or initializes.
        /// </summary>
        private static int SavapiBusyFlag = 0;
        public static bool SavapiBusy
        {
            get
            {
                return SavapiBusyFlag != 0;
            }
        }
#endregion Properties  

#region Methods
        #region OnAccess
        /// <summary>
        /// Returns SAVAPI_BUSY without waiting when another toggle or initialization holds the
        /// flag.
        /// </summary>
        public static Enums.SavapiState Service_ToggleOnAccess(bool onAccessEnabled)
        {
            var tmpLogString = $"Svc.ToggleOnAccess({onAccessEnabled})";
            MyLoggers.AvLog2(tmpLogString);

            if (Interlocked.CompareExchange(ref SavapiBusyFlag, 1, 0) != 0)
            {
                MyLoggers.AvLog2Error(tmpLogString + " Failed because Savapi is busy");
                return Enums.SavapiState.SAVAPI_BUSY;
            }
            try
            {
                var retVal = Enums.SavapiState.SAVAPI_OK;
                if (onAccessEnabled)
                {
                    // A locked feature still yields SAVAPI_OK; only a failed start is reported as
                    // an error.
                    if (LicensingManager.IsFeatureEnabled(LicensingManager.Feature.OnAccess))
                    {
                        if (!BridgeOnAccess.OnAccessStartScan())
                        {
                            retVal = Enums.SavapiState.SAVAPI_ERROR;
                        }
                    }
                    else
                    {
                        MyLoggers.AvLog("OnAccess not enabled because feature is locked");
                    }
                }
                else
                {
                    BridgeOnAccess.OnAccessStopScan(true); //stop scan, do KILL_TASK
                }
                MyLoggers.AvLog2(tmpLogString + " SUCCESS");
                return retVal;
            }
            catch (Exception e)
            {
                MyLoggers.AvLog2Error(tmpLogString, e);
                return Enums.SavapiState.SAVAPI_ERROR;
            }
            finally
            {
                // The flag is released on every path, including after an exception.
                SavapiBusyFlag = 0;
            }
        }
        #endregion OnAccess
        #region Savapi
        public static Enums.SavapiState Service_InitSavapi()
        {
            // Already initialized returns SAVAPI_ON without claiming the flag.
            if (Savapi.IsInitialized)
            {
                MyLoggers.AvLog($"InitSavapi -> {Enums.SavapiState.SAVAPI_ON.ToString()}");
                return Enums.SavapiState.SAVAPI_ON;
            }

            MyLoggers.AvLog2("SAVAPI .NET Bridge | Initializing ...");

            //A thread is in the process of loading Savapi ...
            if (Interlocked.CompareExchange(ref SavapiBusyFlag, 1, 0) != 0)
            {
                MyLoggers.AvLog2($"Service_InitSavapi() -> {Enums.SavapiState.SAVAPI_BUSY.ToString()}");
                return Enums.SavapiState.SAVAPI_BUSY;
            }

            // Another caller may have initialized it between the check above and claiming the flag.
            if (Savapi.IsInitialized)
            {
                SavapiBusyFlag = 0;
                MyLoggers.AvLog($"InitSavapi -> {Enums.SavapiState.SAVAPI_ON.ToString()}");
                return Enums.SavapiState.SAVAPI_ON;
            }

            try
            {
                Enums.ServiceState savapiScanState;
                MyLoggers.AvLog2($"Savapi.Initialize(APC {ProtectionCloud.ONLINE}, Eng {EngineReloadHandling.SWITCH_PTR})");
                var savapi_header_heuristic = ConfigApi.GetBoolValue(ConfigKeys.security__is_savapi_header_heuristics, false);

                Avira.SavapiNET.Savapi.Initialize(
                            Variables.SavapiProdId,
                            savapi_header_heuristic ? ProtectionCloud.ONLINE : ProtectionCloud.OFFLINE, EngineReloadHandling.SWITCH_PTR
                        );

                // The flag must be released before the wait below, because
                // Service_SavapiBridgeState reports PENDING while it is set and the wait would
                // never see SavapiFree.
                SavapiBusyFlag = 0; // SAVAPI is free now because loaded ..

                /* check if by now Savapi is initialized and ready, to avoid turning on the bridge
                 when it fails ..  */
                savapiScanState = Enums.ServiceState.SERVICE_STATE_UNKNOWN;
                // Polls every 250 ms for up to 30000 ms, that is 2 × 15000, until the engine
                // reports the idle SavapiFree state. Any other final state is returned as an error,
                // and OnSavapiInitialized is then skipped.
                if (
                    Util.RetryUntil(() =>
                     (savapiScanState =
                      ServiceRoutineManager.Service_SavapiBridgeState()) ==
                     Enums.ServiceState.SavapiFree
                    , /* TIMEOUT = 2 AntiVirusDaemonPing Retries */(2 * 15000), 250))
                {
                    MyLoggers.AvLog2("SavapiScanState = " + savapiScanState.ToString());
                }
                else
                {
                    MyLoggers.AvLogError("InitSavapi -> Could not initialize Savapi: " + savapiScanState);
                    return Enums.SavapiState.SAVAPI_ERROR;

                }
                OnSavapiInitialized();
                MyLoggers.AvLog2("SAVAPI .NET Bridge | Initialize DONE");
                return Enums.SavapiState.SAVAPI_OK;
            }
            catch (Exception e)
            {
                MyLoggers.AvLogError("InitSavapi", e);
                // Initialize may throw while the flag is still held, so it is cleared here too.
                SavapiBusyFlag = 0;
                return Enums.SavapiState.SAVAPI_ERROR;
            }
        }

        private static void OnSavapiInitialized()
        {
            // LogLevel 0 maps to ERROR, 1 and 2 to INFO, and 3 or higher to DEBUG.
            Savapi.LogLevel = Variables.LogLevel == 0
                                  ? LoggingLevel.ERROR
                                  : Variables.LogLevel < 3
                                        ? LoggingLevel.INFO
                                        : LoggingLevel.DEBUG;

            // Removed before they are added, so repeating init in the same process keeps one of each.
            Avira.SavapiNET.Savapi.OnLoggerMessage -= OnSavapiLoggerMessage;
            Avira.SavapiNET.Savapi.OnLoggerMessage += OnSavapiLoggerMessage;
            Avira.SavapiNET.Savapi.EngineReloaded -= OnSavapiEngineReloaded;
            Avira.SavapiNET.Savapi.EngineReloaded += OnSavapiEngineReloaded;

            // Retries every 750 ms for up to 180000 ms (3 minutes), also while the licence is
            // still loading. The result is ignored, so initialization finishes even if on-access
            // never starts.
            Util.RetryUntil(() =>
                {
                    //This works if the licenes is valid (archived status it doesn't but is running)
                    return LicensingManager.IsFeatureEnabled(LicensingManager.Feature.OnAccess) && BridgeOnAccess.OnAccessStartScan();
                },
                3 * 60 * /* 3 minutes */1000, 750);

            BridgeOnAccess.WriteSavapiVersionsToConfig("SavapiStarted");

            ScanApi.Init();
        }

        private static void OnSavapiLoggerMessage(object sender, LoggerMessageEventArgs eventArgs) => SvcLoggers.SavapiLog(eventArgs.LogMessage);
        private static void OnSavapiEngineReloaded(object sender, EngineReloadedEventArgs args) => SvcLoggers.SavapiLog(args?.ToString());

        /// <summary>
        /// Does not take the busy flag and does not wait for scans.
        /// </summary>
        public static Enums.SavapiState Service_DeInitSavapi()
        {
            if (!Savapi.IsInitialized)
            {
                return Enums.SavapiState.SAVAPI_OFF;
            }

            MyLoggers.AvLog2("SAVAPI .NET Bridge | Uninitializing ... ");

            try
            {
                Avira.SavapiNET.Savapi.Uninitialize();
            }
            catch (Exception e)
            {
                MyLoggers.AvLog2Error("Service_DeInitSavapi() -> UninitializeSavapi", e);
                return Enums.SavapiState.SAVAPI_ERROR;
            }

            MyLoggers.AvLog2("SAVAPI .NET Bridge | Unitialize DONE");
            return Enums.SavapiState.SAVAPI_OK;
        }
        #endregion Savapi
#endregion Methods
    }
}
