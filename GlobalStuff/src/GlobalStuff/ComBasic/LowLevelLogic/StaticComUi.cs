/*
 * Gives the UI static entry points to an antivirus scanning service, opening a new ComUi
 * connection through NewCom for most calls. NewCom retries building a ComUi until its network
 * stream is valid, initializes it with the encryption license key and returns the service state.
 * Callers treat a null connection or a null state as "service unavailable". StartScan and
 * StartUpdate check that state and then either give the connection to a background task and return
 * true, or report through the ui callback, close the connection and return false. The query,
 * command, quarantine and config helpers send one request each, log exceptions instead of
 * throwing, and turn failures into null, false or a default value.
 */
namespace GlobalStuff.ComBasic.LowLevelLogic
{
    using System;
    using System.Text;

    using ICoreAntiVirusGw;

    public class StaticComUi
    {
        /// <summary>
        /// Returns true only when the scan has been handed to a background task that uses comObj
        /// through ScanAndCloseCom. Every other path, exceptions included, falls through to the
        /// finish notification and cleanup below and returns false.
        /// </summary>
        public static bool StartScan(Enums.SvCmd scanType, string pathToScan,
            Action<string, Enums.SvCmd /* cmd*/> ui)
        {
            ComUi comObj = null;
            try
            {
                Enums.ServiceState? resp = null;
                comObj = NewCom(out resp);
                // The status is shown before any branching, so the ui sees it even when the scan
                // is refused; a null state shows as empty quotes.
                ui($"StartScan - SAVAPI Status: '{resp}'", Enums.SvCmd.SavapiStatus);
                // NewCom reports Error when it could not connect at all, so that case and a null
                // state both take the connect-failure branch, where comObj may be null.
                if (resp != null && resp.Value != Enums.ServiceState.Error)
                {
                    switch (resp.Value)
                    {
                        case Enums.ServiceState.SERVICE_STATE_UNKNOWN:
                        case Enums.ServiceState.SavapiFree:
                            // The lambda captures comObj, and the early return skips the cleanup
                            // block, so the connection stays open for the background scan.
                            Util.TaskRun("StartScan-ScanAndCloseCom", () => 
                            { 
                                comObj.ScanAndCloseCom(scanType, pathToScan, ui); 
                            });
                            return true;

                        case Enums.ServiceState.SERVICE_STATE_RUNNING:
                            ui(Localizer.Res("IDS_SC_AScanIsAlreadyInProgress:Starting a scan is not possible because another scan is already in progress"), Enums.SvCmd.Error);
                            break;

                        case Enums.ServiceState.UpdateInProgress:
                            ui(Localizer.Res("IDS_SC_AnUpdateIsInProgress:An update is in progress"), Enums.SvCmd.Error);
                            break;

                        // SERVICE_STATE_PENDING, ChallengeMismatch and any other state land here, so a
                        // scan is not started while the service is loading.
                        default:
                            MyLogManager.MyLoggers.AvLog2Error($"StartScan - Unhandled status {resp}");
                            ui(Localizer.Res("IDS__InternalError:Internal error"), Enums.SvCmd.Error);
                            break;
                    }
                }
                else
                {
                    MyLogManager.MyLoggers.AvLogError("StartScan - Could not connect to the scanning service");
                    ui(Localizer.Res("IDS__CouldNotConnectScanningSvc:Could not connect to the scanning service"), Enums.SvCmd.Error);
                }
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error("StartScan", ex);
                ui(Localizer.Res("IDS_SC_ErrorStartingScan:Error starting scan"), Enums.SvCmd.Error);
            }
            // Reached only when no scan was started, so after a refusal or an error the ui still
            // receives a ScanFinished stage.
            Variables.ScanIsFinished = true;       
            ui(null, Enums.SvCmd.ScanStage_ScanFinished);
            if (comObj != null)
            {
                try
                {
                    // The service is told that no more messages follow before the connection
                    // closes. Failures here are only logged, so they cannot change the false
                    // result.
                    comObj.SendDoNotExpectMoreMessage();
                    comObj.CloseCom();
                }
                catch (Exception ex)
                {
                    MyLogManager.MyLoggers.AvLog2Error("StartScan Exception on exit", ex);
                }
            }
            return false;
        }

        /// <summary>
        /// Opens a separate connection instead of reusing the one held by a running scan. The
        /// cancel request runs on a background task, so this method returns before the service
        /// answers.
        /// </summary>
        public static void CancelScan(Action<string> ui)
        {
            MyLogManager.MyLoggers.AvLog2("CancelScan");
            try
            {
                var com = NewCom(out var resp);
                if (com == null || resp == null)
                {
                    MyLogManager.MyLoggers.AvLog2Error("CancelScan NewCom returned null");
                    return;
                }
                Util.TaskRun("CancelScan-CancelScan", () => com.CancelScan(ui));
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error("CancelScan", ex);
            }
        }

        public static bool StartUpdate(Action<string> ui)
        {
            ui("");

            ComUi comObj = null;
            try
            {
                comObj = NewCom(out Enums.ServiceState? resp);
                // Both the connection and the state must be non-null. NewCom can return a
                // connection whose Init state is Error, and that state has no case in the switch
                // below.
                if (comObj != null && resp != null)
                {
                    // The same status line goes to the debug log, the AvLog2 log and the ui.
                    Util.MultiLog($"SAVAPI Status: {resp}", Dbg.DbgLog_delegate, MyLogManager.MyLoggers.AvLog2_delegate, (msg) => ui(msg));
                    // Unlike StartScan, SERVICE_STATE_PENDING is accepted here. States with no case
                    // (SERVICE_STATE_RUNNING, Error and others) show nothing further and go straight to
                    // cleanup and "FINISHED".
                    switch (resp.Value)
                    {
                        case Enums.ServiceState.SERVICE_STATE_UNKNOWN:
                        case Enums.ServiceState.SERVICE_STATE_PENDING:
                        case Enums.ServiceState.SavapiFree:
                            // Returning here skips CloseCom and "FINISHED", leaving comObj to the
                            // background ExecuteUpdate task.
                            Util.TaskRun("StaticComUi-StartUpdate", () => { comObj.ExecuteUpdate(ui); });
                            return true;

                        case Enums.ServiceState.UpdateInProgress:
                            ui(Localizer.Res("IDS_UP_AnUpdateIsAlreadyInProgress::Starting an update is not possible because another update is already in progress"));
                            break;
                    }
                }
                else
                {
                    MyLogManager.MyLoggers.AvLog2Error("StaticComUi-StartUpdate NewCom returned null");
                    ui(Localizer.Res("IDS__CouldNotConnectScanningSvc:Could not connect to the scanning service"));
                }
            }
            catch (Exception ex)
            {
                // An exception is only logged. The ui gets no error text, but it still receives
                // "FINISHED" below.
                MyLogManager.MyLoggers.AvLog2Error("ExecuteUpdate", ex);
            }
            if (comObj != null)
            {
                try
                {
                    comObj.CloseCom();
                }
                catch (Exception ex)
                {
                    MyLogManager.MyLoggers.AvLog2Error("StartUpdate CloseCom()", ex);
                }
            }
            // Every path that returns false ends with this message to the ui.
            ui("FINISHED");
            return false;
        }

        ///<seealso cref = "ServiceCommand"/>
        public static Dto ServiceQuery(Enums.SvCmd cmd, object cmdParams,
            int retryTimeoutMs = 3000)
        {
            try
            {
                // Only this helper passes its own retryTimeoutMs on to NewCom, so callers can
                // change how long connecting is retried. Every failure gives null rather than an
                // exception.
                var com = NewCom(out Enums.ServiceState? resp,
                    retryTimeoutMs: retryTimeoutMs);
                if (com == null || resp == null)
                {
                    MyLogManager.MyLoggers.AvLog2Error($"ServiceQuery({cmd}, '{cmdParams}') NewCom returned null");
                    return null;
                }
                return com.ServiceQuery(cmd, cmdParams);
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error("ServiceQuery", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns null both when no connection was made and when an exception occurred;
        /// ServiceCmdSucceeded treats null as failure.
        /// </summary>
        public static Dto ServiceCommand(Enums.SvCmd cmd, string cmdParams = null)
        {
            try
            {
                var com = NewCom(out Enums.ServiceState? resp);
                if (com == null || resp == null)
                {
                    MyLogManager.MyLoggers.AvLog2Error($"ServiceCommand({cmd}, '{cmdParams}') NewCom returned null");
                    return null;
                }
                return com.ServiceCommand(cmd, cmdParams);
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error("ServiceCommand", ex);
                return null;
            }
        }

        /// <summary>
        /// A reply counts as success only if it exists, answers the same command type that was
        /// sent, and carries ApiResult.Success. A successful reply to a different command still
        /// counts as failure.
        /// </summary>
        public static bool ServiceCmdSucceeded(Dto dto, Enums.SvCmd cmd)
        {
            if (dto != null && dto.Type == cmd && dto.ApiResult == ApiResult.Success)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same pattern as ServiceCommand: null when there is no connection or when an exception
        /// occurs.
        /// </summary>
        public static Dto QuarantineAction(Enums.SvCmd cmd, string cmdParams)
        {
            try
            {
                var com = NewCom(out Enums.ServiceState? resp);
                if (com == null || resp == null)
                {
                    MyLogManager.MyLoggers.AvLog2Error($"QuarantineAction({cmd}, '{cmdParams}') NewCom returned null");
                    return null;
                }
                return com.QuarantineAction(cmd, cmdParams);
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error("QuarantineAction", ex);
                return null;
            }
        }


        public static string GetConfigValue(Enums.ConfigKeys key, string defaultVal = "")
        {
            try
            {
                var com = NewCom(out Enums.ServiceState? resp);
                if (com == null || resp == null)
                {
                    MyLogManager.MyLoggers.AvLog2Error($"GetConfigValue({key}) NewCom returned null");
                    return null;
                }
                // The parameter is the key's enum name, a '|' and the default. For example, a key
                // named K with default "5" is sent as "K|5".
                var ret = com.ServiceCommand(Enums.SvCmd.GetConfigValue, key + "|" + defaultVal);
                // The service's ApiData is returned only on a matching successful reply; a failed
                // command gives defaultVal.
                return ServiceCmdSucceeded(ret, Enums.SvCmd.GetConfigValue) ? ret?.ApiData : defaultVal;
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error("GetConfigValue", ex);
                return defaultVal;
            }
        }

        /// <summary>
        /// Any non-null state counts as available, including Error or a running scan. The probe
        /// connection is closed at once.
        /// </summary>
        public static bool IsServiceAvailable()
        {
            try
            {
                var com = NewCom(out Enums.ServiceState? resp);
                if (com == null || resp == null)
                {
                    MyLogManager.MyLoggers.AvLog2Error($"IsServiceAvailable() returning false");
                    return false;
                }
                com.CloseCom();
                return true;
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error("IsServiceAvailable()", ex);
                return false;
            }
        }

        public static bool SetConfigValue(Enums.ConfigKeys key, string val)
        {
            try
            {
                // Uses the same "name|value" format as GetConfigValue.
                var cmdParams = key + "|" + val;
                var com = NewCom(out Enums.ServiceState? resp);
                if (com == null || resp == null)
                {
                    MyLogManager.MyLoggers.AvLog2Error($"SetConfigValue NewCom returned null");
                    return false;
                }
                var ret = com.ServiceCommand(Enums.SvCmd.SetConfigValue, cmdParams);
                return ServiceCmdSucceeded(ret, Enums.SvCmd.SetConfigValue);
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error($"StaticComUi.SetConfigValue({key}, {val})", ex);
                return false;
            }
        }

        /// <summary>
        /// Booleans are sent in the text form produced by Util.BoolStr.
        /// </summary>
        public static bool SetConfigValue(Enums.ConfigKeys key, bool val) =>
            SetConfigValue(key, Util.BoolStr(val));

        /// <summary>
        /// A null value is stored as false.
        /// </summary>
        public static bool SetConfigValue(Enums.ConfigKeys key, bool? val) =>
            SetConfigValue(key, val ?? false);

        public static bool SetConfigValue(Enums.ConfigKeys key, int val) =>
            SetConfigValue(key, val.ToString());

        /// <summary>
        /// An enum value is sent as its underlying integer, unlike the key, which is sent by name.
        /// For example, a member whose value is 2 is sent as "2".
        /// </summary>
        public static bool SetConfigValue<T>(Enums.ConfigKeys key, T val) where T : Enum, IConvertible =>
            SetConfigValue(key, Convert.ToInt32(val).ToString());

        public static string[] GetConfigValues(Enums.ConfigKeys[] keyArray, string[] defaultValues)
        {
            try
            {
                // Builds key/default pairs joined by '|'. Keys A and B with defaults "1" and "2"
                // give "A|1|B|2"; with defaultValues null they give "A||B|". defaultValues must
                // hold at least keyArray.Length entries, otherwise the index throws and null is
                // returned.
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < keyArray.Length; i++)
                {
                    if (sb.Length != 0)
                    {
                        sb.Append("|");
                    }
                    sb.Append(keyArray[i]);
                    sb.Append('|');
                    if (defaultValues != null)
                    {
                        sb.Append(defaultValues[i]);
                    }
                }
                var com = NewCom(out Enums.ServiceState? resp);
                if (com == null || resp == null)
                {
                    MyLogManager.MyLoggers.AvLog2Error(
                        $"GetConfigValues({keyArray[0]}, ...) NewCom returned null");
                    return null;
                }
                var ret = com.ServiceCommand(Enums.SvCmd.GetConfigValues, sb.ToString());
                // The reply's ApiData is split on '|' into the returned array; any failure gives
                // null.
                return ServiceCmdSucceeded(ret, Enums.SvCmd.GetConfigValues) ? ret.ApiData.Split('|') : null;
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error("GetConfigValues", ex);
                return null;
            }
        }

        /// <summary>
        /// Opens a connection to the service, retrying until <paramref name="retryTimeoutMs"/> elapses,
        /// and initializes it with the license key.
        /// On a challenge mismatch the license is reloaded and the connection is tried again.
        /// </summary>
        /// <returns>
        /// null if no usable connection could be established.
        /// </returns>
        private static ComUi NewCom(out Enums.ServiceState? status, int retryTimeoutMs = 3000, bool allowRecursion = true)
        {
            ComUi comObj = null;
            // Each attempt builds a new ComUi. A constructor exception counts as a failed attempt,
            // and an attempt succeeds only when NetworkStreamIsValid returns true.
            if (Util.RetryUntil(() =>
            {
                try
                {
                    MyLogManager.MyLoggers.AvLog2("NewCom()");
                    comObj = new ComUi();
                }
                catch (Exception ex)
                {
                    MyLogManager.MyLoggers.AvLog2Error("new ComUI", ex);
                    return false;
                }
                return comObj.NetworkStreamIsValid();
            }, retryTimeoutMs, 250))
            {
                var license = LicensingManager.LicenseKeyForEncryption();
                // Init's result becomes the caller's status, so callers see the state the service
                // reported while being initialized with this license key.
                status = comObj.Init(license);
                // A mismatch triggers a fresh connection: one with recursion still allowed if the
                // license changed, otherwise at most one more with recursion turned off. The
                // mismatched object is closed first. The retries keep the caller's retryTimeoutMs.
                if (status == Enums.ServiceState.ChallengeMismatch)
                {
                    comObj.CloseCom();
                    if (LicensingManager.ReloadLicenseIfChanged(license))
                    {
                        return NewCom(out status, retryTimeoutMs, true);
                    }
                    if (allowRecursion)
                    {
                        return NewCom(out status, retryTimeoutMs, false);
                    }
                    MyLogManager.MyLoggers.AvLog2Error("NewCom mismatch");
                    return null;
                }
                // A null state gives a null connection. Any other state, Error included, returns
                // the live connection.
                return status == null ? null : comObj;
            }
            MyLogManager.MyLoggers.AvLog2Error("NewCom failed to connect in expected interval!!!");
            // Setting Error here, rather than leaving status null, lets StartScan tell a
            // connection failure apart from a null state only through its log message, since both
            // take the same branch.
            status = Enums.ServiceState.Error;
            return null;
        }
    }
}
