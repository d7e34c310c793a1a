/*
 * Handles exceptions that reach the WPF dispatcher unhandled by passing them to
 * Utilities.LogError.
 */
using System;
using System.Windows.Threading;

namespace Rusty
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // LogError appends the exception to a log file and then shows a message box.
            Utilities.LogError(e.Exception);
        }
    }
}
