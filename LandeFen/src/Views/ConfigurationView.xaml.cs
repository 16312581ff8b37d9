/*
 * Settings page that loads eight checkbox states and an exclusion list from the service when it is
 * constructed, and writes them back through StaticComUi.SetConfigValue. The checkboxes are saved
 * only by the OK button. The exclusion list is saved by ExcludedFilesOrFolders_ApplyChanges, which
 * is called on lost focus, after a browse, on OK, and through the static OnGuiClosing, which
 * reaches the live view via CrtObject. A dirty flag together with the last saved string limits
 * writes to real changes. Both save paths first check the Configuration licence feature and show
 * the trial-expired dialog instead when it is locked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using LandeFen.ViewModels;
using GlobalStuff;
using GlobalStuff.ComBasic.LowLevelLogic;
using MyLogManager;
using static GlobalStuff.Enums;

namespace LandeFen.Views {
    /// <summary>
    /// Interaction logic for ConfigurationView.xaml
    /// </summary>
    public partial class ConfigurationView : UserControl {
        /// <summary>
        /// True only while the constructor loads values. The OK handler returns early while it is
        /// set.
        /// </summary>
        private readonly bool duringInitialize;
        /// <summary>
        /// Last exclusion string known to be stored, with '|' between paths. It is compared
        /// case-insensitively to decide whether a write is needed.
        /// </summary>
        private string excludedPathsFromScan_SavedValue;
        private bool excludedFilesTextIsChanged;
        /// <summary>
        /// Latest constructed view, set only after loading has finished, so that OnGuiClosing can
        /// flush unsaved exclusion edits.
        /// </summary>
        public static ConfigurationView? CrtObject { get; private set; } = null;

        public ConfigurationView() {
            duringInitialize = true;
            // The DataContext is assigned before InitializeComponent so that the XAML bindings see
            // the view model from the start.
            DataContext = new ConfigurationViewModel();
            InitializeComponent();
            GetValuesFromConfig();
            duringInitialize = false;
            CrtObject = this;
        }

        /// <summary>
        /// The static is cleared only if it still points at this instance, so a newer view stays
        /// registered.
        /// </summary>
        ~ConfigurationView() { if (CrtObject == this) CrtObject = null; }

        public static void OnGuiClosing() {
            if (CrtObject is not null) {
                CrtObject.ExcludedFilesOrFolders_ApplyChanges();
            }
        }

        private void GetValuesFromConfig() {
            GlobalStuff.ComBasic.Dto resultDto = StaticComUi.ServiceQuery(SvCmd.GetConfigWindowParams, string.Empty, 3000);
            // The reply splits on '<' into exactly nine fields. The first eight are booleans in
            // checkbox order, and the ninth is the '|'-separated exclusion list.
            if (resultDto is not null && resultDto.Type == SvCmd.GetConfigWindowParams && resultDto.DataStr.Split('<') is var result && result.Length == 9) {
                EFPC.IsChecked = Util.SafeConvertBool(result[0], false);
                ERCC.IsChecked = Util.SafeConvertBool(result[1], false);
                DPFS.IsChecked = Util.SafeConvertBool(result[2], false);
                DPUP.IsChecked = Util.SafeConvertBool(result[3], false);
                AWE.IsChecked = Util.SafeConvertBool(result[4], false);
                Information.IsChecked = Util.SafeConvertBool(result[5], false);
                Extended.IsChecked = Util.SafeConvertBool(result[6], false);
                EAS.IsChecked = Util.SafeConvertBool(result[7], false);
                excludedPathsFromScan_SavedValue = result[8];
                // The stored '|' separators are shown as one path per line. ApplyChanges converts
                // them back.
                listOfExcludedFilesOrFoldersTextBox.Text = excludedPathsFromScan_SavedValue.Replace("|", "\r\n");
            }
            else {
                MyLoggers.OnInternalError(
                    $"GetConfigWindowParams ServiceQuery received undexpected DTO {resultDto?.Type} / {resultDto?.DataStr}");
                Dispatcher.BeginInvoke(new Action(() =>
                    MessageBox.Show(Localizer.Res("IDS_OV_CantConnectSvc:Can't connect to the scanning service. Please restart your computer."), "Guardian Protect")));
            }
        }

        private void ExcludedFilesOrFoldersBrowseButton_Click(object sender, RoutedEventArgs e) {
            MyLoggers.AvLog("Open ExcludedFilesOrFolders dialog");
            string result = new BrowseFileOrFolder().SelectFileOrFolder(null, null, new WindowInteropHelper(MainWindow.MainWindowObj).Handle);
            if (!string.IsNullOrWhiteSpace(result)) {
                // A line break is added only when the box already has text, which avoids a leading
                // empty line. The save that follows runs only if the TextChanged handler has set
                // the dirty flag for the appended text.
                listOfExcludedFilesOrFoldersTextBox.AppendText(string.IsNullOrWhiteSpace(listOfExcludedFilesOrFoldersTextBox.Text) ? result : "\r\n" + result);
                ExcludedFilesOrFolders_ApplyChanges();
            }
        }

        private void ExcludedFilesOrFolders_TextChanged(object sender, RoutedEventArgs e) {
            excludedFilesTextIsChanged = true;
        }

        private void ExcludedFilesOrFolders_LostFocus(object sender, RoutedEventArgs e) {
            ExcludedFilesOrFolders_ApplyChanges();
        }

        private void ExcludedFilesOrFolders_ApplyChanges() {
            if (excludedFilesTextIsChanged) {
                // The flag is cleared before the licence check, so a locked attempt is not retried
                // until the text changes again.
                excludedFilesTextIsChanged = false;
                // Every kind of line break becomes '|', then surrounding whitespace and then outer
                // quotes are trimmed.
                string exclPath = listOfExcludedFilesOrFoldersTextBox.Text
                    .Replace("\r\n", "|").Replace("\r", "|").Replace("\n", "|")
                    .Trim()
                    .Trim('"');
                int prevLen = -1;
                int len;
                // Passes repeat until the length stops changing, because one Replace pass turns
                // "a|||b" into "a||b". The next pass gives "a|b", and a third pass with no change
                // ends the loop. The same passes remove quotes next to separators, so "x"|"y" ends
                // as x|y.
                while ((len = exclPath.Length) != prevLen) { exclPath = exclPath.Replace("\"|", "|").Replace("|\"", "|").Replace("||", "|"); prevLen = len; }
                // Because the comparison ignores case, an edit that only changes letter case is
                // not written.
                if (!string.Equals(exclPath, excludedPathsFromScan_SavedValue, StringComparison.OrdinalIgnoreCase)) {
                    if (!LicensingManager.IsFeatureEnabled(LicensingManager.Feature.Configuration)) {
                        MyLoggers.AvLog("Configuration feature is locked");
                        new Windows.TrialExpiredWindow().ShowDialog();
                        return;
                    }
                    // The same normalised string is written under two keys. The saved value is
                    // updated only after both writes.
                    StaticComUi.SetConfigValue(ConfigKeys.UpdateWhitelist, exclPath);
                    StaticComUi.SetConfigValue(ConfigKeys.FoldersExcludedFromScan, exclPath);
                    excludedPathsFromScan_SavedValue = exclPath;
                }
            }
        }

        private void ConfigurationOkButton_Click(object sender, RoutedEventArgs e) {
            MyLoggers.AvLog("ConfigurationView 'Ok' button clicked");
            if (duringInitialize) return;
            if (!LicensingManager.IsFeatureEnabled(LicensingManager.Feature.Configuration)) {
                MyLoggers.AvLog("Configuration feature is locked");
                new Windows.TrialExpiredWindow().ShowDialog();
                return;
            }
            // Checkbox values are passed as their nullable IsChecked values. The exclusion list is
            // saved after them.
            StaticComUi.SetConfigValue(ConfigKeys.OdFileProtectionDriver, EFPC.IsChecked);
            StaticComUi.SetConfigValue(ConfigKeys.security__is_savapi_header_heuristics, ERCC.IsChecked);
            StaticComUi.SetConfigValue(ConfigKeys.OdAdware, DPFS.IsChecked);
            StaticComUi.SetConfigValue(ConfigKeys.OdPua, DPUP.IsChecked);
            StaticComUi.SetConfigValue(ConfigKeys.UpdateScheduled, AWE.IsChecked);
            StaticComUi.SetConfigValue(ConfigKeys.UpdateUpdate, Information.IsChecked);
            StaticComUi.SetConfigValue(ConfigKeys.EnableLogging, Extended.IsChecked);
            StaticComUi.SetConfigValue(ConfigKeys.LogOperationStateToCloud, EAS.IsChecked);
            ExcludedFilesOrFolders_ApplyChanges();
            MessageBox.Show(Localizer.Res("IDS_CF_TheSettingsWereSaved:The settings were saved to the disk !"), "Guardian Protect");
        }
    }
}
