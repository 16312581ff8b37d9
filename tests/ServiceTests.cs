using System;
using System.IO;
using System.Linq;
using GlobalStuff;
using GlobalStuff.ComBasic.LowLevelLogic;
using ICoreAntiVirusGw;
using Xunit;

namespace Security.Tests
{
    /// <summary>The service's TCP server (started as OnStart does) answering clients as the GUI talks to it.</summary>
    [Collection("Service")]
    public class ServiceTests
    {
        [Fact]
        public void Handshake_ClientGetsTheServiceState()
        {
            Assert.True(StaticComUi.IsServiceAvailable());

            var com = new ComUi();
            var state = com.Init(LicensingManager.LicenseKeyForEncryption());
            com.CloseCom();
            Assert.Contains(state, new Enums.ServiceState?[] { Enums.ServiceState.SERVICE_STATE_PENDING, Enums.ServiceState.SERVICE_STATE_UNKNOWN, Enums.ServiceState.SavapiFree });
        }

        [Fact]
        public void Handshake_WithAnotherKey_IsRefusedAsChallengeMismatch()
        {
            var com = new ComUi();
            Assert.Equal(Enums.ServiceState.ChallengeMismatch, com.Init(LicensingManager.LicenseKeyForEncryption() + "x"));
            com.CloseCom();
        }

        [Fact]
        public void OneShotCommands_LeaveNoServerSocketOpen()
        {
            // connections to the service's port that the client closed and the server did not (CLOSE_WAIT)
            string port = ":" + Variables.TcpServerPort.ToString("X4");
            Func<int> closeWait = () => File.ReadAllLines("/proc/net/tcp").Skip(1).Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Count(f => f[1].EndsWith(port) && f[3] == "08");
            int before = closeWait();
            for (int i = 0; i < 10; i++)
            {
                Assert.Equal(ApiResult.Success, new CoreAntiVirusGateway.CoreAntiVirusGateway().GetStatistics(out _));
            }
            Assert.True(Util.RetryUntil(() => closeWait() <= before, 5000, 100), $"{closeWait()} left, {before} before");
        }

        [Fact]
        public void ConfigValue_SetThenGet_RoundTripsThroughTheService_MalformedSetIsRefused()
        {
            string old = StaticComUi.GetConfigValue(Enums.ConfigKeys.UpdateScheduled, "");
            try
            {
                Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.UpdateScheduled, "1"));
                Assert.Equal("1", StaticComUi.GetConfigValue(Enums.ConfigKeys.UpdateScheduled, "0"));

                // No "key|value" separator: the service answers WrongParameter.
                var dto = StaticComUi.ServiceCommand(Enums.SvCmd.SetConfigValue, "UpdateScheduled");
                Assert.Equal(Enums.SvCmd.SetConfigValue, dto.Type);
                Assert.Equal(ApiResult.WrongParameter, dto.ApiResult);
            }
            finally
            {
                StaticComUi.SetConfigValue(Enums.ConfigKeys.UpdateScheduled, old);
            }
        }
    }
}
