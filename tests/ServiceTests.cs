using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using GlobalStuff;
using GlobalStuff.ComBasic.LowLevelLogic;
using ICoreAntiVirusGw;
using ServiceManagers.TCP;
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
            // The engine initializes in the background, so a client may connect while it is still
            // pending.
            Assert.Contains(state, new Enums.ServiceState?[] { Enums.ServiceState.SERVICE_STATE_PENDING, Enums.ServiceState.SERVICE_STATE_UNKNOWN, Enums.ServiceState.SavapiFree });
        }

        [Fact]
        public void Handshake_WithAnotherKey_IsRefusedAsChallengeMismatch()
        {
            var com = new ComUi();
            // Any other key must fail the challenge; one extra character is enough.
            Assert.Equal(Enums.ServiceState.ChallengeMismatch, com.Init(LicensingManager.LicenseKeyForEncryption() + "x"));
            com.CloseCom();
        }

        [Fact]
        public void OneShotCommands_LeaveNoServerSocketOpen()
        {
            // connections to the service's port that the client closed and the server did not (CLOSE_WAIT)
            string port = ":" + Variables.TcpServerPort.ToString("X4");
            // Column 1 is the local address and column 3 the state; "08" is CLOSE_WAIT. The first
            // line is a header, and this works only on Linux.
            Func<int> closeWait = () => File.ReadAllLines("/proc/net/tcp").Skip(1).Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Count(f => f[1].EndsWith(port) && f[3] == "08");
            // A baseline, because sockets from other tests may already be in CLOSE_WAIT.
            int before = closeWait();
            for (int i = 0; i < 10; i++)
            {
                Assert.Equal(ApiResult.Success, new CoreAntiVirusGateway.CoreAntiVirusGateway().GetStatistics(out _));
            }
            // The server closes its end asynchronously, so this polls every 100 ms for up to 5 s.
            Assert.True(Util.RetryUntil(() => closeWait() <= before, 5000, 100), $"{closeWait()} left, {before} before");
        }

        // a connected pair of loopback sockets: the client's and the server's end
        private static Tuple<Socket, Socket> SocketPair()
        {
            // Port 0 lets the OS pick a free port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            client.Connect((IPEndPoint)listener.LocalEndpoint);
            var server = listener.AcceptSocket();
            // Stopping the listener does not close the socket it already accepted.
            listener.Stop();
            return Tuple.Create(client, server);
        }

        [Fact]
        public void ServerRead_PeerClosesMidMessage_EndsAsFailed()
        {
            var pair = SocketPair();
            pair.Item1.Send(new byte[] { 10, 1, 2, 3 });   // 3 bytes of a 10-byte message, then the client is gone
            pair.Item1.Close();
            var read = Task.Run(() => StaticSocket.SrvTcpRead(out _, out _, out _, new StaticSocket.TcpSessionContext(pair.Item2)));
            // The timeout catches a read that would hang waiting for the rest of the message.
            Assert.True(read.Wait(10000));
            Assert.False(read.Result);
            pair.Item2.Close();
        }

        [Fact]
        public void ServerWriteMsg_TwoThreadsOnOneSession_EveryMessageDecrypts()
        {
            var pair = SocketPair();
            byte[] key = Util.RandomByteArray(32);
            var srv = new StaticSocket.TcpSessionContext(pair.Item2) { TcpEncryptionKey = key };
            var cln = new StaticSocket.TcpSessionContext(pair.Item1) { TcpEncryptionKey = key };
            // Two senders of 200 each make the 400 reads below; interleaved writes on one session
            // must keep every frame whole.
            Action send = () => { for (int i = 0; i < 200; i++) StaticSocket.SrvTcpWriteMsg("message " + i, srv); };
            var senders = new[] { Task.Run(send), Task.Run(send) };
            for (int i = 0; i < 400; i++)
            {
                Assert.StartsWith("message ", StaticSocket.SrvTcpReadMsg(cln));
            }
            Task.WaitAll(senders);
            pair.Item1.Close();
            pair.Item2.Close();
        }

        [Fact]
        public void ConfigValue_SetThenGet_RoundTripsThroughTheService_MalformedSetIsRefused()
        {
            // Restored in the finally block; "" stands in when the key has no value.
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
