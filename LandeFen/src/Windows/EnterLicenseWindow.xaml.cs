using System.Windows;
using System.Windows.Input;
using GlobalStuff;
using MyLogManager;

namespace LandeFen.Windows
{
	/// <summary>
	/// Asks for the licence key and e-mail address and activates them, the same activation the
	/// command line "LandeFen.exe &lt;key&gt; &lt;email&gt;" runs.
	/// </summary>
	public partial class EnterLicenseWindow : Window
	{
		public EnterLicenseWindow()
		{
			InitializeComponent();
			EmailTextBox.Text = LicensingManager.RegisteredEmail;
		}

		private void ActivateButton_Click(object sender, RoutedEventArgs e)
		{
			MyLoggers.AvLog("EnterLicenseWindow 'Activate' button click");
			var licenseKey = LicenseKeyTextBox.Text.Trim();
			var email = EmailTextBox.Text.Trim();
			if (licenseKey.Length == 0)
			{
				MessageBox.Show(this, Localizer.Res("IDS_EL_PleaseEnterALicenseKey:Please enter a license key"), "Core Antivirus");
				return;
			}
			if (email.Length == 0)
			{
				MessageBox.Show(this, Localizer.Res("IDS_EL_PleaseEnterAValidEmailAddress:Please enter a valid e-mail address"), "Core Antivirus");
				return;
			}

			// The activation asks the licence server and blocks until it answers.
			Cursor restore = Mouse.OverrideCursor;
			Mouse.OverrideCursor = Cursors.Wait;
			bool activated = LicensingManager.ActivateLicense_Sync(licenseKey, email, out string error);
			Mouse.OverrideCursor = restore;
			if (!activated)
			{
				MessageBox.Show(this, string.IsNullOrWhiteSpace(error) ? Localizer.Res("IDS_LI_ErrCouldNotActivateLicense:The license could not be activated.") : error, "Core Antivirus");
				return;
			}
			MessageBox.Show(this, Localizer.Res("IDS_EL_TheLicenseKeyIsVerified:The license key is verified!"), "Core Antivirus");
			Close();
		}
	}
}
