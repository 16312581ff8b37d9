// Stand-in for Hardcodet.Wpf.TaskbarNotification (TaskbarIcon, BalloonIcon), which is not served:
// only the members the tray (LandeFenTray) uses, handing on to System.Windows.Forms.NotifyIcon.
using System;
using System.Windows;
using System.Windows.Markup;
using Forms = System.Windows.Forms;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon { None, Info, Warning, Error }

    /// <summary>
    /// A notification-area icon declared in XAML resources. The icon shows once Icon is set and
    /// while Visibility is Visible; mouse clicks come back as the three routed events.
    /// </summary>
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        public static readonly RoutedEvent TrayLeftMouseDownEvent = Reg("TrayLeftMouseDown");
        public static readonly RoutedEvent TrayMiddleMouseDownEvent = Reg("TrayMiddleMouseDown");
        public static readonly RoutedEvent TrayMouseDoubleClickEvent = Reg("TrayMouseDoubleClick");

        private static RoutedEvent Reg(string name)
            => EventManager.RegisterRoutedEvent(name, RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        public event RoutedEventHandler TrayLeftMouseDown { add { AddHandler(TrayLeftMouseDownEvent, value); } remove { RemoveHandler(TrayLeftMouseDownEvent, value); } }
        public event RoutedEventHandler TrayMiddleMouseDown { add { AddHandler(TrayMiddleMouseDownEvent, value); } remove { RemoveHandler(TrayMiddleMouseDownEvent, value); } }
        public event RoutedEventHandler TrayMouseDoubleClick { add { AddHandler(TrayMouseDoubleClickEvent, value); } remove { RemoveHandler(TrayMouseDoubleClickEvent, value); } }

        private readonly Forms.NotifyIcon notifyIcon = new Forms.NotifyIcon();
        private System.Drawing.Icon icon;

        public TaskbarIcon()
        {
            notifyIcon.MouseDown += (s, e) =>
            {
                if (e.Button == Forms.MouseButtons.Left) RaiseEvent(new RoutedEventArgs(TrayLeftMouseDownEvent, this));
                else if (e.Button == Forms.MouseButtons.Middle) RaiseEvent(new RoutedEventArgs(TrayMiddleMouseDownEvent, this));
            };
            notifyIcon.MouseDoubleClick += (s, e) => RaiseEvent(new RoutedEventArgs(TrayMouseDoubleClickEvent, this));
        }

        public System.Drawing.Icon Icon
        {
            get { return icon; }
            set { icon = value; notifyIcon.Icon = value; UpdateVisible(); }
        }

        /// <summary>The shell keeps at most 63 characters of a tooltip; longer text is cut.</summary>
        public string ToolTipText
        {
            get { return notifyIcon.Text; }
            set { notifyIcon.Text = value == null || value.Length <= 63 ? value : value.Substring(0, 63); }
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            notifyIcon.ShowBalloonTip(10000, title, message, symbol == BalloonIcon.Info ? Forms.ToolTipIcon.Info :
                symbol == BalloonIcon.Warning ? Forms.ToolTipIcon.Warning : symbol == BalloonIcon.Error ? Forms.ToolTipIcon.Error : Forms.ToolTipIcon.None);
        }

        /// <summary>NotifyIcon has no call to close a balloon; hiding and showing the icon closes it.</summary>
        public void HideBalloonTip()
        {
            if (!notifyIcon.Visible) return;
            notifyIcon.Visible = false;
            notifyIcon.Visible = true;
        }

        // A resource is never in the visual tree, so the Visibility value decides, not IsVisible.
        private void UpdateVisible() => notifyIcon.Visible = icon != null && Visibility == Visibility.Visible;

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == VisibilityProperty) UpdateVisible();
        }

        public void Dispose()
        {
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
        }
    }
}
