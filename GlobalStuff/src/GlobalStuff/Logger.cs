/*
 * Buffers log lines in memory and appends them to a per-name file under Variables.LogFolder,
 * falling back to two shared failover files when that file cannot be opened or written. LogMsg,
 * LogWarn and LogError build a timestamped line and pass it to LogStr. The first call queues its
 * line and opens the file on a thread-pool task. Once Status is Operational, the caller that takes
 * the semaphore drains the queue and writes it, while callers that find the semaphore taken only
 * queue. An oversized log is renamed to a numbered backup and Status drops back to Initialized so
 * the next call reopens it; oversized failover files are renamed to an _FF copy, each reporting
 * its errors into the other.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace GlobalStuff
{
    public class Logger
    {
        /// <summary>
        /// Base name of the primary failover file; FullPath turns it into Variables.LogFolder +
        /// name + ".log".
        /// </summary>
        public static string FailoverLogName { get; set; } = Variables.CrtProcessName;
        /// <summary>
        /// Static initializers run in textual order, so this is built from the initial
        /// FailoverLogName; assigning FailoverLogName later leaves it unchanged.
        /// </summary>
        public static string FailoverLogName2 { get; set; } = Logger.FailoverLogName + "2";

        /// <summary>
        /// Queue capacity: up to MaxQueueSize - 1 lines, with the last slot kept for the overflow
        /// marker. Also reused as a millisecond timeout in GetFileContent.
        /// </summary>
        private const int MaxQueueSize = 1000;
        /// <summary>
        /// Number of consecutive failed writes to SWriter that sets Status to WriteFailed.
        /// </summary>
        private const int MaxWriteErrorCount = 9;
        /// <summary>
        /// Size limit shared by the main log and both failover files; exceeding it triggers
        /// RotateLog or CheckFailoverLogFileSize.
        /// </summary>
        private const long maxLogFileBytes = Variables.MaxLogFileSize;
        /// <summary>
        /// EnqueueLog finds and parses the overflow marker by this exact prefix, so the count must
        /// stay right after it.
        /// </summary>
        private const string ErrorQueueFullMsgPrefix = "ERROR Queue exceeded allowed size, discarded logs count = ";
        /// <summary>
        /// Base file name; CreateStreamWriter may open LogName1 to LogName9 instead.
        /// </summary>
        private readonly string LogName;
        private enum LoggerStatus { Uninitialized, Initialized, CreatingFile, Operational, FileOpenFailed, WriteFailed };
        /// <summary>
        /// Open writer on the current log file; null until CreateStreamWriter succeeds and again
        /// after RotateLog closes it.
        /// </summary>
        private StreamWriter SWriter = null;
        /// <summary>
        /// Held as int rather than the enum so LogStr can switch it atomically with
        /// Interlocked.CompareExchange.
        /// </summary>
        private int Status = (int)LoggerStatus.Uninitialized;

        /// <summary>
        /// Reset to 0 by each successful write in LogStr.
        /// </summary>
        private int ConsecutiveWriteErrors = 0;

        /// <summary>
        /// Local time in day-month-year, 24-hour form plus a trailing space, computed on every
        /// access.
        /// </summary>
        public static string LinePrefix { get { return System.DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss") + " "; } }

        /// <summary>
        /// Calls to this method, including evaluation of msg, are removed at compile time unless
        /// DEBUG or RELEASEFULLDEBUG is defined.
        /// </summary>
        [Conditional("DEBUG")]
        [Conditional("RELEASEFULLDEBUG")]
        public static void TRACE(string msg)
        {
            Debug.WriteLine(msg);
        }

        /// <summary>
        /// Same conditional compilation as the overload above; the exception's full ToString, with
        /// stack trace, follows msg on a new line.
        /// </summary>
        [Conditional("DEBUG")]
        [Conditional("RELEASEFULLDEBUG")]
        public static void TRACE(string msg, Exception ex)
        {
            Debug.WriteLine(msg + "\n" + ex.ToString());
        }

        /// <summary>
        /// Initial count 1: lets one LogStr drain run at a time and keeps GetFileContent from
        /// reading during a write.
        /// </summary>
        readonly SemaphoreSlim streamWriterSemaphore = new SemaphoreSlim(1);

        /* ##################### Log queue ##################### */

        private List<string> MsgBuffer = new List<string>();
        /// <summary>
        /// Guards additions to MsgBuffer and the swap of MsgBuffer for an empty list in LogStr.
        /// </summary>
        private readonly object MsgBufferSyncObject = new object();


        /// <summary>
        /// Only stores the name and marks the logger Initialized; no file is touched until the
        /// first LogStr call.
        /// </summary>
        public Logger(string logName, bool useDebugTimestamp = false)
        {
            this.LogName = logName;
            this.Status = (int)Logger.LoggerStatus.Initialized;
        }

        /// <summary>
        /// Plain concatenation, so Variables.LogFolder must end with a directory separator for the
        /// file to land inside that folder.
        /// </summary>
        public string FullPath(string logName)
        {
            return Variables.LogFolder + logName + ".log";
        }

        /// <summary>
        /// Adds a line to the bounded queue used while the file is not open or another caller is
        /// writing. Blank or null lines are dropped, and any exception is swallowed so queueing
        /// never throws into the caller.
        /// </summary>
        private void EnqueueLog(string str)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                return;
            }
            try
            {
                lock (MsgBufferSyncObject)
                {
                    // Normal case: fewer than 999 lines queued, so the line is kept.
                    if (MsgBuffer.Count < Logger.MaxQueueSize - 1)
                    {
                        MsgBuffer.Add(str);
                    }
                    else
                    {
                        // Example: with 999 lines queued, the next line is discarded and a marker
                        // with count 1 becomes the 1000th entry; a further line finds that marker,
                        // reads 1, and replaces it with count 2.
                        int discardedMsgCount = 1;
                        // Only the last slot (index MaxQueueSize - 1) can hold the overflow
                        // marker. When it already does, its count is read back so the total keeps
                        // growing instead of restarting at 1. The Substring drops the trailing
                        // "\n" that the marker's format below appends.
                        if (MsgBuffer.Count == Logger.MaxQueueSize && MsgBuffer[Logger.MaxQueueSize - 1].StartsWith(Logger.ErrorQueueFullMsgPrefix))
                        {
                            discardedMsgCount = discardedMsgCount + Convert.ToInt32(MsgBuffer[Logger.MaxQueueSize - 1].Substring(Logger.ErrorQueueFullMsgPrefix.Length, MsgBuffer[Logger.MaxQueueSize - 1].Length - Logger.ErrorQueueFullMsgPrefix.Length - 1));
                        }
                        string overflowMarker = string.Format("{0}{1}\n", Logger.ErrorQueueFullMsgPrefix, discardedMsgCount);
                        // Count is 999 here only when the queue has just filled; afterwards it is
                        // 1000 and the marker slot is overwritten.
                        if (MsgBuffer.Count == Logger.MaxQueueSize - 1)
                        {
                            MsgBuffer.Add(overflowMarker);
                        }
                        else
                        {
                            MsgBuffer[Logger.MaxQueueSize - 1] = overflowMarker;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reduces the exception to its Message and sends the text through the
        /// primary-then-secondary failover chain.
        /// </summary>
        private void LogToFailover(string msg, Exception ex)
        {
            LogToFailover(msg + " EXCEPTION: " + ex.Message);
        }

        /// <summary>
        /// Writes one line to FailoverLogName when idx is 1 and to FailoverLogName2 otherwise,
        /// tagged with LogName and ending in a newline. CheckFailoverLogFileSize uses it to report
        /// errors with checkFileSize false, so reporting cannot start another size check. Returns
        /// false instead of throwing.
        /// </summary>
        private bool LogToFailover(int idx, string strToWrite, bool checkFileSize = true)
        {
            StreamWriter streamWriter = null;
            try
            {
                string taggedMsg = strToWrite[strToWrite.Length - 1] == '\n' ? "[" + this.LogName + "] " + strToWrite : "[" + this.LogName + "] " + strToWrite + "\n";
                string logName = idx == 1 ? Logger.FailoverLogName : Logger.FailoverLogName2;
                streamWriter = new StreamWriter(this.FullPath(logName), true);
                streamWriter.WriteAsync(taggedMsg);
                if (checkFileSize)
                {
                    // 3 - idx swaps 1 and 2, so size-check errors from one failover file go to the
                    // other.
                    this.CheckFailoverLogFileSize(3 - idx, logName, ref streamWriter);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                streamWriter?.Dispose();
            }
        }
        /// <summary>
        /// Main failover path: writes a timestamped, tagged line to the primary failover file, then
        /// rotates that file if oversized. Any failure there falls to the secondary file, with the
        /// exception message put in front of the original text. Being async void, callers continue
        /// without waiting and cannot observe failures.
        /// </summary>
        private async void LogToFailover(string strToWrite)
        {
            StreamWriter streamWriter = null;
            try
            {
                try
                {
                    string taggedMsg = strToWrite[strToWrite.Length - 1] == '\n' ? "[" + this.LogName + "] " + strToWrite : "[" + this.LogName + "] " + strToWrite + "\n";
                    streamWriter = new StreamWriter(this.FullPath(Logger.FailoverLogName), true);
                    // Only the primary file gets the yyMMdd-HHmmss.fff timestamp; the secondary
                    // write below does not.
                    await streamWriter.WriteAsync(System.DateTime.Now.ToString("yyMMdd-HHmmss.fff") + ": " + taggedMsg);
                    // Passing 2 makes rotation errors for the primary file land in the secondary
                    // one.
                    this.CheckFailoverLogFileSize(2, Logger.FailoverLogName, ref streamWriter);
                }
                catch (Exception ex)
                {
                    // Prefixing the error keeps the reason for the fallback next to the message in
                    // the secondary file.
                    strToWrite = "[" + Logger.FailoverLogName + "] WRITE EXCEPTION " + ex.Message + "\n" + strToWrite;
                    StreamWriter streamWriter2 = null;
                    try
                    {
                        string taggedMsg2 = strToWrite[strToWrite.Length - 1] == '\n' ? "[" + this.LogName + "] " + strToWrite : "[" + this.LogName + "] " + strToWrite + "\n";
                        streamWriter2 = new StreamWriter(this.FullPath(Logger.FailoverLogName2), true);
                        await streamWriter2.WriteAsync(taggedMsg2);
                        // Passing 1 reports rotation errors of the secondary file back to the
                        // primary one.
                        this.CheckFailoverLogFileSize(1, Logger.FailoverLogName2, ref streamWriter2);
                    }
                    catch (Exception)
                    {
                        // Neither primary nor secondary failover logs can be written to?
                    }
                    finally
                    {
                        streamWriter2?.Dispose();
                    }
                }
            }
            finally
            {
                streamWriter?.Dispose();
            }
        }

        /// <summary>
        /// Ensures the log folder exists, then opens for append the first of LogName, LogName1
        /// through LogName9 that can be opened, reporting each failed open to the failover log.
        /// Returns Operational with SWriter set, or FileOpenFailed if the folder cannot be created
        /// or all ten opens fail. LogStr runs it on a thread-pool task.
        /// </summary>
        private LoggerStatus CreateStreamWriter()
        {
            if (!Directory.Exists(Variables.LogFolder))
            {
                DirectoryInfo dInfo = null;
                try
                {
                    dInfo = Directory.CreateDirectory(Variables.LogFolder);
                }
                catch (Exception)
                {
                }

                // If creation failed, skip file open
                if (dInfo == null)
                {
                    return LoggerStatus.FileOpenFailed;
                }
            }

            int writerIdx;
            for (writerIdx = 0; writerIdx < 10; writerIdx++)
            {
                // Example: for LogName "App", index 0 tries App.log and index 3 tries App3.log, so
                // a file that cannot be opened is skipped rather than stopping logging.
                string name = writerIdx == 0 ? this.LogName : this.LogName + writerIdx.ToString();
                try
                {
                    // Sharing Read, Write and Delete lets other handles read, append to, or delete
                    // the file while it is open; FileMode.Append keeps existing content.
                    FileStream fileStream = new System.IO.FileStream(this.FullPath(name), System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete);
                    // AutoFlush passes each write on to the file stream instead of holding it in
                    // the writer's buffer.
                    SWriter = new StreamWriter(fileStream) { AutoFlush = true };
                    break;
                }
                catch (Exception x)
                {
                    this.LogToFailover("Create " + name, x);
                }
            }

            // writerIdx reaches 10 only when no attempt hit the break.
            if (writerIdx >= 10)
            {
                return LoggerStatus.FileOpenFailed;
            }
            else
            {
                return LoggerStatus.Operational;
            }
        }

        /// <summary>
        /// Entry point for every line. If the file is open and the semaphore is free, this caller
        /// drains the queue together with its own line and writes it. Otherwise the line is queued,
        /// and the caller that finds Status Initialized opens the file, then calls itself with null
        /// to flush what accumulated. Once Status is FileOpenFailed, lines are dropped without
        /// queueing.
        /// </summary>
        public async void LogStr(string strToWrite)
        {
            // If log file is operational and no other write is running, write queued logs
            if (this.Status == (int)LoggerStatus.Operational && streamWriterSemaphore.Wait(0))
            {
                try
                {
                    /* Flush the FIFO queue first */
                    do
                    {
                        try
                        {
                            // The replacement list is allocated before taking the lock to keep the
                            // locked section short; the count is checked again inside because it
                            // may have changed.
                            List<string> newQueue = null;
                            List<string> oldQueue = null;
                            if (MsgBuffer.Count > 0)
                            {
                                newQueue = new List<string>();  // Process queue
                            }
                            lock (MsgBufferSyncObject)
                            {
                                if (MsgBuffer.Count > 0)
                                {
                                    oldQueue = MsgBuffer;
                                    MsgBuffer = newQueue ?? new List<string>();
                                }
                            }
                            if (oldQueue != null)
                            {
                                /* Prepend queued logs to write */
                                if (!string.IsNullOrEmpty(strToWrite))
                                {
                                    // Appending the current line after the drained ones keeps
                                    // queued lines ahead of it, so file order matches arrival
                                    // order.
                                    oldQueue.Add(strToWrite);
                                }
                                strToWrite = string.Concat(oldQueue);
                            }
                            if (!string.IsNullOrEmpty(strToWrite))
                            {
                                // Status can change between iterations, for example after
                                // RotateLog resets it to Initialized and closes SWriter; the
                                // remaining text then goes to the failover log instead.
                                if (this.Status != (int)LoggerStatus.Operational)
                                {
                                    this.LogToFailover(strToWrite);
                                }
                                else
                                {
                                    /* Write to log */
                                    try
                                    {
                                        await SWriter.WriteAsync(strToWrite);
                                        this.ConsecutiveWriteErrors = 0;
                                    }
                                    catch (Exception x)
                                    {
                                        string prefix = string.Empty;
                                        // Only MaxWriteErrorCount (9) consecutive failures stop
                                        // logging. Any successful write resets the counter above.
                                        if (++this.ConsecutiveWriteErrors >= Logger.MaxWriteErrorCount)
                                        {
                                            prefix = "TOO MANY WRITE ERRORS IN A ROW - LOG STOPPED\n";
                                            this.Status = (int)LoggerStatus.WriteFailed;
                                        }
                                        // The write exception and the unwritten text go to the
                                        // failover log so the lines still land somewhere.
                                        strToWrite = prefix + "WRITE EXCEPTION " + x.Message + "\n" + strToWrite;
                                        this.LogToFailover(strToWrite);
                                    }
                                    // Checked after every write, successful or not; RotateLog
                                    // closes SWriter and resets Status, which the status check
                                    // above sees on the next iteration.
                                    if (SWriter.BaseStream.Length > maxLogFileBytes)
                                    {
                                        RotateLog();
                                    }
                                }
                            }
                        }
                        catch (Exception x)
                        {
                            this.LogToFailover("LogStr()", x);
                        }
                        // Cleared so later iterations only drain lines queued meanwhile and never
                        // resend this one.
                        strToWrite = null;
                    } while (MsgBuffer.Count > 0);
                }
                catch (Exception x)
                {
                    /* Forced write failed */
                    this.LogToFailover("LogStr", x);
                }
                finally
                {
                    streamWriterSemaphore.Release();
                }
                // A message queued after the last check above, while the semaphore was still held,
                // is written now instead of waiting for the next call.
                if (MsgBuffer.Count > 0)
                {
                    LogStr(null);
                }
            }

            // If Failed to Create StreamWriter, do not log
            else if (this.Status != (int)LoggerStatus.FileOpenFailed)
            {
                /* Enqueue log using thread safe code */
                this.EnqueueLog(strToWrite);

                // Only the caller that switches Initialized to CreatingFile opens the file; other
                // callers just leave their line queued.
                if (Interlocked.CompareExchange(ref this.Status, (int)LoggerStatus.CreatingFile, (int)LoggerStatus.Initialized) == (int)LoggerStatus.Initialized)
                {
                    /* In case multiple init calls were done, start only first one */
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        // The result goes straight into Status, so afterwards the first branch
                        // either starts writing or, with FileOpenFailed, all further lines are
                        // dropped.
                        return this.Status = (int)this.CreateStreamWriter();
                    });
                    /* If LOG opened successfully, queued LOGs will be automatically written */
                    if (this.Status == (int)LoggerStatus.Operational)
                    {
                        LogStr(null);
                    }
                }
            }
        }

        /// <summary>
        /// Reads only the file named LogName, not a LogName1 to LogName9 file that
        /// CreateStreamWriter may have opened, nor rotated backups.
        /// </summary>
        public string GetFileContent()
        {
            // MaxQueueSize is used here as a timeout of 1000 ms. Holding the semaphore keeps a
            // write from happening during the read. Null is returned on timeout or read failure.
            // The file is shared for writing, since SWriter keeps it open while the log is operational.
            if (this.streamWriterSemaphore.Wait(MaxQueueSize))
            {
                try
                {
                    using (var reader = new StreamReader(new FileStream(this.FullPath(this.LogName), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        return reader.ReadToEnd();
                }
                catch (Exception)
                {
                    return null;
                }
                finally
                {
                    streamWriterSemaphore.Release();
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Renames the current log file to a backup named after the open file plus _0 to _9 and
        /// sets Status to Initialized so LogStr reopens a fresh file. Each step is reported to the
        /// failover log. Called from LogStr while the semaphore is held, so no other drain touches
        /// SWriter meanwhile.
        /// </summary>
        private void RotateLog()
        {
            try
            {
                /* Rotate only existing LOG file with Name == this.LogName */
                this.LogToFailover(string.Format("RotateLog(): FileLength = {0} > {1}", this.SWriter.BaseStream.Length, maxLogFileBytes));
                // Taken from the open stream, because CreateStreamWriter may have opened a
                // numbered variant such as LogName2.
                string logName = Path.GetFileNameWithoutExtension(((FileStream)SWriter.BaseStream).Name);
                // Kept when no backup matches the search below.
                string backupLog = logName + "_0.log";

                try
                {
                    /* Find oldest file from backup log files ({this.LogName}_?.log) */
                    string oldestFile = GlobalStuff.Util.GetOldestFile(Variables.LogFolder, logName + "_?.log", SearchOption.TopDirectoryOnly);
                    if (!string.IsNullOrWhiteSpace(oldestFile))
                    {
                        /* Overwrite this oldest file */
                        backupLog = oldestFile;
                        // The digit four characters before the end, just ahead of ".log"; for
                        // App_3.log it is 3.
                        int idx = int.Parse(oldestFile.Substring(oldestFile.Length - 5, 1));
                        // Example: with oldest backup App_3.log the loop checks App_4.log,
                        // App_5.log and on, wrapping after 9 to 0, and takes the first missing
                        // one. If all nine exist, the oldest file itself is overwritten.
                        for (int i = 1; i < 10; ++i)
                        {
                            string basecandidate = string.Format("{0}_{1}.log", logName, (idx + i) % 10);
                            if (!System.IO.File.Exists(Variables.LogFolder + basecandidate))
                            {
                                backupLog = basecandidate;
                                break;
                            }
                        }
                    }
                }
                catch (Exception x)
                {
                    this.LogToFailover("RotateLog()", x);
                }

                /* Delete existing backup LOG */
                if (File.Exists(Variables.LogFolder + backupLog))
                {
                    try
                    {
                        this.LogToFailover("RotateLog() - Delete " + backupLog + "...");
                        File.Delete(Variables.LogFolder + backupLog);
                        this.LogToFailover("RotateLog() - Delete " + backupLog + " SUCCEEDED");
                    }
                    catch (Exception x)
                    {
                        this.LogToFailover("RotateLog() - Delete " + backupLog, x);
                        return;
                    }
                }

                /* Close / free current StreamWriter */
                SWriter.Dispose();
                SWriter = null;

                /* Rename current LOG as backup LOG */
                try
                {
                    this.LogToFailover("RotateLog() - Move " + logName + " " + backupLog + "...");
                    // A failed move is only reported; Status is still reset below, so LogStr
                    // reopens a file even when the rename did not happen.
                    File.Move(this.FullPath(logName), Variables.LogFolder + backupLog);
                    this.LogToFailover("RotateLog() - Move " + logName + " " + backupLog + " SUCCEEDED");
                }
                catch (Exception x)
                {
                    this.LogToFailover("RotateLog() - Move " + logName + " " + backupLog, x);
                }

                // Setting Initialized lets the next LogStr call reopen a fresh file under the
                // original name through the CompareExchange path. It comes after the rename, so a
                // call logging meanwhile only queues and cannot reopen the file being moved.
                this.Status = (int)Logger.LoggerStatus.Initialized;
                this.LogToFailover("RotateLog() -> Status = Initialized");
            }
            catch (Exception x)
            {
                this.LogToFailover("RotateLog()", x);
            }
        }


        // Check on failover_primary, failover_secondary and, if too big, move/overwrite them with a ff version
        private void CheckFailoverLogFileSize(int logIdxToLogErrors, string logName, ref StreamWriter streamWriter)
        {
            // When the given failover file exceeds the limit, deletes any old name_FF copy, closes
            // the writer and renames the file to name_FF, so each failover name keeps one previous
            // full file. Errors go to the failover file chosen by logIdxToLogErrors without a size
            // check there, so reporting cannot recurse. streamWriter is nulled through ref, so the
            // caller's finally finds nothing left to dispose.
            try
            {
                if (streamWriter.BaseStream.Length > Logger.maxLogFileBytes)
                {
                    string ffLogName = logName + "_FF";
                    if (File.Exists(this.FullPath(ffLogName)))
                    {
                        try
                        {
                            File.Delete(this.FullPath(ffLogName));
                        }
                        catch (Exception x)
                        {
                            this.LogToFailover(logIdxToLogErrors, "File.Delete('" + ffLogName + "') EXCEPTION: " + x.Message + "\n", checkFileSize: false);
                            // If the old copy cannot be removed, the rename is skipped and the
                            // file keeps growing until a later check succeeds.
                            return;
                        }
                    }

                    streamWriter.Dispose();
                    streamWriter = null;

                    try
                    {
                        File.Move(this.FullPath(logName), this.FullPath(ffLogName));
                    }
                    catch (Exception x)
                    {
                        this.LogToFailover(logIdxToLogErrors, "File.Move('" + logName + "', '" + ffLogName + "') EXCEPTION: " + x.Message + "\n", checkFileSize: false);
                    }
                }
            }
            catch (Exception ex)
            {
                this.LogToFailover(logIdxToLogErrors, "CheckFailoverLogFileSize() EXCEPTION: " + ex.Message + "\n", checkFileSize: false);
            }
        }

        /// <summary>
        /// These helpers add LinePrefix, an optional level tag and a trailing newline, then hand
        /// the line to LogStr without waiting for the write.
        /// </summary>
        public void LogMsg(string msg)
        {
            this.LogStr(LinePrefix + msg + "\n");
        }
        /// <summary>
        /// msg is used as a format string, so literal braces in it must be doubled, and a malformed
        /// format throws FormatException here before anything is logged.
        /// </summary>
        public void LogMsg(string msg, params object[] args)
        {
            this.LogStr(LinePrefix + string.Format(msg, args) + "\n");
        }

        public void LogError(string msg)
        {
            this.LogStr(LinePrefix + "ERROR " + msg + "\n");
        }
        public void LogError(string msg, params object[] args)
        {
            this.LogStr(LinePrefix + "ERROR " + string.Format(msg, args) + "\n");
        }

        public void LogWarn(string msg)
        {
            this.LogStr(LinePrefix + "WARN " + msg + "\n");
        }
        public void LogWarn(string msg, params object[] args)
        {
            this.LogStr(LinePrefix + "WARN " + string.Format(msg, args) + "\n");
        }
    }
}
