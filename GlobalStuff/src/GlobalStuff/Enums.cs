namespace GlobalStuff
{
    /// <summary>
    /// Enums shared by every part. All are int-based (TxtSerializer.Add unboxes to int); the ones
    /// sent through Util.Enum2Hex (SvCmd, ServiceState, SavapiState, SvInternalRetCode) stay within
    /// 0..255. Wire orders must match on both ends; ConfigKeys names are the stored config keys.
    /// </summary>
    public static class Enums
    {
        /// <summary>
        /// Command / message type: the first two hex digits of every TCP message.
        /// </summary>
        public enum SvCmd
        {
            SavapiStatus,
            QuickScan,
            FullScan,
            CustomScan,
            Rescan,
            ScanClean,
            ScanDetection,
            ScanStatistics,
            ScanStage_ScanFinished,
            ScanStage_ActionOnDetectionStarted,
            ScanStage_ActionOnDetectionStatistics,
            ScanStage_ActionOnDetectionFinished,
            ScanStage_TransferScanResults,
            ScanStage_TransferScanResultsFinished,
            Error,
            ScanCantOpenFile,
            SavapiErrorNoBlocking,
            CancelReqest,
            CancelConfirmation,
            NothingToCancel,
            StopScan,
            DoNotExpectMore,
            ExecuteUpdate,
            ExecuteUpdateStatus,
            SilentUpdate,
            SavapiApiToogle,
            SavapiOnAccessToogle,
            SavapiApiAnswer,
            SavapiApiReload,
            OnAccessSvc,
            RaGetOnAccessActualStatus,
            GetOverviewWindowParams,
            GetUpdateWindowParams,
            GetAboutWindowParams,
            GetScanWindowParams,
            GetConfigWindowParams,
            GetRealtimeViewSettings,
            GetTrayBaloonMessageToBeDisplayed,
            GetConfigValue,
            SetConfigValue,
            GetConfigValues,
            DeleteItemsFromOS,
            SetLicenseInfo,
            RaSetLicenseKey,
            RaRevokeLicenseKey,
            GetQuarantinedFileList,
            RestoreQuarantinedFiles,
            DeleteQuarantinedFiles,
            RaRestoreQuarantinedItemsById,
            RaDeleteQuarantinedItemsById2,
            RaSetConfig,
            GetConfig,
            GetHealthStatus,
            RaStartScan,
            RaGetReportFiles,
            RaGetStatistics,
            RaResetStatistics,
            RaGetStatisticsHistory,
            TrackTelemetryEvent
        }

        /// <summary>
        /// The member name is the key stored in the config file (key.ToString()).
        /// </summary>
        public enum ConfigKeys
        {
            ODActionOnDetection,
            OdScanInsideCompressedFiles,
            OdScanMimAttachSeparately,
            AutomaticScanIntervalType,
            AutomaticScanDayInWeek,
            AutomaticScanDayInMonth,
            AutomaticScanHour,
            AutomaticScanMinutes,
            AutomaticScanType,
            AutomaticScanCustomPath,
            OdFileProtectionDriver,
            security__is_savapi_header_heuristics,
            OdAdware,
            OdPua,
            UpdateScheduled,
            UpdateUpdate,
            EnableLogging,
            LogOperationStateToCloud,
            UpdateWhitelist,
            FoldersExcludedFromScan,
            ExcludedExtensions,
            ExcludedProcessesList,
            OAAutomaticAction,
            OAExtensions,
            UpdateIntervalHour,
            LastUpdate,
            LastScanTime,
            Spv,
            Eng,
            Vdf,
            LOG_LEVEL,
            LastLicenseVerification,
            UpdateIdxUrl,
            ForceUpgradeTest
        }

        /// <summary>
        /// Sent as two hex digits and read back as a number, so every value stays below 10.
        /// </summary>
        public enum ServiceState
        {
            SERVICE_STATE_PENDING,
            SERVICE_STATE_UNKNOWN,
            SERVICE_STATE_RUNNING,
            SERVICE_STATE_SHUTTING_DOWN,
            UpdateInProgress,
            SavapiFree,
            ChallengeMismatch,
            Error
        }

        public enum SavapiState
        {
            SAVAPI_OK,
            SAVAPI_ERROR,
            SAVAPI_BUSY,
            SAVAPI_ON,
            SAVAPI_OFF,
            ToogleSkippedSameState
        }

        /// <summary>
        /// Same values as ICoreAntiVirusGw.ScanType (QuickScan, FullScan, CustomScan).
        /// </summary>
        public enum ScanType
        {
            Quick = 0,
            Full = 1,
            Custom = 2
        }

        /// <summary>
        /// Index of the GUI ComboBox and ScheduledScanParams.ScanIntervalType (Day, Week, Month).
        /// </summary>
        public enum ScheduledScanIntervalType
        {
            None = 0,
            Weekly = 1,
            Monthly = 2
        }

        public enum ODActionOnDetection
        {
            ProvideFeedback,
            Quarantine,
            Delete,
            Rename,
            ScanEvenInArchives
        }

        /// <summary>
        /// Declaration order = ICoreAntiVirusGw.ActionOnDetection; Undefined must stay last.
        /// </summary>
        public enum OAActionOnDetection
        {
            Ignore = 0,
            MoveToQuarantine = 1,
            DenyAccess = 2,
            DeleteFile = 3,
            RenameFile = 4,
            Undefined = 5
        }

        public enum OAExtensions
        {
            AllFiles,
            Smart
        }

        public enum OALogType
        {
            GenericLogMsg,
            DetectionEvent,
            ErrorEvent,
            BadLogEvent
        }

        /// <summary>
        /// Same values as CurrentlyRunningActionType.RunningActionType.
        /// </summary>
        public enum SavapiAction
        {
            None = 0,
            UpUpdate = 1,
            QuickScan = 2,
            FullScan = 3,
            CustomScan = 4,
            Rescan = 5
        }

        /// <summary>
        /// Same values as CurrentlyRunningActionType.RunningActionInitiatorType; the names are also
        /// written into the scan logs and matched as text by the GUI.
        /// </summary>
        public enum SavapiActionInitiator
        {
            None = 0,
            Scheduler = 1,
            Gui = 2,
            RemoteAdmin = 3
        }

        public enum SavapiActionCategory
        {
            Scan,
            User
        }

        public enum SvInternalRetCode
        {
            errInStaticServCmdFunc,
            serviceCmdDataIsNull,
            serviceCmdDataTypeIsNotString,
            serviceCmdErrConvDataToString,
            serviceCmdRetCodeLenBad,
            serviceCmdRetCodeFailInParse,
            serviceCmdRetCodeInvalid,
            errGettingCfg,
            errAvStats_2,
            OnAccess_Shutting_down,
            OnAccess_Could_not_disable,
            SqlQuery_Execute_Error,
            AnalyticsTrackEvent_Empty,
            AnalyticsTrackEvent_InvalidParam
        }

        public enum LandeFenProcessType
        {
            Other,
            Service,
            Gateway
        }

        public enum ResultCode
        {
            Success,
            Refused,
            NotActivated,
            Unreachable
        }
    }
}
