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
