/*
 * Offers two ways past an expired trial: entering a license in a modal child window owned by this
 * one, or opening the licensing manager's checkout dialog. Each button logs its click first.
 */
using System.Windows;
using System.Windows.Controls;
using GlobalStuff;
using MyLogManager;

namespace LandeFen.Windows
{
	public partial class TrialExpiredWindow : Window
	{
		public TrialExpiredWindow()
		{
			InitializeComponent();
		}

		private void EnterLicenseButton_Click(object sender, RoutedEventArgs e)
		{
			MyLoggers.AvLog("TrialExpiredWindow 'EnterLicense' button click");
			var tmp = new EnterLicenseWindow() {
				Owner = this
			};
			tmp.ShowDialog();
		}

		private void PurchaseNow_Click(object sender, RoutedEventArgs e)
		{
			MyLoggers.AvLog("TrialExpiredWindow 'PurchaseNow' button click");
			GlobalStuff.LicensingManager.Paddle_OpenCheckoutDlg();
		}
	}
}
