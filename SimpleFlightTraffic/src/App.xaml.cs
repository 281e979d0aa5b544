/*
 * Catches exceptions that reach the WPF dispatcher unhandled, appends each one to crash.log in the
 * settings folder, shows the innermost message, and marks it handled so the app keeps running.
 */
using System.IO;
using System.Windows;

namespace SimpleFlightTraffic;

/// <summary>
/// Unhandled errors are caught here, written to a log, and shown to the user instead, and the app keeps
/// running.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += OnUnhandled;
        base.OnStartup(e);
    }

    static void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        var path = Path.Combine(AppSettings.Folder, "crash.log");
        // Write failures are swallowed, so a broken log cannot throw a second exception from
        // inside the handler.
        try
        {
            Directory.CreateDirectory(AppSettings.Folder);
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {e.Exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }

        // Walks to the innermost exception, so a wrapper around an IOException shows the
        // IOException's message.
        var root = e.Exception;
        while (root.InnerException != null)
            root = root.InnerException;
        MessageBox.Show($"Something went wrong:\n\n{root.Message}\n\nThe app will keep running. Details were saved to:\n{path}",
            "Simple Flight Traffic", MessageBoxButton.OK, MessageBoxImage.Warning);
        e.Handled = true;
    }
}
