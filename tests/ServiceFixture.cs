using System.Net;
using System.Net.Sockets;
using GlobalStuff;
using ServiceManagers.AviraBridge;
using ServiceManagers.ServiceRoutine;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Starts the service's own parts in the test process once: what ServiceMainEntry.Main does
    /// before ServiceBase.Run, then LandeFenService.OnStart (licence init, ServiceRoutines.OnServiceStart:
    /// TCP server on 127.0.0.1:7172, engine init and update init in the background).
    /// Use it with [Collection("Service")] (shared fixture, tests one at a time) or call Start().
    /// </summary>
    public class ServiceFixture
    {
        private static readonly object sync = new object();
        private static bool started;
        // Kept referenced: a collected service object's finalizer (Dispose) would raise the stop signal.
        private static Host host;

        public ServiceFixture()
        {
            Start();
        }

        public static void Start()
        {
            lock (sync)
            {
                if (started)
                {
                    return;
                }
                // Fails here if another service already holds the port: the tests must talk to this one.
                var probe = new TcpListener(IPAddress.Loopback, Variables.TcpServerPort);
                probe.Start();
                probe.Stop();
                started = true;
                Variables.RunningAsService = true;
                Variables.CrtProcessType = Enums.LandeFenProcessType.Service;
                Dbg.Init("#");
                MyLogManager.MyLoggers.Init("avsvc");
                Localizer.Init();
                BridgeOnAccess.Init();
                DormeNix.Managers.StatManager.Init();
                (host = new Host()).Start();
            }
        }

        /// <summary>
        /// Waits (up to ms) until the engine is initialized and idle (ServiceState.SavapiFree), as
        /// ToogleBridge.Service_InitSavapi does; scans and updates need it.
        /// </summary>
        public static bool WaitSavapiFree(int ms = 30000)
        {
            Start();
            return Util.RetryUntil(() => ServiceRoutineManager.Service_SavapiBridgeState() == Enums.ServiceState.SavapiFree, ms, 250);
        }

        /// <summary>
        /// The gated features (scan, on-access, update, configuration) need a running trial: starts the
        /// installation's one trial through LicensingManager when none is running.
        /// </summary>
        public static void EnsureTrial()
        {
            Start();
            LicensingManager.ReloadLicenseInfoFile();
            if (!LicensingManager.ProductIsUnlocked)
            {
                Assert.True(LicensingManager.StartTrial_Sync("tester@example.com", out string error), error);
            }
        }

        private class Host : LandeFenService.LandeFenService
        {
            public void Start() => OnStart(new string[0]);
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
