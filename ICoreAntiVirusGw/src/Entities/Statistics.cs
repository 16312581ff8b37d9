/*
 * A snapshot of counters for detections, errors, scans and updates, plus a timestamped wrapper
 * that holds one snapshot in history lists; every counter starts at zero.
 */
using System;

namespace ICoreAntiVirusGw.Entities
{
    public class Statistics
    {
        public int OaDetectedItems;
        public int OaDetectedFiles;
        public int OaUnsolvedFiles;
        public int OdDetectedItems;
        public int OdDetectedFiles;
        public int OdUnsolvedFiles;
        public int ScanErrors;
        public int FunctionalErrors;
        public int OdScansCount;
        public int EngineUpdatesCount;
        public int ProductUpdatesCount;
    }

    /// <summary>
    /// Stats stays null until it is assigned.
    /// </summary>
    public class StatisticsHistoryItem
    {
        public DateTime Timestamp; // Timestamp of the statistics
        public Statistics Stats; // Statistics
    }
}
