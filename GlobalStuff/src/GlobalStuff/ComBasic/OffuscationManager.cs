/*
 * Converts Dto messages to strings and back, adds length prefixes to TCP payloads, XOR-scrambles
 * them, derives a session key and moves quarantine files. DtoEncrypt writes the command byte as
 * hex followed by a payload string chosen per command. DtoDecrypt reads that byte back and keeps
 * the rest of the string as is, so a command needs a case in both switches for its payload to
 * survive the round trip. The TCP helpers XOR bytes against a caller-supplied key array, starting
 * at an offset set by the message index. TransferQuarantineFile shares nothing with the other
 * methods.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using static GlobalStuff.Enums;

namespace GlobalStuff.ComBasic
{
    /// <summary>
    /// Holds no fields, so calls can come in any order; the only pairing to keep is matching key
    /// offsets between EncryptTcpBuffer and DecryptTcpMsg.
    /// </summary>
    public static class OffuscationManager
    {
        /// <summary>
        /// Returns the command's hex prefix followed by its payload text. A payload that fails to
        /// convert is logged and leaves the payload empty, except for string commands, which fall
        /// back to DataStr.
        /// </summary>
        public static string DtoEncrypt(Dto dto)
        {
            string res = "";
            try
            {
                switch (dto.Type)
                {
                    case SvCmd.SavapiStatus:
                    case SvCmd.CustomScan:
                    case SvCmd.Rescan:
                    case SvCmd.SilentUpdate:
                    case SvCmd.ExecuteUpdateStatus:
                    case SvCmd.ScanDetection:
                    case SvCmd.ScanClean:
                    case SvCmd.ScanCantOpenFile:
                    case SvCmd.Error:
                    case SvCmd.SavapiErrorNoBlocking:
                    case SvCmd.GetConfigValue:
                    case SvCmd.SetConfigValue:
                    case SvCmd.GetConfigValues:
                    case SvCmd.GetOverviewWindowParams:
                    case SvCmd.GetUpdateWindowParams:
                    case SvCmd.GetAboutWindowParams:
                    case SvCmd.GetScanWindowParams:
                    case SvCmd.GetConfigWindowParams:
                    case SvCmd.GetRealtimeViewSettings:
                    case SvCmd.GetTrayBaloonMessageToBeDisplayed:
                    case SvCmd.DeleteItemsFromOS:
                    case SvCmd.SavapiApiAnswer:
                    case SvCmd.ScanStage_TransferScanResults:
                    case SvCmd.SetLicenseInfo:
                    case SvCmd.RaGetOnAccessActualStatus:
                    case SvCmd.OnAccessSvc:
                    case SvCmd.GetQuarantinedFileList:
                    case SvCmd.RestoreQuarantinedFiles:
                    case SvCmd.DeleteQuarantinedFiles:
                    case SvCmd.RaRestoreQuarantinedItemsById:
                    case SvCmd.RaDeleteQuarantinedItemsById2:
                    case SvCmd.RaSetConfig:
                    case SvCmd.GetHealthStatus:
                    case SvCmd.RaSetLicenseKey:
                    case SvCmd.RaRevokeLicenseKey:
                    case SvCmd.RaStartScan:
                    case SvCmd.RaGetReportFiles:
                    case SvCmd.TrackTelemetryEvent:
                    case SvCmd.RaGetStatistics:
                    case SvCmd.RaResetStatistics:
                    case SvCmd.RaGetStatisticsHistory:
                    case SvCmd.GetConfig:
                        // A null Data leaves res empty, so the message carries only the command
                        // prefix; a non-string Data makes the cast throw and DataStr is sent
                        // instead.
                        if (dto.Data != null)
                        {
                            try
                            {
                                res = (string)dto.Data;
                            }
                            catch (Exception ex)
                            {
                                MyLogManager.MyLoggers.OnInternalError(string.Format("DtoEncrypt({0}, {1} ({2})) Str", dto?.Type, dto?.Data, dto?.Data?.GetType().Name), ex);
                                res = dto.DataStr;
                            }
                        }

                        break;

                    case SvCmd.SavapiApiToogle:
                    case SvCmd.SavapiOnAccessToogle:
                        // A failed cast, such as Data being null or not a bool, leaves val false,
                        // and that false form is still sent.
                        bool val = false;
                        try
                        {
                            val = (bool)dto.Data;
                        }
                        catch (Exception ex)
                        {
                            MyLogManager.MyLoggers.OnInternalError(string.Format("DtoEncrypt({0}, {1} ({2})) Bool", dto?.Type, dto?.Data, dto?.Data?.GetType().Name), ex);
                        }

                        res = Util.BoolStr(val);
                        break;

                    case SvCmd.ScanStage_ActionOnDetectionStarted:
                        try
                        {
                            // Unboxing needs exactly a boxed int; a long or null throws and leaves
                            // res empty.
                            res = ((int)dto.Data).ToString();
                        }
                        catch (Exception ex)
                        {
                            MyLogManager.MyLoggers.OnInternalError(string.Format("DtoEncrypt({0}, {1} ({2})) Int", dto?.Type, dto?.Data, dto?.Data?.GetType().Name), ex);
                        }

                        break;

                    case SvCmd.ScanStage_ActionOnDetectionStatistics:
                        try
                        {
                            res = dto.DataStr;
                        }
                        catch (Exception ex)
                        {
                            MyLogManager.MyLoggers.OnInternalError(string.Format("DtoEncrypt({0}, {1} ({2})) ulong", dto?.Type, dto?.Data, dto?.Data?.GetType().Name), ex);
                        }

                        break;

                    case SvCmd.ScanStatistics:
                        try
                        {
                            // Util.UInt64ArrayToStr joins the values with ';' as separator; a Data
                            // that is not a ulong[] throws and leaves res empty.
                            res = Util.UInt64ArrayToStr((ulong[])dto.Data, ';');
                        }
                        catch (Exception ex)
                        {
                            MyLogManager.MyLoggers.OnInternalError(string.Format("DtoEncrypt({0}, {1} ({2})) UInt64List", dto?.Type, dto?.Data, dto?.Data?.GetType().Name), ex);
                        }

                        break;

                    // These commands are signals with no payload, so the message is just the
                    // command prefix.
                    case SvCmd.CancelReqest:
                    case SvCmd.CancelConfirmation:
                    case SvCmd.NothingToCancel:
                    case SvCmd.DoNotExpectMore:
                    case SvCmd.QuickScan:
                    case SvCmd.FullScan:
                    case SvCmd.ExecuteUpdate:
                    case SvCmd.SavapiApiReload:
                    case SvCmd.ScanStage_ScanFinished:
                    case SvCmd.ScanStage_ActionOnDetectionFinished:
                    case SvCmd.ScanStage_TransferScanResultsFinished:
                        break;

                    // A command missing from this switch is logged and sent without payload;
                    // DtoDecrypt needs a matching case too, or it drops the payload on receipt.
                    default:
                        MyLogManager.MyLoggers.OnInternalError(string.Format("Unhandled Dto Type in DtoEncrypt({0}, {1})", dto.Type, dto.Data));
                        break;
                }
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.OnInternalError(string.Format("DtoEncrypt({0}, {1} ({2}))", dto?.Type, dto?.Data, dto?.Data?.GetType().Name), ex);
            }

            // The prefix comes from dto.Type even when payload conversion failed, so the receiver
            // can still dispatch on the command.
            return Util.Enum2Hex(dto.Type) + res;
        }

        /// <summary>
        /// Returns null only when parsing the prefix or building the Dto throws. Payloads come back
        /// as raw strings, so the bools, ints and ulong lists that DtoEncrypt wrote still have to
        /// be converted by the receiver.
        /// </summary>
        public static Dto DtoDecrypt(string receivedStr)
        {
            try
            {
                // The first two characters hold the command byte in hex; an unknown byte value
                // still casts to SvCmd without error and falls through to the default case.
                var cmd = (SvCmd)Util.HexStrToByte(receivedStr, 0);
                switch (cmd)
                {
                    case SvCmd.SavapiStatus:
                    case SvCmd.CustomScan:
                    case SvCmd.Rescan:
                    case SvCmd.SilentUpdate:
                    case SvCmd.ExecuteUpdateStatus:
                    case SvCmd.ScanDetection:
                    case SvCmd.ScanClean:
                    case SvCmd.ScanCantOpenFile:
                    case SvCmd.Error:
                    case SvCmd.SavapiErrorNoBlocking:
                    case SvCmd.ScanStatistics:
                    case SvCmd.SavapiApiToogle:
                    case SvCmd.SavapiOnAccessToogle:
                    case SvCmd.GetConfigValue:
                    case SvCmd.SetConfigValue:
                    case SvCmd.GetConfigValues:
                    case SvCmd.GetOverviewWindowParams:
                    case SvCmd.GetUpdateWindowParams:
                    case SvCmd.GetAboutWindowParams:
                    case SvCmd.GetScanWindowParams:
                    case SvCmd.GetConfigWindowParams:
                    case SvCmd.GetRealtimeViewSettings:
                    case SvCmd.GetTrayBaloonMessageToBeDisplayed:
                    case SvCmd.DeleteItemsFromOS:
                    case SvCmd.SavapiApiAnswer:
                    case SvCmd.ScanStage_ActionOnDetectionStarted:
                    case SvCmd.ScanStage_ActionOnDetectionStatistics:
                    case SvCmd.ScanStage_TransferScanResults:
                    case SvCmd.SetLicenseInfo:
                    case SvCmd.RaGetOnAccessActualStatus:
                    case SvCmd.OnAccessSvc:
                    case SvCmd.GetQuarantinedFileList:
                    case SvCmd.RestoreQuarantinedFiles:
                    case SvCmd.DeleteQuarantinedFiles:
                    case SvCmd.RaRestoreQuarantinedItemsById:
                    case SvCmd.RaDeleteQuarantinedItemsById2:
                    case SvCmd.RaSetConfig:
                    case SvCmd.GetHealthStatus:
                    case SvCmd.RaSetLicenseKey:
                    case SvCmd.RaRevokeLicenseKey:
                    case SvCmd.RaStartScan:
                    case SvCmd.RaGetReportFiles:
                    case SvCmd.TrackTelemetryEvent:
                    case SvCmd.RaGetStatistics:
                    case SvCmd.RaResetStatistics:
                    case SvCmd.RaGetStatisticsHistory:
                    case SvCmd.GetConfig:
                        // Everything after the two-character prefix is kept as the payload string.
                        return new Dto(cmd, receivedStr.SafeSubstring(2));

                    case SvCmd.CancelReqest:
                    case SvCmd.CancelConfirmation:
                    case SvCmd.NothingToCancel:
                    case SvCmd.DoNotExpectMore:
                    case SvCmd.QuickScan:
                    case SvCmd.FullScan:
                    case SvCmd.ExecuteUpdate:
                    case SvCmd.SavapiApiReload:
                    case SvCmd.ScanStage_ScanFinished:
                    case SvCmd.ScanStage_ActionOnDetectionFinished:
                    case SvCmd.ScanStage_TransferScanResultsFinished:
                        return new Dto(cmd);

                    default:
                        MyLogManager.MyLoggers.OnInternalError(string.Format("DtoDecrypt('{0}') decode failed", receivedStr.SafeTruncate(32)));
                        // An unrecognised command is logged but still returned, without payload,
                        // so the caller must handle unexpected values.
                        return new Dto(cmd);
                }
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.OnInternalError("DtoDecrypt('" + receivedStr.SafeTruncate(32) + "') failed", ex);
                return null;
            }
        }

        /// <summary>
        /// Copies inputFile to outputFile, XOR-ing every 4-byte word with a fixed mask, then
        /// deletes the input, making up to 9 attempts. Returns true only once the delete succeeds;
        /// errMsg keeps the message of the latest failed attempt, even when a later attempt
        /// succeeds.
        /// </summary>
        public static bool TransferQuarantineFile(string inputFile, string outputFile, out string errMsg)
        {
            errMsg = null;
            byte[] buffer = new byte[4096];
            Int32 intSize = sizeof(Int32);
            int bytesRead = 0, tries;
            // Once copied is set, later attempts skip the copy and only retry the delete, so an
            // input that can't be deleted is not written out again.
            bool copied = false;
            FileStream fp_in = null, fp_out = null;
            for (tries = 0; tries < 9; ++tries)
            {
                try
                {
                    if (!copied)
                    {
                        // Streams left open by a failed attempt are reused and rewound, so the
                        // next attempt restarts the copy from the first byte.
                        if (fp_in == null)
                            fp_in = File.OpenRead(inputFile);
                        else
                            fp_in.Seek(0, SeekOrigin.Begin);

                        if (fp_out == null)
                            fp_out = File.OpenWrite(outputFile);
                        else
                            fp_out.Seek(0, SeekOrigin.Begin);

                        unsafe
                        {
                            fixed (byte* pb = buffer)
                            {
                                // The loop counts down the input length taken at the start rather
                                // than waiting for Read to return 0.
                                long leftLen = fp_in.Length;
                                while (leftLen > 0)
                                {
                                    bytesRead = fp_in.Read(buffer, 0, buffer.Length);
                                    leftLen -= bytesRead;

                                    byte* pbcrypt = pb;
                                    uint* pc = (uint*)pbcrypt;
                                    // The word count is rounded up so a partial last chunk is
                                    // fully masked; e.g. 5 bytes read gives (5 + 3) / 4 = 2 words,
                                    // so 8 bytes are XOR-ed but only 5 written. This stays inside
                                    // the buffer because 4096 is a multiple of 4.
                                    uint* end = pc + ((bytesRead + intSize - 1) / intSize);
                                    while (pc < end)
                                        *pc++ ^= 0x55AA55AA;
                                    fp_out.Write(buffer, 0, bytesRead);
                                }
                            }
                        }

                        // Both streams are closed and nulled before the delete, so the handle on
                        // the input is released before File.Delete runs and the cleanup after the
                        // loop finds nothing left to close.
                        fp_in.Close(); fp_out.Close(); fp_out = null; fp_in = null;
                        copied = true;
                    }

                    try { File.Delete(inputFile); MyLogManager.MyLoggers.AvLog2("File Deleted: " + inputFile); return true; }
                    catch (Exception exD) { MyLogManager.MyLoggers.AvLogError("TransferQuarantineFile.Delete('" + inputFile + "')", exD); errMsg = exD.Message; }
                }
                catch (Exception ex) { MyLogManager.MyLoggers.AvLog2Error("TransferQuarantineFile", ex); errMsg = ex.Message; }
                // The pause follows every failed attempt, whether the copy or the delete failed.
                Thread.Sleep(1);
            }

            // Reached only after 9 failed attempts; any streams still open from a failed copy are
            // closed here.
            MyLogManager.MyLoggers.AvLogError("TransferQuarantineFile('" + inputFile + "', '" + outputFile + "') Failed!!!");
            fp_in?.Close(); fp_out?.Close();
            return false;
        }
        /// <summary>
        /// Hashes, in this order, 32 bytes of client random from clnIdx, 32 bytes of server random
        /// from srvIdx and the ASCII bytes of licenseCode with SHA-256, giving a 32-byte key; both
        /// ends must use the same inputs and order to get the same key. Returns null if anything
        /// throws, e.g. when fewer than 32 bytes remain after an index or licenseCode is null.
        /// </summary>
        public static byte[] ComputeEncryptionKey(byte[] clnRandom, int clnIdx, byte[] srvRandom, int srvIdx, string licenseCode)
        {
            try
            {
                // Characters outside ASCII become '?' here, so license codes differing only in
                // such characters give the same key.
                byte[] licBytes = Encoding.ASCII.GetBytes(licenseCode);
                byte[] toHash = new byte[64 + licBytes.Length];
                Buffer.BlockCopy(clnRandom, clnIdx, toHash, 0, 32);
                Buffer.BlockCopy(srvRandom, srvIdx, toHash, 32, 32);
                Buffer.BlockCopy(licBytes, 0, toHash, 64, licBytes.Length);

                return SHA256.Create().ComputeHash(toHash);
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.OnInternalError("CEK Failed " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Prefixes the payload with its length. 1 to 255 bytes get a single length byte, e.g. 10
        /// bytes gives 0x0A then the payload. 0 or 256+ bytes get a 0 marker byte and then the
        /// length as 4 bytes, least significant first, e.g. 300 gives 00 2C 01 00 00. A zero first
        /// byte therefore signals the long form, and a null payload returns a single zero byte.
        /// </summary>
        public static byte[] BuildTcpMsg(byte[] payload)
        {
            try
            {
                var len = payload.Length;
                if (len > 0 && len < 256)
                {
                    byte[] ret = new byte[payload.Length + 1];
                    ret[0] = (byte)len;
                    Buffer.BlockCopy(payload, 0, ret, 1, len);
                    return ret;
                }

                byte[] longRet = new byte[payload.Length + 5];
                longRet[0] = 0; longRet[1] = (byte)len; longRet[2] = (byte)(len >> 8); longRet[3] = (byte)(len >> 16); longRet[4] = (byte)(len >> 24);
                Buffer.BlockCopy(payload, 0, longRet, 5, len);
                return longRet;
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error("BuildTcpMsg", ex);
                return new byte[1];
            }
        }
        /// <summary>
        /// XORs len bytes of buffer in place from startIdx, using key byte (msgIdx + i) modulo the
        /// key length for the i-th byte. E.g. with a 32-byte key and msgIdx 30, bytes 0 and 1 use
        /// key bytes 30 and 31, and byte 2 wraps to key byte 0. Applying it twice with the same
        /// arguments restores the data.
        /// </summary>
        public static void ObfuscateTcpBuffer(int msgIdx, byte[] cypher, byte[] buffer, int startIdx = 0, int len = -1)
        {
            if (len == -1) len = buffer.Length;

            for (int i = 0, bufI = startIdx; i < len; ++i, ++bufI)
                buffer[bufI] = (byte)(buffer[bufI] ^ cypher[(msgIdx + i) % cypher.Length]);
        }
        /// <summary>
        /// Scrambles the whole buffer in place, starting at key offset msgIdx.
        /// </summary>
        public static void EncryptTcpBuffer(int msgIdx, byte[] cypher, byte[] buffer)
        {
            ObfuscateTcpBuffer(msgIdx, cypher, buffer);
        }
        /// <summary>
        /// UTF-8 encodes msg and scrambles the bytes at key offset msgIdx; returns null if encoding
        /// or scrambling throws, e.g. for a null msg.
        /// </summary>
        public static byte[] EncryptTcpMsg(int msgIdx, byte[] cypher, string msg)
        {
            try
            {
                byte[] buf = Encoding.UTF8.GetBytes(msg);
                EncryptTcpBuffer(msgIdx, cypher, buf);
                return buf;
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.OnInternalError("EncryptTcpMsg", ex);
                return null;
            }
        }
        /// <summary>
        /// Unscrambles in place using key offset msgIdx - 1, so a buffer scrambled by
        /// EncryptTcpBuffer at index n is restored by passing n + 1. Errors are logged and
        /// swallowed, which can leave the buffer partly unscrambled.
        /// </summary>
        public static void DecryptTcpMsg(int msgIdx, byte[] cypher, byte[] buffer, int startIdx = 0, int len = -1)
        {
            if (len == -1) len = buffer.Length;

            try
            {
                ObfuscateTcpBuffer(msgIdx - 1, cypher, buffer, startIdx, len);
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.OnInternalError("DecryptTcpMsg", ex);
            }
        }
    }
}
