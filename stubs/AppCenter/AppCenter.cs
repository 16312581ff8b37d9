// Stand-in for the telemetry SDK's Microsoft.AppCenter.AppCenter (not served here): keeps the
// settings it is given in memory and sends nothing.
using System;
using System.Threading.Tasks;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static string AppSecret { get; private set; }
        public static string CountryCode { get; private set; }
        public static bool Configured { get; private set; }
        public static bool Enabled { get; private set; }

        /// <summary>
        /// Records the secret and the services; starts nothing.
        /// </summary>
        public static void Start(string appSecret, params Type[] services)
        {
            AppSecret = appSecret;
            Configured = true;
            Enabled = true;
        }

        public static Task SetEnabledAsync(bool enabled)
        {
            Enabled = enabled;
            return Task.FromResult(0);
        }

        public static void SetCountryCode(string countryCode)
        {
            CountryCode = countryCode;
        }
    }
}
