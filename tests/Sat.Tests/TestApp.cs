using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Platform.Storage;
using System.Reflection;

[assembly: AvaloniaTestApplication(typeof(Sat.Tests.TestApp))]
// The windows share App's static state (SecuredApp, ProjectFile), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sat.Tests;

/// <summary>
/// Starts SAT's own App headless. The user settings (and so curr_prj.sat) go to a temporary
/// folder, and the file dialogs get their answers from <see cref="Picker"/>.
/// </summary>
public static class TestApp
{
    public static readonly string DataHome = Directory.CreateTempSubdirectory("sat-tests-").FullName;

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        return AppBuilder.Configure<Obtanix.Sat.App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .With<IStorageProviderFactory>(new Picker())
            // The old file dialogs register their service in a static constructor, once a process;
            // each test's fresh Avalonia scope needs it again.
            .With((ISystemDialogImpl)Activator.CreateInstance(
                typeof(Window).Assembly.GetType("Avalonia.Controls.Platform.SystemDialogImpl")!, true)!);
    }
}

/// <summary>
/// Test double for the file pickers behind SAT's file dialogs: each open or save dialog takes the
/// next queued answer. Avalonia's storage interfaces are closed to user classes, hence the proxies.
/// </summary>
public class Picker : DispatchProxy, IStorageProviderFactory
{
    public static readonly Queue<string[]> Answers = new();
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
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Answers.Dequeue().Select(File).ToList()),
        "SaveFilePickerAsync" => Task.FromResult<IStorageFile?>(File(Answers.Dequeue()[0])),
        "get_Path" => new Uri(_path!),
        "get_Name" => Path.GetFileName(_path),
        "Dispose" => null,
        _ => throw new NotSupportedException(method.Name),
    };
}
