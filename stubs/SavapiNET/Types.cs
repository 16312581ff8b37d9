// Stand-in for the scan-engine SDK (Avira.SavapiNET): the data, event-argument, settings and enum types the service uses.
using System;
using System.IO;

namespace Avira.SavapiNET
{
    public class FileDetails
    {
        public string Name;
        /// <summary>0 for a file on disk; deeper levels would be items inside archives (not unpacked here).</summary>
        public uint Level;
        public FileType Type;
    }

    public class MalwareInfo
    {
        public string Name, Type, Message;
    }

    public class PreScanData { public FileDetails FileDetails; }
    public class FileStatusData { public FileDetails FileDetails; public ScanStatus ScanAnswer; public MalwareInfo MalwareInfo; }
    public class OpenArchiveData { public FileDetails FileDetails; }
    public class ErrorData { public FileDetails FileDetails; public ErrorCategory Category; public int Code; }

    public class PreScanEventArgs : EventArgs
    {
        public PreScanData PreScanData;
        /// <summary>Set by the handler to skip the file.</summary>
        public bool Cancel;
    }

    public class FileStatusEventArgs : EventArgs { public FileStatusData FileStatusData; }
    public class OpenArchiveEventArgs : EventArgs { public OpenArchiveData OpenArchiveData; }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorData ErrorData;
        /// <summary>"FileOpen" or "FileRead".</summary>
        public string ErrorCode;
        public Exception Exception;
    }

    public class OnAccessFileResultEventArgs : EventArgs
    {
        /// <summary>The verdict the handler sets; carried out after the handler returns.</summary>
        public OnAccessScanAction OnAccessScanAction;
    }

    public class OnAccessInstanceEventArgs : EventArgs { public Scanner scanner; }
    public class LoggerMessageEventArgs : EventArgs { public string LogMessage; }
    public class UpdateFinishedEventArgs : EventArgs { public Status UpdateResult; }

    public class EngineReloadedEventArgs : EventArgs
    {
        private readonly Version vdfVersion;
        private readonly string folder;

        internal EngineReloadedEventArgs(Version vdfVersion, string folder)
        {
            this.vdfVersion = vdfVersion;
            this.folder = folder;
        }

        public override string ToString()
        {
            return $"Engine reloaded: definitions {vdfVersion} from '{folder}'";
        }
    }

    /// <summary>Only ScanAtFileChanges is applied (see Savapi.cs); the rest is kept as set.</summary>
    public class OnAccessSettings
    {
        public bool ScanAtFileChanges, ScanNetworkDrives;
        public int ScanTimeout;
        public string ExceptedProcesses, ExceptedFiles, ExtensionsList;
    }

    public class SavapiGlobalInitProperties
    {
        public uint ProductId;
        public string EngineDirectoryPath, VdfsDirectoryPath;
    }

    // Cloud lookup types: nothing here produces them (no cloud); present for the service's cloud callback.
    public class ScannedFileStream
    {
        private readonly Stream stream;

        internal ScannedFileStream(Stream stream)
        {
            this.stream = stream;
        }

        public long Position { get => stream.Position; set => stream.Position = value; }
        public long Size => stream.Length;

        public ulong Read(byte[] buffer, ulong count)
        {
            return (ulong)stream.Read(buffer, 0, (int)Math.Min(count, (ulong)buffer.Length));
        }
    }

    public struct ApcReportData
    {
        public int StoreCache, Ttl;
        public ApcScanAnswer ScanAnswer;
        public MalwareInfo MalwareInfo;
    }

    public struct ApcScanData
    {
        internal ScannedFileStream Stream;
        internal ApcReportData Report;

        public ScannedFileStream GetScannedFileStream() => Stream;
        public void SetReportInfo(ref ApcReportData reportData) { Report = reportData; }
    }

    public enum ApcScanResult { APC_SCAN_RESULT_PROCEED, APC_SCAN_RESULT_REPLACE }
    public enum ApcScanAnswer { APC_SCAN_ANSWER_CLEAN, APC_SCAN_ANSWER_INFECTED }
    public enum Status { OK = 0, STATUS_SUCCESS = OK, AvNoModulesUpdate, InternalError, UserAbortError }
    public enum ScanStatus
    {
        SCAN_ST_OK, SCAN_ST_MALWARE_FOUND, SCAN_ST_WARNING, SCAN_ST_PENDING, SCAN_ST_DONE,
        Infected = SCAN_ST_MALWARE_FOUND, Suspicuous = SCAN_ST_WARNING
    }
    public enum FileType { SCAN_TYPE_FILE, SCAN_TYPE_ARCHIVE, SCAN_TYPE_ARCHIVE_INCLUDED_FILE, SCAN_TYPE_EML_ATTACHMENT }
    public enum DetectionCategory { SCAN_CATEGORY_ADSPY, SCAN_CATEGORY_APPL }
    public enum HeuristicDetectionLevels { SCAN_HEUR_MEDIUM, High }
    public enum ErrorCategory { SCAN_ERR_FILE_OPEN, SCAN_ERR_FILE_READ }
    public enum OnAccessScanAction { None, Allow, Deny, Delete }
    public enum LoggingLevel { ERROR, INFO, DEBUG }
    public enum ProtectionCloud { OFFLINE, ONLINE }
    public enum EngineReloadHandling { SWITCH_PTR }
}
