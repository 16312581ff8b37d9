namespace ProductVersion
{
    /// <summary>
    /// Storing Current Program Version In This Key Value
    /// </summary>
    public static class Version
    {
        /// <summary>
        /// Const values are copied into callers at compile time, so rebuild them after changing.
        /// </summary>
        public const string ProductVersion = "1.0.149.0";
    }
}
