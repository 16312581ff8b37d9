using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ConfigManager;
using ConfigManager.XmlWrapper;
using GlobalStuff;
using GlobalStuff.ComBasic;
using GlobalStuff.ComBasic.LowLevelLogic;
using ICoreAntiVirusGw;
using ServiceManagers.API;
using Xunit;

namespace Security.Tests
{
    /// <summary>Settings and the data the GUI's screens ask for on opening, through StaticComUi as the GUI asks.</summary>
    [Collection("Service")]
    public class SettingsTests
    {
        /// <summary>
        /// The standard antivirus test file, which scanners report as a detection.
        /// </summary>
        private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

        /// <summary>Puts the keys back as found: a stored value is set again, a missing key is cleared through the service (so the running parts drop it) and removed from av.config.</summary>
        private sealed class KeepConfig : IDisposable
        {
            private readonly Dictionary<Enums.ConfigKeys, string> old;

            public KeepConfig(params Enums.ConfigKeys[] keys)
            {
                // A null value marks a key that was absent, which Dispose then removes from the
                // file.
                old = keys.ToDictionary(k => k, k => ConfigAPI.GetValue(k.ToString(), null));
            }

            public void Dispose()
            {
                foreach (var kv in old)
                {
                    // Cleared through the service first so the running parts see the change; a
                    // file edit alone would not notify them.
                    StaticComUi.SetConfigValue(kv.Key, kv.Value ?? "");
                    if (kv.Value == null)
                    {
                        using (var config = new Xmlconfig(Variables.AvConfigFile, false))
                        {
                            config.Settings[kv.Key.ToString()].Remove();
                        }
                    }
                }
            }
        }

        private static string[] Fields(Enums.SvCmd cmd, char splitter = '|')
        {
            // dto?.Type makes a null answer fail the assertion instead of throwing a
            // NullReferenceException.
            Dto dto = StaticComUi.ServiceQuery(cmd, string.Empty, 3000);
            Assert.Equal(cmd, dto?.Type);
            return dto.DataStr.Split(splitter);
        }

        /// <summary>
        /// Field 7 of the overview is the next scheduled scan.
        /// </summary>
        private static DateTime NextScan() => Util.SafeConvertStringToDatetime(Fields(Enums.SvCmd.GetOverviewWindowParams)[7]);

        [Fact]
        public void ConfigValues_SetAreReadBackAtTheirIndices_SurviveAReloadFromFile_AndShowOnTheConfigurationScreen()
        {
            ServiceFixture.Start();
            using (new KeepConfig(Enums.ConfigKeys.OdAdware, Enums.ConfigKeys.OdPua))
            {
                Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.OdAdware, true));
                Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.OdPua, false));

                // Values come back in key order, with booleans stored as "1" and "0"; "x" and "y"
                // would only appear if a key were missing.
                Assert.Equal(new[] { "1", "0" }, StaticComUi.GetConfigValues(new[] { Enums.ConfigKeys.OdAdware, Enums.ConfigKeys.OdPua }, new[] { "x", "y" }));
                // CommitOnUnload is off so reading the file back does not write it.
                using (var reloaded = new Xmlconfig(Variables.AvConfigFile, false) { CommitOnUnload = false })
                {
                    Assert.Equal("1", reloaded.Settings["OdAdware"].Value);
                    Assert.Equal("0", reloaded.Settings["OdPua"].Value);
                }
                // ConfigurationView: DPFS is field 2, DPUP field 3.
                var view = Fields(Enums.SvCmd.GetConfigWindowParams, Constants.ConfigViewSettingsCategorySplitter[0]);
                Assert.True(Util.SafeConvertBool(view[2]));
                // A default of true makes an unparsable value fail the assertion.
                Assert.False(Util.SafeConvertBool(view[3], true));
            }
        }

        [Fact]
        public void Schedule_SetOrLoadedAtStart_IsTheNextScanTheOverviewShows_ADayPastTheMonthEndRunsOnItsLastDay()
        {
            ServiceFixture.EnsureTrial();
            var keys = new[] { Enums.ConfigKeys.AutomaticScanIntervalType, Enums.ConfigKeys.AutomaticScanDayInMonth, Enums.ConfigKeys.AutomaticScanHour, Enums.ConfigKeys.AutomaticScanMinutes };
            using (new KeepConfig(keys))
            {
                // Daily, as the Scan screen's spinners and interval box write it; hours away so nothing runs.
                int hour = (DateTime.Now.Hour + 3) % 24;
                Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.AutomaticScanHour, hour));
                Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.AutomaticScanMinutes, 17));
                Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.AutomaticScanIntervalType, Enums.ScheduledScanIntervalType.None));
                DateTime next = NextScan();
                Assert.Equal(hour, next.Hour);
                Assert.Equal(17, next.Minute);
                // Three hours ahead less at most 59 minutes keeps the run at least 2 h away.
                Assert.InRange(next, DateTime.Now.AddHours(2), DateTime.Now.AddHours(24));
                // Scan window fields 3, 6 and 7 are the interval type, hour and minute.
                Assert.Equal(new[] { "0", hour.ToString(), "17" }, Fields(Enums.SvCmd.GetScanWindowParams).Where((f, i) => i == 3 || i == 6 || i == 7));

                // Stored without the change event (as after a restart): the scheduler's start loads it.
                ConfigAPI.AddValue(Enums.ConfigKeys.AutomaticScanHour.ToString(), ((hour + 2) % 24).ToString());
                ScanApi.InitScanScheduler();
                Assert.Equal((hour + 2) % 24, NextScan().Hour);

                // Monthly on day 31: the month's last day at that time, not a retry seven minutes later.
                Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.AutomaticScanDayInMonth, 31));
                Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.AutomaticScanIntervalType, Enums.ScheduledScanIntervalType.Monthly));
                next = NextScan();
                // Day 31 clamps to the month's last day, e.g. 28 or 29 in February.
                Assert.Equal(DateTime.DaysInMonth(next.Year, next.Month), next.Day);
                Assert.Equal(17, next.Minute);
                // More than an hour ahead rules out a near-term retry being shown instead.
                Assert.True(next > DateTime.Now.AddHours(1));
            }
            // Rebuilt after the keys are restored, because a removed key is deleted from the file
            // without a change event.
            ScanApi.InitScanScheduler();
        }

        [Fact]
        public void SetValues_AnUnchangedFirstPairThenAChangedScheduleKey_TheChangeIsApplied()
        {
            ServiceFixture.EnsureTrial();
            using (new KeepConfig(Enums.ConfigKeys.AutomaticScanIntervalType, Enums.ConfigKeys.AutomaticScanHour, Enums.ConfigKeys.AutomaticScanMinutes))
            {
                int hour = (DateTime.Now.Hour + 3) % 24;
                Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.AutomaticScanIntervalType, Enums.ScheduledScanIntervalType.None));
                Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.AutomaticScanHour, hour));
                Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.AutomaticScanMinutes, 17));
                // The first pair is unchanged and the second differs; the change must still reach
                // the scheduler.
                ConfigApi.SetValues(Enums.ConfigKeys.AutomaticScanHour, hour, Enums.ConfigKeys.AutomaticScanMinutes, 43);
                Assert.Equal(43, NextScan().Minute);
            }
            ScanApi.InitScanScheduler();
        }

        [Fact]
        public void Exclusion_SetThroughConfigurationKeys_IsSkippedByACustomScan_LastScanShowsOnOverview()
        {
            // A custom scan needs the engine initialized and idle.
            Assert.True(ServiceFixture.WaitSavapiFree());
            ServiceFixture.EnsureTrial();
            string root = Path.Combine(Path.GetTempPath(), "cfg_" + Guid.NewGuid().ToString("N"));
            string excluded = Path.Combine(root, "Excl");
            Directory.CreateDirectory(excluded);
            File.WriteAllText(Path.Combine(root, "inc.com"), Eicar);
            File.WriteAllText(Path.Combine(excluded, "exc.com"), Eicar);
            var messages = new List<Tuple<Enums.SvCmd, string>>();
            var done = new ManualResetEventSlim();
            try
            {
                using (new KeepConfig(Enums.ConfigKeys.UpdateWhitelist, Enums.ConfigKeys.FoldersExcludedFromScan, Enums.ConfigKeys.ODActionOnDetection))
                {
                    // As ConfigurationView saves its list (both keys) and ScanView its "ignore" choice.
                    Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.UpdateWhitelist, excluded));
                    Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.FoldersExcludedFromScan, excluded));
                    Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.ODActionOnDetection, Enums.ODActionOnDetection.ProvideFeedback));
                    // This view's fields split on '<'; field 8 holds the exclusion list.
                    Assert.Equal(excluded, Fields(Enums.SvCmd.GetConfigWindowParams, '<')[8]);

                    StaticComUi.StartScan(Enums.SvCmd.CustomScan, root, (msg, cmd) =>
                    {
                        lock (messages) messages.Add(Tuple.Create(cmd, msg));
                        // Error also ends the wait, so a failing scan does not take the full 60 s.
                        if (cmd == Enums.SvCmd.ScanStage_ActionOnDetectionFinished || cmd == Enums.SvCmd.Error) done.Set();
                    });
                    Assert.True(done.Wait(60000));
                    // Waits for the engine to go idle before the config is restored, so the
                    // restore does not overlap the scan.
                    Assert.True(ServiceFixture.WaitSavapiFree());
                }
                var detections = messages.Where(m => m.Item1 == Enums.SvCmd.ScanDetection).Select(m => m.Item2).ToList();
                Assert.Contains(detections, d => d.Contains("inc.com"));
                // Some messages carry no text.
                Assert.DoesNotContain(messages, m => m.Item2 != null && m.Item2.Contains("exc.com"));
                // ProvideFeedback takes no action on the file, so the excluded file must still
                // exist.
                Assert.True(File.Exists(Path.Combine(excluded, "exc.com")));

                // Overview's "last scan" (field 3) is the scan just run.
                Assert.InRange(Util.SafeConvertStringToDatetime(Fields(Enums.SvCmd.GetOverviewWindowParams)[3]), DateTime.Now.AddMinutes(-2), DateTime.Now);
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void ViewRequests_ReturnTheFieldsTheirViewsRead()
        {
            ServiceFixture.Start();
            // The field counts each view parses; a change here breaks the GUI's indexing.
            Assert.Equal(8, Fields(Enums.SvCmd.GetOverviewWindowParams).Length);
            Assert.Equal(4, Fields(Enums.SvCmd.GetAboutWindowParams).Length);
            Assert.Equal(8, Fields(Enums.SvCmd.GetScanWindowParams).Length);
            Assert.Equal(9, Fields(Enums.SvCmd.GetConfigWindowParams, Constants.ConfigViewSettingsCategorySplitter[0]).Length);
            Assert.Equal(3, Fields(Enums.SvCmd.GetRealtimeViewSettings).Length);
            // '\0' never occurs in the payload, so the whole JSON comes back as field 0.
            Assert.NotNull(Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(Fields(Enums.SvCmd.GetUpdateWindowParams, '\0')[0]));
        }

        [Fact]
        public void DeleteItemsFromOS_RemovesReportFiles_AMissingOneIsReported()
        {
            ServiceFixture.Start();
            Directory.CreateDirectory(Variables.LogFolder);
            // The path is built by concatenation, so LogFolder must end with a separator.
            string[] files = Enumerable.Range(0, 3).Select(i => Variables.LogFolder + "CfgTest" + Guid.NewGuid().ToString("N") + ".log").ToArray();
            foreach (var f in files)
            {
                File.WriteAllText(f, "report");
            }
            try
            {
                // As ReportView.DeleteItems sends the selected rows.
                Dto dto = StaticComUi.ServiceCommand(Enums.SvCmd.DeleteItemsFromOS, files[0] + "|" + files[1]);
                Assert.Equal(ApiResult.Success, dto.ApiResult);
                Assert.False(File.Exists(files[0]) || File.Exists(files[1]));

                // files[0] was deleted above, so it is now missing.
                string missing = files[0];
                dto = StaticComUi.ServiceCommand(Enums.SvCmd.DeleteItemsFromOS, files[2] + "|" + missing);
                // The existing file is still deleted; only the missing path is reported, in
                // ApiData.
                Assert.Equal(ApiResult.Error, dto.ApiResult);
                Assert.Contains(missing, dto.ApiData);
                Assert.False(File.Exists(files[2]));
            }
            finally
            {
                foreach (var f in files.Where(File.Exists))
                {
                    File.Delete(f);
                }
            }
        }
    }
}
