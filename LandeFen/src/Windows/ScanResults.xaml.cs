/*
 * Window that lists scan detections in a data grid and lets the user mark an action for the
 * selected rows. Its static ViewModel collection is built from ScanningWindow.ScanResultsList, so
 * it holds the same row objects, and any change to a row is visible through that list. The row
 * class raises no change notifications. For that reason each button updates row properties
 * directly and then refreshes the grid by clearing and reassigning ItemsSource. The Ignore,
 * Rename, Delete and Quarantine handlers use one pattern: set Action on every selected row, then
 * deselect it.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GlobalStuff;
using MyLogManager;
using static GlobalStuff.Enums;
using System.Collections.ObjectModel;

namespace LandeFen.Windows {
    public partial class ScanResults : Window {
        /// <summary>
        /// Static, and replaced both on each construction and by Select All.
        /// </summary>
        public static ObservableCollection<ScanResultsViewModel> ViewModel;

        public ScanResults() {
            InitializeComponent();
            DataContext = this;
            // The collection copies references, so Selected and Action changes here land on the
            // objects in ScanningWindow.ScanResultsList.
            ViewModel = new ObservableCollection<ScanResultsViewModel>(ScanningWindow.ScanResultsList);
            ScanResultsDataGrid.ItemsSource = ViewModel;
            
      }
        
        /// <summary>
        /// Plain auto-properties with no change notification, which is why the handlers rebind the
        /// grid after edits.
        /// </summary>
        public class ScanResultsViewModel {
            public bool Selected { get; set; }
            public string Path { get; set; }
            public string Detection { get; set; }
            public ODActionOnDetection Action { get; set; }
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            MyLoggers.AvLog("ScanResults 'SelectAll' button click");
            if (ViewModel == null)
            {
                MyLoggers.AvLog2Error("ScanResults.SelectAllButton_Click() called while ViewModel == null");
                return;
            }

            if (ViewModel.Count == 0)
            {
                MyLoggers.AvLog2Error("ScanResults.SelectAllButton_Click() called while ViewModel.Count == 0");
                return;
            }

            // The first row decides the toggle. With rows [false, true], setSelect is true, so
            // both rows become selected and the button then reads Unselect All.
            var setSelect = !ViewModel.ElementAt(0).Selected;
            SelectAllButton.Content = Localizer.Res(setSelect ? "IDS__UnselectAll:Unselect All" : "IDS__SelectAll:Select All");
            var dataList = ScanningWindow.ScanResultsList;
            // Select followed by ToList is used only to run the setter on every element. The
            // resulting list is discarded.
            var _ = dataList.Select(c =>
            {
                c.Selected = setSelect;
                return c;
            }).ToList();
            // The collection is rebuilt from ScanningWindow's list rather than from the current
            // ViewModel.
            ViewModel = new ObservableCollection<ScanResultsViewModel>(dataList);
            // Setting ItemsSource to null and back makes the grid read every row again.
            ScanResultsDataGrid.ItemsSource = null;
            ScanResultsDataGrid.ItemsSource = ViewModel;
        }

        private void IgnoreButton_Click(object sender, RoutedEventArgs e)
        {
            MyLoggers.AvLog("ScanResults 'Ignore' button click");
            // Elements that are not rows are skipped, and only selected rows change.
            foreach (var item in ScanResultsDataGrid.ItemsSource)
            {
                if (item is ScanResultsViewModel result && result.Selected)
                {
                    // Ignore stores ProvideFeedback as the row's action.
                    result.Action = ODActionOnDetection.ProvideFeedback;
                    // Deselecting prevents the next button from also applying its action to this
                    // row.
                    result.Selected = false;
                }
            }
            var source = ScanResultsDataGrid.ItemsSource;
            ScanResultsDataGrid.ItemsSource = null;
            ScanResultsDataGrid.ItemsSource = source;
        }

        private void RenameButton_Click(object sender, RoutedEventArgs e)
        {
            MyLoggers.AvLog("ScanResults 'Rename' button click");
            foreach (var item in ScanResultsDataGrid.ItemsSource)
            {
                if (item is ScanResultsViewModel result && result.Selected)
                {
                    // Same pattern as Ignore, but the action stored is Rename.
                    result.Action = ODActionOnDetection.Rename;
                    result.Selected = false;
                }
            }
            var source = ScanResultsDataGrid.ItemsSource;
            ScanResultsDataGrid.ItemsSource = null;
            ScanResultsDataGrid.ItemsSource = source;
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            MyLoggers.AvLog("ScanResults 'Delete' button click");
            foreach (var item in ScanResultsDataGrid.ItemsSource)
            {
                if (item is ScanResultsViewModel result && result.Selected)
                {
                    // Same pattern, with Delete as the stored action.
                    result.Action = ODActionOnDetection.Delete;
                    result.Selected = false;
                }
            }
            var source = ScanResultsDataGrid.ItemsSource;
            ScanResultsDataGrid.ItemsSource = null;
            ScanResultsDataGrid.ItemsSource = source;
        }

        private void QuarantineButton_Click(object sender, RoutedEventArgs e)
        {
            MyLoggers.AvLog("ScanResults 'Quarantine' button click");
            foreach (var item in ScanResultsDataGrid.ItemsSource)
            {
                if (item is ScanResultsViewModel result && result.Selected)
                {
                    // Same pattern, with Quarantine as the stored action.
                    result.Action = ODActionOnDetection.Quarantine;
                    result.Selected = false;
                }
            }
            var source = ScanResultsDataGrid.ItemsSource;
            ScanResultsDataGrid.ItemsSource = null;
            ScanResultsDataGrid.ItemsSource = source;
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            MyLoggers.AvLog("ScanResults 'Apply' button click");
        }
    }
}
