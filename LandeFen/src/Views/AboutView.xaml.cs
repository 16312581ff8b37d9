/*
 * Fills an About panel with values fetched from the background service and opens web pages when
 * its labels or images are clicked. On construction it sends one synchronous GetAboutWindowParams
 * query and expects a reply whose text splits on '|' into exactly four fields, one for each label.
 * A reply with the right type but a different field count is only logged. Any other reply, or
 * none, is logged as an internal error and a connection-failure message box is queued. Each
 * mouse-down handler logs the action and starts the matching page through Util.SafeProcessStart.
 */
using GlobalStuff;
using GlobalStuff.ComBasic;
using GlobalStuff.ComBasic.LowLevelLogic;
using MyLogManager;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static GlobalStuff.Enums;

namespace LandeFen.Views {
    /// <summary>
    /// Interaction logic for AboutView.xaml
    /// </summary>    
    public partial class AboutView : UserControl {
        public AboutView() {
            InitializeComponent();
            // The query runs after InitializeComponent because it writes into the named labels
            // that the XAML creates.
            QueryService();
        }
        
        private void QueryService() {
            // The request carries an empty payload, and 3000 is passed as the wait limit, so
            // construction can block for that long.
            Dto resultDto = StaticComUi.ServiceQuery(SvCmd.GetAboutWindowParams, string.Empty, 3000);
            // A reply is accepted only when its type echoes the request and it splits into exactly
            // four fields, as in "a|b|c|d". Field 1 goes through DtStrOrNa rather than StrOrNa, so
            // it is handled as a date.
            if (resultDto is not null && resultDto.Type == SvCmd.GetAboutWindowParams && resultDto.DataStr.Split('|') is var result && result.Length == 4) {
                ProductVersion.Content = Localizer.StrOrNa(result[0]);
                LastUpdate.Content = Localizer.DtStrOrNa(result[1]);
                EngineVersion.Content = Localizer.StrOrNa(result[2]);
                VDFVersion.Content = Localizer.StrOrNa(result[3]);
            }
            else if (resultDto?.Type == SvCmd.GetAboutWindowParams) {
                MyLoggers.AvLog2Error("ServiceQuery(GetAboutWindowParams) returned wrong result: " + resultDto.DataStr);
            }
            else {
                MyLoggers.OnInternalError(
                    $"GetAboutWindowParams ServiceQuery received undexpected DTO {resultDto?.Type} / {resultDto?.DataStr.SafeTruncate(32)}");
                // BeginInvoke queues the message box on the dispatcher, so it appears after the
                // constructor returns instead of during construction.
                Dispatcher.BeginInvoke(new Action(() =>
                    MessageBox.Show(Localizer.Res("IDS_OV_CantConnectSvc:Can't connect to the scanning service. Please restart your computer."), "Guardian Protect")));
            }
        }

        private void PAILabel_MouseDown(object sender, MouseButtonEventArgs e) {
            MyLoggers.AvLog("Open privacy policy");
            Util.SafeProcessStart("https://www.vendor.example/privacy-policy/", "");
        }

        /// <summary>
        /// The image and the label beside it run the same steps, so clicking either one opens the
        /// same page.
        /// </summary>
        private void PAImage_MouseDown(object sender, MouseButtonEventArgs e) {
            MyLoggers.AvLog("Open privacy policy");
            Util.SafeProcessStart("https://www.vendor.example/privacy-policy/", "");
        }

        private void EULCLabel_MouseDown(object sender, MouseButtonEventArgs e) {
            MyLoggers.AvLog("Open terms of service");
            Util.SafeProcessStart("https://www.vendor.example/terms-of-service/", "");
        }

        private void EULCImage_MouseDown(object sender, MouseButtonEventArgs e) {
            MyLoggers.AvLog("Open terms of service");
            Util.SafeProcessStart("https://www.vendor.example/terms-of-service/", "");
        }

        private void RFPLabel_MouseDown(object sender, MouseButtonEventArgs e) {
            MyLoggers.AvLog("Open report samples page");
            Util.SafeProcessStart("https://www.vendor.example/report-samples/", "");
        }

        private void RFPImage_MouseDown(object sender, MouseButtonEventArgs e) {
            MyLoggers.AvLog("Open report samples page");
            Util.SafeProcessStart("https://www.vendor.example/report-samples/", "");
        }

        private void GiveFeedback_MouseDown(object sender, MouseButtonEventArgs e) {
            MyLoggers.AvLog("Open feedback page");
            Util.SafeProcessStart("https://www.vendor.example/feedback/", "");
        }
    }
}
