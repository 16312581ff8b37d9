/*
 * A window that only loads its markup and has no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using GlobalStuff;
using MyLogManager;

namespace LandeFen.Windows
{
	public partial class PurchaseNowWindow : Window
	{
		public PurchaseNowWindow()
		{
			InitializeComponent();
		}
	}
}
