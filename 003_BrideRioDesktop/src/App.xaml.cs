/*
 * Opens the main window at startup, in configuration mode when any command-line argument is
 * exactly --configure.
 */
using System.Linq;
using System.Windows;

namespace BrideRio.Desktop;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Matching is whole-argument and case-sensitive, so "--Configure" or "--configure=1"
        // leaves configuration mode off.
        var startInConfiguration = e.Args.Contains("--configure");
        var window = new MainWindow(startInConfiguration);
        MainWindow = window;
        window.Show();
    }
}
