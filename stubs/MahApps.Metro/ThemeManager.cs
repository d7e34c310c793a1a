// Stand-in for the MahApps.Metro library (not served by NuGet): the dark theme is a set of plain
// styles over the standard WPF controls, the light theme the controls' own look.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MahApps.Metro.Controls;

namespace MahApps.Metro
{
    /// <summary>
    /// Saved by name, so the names must stay Light and Dark.
    /// </summary>
    public enum Theme
    {
        Light,
        Dark
    }

    public class Accent
    {
    }

    public static class ThemeManager
    {
        private static readonly Brush DarkBackground = Freeze(new SolidColorBrush(Color.FromRgb(0x25, 0x25, 0x25)));
        private static readonly Brush DarkText = Freeze(new SolidColorBrush(Colors.WhiteSmoke));
        private static readonly ResourceDictionary DarkStyles = CreateDarkStyles();

        /// <summary>
        /// Light with a new accent until ChangeTheme has been called for the application.
        /// </summary>
        public static Tuple<Theme, Accent> DetectTheme(Application application)
        {
            var theme = application.Properties[typeof(Theme)] as Theme? ?? Theme.Light;
            var accent = application.Properties[typeof(Accent)] as Accent ?? new Accent();
            return Tuple.Create(theme, accent);
        }

        public static void ChangeTheme(Application application, Accent accent, Theme theme)
        {
            application.Properties[typeof(Theme)] = theme;
            application.Properties[typeof(Accent)] = accent;

            var dark = theme == Theme.Dark;
            application.Resources.MergedDictionaries.Remove(DarkStyles);
            if (dark)
            {
                application.Resources.MergedDictionaries.Add(DarkStyles);
            }

            // Windows of derived types are not reached by the Window style.
            foreach (Window window in application.Windows)
            {
                if (dark)
                {
                    window.Background = DarkBackground;
                    window.Foreground = DarkText;
                }
                else
                {
                    window.ClearValue(Control.BackgroundProperty);
                    window.ClearValue(Control.ForegroundProperty);
                }
            }
        }

        // Surfaces whose templates draw their Background turn dark with light text; the controls
        // that keep a light surface in their template keep black text.
        private static ResourceDictionary CreateDarkStyles()
        {
            var styles = new ResourceDictionary();
            foreach (var type in new[] { typeof(Window), typeof(TabControl), typeof(GroupBox), typeof(TextBox), typeof(PasswordBox), typeof(ListBox), typeof(ListView) })
            {
                styles.Add(type, CreateStyle(type, DarkBackground, DarkText));
            }
            foreach (var type in new[] { typeof(Label), typeof(CheckBox), typeof(ToggleSwitch) })
            {
                styles.Add(type, CreateStyle(type, null, DarkText));
            }
            foreach (var type in new[] { typeof(Button), typeof(ComboBox), typeof(TabItem), typeof(GridViewColumnHeader) })
            {
                styles.Add(type, CreateStyle(type, null, Brushes.Black));
            }
            return styles;
        }

        private static Style CreateStyle(Type type, Brush background, Brush text)
        {
            var style = new Style(type);
            if (background != null)
            {
                style.Setters.Add(new Setter(Control.BackgroundProperty, background));
            }
            style.Setters.Add(new Setter(Control.ForegroundProperty, text));
            return style;
        }

        private static Brush Freeze(Brush brush)
        {
            brush.Freeze();
            return brush;
        }
    }
}
