/*
 * Blocks use of the program until a license exists. The window opens trial, license or checkout
 * dialogs and refuses to close until the licensing manager reports the product unlocked with a
 * registered email.
 */
using System.Windows;
using System.Windows.Controls;
using GlobalStuff;
using MyLogManager;
using System.ComponentModel;

namespace LandeFen.Windows
{
	public partial class WelcomeWindow : Window
	{
		public WelcomeWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Both conditions are needed: an unlocked product with a blank email still keeps the
		/// window open and shows the prompt.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			if (!GlobalStuff.LicensingManager.ProductIsUnlocked || string.IsNullOrWhiteSpace(GlobalStuff.LicensingManager.RegisteredEmail))
			{
				e.Cancel = true;
				MessageBox.Show(GlobalStuff.Localizer.Res("PleaseSelectLicensingOption:Please select one of the 3 variants below in order to use our product!"), "Core Antivirus");
			}
		}

		private void StartTrialButton_Click(object sender, RoutedEventArgs e)
		{
			MyLogManager.MyLoggers.AvLog("WelcomeWindow 'StartTrial' button click");
			// Owned and modal, so it stays above this window; once it closes, OnClosing rechecks
			// the license state when the user tries to leave.
			var tmp = new StartTrialWindow() {
				Owner = this
			};
			tmp.ShowDialog();
		}

		private void EnterLicenseButton_Click(object sender, RoutedEventArgs e)
		{
			MyLoggers.AvLog("WelcomeWindow 'EnterLicense' button click");
			var tmp = new EnterLicenseWindow() {
				Owner = this
			};
			tmp.ShowDialog();
		}

		private void PurchaseNow_Click(object sender, RoutedEventArgs e)
		{
			MyLoggers.AvLog("WelcomeWindow 'PurchaseNow' button click");
			GlobalStuff.LicensingManager.Paddle_OpenCheckoutDlg();
		}

        private void RstTrial_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
