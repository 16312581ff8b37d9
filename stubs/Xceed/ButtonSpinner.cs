// Stand-in for Xceed.Wpf.Toolkit's ButtonSpinner (with Spin, SpinEventArgs, SpinDirection), which is
// not served: only what the GUI's ScanView uses. The content is shown beside an up and a down
// button; each click raises Spin with its direction.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public enum SpinDirection { Increase, Decrease }

    public class SpinEventArgs : RoutedEventArgs
    {
        public SpinDirection Direction { get; }

        public SpinEventArgs(SpinDirection direction) { Direction = direction; }
    }

    public class ButtonSpinner : ContentControl
    {
        public event EventHandler<SpinEventArgs> Spin;

        public ButtonSpinner()
        {
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            var buttons = new FrameworkElementFactory(typeof(StackPanel));
            buttons.SetValue(DockPanel.DockProperty, Dock.Right);
            buttons.AppendChild(SpinButton("\u25B2", SpinDirection.Increase));
            buttons.AppendChild(SpinButton("\u25BC", SpinDirection.Decrease));
            panel.AppendChild(buttons);
            panel.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            Template = new ControlTemplate(typeof(ButtonSpinner)) { VisualTree = panel };
        }

        private FrameworkElementFactory SpinButton(string glyph, SpinDirection direction)
        {
            var button = new FrameworkElementFactory(typeof(RepeatButton));
            button.SetValue(ContentProperty, glyph);
            button.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, e) => Spin?.Invoke(this, new SpinEventArgs(direction))));
            return button;
        }
    }
}
