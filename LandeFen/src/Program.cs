using System;
using System.Runtime.CompilerServices;
using System.Threading;
using GlobalStuff;
using MyLogManager;

namespace LandeFen
{
	/// <summary>
	/// Entry point of LandeFen.exe. The service and the tray also start it with arguments for the
	/// licence jobs: "&lt;key&gt; &lt;email&gt;" activates, "FF" deactivates, "0" / "00" re-checks the
	/// activation (normal / short timeout). Those run without window, mutex or any WPF type, so they
	/// also run where WPF does not, and end with the exit code the caller reads. Any other start,
	/// e.g. the tray's "5", opens the GUI.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Held while the GUI runs; a second start finds it taken, brings the first to front and exits.
		/// </summary>
		private static Mutex singleInstanceMutex;

		[STAThread]
		public static int Main(string[] args)
		{
			Variables.CrtProcessType = Enums.LandeFenProcessType.Other;
			Dbg.Init("-GUI");
			MyLoggers.Init("avgui");
			Localizer.Init();
			// Loaded before the GUI too, so MainWindow's first-run test of RegisteredEmail sees the
			// stored licence rather than racing its own background load.
			LicensingManager.Init(null);

			if (args.Length == 2 || (args.Length == 1 && (args[0] == "FF" || args[0] == "0" || args[0] == "00")))
			{
				return RunLicenseMode(args);
			}

			singleInstanceMutex = new Mutex(true, Variables.GuiSingleInstanceMutexName, out bool createdNew);
			if (!createdNew)
			{
				MyLoggers.AvLog2("LandeFen.exe already running, bringing it to front");
				Variables.SetLandeFenGuiEvent(Variables.GuiEvent.BringToFront);
				return 0;
			}
			MyLoggers.AvLog2("LandeFen.exe started");

			RunGui();
			GC.KeepAlive(singleInstanceMutex);
			return 0;
		}

		/// <summary>
		/// Activation and deactivation exit 0 on success (the service's OnStart, RaSetLicenseKey and
		/// RaRevokeLicenseKey test for 0) and 1 otherwise. The re-check exits with
		/// Variables.LicenseVerificationGuiRetCode; the tray only logs it.
		/// </summary>
		private static int RunLicenseMode(string[] args)
		{
			string error;
			if (args.Length == 2)
			{
				MyLoggers.AvLog2("LandeFen.exe: license activation");
				if (LicensingManager.ActivateLicense_Sync(args[0], args[1], out error))
				{
					return 0;
				}
				MyLoggers.AvLog2Error("License activation failed: " + error);
				return 1;
			}
			if (args[0] == "FF")
			{
				MyLoggers.AvLog2("LandeFen.exe: license deactivation");
				if (LicensingManager.DeactivateLicense_Sync(out Enums.ResultCode rc, out error, true))
				{
					return 0;
				}
				MyLoggers.AvLog2Error($"License deactivation failed ({rc}): {error}");
				return 1;
			}
			var isActivated = LicensingManager.RecheckActivation_sync(out bool couldVerifyLicense, args[0] == "00");
			MyLoggers.AvLog2($"LandeFen.exe {args[0]}: license recheck => activated {isActivated}, verified {couldVerifyLicense}");
			return Variables.LicenseVerificationGuiRetCode;
		}

		/// <summary>
		/// Kept out of Main so that the WPF assemblies are loaded only when the GUI really starts.
		/// App.OnStartup creates the MainWindow.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void RunGui()
		{
			var app = new App();
			app.InitializeComponent();
			app.Run();
		}
	}
}
