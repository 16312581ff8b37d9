using ConfigManager.XmlWrapper;
using GlobalStuff;
using MyLogManager;
using System;
using System.Linq;

namespace ConfigManager
{
    /// <summary>
    /// The service's settings store: one element per key in Variables.AvConfigFile (av.config beside
    /// the exes), e.g. &lt;LogLevel value="2" /&gt;. Never throws (it is read from static
    /// initialisers): any error gives the defaults.
    /// </summary>
    public static class ConfigAPI
    {
        private static readonly object ConfigLock = new object();

        public static string GetValue(string key, string defaultValue = "")
        {
            return GetValues(new[] { key }, new[] { defaultValue })[0];
        }

        /// <summary>
        /// A key missing from the file gives its default (defaultValues[i], or "" without one).
        /// </summary>
        public static string[] GetValues(string[] keys, string[] defaultValues = null)
        {
            string[] ret = new string[keys.Length];
            lock (ConfigLock)
            {
                for (int i = 0; i < keys.Length; i++)
                {
                    ret[i] = defaultValues != null && i < defaultValues.Length ? defaultValues[i] : string.Empty;
                }

                try
                {
                    using (Xmlconfig config = new Xmlconfig(Variables.AvConfigFile, true) { CommitOnUnload = false })
                    {
                        var settings = config.Settings.Children();
                        for (int i = 0; i < keys.Length; i++)
                        {
                            ConfigSetting setting = settings.FirstOrDefault(x => x.Name == keys[i]);
                            if (setting?.node.Attributes?["value"] != null)
                            {
                                ret[i] = setting.Value;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MyLoggers.AvLog2Error("ConfigAPI.GetValues()", ex);
                }
            }

            return ret;
        }

        public static void AddValue(string key, string value)
        {
            lock (ConfigLock)
            {
                try
                {
                    using (Xmlconfig config = new Xmlconfig(Variables.AvConfigFile, true))
                    {
                        config.Settings[key].Value = value;
                    }
                }
                catch (Exception ex)
                {
                    MyLoggers.AvLog2Error("ConfigAPI.AddValue(" + key + ")", ex);
                }
            }
        }
    }
}
