/*
 * Main application window: it hooks process-wide exception logging, starts a background licence
 * load and builds a row of nine navigation buttons, each of which selects a tab by swapping the
 * window's DataContext for that tab's view model. SelectTab is the single path that changes tabs;
 * the button handlers and the public ActivateView_* methods all end there. A background thread
 * waits on named GUI events and forwards them to the current view or the dispatcher, and closing
 * the window sets exitingGuiApp so that loop stops before the process exits.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandeFen.Views;
using LandeFen.Windows;
using GlobalStuff;
using GlobalStuff.ComBasic.LowLevelLogic;
using MyLogManager;

namespace LandeFen
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		static MainWindow()
		{
		}

		/// <summary>
		/// Set by every constructor call, including one made with showWindow false, so the
		/// last-built instance is what this field refers to.
		/// </summary>
		public static Window MainWindowObj = null;

		/// <summary>
		/// Groups the controls and image paths for one navigation button so UpdateBtn can switch it
		/// between normal and pressed looks.
		/// </summary>
		private struct TabBtnContext
		{
			public Border btn;
			public Image img;
			public TextBlock txt;

			public string imgRes;
			public string imgResPressed;

			public TabBtnContext(Border btn, Image img, TextBlock txt, string imgRes, string imgResPressed)
			{
				this.btn = btn;
				this.img = img;
				this.txt = txt;
				this.imgRes = imgRes;
				this.imgResPressed = imgResPressed;
			}
		}

		/// <summary>
		/// Indexed by (int)MainWinTab, so entry order must match the enum order from Overview to
		/// Config.
		/// </summary>
		private TabBtnContext[] tabBtns;

		/// <summary>
		/// _itemCount marks the number of real tabs (nine) and bounds the button loop; None means
		/// no tab has been selected yet.
		/// </summary>
		public enum MainWinTab { Overview, Scan, Realtime, Update, Quarantine, Reports, About, License, Config, _itemCount, None };

		/// <summary>
		/// Set in OnClosing and read by the GUI event thread to end its wait loop.
		/// </summary>
		private bool exitingGuiApp;

		/// <summary>
		/// Holds the override cursor that was active before the hourglass was turned on, so turning
		/// it off can restore it.
		/// </summary>
		private static Cursor prevMouseCursor;

		private static bool showHourglass = false;
		public static bool ShowHourglass
		{
			get
			{
				return showHourglass;
			}
			set
			{
				try
				{
					var oldOverrideCursor = System.Windows.Input.Mouse.OverrideCursor;
					// For example, with an override of Hand, setting true stores Hand and shows
					// Wait; setting false restores Hand and clears the stored cursor.
					System.Windows.Input.Mouse.OverrideCursor = value ? System.Windows.Input.Cursors.Wait : prevMouseCursor;
					// Only a real change updates the saved cursor; setting true twice would
					// otherwise save Wait as the cursor to restore.
					if (value != showHourglass)
					{
						prevMouseCursor = value ? oldOverrideCursor : null;
						showHourglass = value;
					}
					else
					{
						MyLoggers.AvLog2Warn($"MainWindow.ShowHourglass.set({value}) found showHourglass == {showHourglass}");
					}
				}
				catch (Exception ex)
				{
					MyLoggers.OnInternalError($"MainWindow-ShowHourglass({value}) Exception: {ex.Message}----{Util.CallStack(4)}");
				}
			}
		}

		private static bool TabSwitchingDisabled = false;
		/// <summary>
		/// When true, SelectTab ignores every request, whether it comes from a click or from an
		/// ActivateView_* call.
		/// </summary>
		public static bool DisableTabSwitching
		{
			get
			{
				return TabSwitchingDisabled;
			}

			set
			{
				TabSwitchingDisabled = value;
			}
		}

		/// <summary>
		/// These two view models live as long as the window, so Scan and Quarantine keep their
		/// state across tab switches.
		/// </summary>
		public LandeFen.ViewModels.QuarantineViewModel QuarantineViewModel = new LandeFen.ViewModels.QuarantineViewModel();
		public LandeFen.ViewModels.ScanViewModel ScanViewModel = new LandeFen.ViewModels.ScanViewModel();

		public MainWinTab CrtSelectedTab { get; private set; } = MainWinTab.None;

		public MainWindow(bool showWindow = true)
		{
			MainWindowObj = this;

			// A hidden instance registers itself in MainWindowObj but skips handlers, controls and
			// the event thread.
			if (!showWindow)
			{
				return;
			}

			AppDomain.CurrentDomain.FirstChanceException += MyLoggers.FirstChanceExceptionLogger;

			AppDomain.CurrentDomain.UnhandledException += (object sender, UnhandledExceptionEventArgs eventArgs) =>
			{
				MyLoggers.OnInternalError($"Current Domain Unhandled Exception: {(eventArgs.ExceptionObject as Exception).ToString()}");
			};

			System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs eventArgs) =>
			{
				MyLoggers.OnInternalError($"Unobserved Task Exception: {eventArgs.Exception.ToString()}");
			};

			System.Windows.Application.Current.DispatcherUnhandledException += (object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs eventArgs) =>
			{
				MyLoggers.OnInternalError($"Dispatcher Unhandled Exception: {eventArgs.Exception.ToString()}");
			};

			AppDomain.CurrentDomain.ProcessExit += OnProcessExit;

			// Runs in the background, so RegisteredEmail may be read below before the load has
			// finished.
			Util.TaskRun("MainWindow-LicensingManager.Init", true, () => LicensingManager.loadLicenseInfoFile());

			PrepareService_Async();

			// Must run before InitializeAllButtons, which reads the named controls the XAML
			// creates.
			InitializeComponent();

			InitializeAllButtons();

			this.MainWindowReadyToShow = true;

			// Still None after construction, so Overview becomes the first tab and gets its view
			// model.
			if (CrtSelectedTab == MainWinTab.None) // No Tab selected yet
			{
				SelectTab(MainWinTab.Overview);
			}

			Show();

			// Started only after Show, so forwarded events find a visible window.
			Util.TaskRun("GuiEventsProcessor_Thread", true, GuiEventsProcessor_Thread);

			if(string.IsNullOrEmpty(LicensingManager.RegisteredEmail))
            {
				// ShowDialog is modal, so the constructor does not return until the welcome window
				// closes.
				new WelcomeWindow().ShowDialog();
            }
		}

		public bool MainWindowReadyToShow = false;

		private static void OnProcessExit(object sender, EventArgs e)
		{
		}

		public void PrepareService_Async()
		{
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			exitingGuiApp = true;
			// The flag is set first, so if this event wakes the GUI thread, the loop sees it and
			// exits instead of handling it.
			Variables.SetLandeFenGuiEvent(Variables.GuiEvent.ExitingLandeFenApp);
			ConfigurationView.OnGuiClosing();

			// Ends the process directly, so any code after this call never runs.
			Environment.Exit(0);
		}

		/// <summary>
		/// Runs on a background task, not the UI thread; anything that touches window state goes
		/// through the Dispatcher.
		/// </summary>
		public void GuiEventsProcessor_Thread()
		{
			EventWaitHandle[] guiEvents = null;
			// If the event handles cannot be created, the thread ends and no GUI events are
			// handled.
			if (!Util.InitEvtArray(Variables.GuiEventIDs, out guiEvents)) { return; }
			while (!exitingGuiApp)
			{
				int guiEventInd;
				Variables.GuiEvent guiEvent;
				try
				{
					// Blocks until any event fires and returns its array index.
					guiEventInd = WaitHandle.WaitAny(guiEvents);
					if (exitingGuiApp) { break; }
					// Treats the array position as the enum value, so Variables.GuiEventIDs must
					// be ordered like Variables.GuiEvent.
					guiEvent = (Variables.GuiEvent)guiEventInd;
					MyLoggers.AvLog2("Gepr->" + guiEventInd.ToString());
				}
				catch (Exception ex)
				{
					MyLoggers.AvLog2Error("GuiEventsProcessor_Thread WaitAny", ex);
					// A failed wait is logged and the loop waits again; it does not end the
					// thread.
					continue;
				}
				switch (guiEvent)
				{
					case Variables.GuiEvent.UpdateOnAccessStatus:
						// Only the Overview and Realtime views show on-access status; with any
						// other tab this event is dropped.
						switch (this.CrtSelectedTab)
						{
							case MainWinTab.Overview: 
								OverviewView.CrtObject?.UpdateOaStatus();
								break;
							case MainWinTab.Realtime: 
								RealtimeView.CrtObject?.UpdateOaStatus(); 
								break;
						}
						break;
					case Variables.GuiEvent.ReloadLicenseInfoFile:
						LicensingManager.ReloadLicenseInfoFile();
						break;
					case Variables.GuiEvent.BringToFront:
						this.Dispatcher.BeginInvoke(new Action(() =>
						{
							// A minimized or maximized window is restored to Normal; one that is
							// already Normal is activated to bring it forward.
							if (this.WindowState != WindowState.Normal)
							{
								this.WindowState = WindowState.Normal;
							}
							else
							{
								this.Activate();
							}
						}));
						break;
					default:
						MyLoggers.OnInternalError("Unhandled case in GuiEventsProcessor_Thread(): " + guiEventInd.ToString());
						break;
				}
			}
			Util.DisposeEvtArray(guiEvents);
		}

		private void InitializeAllButtons()
		{
			tabBtns = new TabBtnContext[]
			{
				new TabBtnContext(this.OverviewButton, this.OverviewButtonImage, this.OverviewButtonText, "Img/Buttons/Navigation/OverviewBtn.png", "Img/Buttons/Navigation/OverviewBtnPressed.png"),
				new TabBtnContext(this.ScanButton, this.ScanButtonImage, this.ScanButtonText, "Img/Buttons/Navigation/ScanBtn.png", "Img/Buttons/Navigation/ScanBtnPressed.png"),
				new TabBtnContext(this.RealtimeButton, this.RealtimeButtonImage, this.RealtimeButtonText, "Img/Buttons/Navigation/RealtimeBtn.png", "Img/Buttons/Navigation/RealtimeBtnPressed.png"),
				new TabBtnContext(this.UpdateButton, this.UpdateButtonImage, this.UpdateButtonText, "Img/Buttons/Navigation/UpdateBtn.png", "Img/Buttons/Navigation/UpdateBtnPressed.png"), 
				new TabBtnContext(this.QuarantineButton, this.QuarantineButtonImage, this.QuarantineButtonText, "Img/Buttons/Navigation/QuarantineBtn.png", "Img/Buttons/Navigation/QuarantineBtnPressed.png"), 
				new TabBtnContext(this.ReportsButton, this.ReportsButtonImage, this.ReportsButtonText, "Img/Buttons/Navigation/ReportsBtn.png", "Img/Buttons/Navigation/ReportsBtnPressed.png"),
				new TabBtnContext(this.AboutButton, this.AboutButtonImage, this.AboutButtonText, "Img/Buttons/Navigation/AboutBtn.png", "Img/Buttons/Navigation/AboutBtnPressed.png"), 
				new TabBtnContext(this.LicenseButton, this.LicenseButtonImage, this.LicenseButtonText, "Img/Buttons/Navigation/LicenseBtn.png", "Img/Buttons/Navigation/LicenseBtnPressed.png"), 
				new TabBtnContext(this.ConfigButton, this.ConfigButtonImage, this.ConfigButtonText, "Img/Buttons/Navigation/ConfigBtn.png", "Img/Buttons/Navigation/ConfigBtnPressed.png")
			};

			// Draws every button in its unselected look; no DataContext is set until SelectTab
			// runs.
			for (MainWinTab btn = MainWinTab.Overview; btn < MainWinTab._itemCount; ++btn)
			{
				// Deactivate
				UpdateBtn(btn, false);
			}
		}

		private void SetDataContext(MainWinTab btn)
		{
			// The other tabs get a new view model on each selection, so their state is rebuilt
			// every time they are opened.
			switch (btn)
			{
				case MainWinTab.Overview:
					DataContext = new LandeFen.ViewModels.OverviewViewModel();
					break;
				case MainWinTab.Scan:
					DataContext = ScanViewModel;
					break;
				case MainWinTab.Realtime:
					DataContext = new LandeFen.ViewModels.RealtimeViewModel();
					break;
				case MainWinTab.Update: 
					DataContext = new LandeFen.ViewModels.UpdateViewModel(); 
					break;
				case MainWinTab.Quarantine:
					DataContext = QuarantineViewModel;
					break;
				case MainWinTab.Reports:
					DataContext = new LandeFen.ViewModels.ReportViewModel();
					break;
				case MainWinTab.About:
					DataContext = new LandeFen.ViewModels.AboutViewModel();
					break;
				case MainWinTab.License:
					DataContext = new LandeFen.ViewModels.LicenseViewModel();
					break;
				case MainWinTab.Config:
					DataContext = new LandeFen.ViewModels.ConfigurationViewModel();
					break;
				default:
					// None or _itemCount reach here; the error is only logged and the DataContext
					// stays as it was.
					MyLoggers.OnInternalError("SetDataContext called with invalid parameter " + btn.ToString());
					break;
			}
		}

		/// <summary>
		/// Only Overview through Config have entries in tabBtns; other values index past the array.
		/// </summary>
		private void UpdateBtn(MainWinTab btn, bool isSelected)
		{
			if (isSelected)
			{
				SetDataContext(btn);
			}

			// Image paths are relative URIs resolved against the application's resources; selected
			// buttons use the pressed image and a WhiteSmoke background.
			tabBtns[(int)btn].img.Source = new BitmapImage(new Uri(isSelected ? tabBtns[(int)btn].imgResPressed : tabBtns[(int)btn].imgRes, UriKind.Relative));
			tabBtns[(int)btn].txt.Background = isSelected ? Brushes.WhiteSmoke : Brushes.White;
			tabBtns[(int)btn].btn.Background = isSelected ? Brushes.WhiteSmoke : Brushes.White;
		}

		private void SelectTab(MainWinTab tab)
		{
			MyLoggers.AvLog2($"SelectTab {CrtSelectedTab} -> {tab}, {TabSwitchingDisabled}");
			// Checked before anything else, so a blocked request changes neither the buttons nor
			// CrtSelectedTab.
			if (TabSwitchingDisabled)
			{
				MyLoggers.AvLogWarn($"Tried to select tab '{tab}' while tab switching disabled -- tab not changed");
				return;
			}

			// Reselecting the current tab returns early, so its view model is not replaced.
			if (tab == CrtSelectedTab)
			{
				MyLoggers.AvLogWarn($"Tried to select tab '{tab}' while this tab was already selected -- tab not changed");
				return;
			}

			// Deactivate crt tab button
			if (CrtSelectedTab != MainWinTab.None)
			{
				UpdateBtn(CrtSelectedTab, false);
			}

			// Activate new tab button
			UpdateBtn(tab, true);

			// Recorded last, after both buttons are updated, so the deactivate step above used the
			// old tab.
			CrtSelectedTab = tab;
		}

		// #### BUTTON CALLBACKS

		// OVERVIEW
		private void OverviewButton_OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			MyLoggers.AvLog("Overview tab click");
			ActivateView_Overview();
		}

		public void ActivateView_Overview()
		{
			SelectTab(MainWinTab.Overview);
		}

		// SCAN
		public void ScanButton_OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			MyLoggers.AvLog("Scan tab click");
			ActivateView_Scan();
		}

		public void ActivateView_Scan()
		{
			SelectTab(MainWinTab.Scan);
		}

		// REALTIME
		private void RealtimeButton_OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			MyLoggers.AvLog("RealTime tab click");
			SelectTab(MainWinTab.Realtime);
		}

		// UPDATE
		private void UpdateButton_OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			MyLoggers.AvLog("Update tab click");
			ActivateView_Update();
		}

		public void ActivateView_Update()
		{
			SelectTab(MainWinTab.Update);
		}

		// QUARANTINE
		private void QuarantineButton_OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			MyLoggers.AvLog("Quarantine tab click");
			SelectTab(MainWinTab.Quarantine);
		}

		// REPORTS
		private void ReportsButton_OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			MyLoggers.AvLog("Reports tab click");
			ActivateView_Reports();
		}

		public void ActivateView_Reports()
		{
			SelectTab(MainWinTab.Reports);
		}

		// ABOUT
		private void AboutButton_OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			MyLoggers.AvLog("About tab click");
			ActivateView_About();
		}

		public void ActivateView_About()
		{
			SelectTab(MainWinTab.About);
		}

		// LICENSE
		private void LicenseButton_OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			MyLoggers.AvLog("License tab click");
			ActivateView_License();
		}

		public void ActivateView_License()
		{
			SelectTab(MainWinTab.License);
		}

		// CONFIG
		private void ConfigButton_OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			MyLoggers.AvLog("Config tab click");
			ActivateView_Config();
		}

		public void ActivateView_Config()
		{
			SelectTab(MainWinTab.Config);
		}

		//--------------------------------------------
		//  HELP
		//--------------------------------------------

		private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Exits the process from the Closing event without cancelling it.
			Environment.Exit(0);
		}

		private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
		{
			// Opens a fixed web address in an external process instead of the one in the
			// hyperlink.
			Util.SafeProcessStart(@"http://antivirus-vendor.example/", "");
			// Marks the event handled so WPF does not navigate on its own as well.
			e.Handled = true;
		}
	}
}
