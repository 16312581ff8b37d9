/*
 * Moves a detected file into the quarantine folder as an encrypted copy named after its
 * fingerprint plus "_enc", and records it through QuarantineXmlConnector. Restoring reverses the
 * transfer back to the path stored in that record, then removes the record. The restore overloads
 * that take a fingerprint or an id first look up the original path and fingerprint, then share one
 * worker that checks the destination, transfers the file and confirms the encrypted copy is gone.
 * Deletion removes the record and the encrypted copy as separate steps, so one can succeed while
 * the other fails. Init creates the quarantine folder.
 */
using GlobalStuff;
using MyLogManager;
using System;
using System.IO;
using System.Linq;
using ComBasic = GlobalStuff.ComBasic;

namespace Quarantine
{
    static class QuarantineDb
    {
        /// <summary>
        /// Built once, when the class is first used, from the folder path at that moment; DeleteAll
        /// enumerates the folder's files through it.
        /// </summary>
        static readonly DirectoryInfo QuarantineDirInfo = new DirectoryInfo(Variables.QuarantineFolder);

        // ################################

        public static void Init()
        {
            // Creating a folder that already exists is not an error, so Init can run more than
            // once.
            Directory.CreateDirectory(Variables.QuarantineFolder);
        }

        // ################################
        /// <summary>
        /// Quarantine metnod: Encrypt dectedted file and copy to Quarantine
        /// </summary>
        /// <param name="detectedFilenameWithPath">path to detected file</param>
        /// <param name="quarantineFileName">FILE FINGERPRINT to be used for quarantined file</param>
        /// <param name="malwareName">Name of malware </param>
        /// <param name="malwareType">Type of malware (virus, adware,..)</param>
        /// <param name="info">Additional info about the detection</param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public static bool QuarantineFile(string detectedFilenameWithPath, string quarantineFileName,
            string malwareName, string info, string malwareType, string nrOfMalwareInFile, out string errMsg)
        {
            // During a rescan the file need not exist at its detected path, because the source is
            // taken from the quarantine folder under the bare fingerprint name instead.
            if (File.Exists(detectedFilenameWithPath) || Variables.RescanInProgress)
            {
                // Encrypt file
                try
                {
                    // copy file
                    string srcFile = Variables.RescanInProgress
                        ? Variables.QuarantineFolder + quarantineFileName
                        : detectedFilenameWithPath;

                    // The transfer writes the encrypted copy to the fingerprint plus "_enc"; its
                    // own error text is passed back through errMsg.
                    if (!ComBasic.OffuscationManager.TransferQuarantineFile(srcFile, Variables.QuarantineFolder + quarantineFileName + "_enc", out errMsg))
                    {
                        MyLoggers.AvLog2Error("Quarantine Add API | TransferQuarantineFile(" + detectedFilenameWithPath + ") failed: " + errMsg);
                        return false;
                    }

                    // The record is written only once the encrypted copy is seen on disk, so a
                    // transfer that reports success without producing the file is treated as a
                    // failure.
                    if (File.Exists(Variables.QuarantineFolder + quarantineFileName + "_enc"))
                    {
                        if (!QuarantineXmlConnector.AddFile(detectedFilenameWithPath, quarantineFileName, malwareName,
                                        info, malwareType, nrOfMalwareInFile))
                        {
                            errMsg = $"File '{detectedFilenameWithPath}' could not be recorded in quarantine";
                            return false;
                        }
                    }
                    else
                    {
                        errMsg = $"File '{detectedFilenameWithPath}' does not exist";
                        MyLoggers.AvLog2Warn(errMsg);
                        return false;
                    }
                }
                catch (IOException ex)
                {
                    // Only IOException is handled here; other exceptions leave the method and are
                    // turned into a false result by QuarantineManager.QuarantineFile.
                    MyLoggers.AvLog2Error("Quarantine Add API | Can't quarantine file '" + detectedFilenameWithPath + "'", ex);
                    errMsg = ex.Message;
                    return false;
                }
            }
            else
            {
                errMsg = "Quarantine Add API | Invalid path : " + detectedFilenameWithPath;
                return false;
            }

            // Success
            MyLoggers.AvLog2("Quarantine Add API | SUCCESS : '" + detectedFilenameWithPath + "'");
            return true;
        }

        // Delete all
        public static bool DeleteAll()
        {
            // Starts true and turns false if any single file cannot be deleted; the DB is emptied
            // before the files, and its own result is not checked.
            bool ret = true;
            // Delete DB content
            QuarantineXmlConnector.DeleteAll();

            // Delete All Files from Quarantined folder
            foreach (FileInfo file in QuarantineDirInfo.GetFiles())
            {
                try
                {
                    // One failing file does not stop the loop; the remaining files are still
                    // deleted.
                    file.Delete();
                }
                catch (Exception ex)
                {
                    MyLoggers.AvLog2Error("QuarantineDb.DeleteAll(" + file.FullName + ")", ex);
                    ret = false;
                }
            }

            MyLoggers.AvLog2("Quarantine DeleteAll API | Emptyed !");
            return ret;
        }

        // Delete
        public static bool DeleteFile(string quarantineFileName)
        {
            // The record is removed first and its outcome is ignored; the return value reflects
            // only the file delete, and File.Delete does not throw when the file itself is
            // missing.
            QuarantineXmlConnector.DeleteFile(quarantineFileName);

            bool ret;
            try
            {
                File.Delete(Variables.QuarantineFolder + quarantineFileName + "_enc");
                ret = true;
            }
            catch (Exception ex)
            {
                MyLoggers.AvLog2Error($"QuarantineDb.DeleteFile({quarantineFileName})", ex);
                ret = false;
            }

            MyLoggers.AvLog2("FINGERPRINT deleted from API '" + quarantineFileName + "'");
            return ret;
        }

        // Restore
        public static bool RestoreFile(string quarantineFileName, string originalFilePath)
        {
            // An empty path also arrives here when the connector finds a blank entry for the
            // fingerprint, so such entries fail the restore.
            if (string.IsNullOrEmpty(quarantineFileName) || string.IsNullOrEmpty(originalFilePath))
            {
                MyLoggers.AvLog2Error("RestoreFile('" + quarantineFileName + "', '" + originalFilePath + "'): Invalid parameters");
                return false;
            }

            // Check dest dir
            string destDirToWrite = Path.GetDirectoryName(originalFilePath);
            if (!Directory.Exists(destDirToWrite))
            {
                // Try to create dest dir
                try
                {
                    // Missing parent folders of the original location are recreated before
                    // writing.
                    Directory.CreateDirectory(destDirToWrite);
                }
                catch (Exception ex)
                {
                    MyLoggers.AvLog2Error("RestoreFile('" + quarantineFileName + "', '"
                        + originalFilePath + "') creating dest folder", ex);
                    return false;
                }
            }

            // Check dest file
            if (File.Exists(originalFilePath))
            {
                // An existing file at the original location is never overwritten; the restore
                // stops here and the quarantined copy stays.
                MyLoggers.AvLog2Error("RestoreFile('" + quarantineFileName + "', '" + originalFilePath + "'): Dest file already exists");
                return false;
            }

            // Restore by decrypting from Quarantine to orginal location
            try
            {
                // The same transfer used to quarantine is applied in the other direction, from the
                // "_enc" copy to the original path.
                if (!ComBasic.OffuscationManager.TransferQuarantineFile(Variables.QuarantineFolder + quarantineFileName + "_enc",
                        originalFilePath, out var errMsg))
                {
                    MyLoggers.AvLog2Warn("DECRYPT file '" + originalFilePath + "' from QUARANTINE FAILED: " + errMsg);
                    return false;
                }
            }
            catch (IOException ex)
            {
                MyLoggers.AvLog2Warn("DECRYPT file : '" + originalFilePath + "' from QUARANTINE | SAFE Warn Exception: '" + ex.Message);
                return false;
            }

            // Check quarantined file is gone from quarantine
            if (File.Exists(Variables.QuarantineFolder + quarantineFileName + "_enc"))
            {
                // The transfer is expected to consume the encrypted copy; if it is still present,
                // the restore is reported as failed and the record is kept.
                MyLoggers.AvLog2Warn("ERROR RestoreFile('" + quarantineFileName + "', '"
                    + originalFilePath + "'): Quarantined file could not be deleted");
                return false;
            }

            MyLoggers.AvLog2("Successfully restored '" + originalFilePath + "' from quarantine");
            // The file is already back in place here, yet the result is false if the record for
            // the fingerprint cannot be removed.
            return QuarantineXmlConnector.DeleteFile(quarantineFileName);
        }

        // Restore FILE FINGERPRINT from QUARANTINE to original location
        public static bool RestoreFile(string quarantineFileName)
        {
            // The lookup can yield an empty or null path for a blank or missing entry, which the
            // worker overload rejects as invalid parameters.
            string originalFilePath = QuarantineXmlConnector.OriginalFilePath(quarantineFileName);

            return RestoreFile(quarantineFileName, originalFilePath);
        }

        // Restore FILE FINGERPRINT from QUARANTINE to original location
        public static bool RestoreFile(int quarantineFileId)
        {
            // For an unknown id the fingerprint stays empty, so the worker overload logs invalid
            // parameters and returns false.
            string originalFilePath = QuarantineXmlConnector.OriginalFilePath(quarantineFileId, out string quarantineFileName);

            return RestoreFile(quarantineFileName, originalFilePath);
        }
    }
}
