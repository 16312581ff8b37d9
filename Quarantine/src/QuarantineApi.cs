using ConfigManager.XmlWrapper;
using GlobalStuff;
using MyLogManager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Quarantine
{
    /// <summary>
    /// Facade over the quarantine store; restore goes through QuarantineManager, deletion works
    /// directly on the folder and the XML record.
    /// </summary>
    public class QuarantineApi
    {
        // Restore FILE FINGERPRINT from QUARANTINE
        public bool RestoreFile(string quarantineFileName)
        {
            return QuarantineManager.RestoreFile(quarantineFileName);
        }
        
        // Restore FILES FINGERPRINTS from QUARANTINE
        public static bool RestoreFiles(List<string> quarantineFileNames)
        {
            // Every name is attempted even after a failure; the result is false if any single
            // restore failed, and true for an empty list.
            bool ret = true;
            foreach (string quarantineFileName in quarantineFileNames)
            {
                if (!QuarantineManager.RestoreFile(quarantineFileName))
                {
                    ret = false;
                }
            }

            return ret;
        }

        // Restore FILES FINGERPRINTS from QUARANTINE
        public static bool RestoreFiles(List<int> quarantineFileIds)
        {
            // Same rule as the name overload: all ids are tried, and one failure makes the whole
            // call return false.
            bool ret = true;
            foreach (int quarantineFileId in quarantineFileIds)
            {
                if (!QuarantineManager.RestoreFile(quarantineFileId))
                {
                    ret = false;
                }
            }

            return ret;
        }

        // Delete FILE FINGERPRINT
        public static List<QuarantineFileRaw> DeleteFile(string quarantineFileName)
        {
            // Delete file
            try
            {
                // The stored copy is always the fingerprint plus "_enc" inside the quarantine
                // folder; a failed delete is logged and the record is kept.
                File.Delete(Variables.QuarantineFolder + quarantineFileName + "_enc");
            }
            catch (Exception ex)
            {
                MyLoggers.AvLog2Error("QuarantineApi.DeleteFile(" + quarantineFileName + ")", ex);
                return GetAllQuarantineData();
            }

            QuarantineXmlConnector.DeleteFile(quarantineFileName);

            // Returns the refreshed listing so the caller sees the state after removal.
            return GetAllQuarantineData();
        }

        // Delete FILES FINGERPRINTS
        public static bool DeleteFiles(List<string> quarantineFileNames)
        {
            bool ret = true;
            foreach (var quarantineFileName in quarantineFileNames)
            {
                // Delete file
                try
                {
                    // A failed file delete marks the batch as failed and keeps the record for that
                    // name.
                    File.Delete(Variables.QuarantineFolder + quarantineFileName + "_enc");
                }
                catch (Exception ex)
                {
                    MyLoggers.AvLog2Error($"QuarantineApi.DeleteFiles({quarantineFileName})", ex);
                    ret = false;
                    continue;
                }

                QuarantineXmlConnector.DeleteFile(quarantineFileName);
            }

            return ret;
        }

        // Delete FILES FINGERPRINTS
        public static bool DeleteFiles(List<int> quarantineFileIds)
        {
            bool ret = true;
            foreach (var quarantineFileId in quarantineFileIds)
            {
                // Delete file
                try
                {
                    // The record is removed first because it is the only way to learn the
                    // fingerprint for this id; an unknown id fails the batch and deletes nothing.
                    if (!QuarantineXmlConnector.DeleteFile(quarantineFileId, out string quarantineFileName))
                    {
                        ret = false;
                        continue;
                    }
                    File.Delete(Variables.QuarantineFolder + quarantineFileName + "_enc");
                }
                catch (Exception ex)
                {
                    MyLoggers.AvLog2Error($"QuarantineApi.DeleteFiles({quarantineFileId})", ex);
                    ret = false;
                }
            }

            return ret;
        }

        // Get all Quarantine data
        public static List<QuarantineFileRaw> GetAllQuarantineData()
        {
            return QuarantineXmlConnector.GetAllQuarantineData();
        }
    }
}
