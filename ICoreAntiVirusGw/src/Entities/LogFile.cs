namespace ICoreAntiVirusGw.Entities
{
    /// <summary>
    /// details about a report log file
    /// </summary>
    public class LogFile
    {
        public string FileName { get; }

        /// <summary>
        /// The name is stored as given, with no null or path check.
        /// </summary>
        public LogFile(string fileName)
        {
            FileName = fileName;
        }
    }
}
