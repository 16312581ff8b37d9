/*
 * Holds one quarantined file's id, name, path and timestamp text, plus the malware found in it,
 * all fixed at construction through get-only properties.
 */
using System.Collections.Generic;

namespace ICoreAntiVirusGw.Entities
{
    /// <summary>
    /// metadata and details about a quarantine file
    /// </summary>
    public class QuarantineFile
    {
        public int Id { get; }
        public string FileName { get; }
        public string FilePath { get; }
        public string Timestamp { get; }

        /// <summary>
        /// The list reference is stored as passed, so its contents can still change through any
        /// other holder, and a null argument leaves it null.
        /// </summary>
        public List<MalwareDetails> MalwareArray { get; }

        public QuarantineFile(int id, string fileName, string filePath, string timestamp, List<MalwareDetails> malwareArray)
        {
            Id = id;
            FileName = fileName;
            FilePath = filePath;
            Timestamp = timestamp;
            MalwareArray = malwareArray;
        }

        public struct MalwareDetails
        {
            public string Name { get; }
            public string Info { get; }
            public string Type { get; }

            public MalwareDetails(string name, string info, string type)
            {
                Name = name;
                Info = info;
                Type = type;
            }
        }
    }
}
