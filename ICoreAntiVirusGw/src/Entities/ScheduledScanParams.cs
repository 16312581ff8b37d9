using System;

namespace ICoreAntiVirusGw.Entities
{
    // Scheduled Scan Parameters
    public class ScheduledScanParams
    {
        // Scheduler type enumeration
        public enum ScanIntervalType
        {
            Day,
            Week,
            Month
        }

        // Type of scheduler i.e. monthly, weekly, daily
        public ScanIntervalType IntervalType;

        // Day of the month on which monthly scheduler is configured
        public int DayOfTheMonth;

        // Day of the week on which weekly scheduler is configured
        public int DayOfTheWeek;

        // Hour on which daily scheduler is configured
        public int Hour;

        // Minute of the hour on which daily scheduler is configured
        public int Minute;

        // Type of scan
        public ScanType ScanType;

        // Path in case scan through schedule is done for custom scan
        public string CustomPath;

        public ScheduledScanParams() { }

        public ScheduledScanParams(ScanIntervalType intervalType, int dayOfTheMonth, int dayOfTheWeek, int hour, int minute, ScanType scanType, string customPath)
        {
            IntervalType = intervalType;
            DayOfTheMonth = dayOfTheMonth;
            DayOfTheWeek = dayOfTheWeek;
            Hour = hour;
            Minute = minute;
            ScanType = scanType;
            CustomPath = customPath;
        }
    };
}
