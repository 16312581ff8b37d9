/*
 * Loads the quarantine list from the scanning service, shows it in a data grid, and lets the user
 * rescan, restore or delete the checked entries. GetQuarantineItems sends a list request, parses
 * the text reply into raw records and maps them to view models with AutoMapper. The constructor,
 * SelectAllButton_Click and RefreshDataGrid each rebuild the static ViewModel from that result and
 * bind a reversed copy of it to the grid. The three action handlers disable the controls, walk
 * ViewModel on a worker thread, and then go back through the Dispatcher to re-enable the controls
 * and reload. Each view model's Restore flag marks it as selected for all three actions, not only
 * for restore.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using AutoMapper;
using LandeFen.ViewModels;
using GlobalStuff;
using GlobalStuff.ComBasic.LowLevelLogic;
using static GlobalStuff.Enums;
using Quarantine;
using Newtonsoft.Json;

namespace LandeFen.Views
{
    public partial class QuarantineView
    {
        /// <summary>
        /// Records which action the select-all button currently performs, so one button can both
        /// check and uncheck every row.
        /// </summary>
        private enum SelectAllBtnMeaning { SelectAll, UnselectAll };

        /// <summary>
        /// Static, and replaced by a new collection on every reload rather than changed in place;
        /// the grid is bound to a reversed list built from it.
        /// </summary>
        public static ObservableCollection<QuarantineViewModel> ViewModel;

        /// <summary>
        /// Set by UpdateButtonsAppearance and read by SelectAllButton_Click to decide whether to
        /// check or uncheck every item.
        /// </summary>
        private SelectAllBtnMeaning CrtSelectAllBtnMeaning;

        public QuarantineView()
        {
            // DataContext is set before InitializeComponent so bindings resolved while the XAML
            // loads already see this view.
            DataContext = this;
            InitializeComponent();
            var quarantineItems = GetQuarantineItems();
            // On null, GetQuarantineItems has already queued the cannot-connect message; ViewModel
            // keeps its previous value and the buttons are not updated.
            if (quarantineItems == null)
            {
                MyLogManager.MyLoggers.AvLog2Error("QuarantineView() - GetQuarantineItems returned null");
                return;
            }

            ViewModel = new ObservableCollection<QuarantineViewModel>(quarantineItems);
            QuarantineDataGrid.ItemsSource = ViewModel.Reverse().ToList(); // show newest items at top
            UpdateButtonsAppearance();
        }

        private void UpdateButtonsAppearance()
        {
            var itemCnt = ViewModel.Count;
            var hasItems = itemCnt > 0;
            // The first item in service order, which is the bottom grid row, decides the mode: if
            // it is checked the button unchecks all, otherwise it checks all; an empty list always
            // means SelectAll.
            CrtSelectAllBtnMeaning = !hasItems ? SelectAllBtnMeaning.SelectAll :
                ViewModel.ElementAt(0).Restore ? SelectAllBtnMeaning.UnselectAll : SelectAllBtnMeaning.SelectAll;

            // Example: three unchecked items gives the "Select all 3 files" text, one unchecked
            // item gives plain "Select all", and a checked first item gives "Unselect All".
            selectAllButton.Content = CrtSelectAllBtnMeaning == SelectAllBtnMeaning.SelectAll
                ? itemCnt > 1
                    ? string.Format(Localizer.Res("IDS_QU_SelectedAllXFiles:Select all {0} files"), itemCnt)
                    : string.Format(Localizer.Res("IDS_QU_SelectedAll:Select all"))
                : Localizer.Res("IDS__UnselectAll:Unselect All");

            // All four action buttons are enabled only when at least one item exists.
            GuiUtils.EnableButtons(hasItems, selectAllButton, RescanButton, RestoreButton, DeleteButton);

        }

        /// <summary>
        /// Passed to StartScan as the response callback; every command except ScanFinished is
        /// ignored.
        /// </summary>
        public void HandleServiceResponse(string message, SvCmd comType)
        {
            if (comType != SvCmd.ScanStage_ScanFinished)
            {
                return;
            }

            Thread.Sleep(200); // give service enough time to remove the quarantined item
            // Releases the rescan worker blocked on WaitOne so it can start the next item.
            Variables.RescanEvent.Set(); // signal that scan finished
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            MyLogManager.MyLoggers.AvLog("QuarantineView 'SelectAll' button click");
            if (ViewModel == null)
            {
                MyLogManager.MyLoggers.AvLog2Error("QuarantineView.SelectAllButton_Click() called while ViewModel == null");
                return;
            }

            if (ViewModel.Count == 0)
            {
                MyLogManager.MyLoggers.AvLog2Error("QuarantineView.SelectAllButton_Click() called while ViewModel.Count == 0");
                return;
            }

            // Re-fetches the list from the service instead of flipping the current items, so the
            // result reflects the service's present contents.
            var quarantineItems = GetQuarantineItems();
            if (quarantineItems == null)
            {
                MyLogManager.MyLoggers.AvLog2Error("SelectAllButton_Click - GetQuarantineItems returned null");
                return;
            }

            // Select is used only for its side effect of setting Restore; ToList forces the lazy
            // query to run, and without it no flag would change.
            quarantineItems.Select(c =>
                {
                    c.Restore = CrtSelectAllBtnMeaning == SelectAllBtnMeaning.SelectAll;
                    return c;
                }
            ).ToList();
            ViewModel = new ObservableCollection<QuarantineViewModel>(quarantineItems);
            // Clearing ItemsSource before assigning the new list makes the grid drop its old rows
            // and bind afresh.
            QuarantineDataGrid.ItemsSource = null;
            QuarantineDataGrid.ItemsSource = ViewModel.Reverse().ToList(); // show newest items at top
            // After checking all items the first one is checked, so the button switches to
            // Unselect All.
            UpdateButtonsAppearance();

        }

        private void RescanButton_Click(object sender, RoutedEventArgs e)
        {
            MyLogManager.MyLoggers.AvLog("QuarantineView 'Rescan' button click");
            // The UI is locked before the worker starts so the selection cannot change while the
            // worker reads ViewModel.
            MainWindow.ShowHourglass = true;
            MainWindow.DisableTabSwitching = true;
            GuiUtils.DisableControls(QuarantineDataGrid, selectAllButton, RescanButton, RestoreButton, DeleteButton);
            Util.StartNewThread("QuarantineView-RescanQuarantine", (() =>
                {
                    try
                    {
                        // Rescans run one at a time: with A and B checked, A is started, the
                        // worker waits for its finish event, then B is started.
                        foreach (var quarantineVm in ViewModel)
                        {
                            if (!quarantineVm.Restore)
                            {
                                continue;
                            }

                            var rslt = StaticComUi.StartScan(SvCmd.Rescan,
                                quarantineVm.QuarantineFileName, HandleServiceResponse);
                            // If the service refuses a scan, the remaining items are skipped and
                            // no wait happens, since no finish event would follow.
                            if (!rslt)
                            {
                                break;
                            }

                            // Blocks without a timeout until HandleServiceResponse sets the event
                            // after ScanFinished.
                            Variables.RescanEvent.WaitOne();
                        }
                    }
                    catch (Exception ex)
                    {
                        MyLogManager.MyLoggers.AvLog2Error("QuarantineView-RescanQuarantine", ex);
                    }
                    finally
                    {
                        // The finally block runs after success, a refused scan or an exception;
                        // control changes must happen on the UI thread, hence the Dispatcher.
                        Dispatcher.BeginInvoke(new Action(() =>
                            {
                                GuiUtils.EnableControls(QuarantineDataGrid, selectAllButton, RescanButton,
                                    RestoreButton, DeleteButton);
                                MainWindow.ShowHourglass = false;
                                MainWindow.DisableTabSwitching = false;
                                // Reloading picks up entries the rescan removed from quarantine.
                                RefreshDataGrid();
                            }));
                    }
                }));
        }

        private void RestoreButton_Click(object sender, RoutedEventArgs e)
        {
            MyLogManager.MyLoggers.AvLog("QuarantineView 'Restore' button click");
            // Restoring needs elevation; if it is refused nothing is locked or sent.
            if (!Util.GetUACPermission())
            {
                return;
            }

            MainWindow.ShowHourglass = true;
            MainWindow.DisableTabSwitching = true;
            GuiUtils.DisableControls(QuarantineDataGrid, selectAllButton, RescanButton, RestoreButton, DeleteButton);
            Util.StartNewThread("QuarantineView-RestoreQuarantineItems", (() =>
                {
                    try
                    {
                        // Builds one pipe-separated string of quarantine names, e.g. "a" and "b"
                        // become "a|b", sent in a single command.
                        var sb = new StringBuilder();
                        foreach (var quarantineVm in ViewModel)
                        {
                            if (!quarantineVm.Restore)
                            {
                                continue;
                            }

                            if (sb.Length > 0)
                            {
                                sb.Append('|');
                            }
                            sb.Append(quarantineVm.QuarantineFileName);
                        }
                        // The command is sent even when nothing is checked, in which case the
                        // string is empty.
                        var rslt = StaticComUi.ServiceCommand(SvCmd.RestoreQuarantinedFiles, sb.ToString());
                        if (!StaticComUi.ServiceCmdSucceeded(rslt, SvCmd.RestoreQuarantinedFiles))
                        {
                            MyLogManager.MyLoggers.AvLogError("RestoreQuarantineItems failed: " + rslt);
                        }
                    }
                    catch (Exception ex)
                    {
                        MyLogManager.MyLoggers.AvLog2Error("QuarantineView-RestoreQuarantineItems", ex);
                    }
                    finally
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                            {
                                GuiUtils.EnableControls(QuarantineDataGrid, selectAllButton, RescanButton,
                                    RestoreButton, DeleteButton);
                                MainWindow.ShowHourglass = false;
                                MainWindow.DisableTabSwitching = false;
                                RefreshDataGrid();
                            }));
                    }
                }));
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            MyLogManager.MyLoggers.AvLog("QuarantineView 'Delete' button click");
            MainWindow.ShowHourglass = true;
            MainWindow.DisableTabSwitching = true;
            GuiUtils.DisableControls(QuarantineDataGrid, selectAllButton, RescanButton, RestoreButton, DeleteButton);
            Util.StartNewThread("QuarantineView-DeleteQuarantineItems", (() =>
                {
                    try
                    {
                        // Names of the checked items are collected first so the batches below can
                        // be cut from a plain list.
                        var deleteTheseItems = new List<string>();
                        foreach (var quarantineVm in ViewModel)
                        {
                            if (!quarantineVm.Restore)
                            {
                                continue;
                            }

                            deleteTheseItems.Add(quarantineVm.QuarantineFileName);
                        }

                        while (deleteTheseItems.Count > 0)
                        {
                            // Example: 250 names are sent as 100, 100, then 50; Take is lazy, so
                            // the batch is read from the list before RemoveRange shrinks it.
                            var batch = deleteTheseItems.Take(100); // send in batches of 100 items
                            // Each batch travels as a JSON array of file-name strings.
                            var batchJson = JsonConvert.SerializeObject(batch);
                            var rslt = StaticComUi.QuarantineAction(SvCmd.DeleteQuarantinedFiles, batchJson);
                            if (StaticComUi.ServiceCmdSucceeded(rslt, SvCmd.DeleteQuarantinedFiles))
                            {
                                // Names leave the list only after the service confirms the batch;
                                // on failure the loop stops and the rest stay in quarantine.
                                deleteTheseItems.RemoveRange(0, batch.Count());
                            }
                            else
                            {
                                MyLogManager.MyLoggers.AvLogError("DeleteQuarantineItems failed: " + rslt);
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MyLogManager.MyLoggers.AvLog2Error("CLIENT - DeleteQuarantineItems", ex);
                    }
                    finally
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                            {
                                GuiUtils.EnableControls(QuarantineDataGrid, selectAllButton, RescanButton,
                                    RestoreButton, DeleteButton);
                                MainWindow.ShowHourglass = false;
                                MainWindow.DisableTabSwitching = false;
                                RefreshDataGrid();
                            }));
                    }
                }));
        }

        private List<QuarantineViewModel> GetQuarantineItems()
        {
            // The list request carries no payload.
            var response = StaticComUi.QuarantineAction(SvCmd.GetQuarantinedFileList, string.Empty);
            // A null response or one of another command type counts as a lost connection: an error
            // box is queued on the UI thread and null is returned for callers to check.
            if (response?.Type != SvCmd.GetQuarantinedFileList)
            {
                MyLogManager.MyLoggers.AvLog2Error("QuarantineView-GetQuarantinedFileList returned wrong code " + response?.Type);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(
                        Localizer.Res(
                            "IDS_OV_CantConnectSvc:Can't connect to the scanning service. Please restart your computer."),
                        "Core Antivirus");
                }));
                return null;
            }

            List<QuarantineFileRaw> lstRaw = null;
            try
            {
                var txt = new TxtDeserializer(response.DataStr, 2);
                // Record layout: count, then for each file: id, file name, directory, detection
                // count, that many triples of malware name, info and type, then timestamp and
                // quarantine file name.
                var qparamsCount = txt.GetNextInt();
                // The leading count sizes the list and drives the outer loop.
                lstRaw = new List<QuarantineFileRaw>(qparamsCount);
                for (var i = 0; i < qparamsCount; i++)
                {
                    var id = txt.GetNextInt();
                    var originalFileName = txt.GetNextString();
                    // The full path is directory plus backslash plus name, e.g. "C:\x" and "a.exe"
                    // give "C:\x\a.exe".
                    var originalFullPath = txt.GetNextString() + "\\" + originalFileName;
                    var malwareCount = txt.GetNextInt();
                    // The detection count is kept as text in the raw record as well as driving the
                    // inner loop.
                    var malwareCountStr = malwareCount.ToString();
                    var malwareNames = new List<string>(malwareCount);
                    var infos = new List<string>(malwareCount);
                    var malwareTypes = new List<string>(malwareCount);

                    // Each detection contributes three strings, read in name, info, type order
                    // into parallel lists.
                    for (var c = 0; c < malwareCount; c++)
                    {
                        malwareNames.Add(txt.GetNextString());
                        infos.Add(txt.GetNextString());
                        malwareTypes.Add(txt.GetNextString());
                    }

                    var ts = txt.GetNextString();
                    var quarantineFileName = txt.GetNextString();
                    lstRaw.Add(new QuarantineFileRaw(quarantineFileName, originalFileName, originalFullPath,
                        malwareNames, infos, malwareTypes, ts, malwareCountStr, id));
                }
            }
            catch (Exception e)
            {
                MyLogManager.MyLoggers.AvLog2Error("QuarantineView-GetQuarantineItems()", e);
                // A parse error yields an empty list, not null, so no dialog is shown and records
                // parsed before the failure are dropped.
                lstRaw = new List<QuarantineFileRaw>(0);
            }

            // Date comes from the timestamp string through SafeConvertStringToDatetime, and
            // Detection joins the malware names with commas, e.g. X and Y give "X,Y"; the
            // configuration is rebuilt on every call.
            var config = new MapperConfiguration(cfg =>
            {
                cfg.CreateMap<QuarantineFileRaw, QuarantineViewModel>()
                    .ForMember(dst => dst.Date,
                        opts => opts.MapFrom(source => Util.SafeConvertStringToDatetime(source.Ts).ToString()))
                    .ForMember(dst => dst.Detection,
                        opts => opts.MapFrom(source => string.Join(",", source.MalwareName)));
            });
            var iMapper = config.CreateMapper();
            return MapQuarantineFileToQuarantineViewModel(lstRaw, iMapper);
        }

        /// <summary>
        /// Called on the UI thread after each action finishes, so the grid shows what the service
        /// now holds.
        /// </summary>
        private void RefreshDataGrid()
        {
            var quarantineItems = GetQuarantineItems();
            if (quarantineItems == null)
            {
                MyLogManager.MyLoggers.AvLog2Error("RefreshDataGrid - GetQuarantineItems returned null");
                return;
            }

            // On null the lines below are skipped, so the grid keeps its previous rows.
            ViewModel = new ObservableCollection<QuarantineViewModel>(quarantineItems);
            QuarantineDataGrid.ItemsSource = ViewModel.Reverse().ToList(); // show newest items at top
            UpdateButtonsAppearance();
        }

        /// <summary>
        /// Maps the whole raw list to view models in one call with the mapper configured above.
        /// </summary>
        private static List<QuarantineViewModel> MapQuarantineFileToQuarantineViewModel(
            List<QuarantineFileRaw> quarantineItems,
            IMapper iMapper)
        {
            return iMapper.Map<List<QuarantineFileRaw>, List<QuarantineViewModel>>(quarantineItems);
        }
    }
}
