/*
 * A WPF user control that shows and edits the on-access scanning settings: an on/off toggle, the
 * action taken on detection, and which file extensions are covered. On construction it asks the
 * scanning service for a "enabled|action|extensions" string and sets the controls from it. The
 * duringInitialize flag stops the Checked handlers from writing those values straight back to the
 * config. Later radio button changes go to config through SetConfigValue, while toggle clicks send
 * a service command and change the visuals only if it succeeds. The static CrtObject holds the
 * most recently constructed instance.
 */
using GlobalStuff.ComBasic.LowLevelLogic;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using GlobalStuff;
using GlobalStuff.ComBasic;
using static GlobalStuff.Util;
using static GlobalStuff.Localizer;
using static GlobalStuff.Enums;
using static GlobalStuff.LicensingManager;
using f = GlobalStuff.LicensingManager.Feature;
using log = MyLogManager.MyLoggers;
using static GlobalStuff.ComBasic.LowLevelLogic.StaticComUi;

namespace LandeFen.Views
{
    /// <summary>
    /// Interaction logic for RealtimeView.xaml
    /// </summary>
    public partial class RealtimeView : UserControl
    {
        /// <summary>
        /// Гарантированный синглтон
        /// Как образец для наследования и подражания
        /// Все остальные Вьюхи должны быть сделаны по образцу
        /// Можно будет скопировать из этого файла
        /// </summary>
        public static RealtimeView CrtObject { get; private set; } = null;
        /// <summary>
        /// True only while the constructor runs, since readonly fields can be assigned only there.
        /// Every handler returns early while it is set, because setting IsChecked during setup
        /// raises the same Checked events a user click does.
        /// </summary>
        private readonly bool duringInitialize;
        /// <summary> Конструктор </summary>
        public RealtimeView() {
            // Set before InitializeComponent, so Checked events from XAML defaults are also
            // ignored, and cleared only after the config values are applied.
            duringInitialize = true;
            InitializeComponent();
            InitializeFromConfig();
            duringInitialize = false;
            // Published last, so CrtObject never points to a half-initialized view.
            CrtObject = this;
        }
        /// <summary> Деструктор </summary>
        ~RealtimeView() { if (CrtObject == this) CrtObject = null; }
        private void InitializeFromConfig() {
            // The response counts as valid only if it is non-null and its Type echoes the
            // requested command.
            var RealtimeWindowParams = StaticComUi.ServiceQuery(SvCmd.GetRealtimeViewSettings, string.Empty);
            if (RealtimeWindowParams != null && RealtimeWindowParams.Type == SvCmd.GetRealtimeViewSettings) {
                var ps = RealtimeWindowParams.DataStr.Split('|');
                // Exactly three fields are accepted. For example "True|DenyAccess|Smart" switches
                // the toggle on and checks DenyAccess and SmartExtensions. Any other field count
                // leaves the XAML defaults in place.
                if (ps.Length == 3) { 
                    UpdateOaStatus(SafeConvertBool(ps[0], false));
                    // MoveToQuarantine is passed as the fallback to SafeConvertEnum; the cases
                    // below check the matching radio button.
                    switch (SafeConvertEnum(ps[1], OAActionOnDetection.MoveToQuarantine)) {
                        case OAActionOnDetection.Ignore: Ignore.IsChecked = true; break;
                        case OAActionOnDetection.MoveToQuarantine: MoveToQuarantine.IsChecked = true; break;
                        case OAActionOnDetection.DenyAccess: DenyAccess.IsChecked = true; break;
                        case OAActionOnDetection.DeleteFile: DeleteFile.IsChecked = true; break;
                        case OAActionOnDetection.RenameFile: RenameFile.IsChecked = true; break;
                        // A parsed value outside the five handled actions is logged, and
                        // DenyAccess is checked instead.
                        default: 
                            log.AvLog2Error("GetRealtimeWindowParams[1] received unhandled value " + ps[1]);
                            DenyAccess.IsChecked = true;
                            break;

                    }
                    switch (SafeConvertEnum(ps[2], OAExtensions.Smart)) {
                        case OAExtensions.AllFiles: AllFiles.IsChecked = true; break;
                        case OAExtensions.Smart: SmartExtensions.IsChecked = true; break;
                        // Any extension mode other than AllFiles or Smart is logged and shown as
                        // SmartExtensions.
                        default:
                            log.AvLog2Error("GetRealtimeWindowParams[2] received unhandled value " + ps[2]);
                            SmartExtensions.IsChecked = true;
                            break;
                    }
                } else {
                    log.AvLog2Error("GetRealtimeWindowParams received wrong response " + RealtimeWindowParams.DataStr);
                }
            } else {
                // The message box is posted through BeginInvoke rather than shown directly, so the
                // constructor finishes and the box appears later on the dispatcher.
                log.OnInternalError($"GetRealtimeWindowParams ServiceQuery received undexpected DTO {RealtimeWindowParams?.Type} / {RealtimeWindowParams?.DataStr}");
                Dispatcher.BeginInvoke(new Action(() => {
                    MessageBox.Show(Res("IDS_OV_CantConnectSvc:Can't connect to the scanning service. Please restart your computer."), "Core Antivirus");
                }));
            }
        }
        /// <summary>
        /// Fill, Toggled and the knob margin are always set together so the toggle's look and its
        /// state stay in step. This is shared by setup and by the public refresh below.
        /// </summary>
        private void UpdateOaStatus(bool oaEnabled) {
            ToggleButtonOA.Rectangle.Fill = oaEnabled ? ToggleButtonOA.On : ToggleButtonOA.Off;
            ToggleButtonOA.Toggled = oaEnabled;
            ToggleButtonOA.Circle.Margin = oaEnabled ? ToggleButtonOA.RightSide : ToggleButtonOA.LeftSide;
        }
        private void ToggleOaButton_MouseDown(object sender, MouseButtonEventArgs e) {
            log.AvLog($"'Toggle OnAccess' button click {ToggleButtonOA.Toggled} -> {!ToggleButtonOA.Toggled}");
            // A click during construction is logged above but does nothing.
            if (duringInitialize) { return; }
            if (!ToggleButtonOA.Toggled) {
                // trying to turn on
                if (!IsFeatureEnabled(f.OnAccess)) {
                    log.AvLog("OnAccess feature is locked");
                    MessageBox.Show(Res("IDS_RP_OnAccessFeatureIsLocked:OnAccess feature is locked"), "Core Antivirus");
                    return;
                }
                var r = StaticComUi.ServiceCommand(SvCmd.OnAccessSvc, "1");
                // If the command fails, the toggle keeps its old look and state, so the UI never
                // shows a state the service refused.
                if (!ServiceCmdSucceeded(r, SvCmd.OnAccessSvc)) { log.AvLogError("ToggleOaButton service command failed"); return; }
                ToggleButtonOA.Rectangle.Fill = ToggleButtonOA.On;
                ToggleButtonOA.Toggled = true;
                ToggleButtonOA.Circle.Margin = ToggleButtonOA.RightSide; // Move to the right
                // enable the service
            } else {
                // Turning off first requires GetUACPermission. A refusal returns with the toggle
                // unchanged.
                if (!GetUACPermission()) { return; }
                var r = StaticComUi.ServiceCommand(SvCmd.OnAccessSvc, "0");
                if (!ServiceCmdSucceeded(r, SvCmd.OnAccessSvc)) { log.AvLogError("ToggleOaButton service command failed"); return; }
                // turning off
                ToggleButtonOA.Rectangle.Fill = ToggleButtonOA.Off;
                ToggleButtonOA.Toggled = false;                        // switched off
                ToggleButtonOA.Circle.Margin = ToggleButtonOA.LeftSide; //move to the left
                // disable the service
            }
            // Logs the resulting state, which equals the starting state when any earlier step
            // returned.
            log.AvLog($"'Toggle OnAccess' button click => {ToggleButtonOA.Toggled}");
        }

        /// <summary>
        /// The extension radio buttons write ConfigKeys.OAExtensions directly, with no service
        /// command or success check.
        /// </summary>
        private void AllFiles_Checked(object sender, RoutedEventArgs e) {
            if (duringInitialize) { return; }
            SetConfigValue(ConfigKeys.OAExtensions, OAExtensions.AllFiles);
        }
        private void SmartExtensions_Checked(object sender, RoutedEventArgs e) {
            if (duringInitialize) { return; }
            SetConfigValue(ConfigKeys.OAExtensions, OAExtensions.Smart);
        }
        /// <summary>
        /// The common path for all five action radio buttons, storing the chosen action under
        /// ConfigKeys.OAAutomaticAction.
        /// </summary>
        private void OnOaAutomaticActionChanged(OAActionOnDetection newValue) {
            if (duringInitialize) { return; }
            SetConfigValue(ConfigKeys.OAAutomaticAction, newValue);
        }
        private void Ignore_Checked(object sender, RoutedEventArgs e) {
            if (duringInitialize) { return; }
            OnOaAutomaticActionChanged(OAActionOnDetection.Ignore);
        }
        private void MoveToQuarantine_Checked(object sender, RoutedEventArgs e) {
            if (duringInitialize) { return; }
            OnOaAutomaticActionChanged(OAActionOnDetection.MoveToQuarantine);
        }
        private void DenyAccess_Checked(object sender, RoutedEventArgs e) {
            if (duringInitialize) { return; }
            OnOaAutomaticActionChanged(OAActionOnDetection.DenyAccess);
        }
        private void DeleteFile_Checked(object sender, RoutedEventArgs e) {
            if (duringInitialize) { return; }
            OnOaAutomaticActionChanged(OAActionOnDetection.DeleteFile);
        }
        private void RenameFile_Checked(object sender, RoutedEventArgs e) {
            if (duringInitialize) { return; }
            OnOaAutomaticActionChanged(OAActionOnDetection.RenameFile);
        }

        /// <summary> Вызывается извне </summary>
        public void UpdateOaStatus() {
            // Queries the service for the actual on-access status instead of trusting the toggle's
            // own Toggled value.
            var onAccessStatus = StaticComUi.ServiceQuery(SvCmd.RaGetOnAccessActualStatus, string.Empty);
            // The null-conditional makes a null response fall into the error branch.
            if (onAccessStatus?.Type == SvCmd.RaGetOnAccessActualStatus) {
                // The visual update is posted through the Dispatcher, so the control's elements
                // are changed on its dispatcher thread.
                Dispatcher.BeginInvoke(new Action(() => {
                    UpdateOaStatus(SafeConvertBool(onAccessStatus.DataStr, false));
                }));
            } else {
                log.OnInternalError($"RealtimeView UpdateOaStatus ServiceQuery received unexpected DTO {onAccessStatus?.Type} / {onAccessStatus?.DataStr}");
                Dispatcher.BeginInvoke(new Action(() => {
                    MessageBox.Show(Res("IDS_OV_CantConnectSvc:Can't connect to the scanning service. Please restart your computer."), "Core Antivirus");
                }));
            }
        }
    }
}
