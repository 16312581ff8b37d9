using System.Windows.Controls;

namespace LandeFen
{
	/// <summary>
	/// Switches groups of controls on or off together, e.g. while a quarantine action runs.
	/// </summary>
	public static class GuiUtils
	{
		public static void EnableButtons(bool enable, params Button[] buttons)
		{
			foreach (var button in buttons)
			{
				button.IsEnabled = enable;
			}
		}

		public static void EnableControls(params Control[] controls)
		{
			foreach (var control in controls)
			{
				control.IsEnabled = true;
			}
		}

		public static void DisableControls(params Control[] controls)
		{
			foreach (var control in controls)
			{
				control.IsEnabled = false;
			}
		}
	}
}
