namespace GlobalStuff
{
    /// <summary>
    /// Separators of the TCP payloads: clients send "key|value" and split replies on '|'.
    /// </summary>
    public static class Constants
    {
        public const char FileSplitter = '|';
        public static readonly char[] FileSplitterArr = { FileSplitter };
        public const char LogLineSplitter = '|';
        /// <summary>
        /// The config view's last field (a path list) already holds '|', so its fields are joined with '&lt;'.
        /// </summary>
        public const string ConfigViewSettingsCategorySplitter = "<";
    }
}
