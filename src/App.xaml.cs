using System.Windows;
using UsbPortMap.Services;

namespace UsbPortMap;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppPaths.EnsureDirs();
        ThemeManager.Apply();
        // Program.Check hands its own window to Run(window), which is the main window already;
        // only the plain Run() needs one here.
        if (MainWindow == null) new MainWindow(null).Show();
    }
}
