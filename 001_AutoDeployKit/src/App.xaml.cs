using System.Windows;

namespace AutoDeployKit;

/// <summary>The desktop app: opens the main window and holds the resources the windows look up by key.</summary>
public partial class App : Application
{
    /// <summary>
    /// Startup handler: builds the main window in code and shows it.
    /// </summary>
    private void App_Startup(object sender, StartupEventArgs e)
    {
        // Assigned before Show, so the application's main window is this instance.
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
