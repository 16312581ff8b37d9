using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using GlobalStuff;
using GlobalStuff.ComBasic.LowLevelLogic;
using ICoreAntiVirusGw;
using Newtonsoft.Json;
using ServiceManagers.API;
using ServiceManagers.AviraBridge;
using Xunit;
using static DormeNix.UpdateHistoryConnector;

namespace Security.Tests
{
    /// <summary>
    /// Updates as the GUI (StaticComUi.StartUpdate) and the gateway (StartUpdate) start them, from an update folder the
    /// test writes (UpdateIdxUrl = its file: URL). The definitions, the config and the update history are restored.
    /// </summary>
    [Collection("Service")]
    public class UpdateTests : IDisposable
    {
        private const string Marker = "LANDEFEN-UPDATE-TEST-SIGNATURE";
        /// <summary>
        /// A fresh folder per test instance, so parallel or leftover runs never share update files.
        /// </summary>
        private readonly string source = Path.Combine(Path.GetTempPath(), "lf-update-" + Guid.NewGuid().ToString("N"));
        private readonly string vdfText, configText, historyText;

        public UpdateTests()
        {
            ServiceFixture.EnsureTrial();
            Assert.True(ServiceFixture.WaitSavapiFree());
            vdfText = File.ReadAllText(Path.Combine(Variables.SavapiFolder, "signatures.vdf"));
            configText = File.ReadAllText(Variables.AvConfigFile);
            historyText = File.Exists(Variables.UpdateHistoryDbFile) ? File.ReadAllText(Variables.UpdateHistoryDbFile) : null;
            Directory.CreateDirectory(Path.Combine(source, "savapi"));
            Directory.CreateDirectory(Path.Combine(source, "idx"));
            // Updates read from the test folder through this file: URL instead of a remote source.
            Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.UpdateIdxUrl, new Uri(source).AbsoluteUri));
            Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.ODActionOnDetection, Enums.ODActionOnDetection.ProvideFeedback));
        }

        public void Dispose()
        {
            ServiceFixture.WaitSavapiFree();
            // Both engine folders get the original definitions back before the reload, so the
            // engine drops the test signature.
            foreach (var folder in new[] { Variables.SavapiFolder, Variables.SavapiFolder2 })
                if (Directory.Exists(folder))
                    File.WriteAllText(Path.Combine(folder, "signatures.vdf"), vdfText);
            BridgeOnAccess.OnSavapiReload();
            Avira.SavapiNET.Savapi.ReloadEngine(new Avira.SavapiNET.SavapiGlobalInitProperties { ProductId = 12485u, EngineDirectoryPath = Variables.SavapiFolder, VdfsDirectoryPath = Variables.SavapiFolder });
            // The config file is restored first, then the versions are rewritten from the reloaded
            // engine, so Vdf matches the installed definitions.
            File.WriteAllText(Variables.AvConfigFile, configText);
            Variables.LastUpdate = null;
            BridgeOnAccess.WriteSavapiVersionsToConfig("UpdateTests");
            // No history file before the test means none must remain after it.
            if (historyText == null)
                File.Delete(Variables.UpdateHistoryDbFile);
            else
                File.WriteAllText(Variables.UpdateHistoryDbFile, historyText);
            Directory.Delete(source, true);
        }

        /// <summary>Runs an update as the Update screen does; returns the status lines up to "FINISHED".</summary>
        private static List<string> GuiUpdate()
        {
            var lines = new List<string>();
            var finished = new ManualResetEventSlim();
            // The callback can run on another thread, hence the lock; the joined lines show the
            // progress in a failure message.
            Assert.True(StaticComUi.StartUpdate(msg => { lock (lines) lines.Add(msg); if (msg == "FINISHED") finished.Set(); }), string.Join(" | ", lines));
            Assert.True(finished.Wait(120000), string.Join(" | ", lines));
            Assert.True(ServiceFixture.WaitSavapiFree(5000), "engine slot not released");
            return lines;
        }

        /// <summary>Scans path as the GUI does; returns the detection messages.</summary>
        private static List<string> Scan(string path)
        {
            var detections = new List<string>();
            var finished = new ManualResetEventSlim();
            Assert.True(StaticComUi.StartScan(Enums.SvCmd.CustomScan, path, (msg, cmd) =>
            {
                if (cmd == Enums.SvCmd.ScanDetection)
                    lock (detections) detections.Add(msg);
                if (cmd == Enums.SvCmd.ScanStage_ActionOnDetectionFinished || cmd == Enums.SvCmd.Error)
                    finished.Set();
            }));
            Assert.True(finished.Wait(60000));
            Assert.True(ServiceFixture.WaitSavapiFree(10000));
            return detections;
        }

        private static List<UpdateHistoryFileRaw> History()
        {
            var dto = StaticComUi.ServiceQuery(Enums.SvCmd.GetUpdateWindowParams, string.Empty);
            return JsonConvert.DeserializeObject<List<UpdateHistoryFileRaw>>(dto.DataStr) ?? new List<UpdateHistoryFileRaw>();
        }

        /// <summary>The product idx: 3rd and 4th lines HASH= and VERSION=, last line the SHA-256 of the lines before it.</summary>
        private void WriteIdx(string version)
        {
            // HASH, SIZE and VERSION sit on fixed lines; the checksum is the hex SHA-256 of
            // exactly these ASCII bytes, trailing newline included.
            string payload = "[LandeFen]\nNAME=LandeFen\nHASH=" + new string('0', 64) + "\nVERSION=" + version + "\nSIZE=0\n";
            using (var sha = SHA256.Create())
                File.WriteAllText(Path.Combine(source, "idx", "landefen-product.idx"), payload + Util.ByteArrayToHexStr(sha.ComputeHash(Encoding.ASCII.GetBytes(payload))) + "\n");
        }

        [Fact]
        public void Update_NewDefinitions_Installed_RecordedAndDetected_ThenNothingToUpdate()
        {
            var installed = Version.Parse(Regex.Match(vdfText, @"version=(\S+)").Groups[1].Value);
            string offered = new Version(installed.Major, installed.Minor, installed.Build, installed.Revision + 1).ToString();
            // The appended line carries the marker as hex bytes; TrimEnd keeps it from following
            // an empty line.
            File.WriteAllText(Path.Combine(source, "savapi", "signatures.vdf"), vdfText.Replace("version=" + installed, "version=" + offered).TrimEnd('\n')
                + "\nUpdate-Test-Signature|virus|" + Util.ByteArrayToHexStr(Encoding.ASCII.GetBytes(Marker)) + "\n");
            string sample = Path.Combine(source, "sample.txt");
            File.WriteAllText(sample, "before " + Marker + " after");
            int before = History().Count;
            // not verified recently: the update waits for the re-check it triggers (the trial is checked locally)
            Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.LastLicenseVerification, string.Empty));

            var lines = GuiUpdate();
            Assert.Contains("Success", lines);
            Assert.DoesNotContain("FAILED", lines);
            var history = History();
            // Exactly one history entry per successful update.
            Assert.Equal(before + 1, history.Count);
            Assert.Equal(offered, history.Last().VDFVersion);
            Assert.Equal(Variables.Version, history.Last().ProductVersion);
            Assert.Equal(offered, StaticComUi.GetConfigValue(Enums.ConfigKeys.Vdf));
            // The update must have re-run the license check, leaving a timestamp within the last
            // minute.
            Assert.InRange(Util.SafeConvertStringToDatetime(StaticComUi.GetConfigValue(Enums.ConfigKeys.LastLicenseVerification)), DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.Contains(Scan(sample), d => d.Contains("Update-Test-Signature"));

            // The same folder still offers the now installed version, so a second run finds
            // nothing newer.
            lines = GuiUpdate();
            Assert.Contains("Nothing to update", lines);
            Assert.DoesNotContain("FAILED", lines);
        }

        [Fact]
        public void Update_UnreachableSource_ReportsError_ReleasesSlot_GuiAndGateway()
        {
            // The idx cannot be read from a folder that does not exist.
            Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.UpdateIdxUrl, new Uri(Path.Combine(source, "missing")).AbsoluteUri));

            var lines = GuiUpdate();
            Assert.Contains("Error", lines);
            Assert.Contains("FAILED", lines);
            Assert.DoesNotContain("Success", lines);

            // The gateway starts the update silently and reports Success even though it will fail;
            // the test then only requires that the engine slot is freed and a scan still works.
            Assert.Equal(ApiResult.Success, new CoreAntiVirusGateway.CoreAntiVirusGateway().StartUpdate());
            Assert.True(ServiceFixture.WaitSavapiFree(60000), "engine slot not released after the silent update");
            File.WriteAllText(Path.Combine(source, "clean.txt"), "clean");
            Assert.Empty(Scan(source));
        }

        [Fact]
        public void ScheduledUpdate_NegativeIntervalHour_FiresAfterThatManySeconds_ThenIntervalBackTo2()
        {
            File.WriteAllText(Path.Combine(source, "savapi", "signatures.vdf"), vdfText);
            int before = History().Count;
            // A negative hour count fires after that many seconds, here one, well inside the 30 s
            // poll.
            Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.UpdateIntervalHour, -1));
            Assert.True(Util.RetryUntil(() => History().Count == before + 1, 30000, 250), "no scheduled update");
            Assert.Equal("2", StaticComUi.GetConfigValue(Enums.ConfigKeys.UpdateIntervalHour));
        }

        [Fact]
        public void ProductIdx_OlderOrEqualVersion_DownloadsNothing()
        {
            // Both an older and the equal version must be refused.
            foreach (var version in new[] { "1.0.0.0", Variables.Version })
            {
                WriteIdx(version);
                var lines = GuiUpdate();
                Assert.Contains(" -> no newer version", lines);
                Assert.DoesNotContain("Downloading update...", lines);
            }
            Assert.False(File.Exists(Variables.CProgramData + UpdateApi.AppUpdateInstallerFilename));
        }
    }
}
