/*
 * Starts the app by opening the main window, passing a dev-mode flag taken from the command line.
 */
using System.Windows;

namespace DailyForecast.WpfHybrid
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        private void OnStartup(object sender, StartupEventArgs e)
        {
            // Matching ignores case, so --DEV also works.
            var devMode = e.Args.Contains("--dev", StringComparer.OrdinalIgnoreCase);
            var mainWindow = new MainWindow(devMode);
            mainWindow.Show();
        }
    }
}
