// Stand-in for the scan-engine SDK (Avira.SavapiNET): the scanner, its options and the signature definitions it
// matches (file format: see Savapi.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Avira.SavapiNET
{
    public class Scanner : IDisposable
    {
        public Options Options { get; } = new Options();
        public ScannerUserData userData = new ScannerUserData();

        public event EventHandler<PreScanEventArgs> OnPreScan;
        public event EventHandler<FileStatusEventArgs> OnReportFileStatus;
        public event EventHandler<ErrorEventArgs> OnReportError;
        /// <summary>Never raised: archives are not unpacked here.</summary>
        public event EventHandler<OpenArchiveEventArgs> OnArchiveOpen;
        public event EventHandler<OnAccessFileResultEventArgs> OnAccessFileResult;

        private int scanning;
        private bool disposed;

        /// <summary>
        /// Scans one file synchronously: OnPreScan, OnReportFileStatus(SCAN_ST_MALWARE_FOUND) per matching signature,
        /// OnReportFileStatus(SCAN_ST_DONE); or OnReportError alone for a file that cannot be opened.
        /// </summary>
        public Status ScanFile(string path)
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(Scanner));
            Interlocked.Increment(ref scanning);
            try
            {
                return Scan(path);
            }
            finally
            {
                Interlocked.Decrement(ref scanning);
            }
        }

        public bool IsScanning()
        {
            return scanning > 0;
        }

        public void Dispose()
        {
            disposed = true;
        }

        /// <summary>
        /// On-access: scans, asks OnAccessFileResult for the verdict and carries it out (Delete deletes the file; Deny,
        /// Allow and None leave it where it is, Deny for the service to move).
        /// </summary>
        internal void ScanOnAccess(string path)
        {
            if (disposed || ScanFile(path) != Status.OK)
                return;
            var result = new OnAccessFileResultEventArgs { OnAccessScanAction = OnAccessScanAction.None };
            OnAccessFileResult?.Invoke(this, result);
            if (result.OnAccessScanAction == OnAccessScanAction.Delete)
            {
                try
                {
                    File.Delete(Savapi.FixPath(path));
                    Savapi.Log(LoggingLevel.INFO, $"On-access deleted '{path}'");
                }
                catch (Exception ex)
                {
                    Savapi.Log(LoggingLevel.ERROR, $"On-access could not delete '{path}': {ex.Message}");
                }
            }
        }

        private Status Scan(string path)
        {
            Definitions vdf = Savapi.Vdf ?? throw new InvalidOperationException("The engine is not initialized");
            var details = new FileDetails { Name = path, Level = 0, Type = FileType.SCAN_TYPE_FILE };
            FileStream stream = null;
            long length;
            try
            {
                // The length bounds the read: devices and /proc entries report 0 and are not opened.
                length = new FileInfo(Savapi.FixPath(path)).Length;
                if (length > 0)
                    stream = new FileStream(Savapi.FixPath(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            }
            catch (Exception ex)
            {
                return ReportError(details, "FileOpen", ErrorCategory.SCAN_ERR_FILE_OPEN, ex);
            }
            using (stream)
            {
                var preScan = new PreScanEventArgs { PreScanData = new PreScanData { FileDetails = details } };
                OnPreScan?.Invoke(this, preScan);
                if (preScan.Cancel)
                    return Status.UserAbortError;
                List<Signature> found;
                try
                {
                    found = stream == null ? new List<Signature>() : vdf.Find(stream, length, Options);
                }
                catch (Exception ex)
                {
                    return ReportError(details, "FileRead", ErrorCategory.SCAN_ERR_FILE_READ, ex);
                }
                foreach (Signature signature in found)
                    ReportStatus(details, ScanStatus.SCAN_ST_MALWARE_FOUND, new MalwareInfo { Name = signature.Name, Type = signature.Type, Message = $"Contains a recognition pattern of the {signature.Type} {signature.Name}" });
                ReportStatus(details, ScanStatus.SCAN_ST_DONE, new MalwareInfo());
            }
            return Status.OK;
        }

        private void ReportStatus(FileDetails details, ScanStatus answer, MalwareInfo malwareInfo)
        {
            OnReportFileStatus?.Invoke(this, new FileStatusEventArgs { FileStatusData = new FileStatusData { FileDetails = details, ScanAnswer = answer, MalwareInfo = malwareInfo } });
        }

        private Status ReportError(FileDetails details, string errorCode, ErrorCategory category, Exception ex)
        {
            OnReportError?.Invoke(this, new ErrorEventArgs { ErrorCode = errorCode, Exception = ex, ErrorData = new ErrorData { FileDetails = details, Category = category, Code = ex.HResult } });
            return Status.InternalError;
        }
    }

    public class ScannerUserData
    {
        public bool malwareFound;
        public string malwareName;
    }

    public class Options
    {
        public const int OPTION_EXPIRE = 2004, OPTION_VDF_DATE = 2017;

        // Kept as set; this engine scans every file whole, without archives, mail parsing or heuristics.
        public bool ScanArchive, MimeScan, MailboxScan, Fpc;
        public uint ArchiveMaxCount, ArchiveMaxRatio, ArchiveMaxRecursion, ArchiveMaxSize;
        public string ScanMode = "SMART";
        public HeuristicDetectionLevels HeuristicLevel;

        private readonly HashSet<string> disabledCategories = new HashSet<string>();

        public void EnableAllCategories()
        {
            disabledCategories.Clear();
        }

        /// <summary>Signatures whose type is the category's name (adspy, appl) are reported only while it is enabled.</summary>
        public void EnableCategory(DetectionCategory category, bool enable)
        {
            string type = category.ToString().Replace("SCAN_CATEGORY_", "").ToLowerInvariant();
            if (enable)
                disabledCategories.Remove(type);
            else
                disabledCategories.Add(type);
        }

        internal bool IsCategoryEnabled(string type)
        {
            return !disabledCategories.Contains(type.ToLowerInvariant());
        }

        public Version SavapiEngineVersion => Savapi.Version;
        public Version VdfVersion => Savapi.Vdf?.Version;
        public DateTime VdfExpirationData => Savapi.Vdf?.Date ?? DateTime.MinValue;
        /// <summary>This engine carries no licence of its own, so it never expires.</summary>
        public DateTime SavapiExpirationData => DateTime.MaxValue;

        public string SavapiGetStringPublic(int optionId)
        {
            switch (optionId)
            {
                case OPTION_VDF_DATE: return VdfExpirationData.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                case OPTION_EXPIRE: return SavapiExpirationData.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                default: return null;
            }
        }
    }

    internal sealed class Signature
    {
        public string Name, Type;
        public byte[] Pattern;
    }

    /// <summary>The contents of one definitions file (format: see Savapi.cs).</summary>
    internal sealed class Definitions
    {
        internal const string FileName = "signatures.vdf";
        private const int ChunkSize = 1 << 20;

        public string Folder;
        public Version Version = new Version(0, 0, 0, 0);
        public DateTime Date = DateTime.MinValue;
        public readonly List<Signature> Signatures = new List<Signature>();

        public static Definitions Load(string folder)
        {
            string file = Path.Combine(Savapi.FixPath(folder), FileName);
            var vdf = new Definitions { Folder = folder };
            int lineNr = 0;
            foreach (string rawLine in File.ReadAllLines(file))
            {
                lineNr++;
                string line = rawLine.Trim();
                if (line.Length == 0 || line[0] == '#')
                    continue;
                if (line.StartsWith("version="))
                    vdf.Version = Version.Parse(line.Substring(8));
                else if (line.StartsWith("date="))
                    vdf.Date = DateTime.ParseExact(line.Substring(5), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                else
                {
                    string[] fields = line.Split('|');
                    if (fields.Length != 3 || fields[2].Length == 0 || fields[2].Length % 2 != 0)
                        throw new FormatException($"{file}:{lineNr}: expected <name>|<type>|<hex pattern>");
                    string hex = fields[2];
                    vdf.Signatures.Add(new Signature
                    {
                        Name = fields[0],
                        Type = fields[1],
                        Pattern = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray()
                    });
                }
            }
            return vdf;
        }

        /// <summary>The enabled signatures found in the first length bytes of the stream, read in chunks.</summary>
        public List<Signature> Find(Stream stream, long length, Options options)
        {
            var signatures = Signatures.Where(s => options.IsCategoryEnabled(s.Type)).ToList();
            var found = new List<Signature>();
            if (signatures.Count == 0)
                return found;
            int keep = signatures.Max(s => s.Pattern.Length) - 1;
            var buffer = new byte[ChunkSize + keep];
            int count = 0, read;
            while (length > 0 && (read = stream.Read(buffer, count, (int)Math.Min(buffer.Length - count, length))) > 0)
            {
                length -= read;
                count += read;
                foreach (Signature signature in signatures)
                    if (!found.Contains(signature) && IndexOf(buffer, count, signature.Pattern) >= 0)
                        found.Add(signature);
                // The tail is kept so a pattern across two chunks is still found.
                int tail = Math.Min(keep, count);
                Buffer.BlockCopy(buffer, count - tail, buffer, 0, tail);
                count = tail;
            }
            return found;
        }

        private static int IndexOf(byte[] buffer, int count, byte[] pattern)
        {
            for (int i = Array.IndexOf(buffer, pattern[0], 0, count); i >= 0 && i <= count - pattern.Length; i = Array.IndexOf(buffer, pattern[0], i + 1, count - i - 1))
            {
                int j = 1;
                while (j < pattern.Length && buffer[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }
    }
}
