/*
 * Lists the log files in Variables.LogFolder in three grids (scans, alerts and updates), opens
 * selected entries in Notepad and deletes selected files through a service command. The
 * constructor fills all three grids through InitReport. Each Update…DataGrid method builds a new
 * list of row view models and replaces that grid's ItemsSource, so a grid only changes when its
 * method runs again. The delete handlers collect the Path of each selected row and pass them to
 * DeleteItems, then rebuild only their own grid. If a fill method throws, the exception is logged
 * and that grid keeps its previous rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shapes;
using GlobalStuff;
using GlobalStuff.ComBasic;
using GlobalStuff.ComBasic.LowLevelLogic;
using static GlobalStuff.Enums;
using ICoreAntiVirusGw;
using MyLogManager;
using LandeFen.ViewModels;
using MessageBox = System.Windows.MessageBox;

namespace LandeFen.Views
{
    public partial class ReportView : UserControl
    {
        public ReportView()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because the fill methods use the named grids
            // that InitializeComponent creates.
            InitReport();
        }

        /// <summary>
        /// Each fill method catches its own exceptions, so a failure in one grid does not stop the
        /// other two from loading.
        /// </summary>
        public void InitReport()
        {
            UpdateScanDataGrid();
            UpdateAlertsDataGrid();
            UpdateUpdateDataGrid();
        }

        #region _ Update DataGrid

        private void UpdateUpdateDataGrid()
        {
            try
            {
                var updateReports = new List<ReportViewModel.UpdateReportsViewModel>();
                // Update logs are gathered from three name prefixes and sorted newest first by
                // last write time. If the folder is missing, GetFiles throws and the catch below
                // leaves the grid unchanged.
                var updates = Directory.GetFiles(Variables.LogFolder, "avupdate*")
                    .Concat(Directory.GetFiles(Variables.LogFolder, "AppUpdate*"))
                    .Concat(Directory.GetFiles(Variables.LogFolder, "ProductUpdate*"))
                    .Select(fn => new FileInfo(fn)).OrderByDescending(f => f.LastWriteTime);

                foreach (var file in updates)
                {
                    var ur = new ReportViewModel.UpdateReportsViewModel()
                    {
                        Date = file.LastWriteTime.ToString(),
                        Filename = file.Name,
                        Path = file.FullName
                    };

                    updateReports.Add(ur);
                }

                // The grid gets a plain List, so it does not see later file changes until this
                // method runs again.
                UpdateDataGrid.ItemsSource = updateReports;

            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error("UpdateUpdateDataGrid()", ex);
            }
        }

        private void UpdateAlertsDataGrid()
        {
            try
            {
                var alertsReports = new List<ReportViewModel.AlertReportViewModel>();
                // Unlike the other grids, alert files are not sorted by date. Their order comes
                // from GetFiles and is then reversed below.
                var alerts = Directory.GetFiles(Variables.LogFolder, "alerts*");

                foreach (var alert in alerts)
                {
                    var file = new FileInfo(alert);
                    // The Date column uses the creation time, not the last write time. Detections
                    // is fixed at "0" and Action is left empty.
                    var ur = new ReportViewModel.AlertReportViewModel
                    {
                        Date = file.CreationTime.ToString(),
                        Path = file.FullName,
                        Filename = file.Name,
                        Detections = "0",
                        Action = ""
                    };

                    alertsReports.Add(ur);
                }

                // Reverses the order that GetFiles returned. No sort by date is done here.
                alertsReports.Reverse();
                AlertsDataGrid.ItemsSource = alertsReports;
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error("UpdateAlertsDataGrid()", ex);
            }
        }

        private void UpdateScanDataGrid()
        {
            try
            {
                var scanReportViewModels = new List<ReportViewModel.ScanReportsViewModel>();
                // The on-access log is matched by its exact file name. Scan logs are matched by
                // three prefixes, and the combined list is sorted newest first.
                var scans = Directory.GetFiles(Variables.LogFolder, "onaccess.log")
                    .Concat(Directory.GetFiles(Variables.LogFolder, "CustomScan*"))
                    .Concat(Directory.GetFiles(Variables.LogFolder, "QuickScan*"))
                    .Concat(Directory.GetFiles(Variables.LogFolder, "FullScan*"))
                    .Select(fn => new FileInfo(fn)).OrderByDescending(f => f.LastWriteTime);

                foreach (var scan in scans)
                {
                    var typeStr = string.Empty;
                    // The on-access log is not parsed for a scan type, so its Type column stays
                    // empty.
                    if (!scan.Name.Equals("OnAccess.log", StringComparison.OrdinalIgnoreCase)) {
                        try {
                            // FileShare.ReadWrite allows reading a log that another process still
                            // has open for writing.
                            using (var fs = scan.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (var reader = new StreamReader(fs)) {
                                var line = reader.ReadLine();
                                if (!string.IsNullOrWhiteSpace(line)) {
                                    // The scan source is taken from the first line, after its last
                                    // comma. Reading starts two characters past the comma,
                                    // skipping the comma and the character after it. For example,
                                    // "…, Scheduler" gives "Scheduler".
                                    var idx = line.LastIndexOf(',');
                                    if (idx != -1) {
                                        var typeName = line.SafeSubstring(idx + 2, 21);
                                        // The match is exact and case-sensitive. Any other text,
                                        // or a line with no comma, leaves typeStr empty.
                                        switch (typeName) {
                                            case "RemoteAdmin":
                                                typeStr = Localizer.Res("IDS_RE_Console:Console");
                                                break;
                                            case "Gui":
                                                typeStr = Localizer.Res("IDS_RE_Manual:Manual");
                                                break;
                                            case "Scheduler":
                                                typeStr = Localizer.Res("IDS_RE_Scheduled:Scheduled");
                                                break;
                                        }
                                    }
                                }
                            }
                        } catch (Exception) {
                            // ignore failure to open file (could be open already etc)
                        }
                    }

                    var sr = new ReportViewModel.ScanReportsViewModel
                    {
                        Date = scan.LastWriteTime.ToString(),
                        Path = scan.FullName,
                        Filename = scan.Name,
                        Type = typeStr,
                        Files = "TODO",
                        Detections = "TODO",
                        Errors = "TODO"
                    };

                    scanReportViewModels.Add(sr);
                }

                ReportScansDataGrid.ItemsSource = scanReportViewModels;

            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error("UpdateScanDataGrid()", ex);
            }
        }
        #endregion

        #region _ View

        /// <summary>
        /// Each selected row opens in its own Notepad process, so a multiple selection opens
        /// several windows. The cast works because this grid's ItemsSource is only set to
        /// ScanReportsViewModel rows.
        /// </summary>
        private void ViewButtonScanGrid_Click(object sender, RoutedEventArgs e)
        {
            MyLoggers.AvLog("Scan Grid: 'View' button click");
            var selected = ReportScansDataGrid.SelectedItems;

            foreach (var result in selected)
            {
                var rt = (ReportViewModel.ScanReportsViewModel)result;
                Util.SafeProcessStart("notepad.exe", rt.Path);
            }
        }

        /// <summary>
        /// Works like the scan grid's View button, using the alert rows.
        /// </summary>
        private void ViewButtonAlertsGrid_Click(object sender, RoutedEventArgs e)
        {
            MyLoggers.AvLog("Alerts Grid: 'View' button click");
            var selected = AlertsDataGrid.SelectedItems;

            foreach (var result in selected)
            {
                var rt = (ReportViewModel.AlertReportViewModel)result;
                Util.SafeProcessStart("notepad.exe", rt.Path);
            }
        }

        /// <summary>
        /// Works like the scan grid's View button, using the update rows.
        /// </summary>
        private void ViewButtonUpdateGrid_Click(object sender, RoutedEventArgs e)
        {
            MyLoggers.AvLog("Update Grid: 'View' button click");
            var selected = UpdateDataGrid.SelectedItems;

            foreach (var result in selected)
            {
                var rt = (ReportViewModel.UpdateReportsViewModel)result;
                Util.SafeProcessStart("notepad.exe", rt.Path);
            }
        }

        /// <summary>
        /// Opens every selected row, not only the one that was double-clicked.
        /// </summary>
        private void ReportScans_Row_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            MyLoggers.AvLog("Scan Grid: double click");
            var selected = ReportScansDataGrid.SelectedItems;

            foreach (var result in selected)
            {
                var rt = (ReportViewModel.ScanReportsViewModel)result;
                Util.SafeProcessStart("notepad.exe", rt.Path);
            }
        }

        /// <summary>
        /// Works like the scan row double-click, on the alerts grid.
        /// </summary>
        private void ReportAlerts_Row_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            MyLoggers.AvLog("Alerts Grid: double click");
            var selected = AlertsDataGrid.SelectedItems;

            foreach (var result in selected)
            {
                var rt = (ReportViewModel.AlertReportViewModel)result;
                Util.SafeProcessStart("notepad.exe", rt.Path);
            }
        }

        /// <summary>
        /// Works like the scan row double-click, on the update grid.
        /// </summary>
        private void Update_Row_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            MyLoggers.AvLog("Update Grid: double click");
            var selected = UpdateDataGrid.SelectedItems;

            foreach (var result in selected)
            {
                var rt = (ReportViewModel.UpdateReportsViewModel)result;
                Util.SafeProcessStart("notepad.exe", rt.Path);
            }
        }
        #endregion

        #region _ Delete

        /// <summary>
        /// Paths are copied from the selection before deletion, because rebuilding the grid
        /// afterwards replaces the rows that the selection refers to.
        /// </summary>
        private void ScansDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            MyLoggers.AvLog("Scan Grid: 'Delete' button click");
            var selected = ReportScansDataGrid.SelectedItems;
            var itemsToDelete = new List<string>();

            foreach (var result in selected)
            {
                var rt = (ReportViewModel.ScanReportsViewModel)result;
                itemsToDelete.Add(rt.Path);
            }

            // DeleteItems is called even when nothing is selected.
            DeleteItems(itemsToDelete);
            // The grid is rebuilt whatever the result of the delete, so it shows the files that
            // are actually left in the folder.
            UpdateScanDataGrid();
        }

        /// <summary>
        /// Works like the scan grid's delete, using the alert rows, and then rebuilds only the
        /// alerts grid.
        /// </summary>
        private void DeleteButtonAlertsGrid_Click(object sender, RoutedEventArgs e)
        {
            MyLoggers.AvLog("Alerts Grid: 'Delete' button click");
            var selected = AlertsDataGrid.SelectedItems;
            var itemsToDelete = new List<string>();

            foreach (var result in selected)
            {
                var rt = (ReportViewModel.AlertReportViewModel)result;
                itemsToDelete.Add(rt.Path);
            }

            DeleteItems(itemsToDelete);
            UpdateAlertsDataGrid();
        }

        /// <summary>
        /// Works like the scan grid's delete, using the update rows, and then rebuilds only the
        /// update grid.
        /// </summary>
        private void DeleteButtonUpdateGrid_Copy_Click(object sender, RoutedEventArgs e)
        {
            MyLoggers.AvLog("Update Grid: 'Delete' button click");
            var selected = UpdateDataGrid.SelectedItems;
            var itemsToDelete = new List<string>();

            foreach (var result in selected)
            {
                var rt = (ReportViewModel.UpdateReportsViewModel)result;
                itemsToDelete.Add(rt.Path);
            }

            DeleteItems(itemsToDelete);
            UpdateUpdateDataGrid();
        }

        /// <summary>
        /// The files are not deleted in this process. All paths are sent as one "|"-separated
        /// string with the DeleteItemsFromOS service command.
        /// </summary>
        private void DeleteItems(List<string> itemsToDelete) {
            var paths = Util.SafeStrJoin(itemsToDelete, "|");
            var errDto = StaticComUi.ServiceCommand(SvCmd.DeleteItemsFromOS, paths);
            // Only a result marked as Error is logged. A null result or any other ApiResult counts
            // as success, and the user is never shown an error.
            if (errDto != null && errDto.ApiResult == ApiResult.Error) {
                MyLogManager.MyLoggers.AvLogError($"ReportView - Error deleting '{paths}': {errDto.DataStr}");
            }
        }


        #endregion


    }
}
