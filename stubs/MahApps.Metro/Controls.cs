// Stand-in for the MahApps.Metro library (not served by NuGet): plain WPF controls in place of its
// progress ring and toggle switch.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// Shows a running indeterminate bar while IsActive and nothing otherwise.
    /// </summary>
    public class ProgressRing : ProgressBar
    {
        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.Register("IsActive", typeof(bool), typeof(ProgressRing),
                new PropertyMetadata(false, (d, e) => ((ProgressRing)d).Show((bool)e.NewValue)));

        public ProgressRing()
        {
            Show(false);
        }

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        private void Show(bool active)
        {
            IsIndeterminate = active;
            Visibility = active ? Visibility.Visible : Visibility.Hidden;
        }
    }

    /// <summary>
    /// A check box whose Header is its label.
    /// </summary>
    public class ToggleSwitch : CheckBox
    {
        public object Header
        {
            get { return Content; }
            set { Content = value; }
        }
    }
}
