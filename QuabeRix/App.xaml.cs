/*
 * Starts the WinUI application: on launch it creates and activates the main window, exposed
 * statically, and appends each exception reported through UnhandledException, with a timestamp, to
 * a crash log in the local data directory.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.UI.Xaml;
using QuabeRix.Services;

namespace QuabeRix;

public partial class App : Application
{
    public static MainWindow MainWindow { get; private set; }

    public AppServices Services { get; } = new AppServices();

    public App()
    {
        InitializeComponent();
        UnhandledException += App_UnhandledException;
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        MainWindow = new MainWindow();
        MainWindow.Activate();
    }

    private static void App_UnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        // Any failure while writing the log is swallowed, so the handler itself never throws.
        try
        {
            var logPath = Path.Combine(WindowsAppDataPaths.LocalDataDirectory, "crash.log");
            var entry = $"[{DateTimeOffset.Now:O}] {e.Exception}{Environment.NewLine}{Environment.NewLine}";
            File.AppendAllText(logPath, entry, new UTF8Encoding(false));
        }
        catch
        {
        }
    }
}
