using System.Windows;

namespace LandeFen
{
	/// <summary>
	/// Started by Program.Main for the interactive GUI.
	/// </summary>
	public partial class App : Application
	{
		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);
			// The constructor shows the window itself, and on a first run the welcome dialog.
			new MainWindow();
		}
	}
}
