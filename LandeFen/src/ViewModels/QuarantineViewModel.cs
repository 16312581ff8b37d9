/*
 * Carries one quarantined file's details for display: names, path, per-detection lists, a
 * timestamp and a count held as a string. Eight values can only be set through the constructor.
 * FilePath, Date, Detection, VDF, Engine and Restore can also be set afterward.
 */
using System.Collections.Generic;
using System.Windows;

namespace LandeFen.ViewModels
{
    public class QuarantineViewModel
    {
        public string QuarantineFileName { get; }
        public string FileName { get; }
        public string FilePath { get; set; }
        /// <summary>
        /// The three lists are stored by reference as passed, so later changes by the caller show
        /// through these properties.
        /// </summary>
        public List<string> MalwareName { get; }
        public List<string> Info { get; }
        public List<string> MalwareType { get; }
        public string Ts { get; }
        public string NrOfMalwareInFile { get; }
        public string Date { get; set; }
        public string Detection { get; set; }
        public string VDF { get; set; }
        public string Engine { get; set; }
        public bool Restore { get; set; }

        public QuarantineViewModel(string quarantineFileName,
        string fileName,
        string filePath,
        List<string> malwareName,
        List<string> info,
        List<string> malwareType,
        string ts,
        string nrOfMalwareInFile)
        {
            QuarantineFileName = quarantineFileName;
            FileName = fileName;
            FilePath = filePath;
            MalwareName = malwareName;
            Info = info;
            MalwareType = malwareType;
            Ts = ts;
            NrOfMalwareInFile = nrOfMalwareInFile;

        }

        /// <summary>
        /// Get-only auto-properties can only be assigned in a constructor, so with this one they
        /// stay null.
        /// </summary>
        public QuarantineViewModel()
        {

        }


    }
}
