using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GlobalStuff;
using GlobalStuff.ComBasic.LowLevelLogic;
using ICoreAntiVirusGw;
using ICoreAntiVirusGw.Entities;
using Xunit;

namespace Security.Tests
{
    /// <summary>Real-time (on-access) protection: on/off and status as the GUI, tray and gateway ask, detections in a watched folder.</summary>
    [Collection("Service")]
    public class OnAccessTests
    {
        /// <summary>
        /// The standard EICAR test string: engines report it as a detection although it is
        /// harmless, so the watched folder gets a real hit.
        /// </summary>
        private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

        /// <summary>
        /// Null when no reply comes back. The tests compare the result with "0" and "1", the off
        /// and on states.
        /// </summary>
        private static string Status() => StaticComUi.ServiceQuery(Enums.SvCmd.RaGetOnAccessActualStatus, string.Empty)?.DataStr;

        private static bool Gui(string onOff) => StaticComUi.ServiceCmdSucceeded(StaticComUi.ServiceCommand(Enums.SvCmd.OnAccessSvc, onOff), Enums.SvCmd.OnAccessSvc);

        private static string OnAccessLog(string file = null)
        {
            // FileShare.ReadWrite lets the read go ahead while the service still has the log open
            // for writing. OpenOrCreate makes a log not yet written read as empty instead of
            // throwing.
            using (var stream = new FileStream(file ?? Variables.LogFolder + "OnAccess.log", FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>A trial running, the engine free, and the start-up retry of on-access settled (it starts within 750 ms once the licence allows).</summary>
        private static void Prepare(string folder)
        {
            Assert.True(ServiceFixture.WaitSavapiFree());
            ServiceFixture.EnsureTrial();
            // 1500 ms is twice the 750 ms start-up retry, so a late start cannot flip the state in
            // the middle of a test.
            Thread.Sleep(1500);
            // This is set in the test process only. Passing null removes the variable, so the
            // toggle test runs with no watched folder.
            Environment.SetEnvironmentVariable("SAVAPI_ONACCESS_FOLDERS", folder);
        }

        [Fact]
        public void Toggle_FromGuiAndGateway_StatusReportsEachState_SameStateIsNoFailure()
        {
            Prepare(null);
            var gw = new CoreAntiVirusGateway.CoreAntiVirusGateway();
            try
            {
                Assert.True(Gui("0"));
                Assert.Equal("0", Status());
                // Turning it off a second time must still report success, because asking for the
                // state already in force is not a failure.
                Assert.True(Gui("0"));

                Assert.Equal(ApiResult.Success, gw.EnableRealTimeProtection(true));
                Assert.Equal("1", Status());
                // The same holds through the gateway: enabling twice is a success both times.
                Assert.Equal(ApiResult.Success, gw.EnableRealTimeProtection(true));
                Assert.True(gw.GetHealthStatus(out HealthStatus health) == ApiResult.Success && health.IsRealTimeProtectionEnabled);

                Assert.Equal(ApiResult.Success, gw.EnableRealTimeProtection(false));
                Assert.Equal("0", Status());
                Assert.True(Gui("1"));
                Assert.Equal("1", Status());
            }
            finally
            {
                // Leaves on-access off for the other tests of the shared collection, even when an
                // assert above failed.
                gw.EnableRealTimeProtection(false);
            }
        }

        [Fact]
        public void WatchedFolder_EicarQuarantined_CleanAndExcludedExtensionLeft_GuiActionDelete_OffStopsDetection()
        {
            string folder = Path.Combine(Path.GetTempPath(), "oa-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Prepare(folder);
            var gw = new CoreAntiVirusGateway.CoreAntiVirusGateway();
            // The old action, configuration and statistics are read before anything changes. The
            // finally block restores the first two, and the counter check measures against the
            // third.
            string oldAction = StaticComUi.GetConfigValue(Enums.ConfigKeys.OAAutomaticAction, "");
            Assert.Equal(ApiResult.Success, gw.GetConfiguration(out LandeFenConfiguration oldCfg));
            Assert.Equal(ApiResult.Success, gw.GetStatistics(out Statistics before));
            var quarantined = new List<int>();
            try
            {
                // The default action (nothing set) is the quarantine; extension "oax" is excluded through the gateway.
                Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.OAAutomaticAction, ""));
                Assert.Equal(ApiResult.Success, gw.GetConfiguration(out LandeFenConfiguration cfg));
                cfg.ExcludedFileExtensions = new List<string> { "oax" };
                Assert.Equal(ApiResult.Success, gw.SetConfiguration(cfg));
                // Off, then on, before any file is written, so the scan runs with the
                // configuration just set.
                Assert.True(Gui("0") && Gui("1"));

                string clean = Path.Combine(folder, "clean.txt"), excluded = Path.Combine(folder, "eicar.oax"), infected = Path.Combine(folder, "eicar.com");
                File.WriteAllText(clean, "nothing to see here");
                File.WriteAllText(excluded, Eicar);
                // Gives the clean and excluded files time to be seen before the infected one, so
                // their absence from the log below means something.
                Thread.Sleep(700);
                File.WriteAllText(infected, Eicar);

                QuarantineFile item = null;
                // Matching on folder picks out this test's item, since the quarantine may hold
                // others. item is assigned inside the lambda on the attempt that passes.
                Assert.True(Util.RetryUntil(() => !File.Exists(infected) && gw.GetQuarantineInfos(out List<QuarantineFile> list) == ApiResult.Success
                                                  && (item = list.FirstOrDefault(q => q.FilePath.Contains(folder))) != null, 15000, 250));
                // Recorded at once, so the finally block deletes the item even if a later assert
                // fails.
                quarantined.Add(item.Id);
                Assert.Contains("<MoveToQuarantine> <" + infected + ">", OnAccessLog());
                Assert.Contains("<DETECTION> <" + infected + ">", OnAccessLog(Variables.OnAccessAlertsLogFileName));
                Assert.Contains("eicar.com", StaticComUi.ServiceQuery(Enums.SvCmd.GetTrayBaloonMessageToBeDisplayed, string.Empty)?.DataStr);
                Assert.True(File.Exists(clean) && File.Exists(excluded));
                Assert.DoesNotContain("<" + clean + ">", OnAccessLog());
                Assert.DoesNotContain("<" + excluded + ">", OnAccessLog());

                // The action the GUI's Realtime screen writes: delete, nothing goes to the quarantine.
                Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.OAAutomaticAction, Enums.OAActionOnDetection.DeleteFile));
                string deleted = Path.Combine(folder, "eicar2.com");
                File.WriteAllText(deleted, Eicar);
                Assert.True(Util.RetryUntil(() => !File.Exists(deleted), 15000, 250));
                Assert.True(Util.RetryUntil(() => OnAccessLog().Contains("<DeleteFile> <" + deleted + ">"), 5000, 250));
                Assert.Equal(ApiResult.Success, gw.GetQuarantineInfos(out List<QuarantineFile> after));
                // Still exactly one item from this folder, because the delete action added none.
                Assert.Single(after, q => q.FilePath.Contains(folder));
                // 2 stands for eicar.com and eicar2.com. The check uses >= because the counter is
                // service-wide and may also count other detections.
                Assert.True(gw.GetStatistics(out Statistics stats) == ApiResult.Success && stats.OaDetectedFiles >= before.OaDetectedFiles + 2);

                // Off: nothing is scanned any more.
                Assert.True(Gui("0"));
                string late = Path.Combine(folder, "eicar3.com");
                File.WriteAllText(late, Eicar);
                // A fixed wait, since there is no event to poll for a detection that never
                // happens.
                Thread.Sleep(2000);
                Assert.True(File.Exists(late));
                Assert.DoesNotContain("<" + late + ">", OnAccessLog());
            }
            finally
            {
                Gui("0");
                Environment.SetEnvironmentVariable("SAVAPI_ONACCESS_FOLDERS", null);
                StaticComUi.SetConfigValue(Enums.ConfigKeys.OAAutomaticAction, oldAction);
                gw.SetConfiguration(oldCfg);
                // Only ids this test added are deleted.
                if (quarantined.Count > 0)
                    gw.DeleteFilesInQuarantine(quarantined);
                Directory.Delete(folder, true);
            }
        }
    }
}
