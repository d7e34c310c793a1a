// Stand-in for the MahApps.Metro library (not served by NuGet): a plain WPF window that shows its
// WindowCommands above its content.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty WindowCommandsProperty =
            DependencyProperty.Register("WindowCommands", typeof(WindowCommands), typeof(MetroWindow));

        public MetroWindow()
        {
            var commands = new FrameworkElementFactory(typeof(ContentPresenter));
            commands.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(WindowCommandsProperty));
            commands.SetValue(DockPanel.DockProperty, Dock.Top);
            commands.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);

            var dock = new FrameworkElementFactory(typeof(DockPanel));
            dock.AppendChild(commands);
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentProperty));
            dock.AppendChild(content);

            var adorner = new FrameworkElementFactory(typeof(AdornerDecorator));
            adorner.AppendChild(dock);

            // MahApps.Metro draws its own title bar holding the commands; this template keeps the
            // system frame and docks them above the content.
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.AppendChild(adorner);

            Template = new ControlTemplate(typeof(MetroWindow)) { VisualTree = border };
        }

        public WindowCommands WindowCommands
        {
            get { return (WindowCommands)GetValue(WindowCommandsProperty); }
            set { SetValue(WindowCommandsProperty, value); }
        }
    }

    /// <summary>
    /// Stand-in: the buttons shown in a row at the top of a MetroWindow.
    /// </summary>
    public class WindowCommands : StackPanel
    {
        public WindowCommands()
        {
            Orientation = Orientation.Horizontal;
        }
    }
}
