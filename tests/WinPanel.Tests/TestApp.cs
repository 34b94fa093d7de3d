using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using WinPanel.Views;

[assembly: AvaloniaTestApplication(typeof(WinPanel.Tests.TestApp))]
// The windows share static state (MainWindow.Instance, the view models' Instance, the session's
// stand-in control), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinPanel.Tests;

/// <summary>Starts WinPanel's own App headless, as Program.BuildAvaloniaApp does on a desktop.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions())
        .UseReactiveUI();

    /// <summary>
    /// Opens the main window the way the program does: App, given a desktop lifetime with the
    /// command-line arguments, creates it. (The headless session's own App has no lifetime and
    /// cannot be given one once set up, so a second App instance does the framework start-up; the
    /// styles and resources are the session App's, loaded from the same App.axaml.)
    /// </summary>
    public static MainWindow StartMainWindow(params string[] args)
    {
        var lifetime = new ClassicDesktopStyleApplicationLifetime { Args = args, ShutdownMode = ShutdownMode.OnExplicitShutdown };
        new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();
        var window = Assert.IsType<MainWindow>(lifetime.MainWindow);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>Runs the UI thread's jobs until the condition holds (callbacks come from other threads).</summary>
    public static void WaitFor(Func<bool> condition, string what, int timeoutMs = 30000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "Timed out waiting for " + what);
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        Dispatcher.UIThread.RunJobs();
    }
}
