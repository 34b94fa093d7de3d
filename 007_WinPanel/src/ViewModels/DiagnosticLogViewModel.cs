/*
 * Shows the shared diagnostic log in a view and lets the user clear it or save it to a file. The
 * LogText property reads the static DiagnosticLog, and the log's change event is turned into a
 * property-change notification on the UI thread. The constructor subscribes to that static event,
 * so OnClosed must be called when the view closes; otherwise the static event keeps this instance
 * alive and it keeps posting updates.
 */
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ReactiveUI;
using WinPanel.Models;
using WinPanel.Views;

namespace WinPanel.ViewModels;

public class DiagnosticLogViewModel : ReactiveObject
{
    public const string EXT = ".log";

    public DiagnosticLogViewModel()
    {
        ClearCommand = ReactiveCommand.Create(Clear);
        ExportCommand = ReactiveCommand.CreateFromTask(Export);

        DiagnosticLog.LogTextChanged += LogTextChanged;
    }

    public static string LogText => DiagnosticLog.LogText;

    public ReactiveCommand<Unit, Unit> ClearCommand { get; }

    public ReactiveCommand<Unit, Unit> ExportCommand { get; }

    public void OnClosed()
    {
        DiagnosticLog.LogTextChanged -= LogTextChanged;
    }

    /// <summary>
    /// Traces come from any thread; the bound text is refreshed on the UI thread.
    /// </summary>
    private void LogTextChanged()
    {
        Dispatcher.UIThread.Post(() => this.RaisePropertyChanged(nameof(LogText)));
    }

    private void Clear()
    {
        DiagnosticLog.Clear();
    }

    private static readonly FilePickerFileType DiagnosticLogFilter = new("Diagnostic log")
    {
        Patterns = new[] { "*" + EXT }
    };

    private async Task Export()
    {
        // Requires DiagnosticLogWindow.Instance to be set; startLocation may be null when the
        // program data folder cannot be resolved.
        IStorageFolder? startLocation = await DiagnosticLogWindow.Instance!.StorageProvider.TryGetFolderFromPathAsync(Platform.WinPanelProgramDataDirectory);

        IStorageFile? file = await DiagnosticLogWindow.Instance.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save Diagnostic log",
            FileTypeChoices = new[] { DiagnosticLogFilter },
            SuggestedStartLocation = startLocation
        });

        // file is null when the picker is cancelled, and the path is then passed on as null.
        string? fileName = FilePath.EnsureExtension(file?.Path.LocalPath, EXT);

        // Without a file name, nothing is saved.
        if (fileName == null)
            return;

        DiagnosticLog.Save(fileName);
    }
}
