/*
 * Scan settings page that loads the on-demand and scheduled scan settings from a background
 * service when constructed, shows them in its controls, and sends each later user change back
 * through SetConfigValue. It also starts full, quick and custom scans: a license check comes
 * first, then shared static progress state on ScanningWindow is reset before the scan is requested
 * and the modal progress window is shown. The duringInitialize flag makes every change handler do
 * nothing while the loaded values are being applied. The static *_Implementation methods run a
 * scan without needing an instance of the view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using LandeFen.Windows;
using Microsoft.Win32;
using MyLogManager;
using Xceed.Wpf.Toolkit;
using Core = GlobalStuff;
using static GlobalStuff.Enums;

namespace LandeFen.Views
{
    public partial class ScanView : UserControl
    {
        /// <summary>
        /// True only while the constructor runs. Every handler returns early while it is set, so
        /// applying loaded values to IsChecked, SelectedIndex or Content does not write those same
        /// values back to the service.
        /// </summary>
        private readonly bool duringInitialize;

        public static bool ODInteractiveQuarantine;

        public ScanView()
        {
            // Set before InitializeComponent, so Checked or SelectionChanged events raised while
            // the XAML defaults or the loaded config are applied are ignored.
            duringInitialize = true;
            InitializeComponent();
            GetConfigValues();
            duringInitialize = false;
        }

        // gets the config values for scanning and sets the radio buttons and checkboxes values
        private void GetConfigValues()
        {
            // A reply is used only if it is non-null and its Type echoes the command that was
            // sent. Anything else takes the error branch below.
            Core.ComBasic.Dto resObj = Core.ComBasic.LowLevelLogic.StaticComUi.ServiceQuery(SvCmd.GetScanWindowParams, string.Empty);
            if (resObj != null && resObj.Type == SvCmd.GetScanWindowParams)
            {
                // DataStr carries exactly eight pipe-separated fields in a fixed order: action on
                // detection, scan archives, scan emails, interval type, day of week, day of month,
                // hour, minute. A reply with seven or nine fields is logged, and the controls keep
                // their XAML defaults.
                string[] configValues = resObj.DataStr.Split('|');
                if (configValues.Length == 8)
                {
                    // Quarantine is passed as the fallback value for this conversion.
                    ODActionOnDetection odAction = Core.Util.SafeConvertEnum(configValues[0], ODActionOnDetection.Quarantine);

                    // ProvideFeedback selects the radio button named ODIgnore. Any value not
                    // listed also selects quarantine, matching the fallback above.
                    switch (odAction)
                    {
                        case ODActionOnDetection.ProvideFeedback:
                            ODIgnore.IsChecked = true;
                            break;
                        case ODActionOnDetection.Quarantine:
                            ODMoveToQuarantine.IsChecked = true;
                            break;
                        case ODActionOnDetection.Delete:
                            ODDeleteFile.IsChecked = true;
                            break;
                        case ODActionOnDetection.Rename:
                            OdRenameFile.IsChecked = true;
                            break;
                        default:
                            ODMoveToQuarantine.IsChecked = true;
                            break;
                    }

                    // Archives get an explicit false fallback. Emails use whatever default
                    // SafeConvertBool applies.
                    ODScanArchives.IsChecked = Core.Util.SafeConvertBool(configValues[1], false);

                    ODScanEmails.IsChecked = Core.Util.SafeConvertBool(configValues[2]);

                    Core.Enums.ScheduledScanIntervalType intervalType = Core.Util.SafeConvertEnum(configValues[3], Core.Enums.ScheduledScanIntervalType.Weekly);
                    // Monthly hides the day-of-week box and shows the day-of-month spinner. None
                    // keeps the day-of-week box visible but disabled.
                    // ScheduledScanInterval_SelectionChanged repeats the same rules when the user
                    // changes the interval.
                    ScheduledScanDayOfWeek.Visibility = intervalType == Core.Enums.ScheduledScanIntervalType.Monthly ? Visibility.Hidden : Visibility.Visible;
                    ScheduledScanDayOfWeek.IsEnabled = intervalType != Core.Enums.ScheduledScanIntervalType.None;
                    SpinButtonDayOfTheMonth.Visibility = intervalType == Core.Enums.ScheduledScanIntervalType.Monthly ? Visibility.Visible : Visibility.Hidden;
                    // The enum's integer value is used as the list index, so the combo box items
                    // must be in the same order as ScheduledScanIntervalType.
                    ScheduledScanIntervalType.SelectedIndex = (int)intervalType;

                    // DayOfWeek numbers Sunday as 0 through Saturday as 6, so the day combo box
                    // must list Sunday first.
                    ScheduledScanDayOfWeek.SelectedIndex = (int)Core.Util.SafeConvertEnum(configValues[4], DayOfWeek.Wednesday);

                    // Day, hour and minute are stored as unparsed strings. The spin handlers
                    // convert them later with Convert.ToInt32.
                    SpinButtonDayOfTheMonth.Content = configValues[5];
                    SpinButtonScheduledScanHour.Content = configValues[6];
                    SpinButtonScheduledScanMinute.Content = configValues[7];
                }
                else
                {
                    MyLoggers.OnInternalError("GetScanWindowParams ServiceQuery received wrong number of params: " + resObj?.DataStr);
                }
            }
            else
            {
                // Reached when the reply is null or has a different Type. The message box is
                // queued with BeginInvoke, so it appears after the constructor has finished rather
                // than blocking inside it.
                MyLoggers.OnInternalError(string.Format("GetScanWindowParams ServiceQuery received undexpected DTO {0} / {1}", resObj?.Type, resObj?.DataStr));
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    System.Windows.MessageBox.Show(Core.Localizer.Res("IDS_OV_CantConnectSvc:Can't connect to the scanning service. Please restart your computer."), "Core Antivirus");
                }));
            }
        }

        /// <summary>
        /// Checks if scan features is locked. If it is - shows TrialExpiredWindow and returns false; otherwise returns true
        /// </summary>
        private static bool CheckScanFeatureEnabled()
        {
            if (Core.LicensingManager.IsFeatureEnabled(Core.LicensingManager.Feature.Av))
            {
                return true;
            }

            MyLoggers.AvLogWarn("ScanOnDemand feature is locked - scan not started");
            // ShowDialog blocks until the window closes, and false is returned whatever the user
            // does there.
            new TrialExpiredWindow().ShowDialog();
            return false;
        }

        private static void OpenScanWindow(ScanType scanType, string pathToScan = null)
        {
            // These counters are static, so they still hold the previous scan's values. They must
            // be cleared before the new window reads them.
            ScanningWindow.QuarantinedFilesCount = 0;
            ScanningWindow.FilesToBeQuarantinedCount = 0;
            ScanningWindow.ScanPercent = 0;
            ScanningWindow.QuarantiningPercent = 0;
            Core.Variables.ScanIsFinished = false;
            ScanningWindow.QuarantiningIsFinished = false;
            var scanWindow = new ScanningWindow(scanType);
            // TranslateEnum maps Full, Quick and Custom to their service commands.
            // HandleServiceResponse is registered to receive the service's replies for this scan.
            if (Core.ComBasic.LowLevelLogic.StaticComUi.StartScan(Core.Util.TranslateEnum(scanType, SvCmd.QuickScan, ScanType.Full, SvCmd.FullScan, ScanType.Quick, SvCmd.QuickScan, ScanType.Custom, SvCmd.CustomScan), pathToScan, scanWindow.HandleServiceResponse))
            {
                // Progress display is started before ShowDialog, because ShowDialog does not
                // return until the window closes. The window opens only if StartScan returned
                // true.
                scanWindow.DisplayScanProgress_Async();
                scanWindow.ShowDialog();
            }
        }

        // FullScan button Click event
        public void FullScan_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MyLoggers.AvLog("ScanView 'FullScan' button click");
            FullScan_Implementation();
        }

        /// <summary>
        /// Public and static so the scan can be started from outside this view. The mouse handler
        /// only logs and delegates here.
        /// </summary>
        public static void FullScan_Implementation()
        {
            if (!CheckScanFeatureEnabled())
                return;

            OpenScanWindow(Core.Enums.ScanType.Full);
        }

        // QuickScan button Click event
        private void QuickScan_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MyLoggers.AvLog("ScanView 'QuickScan' button click");
            QuickScan_Implementation();
        }

        public static void QuickScan_Implementation()
        {
            if (!CheckScanFeatureEnabled())
                return;

            OpenScanWindow(Core.Enums.ScanType.Quick);
        }

        // CustomScan button Click event
        private void CustomScan_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MyLoggers.AvLog("ScanView 'CustomScan' button click");
            CustomScan_Implementation();
        }

        public static void CustomScan_Implementation()
        {
            if (!CheckScanFeatureEnabled())
                return;

            // prompt the user to select  a file or a folder to scan
            var selectedFileOrFolder = new Core.BrowseFileOrFolder().SelectFileOrFolder(null, null, new WindowInteropHelper(MainWindow.MainWindowObj).Handle);

            // An empty or blank result starts nothing.
            if (!string.IsNullOrWhiteSpace(selectedFileOrFolder))
            {
                // Contains is an ordinal, case-sensitive substring test, so a path containing the
                // CProgramData text anywhere is rejected.
                if (selectedFileOrFolder.Contains(Core.Variables.CProgramData))
                {
                    System.Windows.MessageBox.Show(string.Format(Core.Localizer.Res("IDS_SC_CannotScanSubfolder:You cannot scan folders from '{0}' subfolder"), Core.Variables.CProgramData), "Core Antivirus");
                    return;
                }
                OpenScanWindow(Core.Enums.ScanType.Custom, selectedFileOrFolder);
            }
        }

        /// <summary>
        /// Each of the four radio handlers writes one ODActionOnDetection value. Only the newly
        /// checked button's Checked event is handled. ProvideFeedback is logged as "Ignore".
        /// </summary>
        private void ODIgnore_Checked(object sender, RoutedEventArgs e)
        {
            if (duringInitialize)
                return;

            MyLoggers.AvLog("ODActionOnDetection = Ignore");
            Core.ComBasic.LowLevelLogic.StaticComUi.SetConfigValue(ConfigKeys.ODActionOnDetection, Core.Enums.ODActionOnDetection.ProvideFeedback);
        }

        private void ODMoveToQuarantine_Checked(object sender, RoutedEventArgs e)
        {
            if (duringInitialize)
                return;

            MyLoggers.AvLog("ODActionOnDetection = MoveToQuarantine");
            Core.ComBasic.LowLevelLogic.StaticComUi.SetConfigValue(ConfigKeys.ODActionOnDetection, Core.Enums.ODActionOnDetection.Quarantine);
        }

        private void ODDeleteFile_Checked(object sender, RoutedEventArgs e)
        {
            if (duringInitialize)
                return;

            MyLoggers.AvLog("ODActionOnDetection = Delete");
            Core.ComBasic.LowLevelLogic.StaticComUi.SetConfigValue(ConfigKeys.ODActionOnDetection, Core.Enums.ODActionOnDetection.Delete);
        }

        private void OdRenameFile_Checked(object sender, RoutedEventArgs e)
        {
            if (duringInitialize)
                return;

            MyLoggers.AvLog("ODActionOnDetection = Rename");
            Core.ComBasic.LowLevelLogic.StaticComUi.SetConfigValue(ConfigKeys.ODActionOnDetection, Core.Enums.ODActionOnDetection.Rename);
        }

        /// <summary>
        /// Click fires after the box has toggled, so IsChecked already holds the new state.
        /// GetValueOrDefault turns a null state into false.
        /// </summary>
        private void ODScanArchives_Click(object sender, RoutedEventArgs e)
        {
            if (duringInitialize)
                return;

            var cb = ((CheckBox)sender);
            bool newValue = cb.IsChecked.GetValueOrDefault();
            MyLoggers.AvLog("ODScanArchives = " + newValue);

            Core.ComBasic.LowLevelLogic.StaticComUi.SetConfigValue(ConfigKeys.OdScanInsideCompressedFiles, newValue);
        }

        private void ODScanEmails_Click(object sender, RoutedEventArgs e)
        {
            if (duringInitialize)
                return;

            var cb = ((CheckBox)sender);
            bool newValue = cb.IsChecked.GetValueOrDefault();
            MyLoggers.AvLog("ODScanEmails = " + newValue);

            // The email checkbox is stored under OdScanMimAttachSeparately.
            Core.ComBasic.LowLevelLogic.StaticComUi.SetConfigValue(ConfigKeys.OdScanMimAttachSeparately, newValue);
        }

        #region ScheduledScan

        /// <summary>
        /// Reads the shown hour, steps it, and wraps within 0–23. "23" plus one gives 0, "0" minus
        /// one gives 23, and empty content counts as 0, so increasing it gives 1. The spinner text
        /// changes only when SetConfigValue returns true; otherwise the old value stays on screen.
        /// </summary>
        private void SpinButtonHour_Spin(object sender, SpinEventArgs e)
        {
            if (duringInitialize)
                return;

            ButtonSpinner spinner = (ButtonSpinner)sender;
            string content = (string)spinner.Content;
            int num = string.IsNullOrEmpty(content) ? 0 : Convert.ToInt32(content);

            if (e.Direction == SpinDirection.Increase)
            {
                num++;
                if (num == 24)
                    num = 0;
            }
            else
            {
                num--;
                if (num == -1)
                    num = 23;
            }

            MyLoggers.AvLog("ScheduledScanHour = " + num);

            bool retVal = Core.ComBasic.LowLevelLogic.StaticComUi.SetConfigValue(ConfigKeys.AutomaticScanHour, num);
            if (retVal)
                spinner.Content = num.ToString();
        }

        /// <summary>
        /// Same pattern as the hour spinner, wrapping within 0–59: "59" plus one gives 0, "0" minus
        /// one gives 59.
        /// </summary>
        private void SpinButtonMinute_Spin(object sender, SpinEventArgs e)
        {
            if (duringInitialize)
                return;

            ButtonSpinner spinner = (ButtonSpinner)sender;
            string content = (string)spinner.Content;
            int num = string.IsNullOrEmpty(content) ? 0 : Convert.ToInt32(content);

            if (e.Direction == SpinDirection.Increase)
            {
                num++;
                if (num == 60)
                    num = 0;
            }
            else
            {
                num--;
                if (num == -1)
                    num = 59;
            }

            MyLoggers.AvLog("ScheduledScanMinute = " + num);

            bool retVal = Core.ComBasic.LowLevelLogic.StaticComUi.SetConfigValue(ConfigKeys.AutomaticScanMinutes, num);
            if (retVal)
                spinner.Content = num.ToString();
        }

        /// <summary>
        /// Same pattern, with values ranging from 0 to 31: "31" plus one gives 0, "0" minus one
        /// gives 31.
        /// </summary>
        private void SpinButtonDayOfTheMonth_Spin(object sender, SpinEventArgs e)
        {
            if (duringInitialize)
                return;

            ButtonSpinner spinner = (ButtonSpinner)sender;
            string content = (string)spinner.Content;
            int num = string.IsNullOrEmpty(content) ? 0 : Convert.ToInt32(content);

            if (e.Direction == SpinDirection.Increase)
            {
                num++;
                if (num == 32)
                    num = 0;
            }
            else
            {
                num--;
                if (num == -1)
                    num = 31;
            }

            MyLoggers.AvLog("ScheduledScanDayOfTheMonth = " + num);

            bool retVal = Core.ComBasic.LowLevelLogic.StaticComUi.SetConfigValue(ConfigKeys.AutomaticScanDayInMonth, num);
            if (retVal)
                spinner.Content = num.ToString();
        }

        private void ScheduledScanInterval_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (duringInitialize)
                return;

            // Casts the list index back to the enum, relying on the item order described in
            // GetConfigValues. The visibility rules are reapplied here because GetConfigValues
            // sets them only once, at load.
            Core.Enums.ScheduledScanIntervalType newValue = (Core.Enums.ScheduledScanIntervalType)(sender as ComboBox).SelectedIndex;
            MyLoggers.AvLog("ScheduledScanInterval = " + newValue);

            ScheduledScanDayOfWeek.IsEnabled = newValue != Core.Enums.ScheduledScanIntervalType.None;
            ScheduledScanDayOfWeek.Visibility = newValue != Core.Enums.ScheduledScanIntervalType.Monthly ? Visibility.Visible : Visibility.Hidden;
            SpinButtonDayOfTheMonth.Visibility = newValue == Core.Enums.ScheduledScanIntervalType.Monthly ? Visibility.Visible : Visibility.Hidden;

            Core.ComBasic.LowLevelLogic.StaticComUi.SetConfigValue(ConfigKeys.AutomaticScanIntervalType, newValue);
        }

        private void ScheduledScanDayOfWeek_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (duringInitialize)
                return;

            // The index is cast to DayOfWeek, where Sunday is 0.
            DayOfWeek newValue = (DayOfWeek)(sender as ComboBox).SelectedIndex;
            MyLoggers.AvLog("ScheduledScanDayOfWeek = " + newValue);

            Core.ComBasic.LowLevelLogic.StaticComUi.SetConfigValue(ConfigKeys.AutomaticScanDayInWeek, newValue);
        }
        #endregion ScheduledScan
    }
}
