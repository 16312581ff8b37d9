/*
 * Stores the quarantine records in one XML file through a single shared Xmlconfig instance. Each
 * record is keyed by the fingerprint name, holds the original file name as its value, and has
 * child settings for path, malware name, info, type, count, timestamp and id. Apart from the mode
 * accessors and DeleteAll, each method takes the lock, opens the file if no instance is cached,
 * works inside a try that logs failures, then in OnDisk mode disposes and clears the instance so
 * its changes are saved and the next call reloads from disk. In InMemory mode the instance stays
 * open between calls until SetMode returns to OnDisk or DeleteAll discards it. Entries are found
 * either by fingerprint name or by comparing the id setting as text.
 */
using ConfigManager.XmlWrapper;
using GlobalStuff;
using MyLogManager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.XPath;

namespace Quarantine
{
    public static class QuarantineXmlConnector
    {
        /// <summary>
        /// Guards both the cached document and the mode, so no two calls work on the XML document
        /// at the same time.
        /// </summary>
        private static readonly object QuarantineLock = new object();
        /// <summary>
        /// OnDisk saves and reopens the file around every call; InMemory keeps one open document
        /// across calls.
        /// </summary>
        public enum Mode { OnDisk, InMemory };
        private static Mode CrtMode = Mode.OnDisk;
        /// <summary>
        /// Cached document; null until a call opens it, and again after each OnDisk call releases
        /// it.
        /// </summary>
        private static Xmlconfig xmlConfig = null;

        // Get CRT mode
        public static Mode GetMode()
        {
            return CrtMode;
        }

        // Change CRT MODE
        public static void SetMode(Mode newMode)
        {
            lock (QuarantineLock)
            {
                if (CrtMode != newMode)
                {
                    // Leaving InMemory disposes the cached document, the same step each OnDisk
                    // call uses to save. Switching to InMemory only changes the flag, and the next
                    // call opens the document.
                    if (newMode == Mode.OnDisk && xmlConfig != null)
                    {
                        xmlConfig.Dispose();
                        xmlConfig = null;
                    }

                    CrtMode = newMode;
                }
            }
        }
        
        // DeleteAll
        public static bool DeleteAll()
        {
            lock (QuarantineLock)
            {
                if (xmlConfig != null)
                {
                    // Dispose
                    xmlConfig.CommitOnUnload = false;
                    // CommitOnUnload is turned off just before this, so disposing drops the cached
                    // entries instead of writing them; the mode is then forced back to OnDisk.
                    xmlConfig.Dispose();
                    xmlConfig = null;
                }

                CrtMode = Mode.OnDisk;

                try
                {
                    // The file is emptied rather than deleted; the next call opens it again
                    // through a new Xmlconfig.
                    File.WriteAllText(Variables.QuarantineDbFile, String.Empty);
                }
                catch (Exception ex)
                {
                    MyLoggers.AvLog2Error("QuarantineXmlConnector.DeleteAll.WriteAllText()", ex);
                    // The cached document is already gone at this point, so a failed write still
                    // leaves the connector in OnDisk mode with nothing cached.
                    return false;
                }
            }

            return true;
        }

        // DeleteFile by filename
        public static bool DeleteFile(string quarantineFileName)
        {
            // Success
            bool ret = true;

            // Delete all data and commit it to file
            lock (QuarantineLock)
            {
                // Opened lazily, because OnDisk calls leave no cached document behind.
                if (xmlConfig == null)
                {
                    xmlConfig = new Xmlconfig(Variables.QuarantineDbFile, true);
                }

                try
                {
                    // A missing fingerprint is logged and reported as false, but the document is
                    // still released below in OnDisk mode.
                    if (xmlConfig.Settings[quarantineFileName] != null)
                    {
                        xmlConfig.Settings[quarantineFileName].Remove();
                    }
                    else
                    {
                        MyLoggers.AvLog2Error("Quarantine DeleteFile(" + quarantineFileName + "): DB File not found");
                        ret = false;
                    }
                }
                catch (Exception ex)
                {
                    MyLoggers.AvLog2Error($"Quarantine DeleteFile({quarantineFileName})", ex);
                    ret = false;
                }

                // Save to disk
                if (CrtMode == Mode.OnDisk)
                {
                    // Runs after both success and failure, so a failed call does not leave a
                    // cached document behind in OnDisk mode.
                    xmlConfig.Dispose();
                    xmlConfig = null;
                }
            }

            return ret;
        }

        // DeleteFile by id
        public static bool DeleteFile(int id, out string quarantineFileName)
        {
            // Success
            bool ret = true;
            // Stays empty unless a matching entry is found, so callers such as
            // QuarantineApi.DeleteFiles check the return value before using it.
            quarantineFileName = string.Empty;

            // Delete all data and commit it to file
            lock (QuarantineLock)
            {
                if (xmlConfig == null)
                {
                    xmlConfig = new Xmlconfig(Variables.QuarantineDbFile, true);
                }

                // The id is matched as text against id.ToString(), so id 5 matches a stored "5"
                // but not "05"; only the first match is removed.
                try
                {
                    // Find by id
                    ConfigSetting item = xmlConfig.Settings.Children()
                        .Where(x => x["id"].Value == id.ToString()).FirstOrDefault();

                    // Delete
                    if (item != null)
                    {
                        // The name is read before Remove, so the caller can still delete the
                        // "_enc" file that belongs to this entry.
                        quarantineFileName = item.Name;
                        item.Remove();
                    }
                    else
                    {
                        MyLoggers.AvLog2Error($"Quarantine DeleteFile({id}): DB ID not found");
                        ret = false;
                    }
                }
                catch (Exception ex)
                {
                    MyLoggers.AvLog2Error($"Quarantine DeleteFile({id})", ex);
                    ret = false;
                }

                // Save to disk
                if (CrtMode == Mode.OnDisk)
                {
                    xmlConfig.Dispose();
                    xmlConfig = null;
                }
            }

            return ret;
        }

        // Get FILE FINGERPRINT data based on quarantineFileName
        public static QuarantineFileRaw GetQuarantinedFileData(string quarantineFileName)
        {
            // Entry to return
            QuarantineFileRaw ret = null;

            // Get data
            lock (QuarantineLock)
            {
                if (xmlConfig == null)
                {
                    xmlConfig = new Xmlconfig(Variables.QuarantineDbFile, true);
                }

                try
                {
                    // Find data
                    ConfigSetting item = xmlConfig.Settings[quarantineFileName];
                    // Returns null when no entry exists for the fingerprint; list fields are split
                    // on '%' with blanks dropped, e.g. a stored malwareName "Trojan%%Adware%"
                    // becomes ["Trojan", "Adware"].
                    if (item != null)
                    {
                        // Create entry
                        ret = new QuarantineFileRaw(quarantineFileName, item.Value, item["path"].Value,
                                    item["malwareName"].Value.Split('%').Where(x => !String.IsNullOrWhiteSpace(x)).ToList(),
                                    item["info"].Value.Split('%').Where(x => !String.IsNullOrWhiteSpace(x)).ToList(),
                                    item["malwareType"].Value.Split('%').Where(x => !String.IsNullOrWhiteSpace(x)).ToList(),
                                    item["ts"].Value, item["nrOfMalwareInFile"].Value,
                                    Util.SafeConvertInt32(item["id"].Value));
                    }
                }
                catch (Exception ex)
                {
                    // On error ret stays null, so the caller sees the same result as for a missing
                    // entry.
                    MyLoggers.AvLog2Error("GetQuarantinedFileData(" + quarantineFileName + ")", ex);
                }

                // Save to disk
                if (CrtMode == Mode.OnDisk)
                {
                    xmlConfig.Dispose();
                    xmlConfig = null;
                }
            }

            return ret;
        }

        // Get FILE FINGERPRINT data based on id
        public static QuarantineFileRaw GetQuarantinedFileData(int id)
        {
            // Entry to return
            QuarantineFileRaw ret = null;

            // Get data
            lock (QuarantineLock)
            {
                if (xmlConfig == null)
                {
                    xmlConfig = new Xmlconfig(Variables.QuarantineDbFile, true);
                }

                try
                {
                    // Find data
                    ConfigSetting item = xmlConfig.Settings.Children()
                        .Where(x => x["id"].Value == id.ToString()).FirstOrDefault();

                    // Builds the same record shape as the fingerprint lookup, but the fingerprint
                    // comes from the entry's Name, and the first entry whose id text equals
                    // id.ToString() is used.
                    if (item != null)
                    {
                        // Create entry
                        ret = new QuarantineFileRaw(item.Name, item.Value, item["path"].Value,
                                    item["malwareName"].Value.Split('%').Where(x => !String.IsNullOrWhiteSpace(x)).ToList(),
                                    item["info"].Value.Split('%').Where(x => !String.IsNullOrWhiteSpace(x)).ToList(),
                                    item["malwareType"].Value.Split('%').Where(x => !String.IsNullOrWhiteSpace(x)).ToList(),
                                    item["ts"].Value, item["nrOfMalwareInFile"].Value,
                                    Util.SafeConvertInt32(item["id"].Value));
                    }
                }
                catch (Exception ex)
                {
                    MyLoggers.AvLog2Error($"GetQuarantinedFileData({id})", ex);
                }

                // Save to disk
                if (CrtMode == Mode.OnDisk)
                {
                    xmlConfig.Dispose();
                    xmlConfig = null;
                }
            }

            return ret;
        }

        // Get all Quarantine data
        public static List<QuarantineFileRaw> GetAllQuarantineData()
        {
            // Starts empty, so a read failure yields an empty list rather than null.
            List<QuarantineFileRaw> ret = new List<QuarantineFileRaw>();
            lock (QuarantineLock)
            {
                if (xmlConfig == null)
                {
                    xmlConfig = new Xmlconfig(Variables.QuarantineDbFile, true);
                }

                try
                {
                    // Create incremental ids for all items in DB, this is done because a new implementation
                    // makes use of see item's unique id to uniquely identify and remove it from DB
                    int index = 0;

                    IList<ConfigSetting> items = xmlConfig.Settings.Children();
                    if (items != null)
                    {
                        ConfigSetting firstItem = items.FirstOrDefault();
                        if (firstItem != null)
                        {
                            // Ids are assigned only when the first entry's id is an empty string;
                            // a null value does not match, because ?.Length then yields null,
                            // which is not equal to 0.
                            if (firstItem["id"].Value?.Length == 0)
                            {
                                foreach (ConfigSetting item in items)
                                {
                                    // Numbering starts at 0 in document order, e.g. three entries
                                    // get "0", "1" and "2".
                                    item["id"].Value = index.ToString();
                                    index++;
                                }
                            }
                        }

                        // Entries whose value, the original file name, is blank are skipped; each
                        // list field is split on '%' with blank parts dropped, and the id is
                        // converted with Util.SafeConvertInt32.
                        ret.AddRange(xmlConfig.Settings.Children()
                            .Where(entry => !String.IsNullOrWhiteSpace(entry.Value))
                            .Select((ConfigSetting entry) => new QuarantineFileRaw(
                                                        quarantineFileName: entry.Name,
                                                        fileName: entry.Value,
                                                        filePath: entry["path"].Value,
                                                        malwareName: entry["malwareName"].Value.Split('%')
                                                            .Where(x => !String.IsNullOrWhiteSpace(x)).ToList(),
                                                        info: entry["info"].Value.Split('%')
                                                            .Where(x => !String.IsNullOrWhiteSpace(x)).ToList(),
                                                        malwareType: entry["malwareType"].Value.Split('%')
                                                             .Where(x => !String.IsNullOrWhiteSpace(x)).ToList(),
                                                        ts: entry["ts"].Value,
                                                        nrOfMalwareInFile: entry["nrOfMalwareInFile"].Value,
                                                        id: Util.SafeConvertInt32(entry["id"].Value)
                                                        )
                                                    )
                            );
                    }
                }
                catch (Exception ex)
                {
                    // The failure is only logged; the method still returns whatever ret holds.
                    MyLoggers.AvLog2Error("GetAllQuarantineData()", ex);
                }

                // Save to disk
                if (CrtMode == Mode.OnDisk)
                {
                    xmlConfig.Dispose();
                    xmlConfig = null;
                }
            }

            MyLoggers.AvLog2("Quarantine State | Got all STATES ");
            return ret;
        }

        // Reset malware count / info
        public static void ResetMalwareCount(string quarantineFileName)
        {
            lock (QuarantineLock)
            {
                if (xmlConfig == null)
                {
                    xmlConfig = new Xmlconfig(Variables.QuarantineDbFile, true);
                }

                try
                {

                    // The entry keeps its file name, path and id; only the detection details are
                    // cleared, the count is set to "0" and the timestamp moves to the current UTC
                    // time.
                    ConfigSetting entry = new ConfigSetting(xmlConfig.Settings[quarantineFileName].node);
                    entry["malwareName"].Value = string.Empty;
                    entry["info"].Value = string.Empty;
                    entry["malwareType"].Value = string.Empty;
                    entry["nrOfMalwareInFile"].Value = 0.ToString();
                    entry["ts"].Value = Util.SafeConvertDatetimeToString(DateTime.UtcNow);
                }
                catch (Exception ex)
                {
                    MyLoggers.AvLog2Error("Quarantine ResetMalwareCount(" + quarantineFileName + ")", ex);
                }

                // Save to disk
                if (CrtMode == Mode.OnDisk)
                {
                    xmlConfig.Dispose();
                    xmlConfig = null;
                }
            }

            // Written after the lock is released, whether or not the reset succeeded.
            MyLoggers.AvLog2("Removed from Quarantine: " + quarantineFileName);
        }

        // Add file FINGERPRINT to DB
        public static bool AddFile(string detectedFilenameWithPath, string quarantineFileName,
            string malwareName, string info, string malwareType, string nrOfMalwareInFile)
        {
            bool ret = true;
            lock (QuarantineLock)
            {
                if (xmlConfig == null)
                {
                    xmlConfig = new Xmlconfig(Variables.QuarantineDbFile, true);
                }

                try
                {
                    // New ids start at 1 when the DB has no entries.
                    int index = 1;
                    IList<ConfigSetting> items = xmlConfig.Settings.Children();
                    if (items != null && items.Count > 0)
                    {
                        // The next id comes from the last entry in document order, not from the
                        // largest id, e.g. a last id of 7 gives the new entry 8.
                        int lastId = Util.SafeConvertInt32(items.Last()["id"].Value);
                        if (lastId > 0)
                        {
                            index = lastId + 1;
                        }
                        else
                        {
                            // A last id of 0 or less, such as one never set, renumbers every entry
                            // from 1: with three entries they become 1, 2 and 3, and the new entry
                            // gets 4.
                            MyLoggers.AvLog2("Setting ids for all items in quarantine...");
                            foreach (ConfigSetting item in items)
                            {
                                item["id"].Value = index.ToString();
                                index++;
                            }
                        }
                    }
                    else
                    {
                        MyLoggers.AvLog2("Adding first item in quarantine");
                    }

                    // The fingerprint's entry is reached through the settings indexer and wrapped
                    // in a new ConfigSetting over the same node, so the writes below land in the
                    // document.
                    ConfigSetting entry = new ConfigSetting(xmlConfig.Settings[quarantineFileName].node);
                    // The value holds only the file name; the full path goes to the path setting,
                    // which the restore lookups read later.
                    entry.Value = Path.GetFileName(detectedFilenameWithPath);
                    entry["path"].Value = detectedFilenameWithPath;
                    entry["malwareName"].Value = malwareName;
                    entry["info"].Value = info;
                    entry["malwareType"].Value = malwareType;
                    entry["nrOfMalwareInFile"].Value = nrOfMalwareInFile;
                    // Timestamps are written in UTC and read back by GetFileTimestamp and
                    // GetAllTimestamps through the matching Util conversion.
                    entry["ts"].Value = Util.SafeConvertDatetimeToString(DateTime.UtcNow);

                    // Set unique id of this entry
                    entry["id"].Value = index.ToString();
                }
                catch (Exception ex)
                {
                    MyLoggers.AvLog2Error("QuarantineXmlConnector.AddFile(" + detectedFilenameWithPath + ")", ex);
                    ret = false;
                }

                // Save to disk
                if (CrtMode == Mode.OnDisk)
                {
                    xmlConfig.Dispose();
                    xmlConfig = null;
                }
            }

            MyLoggers.AvLog2("Quarantine State | Added FINGERPRINT : " + quarantineFileName + "' and PATH : '" + detectedFilenameWithPath + "'");
            return ret;
        }

        // Get original file path
        public static string OriginalFilePath(string quarantineFileName)
        {
            string originalFilePath = null;

            lock (QuarantineLock)
            {
                if (xmlConfig == null)
                {
                    xmlConfig = new Xmlconfig(Variables.QuarantineDbFile, true);
                }

                try
                {
                    ConfigSetting entry = xmlConfig.Settings[quarantineFileName];

                    // An entry that exists but has a blank value is treated as broken: it is
                    // removed, and an empty path is returned, which QuarantineDb.RestoreFile
                    // rejects.
                    if (entry != null && string.IsNullOrWhiteSpace(entry.Value))
                    {
                        entry.Remove();
                        MyLoggers.AvLog2Error("Quarantine OriginalFilePath(" + quarantineFileName + ") - ITEM NOT FOUND");
                        originalFilePath = string.Empty;
                    }
                    else
                    {
                        originalFilePath = entry["path"].Value;
                    }
                }
                catch (Exception ex)
                {
                    // On error originalFilePath stays null, which the restore worker also rejects.
                    MyLoggers.AvLog2Error("OriginalFilePath(" + quarantineFileName + ")", ex);
                }

                // Save to disk
                if (CrtMode == Mode.OnDisk)
                {
                    xmlConfig.Dispose();
                    xmlConfig = null;
                }
            }

            return originalFilePath;
        }

        // Get original file path and file FINGERPRINT by file id
        public static string OriginalFilePath(int id, out string quarantineFileName)
        {
            string originalFilePath = null;
            // Set before the lock, so the out parameter has a value even when the lookup fails.
            quarantineFileName = string.Empty;

            lock (QuarantineLock)
            {
                if (xmlConfig == null)
                {
                    xmlConfig = new Xmlconfig(Variables.QuarantineDbFile, true);
                }

                try
                {
                    // Find data
                    ConfigSetting item = xmlConfig.Settings.Children()
                        .Where(x => x["id"].Value == id.ToString()).FirstOrDefault();

                    // A blank entry is removed as broken and empty is returned.
                    if (item != null && string.IsNullOrWhiteSpace(item.Value))
                    {
                        item.Remove();
                        MyLoggers.AvLog2Error($"OriginalFilePath({id}) - ITEM NOT FOUND");
                        originalFilePath = string.Empty;
                    }
                    else
                    {
                        // Path and fingerprint come from the same entry and are used together by
                        // the id-based restore.
                        originalFilePath = item["path"].Value;
                        quarantineFileName = item.Name;
                    }
                }
                catch (Exception ex)
                {
                    MyLoggers.AvLog2Error($"OriginalFilePath({id})", ex);
                }

                // Save to disk
                if (CrtMode == Mode.OnDisk)
                {
                    xmlConfig.Dispose();
                    xmlConfig = null;
                }
            }

            return originalFilePath;
        }

        // Return timestamp of file FINGERPRINT
        public static DateTime GetFileTimestamp(string quarantineFileName)
        {
            string timestamp = null;

            lock (QuarantineLock)
            {
                if (xmlConfig == null)
                {
                    xmlConfig = new Xmlconfig(Variables.QuarantineDbFile, true);
                }

                try
                {
                    // When the entry exists but its timestamp check comes out blank, the entry is
                    // removed and no timestamp is read.
                    if (xmlConfig.Settings[quarantineFileName] != null && string.IsNullOrWhiteSpace(xmlConfig.Settings[quarantineFileName]["ts"].ToString()))
                    {
                        xmlConfig.Settings[quarantineFileName].Remove();
                    }
                    else
                    {
                        timestamp = xmlConfig.Settings[quarantineFileName]["ts"].Value;
                    }
                }
                catch (Exception ex)
                {
                    MyLoggers.AvLog2Error("Quarantine GetFileTimestamp(" + quarantineFileName + ")", ex);
                }

                // Save to disk
                if (CrtMode == Mode.OnDisk)
                {
                    xmlConfig.Dispose();
                    xmlConfig = null;
                }
            }

            // timestamp is still null if the entry was removed or the lookup failed;
            // Util.SafeConvertStringToDatetime decides which DateTime that becomes.
            return Util.SafeConvertStringToDatetime(timestamp);
        }

        // Return timestamps of all file FINGERPRINTS
        public static List<Tuple<string, DateTime>> GetAllTimestamps()
        {
            List<Tuple<string, DateTime>> ret = new List<Tuple<string, DateTime>>();

            lock (QuarantineLock)
            {
                if (xmlConfig == null)
                {
                    xmlConfig = new Xmlconfig(Variables.QuarantineDbFile, true);
                }

                try
                {
                    // Entries with a blank ts are left out, so the list can be shorter than the
                    // number of entries; each tuple pairs the fingerprint name with its parsed
                    // time.
                    ret.AddRange(xmlConfig.Settings.Children()
                        .Where(entry => !String.IsNullOrWhiteSpace(entry["ts"].Value))
                        .Select((ConfigSetting entry) => new Tuple<string, DateTime>(entry.Name, Util.SafeConvertStringToDatetime(entry["ts"].Value))
                                                                )
                            );
                }
                catch (Exception ex)
                {
                    MyLoggers.AvLog2Error("Quarantine GetAllTimestamps()", ex);
                }

                // Save to disk
                if (CrtMode == Mode.OnDisk)
                {
                    xmlConfig.Dispose();
                    xmlConfig = null;
                }
            }

            // A failure partway through is logged above, and the list is returned as it stands.
            return ret;
        }
    }
}
