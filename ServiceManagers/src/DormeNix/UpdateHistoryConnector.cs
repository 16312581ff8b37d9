/*
 * Stores update history as a JSON array of records in one file. AddFile reads the whole array,
 * appends a record and rewrites the file, while GetAllData returns the stored array; both treat a
 * missing file as empty history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace DormeNix
{
    public class UpdateHistoryConnector
    {
        /// <summary>
        /// Read and write errors are logged rather than thrown to the caller.
        /// </summary>
        public static void AddFile(string LastUpdate, string ProductVersion, string SAVAPIVersion, string EngineVersion, string VDFVersion)
        {
            var file = new List<UpdateHistoryFileRaw>();

            try
            {
                if (File.Exists(GlobalStuff.Variables.UpdateHistoryDbFile))
                {
                    using (var sr = new StreamReader(GlobalStuff.Variables.UpdateHistoryDbFile))
                    {
                        var json = sr.ReadToEnd();
                        file = JsonConvert.DeserializeObject<List<UpdateHistoryFileRaw>>(json);
                    }
                }
            }
            catch (Exception ex)
            {
                // An unreadable or malformed file is left as it is: the new entry is dropped rather
                // than the stored history overwritten.
                MyLogManager.MyLoggers.AvLog2Error("Could not read UpdateHistoryDbFile", ex);
                return;
            }

            // A file holding JSON null deserializes to null, so the list is recreated before the
            // new record is added.
            if (file == null)
                file = new List<UpdateHistoryFileRaw>();

            file.Add(new UpdateHistoryFileRaw(LastUpdate, ProductVersion, SAVAPIVersion, EngineVersion, VDFVersion));

            try
            {
                // CreateText truncates the file and the full list is written back, so each call
                // rewrites every record.
                using (var sw = File.CreateText(GlobalStuff.Variables.UpdateHistoryDbFile))
                {
                    var serializer = new JsonSerializer();
                    serializer.Serialize(sw, file);
                }
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error("Could not write UpdateHistoryDbFile", ex);
            }
        }

        /// <summary>
        /// Returns an empty list for a missing, unreadable or malformed file, with nothing logged;
        /// a file holding JSON null yields null.
        /// </summary>
        public static List<UpdateHistoryFileRaw> GetAllData()
        {
            var file = new List<UpdateHistoryFileRaw>();
            try
            {
                if (File.Exists(GlobalStuff.Variables.UpdateHistoryDbFile))
                {
                    using (var sr = new StreamReader(GlobalStuff.Variables.UpdateHistoryDbFile))
                    {
                        var json = sr.ReadToEnd();
                        file = JsonConvert.DeserializeObject<List<UpdateHistoryFileRaw>>(json);
                    }
                }
            }
            catch (Exception)
            {
            }
            return file;
        }




        // Inner classes

        public class UpdateHistoryFileRaw
        {
            /// <summary>
            /// Json.NET creates records through this constructor and then sets each property from
            /// the matching JSON key.
            /// </summary>
            public UpdateHistoryFileRaw()
            {
            }
            public UpdateHistoryFileRaw(string lastUpdate, string productVersion, string savapiVersion, string engineVersion, string vdfVersion)
            {
                LastUpdate = lastUpdate;
                ProductVersion = productVersion;
                SAVAPIVersion = savapiVersion;
                EngineVersion = engineVersion;
                VDFVersion = vdfVersion;
            }

            /// <summary>
            /// Property names are used unchanged as JSON keys, so renaming one stops existing files
            /// from filling it.
            /// </summary>
            public string LastUpdate { get; set; }
            public string ProductVersion { get; set; }
            public string SAVAPIVersion { get; set; }
            public string EngineVersion { get; set; }
            public string VDFVersion { get; set; }
        }
    }
}
