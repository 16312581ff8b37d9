using System;
using System.Collections.Generic;

using ICoreAntiVirusGw.Entities;

namespace ICoreAntiVirusGw
{
    /// <summary>
    /// Success is 0 and the rest count up implicitly, so inserting a member renumbers every later
    /// code.
    /// </summary>
    public enum ApiResult
    {
        Success = 0,
        Error,
        NotImplemented,
        ProtocolError,
        InternalError,
        ConnectionError,
        MemoryAllocationError,
        MemoryDeallocationError,
        WrongParameter,
        ScanInProgress,
        UpdateInProgress,
        FeatureNotEnabled,

        /// <summary>
        /// Holds the number of real codes, 12 here, because it comes last; keep it last when adding
        /// members.
        /// </summary>
        ApiResult__Enum_Item_Count
    }

    /// <summary>
    /// Ignore is 0, so an unset action means no action is taken on detection.
    /// </summary>
    public enum ActionOnDetection
    {
        Ignore = 0,
        MoveToQuarantine,
        DenyAccess,
        Delete,
        Rename
    }

    /// <summary>
    /// OnAccess is a scan type too, so report queries can cover real-time detections as well as
    /// manual scans.
    /// </summary>
    public enum ScanType
    {
        QuickScan = 0,
        FullScan,
        CustomScan,
        OnAccess
    }

    /// <summary>
    /// Scans is 0 and Alerts is 1, with no other kinds of log.
    /// </summary>
    public enum LogType
    {
        Scans = 0,
        Alerts
    }

    /// <summary>
    /// Every call returns an ApiResult instead of throwing; on failure, LastErrorDetails holds
    /// readable text.
    /// </summary>
    public interface ICoreAntiVirusGateway
    {
        /// <summary>
        /// Takes the key together with an email address; the result says whether activation
        /// succeeded.
        /// </summary>
        ApiResult SetLicenseKey(string activationKey, string email);

        /// <summary>
        /// Revoke the current license key.
        /// </summary>
        ApiResult RevokeLicenseKey();

        /// <summary>
        /// Enables or disables real-time protection
        /// </summary>
        /// <param name="enabled">if this param is true then the real-time protection is on else it's off</param>
        /// <returns>SUCCESS if successful or ERROR if there is any error</returns>
        ApiResult EnableRealTimeProtection(Boolean enabled);

        /// <summary>
        /// Starts the scan
        /// </summary>
        /// <param name="scanType">Scan type e.g. QUICK_SCAN, FULL_SCAN etc</param>
        /// <param name="action">action to be taken after scanning file</param>
        /// <param name="customScanPath">give location of the file if scanType is CustomScan</param>
        /// <returns>SUCCESS if successful or ERROR if there is any error</returns>
        ApiResult StartScan(ScanType scanType, ActionOnDetection action, string customScanPath);

        /// <summary>
        /// Starts update
        /// </summary>
        /// <returns>SUCCESS if successful or ERROR if there is any error</returns>

        ApiResult StartUpdate();

        /// <summary>
        /// Gets the Configuration of AntiVirus
        /// </summary>
        /// <param name="configuration">Configuration data of the AntiVirus</param>
        /// <returns>SUCCESS if successful or ERROR if there is any error</returns>
        ApiResult GetConfiguration(out LandeFenConfiguration configuration);

        /// <summary>
        /// Sets the Configuration of the AntiVirus
        /// </summary>
        /// <param name="configuration">configuration of the AntiVirus</param>
        /// <returns>SUCCESS if successful or ERROR if there is any error</returns>
        ApiResult SetConfiguration(LandeFenConfiguration configuration);

        /// <summary>
        /// Gets the Report Files
        /// </summary>
        /// <param name="scanType">Scan type e.g. QUICK_SCAN, FULL_SCAN etc</param>
        /// <param name="reportFiles">List of LogFile</param>
        /// <returns>SUCCESS if successful or ERROR if there is any error</returns>
        ApiResult GetReportFiles(ScanType scanType, out List<LogFile> reportFiles);

        /// <summary>
        /// Gets the Current Health Status
        /// Last Update, Last Scan, Last Detection are not available in Antivirus
        /// </summary>
        /// <param name="healthStatus">Current Health Status(Definitions Status, Antivirus Status, etc)</param>
        /// <returns>SUCCESS if successful or ERROR if there is any error</returns>
        ApiResult GetHealthStatus(out HealthStatus healthStatus);

        /// <summary>
        /// Gets the Current Statistics
        /// </summary>
        /// <param name="stats">Statistics</param>
        /// <returns>SUCCESS if successful or ERROR if there is any error</returns>
        ApiResult GetStatistics(out Statistics stats);

        /// <summary>
        /// Resets the Current Statistics
        /// </summary>
        /// <returns>SUCCESS if successful or ERROR if there is any error</returns>
        ApiResult ResetStatistics();

        /// <summary>
        /// Gets the Statistics History
        /// </summary>
        /// <param name="startingDate">Start Date of the Statistics required</param>
        /// <param name="statsHistory">Statistics</param>
        /// <returns>SUCCESS if successful or ERROR if there is any error</returns>
        ApiResult GetStatisticsHistory(DateTime startingDate, out StatisticsHistoryItem[] statsHistory);

        /// <summary>
        /// It returns the entire quarantine list that the landeFen has so far
        /// </summary>
        /// <param name="quarantineInfos">list of quarantine infos</param>
        /// <returns>SUCCESS if successful or ERROR if there is any error</returns>
        ApiResult GetQuarantineInfos(out List<QuarantineFile> quarantineInfos);

        /// <summary>
        /// release quarantined files with given ids from quarantine zone
        /// </summary>
        /// <param name="quarantineFileIDs">list of quarantine file ids</param>
        /// <returns>SUCCESS if successful or ERROR if there is any error</returns>
        ApiResult ReleaseFilesFromQuarantine(List<int> quarantineFileIDs);

        /// <summary>
        /// delete files of the given ids from quarantine
        /// </summary>
        /// <param name="quarantineFileIDs">list of quarantine file ids</param>
        /// <returns>SUCCESS if successful or ERROR if there is any error</returns>
        ApiResult DeleteFilesInQuarantine(List<int> quarantineFileIDs);

        /// <summary>
        /// Gets the LastError (mostly GUI required) for initialized AntiVirus.
        /// This is to get detail of the error in human readable format.
        /// </summary>
        string LastErrorDetails { get; }
    }
}
