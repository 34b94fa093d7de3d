using Avalonia;
using System;
using ReactiveUI.Avalonia;
namespace BelroVia;

/// <summary>
/// Entry point. Avalonia is only configured here, and starting the desktop lifetime blocks until
/// the app exits.
/// </summary>
class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new X11PlatformOptions { UseDBusFilePicker = false })
            .LogToTrace()
            .UseReactiveUI(_ => { });
}
