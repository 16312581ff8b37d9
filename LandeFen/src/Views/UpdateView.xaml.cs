/*
 * Shows the update tab: it loads update details and the update interval from a background service,
 * starts an update when the license allows it, and animates a progress bar until the service
 * reports completion. The click handler checks the license, asks the service to start the update
 * with a status callback, then runs SimulateUpdateWork on a worker task. That loop advances
 * WorkerState until the callback sets the static UpdateIsFinished flag on "FINISHED". It then sets
 * progress to 100, reloads the grid and re-enables the UI. NothingToUpdate is set by an earlier
 * status message and read on "FINISHED" to choose the final label.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using GlobalStuff;
using GlobalStuff.ComBasic.LowLevelLogic;
using Newtonsoft.Json;
using Util = GlobalStuff.Util;

namespace LandeFen.Views
{
    /// <summary>
    /// Interaction logic for UpdateView.xaml
    /// </summary>
    public partial class UpdateView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Static flag shared by the worker loop and the UI thread; reset on each click and set
        /// true only by the "FINISHED" status.
        /// </summary>
        public static bool UpdateIsFinished = false;
        /// <summary>
        /// True only while the constructor runs, so selection changes raised while the control is
        /// built and the saved interval is loaded are not written back to the configuration.
        /// </summary>
        private readonly bool duringInitialize;

        /// <summary>
        /// Static, so it keeps its value across runs; it cycles through 0 to 95 in steps of 5.
        /// </summary>
        public static int updatePercent;

        private float _workerState;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool NothingToUpdate;

        /// <summary>
        /// Bound through DataContext = this; the setter raises PropertyChanged, so the worker posts
        /// its writes to the UI thread through the dispatcher.
        /// </summary>
        public float WorkerState
        {
            get => _workerState;
            set
            {
                _workerState = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("WorkerState"));
            }
        }

        public UpdateView()
        {
            duringInitialize = true;
            InitializeComponent();
            InitUpdateView();
            duringInitialize = false;
        }

        private void InitUpdateView()
        {
            DataContext = this;

            // View Logs is disabled when no file starting with "avupdate" exists; this is checked
            // only once, at construction.
            string[] logFiles = Directory.GetFiles(Variables.LogFolder, "avupdate*");
            if(logFiles.Length == 0)
            {
                viewLogsButton.IsEnabled = false;
            }

            GetValuesFromService();
        }

        private void GetValuesFromService()
        {
            var ret = StaticComUi.ServiceQuery(Enums.SvCmd.GetUpdateWindowParams, string.Empty);
            // On a null or mismatched reply the grid and interval are left untouched and the
            // message box is queued rather than shown inline.
            if (ret == null || ret.Type != Enums.SvCmd.GetUpdateWindowParams)
            {
                MyLogManager.MyLoggers.OnInternalError($"GetUpdateWindowParams ServiceQuery received undexpected DTO {ret?.Type} / {ret?.DataStr}");
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    MessageBox.Show(Localizer.Res("IDS_OV_CantConnectSvc:Can't connect to the scanning service. Please restart your computer."), "Core Antivirus")));
                return;
            }

            UpdateDataGrid.Items.Clear();
            var updateDetailList = JsonConvert.DeserializeObject<System.Collections.Generic.List<ViewModels.UpdateViewModel>>(ret.DataStr);

            // Walks from last to first, so the grid lists rows in reverse of the service's order;
            // LastUpdate is round-tripped through a DateTime into that type's default string form.
            for (int i = updateDetailList.Count - 1; i >= 0; i--)
            {
                var updateDetail = updateDetailList[i];
                updateDetail.LastUpdate = Util.SafeConvertStringToDatetime(updateDetail.LastUpdate).ToString();
                UpdateDataGrid.Items.Add(updateDetail);
            }

            // If the returned value is null, the combo box keeps its current text.
            var intervalHr = StaticComUi.GetConfigValue(Enums.ConfigKeys.UpdateIntervalHour, "2");
            if (intervalHr == null)
            {
                return;
            }
            UpdateIntervalComboBox.Text = intervalHr;
        }


        public void SimulateUpdateWork()
        {
            while (!UpdateIsFinished)
            {
                // The bar shows activity rather than real progress: 95 becomes (95 + 5) % 100 = 0,
                // so at 100 ms per step it wraps about every 2 seconds.
                updatePercent = (updatePercent + 5) % 100;

                Application.Current.Dispatcher.BeginInvoke(new Action(() => WorkerState = updatePercent));

                Thread.Sleep(100);
            }

            // Runs once after the loop ends: it pins the bar at 100, refreshes the grid and undoes
            // the lock set by the click handler.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                WorkerState = 100;
                GetValuesFromService();
                
                MainWindow.ShowHourglass = false;
                MainWindow.DisableTabSwitching = false;
                UpdateButton.IsEnabled = true;
            }));
        }


        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            MyLogManager.MyLoggers.AvLog("UpdateView 'Update' button click");
            updateStatusLabel.Content = string.Empty;

            // Reset before starting, or a flag left true by the previous run would end the new
            // loop at once.
            UpdateIsFinished = false;
            NothingToUpdate = false;

            // The UI is locked before the license check, so each early return below restores these
            // three values.
            MainWindow.ShowHourglass = true;
            MainWindow.DisableTabSwitching = true;
            UpdateButton.IsEnabled = false;

            // couldVerifyLicense false means the check itself could not complete, which is handled
            // apart from the not-activated case.
            bool isActivated = LicensingManager.RecheckActivation_sync(out bool couldVerifyLicense, false);
            if(!couldVerifyLicense)
            {
                MyLogManager.MyLoggers.AvLog("Update - Could not verify the license");
                MainWindow.ShowHourglass = false;
                MainWindow.DisableTabSwitching = false;
                UpdateButton.IsEnabled = true;
                MessageBox.Show(MainWindow.MainWindowObj, Localizer.Res("IDS_UP_LicenseVerificationFailed:Could not verify the license. The update can’t be performed."), "Core Antivirus");
                return;
            }

            if (!isActivated || !LicensingManager.IsFeatureEnabled(LicensingManager.Feature.VirusDefinitionUpdate))
            {
                MyLogManager.MyLoggers.AvLog("Update feature is locked");

                MainWindow.ShowHourglass = false;
                MainWindow.DisableTabSwitching = false;
                UpdateButton.IsEnabled = true;

                var trialExpiredWindow = new Windows.TrialExpiredWindow();
                trialExpiredWindow.ShowDialog();

                return;
            }

            // AddServiceResponseToView receives every status message; on false the worker task is
            // never started.
            bool ret = StaticComUi.StartUpdate(AddServiceResponseToView);

            if (!ret)
            {
                MyLogManager.MyLoggers.AvLog("Could not start update");

                MainWindow.ShowHourglass = false;
                MainWindow.DisableTabSwitching = false;
                UpdateButton.IsEnabled = true;
                return;
            }


            updateProgressBar.Visibility = Visibility.Visible;
            Util.TaskRun("UpdateView-SimulateUpdateWork", SimulateUpdateWork);
        }


        private void AddServiceResponseToView(string message)
        {
            MyLogManager.MyLoggers.AvLog("Update status: " + message);

            // Dispatcher.Invoke runs the switch synchronously on the UI thread, so the caller
            // waits until flags and labels are updated.
            Dispatcher.Invoke(() =>
            {
                switch (message)
                {
                    // "Nothing to update" must arrive before this message to change the label.
                    // Setting the flag also lets the worker loop exit, and its posted action
                    // reloads the grid again. Any other message is only logged.
                    case "FINISHED":
                        UpdateIsFinished = true;
                        GetValuesFromService();

                        string updateFinished = NothingToUpdate ? "IDS_UP_NothingToUpdate:Nothing to update" : "IDS_UP_UpdateFinished:Update finished";
                        updateStatusLabel.Content = Localizer.Res(updateFinished);
                        break;

                    case "Installer started":
                        updateStatusLabel.Content = Localizer.Res("IDS_UP_RestartingProduct:Restarting product...");
                        break;

                    case "Nothing to update":
                        NothingToUpdate = true;
                        break;
                }

            });
        }

        private void viewLogsButton_Click(object sender, RoutedEventArgs e)
        {
            MyLogManager.MyLoggers.AvLog("UpdateView 'ViewLogs' button click");
            string cLogName = "avupdate";
            var files = Directory.GetFiles(Variables.LogFolder, cLogName + "*");
            // Opens the last path in the returned array; if none matches, lastLogFile is null.
            var lastLogFile = files.LastOrDefault();

            Util.SafeProcessStart("notepad.exe", lastLogFile);
        }

        private void UpdateIntervalComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (duringInitialize)
            {
                return;
            }

            var cbox = sender as ComboBox;
            var citem = cbox.SelectedItem as ComboBoxItem;
            // The item's text, e.g. "2", is stored as the interval; a failed write is only logged
            // and the new selection stays.
            var content = citem.Content as string;

            MyLogManager.MyLoggers.AvLog("UpdateInterval = " + content);

            var ret = StaticComUi.SetConfigValue(Enums.ConfigKeys.UpdateIntervalHour, content);
            if (!ret)
            {
                MyLogManager.MyLoggers.AvLogError("Could not set updateintervalHr = " + content);
            }
        }
    }
}
