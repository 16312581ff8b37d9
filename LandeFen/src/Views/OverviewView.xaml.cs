/*
 * Code-behind for a panel that shows whether on-access protection is on, plus scan and update
 * statistics fetched from a background service. On construction, InitView polls the service until
 * a configured timeout for an eight-field reply and fills the labels; if no valid reply arrives,
 * it falls back to N/A and queues an error message box. The private UpdateOaStatus(bool) switches
 * a group of on and off visuals, and the public parameterless overload queries the live status and
 * dispatches that switch to the UI thread. The toggle button asks the service to enable protection
 * and, on success, sets the same visuals itself.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LandeFen.Windows;
using GlobalStuff.ComBasic;
using static GlobalStuff.Enums;

namespace LandeFen.Views
{
    /// <summary>
    /// Interaction logic for OverviewView.xaml
    /// </summary>
    public partial class OverviewView
    {
        /// <summary>
        /// Holds the most recently constructed view so other code can reach it; it is assigned only
        /// after InitView has returned.
        /// </summary>
        public static OverviewView CrtObject { get; private set; }
        /// <summary>
        /// True only while InitializeComponent and InitView run, so the mouse handler ignores
        /// clicks raised during setup.
        /// </summary>
        readonly bool duringInitialize;
        public OverviewView()
        {
            duringInitialize = true;
            InitializeComponent();
            InitView();
            duringInitialize = false;

            CrtObject = this;
        }

        /// <summary>
        /// Clears the static reference only if it still points at this instance, so a newer view
        /// stays registered.
        /// </summary>
        ~OverviewView()
        {
            if (CrtObject == this)
                CrtObject = null;
        }

        #region Events methods

        private void InitView()
        {
            var st = Stopwatch.StartNew();
            // Saved so the cursor can be restored after the polling loop changes it to a wait
            // cursor.
            var defaultCursor = Mouse.OverrideCursor;

            // The toggle starts in its off position before the service has replied.
            OverviewToggleButton.Rectangle.Fill = OverviewToggleButton.Off;
            OverviewToggleButton.Toggled = false;
            OverviewToggleButton.Circle.Margin = OverviewToggleButton.LeftSide;

            Dto dto = null;
            var received = false;
            // Each pass waits up to 3000 for one reply; a null reply or one of another type simply
            // loops again until the timeout elapses.
            while( st.Elapsed < GlobalStuff.Variables.TimeoutServiceResponse )
            {
                dto = GlobalStuff.ComBasic.LowLevelLogic.StaticComUi.ServiceQuery(SvCmd.GetOverviewWindowParams, string.Empty, 3000);
                if(dto != null && dto.Type == SvCmd.GetOverviewWindowParams)
                {
                    // The expected fields are the protection flag, two counts, the last scan date,
                    // the last malware found, the last and next update dates, and the next scan
                    // date. Date fields go through DtStrOrNa and the others through StrOrNa.
                    var args = dto.DataStr.Split('|');
                    // A reply with any other field count, such as seven, is logged and the query
                    // is retried.
                    if(args.Length == 8)
                    {
                        UpdateOaStatus(GlobalStuff.Util.SafeConvertBool(args[0]));
                        FileScaned.Content = GlobalStuff.Localizer.StrOrNa(args[1]);
                        MalwareRemoved.Content = GlobalStuff.Localizer.StrOrNa(args[2]);
                        LastScan.Content = GlobalStuff.Localizer.DtStrOrNa(args[3]);
                        LastMalwareFound.Content = GlobalStuff.Localizer.StrOrNa(args[4]);
                        LastUpdate.Content = GlobalStuff.Localizer.DtStrOrNa(args[5]);
                        NextUpdate.Content = GlobalStuff.Localizer.DtStrOrNa(args[6]);
                        NextScan.Content = GlobalStuff.Localizer.DtStrOrNa(args[7]);
                        received = true;
                        break;
                    }
                    MyLogManager.MyLoggers.AvLog2Error($"ServiceQuery(GetOverviewWindowParams) received wrong response: {dto.DataStr}");
                }
                // Shown only after a failed attempt, and kept until the loop ends.
                Mouse.OverrideCursor = Cursors.Wait;
            }

            Mouse.OverrideCursor = defaultCursor;

            // Runs when no attempt returned a valid reply. Protection then shows as off and
            // every statistic shows the localized N/A.
            if (!received)
            {
                UpdateOaStatus(false);
                var na = GlobalStuff.Localizer.Res("IDS__NotAvail:N/A");
                FileScaned.Content = na;
                MalwareRemoved.Content = na;
                LastScan.Content = na;
                LastMalwareFound.Content = na;
                LastUpdate.Content = na;
                NextUpdate.Content = na;
                NextScan.Content = na;
                MyLogManager.MyLoggers.OnInternalError("GetOverviewWindowParams ServiceQuery received no valid response");
                // BeginInvoke queues the dialog so the constructor finishes without blocking on
                // it.
                var dsp = Dispatcher;
                // ReSharper disable once PossibleNullReferenceException
                dsp.BeginInvoke(new Action(() => MessageBox.Show(GlobalStuff.Localizer.Res("IDS_OV_CantConnectSvc:Can't connect to the scanning service. Please restart your computer."), "Core Antivirus")));
            }
        }

        private void UpdateOaStatus(bool oaEnabled)
        {
            // The two values are always opposites; Hidden keeps the layout space of the hidden
            // elements.
            var vOnAccess = oaEnabled ? Visibility.Visible : Visibility.Hidden;
            var vOffAccess = oaEnabled ? Visibility.Hidden : Visibility.Visible;
            
            ProtectionOnImage.Visibility = vOnAccess;
            OnTip.Visibility = vOnAccess;
            OnTip2.Visibility = vOnAccess;
            ProtectionStatusLabel.Content = oaEnabled
                ? GlobalStuff.Localizer.Res("IDS_OV_SystemIsProtected:Your system is protected")
                : GlobalStuff.Localizer.Res("IDS_OV_SystemNotProtected:Your system is not protected");
            // Blue when protection is on, red when it is off.
            ProtectionStatusLabel.Foreground = new SolidColorBrush(oaEnabled ? Color.FromRgb(41, 171, 226) : Color.FromRgb(217, 4, 4));
            HideLabel1.Visibility = vOffAccess;
            HideLabel2.Visibility = vOffAccess;
            HideLabel3.Visibility = vOffAccess;
            ProtectionOffImage.Visibility = vOffAccess; 
            // The toggle shows only while protection is off, because it can only switch protection
            // on.
            OverviewToggleButton.Visibility = vOffAccess;
        }

        /// <summary>
        /// The click is logged even when it is ignored during initialization.
        /// </summary>
        private void OverviewToggleButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MyLogManager.MyLoggers.AvLog("Enable OA button pressed");
            if(duringInitialize)
                return;

            if ( !GlobalStuff.LicensingManager.IsFeatureEnabled(GlobalStuff.LicensingManager.Feature.OnAccess) )
            {
                MyLogManager.MyLoggers.AvLog("OnAccess feature is locked");
                // A locked feature opens a modal dialog and sends nothing to the service.
                new TrialExpiredWindow().ShowDialog();
                return;
            }

            // The argument "1" asks the service to turn on-access protection on; the visuals
            // change only if ServiceCmdSucceeded accepts the reply.
            Dto dto = GlobalStuff.ComBasic.LowLevelLogic.StaticComUi.ServiceCommand(SvCmd.OnAccessSvc, "1");
            if (!GlobalStuff.ComBasic.LowLevelLogic.StaticComUi.ServiceCmdSucceeded(dto, SvCmd.OnAccessSvc))
            {
                MyLogManager.MyLoggers.AvLog2Error($"OverviewToggleButton_MouseDown ServiceCommand failed");
                return;
            }
            // Sets the same visuals as UpdateOaStatus(true) and also moves the toggle into its on
            // position.
            OverviewToggleButton.Rectangle.Fill = OverviewToggleButton.On;
            OverviewToggleButton.Toggled = true;
            OverviewToggleButton.Circle.Margin = OverviewToggleButton.RightSide;

            OverviewToggleButton.Visibility = Visibility.Hidden;
            ProtectionOnImage.Visibility = Visibility.Visible;
            OnTip.Visibility = Visibility.Visible;
            OnTip2.Visibility = Visibility.Visible;
            ProtectionStatusLabel.Content = GlobalStuff.Localizer.Res("IDS_OV_SystemIsProtected:Your system is protected");
            ProtectionStatusLabel.Foreground = new SolidColorBrush(Color.FromRgb(41, 171, 226));
            HideLabel1.Visibility = Visibility.Hidden;
            HideLabel2.Visibility = Visibility.Hidden;
            HideLabel3.Visibility = Visibility.Hidden;
            ProtectionOffImage.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Callable from any thread. The query blocks the caller for up to 3000, while every UI
        /// change is posted through the Dispatcher.
        /// </summary>
        public void UpdateOaStatus()
        {
            var dto = GlobalStuff.ComBasic.LowLevelLogic.StaticComUi.ServiceQuery(SvCmd.RaGetOnAccessActualStatus, string.Empty, 3000);
            if (dto?.Type == SvCmd.RaGetOnAccessActualStatus)
            {
                // The caller is not necessarily the UI thread so we need to 'dispatch' our code
                var dsp = Dispatcher;
                // ReSharper disable once PossibleNullReferenceException
                dsp.BeginInvoke(new Action(() => UpdateOaStatus(GlobalStuff.Util.SafeConvertBool(dto.DataStr))));
                // Returning here keeps a successful reply from reaching the error path below.
                return;
            }
            // Reached for a null reply or one of the wrong type. The error is logged, and a
            // message box is queued on the UI thread.
            MyLogManager.MyLoggers.OnInternalError($"OverviewView UpdateOaStatus ServiceQuery received undexpected DTO {dto?.Type} / {dto?.DataStr}");
            {
                // The caller is not necessarily the UI thread so we need to 'dispatch' our code
                var dsp = Dispatcher;
                // ReSharper disable once PossibleNullReferenceException
                dsp.BeginInvoke(new Action(() => MessageBox.Show(GlobalStuff.Localizer.Res("IDS_OV_CantConnectSvc:Can't connect to the scanning service. Please restart your computer."), "Core Antivirus")));
            }
        }
        #endregion
    }
}
