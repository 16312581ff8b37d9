using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GlobalStuff;
using GlobalStuff.ComBasic.LowLevelLogic;
using LandeFenService;
using ServiceManagers.ServiceRoutine;
using ServiceManagers.TCP;
using Xunit;

namespace Security.Tests
{
    /// <summary>The service's own routines: the old-log sweep, the security-centre messages, the stop signal, OnStop under mono-service.</summary>
    [Collection("Service")]
    public class RoutineTests
    {
        private static string[] NewLines(string path, long offset)
        {
            using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = Math.Min(offset, stream.Length);
                return new StreamReader(stream).ReadToEnd().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        [Fact]
        public void LogSweep_RemovesLogsOlderThan30Days_KeepsNewerOnes()
        {
            ServiceFixture.Start();
            string old = Variables.LogFolder + "sweep-old.log", recent = Variables.LogFolder + "sweep-new.log";
            File.WriteAllText(old, "old");
            File.WriteAllText(recent, "new");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-31));
            File.SetLastWriteTime(recent, DateTime.Now.AddDays(-29));
            try
            {
                // The daily sweep OnServiceStart set up (first run 30 s after start), run now.
                var timer = (Timer)typeof(ServiceRoutines).GetField("deprecatedLogsCheckTimer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                timer.Change(0, (int)TimeSpan.FromDays(1).TotalMilliseconds);
                Assert.True(Util.RetryUntil(() => !File.Exists(old), 5000, 100));
                Assert.True(File.Exists(recent));
            }
            finally
            {
                File.Delete(old);
                File.Delete(recent);
            }
        }

        [Fact]
        public void WscSendMsg_RunsTheHelper_RegistrationFirstThenTheMessage()
        {
            // On-access started by the engine init (trial running) sends its own message: let it settle.
            Assert.True(ServiceFixture.WaitSavapiFree());
            ServiceFixture.EnsureTrial();
            Thread.Sleep(1500);
            // As in a freshly started service: not registered yet.
            var status = typeof(WSC).GetField("registrationStatus", BindingFlags.NonPublic | BindingFlags.Static);
            status.SetValue(null, Enum.ToObject(status.FieldType, 0));
            string log = Variables.LogFolder + "avsync.log";
            long offset = File.Exists(log) ? new FileInfo(log).Length : 0;

            WSC.SendMsg("disable");
            string[] sent = null;
            Assert.True(Util.RetryUntil(() => (sent = NewLines(log, offset).Select(l => l.Substring(20)).ToArray()).Contains("disable"), 15000, 100));
            Assert.Equal("register", sent[0]);   // (the definitions-age check may add its "expired" meanwhile)
        }

        [Fact]
        public void StopSignal_WakesTheEventsThread_WhichEnds()
        {
            ServiceFixture.Start();
            EventWaitHandle quit = null;
            Assert.True(Util.RetryUntil(() => EventWaitHandle.TryOpenExisting(Variables.SvcEventIDs[(int)Variables.SvcEvent.StoppingSvc], out quit), 5000, 100));
            try
            {
                ServiceRoutines.RaiseServiceStopInternalSignal();
                Thread.Sleep(500);
                Assert.False(quit.WaitOne(0));   // the events thread took the signal
                Assert.True(Variables.SetLandeFenSvcEvent(Variables.SvcEvent.StoppingSvc));
                Thread.Sleep(500);
                Assert.True(quit.WaitOne(0));    // and waits no more: it has ended
            }
            finally
            {
                Variables.StoppingService = false;
                quit.Dispose();
            }
        }

        /// <summary>
        /// The service as README runs it (mono-service from bin/; --no-daemon so the test can wait for it): an on-access
        /// detection is counted in memory only, SIGTERM makes OnStop write it to the statistics file and the process ends.
        /// Port 7172 is the fixture's: its TCP server is stopped meanwhile and started again after.
        /// </summary>
        [Fact]
        public void MonoService_Sigterm_OnStopWritesTheStatistics_ProcessEnds()
        {
            ServiceFixture.EnsureTrial();
            string folder = Path.Combine(Path.GetTempPath(), "svc-" + Guid.NewGuid().ToString("N")), bin = Variables.CProgramFiles;
            Directory.CreateDirectory(folder);
            string oldAction = StaticComUi.GetConfigValue(Enums.ConfigKeys.OAAutomaticAction, "");
            Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.OAAutomaticAction, Enums.OAActionOnDetection.DeleteFile));
            Func<string> stats = () => new TxtDeserializer(StaticComUi.ServiceQuery(Enums.SvCmd.RaGetStatistics, string.Empty)?.DataStr ?? "0:").GetNextString();
            Func<string> saved = () => File.Exists(Variables.StatsFile) ? File.ReadLines(Variables.StatsFile).LastOrDefault()?.Substring(14) : null;
            Process svc = null;
            Tcp.StopInstance();
            try
            {
                var psi = new ProcessStartInfo("mono-service", $"--no-daemon -l:{folder}.lock -d:{bin} {bin}LandeFenService.exe") { UseShellExecute = false, WorkingDirectory = bin };
                psi.EnvironmentVariables["MONO_IOMAP"] = "all";
                psi.EnvironmentVariables["SAVAPI_ONACCESS_FOLDERS"] = folder;
                svc = Process.Start(psi);
                Assert.True(Util.RetryUntil(() => StaticComUi.ServiceQuery(Enums.SvCmd.RaGetOnAccessActualStatus, string.Empty)?.DataStr == "1", 60000, 500));
                string before = stats(), after = null;
                File.WriteAllText(Path.Combine(folder, "eicar.com"), @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
                Assert.True(Util.RetryUntil(() => (after = stats()) != before, 15000, 250));
                Assert.NotEqual(after, saved());

                Process.Start("kill", svc.Id.ToString()).WaitForExit();
                Assert.True(svc.WaitForExit(90000));   // (Mono may wait out a parked thread-pool worker: up to a minute, rarely)
                Assert.Equal(after, saved());
            }
            finally
            {
                if (svc != null && !svc.HasExited)
                {
                    svc.Kill();
                    svc.WaitForExit();
                }
                Tcp.Srv = null;
                Tcp.Start();
                StaticComUi.SetConfigValue(Enums.ConfigKeys.OAAutomaticAction, oldAction);
                Directory.Delete(folder, true);
                File.Delete(folder + ".lock");
            }
        }
    }
}
