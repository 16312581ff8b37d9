// Stand-in for the telemetry SDK's Microsoft.AppCenter.Analytics (not served here): keeps the last
// event tracked while AppCenter is enabled, in memory only; sends nothing.
using System.Collections.Generic;

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
        public static string LastEventName { get; private set; }
        public static IDictionary<string, string> LastEventProperties { get; private set; }

        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            if (!AppCenter.Enabled) return;
            LastEventName = name;
            LastEventProperties = properties;
        }
    }
}
