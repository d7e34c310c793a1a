// Stand-in for the MahApps.Metro library (not served by NuGet): light and dark colours applied by
// overriding the system brushes that the standard WPF controls draw with.
using System;
using System.Windows;
using System.Windows.Media;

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
        private static readonly ResourceKey[] BackgroundKeys = { SystemColors.WindowBrushKey, SystemColors.ControlBrushKey };
        private static readonly ResourceKey[] TextKeys = { SystemColors.WindowTextBrushKey, SystemColors.ControlTextBrushKey };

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
            foreach (var key in BackgroundKeys)
            {
                SetBrush(application, key, dark ? Color.FromRgb(0x25, 0x25, 0x25) : (Color?)null);
            }
            foreach (var key in TextKeys)
            {
                SetBrush(application, key, dark ? Colors.WhiteSmoke : (Color?)null);
            }
        }

        // No colour puts the system's own brush back.
        private static void SetBrush(Application application, ResourceKey key, Color? color)
        {
            if (color == null)
            {
                application.Resources.Remove(key);
            }
            else
            {
                application.Resources[key] = new SolidColorBrush(color.Value);
            }
        }
    }
}
