/*
 * Catches exceptions left unhandled on the UI dispatcher, appends each with a timestamp to
 * crash.log in the settings folder, and shows the innermost exception's message instead of letting
 * the app close.
 */
using System;
using System.IO;
using System.Windows;

namespace SimpleFlightTraffic;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += OnUnhandled;
        base.OnStartup(e);
    }

    private static void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        string log = Path.Combine(AppSettings.Folder, "crash.log");
        // Logging errors are ignored so that a failed write cannot raise a second exception from
        // inside this handler.
        try
        {
            Directory.CreateDirectory(AppSettings.Folder);
            File.AppendAllText(log, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {e.Exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }

        Exception ex = e.Exception;
        while (ex.InnerException != null) ex = ex.InnerException;
        MessageBox.Show(
            "Something went wrong:\n\n" + ex.Message + "\n\nThe app will keep running. Details were saved to:\n" + log,
            "Simple Flight Traffic", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking the exception handled is what keeps the app running.
        e.Handled = true;
    }
}
