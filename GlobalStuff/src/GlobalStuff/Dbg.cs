using System.Diagnostics;

namespace GlobalStuff
{
    /// <summary>
    /// Debug output (System.Diagnostics.Trace) tagged with the process, e.g. "#" for the service.
    /// </summary>
    public static class Dbg
    {
        private static string ProcessTag = "";

        public static void Init(string processTag)
        {
            ProcessTag = processTag ?? "";
        }

        /// <summary>
        /// Fits Util.LogDelegate.
        /// </summary>
        public static void DbgLog_delegate(string msg)
        {
            Trace.WriteLine(ProcessTag + " " + msg);
        }
    }
}
