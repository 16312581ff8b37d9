// Stand-in for the telemetry SDK's Microsoft.AppCenter.Crashes (not served here): only the service
// type passed to AppCenter.Start; reports nothing.
namespace Microsoft.AppCenter.Crashes
{
    public class Crashes
    {
    }
}
