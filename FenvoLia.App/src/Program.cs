using Velopack;

namespace FenvoLia.App;

/// <summary>
/// Custom Main so Velopack's install/update/uninstall hooks run before the WPF app
/// starts; once Velopack returns, launch the WPF app normally.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Must run first: on install, update or uninstall hooks Velopack may exit the process
        // before any WPF code starts.
        VelopackApp.Build()
            // Runs before Velopack removes files on uninstall: turn off auto-start
            // and remove the notification registration.
            .OnBeforeUninstallFastCallback(_ =>
            {
                // Auto-start is turned off before the files go, so the next sign-in does not try
                // to launch a removed executable.
                FenvoLia.App.Platform.AutoStart.SetEnabled(false);
                FenvoLia.App.Platform.ToastNotificationService.TryUninstall();
            })
            .Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
