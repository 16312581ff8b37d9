using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GlobalStuff
{
    /// <summary>
    /// Shared helpers: conversions that never throw (they answer a default), dates, files,
    /// processes, tasks and the string extensions. The Safe* members log nothing on a plain miss.
    /// </summary>
    public static partial class Util
    {
        public delegate void LogDelegate(string msg);

        private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

        #region Enum / string / number conversion

        /// <summary>
        /// Two hex digits of the enum's value, e.g. 10 gives "0A".
        /// </summary>
        public static string Enum2Hex(Enum e) { return Convert.ToInt32(e).ToString("X2"); }

        public static byte HexStrToByte(string s, int idx) { return byte.Parse(s.Substring(idx, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture); }

        public static int? HexStrToByteCk(string s, int idx)
        {
            if (s == null || idx < 0 || s.Length < idx + 2) return null;
            return byte.TryParse(s.Substring(idx, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b) ? b : (int?)null;
        }

        /// <summary>
        /// A number ("2", "05") or a member name; a value that is not a member gives defaultValue.
        /// Called as Util.SafeConvertEnum(obj, def) and, unqualified, through using static.
        /// </summary>
        public static T SafeConvertEnum<T>(object value, T defaultValue) where T : Enum, IConvertible
        {
            try
            {
                var s = value?.ToString().Trim();
                if (string.IsNullOrEmpty(s)) return defaultValue;
                var r = Enum.Parse(typeof(T), s, true);
                return Enum.IsDefined(typeof(T), r) ? (T)r : defaultValue;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Extension form: str.SafeConvertEnum(def).
        /// </summary>
        public static T SafeConvertEnum<T>(this string value, T defaultValue) where T : Enum, IConvertible
        {
            return SafeConvertEnum((object)value, defaultValue);
        }

        /// <summary>
        /// fromToPairs holds from, to, from, to, ...; the from values are compared with value by
        /// their integer value, so a key of another enum type matches the same number.
        /// </summary>
        public static T TranslateEnum<T>(this Enum value, T defaultValue, params Enum[] fromToPairs) where T : Enum
        {
            if (value == null || fromToPairs == null) return defaultValue;
            long v = Convert.ToInt64(value);
            for (int i = 0; i + 1 < fromToPairs.Length; i += 2)
            {
                if (fromToPairs[i] != null && Convert.ToInt64(fromToPairs[i]) == v && fromToPairs[i + 1] is T to)
                    return to;
            }
            return defaultValue;
        }

        /// <summary>
        /// "1"/"0" (BoolStr) and "True"/"False"; anything else gives defaultValue.
        /// </summary>
        public static bool SafeConvertBool(object value, bool defaultValue = false)
        {
            if (value is bool b) return b;
            var s = value?.ToString().Trim();
            if (s == "1") return true;
            if (s == "0") return false;
            return bool.TryParse(s, out bool r) ? r : defaultValue;
        }

        public static string BoolStr(bool b) { return b ? "1" : "0"; }

        public static int SafeConvertInt(string s, int defaultValue) { return int.TryParse(s?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int r) ? r : defaultValue; }

        public static int SafeConvertInt32(string s, int defaultValue = 0) { return SafeConvertInt(s, defaultValue); }

        public static uint SafeConvertUInt32(string s, uint defaultValue) { return uint.TryParse(s?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint r) ? r : defaultValue; }

        /// <summary>
        /// The decimal digits starting at startIdx; 0 when there are none.
        /// </summary>
        public static int SafeReadIntFromString(string s, int startIdx) { return (int)Math.Min(int.MaxValue, ReadDigits(s, startIdx)); }

        public static uint SafeReadUIntFromString(string s, int startIdx) { return (uint)Math.Min(uint.MaxValue, ReadDigits(s, startIdx)); }

        private static long ReadDigits(string s, int startIdx)
        {
            long r = 0;
            for (int i = startIdx; s != null && i >= 0 && i < s.Length && char.IsDigit(s[i]) && r < uint.MaxValue; i++)
                r = r * 10 + (s[i] - '0');
            return r;
        }

        public static List<int> StringToIntList(string s, char sep)
        {
            var ret = new List<int>();
            foreach (var item in (s ?? "").Split(new[] { sep }, StringSplitOptions.RemoveEmptyEntries))
                if (int.TryParse(item.Trim(), out int v)) ret.Add(v);
            return ret;
        }

        public static List<uint> StringToUInt32List(string s, char sep)
        {
            var ret = new List<uint>();
            foreach (var item in (s ?? "").Split(new[] { sep }, StringSplitOptions.RemoveEmptyEntries))
                if (uint.TryParse(item.Trim(), out uint v)) ret.Add(v);
            return ret;
        }

        /// <summary>
        /// Inverse of UInt64ArrayToStr(a, ';').
        /// </summary>
        public static ulong[] StringToUInt64Array(string s)
        {
            var ret = new List<ulong>();
            foreach (var item in (s ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                if (ulong.TryParse(item.Trim(), out ulong v)) ret.Add(v);
            return ret.ToArray();
        }

        public static string UInt32ArrayToStr(uint[] a, char sep) { return a == null ? "" : string.Join(sep.ToString(), a); }

        public static string UInt64ArrayToStr(ulong[] a, char sep) { return a == null ? "" : string.Join(sep.ToString(), a); }

        public static string SafeStrJoin(IEnumerable<string> items, string sep = "|") { return items == null ? "" : string.Join(sep, items.Select(x => x ?? "")); }

        /// <summary>
        /// Splits on '|', blank entries dropped.
        /// </summary>
        public static List<string> SafeStrSplit(string s) { return (s ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList(); }

        public static string ByteArrayToHexStr(byte[] a) { return a == null ? "" : ByteArrayToHexStr(a, 0, a.Length); }

        public static string ByteArrayToHexStr(byte[] a, int maxBytes) { return a == null ? "" : ByteArrayToHexStr(a, 0, Math.Min(maxBytes, a.Length)); }

        public static string ByteArrayToHexStr(byte[] a, int start, int count)
        {
            if (a == null) return "";
            var sb = new StringBuilder();
            for (int i = Math.Max(0, start); i < a.Length && i < start + count; i++)
                sb.Append(a[i].ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Compares a[aIdx..aIdx+aLen) with b[bIdx..bIdx+bLen); bLen -1 = to the end of b.
        /// </summary>
        public static bool ByteArrayEqual(byte[] a, int aIdx, int aLen, byte[] b, int bIdx, int bLen = -1)
        {
            if (a == null || b == null) return false;
            if (bLen == -1) bLen = b.Length - bIdx;
            if (aLen != bLen || aIdx < 0 || bIdx < 0 || aIdx + aLen > a.Length || bIdx + bLen > b.Length) return false;
            for (int i = 0; i < aLen; i++)
                if (a[aIdx + i] != b[bIdx + i]) return false;
            return true;
        }

        public static byte[] RandomByteArray(int n)
        {
            var ret = new byte[n];
            lock (Rng) Rng.GetBytes(ret);
            return ret;
        }

        public static string RandomString(int n)
        {
            const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
            var bytes = RandomByteArray(n);
            var sb = new StringBuilder(n);
            foreach (var b in bytes) sb.Append(chars[b % chars.Length]);
            return sb.ToString();
        }

        /// <summary>
        /// Keeps the start and the end of the path with "..." between, at most maxLen characters.
        /// </summary>
        public static string ShrinkPathWithEllipsis(string path, int maxLen)
        {
            if (path == null || path.Length <= maxLen) return path ?? "";
            if (maxLen <= 3) return path.Substring(0, Math.Max(0, maxLen));
            int head = (maxLen - 3) / 2;
            return path.Substring(0, head) + "..." + path.Substring(path.Length - (maxLen - 3 - head));
        }

        public static string SortedListAsString(char sep, string list)
        {
            var items = (list ?? "").Split(sep).ToList();
            items.Sort(StringComparer.Ordinal);
            return string.Join(sep.ToString(), items);
        }

        #endregion

        #region Date / time

        const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        const string DateTimeFormat2 = "yyMMddHHmmss";

        public static string SafeConvertDatetimeToString(DateTime dt) { return dt.ToString(DateTimeFormat, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Inverse of SafeConvertDatetimeToString; DateTime.MinValue when s cannot be read.
        /// </summary>
        public static DateTime SafeConvertStringToDatetime(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return DateTime.MinValue;
            // Also the 14-digit scan stamp (yyyyMMddHHmmss) that ScanApi stores as LastScanTime.
            if (DateTime.TryParseExact(s.Trim(), new[] { DateTimeFormat, "yyyyMMddHHmmss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime r)) return r;
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out r) ? r : DateTime.MinValue;
        }

        /// <summary>
        /// 12 digits "yyMMddHHmmss", sortable as text (statistics lines).
        /// </summary>
        public static string SafeConvertDatetimeToString2() { return SafeConvertDatetimeToString2(DateTime.Now); }

        public static string SafeConvertDatetimeToString2(DateTime dt) { return dt.ToString(DateTimeFormat2, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Reads the 12-digit prefix of s; DateTime.MinValue when it is not one.
        /// </summary>
        public static DateTime SafeConvertStringToDatetime2(string s)
        {
            if (s == null || s.Length < 12) return DateTime.MinValue;
            return DateTime.TryParseExact(s.Substring(0, 12), DateTimeFormat2, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime r) ? r : DateTime.MinValue;
        }

        /// <summary>
        /// DateTime.MinValue for an invalid date, e.g. the 31st of a 30-day month.
        /// </summary>
        public static DateTime SafeCreateDateTime(int year, int month, int day, int hour, int minute, int second)
        {
            try { return new DateTime(year, month, day, hour, minute, second); }
            catch (ArgumentOutOfRangeException) { return DateTime.MinValue; }
        }

        public static DateTime DateTimeNowWithoutMs()
        {
            var n = DateTime.Now;
            return new DateTime(n.Year, n.Month, n.Day, n.Hour, n.Minute, n.Second, n.Kind);
        }

        #endregion

        #region Files / folders

        /// <summary>
        /// "" on success, otherwise the error message (a missing file is one: nothing was deleted).
        /// </summary>
        public static string DeleteFile(string path)
        {
            try { if (!File.Exists(path)) return "File not found: " + path; File.Delete(path); return ""; }
            catch (Exception ex) { return ex.Message; }
        }

        public static void SafeDeleteFiles(string folder, string pattern)
        {
            try
            {
                foreach (var f in new DirectoryInfo(folder).GetFiles(pattern))
                    try { f.Delete(); } catch (Exception ex) { MyLogManager.MyLoggers.AvLog2Warn("SafeDeleteFiles " + f.FullName, ex); }
            }
            catch (Exception ex) { MyLogManager.MyLoggers.AvLog2Warn($"SafeDeleteFiles({folder}, {pattern})", ex); }
        }

        public static bool IsFolder(string path) { return Directory.Exists(path); }

        /// <summary>
        /// Recursive copy, overwriting; a file that cannot be copied (locked) is logged and skipped.
        /// </summary>
        public static void CopyFolderResilient(string src, string dst)
        {
            var srcDir = new DirectoryInfo(src);
            Directory.CreateDirectory(dst);
            foreach (var f in srcDir.GetFiles())
            {
                try { f.CopyTo(Path.Combine(dst, f.Name), true); }
                catch (Exception ex) { MyLogManager.MyLoggers.AvLog2Warn($"CopyFolderResilient {f.FullName}", ex); }
            }
            foreach (var d in srcDir.GetDirectories())
                CopyFolderResilient(d.FullName, Path.Combine(dst, d.Name));
        }

        /// <summary>
        /// Lazy walk of every file below folder; an unreadable folder is reported to onError and skipped.
        /// </summary>
        public static IEnumerable<string> EnumerateFilesRecursive_Safe(string folder, Action<string> onError)
        {
            var pending = new Stack<string>();
            pending.Push(folder);
            while (pending.Count > 0)
            {
                var dir = pending.Pop();
                string[] files = null, subDirs = null;
                try
                {
                    files = Directory.GetFiles(dir);
                    subDirs = Directory.GetDirectories(dir);
                }
                catch (Exception ex)
                {
                    onError?.Invoke($"EnumerateFilesRecursive_Safe('{dir}') {ex.Message}");
                }
                // a link is not followed: a linked folder (e.g. /proc/<pid>/root -> /) would loop the walk, and a
                // linked file (e.g. /proc/<pid>/fd/<n>) may be another program's pipe, socket or terminal
                if (files != null)
                    foreach (var f in files)
                        if (!IsLink(f)) yield return f;
                if (subDirs != null)
                    for (int i = subDirs.Length - 1; i >= 0; i--)
                        if (!IsLink(subDirs[i])) pending.Push(subDirs[i]);
            }
        }

        private static bool IsLink(string path)
        {
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Full paths of the files in folder last written before now - age.
        /// </summary>
        public static string[] EnumerateAllFilesOlderThan(TimeSpan age, string folder)
        {
            try
            {
                var limit = DateTime.Now - age;
                return new DirectoryInfo(folder).GetFiles().Where(f => f.LastWriteTime < limit).Select(f => f.FullName).ToArray();
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error($"EnumerateAllFilesOlderThan({folder})", ex);
                return new string[0];
            }
        }

        private static FileInfo[] SafeGetFiles(string folder, string pattern, SearchOption opt)
        {
            try { return new DirectoryInfo(folder).GetFiles(pattern, opt); }
            catch (Exception) { return new FileInfo[0]; }
        }

        /// <summary>
        /// File name only (no folder) of the least recently written match; null when none.
        /// </summary>
        public static string GetOldestFile(string folder, string pattern, SearchOption opt)
        {
            return SafeGetFiles(folder, pattern, opt).OrderBy(f => f.LastWriteTime).FirstOrDefault()?.Name;
        }

        /// <summary>
        /// File name only (no folder) of the most recently written match; null when none.
        /// </summary>
        public static string FindNewestFile(string folder, string pattern)
        {
            return SafeGetFiles(folder, pattern, SearchOption.TopDirectoryOnly).OrderByDescending(f => f.LastWriteTime).FirstOrDefault()?.Name;
        }

        /// <summary>
        /// Full path of the most recently written match; null when none.
        /// </summary>
        public static string LastFile(string folder, string pattern)
        {
            return SafeGetFiles(folder, pattern, SearchOption.TopDirectoryOnly).OrderByDescending(f => f.LastWriteTime).FirstOrDefault()?.FullName;
        }

        /// <summary>
        /// The last non-blank line, read from the last maxLineLen bytes (+ line end) of the file.
        /// </summary>
        public static bool ReadLastLine(string path, int maxLineLen, out string line, out string exMessage)
        {
            line = null;
            exMessage = null;
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    long start = Math.Max(0, fs.Length - maxLineLen - 2);
                    fs.Seek(start, SeekOrigin.Begin);
                    var buf = new byte[fs.Length - start];
                    int read = 0, n;
                    while (read < buf.Length && (n = fs.Read(buf, read, buf.Length - read)) > 0) read += n;
                    line = Encoding.UTF8.GetString(buf, 0, read).Split('\n').Select(l => l.TrimEnd('\r')).LastOrDefault(l => !string.IsNullOrWhiteSpace(l));
                }
                if (line == null) exMessage = "No line found";
                return line != null;
            }
            catch (Exception ex)
            {
                exMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads lines and tracks the byte position, so a position can be saved and restored with Seek.
        /// </summary>
        public class LineReader
        {
            private readonly FileStream Fs;

            public LineReader(string path)
            {
                Fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            }

            public long Position => Fs.Position;

            public long Seek(long offset, SeekOrigin origin) { return Fs.Seek(offset, origin); }

            /// <summary>
            /// The next line without its line end; null at the end of the file.
            /// </summary>
            public string ReadLine()
            {
                var bytes = new List<byte>();
                int b;
                while ((b = Fs.ReadByte()) != -1 && b != '\n') bytes.Add((byte)b);
                if (b == -1 && bytes.Count == 0) return null;
                return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
            }

            public void Close() { Fs.Dispose(); }
        }

        /// <summary>
        /// The quarantine "fingerprint": both the XML element name and the file name of a
        /// quarantined file, so only letters, digits, '_', '-', '.' and a leading letter; unique by
        /// time and random part; at most Variables.QuarantineMaxFileNameLength characters.
        /// </summary>
        public static string CreateQuarantineFileName(string originalPath)
        {
            var name = new StringBuilder("Q" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "_" + RandomString(8) + "_");
            foreach (var c in Path.GetFileName(originalPath ?? "") ?? "")
                name.Append(c < 128 && (char.IsLetterOrDigit(c) || c == '-' || c == '.') ? c : '_');
            return name.ToString().SafeTruncate(Variables.QuarantineMaxFileNameLength);
        }

        #endregion

        #region Processes / UAC / windows

        /// <summary>
        /// Opens a file, program or URL through the shell; false when it could not be started.
        /// </summary>
        public static bool SafeProcessStart(string fileOrUrl, string args)
        {
            try
            {
                Process.Start(new ProcessStartInfo(fileOrUrl, args ?? "") { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error($"SafeProcessStart({fileOrUrl}, {args})", ex);
                return false;
            }
        }

        /// <summary>
        /// Runs exe and waits up to timeoutMs; its exit code, or -1 when it could not be started or
        /// did not end in time.
        /// </summary>
        public static int ProcessExecute(string exe, string args, bool showWindow, int timeoutMs)
        {
            try
            {
                using (var p = Process.Start(new ProcessStartInfo(exe, args ?? "") { UseShellExecute = false, CreateNoWindow = !showWindow }))
                {
                    if (p.WaitForExit(timeoutMs)) return p.ExitCode;
                    MyLogManager.MyLoggers.AvLog2Error($"ProcessExecute({exe}, {args}) timed out");
                }
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error($"ProcessExecute({exe}, {args})", ex);
            }
            return -1;
        }

        /// <summary>
        /// Starts a program of the user's session from the service. Here (no interactive-session
        /// API) the process is started directly: its exit code when waitForExit, otherwise 0 once
        /// started (its exit code when it ends within a second: a program that fails at once, like
        /// the WPF tray under Mono, did not start); -1 when it could not be started. The command
        /// line is "exe args".
        /// </summary>
        public static int SvcStartGuiProcess(string commandLine, bool waitForExit = false)
        {
            try
            {
                string exe = commandLine.Trim(), args = "";
                int end = exe.StartsWith("\"") ? exe.IndexOf('"', 1) + 1 : exe.IndexOf(".exe ", StringComparison.OrdinalIgnoreCase) + 4;
                if (end > 3) { args = exe.Substring(end).Trim(); exe = exe.Substring(0, end); }
                using (var p = Process.Start(new ProcessStartInfo(exe.Trim('"'), args) { UseShellExecute = false }))
                {
                    if (!waitForExit) return p.WaitForExit(1000) ? p.ExitCode : 0;
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error($"SvcStartGuiProcess({commandLine})", ex);
                return -1;
            }
        }

        /// <summary>
        /// Asks for elevation by starting LandeFenUAC.exe (beside this program) with "runas"; true
        /// only when it ends with 0. False when it cannot start or the user declines (1223).
        /// </summary>
        public static bool GetUACPermission()
        {
            try
            {
                using (var p = Process.Start(new ProcessStartInfo(Variables.CProgramFiles + "LandeFenUAC.exe") { Verb = "runas", UseShellExecute = true }))
                {
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                MyLogManager.MyLoggers.AvLog2Warn("GetUACPermission() declined by the user");
                return false;
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error("GetUACPermission()", ex);
                return false;
            }
        }

        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowTitle);
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }

        public static void BringProcessToFront(Process p)
        {
            try
            {
                var hWnd = p.MainWindowHandle;
                if (IsIconic(hWnd)) ShowWindow(hWnd, 9 /*SW_RESTORE*/);
                SetForegroundWindow(hWnd);
            }
            catch (Exception ex) { MyLogManager.MyLoggers.AvLog2Error("BringProcessToFront", ex); }
        }

        /// <summary>
        /// Moves the mouse (WM_MOUSEMOVE) over the notification area so the icons of processes that
        /// ended without removing them disappear.
        /// </summary>
        public static void RefreshNotificationArea()
        {
            try
            {
                var tray = FindWindowEx(IntPtr.Zero, IntPtr.Zero, "Shell_TrayWnd", null);
                var notify = FindWindowEx(tray, IntPtr.Zero, "TrayNotifyWnd", null);
                var pager = FindWindowEx(notify, IntPtr.Zero, "SysPager", null);
                foreach (var area in new[] { FindWindowEx(pager, IntPtr.Zero, "ToolbarWindow32", null), FindWindowEx(notify, IntPtr.Zero, "ToolbarWindow32", null) })
                {
                    if (area == IntPtr.Zero || !GetClientRect(area, out RECT r)) continue;
                    for (int x = 0; x < r.Right; x += 5)
                        for (int y = 0; y < r.Bottom; y += 5)
                            SendMessage(area, 0x0200 /*WM_MOUSEMOVE*/, IntPtr.Zero, (IntPtr)((y << 16) + x));
                }
            }
            catch (Exception ex) { MyLogManager.MyLoggers.AvLog2Error("RefreshNotificationArea", ex); }
        }

        /// <summary>
        /// Creates (or opens) the named auto-reset events a process waits on; index = event enum value.
        /// </summary>
        public static bool InitEvtArray(string[] names, out EventWaitHandle[] events)
        {
            events = new EventWaitHandle[names.Length];
            try
            {
                for (int i = 0; i < names.Length; i++)
                    events[i] = new EventWaitHandle(false, EventResetMode.AutoReset, names[i]);
                return true;
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.OnInternalError("InitEvtArray", ex);
                DisposeEvtArray(events);
                events = null;
                return false;
            }
        }

        public static void DisposeEvtArray(EventWaitHandle[] events)
        {
            if (events == null) return;
            foreach (var e in events)
                try { e?.Dispose(); } catch (Exception) { }
        }

        /// <summary>
        /// Short OS description; runs in the Variables static initializer, so it never throws.
        /// </summary>
        public static string SysInfoStr()
        {
            try
            {
                return $"{Environment.OSVersion} {(Environment.Is64BitOperatingSystem ? "x64" : "x86")} CLR {Environment.Version} CPUs {Environment.ProcessorCount}";
            }
            catch (Exception)
            {
                return "N/A";
            }
        }

        #endregion

        #region Tasks / threads / retry

        public static Task TaskRun(string name, Action a) { return TaskRun(name, false, a); }

        /// <summary>
        /// Runs a on the thread pool (or on its own thread when longRunning); an exception is logged.
        /// </summary>
        public static Task TaskRun(string name, bool longRunning, Action a)
        {
            return Task.Factory.StartNew(() =>
            {
                try { a(); }
                catch (Exception ex) { MyLogManager.MyLoggers.OnInternalError($"TaskRun({name})", ex); }
            }, CancellationToken.None, longRunning ? TaskCreationOptions.LongRunning : TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);
        }

        /// <summary>
        /// Starts a named background thread; an exception is logged.
        /// </summary>
        public static Thread StartNewThread(string name, Action a)
        {
            var t = new Thread(() =>
            {
                try { a(); }
                catch (ThreadAbortException) { }
                catch (Exception ex) { MyLogManager.MyLoggers.OnInternalError($"StartNewThread({name})", ex); }
            }) { Name = name, IsBackground = true };
            t.Start();
            return t;
        }

        /// <summary>
        /// Calls attempt every intervalMs until it returns true (true) or timeoutMs has passed (false).
        /// </summary>
        public static bool RetryUntil(Func<bool> attempt, int timeoutMs, int intervalMs)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                if (attempt()) return true;
                if (sw.ElapsedMilliseconds >= timeoutMs) return false;
                Thread.Sleep(intervalMs);
            }
        }

        public static void swap<T>(ref T a, ref T b)
        {
            T t = a;
            a = b;
            b = t;
        }

        #endregion

        #region Logging / diagnostics

        public static void MultiLog(string msg, params LogDelegate[] loggers)
        {
            foreach (var log in loggers ?? new LogDelegate[0])
                try { log?.Invoke(msg); } catch (Exception) { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string CallStack(int skipFrames) { return new StackTrace(skipFrames + 1, true).ToString(); }

        /// <summary>
        /// The stack of the method that called the caller, at most maxFrames frames.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string CallerCallStack(int maxFrames)
        {
            var frames = new StackTrace(2, true).GetFrames() ?? new StackFrame[0];
            return string.Join(" <- ", frames.Take(maxFrames).Select(f => f.GetMethod()?.DeclaringType?.Name + "." + f.GetMethod()?.Name + (f.GetFileLineNumber() > 0 ? ":" + f.GetFileLineNumber() : "")));
        }

        /// <summary>
        /// The name of the method that called the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCallerMethod()
        {
            var m = new StackFrame(2, false).GetMethod();
            return m == null ? "?" : m.DeclaringType?.Name + "." + m.Name;
        }

        /// <summary>
        /// "file:line" of the method that called the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCallerSourceCodeInfo()
        {
            var f = new StackFrame(2, true);
            return f.GetFileName() != null ? $"{Path.GetFileName(f.GetFileName())}:{f.GetFileLineNumber()}" : f.GetMethod()?.DeclaringType?.Name + "." + f.GetMethod()?.Name;
        }

        #endregion

        #region String extensions

        public static string SafeTruncate(this string s, int maxLen = 64) { return s == null ? "" : s.Length <= maxLen ? s : s.Substring(0, Math.Max(0, maxLen)); }

        public static string SafeSubstring(this string s, int start) { return s == null || start >= s.Length ? "" : s.Substring(Math.Max(0, start)); }

        public static string SafeSubstring(this string s, int start, int len)
        {
            if (s == null || start >= s.Length || len <= 0) return "";
            start = Math.Max(0, start);
            return s.Substring(start, Math.Min(len, s.Length - start));
        }

        public static bool SafeContains(this string s, int startIdx, string value)
        {
            return s != null && value != null && startIdx <= s.Length && s.IndexOf(value, Math.Max(0, startIdx), StringComparison.Ordinal) >= 0;
        }

        public static bool ContainsOnlyNumbers(this string s, int start, int len)
        {
            if (s == null || start < 0 || len < 0 || start + len > s.Length) return false;
            for (int i = start; i < start + len; i++)
                if (s[i] < '0' || s[i] > '9') return false;
            return true;
        }

        public static string RemoveChars(this string s, string charsToRemove)
        {
            return s == null ? null : new string(s.Where(c => charsToRemove == null || charsToRemove.IndexOf(c) < 0).ToArray());
        }

        public static string AddTrailingCharIfMissing(this string s, char c) { return s == null ? c.ToString() : s.EndsWith(c.ToString()) ? s : s + c; }

        public static bool IsNotNullOrWhiteSpace(this string s) { return !string.IsNullOrWhiteSpace(s); }

        #endregion
    }
}
