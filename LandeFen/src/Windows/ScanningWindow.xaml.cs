/*
 * Shows the live progress of a scan run by a service. Each service message goes to
 * HandleServiceResponse, which runs it on the UI thread and updates the bound counters, the
 * detection grid, the text log and the buttons. A background task started by
 * DisplayScanProgress_Async drives the progress bar in two phases. First it shows a repeating
 * sweep while Variables.ScanIsFinished is false, then the share of quarantined files until
 * QuarantiningIsFinished is set. Those flags and the quarantine counters are static and shared by
 * the message handler, the cancel button and the Error path, and setting both ends the task. The
 * window refuses to close while the scan flag is false.
 */
using System;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandeFen.ViewModels;
using GlobalStuff;
using GlobalStuff.ComBasic.LowLevelLogic;
using MyLogManager;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using static GlobalStuff.Enums;
using static LandeFen.Windows.ScanResults;

namespace LandeFen.Windows
{
	public partial class ScanningWindow : Window, INotifyPropertyChanged
	{
		public static List<ScanningViewModel> viewModel;
		/// <summary>
		/// Set at construction; its name is the prefix used to find this scan's log and alert
		/// files.
		/// </summary>
		private GlobalStuff.Enums.ScanType ScanType;
		/// <summary>
		/// Gets one entry per ScanStage_TransferScanResults message; being static, the entries
		/// outlive this window and are reachable without an instance.
		/// </summary>
		public static List<ScanResultsViewModel> ScanResultsList = new List<ScanResultsViewModel>();
		/// <summary>
		/// Written by the handler on the UI thread and read by the progress task, which computes
		/// QuarantinedFilesCount * 100 / FilesToBeQuarantinedCount.
		/// </summary>
		public static ulong QuarantinedFilesCount = 0;
		public static ulong FilesToBeQuarantinedCount = 0;
		/// <summary>
		/// Position of the phase-one sweep; it climbs by 5 and wraps from 100 to 0.
		/// </summary>
		public static int ScanPercent = 0;
		public static int QuarantiningPercent = 0;
		/// <summary>
		/// Ends phase two of the progress task; set by ScanStage_ActionOnDetectionFinished, by
		/// Error and by the cancel button.
		/// </summary>
		public static bool QuarantiningIsFinished = false;


		private float _progressPercent;

		/// <summary>
		/// Each setter below raises PropertyChanged only when the value differs, so the polling
		/// task's repeated identical writes cause no binding refresh.
		/// </summary>
		public float ProgressPercent
		{
			get { return _progressPercent; }
			set
			{
				var old = _progressPercent;
				_progressPercent = value;
				if (value != old)
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProgressPercent"));
			}
		}

		private ulong _scannedFiles;
		public ulong ScannedFiles
		{
			get { return _scannedFiles; }
			set
			{
				var old = _scannedFiles;
				_scannedFiles = value;
				if (value != old)
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ScannedFiles"));
			}
		}

		private ulong _detectedFiles;
		public ulong DetectedFiles
		{
			get { return _detectedFiles; }
			set
			{
				var old = _detectedFiles;
				_detectedFiles = value;
				if (value != old)
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DetectedFiles"));
			}

		}

		private ulong _scannedItems;
		public ulong ScannedItems
		{
			get { return _scannedItems; }
			set
			{
				var old = _scannedItems;
				_scannedItems = value;
				if (value != old)
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ScannedItems"));
			}

		}

		private ulong _detectedItems;
		public ulong DetectedItems
		{
			get { return _detectedItems; }
			set
			{
				var old = _detectedItems;
				_detectedItems = value;
				if (value != old)
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DetectedItems"));
			}

		}

		private ulong _nrOfErrors;
		public ulong NrOfErrors
		{
			get { return _nrOfErrors; }
			set
			{
				var old = _nrOfErrors;
				_nrOfErrors = value;
				if (value != old)
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("NrOfErrors"));
			}

		}

		/// <summary>
		/// Whole seconds since the progress task started, by integer division: 2999 ms gives 2.
		/// </summary>
		private ulong _elapsedTime;
		public ulong ElapsedTime
		{
			get { return _elapsedTime; }
			set
			{
				var old = _elapsedTime;
				_elapsedTime = value;
				if (value != old)
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ElapsedTime"));
			}

		}

		/// <summary>
		/// Path named by the latest ScanDetection or ScanClean message.
		/// </summary>
		private string _crtScannedFile;
		public string CrtScannedFile
		{
			get { return _crtScannedFile; }
			set
			{
				var old = _crtScannedFile;
				_crtScannedFile = value;
				if (value != old)
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CrtScannedFile"));
			}
		}

		/// <summary>
		/// Label shown when the quarantine stage finishes; the cancel button overwrites it so a
		/// later finish message shows the cancel text instead.
		/// </summary>
		string FinalStatusTxt = GlobalStuff.Localizer.Res("IDS_SC_ScanFinished:Scan Finished");
		public event PropertyChangedEventHandler PropertyChanged;
		public ScanningWindow(GlobalStuff.Enums.ScanType scanType)
		{
			InitializeComponent();
			// Binding to itself lets the markup read the counters above and receive their change
			// notices.
			this.DataContext = this;
			ScanType = scanType;
			ScannedFiles = 0;
			ScannedItems = 0;
			DetectedFiles = 0;
			DetectedItems = 0;
			NrOfErrors = 0;
			ActionTextBlock.Text = GlobalStuff.Localizer.Res("IDS__Scanning: Scanning");
		}

		/// <summary>
		/// Returns at once; the polling runs on a task that ends only after both flags are true.
		/// </summary>
		public void DisplayScanProgress_Async()
		{
			GlobalStuff.Util.TaskRun("ScanningWindow-DisplayScanProgress", () =>
			{
				var tmpSw = Stopwatch.StartNew();
				
				// Phase one has no real progress to show, so the bar sweeps 5, 10 … 100 over about
				// two seconds, then restarts at 5; if ScanIsFinished is already true, this phase
				// is skipped.
				while (Variables.ScanIsFinished == false)
				{
					Thread.Sleep(100);
					ScanPercent += 5;
					ProgressPercent = ScanPercent;
					if (ScanPercent == 100) ScanPercent = 0;
					ElapsedTime = (ulong)(tmpSw.ElapsedMilliseconds / 1000);
				}

				// Phase two tracks quarantined files and keeps the last percent until a count
				// above zero arrives; for example 3 of 8 gives 300 / 8 = 37.
				while (QuarantiningIsFinished == false)
				{
					Thread.Sleep(100);
					if (QuarantinedFilesCount > 0)
					{
						QuarantiningPercent = (int)((QuarantinedFilesCount * 100) / FilesToBeQuarantinedCount);
						// A count at or past the total yields 100 or more and is pinned to 100.
						if(QuarantiningPercent > 99 ||  QuarantiningIsFinished)
							QuarantiningPercent = 100;
					}
					ProgressPercent = QuarantiningPercent;
					ElapsedTime = (ulong)(tmpSw.ElapsedMilliseconds / 1000);
				}
				ProgressPercent = 100;
			});
		}

		/// <summary>
		/// Passed as a callback to StaticComUi.CancelScan; Dispatcher.Invoke puts the append on the
		/// UI thread whatever thread calls it.
		/// </summary>
		public void AddMsgToView(string message)
		{
			Dispatcher.Invoke(() =>
			{
				ScanTextBox.AppendText(Environment.NewLine + message);
				ScanTextBox.ScrollToEnd();
			});
		}

		/// <summary>
		/// dtoType picks the branch and dtoStr carries its text; Dispatcher.Invoke blocks the
		/// calling thread until the branch finishes.
		/// </summary>
		public void HandleServiceResponse(string dtoStr, GlobalStuff.Enums.SvCmd dtoType)
		{
			Dispatcher.Invoke(() =>
			{
				if (dtoType == GlobalStuff.Enums.SvCmd.ScanDetection)
				{
					// The payload must have exactly four delimited fields: detection, malware
					// info, action, path; any other count is dropped without notice.
					var tmpDtoStr = dtoStr.Split(Variables.TcpInfoDelimiter);
					if (tmpDtoStr.Length != 4) return;
					// The file name is the text after the last backslash of the path, or the whole
					// path if it has none.
					var tmpItem = new ScanningViewModel()
					{
						FileName = tmpDtoStr[3].Split('\\').Last(),
						Detection = tmpDtoStr[0],
						MalwareInfo = tmpDtoStr[1],
						ActionOnDetection = tmpDtoStr[2],
						FilePath = tmpDtoStr[3]
					};
					ScanFeedbackDataGrid.Items.Add(tmpItem);
					CrtScannedFile = tmpDtoStr[3];
				}
				else if (dtoType == GlobalStuff.Enums.SvCmd.ScanClean)
				{
					CrtScannedFile = dtoStr;
				}
				else if (dtoType == GlobalStuff.Enums.SvCmd.Error)
				{
					// This must be set before Close, because Window_Closing cancels while a scan
					// is running. With QuarantiningIsFinished it also ends both phases of the
					// progress loop.
					Variables.ScanIsFinished = true;
					QuarantiningIsFinished = true;
					MessageBox.Show(dtoStr, "Core Antivirus");
					try{ 
						Close(); 
					} catch (Exception ex){
						MyLoggers.AvLog2Error(nameof(ScanningWindow) + " - " + nameof(Close), ex);
					}
				}
				else if (dtoType == GlobalStuff.Enums.SvCmd.ScanStatistics)
				{
					// Five counters in fixed order: scanned files, scanned items, detected files,
					// detected items, errors.
					var tmpStatistics = GlobalStuff.Util.StringToUInt64Array(dtoStr);
					ScannedFiles = tmpStatistics[0];
					ScannedItems = tmpStatistics[1];
					DetectedFiles = tmpStatistics[2];
					DetectedItems = tmpStatistics[3];
					NrOfErrors = tmpStatistics[4];
				}
				else if (dtoType == GlobalStuff.Enums.SvCmd.ScanStage_ActionOnDetectionStatistics)
				{
					// Running count read by the progress task to compute the quarantine percent.
					QuarantinedFilesCount = Convert.ToUInt64(dtoStr);
				}
				else if (dtoType == GlobalStuff.Enums.SvCmd.ScanStage_ActionOnDetectionStarted)
				{
					ulong tmpFilesToQuarantine = Convert.ToUInt64(dtoStr);
					// Zero changes nothing here; a nonzero count switches the label and resets the
					// counters so the percent starts from 0.
					if(tmpFilesToQuarantine != 0)
					{
						ActionTextBlock.Text = GlobalStuff.Localizer.Res("IDS_SW_ApplyingActionToDetections:Applying selected action to detected files");
						this.ProgressPercent = 0;
						FilesToBeQuarantinedCount = tmpFilesToQuarantine;
						QuarantinedFilesCount = 0;
					}		
				}
				else if (dtoType == GlobalStuff.Enums.SvCmd.ScanStage_ActionOnDetectionFinished)
				{
					// Either the finished text or the cancel text stored earlier by the cancel
					// button.
					ActionTextBlock.Text = FinalStatusTxt;
					ProgressPercent = 100;
					QuarantiningIsFinished = true;
					CancelScanButton.Visibility = Visibility.Hidden;
					CloseWindowButton.Visibility = Visibility.Visible;
					viewLogsButton.IsEnabled = true;
					viewLogsButton.Foreground = new SolidColorBrush(Color.FromRgb(3, 48, 114));
					// Alerts open only when something was detected.
					if (DetectedItems > 0)
					{
						viewAlertsButton.IsEnabled = true;
						viewAlertsButton.Foreground = new SolidColorBrush(Color.FromRgb(3, 48, 114));
					}
				}

				else if(dtoType == GlobalStuff.Enums.SvCmd.ScanStage_TransferScanResults)
				{
					// The payload is a decimal length, then a path of that many characters, then
					// the detection text; the digit count of the length is the path offset, so
					// "6C:\a.bWorm" gives path "C:\a.b" and detection "Worm".
					int tmpSizeOfPath = (int)GlobalStuff.Util.SafeReadUIntFromString(dtoStr, 0);
					ScanResultsViewModel tmpVmItem = new ScanResultsViewModel()
					{
						Selected = false,
						Path = dtoStr.Substring(tmpSizeOfPath.ToString().Length, tmpSizeOfPath),
						Detection = dtoStr.Substring(tmpSizeOfPath.ToString().Length + tmpSizeOfPath),
						Action = ODActionOnDetection.ProvideFeedback,
					};
					ScanResultsList.Add(tmpVmItem);
				}
				else if (dtoType == GlobalStuff.Enums.SvCmd.ScanStage_TransferScanResultsFinished)
				{
					// Modal, so this handler and the thread that called HandleServiceResponse stay
					// blocked until the dialog closes.
					new ScanResults().ShowDialog();
				}
				else if (dtoType == GlobalStuff.Enums.SvCmd.ScanStage_ScanFinished)
				{
					// Ends phase one of the progress task and allows closing; the totals printed
					// below are the last ScanStatistics values.
					Variables.ScanIsFinished = true;
					ScanTextBox.AppendText(Environment.NewLine + GlobalStuff.Localizer.Res("IDS_SW_Statistics:Statistics") + ":");
					ScanTextBox.AppendText(Environment.NewLine + GlobalStuff.Localizer.Res("IDS_SW_FilesScanned:Files scanned:") + " " + ScannedFiles);
					ScanTextBox.AppendText(Environment.NewLine + GlobalStuff.Localizer.Res("IDS_SW_ItemsScanned:Items scanned:") + " " + ScannedItems);
					ScanTextBox.AppendText(Environment.NewLine + GlobalStuff.Localizer.Res("IDS_SW_DetectedFiles:Detected files:") + " " + DetectedFiles);
					ScanTextBox.AppendText(Environment.NewLine + GlobalStuff.Localizer.Res("IDS_SW_DetectedItems:Detected items:") + " " + DetectedItems);
					ScanTextBox.AppendText(Environment.NewLine + GlobalStuff.Localizer.Res("IDS_SW_ScanErrors:Scan Errors:") + " " + NrOfErrors);
					ScanTextBox.ScrollToEnd();
				}
				else if (dtoType == GlobalStuff.Enums.SvCmd.CancelConfirmation)
				{
					ScanTextBox.AppendText(Environment.NewLine + "---------" + GlobalStuff.Localizer.Res("IDS_SW_ScanCanceled:Scan canceled") + "---------");
				}
				else if (dtoType == GlobalStuff.Enums.SvCmd.StopScan)
				{
				}
				else if (dtoType == GlobalStuff.Enums.SvCmd.SavapiStatus || dtoType == GlobalStuff.Enums.SvCmd.SavapiErrorNoBlocking || dtoType == GlobalStuff.Enums.SvCmd.ScanCantOpenFile)
				{
					// The other texts StaticComUi and ComUi relay: the service state at start and per-file engine errors.
					ScanTextBox.AppendText(Environment.NewLine + dtoStr);
				}
				else
					MyLoggers.OnInternalError($"{nameof(HandleServiceResponse)}({dtoType}, {dtoStr}) received unhandled comType");
			});
		}

		/// <summary>
		/// Any close, Close() included, is refused until ScanIsFinished is true; the Error branch,
		/// the finish message and the cancel button set it.
		/// </summary>
		private void Window_Closing(object sender, CancelEventArgs e)
		{
			if (GlobalStuff.Variables.ScanIsFinished == false)
			{
				e.Cancel = true;
			}
		}

		private void CancelScanButton_Click(object sender, RoutedEventArgs e)
		{
			MyLoggers.AvLog("ScanningWindow 'CancelScan' button click");
			// If elevation is refused nothing changes and the scan continues.
			if (GlobalStuff.Util.GetUACPermission() == false)
				return;
			// Hidden only when cancelling during the quarantine stage; during scanning the sweep
			// stays until the task fills the bar.
			if (Variables.ScanIsFinished)
				ProgressBar.Visibility = Visibility.Hidden;
			// Storing into FinalStatusTxt too keeps a later ActionOnDetectionFinished message from
			// replacing the cancel text.
			ActionTextBlock.Text = FinalStatusTxt =
				(Variables.ScanIsFinished == false) ? GlobalStuff.Localizer.Res("IDS_SW_ScanCanceledNoActionTaken:Scan canceled, no action taken") : GlobalStuff.Localizer.Res("IDS_SW_ApplyActionsCanceled:Scan canceled\nSelected action not applied to all detections");
			// The flags are set after the cancel request; together they end the progress task and
			// unlock closing.
			StaticComUi.CancelScan(AddMsgToView);
			Variables.ScanIsFinished = true;
			QuarantiningIsFinished = true;
			CancelScanButton.Visibility = Visibility.Hidden;
			CloseWindowButton.Visibility = Visibility.Visible;
			viewLogsButton.IsEnabled = true;
			viewLogsButton.Foreground = new SolidColorBrush(Color.FromRgb(3, 48, 114));
			if (DetectedItems > 0)
			{
				viewAlertsButton.IsEnabled = true;
				viewAlertsButton.Foreground = new SolidColorBrush(Color.FromRgb(3, 48, 114));
			}
		}

		private void CloseWindowButton_Click(object sender, RoutedEventArgs e)
		{
			MyLoggers.AvLog("ScanningWindow 'CloseWindow' button click");
			Close();
		}

		private void viewLogsButton_Click(object sender, RoutedEventArgs e)
		{
			MyLoggers.AvLog("ScanningWindow 'ViewLogs' button click");
			// Log files are matched with the scan type name as a prefix, and the last name
			// GetFiles returns is opened; with no match the path is null.
			string tmpLogType = ScanType.ToString();
			string[] tmpFiles = Directory.GetFiles(Variables.LogFolder, tmpLogType + "*");
			string tmpPath = tmpFiles.LastOrDefault();
			GlobalStuff.Util.SafeProcessStart("notepad.exe", tmpPath);
		}

		private void viewAlertsButton_Click(object sender, RoutedEventArgs e)
		{
			MyLoggers.AvLog("ScanningWindow 'ViewAlerts' button click");
			string tmpLogType = ScanType.ToString();
			// Same lookup as the logs button, with "alerts" placed before the scan type name.
			string[] tmpFiles = Directory.GetFiles(Variables.LogFolder, "alerts" + tmpLogType + "*");
			string tmpPath = tmpFiles.LastOrDefault();
			GlobalStuff.Util.SafeProcessStart("notepad.exe", tmpPath);
		}
	}
}
