using System;
using System.IO;
using GlobalStuff;
using GlobalStuff.ComBasic.LowLevelLogic;
using ICoreAntiVirusGw;
using ICoreAntiVirusGw.Entities;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The licence rules: state read from the licence file, the trial (once, 14 days), expiry, feature gates, and
    /// activation / revocation through the service, which the licence-server stand-in always refuses. The GUI's side
    /// (a process other than the service) is played by switching Variables.RunningAsService off, so its records travel
    /// through the service's SetLicenseInfo.
    /// </summary>
    [Collection("Service")]
    public class LicensingTests : IDisposable
    {
        private static readonly LicensingManager.Feature[] Features = (LicensingManager.Feature[])Enum.GetValues(typeof(LicensingManager.Feature));

        public LicensingTests()
        {
            ResetInstallation();
        }

        public void Dispose()
        {
            Variables.RunningAsService = true;
            ResetInstallation();
        }

        /// <summary>
        /// The installation's reset: a fresh install has no licence file. Never used to forge a licence state.
        /// </summary>
        private static void ResetInstallation()
        {
            if (File.Exists(Variables.LicenseInfoFile))
                File.Delete(Variables.LicenseInfoFile);
            LicensingManager.ReadLicenseInfoFile();
        }

        private static void StartTrialAsGui(string email)
        {
            Variables.RunningAsService = false;
            Assert.True(LicensingManager.StartTrial_Sync(email, out string error), error);
        }

        private static string SendLicenseRecord(string[] fields)
        {
            var dto = StaticComUi.ServiceCommand(Enums.SvCmd.SetLicenseInfo, LicensingManager.SerializeLicenseInfo(fields));
            LicensingManager.ReadLicenseInfoFile();
            return dto?.DataStr;
        }

        [Fact]
        public void FreshInstall_HasNoLicence_EveryFeatureOff_GatewayScanRefused()
        {
            Assert.Equal(string.Empty, LicensingManager.RegisteredEmail);
            Assert.Equal(LicensingManager.ActivationTypes.Expired, LicensingManager.ActivationType);
            Assert.False(LicensingManager.ProductIsUnlocked);
            Assert.All(Features, f => Assert.False(LicensingManager.IsFeatureEnabled(f)));

            var gw = new CoreAntiVirusGateway.CoreAntiVirusGateway();
            Assert.Equal(ApiResult.FeatureNotEnabled, gw.StartScan(ScanType.QuickScan, ActionOnDetection.Ignore, ""));
            Assert.Equal(ApiResult.Success, gw.GetHealthStatus(out HealthStatus hs));
            Assert.Equal(ActivationType.Expired, hs.ActivationType);
        }

        [Fact]
        public void Trial_UnlocksFeaturesFor14Days_OnlyOnce()
        {
            StartTrialAsGui("user@example.com");

            // the service stored the record; a fresh read of the file gives the same licence
            LicensingManager.ReadLicenseInfoFile();
            Assert.Equal(LicensingManager.ActivationTypes.Trial, LicensingManager.ActivationType);
            Assert.Equal("user@example.com", LicensingManager.RegisteredEmail);
            Assert.InRange(LicensingManager.ExpirationDate, DateTime.Now.AddDays(Variables.TrialDurationDays).AddMinutes(-2), DateTime.Now.AddDays(Variables.TrialDurationDays));
            Assert.All(Features, f => Assert.True(LicensingManager.IsFeatureEnabled(f)));
            Assert.True(StaticComUi.IsServiceAvailable()); // the session key follows the new licence

            // the re-check of a trial is local; its verdict sets LastLicenseVerification, which the update waits for
            Assert.True(LicensingManager.RecheckActivation_sync(out bool verified, true) && verified);
            Assert.InRange(Util.SafeConvertStringToDatetime(StaticComUi.GetConfigValue(Enums.ConfigKeys.LastLicenseVerification)), DateTime.Now.AddMinutes(-1), DateTime.Now);
            var record = LicensingManager.DeserializeLicenseInfo(File.ReadAllText(Variables.LicenseInfoFile));

            // a second start is refused, by the client and by the service
            Assert.False(LicensingManager.StartTrial_Sync("other@example.com", out string error));
            Assert.False(string.IsNullOrEmpty(error));
            var second = (string[])record.Clone();
            second[1] = "other@example.com";
            second[7] = Util.SafeConvertDatetimeToString(DateTime.Now.AddMinutes(-1));
            second[3] = Util.SafeConvertDatetimeToString(DateTime.Now.AddMinutes(-1).AddDays(Variables.TrialDurationDays));
            Assert.NotEqual("1", SendLicenseRecord(second));
            Assert.Equal("user@example.com", LicensingManager.RegisteredEmail);
        }

        [Fact]
        public void RecordPastItsExpiry_StoredThroughSetLicenseInfo_IsExpired_FeaturesOff_YearlyRecordRefused()
        {
            StartTrialAsGui("user@example.com");
            var record = LicensingManager.DeserializeLicenseInfo(File.ReadAllText(Variables.LicenseInfoFile));

            // a yearly licence the licence server never activated is not stored
            var yearly = (string[])record.Clone();
            yearly[2] = ((int)LicensingManager.ActivationTypes.Yearly).ToString();
            yearly[3] = Util.SafeConvertDatetimeToString(DateTime.Now.AddDays(Variables.LicenseDurationDays));
            Assert.NotEqual("1", SendLicenseRecord(yearly));
            Assert.Equal(LicensingManager.ActivationTypes.Trial, LicensingManager.ActivationType);

            record[3] = Util.SafeConvertDatetimeToString(DateTime.Now.AddDays(-1));
            Assert.Equal("1", SendLicenseRecord(record));
            Assert.Equal(LicensingManager.ActivationTypes.Expired, LicensingManager.ActivationType);
            Assert.All(Features, f => Assert.False(LicensingManager.IsFeatureEnabled(f)));

            Assert.Equal(ApiResult.Success, new CoreAntiVirusGateway.CoreAntiVirusGateway().GetHealthStatus(out HealthStatus hs));
            Assert.Equal(ActivationType.Expired, hs.ActivationType);
        }

        [Fact]
        public void ActivationAndRevocation_ThroughTheService_AreRefused_NothingChanges()
        {
            StartTrialAsGui("user@example.com");
            var before = File.ReadAllText(Variables.LicenseInfoFile);
            var gw = new CoreAntiVirusGateway.CoreAntiVirusGateway();

            // RaSetLicenseKey runs "LandeFen.exe <key> <email>"; the licence server accepts no key
            Assert.Equal(ApiResult.Error, gw.SetLicenseKey("ABCD-EFGH-1234", "user@example.com"));
            Assert.Equal("1", gw.LastErrorDetails); // the GUI's exit code: refused
            Assert.Equal(before, File.ReadAllText(Variables.LicenseInfoFile));
            Assert.Equal(LicensingManager.ActivationTypes.Trial, LicensingManager.ActivationType);

            // RaRevokeLicenseKey runs "LandeFen.exe FF": a trial has no activation to revoke
            Assert.Equal(ApiResult.Error, gw.RevokeLicenseKey());
            Assert.Equal("1", gw.LastErrorDetails);
            Assert.False(LicensingManager.DeactivateLicense_Sync(out Enums.ResultCode rc, out _, true));
            Assert.Equal(Enums.ResultCode.NotActivated, rc);
            Assert.Equal(before, File.ReadAllText(Variables.LicenseInfoFile));
        }
    }
}
