/*
 * Shows the current license state in a WPF user control and lets the user buy, enter or deactivate
 * a license, or open several web pages. The state is read from static members of LicensingManager
 * and written into named controls by UpdateLicenseLayout, which runs once when the control is
 * built and again after the license button's handler changes the license. Whether the activation
 * type is Yearly decides both the captions and what the license button does. Each mouse handler
 * logs the action and then opens a fixed address through Util.SafeProcessStart.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LandeFen.Windows;
using GlobalStuff;

namespace LandeFen.Views
{
    public partial class LicenseView : UserControl
    {
        public LicenseView()
        {
            InitializeComponent();
            // This must run after InitializeComponent, because the named labels and buttons it
            // fills are created there.
            this.UpdateLicenseLayout();
        }



        /// <summary>
        /// Refills the labels and button captions from LicensingManager. A Yearly license offers
        /// extension and deactivation, and any other activation type offers purchase and
        /// activation.
        /// </summary>
        public void UpdateLicenseLayout()
        {
            EmailAddressLabel.Content = LicensingManager.RegisteredEmail;
            // Date keeps only the calendar day, so the label shows the expiry day at midnight
            // instead of the exact moment.
            ValidUntilLabel.Content = LicensingManager.ExpirationDate.Date;
            LicensingManager.ActivationTypes type = LicensingManager.ActivationType;
            if (type == LicensingManager.ActivationTypes.Yearly) // Upgrade existing license
            {
                this.PurchaseButton.Content = Localizer.Res("IDS_LI_ExtendYourProtection:Extend your protection");
                this.LicenseTypeLabel.Content = Localizer.Res("IDS_LI_Yearly:Yearly");
                this.ExtendLicenseLabel.Content = Localizer.Res("IDS_LI_ExtendLicense:Extend license:");
                // In this branch the same button deactivates the license, which matches the Yearly
                // check in EnterLicenseButton_Click.
                this.EnterLicenseButton.Content = Localizer.Res("IDS_LI_DeactivateLicense:Deactivate License");
                this.EnterLicenseHint.Visibility = Visibility.Hidden;
            }
            else
            {
                this.PurchaseButton.Content = Localizer.Res("IDS_LI_Purchase:Purchase");
                // Types other than Yearly are shown by their enum name, which is not passed
                // through Localizer.
                this.LicenseTypeLabel.Content = type.ToString();
                this.ExtendLicenseLabel.Content = Localizer.Res("IDS_LI_PurchaseOurProduct:Purchase our product");
                this.EnterLicenseButton.Content = Localizer.Res("IDS_LI_EnterLicense:Enter License");
                this.EnterLicenseHint.Visibility = Visibility.Visible;
            }
        }



        private void PurchaseButton_Click(object sender, RoutedEventArgs e)
        {
            MyLogManager.MyLoggers.AvLog("Purchase dialog open");
            // The wait cursor covers the checkout call and is set back to Default once that call
            // returns.
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            LicensingManager.Paddle_OpenCheckoutDlg();
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }



        /// <summary>
        /// Each image and its label share a target, so clicking either one opens the same page.
        /// </summary>
        private void PAImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MyLogManager.MyLoggers.AvLog("Open privacy policy page");
            Util.SafeProcessStart("https://www.vendor.example/privacy-policy/", "");
        }



        private void PAILabel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MyLogManager.MyLoggers.AvLog("Open privacy policy page");
            Util.SafeProcessStart("https://www.vendor.example/privacy-policy/", "");
        }



        private void EULCImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MyLogManager.MyLoggers.AvLog("Open terms of service page");
            Util.SafeProcessStart("https://www.vendor.example/terms-of-service/", "");
        }



        private void EULCLabel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MyLogManager.MyLoggers.AvLog("Open terms of service page");
            Util.SafeProcessStart("https://www.vendor.example/terms-of-service/", "");
        }



        private void RFPImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MyLogManager.MyLoggers.AvLog("Open report samples page");
            Util.SafeProcessStart("https://www.vendor.example/report-samples/", "");
        }



        private void RFPLabel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MyLogManager.MyLoggers.AvLog("Open report samples page");
            Util.SafeProcessStart("https://www.vendor.example/report-samples/", "");
        }



        private void FeedbackPicture_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MyLogManager.MyLoggers.AvLog("Open feedback page");
            Util.SafeProcessStart("https://www.vendor.example/feedback/", "");
        }



        private void EnterLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            // Activate
            if (LicensingManager.ActivationType != LicensingManager.ActivationTypes.Yearly)
            {
                MyLogManager.MyLoggers.AvLog("LicenseView 'EnterLicense' button click");
                new EnterLicenseWindow().ShowDialog();
            }
            // Deactivate
            else
            {
                MyLogManager.MyLoggers.AvLog("LicenseView 'DeactivateLicense' button click");
                // The previous override is saved so it can be put back afterwards, rather than
                // cleared.
                Cursor Restore = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;
                String Error;
                Enums.ResultCode RCode;
                // Deactivation runs synchronously on the UI thread, so the wait cursor stays
                // visible until it finishes.
                Boolean Result = LicensingManager.DeactivateLicense_Sync(out RCode, out Error, true);
                Mouse.OverrideCursor = Restore;
                // If deactivation fails, the user sees the error text returned by the deactivation
                // call instead of a localized message.
                String Message = Result ? Localizer.Res("IDS_LI_DeactivateLicenseSuccessful:The license was deactivated successfully") : Error;
                MessageBox.Show(Message, "Core Antivirus");
            }
            // This runs on both paths, after the modal dialog closes or the deactivation ends, so
            // the captions reflect the new activation type.
            this.UpdateLicenseLayout();
        }

        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btnRecheck_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btnVerify_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btnDeactivate_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btnDestroy_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btnResetTrial_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btnExpireTrial_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
