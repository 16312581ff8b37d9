/*
 * Wraps the QuarantineDb restore and quarantine operations so their exceptions end as a false
 * result, either logged or passed back as an error message, instead of escaping to callers. It
 * also defines QuarantineFileRaw, the read-only record the connector builds from each stored
 * entry. Init only prepares the quarantine folder.
 */
using GlobalStuff;
using MyLogManager;
using System;
using System.Collections.Generic;

namespace Quarantine
{
    /// <summary>
    /// Immutable view of one quarantine entry; the three list properties come from '%'-separated
    /// stored text with blank parts dropped, and Id is the entry's numeric id setting.
    /// </summary>
    public class QuarantineFileRaw
    {
        public string QuarantineFileName { get; }
        public string FileName { get; }
        public string FilePath { get; }
        public List<string> MalwareName { get; }
        public List<string> Info { get; }
        public List<string> MalwareType { get; }
        public string Ts { get; }
        public string NrOfMalwareInFile { get; }
        public int Id { get; }

        public QuarantineFileRaw(string quarantineFileName, string fileName, string filePath, List<string> malwareName, List<string> info,
            List<string> malwareType, string ts, string nrOfMalwareInFile, int id)
        {
            QuarantineFileName = quarantineFileName;
            FileName = fileName;
            FilePath = filePath;
            MalwareName = malwareName;
            Info = info;
            MalwareType = malwareType;
            Ts = ts;
            NrOfMalwareInFile = nrOfMalwareInFile;
            Id = id;
        }
    }
    
    public static class QuarantineManager
    {
        public static void Init()
        {
            QuarantineDb.Init();
        }

        public static bool RestoreFile(string quarantineFileName)
        {
            try
            {
                // Any exception from the lookup or the transfer is logged with the fingerprint and
                // reported as false.
                return QuarantineDb.RestoreFile(quarantineFileName);
            }
            catch (Exception ex)
            {
                MyLoggers.AvLog2Error("Restore FILE FINGERPRINT '" + quarantineFileName + "' from QUARANTINE", ex);
                return false;
            }
        }

        public static bool RestoreFile(int quarantineFileId)
        {
            try
            {
                // Works like the fingerprint overload, but the entry is found by its numeric id.
                return QuarantineDb.RestoreFile(quarantineFileId);
            }
            catch (Exception ex)
            {
                MyLoggers.AvLog2Error($"Restore FILE FINGERPRINT '{quarantineFileId}' from QUARANTINE", ex);
                return false;
            }
        }

        public static bool QuarantineFile(string detectedFilenameWithPath, string quarantineFileName,
            string malwareName, string info, string malwareType, string nrOfMalwareInFile, out string errMsg)
        {
            try
            {
                return QuarantineDb.QuarantineFile(detectedFilenameWithPath, quarantineFileName, malwareName, info, malwareType, nrOfMalwareInFile,
                    out errMsg);
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are not logged here; only their message goes back through
                // errMsg, while IOExceptions were already logged inside QuarantineDb.
                errMsg = ex.Message;
                return false;
            }
        }
    }
}
