using System.Windows;

namespace Evnoro;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Set before the wizard opens, so the wizard never becomes the main window.
        var window = new MainWindow();
        MainWindow = window;
        window.RunSetupWizardIfNeeded();
        window.Show();
    }
}
