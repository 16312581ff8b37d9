using System.Collections.Generic;

namespace ICoreAntiVirusGw.Entities
{
    /// <summary>
    /// Only ScheduledScanParameters is created by the constructor; the three exclusion lists stay
    /// null until assigned, so readers must handle null as well as empty.
    /// </summary>
    public class LandeFenConfiguration
    {
        /// <summary>
        /// Interval for successive operation in minutes
        /// </summary>
        public int ScheduledUpdateInterval;

        // Scheduled scan paramaters
        public ScheduledScanParams ScheduledScanParameters;

        // File paths to be excluded from AntiVirus
        public List<string> ExcludedPathsFromScan;

        // File extensions to be excluded from AntiVirus
        public List<string> ExcludedFileExtensions;

        // Processes to be excluded from AntiVirus
        public List<string> ExcludedProcesses;

        /// <summary>
        /// Creating the schedule object here means callers can set its fields directly without a
        /// null check.
        /// </summary>
        public LandeFenConfiguration()
        {
            ScheduledScanParameters = new ScheduledScanParams();
        }
    }
}
