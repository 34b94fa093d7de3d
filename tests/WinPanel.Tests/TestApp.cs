using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Platform;
using System.Reflection;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Interactivity;
using WinPanel.ViewModels;
using WinPanel.Views;

[assembly: AvaloniaTestApplication(typeof(WinPanel.Tests.TestApp))]
// The windows share static state (MainWindow.Instance, the view models' Instance, the session's
// stand-in control), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinPanel.Tests;

/// <summary>Starts WinPanel's own App headless, as Program.BuildAvaloniaApp does on a desktop.</summary>
public static class TestApp
{
    /// <summary>
    /// Closing a main window writes the program's settings file; the tests put back whatever the
    /// machine had there before them.
    /// </summary>
    static TestApp()
    {
        string file = ApplicationProperties.FileName;
        byte[]? before = File.Exists(file) ? File.ReadAllBytes(file) : null;
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            if (before is null) File.Delete(file);
            else File.WriteAllBytes(file, before);
        };
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions())
        .UseReactiveUI()
        .With<IStorageProviderFactory>(new Picker());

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


    /// <summary>The stand-in control (stubs/control/start.sh, run by test.sh).</summary>
    public const string ControlIP = "127.0.0.1";

    public static MainWindow MainWindowOpen() => MainWindow.Instance is { IsVisible: true } w ? w : StartMainWindow();

    public static void Click(Window window, string buttonName)
    {
        window.FindControl<Button>(buttonName)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Waits for a dialog of type T over owner and clicks one of its buttons.</summary>
    public static void Answer<T>(Window owner, string buttonName) where T : Window
    {
        WaitFor(() => owner.OwnedWindows.OfType<T>().Any(), "the " + typeof(T).Name);
        Click(owner.OwnedWindows.OfType<T>().First(), buttonName);
    }

    /// <summary>
    /// Connects to the stand-in control as a user does: the address, Enter, the login dialog, and
    /// the host key's approval when the PKI cache does not hold it yet.
    /// </summary>
    public static (MainWindow, MainWindowViewModel) Connect()
    {
        var window = StartMainWindow(ControlIP);
        var vm = (MainWindowViewModel)window.DataContext!;
        if (LogIn(window, "control", expectPkiWindow: false) is PkiWindow pki)
        {
            Click(pki, "acceptButton");
        }
        WaitFor(() => vm.IsConnected && vm.BrowseTree.Single().ChildNodes.Count > 0, "the browse tree");
        return (window, vm);
    }

    /// <summary>
    /// Enter in the address box and the login dialog; returns the host-key dialog if it comes
    /// (it must when expectPkiWindow), else null once the connection is under way.
    /// </summary>
    public static PkiWindow? LogIn(MainWindow window, string password, bool expectPkiWindow, string user = "obtanix")
    {
        var vm = (MainWindowViewModel)window.DataContext!;
        window.FindControl<TextBox>("IPAddressTextBox")!.Focus();
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        WaitFor(() => window.OwnedWindows.OfType<LoginWindow>().Any(), "the login dialog");
        var login = window.OwnedWindows.OfType<LoginWindow>().Single();
        login.FindControl<TextBox>("userNameTextBox")!.Text = user;
        login.FindControl<TextBox>("passwordTextBox")!.Text = password;
        Click(login, "okButton");
        WaitFor(() => !vm.IsDisconnected || vm.BrowseTree.Single().ConnectState!.StartsWith("Failed") || window.OwnedWindows.OfType<PkiWindow>().Any(),
            expectPkiWindow ? "the host-key dialog" : "the connection");
        var pki = window.OwnedWindows.OfType<PkiWindow>().SingleOrDefault();
        Assert.True(!expectPkiWindow || pki is not null, "no host-key dialog");
        return pki;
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

/// <summary>
/// Test double for the file pickers behind WinPanel's file dialogs: each open or save dialog takes
/// the next queued answer. Avalonia's storage interfaces are closed to user classes, hence the
/// proxies.
/// </summary>
public class Picker : DispatchProxy, IStorageProviderFactory
{
    public static readonly Queue<string> Answers = new();
    private string? _path;

    public IStorageProvider CreateProvider(TopLevel topLevel) => DispatchProxy.Create<IStorageProvider, Picker>();

    private static IStorageFile File(string path)
    {
        var file = DispatchProxy.Create<IStorageFile, Picker>();
        ((Picker)(object)file)._path = path;
        return file;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "get_CanOpen" or "get_CanSave" => true,
        "get_CanPickFolder" => false,
        "TryGetFolderFromPathAsync" => Task.FromResult<IStorageFolder?>(null),
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(new[] { File(Answers.Dequeue()) }),
        "SaveFilePickerAsync" => Task.FromResult<IStorageFile?>(File(Answers.Dequeue())),
        "get_Path" => new Uri(_path!),
        "get_Name" => Path.GetFileName(_path),
        "Dispose" => null,
        _ => throw new NotSupportedException(method.Name),
    };
}
