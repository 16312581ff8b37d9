using System.Windows;
using GlobalStuff;
using MyLogManager;

namespace LandeFen.Windows
{
	/// <summary>
	/// Starts the product's one trial for the e-mail address entered, which unlocks the product and
	/// registers the address, so the welcome window can close afterwards.
	/// </summary>
	public partial class StartTrialWindow : Window
	{
		public StartTrialWindow()
		{
			InitializeComponent();
		}

		private void StartTrialButton_Click(object sender, RoutedEventArgs e)
		{
			MyLoggers.AvLog("StartTrialWindow 'StartTrial' button click");
			if (!LicensingManager.StartTrial_Sync(EmailTextBox.Text.Trim(), out string error))
			{
				MessageBox.Show(this, error, "Core Antivirus");
				return;
			}
			MessageBox.Show(this, string.Format(Localizer.Res("IDS_ST_TrialActivatedUntil:Trial activated until {0}"), LicensingManager.ExpirationDate.ToShortDateString()), "Core Antivirus");
			Close();
		}
	}
}
