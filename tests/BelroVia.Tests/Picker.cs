using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Platform.Storage;

namespace BelroVia.Tests;

/// <summary>
/// Test double for the file pickers behind BelroVia's file dialogs: each open or save dialog takes
/// the next queued path; with none queued it is cancelled. Avalonia's storage interfaces are
/// closed to user classes, hence the proxies.
/// </summary>
public class Picker : DispatchProxy, IStorageProviderFactory
{
    public static readonly Queue<string> Answers = new();
    string? _path;

    public IStorageProvider CreateProvider(TopLevel topLevel) => Create<IStorageProvider, Picker>();

    static IStorageFile File(string path)
    {
        var file = Create<IStorageFile, Picker>();
        ((Picker)(object)file)._path = path;
        return file;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "get_CanOpen" or "get_CanSave" => true,
        "get_CanPickFolder" => false,
        "TryGetFolderFromPathAsync" => Task.FromResult<IStorageFolder?>(null),
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Answers.Count > 0 ? new[] { File(Answers.Dequeue()) } : Array.Empty<IStorageFile>()),
        "SaveFilePickerAsync" => Task.FromResult<IStorageFile?>(Answers.Count > 0 ? File(Answers.Dequeue()) : null),
        "get_Path" => new Uri(_path!),
        "get_Name" => Path.GetFileName(_path),
        "Dispose" => null,
        _ => throw new NotSupportedException(method.Name),
    };
}
