using System;
using System.Collections.Generic;
using GlobalStuff;
using GlobalStuff.ComBasic.LowLevelLogic;
using ICoreAntiVirusGw;
using ICoreAntiVirusGw.Entities;
using ServiceManagers.API;
using ServiceManagers.AviraBridge;
using ServiceManagers.TCP;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The gateway (001) as other programs use it, against the service's parts in the test process: the values it
    /// sends and reads back as 008 types, and its own error paths. The other calls are tested with their areas
    /// (StatsTests, QuarantineServiceTests, LicensingTests, OnAccessTests, UpdateTests).
    /// </summary>
    [Collection("Service")]
    public class GatewayTests
    {
        private readonly CoreAntiVirusGateway.CoreAntiVirusGateway gw = new CoreAntiVirusGateway.CoreAntiVirusGateway();

        [Fact]
        public void EmptyArguments_AreWrongParameter_WithoutAConnection_NoServiceIsConnectionError()
        {
            ServiceFixture.Start();
            Tcp.StopInstance(); // nothing listens on the service's port now
            try
            {
                // Argument checks come before any connection attempt: these give WrongParameter
                // although nothing listens.
                Assert.Equal(ApiResult.WrongParameter, gw.SetLicenseKey("", "user@example.com"));
                Assert.Equal(ApiResult.WrongParameter, gw.SetLicenseKey("ABCD-EFGH", null));
                Assert.Equal(ApiResult.WrongParameter, gw.SetConfiguration(null));
                Assert.Equal(ApiResult.WrongParameter, gw.ReleaseFilesFromQuarantine(null));
                // An empty id list counts as wrong, not as nothing to do.
                Assert.Equal(ApiResult.WrongParameter, gw.DeleteFilesInQuarantine(new List<int>()));

                // A call that passes its checks does reach for the port; it fails with
                // ConnectionError and leaves the out value null.
                Assert.Equal(ApiResult.ConnectionError, gw.GetStatistics(out Statistics stats));
                Assert.Null(stats);
            }
            finally
            {
                Tcp.Srv = null; // Tcp.Start starts a new server only when none was started
                Tcp.Start();
            }
            // Later tests in the Service collection need the restarted server to answer again.
            Assert.True(StaticComUi.IsServiceAvailable());
        }

        [Fact]
        public void SetConfiguration_StoresWhatGetConfigurationReturns_OnAccessTypeRefused()
        {
            ServiceFixture.Start();
            Assert.Equal(ApiResult.Success, gw.GetConfiguration(out LandeFenConfiguration old));
            try
            {
                var hour = (DateTime.Now.Hour + 12) % 24; // no scheduled scan starts meanwhile
                var cfg = new LandeFenConfiguration
                {
                    ScheduledUpdateInterval = 5,
                    ScheduledScanParameters = new ScheduledScanParams(ScheduledScanParams.ScanIntervalType.Week, 0, (int)DayOfWeek.Friday, hour, 45, ScanType.CustomScan, "/tmp/gw_sched"),
                    ExcludedPathsFromScan = new List<string> { "/tmp/gw_a", "/tmp/gw_b" },
                    ExcludedFileExtensions = new List<string> { "gwx", "gwy" },
                    ExcludedProcesses = new List<string> { "gw1.exe", "gw2.exe" },
                };
                Assert.Equal(ApiResult.Success, gw.SetConfiguration(cfg));
                Assert.Equal(ApiResult.Success, gw.GetConfiguration(out LandeFenConfiguration got));
                Assert.Equal(5, got.ScheduledUpdateInterval);
                var p = got.ScheduledScanParameters;
                // A weekly schedule does not keep the day of the month: 0 was sent, 15 comes back.
                Assert.Equal((ScheduledScanParams.ScanIntervalType.Week, (int)DayOfWeek.Friday, 15, hour, 45, ScanType.CustomScan, "/tmp/gw_sched"),
                    (p.IntervalType, p.DayOfTheWeek, p.DayOfTheMonth, p.Hour, p.Minute, p.ScanType, p.CustomPath));
                Assert.Equal(cfg.ExcludedPathsFromScan, got.ExcludedPathsFromScan);
                Assert.Equal(cfg.ExcludedFileExtensions, got.ExcludedFileExtensions);
                Assert.Equal(cfg.ExcludedProcesses, got.ExcludedProcesses);

                // a monthly schedule carries the day of the month (the day of the week goes back to Wednesday)
                cfg.ScheduledScanParameters = new ScheduledScanParams(ScheduledScanParams.ScanIntervalType.Month, 27, 0, hour, 5, ScanType.FullScan, "");
                Assert.Equal(ApiResult.Success, gw.SetConfiguration(cfg));
                Assert.Equal(ApiResult.Success, gw.GetConfiguration(out got));
                p = got.ScheduledScanParameters;
                Assert.Equal((ScheduledScanParams.ScanIntervalType.Month, 27, (int)DayOfWeek.Wednesday, ScanType.FullScan),
                    (p.IntervalType, p.DayOfTheMonth, p.DayOfTheWeek, p.ScanType));

                // on-access is no scheduled scan type: refused, the schedule stays
                cfg.ScheduledScanParameters = new ScheduledScanParams(ScheduledScanParams.ScanIntervalType.Day, 1, 1, hour, 0, ScanType.OnAccess, "");
                Assert.Equal(ApiResult.WrongParameter, gw.SetConfiguration(cfg));
                // The error details name the refused field.
                Assert.Contains("ScanType", gw.LastErrorDetails);
                Assert.Equal(ApiResult.Success, gw.GetConfiguration(out got));
                Assert.Equal(ScheduledScanParams.ScanIntervalType.Month, got.ScheduledScanParameters.IntervalType);
            }
            finally
            {
                // Puts back the configuration read at the start, so these exclusions and schedules
                // do not reach other tests.
                Assert.Equal(ApiResult.Success, gw.SetConfiguration(old));
            }
        }

        [Fact]
        public void HealthStatus_CarriesExpiryVersionsAndTheRunningAction()
        {
            // A trial gives the health status an expiry and an activation id; the engine must be
            // free so the running action starts as None.
            ServiceFixture.EnsureTrial();
            Assert.True(ServiceFixture.WaitSavapiFree());

            Assert.Equal(ApiResult.Success, gw.GetHealthStatus(out HealthStatus hs));
            // The expiry comes back without its fractions of a second, so up to one second earlier
            // than the stored one.
            Assert.InRange(hs.LicenseExpirationDate, LicensingManager.ExpirationDate.AddSeconds(-1), LicensingManager.ExpirationDate);
            Assert.Equal(LicensingManager.ActivationID, hs.ActivationID);
            Assert.Equal(ConfigApi.GetValue(Enums.ConfigKeys.Vdf), hs.VirusDefinitionFileVersion);
            Assert.Equal(ConfigApi.GetValue(Enums.ConfigKeys.Eng), hs.EngineVersion);
            Assert.Equal((CurrentlyRunningActionType.RunningActionType.None, CurrentlyRunningActionType.RunningActionInitiatorType.Unknown),
                (hs.CurrentlyRunningAction.Action, hs.CurrentlyRunningAction.ActionInitiator));

            // each action the engine runs, as the scans and updates enter it, reads back as the 008 member of that name
            foreach (Enums.SavapiAction action in Enum.GetValues(typeof(Enums.SavapiAction)))
            {
                if (action == Enums.SavapiAction.None)
                    continue;
                // Cycles the initiator through the values 1 to 3, e.g. an action of value 4 gets 4
                // % 3 + 1 = 2.
                var initiator = (Enums.SavapiActionInitiator)((int)action % 3 + 1);
                // Entering the semaphore is what makes this the running action; it fails if
                // anything still holds the engine.
                Assert.Equal(ApiResult.Success, SavapiBridge.TryEnterSavapiSemaphore(Enums.SavapiActionCategory.User, action, initiator, "gw " + action, out string err));
                try
                {
                    Assert.Equal(ApiResult.Success, gw.GetHealthStatus(out hs));
                }
                finally
                {
                    // Left in finally so a failed call never leaves the engine held for the next
                    // action or test.
                    SavapiBridge.ExitSavapiSemaphore();
                }
                var running = hs.CurrentlyRunningAction;
                // UpUpdate is the one member whose 008 name differs: it reads back as Update.
                Assert.Equal(action == Enums.SavapiAction.UpUpdate ? "Update" : action.ToString(), running.Action.ToString());
                // Compared by name because the two enum types are distinct.
                Assert.Equal(initiator.ToString(), running.ActionInitiator.ToString());
                Assert.Equal("gw " + action, running.ActionData);
            }
        }
    }
}
