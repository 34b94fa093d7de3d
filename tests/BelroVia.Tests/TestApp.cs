using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(BelroVia.Tests.TestApp))]
// The main window and its settings are static state of the program, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelroVia.Tests;

/// <summary>
/// Starts BelroVia's own App headless.
/// </summary>
public static class TestApp
{
    /// <summary>
    /// Closing a main window writes the default configuration (and its backup); the tests put back
    /// whatever the machine had there before them.
    /// </summary>
    static TestApp()
    {
        string file = SecureShell.Utility.CombinePath(SecureShell.Utility.AppManagerConfigurationFolder, ZalvaniaManager.MainWindow.DefaultConfigurationFileName);
        foreach (var path in new[] { file, file + ".bak" })
        {
            byte[]? before = File.Exists(path) ? File.ReadAllBytes(path) : null;
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                if (before is null) File.Delete(path);
                else File.WriteAllBytes(path, before);
            };
        }
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<BelroVia.App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions())
        .With<Avalonia.Controls.Platform.IStorageProviderFactory>(new Picker())
        // Cursor's statics need the platform's cursor factory: made once here, while it is set up.
        .AfterSetup(builder => { _ = Avalonia.Input.Cursor.Default; });

    /// <summary>
    /// Lets an App build its main window as it does at start, and shows it. The session's own App
    /// cannot take a desktop lifetime once set up, so a fresh App (same markup and styles) gets one.
    /// </summary>
    public static ZalvaniaManager.MainWindow OpenMainWindow()
    {
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        var app = new BelroVia.App { ApplicationLifetime = lifetime };
        app.Initialize();
        app.OnFrameworkInitializationCompleted();
        var window = (ZalvaniaManager.MainWindow)lifetime.MainWindow!;
        window.Show();
        return window;
    }
}
