/*
 * Toggle switch control holding an on/off flag, two sideways margins of 30 units in either
 * direction, and grey "off" and green "on" brushes.
 */
using System.Windows.Controls;

namespace LandeFen.Views
{
    public partial class ToggleSwitchButton : UserControl
    {
        public bool Toggled;
        public readonly System.Windows.Thickness LeftSide = new System.Windows.Thickness(-30, 0, 0, 0);
        public readonly System.Windows.Thickness RightSide = new System.Windows.Thickness(30, 0, 0, 0);
        public readonly System.Windows.Media.SolidColorBrush Off = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(160, 160, 160));
        public readonly System.Windows.Media.SolidColorBrush On = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(130, 190, 125));

        public ToggleSwitchButton()
        {
            InitializeComponent();
            // The control is its own DataContext, so its XAML resolves bindings against these
            // members.
            this.DataContext = this;
        }
    }
}
