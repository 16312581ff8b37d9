/*
 * Turns each public antivirus API call into a text command sent through
 * ComBasic.LowLevelLogic.StaticComUi.ServiceCommand, then turns the service's string reply back
 * into result objects. The static constructor runs first: it sets the process type and the debug
 * and logging names, then starts licensing initialisation on a background thread. Every request
 * goes through the main private ServiceCommand overload. That overload checks the reply and reads
 * its first two hex characters as an ApiResult code. When the code is not zero, it stores the rest
 * of the reply in LastErrorDetails. The getters then read the remaining fields in a fixed order
 * with TxtDeserializer starting at offset 2. On any exception they return InternalError with a
 * null out value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GlobalStuff;
using ComBasic = GlobalStuff.ComBasic;
using ICoreAntiVirusGw;
using ICoreAntiVirusGw.Entities;

namespace CoreAntiVirusGateway
{
    /// <summary>
    /// Each instance keeps its own LastErrorDetails, while the static setup below is shared by the
    /// whole process and runs once.
    /// </summary>
    public class CoreAntiVirusGateway : ICoreAntiVirusGateway
    {
        /// <summary>
        /// Runs once, before the first instance is created or a static member is used, so the
        /// process type and loggers are set before any command is sent.
        /// </summary>
        static CoreAntiVirusGateway()
        {
            Variables.CrtProcessType = Enums.LandeFenProcessType.Gateway;
            Dbg.Init("-CSGW");
            MyLogManager.MyLoggers.Init("avgw");

            // Licensing initialisation runs on its own thread so the static constructor returns
            // without waiting for it.
            new System.Threading.Thread(
            delegate ()
            {
                // The thread marks itself as a background thread, so once it reaches this line it
                // does not keep the process alive.
                System.Threading.Thread.CurrentThread.IsBackground = true;
                LicensingManager.Init(null);
                return;
            }
            ).Start();
        }
        /// <summary>
        /// Stores the message in LastErrorDetails and passes the code through unchanged, so callers
        /// can record details and return in a single expression.
        /// </summary>
        private ApiResult MkRetCode(ApiResult apiRes, string msg)
        {
            LastErrorDetails = msg;
            return apiRes;
        }
        /// <summary>
        /// The message is the internal code as rendered by Util.Enum2Hex, followed directly by any
        /// extra info such as an exception message or the raw reply.
        /// </summary>
        private ApiResult MkRetCode(ApiResult apiRes, Enums.SvInternalRetCode internalRetCode, string info = "")
        {
            return MkRetCode(apiRes, Util.Enum2Hex(internalRetCode) + info);
        }
        /// <summary>
        /// Clears LastErrorDetails and recvStr first, so values left over from an earlier call
        /// never leak into this one. recvStr is filled only when every check below passes.
        /// </summary>
        private ApiResult ServiceCommand(Enums.SvCmd cmd, string cmdParams, out string recvStr)
        {
            LastErrorDetails = "";
            recvStr = String.Empty;

            ComBasic.Dto rslt;
            string dataStr;
            // daca exista o probl de com ( ex -> celalalt capat moare)
            try
            {
                // An exception from the transport, for example when the other end has died,
                // becomes ConnectionError with the exception message as details.
                rslt = ComBasic.LowLevelLogic.StaticComUi.ServiceCommand(cmd, cmdParams);
            }
            catch (Exception e)
            {
                return MkRetCode(ApiResult.ConnectionError, Enums.SvInternalRetCode.errInStaticServCmdFunc, e.Message);
            }
            // check 01
            if (rslt == null)
                return ApiResult.ConnectionError;
            // check 02
            if (rslt.Type != cmd)
                return ApiResult.ProtocolError;
            // check 03
            if (rslt.Data == null)
                return MkRetCode(ApiResult.ProtocolError, Enums.SvInternalRetCode.serviceCmdDataIsNull);
            // check 04
            if (rslt.DataType != TypeCode.String)
                return MkRetCode(ApiResult.ProtocolError, Enums.SvInternalRetCode.serviceCmdDataTypeIsNotString, 
                    rslt.Data?.GetType().ToString()
                );
            // check 05
            try
            {
                // The cast comes after the DataType check. If it still fails, the raw DataStr is
                // kept in the details for diagnosis.
                dataStr = (string)rslt.Data;
            }
            catch (Exception e)
            {
                return MkRetCode(ApiResult.ProtocolError, Enums.SvInternalRetCode.serviceCmdErrConvDataToString, 
                    e.Message + "\n" + rslt.DataStr
                ); 
            }
            // check 06
            if (dataStr.Length < 2)
                return MkRetCode(ApiResult.ProtocolError, Enums.SvInternalRetCode.serviceCmdRetCodeLenBad, 
                    dataStr);
            byte retCode;
            try
            {
                // Reads the first two characters as a hex byte. For example, "00..." gives 0,
                // which is Success, and "0A..." gives 10.
                retCode = byte.Parse(dataStr.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                return MkRetCode(ApiResult.ProtocolError, Enums.SvInternalRetCode.serviceCmdRetCodeFailInParse, 
                    dataStr);
            }
            // A code at or above ApiResult__Enum_Item_Count is reported as ProtocolError and is
            // not cast to ApiResult.
            if (retCode >= (int)ApiResult.ApiResult__Enum_Item_Count)
                return MkRetCode(ApiResult.ProtocolError, Enums.SvInternalRetCode.serviceCmdRetCodeInvalid, 
                    dataStr);
            // check 07
            if (retCode != 0x00)
            {
                // A non-zero code is returned as the call's ApiResult, and the text after the two
                // code characters becomes LastErrorDetails. For example, "05no access" returns
                // code 5 with the details "no access". recvStr stays empty in this case.
                return MkRetCode((ApiResult)Util.HexStrToByte(dataStr, 0),
                    dataStr.Substring(2)
                );
            }
            // totul e ok
            recvStr = dataStr;
            // recvStr, set just above, holds the whole reply including its leading "00". This is
            // why every parser below creates TxtDeserializer with offset 2.
            return ApiResult.Success;
        }
        /// <summary>
        /// Encodes the flag as "1" or "0" before sending it.
        /// </summary>
        private ApiResult ServiceCommand(Enums.SvCmd cmd, bool cmdParam, out string recvStr)
        {
            // Example: true is sent as the parameter "1".
            return ServiceCommand(cmd, cmdParam ? "1" : "0", out recvStr);
        }
        /// <summary>
        /// For commands whose only output is the result code; the reply text is discarded.
        /// </summary>
        private ApiResult ServiceCommand(Enums.SvCmd cmd, string cmdParams = "")
        {
            string recvStr;
            return ServiceCommand(cmd, cmdParams, out recvStr);
        }
        /// <summary>
        /// Sends the command with an empty parameter string and returns the reply text.
        /// </summary>
        private ApiResult ServiceCommand(Enums.SvCmd cmd, out string recvStr)
        {
            return ServiceCommand(cmd, "", out recvStr);
        }
        /// <summary>
        /// Sends the key and the email as one '|'-joined parameter. On success it re-reads the
        /// local license info, but a failure there is only logged and does not change the returned
        /// code.
        /// </summary>
        public ApiResult SetLicenseKey(string activationKey, string email)
        {
            // A null or empty argument is rejected before any contact with the service, and the
            // values passed are recorded in LastErrorDetails.
            if (string.IsNullOrEmpty(activationKey) || string.IsNullOrEmpty(email))
                return MkRetCode(ApiResult.WrongParameter, activationKey + "|" + email);
            ApiResult recvCode = ServiceCommand(Enums.SvCmd.RaSetLicenseKey, 
                activationKey + "|" + email);
            if (recvCode == ApiResult.Success)
            {
                // citeste info local
                try
                {
                    // Runs only after the service has accepted the key, so this process reloads
                    // the license file once it has changed.
                    LicensingManager.ReadLicenseInfoFile();
                }
                catch (Exception e)
                {
                    MyLogManager.MyLoggers.AvLog2Error("SetLicenseKey()", e);
                }                
            }
            return recvCode;
        }
        /// <summary>
        /// Follows the same pattern as SetLicenseKey: the service command first, then a local
        /// reload that is only logged if it fails.
        /// </summary>
        public ApiResult RevokeLicenseKey()
        {
            ApiResult recvCode = ServiceCommand(Enums.SvCmd.RaRevokeLicenseKey);
            if (recvCode == ApiResult.Success)
            {
                // citeste info local
                try
                {
                    LicensingManager.ReadLicenseInfoFile();
                }
                catch (Exception e)
                {
                    MyLogManager.MyLoggers.AvLog2Error("RevokeLicenseKey()", e);
                }
            }
            return recvCode;
        }
        public ApiResult EnableRealTimeProtection(bool enabled)
        {
            // Uses Util.BoolStr with the string overload, not the bool overload above.
            return ServiceCommand(Enums.SvCmd.OnAccessSvc, Util.BoolStr(enabled));
        }
        public ApiResult StartScan(ScanType scanType, ActionOnDetection action, string customScanPath)
        {
            // Sends the enums as integers with the path: scan type 1, action 2 and path D:\x give
            // "1|2|D:\x". A null path formats as an empty third field.
            return ServiceCommand(Enums.SvCmd.RaStartScan, string.Format("{0}|{1}|{2}", 
                (int)scanType, (int)action, customScanPath
                ));
        }
        public ApiResult StartUpdate()
        {
            return ServiceCommand(Enums.SvCmd.SilentUpdate);
        }
        public ApiResult GetConfiguration(out LandeFenConfiguration cfg)
        {
            // all the following hust to avoid the case of not passing data correctly while calling constructor
            try
            {
                // The reply fields must be read in exactly the order the service writes them. One
                // field read out of order shifts every field after it.
                cfg = new LandeFenConfiguration();
                string str;
                ApiResult recvCode = ServiceCommand(Enums.SvCmd.GetConfig, out str);
                if (recvCode != ApiResult.Success)
                {
                    // The out value is set to null on failure, so a caller never receives a
                    // half-filled configuration.
                    cfg = null;
                    return recvCode;
                }
                // Offset 2 skips the "00" result code that ServiceCommand leaves at the front of
                // the reply.
                TxtDeserializer d = new TxtDeserializer(str, 2);
                cfg.ScheduledUpdateInterval = d.GetNextInt();
                cfg.ScheduledScanParameters.IntervalType = d.GetNextEnum<ScheduledScanParams.ScanIntervalType>();
                cfg.ScheduledScanParameters.DayOfTheWeek = d.GetNextInt();
                cfg.ScheduledScanParameters.DayOfTheMonth = d.GetNextInt();
                cfg.ScheduledScanParameters.Hour = d.GetNextInt();
                cfg.ScheduledScanParameters.Minute = d.GetNextInt();
                cfg.ScheduledScanParameters.ScanType = d.GetNextEnum<ScanType>();
                cfg.ScheduledScanParameters.CustomPath = d.GetNextString();
                // Splitting on '|' turns "a|b" into ["a","b"]. An empty field gives a list with
                // one empty string, not an empty list.
                cfg.ExcludedPathsFromScan = new List<string>(d.GetNextString().Split('|'));
                cfg.ExcludedFileExtensions = new List<string>(d.GetNextString().Split('|'));
                cfg.ExcludedProcesses = new List<string>(d.GetNextString().Split('|'));
                return ApiResult.Success;
            }
            catch (Exception e)
            {
                // Any parsing failure, such as a missing or malformed field, becomes InternalError
                // with the exception message as details.
                cfg = null;
                return MkRetCode(ApiResult.InternalError, Enums.SvInternalRetCode.errGettingCfg, e.Message);
            }
        }
        public ApiResult SetConfiguration(LandeFenConfiguration configuration)
        {
            if (configuration == null)
                return ApiResult.WrongParameter;
            try
            {
                // The send order here differs from the reply order that GetConfiguration reads.
                // Each order must be kept in step with the service separately.
                TxtSerializer d = new TxtSerializer();
                // A null exclusion list makes string.Join throw, which the catch below turns into
                // InternalError.
                d.Add(string.Join("|", configuration.ExcludedFileExtensions));
                d.Add(string.Join("|", configuration.ExcludedPathsFromScan));
                d.Add(string.Join("|", configuration.ExcludedProcesses));
                d.Add(configuration.ScheduledScanParameters.CustomPath);
                // Only one day value is sent: DayOfTheMonth when IntervalType is Month, and
                // DayOfTheWeek for any other interval.
                d.Add(configuration.ScheduledScanParameters.IntervalType == ScheduledScanParams.ScanIntervalType.Month 
                    ? configuration.ScheduledScanParameters.DayOfTheMonth : configuration.ScheduledScanParameters.DayOfTheWeek);
                d.Add(configuration.ScheduledScanParameters.Hour);
                d.Add(configuration.ScheduledScanParameters.IntervalType);
                d.Add(configuration.ScheduledScanParameters.Minute);
                d.Add(configuration.ScheduledScanParameters.ScanType);
                d.Add(configuration.ScheduledUpdateInterval);
                return ServiceCommand(Enums.SvCmd.RaSetConfig, d.ToString());
            }
            catch (Exception e)
            {
                return MkRetCode(ApiResult.InternalError, Enums.SvInternalRetCode.errGettingCfg, e.Message);
            }
        }
        public ApiResult GetReportFiles(ScanType scanType, out List<LogFile> reportFiles)
        {
            try
            {
                string str;
                // The scan type is sent as its integer value.
                ApiResult recvCode = ServiceCommand(Enums.SvCmd.RaGetReportFiles, ((int)scanType).ToString(),
                    out str);
                if (recvCode != ApiResult.Success)
                {
                    reportFiles = null;
                    return recvCode;
                }
                TxtDeserializer d = new TxtDeserializer(str, 2);
                // The reply is a count followed by that many strings, each of which is wrapped in
                // a LogFile. A negative count makes the List constructor throw, which is caught
                // below.
                int count = d.GetNextInt();
                reportFiles = new List<LogFile>(count);
                for (int i = 0; i < count; i++)
                    reportFiles.Add(new LogFile(d.GetNextString()));
                return ApiResult.Success;
            }
            catch (Exception e)
            {
                reportFiles = null;
                return MkRetCode(ApiResult.InternalError, Enums.SvInternalRetCode.errGettingCfg, e.Message);
            }
        }
        public ApiResult GetHealthStatus(out HealthStatus healthStatus)
        {            
            // all the following just to avoid the case of not passing data correctly while calling constructor
            try
            {
                string str;
                ApiResult recvCode = ServiceCommand(Enums.SvCmd.GetHealthStatus, out str);
                if (recvCode != ApiResult.Success)
                {
                    healthStatus = null;
                    return recvCode;
                }
                // - license type
                TxtDeserializer d = new TxtDeserializer(str, 2);
                // Object initializers run in the order written, so the property order here is also
                // the order in which the fields are read from the reply.
                healthStatus = new HealthStatus()
                {
                    ActivationType = d.GetNextEnum<ActivationType>(),
                    IsDefinitionUptoDate = d.GetNextBool(),
                    VirusDefinitionFileVersion = d.GetNextString(),
                    EngineVersion = d.GetNextString(),
                    LicenseExpirationDate = d.GetNextDate(),
                    ProductVersion = d.GetNextString(),
                };
                // - viruses detection list
                int numOfItems = d.GetNextInt();
                // Each detection takes eight fields, so a count of 2 reads 16 fields before the
                // running-action fields. A count of 0 gives an empty list.
                List<DetectionDetails> lst = new List<DetectionDetails>(numOfItems);
                for (int i = 0; i < numOfItems; i++)
                    lst.Add(new DetectionDetails()
                    {
                        DetectionTime = d.GetNextDate(),
                        ProcessName = d.GetNextString(),
                        ThreatAction = d.GetNextEnum<ThreatAction>(),
                        ThreatCategory = d.GetNextEnum<ThreatCategory>(),
                        ThreatCategoryString = d.GetNextString(),
                        ThreatName = d.GetNextString(),
                        ThreatSeverity = d.GetNextEnum<ThreatSeverity>(),
                        ThreatType = d.GetNextEnum<ThreatType>(),
                    });
                healthStatus.DetectionDetailsList = lst;
                // - running actions
                healthStatus.CurrentlyRunningAction = new CurrentlyRunningActionType();
                // After the detections come the running action, its initiator and its data, then
                // the real-time flag and the activation ID.
                healthStatus.CurrentlyRunningAction.Action = d.GetNextEnum<CurrentlyRunningActionType.RunningActionType>();
                healthStatus.CurrentlyRunningAction.ActionInitiator = d.GetNextEnum<CurrentlyRunningActionType.RunningActionInitiatorType>();
                healthStatus.CurrentlyRunningAction.ActionData = d.GetNextString();
                // - r-t protection
                healthStatus.IsRealTimeProtectionEnabled = d.GetNextBool();
                healthStatus.ActivationID = d.GetNextString();
                return ApiResult.Success;
            }
            catch (Exception e)
            {
                healthStatus = null;
                return MkRetCode(ApiResult.InternalError, Enums.SvInternalRetCode.errGettingCfg, e.Message);
            }
        }
        // exceptions possible here!
        private Statistics StrToStatistics(string str)
        {
            // Needs exactly 11 ';'-separated integers, or the method returns null. "1;2;...;11"
            // maps in order, from OaDetectedItems = 1 to ProductUpdatesCount = 11.
            List<int> values = Util.StringToIntList(str, ';');
            if (values.Count != 11)
                return null;
            Statistics stats = new Statistics();
            stats.OaDetectedItems = values[0];
            stats.OaDetectedFiles = values[1];
            stats.OaUnsolvedFiles = values[2];
            stats.OdDetectedItems = values[3];
            stats.OdDetectedFiles = values[4];
            stats.OdUnsolvedFiles = values[5];
            stats.ScanErrors = values[6];
            stats.FunctionalErrors = values[7];
            stats.OdScansCount = values[8];
            stats.EngineUpdatesCount = values[9];
            stats.ProductUpdatesCount = values[10];
            return stats;
        }
        public ApiResult GetStatistics(out Statistics stats)
        {
            stats = null;
            try
            {
                string str;
                ApiResult recvCode = ServiceCommand(Enums.SvCmd.RaGetStatistics, out str);
                if (recvCode != ApiResult.Success)
                    return recvCode;
                TxtDeserializer d = new TxtDeserializer(str, 2);
                // The whole ';'-separated statistics list arrives as a single field after the
                // result code.
                string statsStr = d.GetNextString();
                stats = StrToStatistics(statsStr);
                // A wrong number of values gives InternalError, and the raw statistics string is
                // kept in the details.
                if (stats == null)
                    return MkRetCode(ApiResult.InternalError, Enums.SvInternalRetCode.errAvStats_2, statsStr);
                return ApiResult.Success;
            }
            catch (Exception e)
            {
                stats = null;
                return MkRetCode(ApiResult.InternalError, Enums.SvInternalRetCode.errGettingCfg, e.Message);
            }
        }
        public ApiResult ResetStatistics()
        {
            try
            {
                // The catch turns any exception thrown while sending into InternalError.
                return ServiceCommand(Enums.SvCmd.RaResetStatistics);
            }
            catch (Exception e)
            {
                return MkRetCode(ApiResult.InternalError, Enums.SvInternalRetCode.errGettingCfg, e.Message);
            }
        }
        public ApiResult GetStatisticsHistory(DateTime startingDate, 
            out StatisticsHistoryItem[] statsHistory)
        {
            statsHistory = null;
            try
            {
                string str;
                // The starting date is sent in the text form produced by
                // Util.SafeConvertDatetimeToString2.
                ApiResult recvCode = ServiceCommand(Enums.SvCmd.RaGetStatisticsHistory, 
                    Util.SafeConvertDatetimeToString2(startingDate), out str);
                if (recvCode != ApiResult.Success)
                    return recvCode;
                TxtDeserializer d = new TxtDeserializer(str, 2);
                uint numOfItems = d.GetNextUInt32();
                // A count of zero returns Success while statsHistory is still null, not an empty
                // array.
                if (numOfItems == 0)
                    return ApiResult.Success;
                StatisticsHistoryItem[] items = new StatisticsHistoryItem[numOfItems];
                for (uint i = 0; i < numOfItems; i++)
                {
                    string entry = d.GetNextString();
                    // A null entry yields null here and fails the test. Entries of 12 characters
                    // or fewer also fail it, and both leave their array slot null.
                    if (entry?.Length > 12)
                    {
                        StatisticsHistoryItem item = new StatisticsHistoryItem();
                        // The whole entry is passed to the timestamp converter, and the text from
                        // index 12 on is parsed as statistics. Stats is null when that text does
                        // not hold 11 values.
                        item.Timestamp = Util.SafeConvertStringToDatetime2(entry);
                        item.Stats = StrToStatistics(entry.Substring(12));
                        items[i] = item;
                    }
                }
                statsHistory = items; 
                return ApiResult.Success;
            }
            catch (Exception e)
            {
                return MkRetCode(ApiResult.InternalError, Enums.SvInternalRetCode.errGettingCfg, e.Message);
            }
        }
        public ApiResult GetQuarantineInfos(out List<QuarantineFile> quarantineInfos)
        {
            try
            {
                string str;
                ApiResult recvCode = ServiceCommand(Enums.SvCmd.GetQuarantinedFileList, out str);
                if (recvCode != ApiResult.Success)
                {
                    quarantineInfos = null;
                    return recvCode;
                }
                TxtDeserializer d = new TxtDeserializer(str, 2);
                // Each item is read as: id, file name, directory, malware count, and a name, info
                // and type for each malware, then the timestamp and the quarantine file name.
                int count = d.GetNextInt();
                quarantineInfos = new List<QuarantineFile>(count);
                for (int i = 0; i < count; i++)
                {
                    // id
                    int quarantineFileId = d.GetNextInt();
                    // orig file + path
                    string originalFile = d.GetNextString();
                    // Joins the directory and the file with a backslash: "C:\data" and "a.exe"
                    // give "C:\data\a.exe".
                    string originalPath = d.GetNextString() + "\\" + originalFile;
                    int numOfViruses = d.GetNextInt();
                    List<QuarantineFile.MalwareDetails> virDetails = new List<QuarantineFile.MalwareDetails>(numOfViruses);
                    for (int j = 0; j < numOfViruses; j++)
                    {
                        string name = d.GetNextString();
                        string info = d.GetNextString();
                        string type = d.GetNextString();
                        virDetails.Add(new QuarantineFile.MalwareDetails(name, info, type));
                    }
                    
                    // the time of quarantine (date and time) + the quarantine file name
                    string timestamp = d.GetNextString(), quarantineFileName = d.GetNextString();

                    quarantineInfos.Add(
                        new QuarantineFile(
                            quarantineFileId,
                            originalFile,
                            originalPath,
                            timestamp,
                            virDetails)
                        );
                }
                return ApiResult.Success;
            }
            catch (Exception e)
            {
                quarantineInfos = null;
                return MkRetCode(ApiResult.InternalError, Enums.SvInternalRetCode.errGettingCfg, e.Message);
            }
        }
        public ApiResult ReleaseFilesFromQuarantine(List<int> quarantineFileIDs)
        {
            // A null or empty list is rejected before contacting the service.
            if (quarantineFileIDs == null || quarantineFileIDs.Count == 0)
                return ApiResult.WrongParameter;
            // Example: the IDs [3, 7] are sent as "3|7".
            string str = string.Join("|", quarantineFileIDs);
            return ServiceCommand(Enums.SvCmd.RaRestoreQuarantinedItemsById, str);
        }
        public ApiResult DeleteFilesInQuarantine(List<int> quarantineFileIDs)
        {
            if (quarantineFileIDs == null || quarantineFileIDs.Count == 0)
                return ApiResult.WrongParameter;
            // Uses the same '|'-joined ID format as ReleaseFilesFromQuarantine, sent with
            // RaDeleteQuarantinedItemsById2.
            string str = string.Join("|", quarantineFileIDs);
            return ServiceCommand(Enums.SvCmd.RaDeleteQuarantinedItemsById2, str);
        }
        /// <summary>
        /// Set by MkRetCode and cleared when ServiceCommand starts, so read it right after a call
        /// returns. It is null until the first call that sets it.
        /// </summary>
        public string LastErrorDetails { get; private set; }
    }
}
