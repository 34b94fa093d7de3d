using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using BelroVia.Views;
using FileCollector;
using SecureShell;
using ZalvaniaManager;

namespace BelroVia.Tests;

/// <summary>
/// The File collector menu: the configuration window's file as the service reads it, and the
/// service started and stopped through stubs/systemctl. The collection configuration, the schema
/// and BelroVia's default configuration are files of this machine; the tests put back what they
/// found. The stand-in systemctl keeps its pid file and the service's output in a folder of the test.
/// </summary>
public class FileCollectorTests : IDisposable
{
    static string CollectionConfiguration => FileCollectionService.ConfigurationFilepath;
    static string DefaultConfiguration =>
        Utility.CombinePath(Utility.AppManagerConfigurationFolder, ZalvaniaManager.MainWindow.DefaultConfigurationFileName);

    readonly byte[]? _savedCollectionConfiguration = File.Exists(CollectionConfiguration) ? File.ReadAllBytes(CollectionConfiguration) : null;
    readonly byte[]? _savedDefaultConfiguration = File.Exists(DefaultConfiguration) ? File.ReadAllBytes(DefaultConfiguration) : null;
    readonly string _runFolder = Directory.CreateTempSubdirectory("PelteVikRun").FullName;
    readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public FileCollectorTests()
    {
        Environment.SetEnvironmentVariable("PELTEVIK_PIDFILE", Path.Combine(_runFolder, "PelteVik.pid"));
        Environment.SetEnvironmentVariable("PELTEVIK_LOG", Path.Combine(_runFolder, "PelteVik.log"));
        // No service program unless a test names one: the service's own start (its constructor
        // enables its unit) starts nothing here.
        Environment.SetEnvironmentVariable("PELTEVIK_EXEC", Path.Combine(_runFolder, "none"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        foreach (var name in new[] { "PELTEVIK_PIDFILE", "PELTEVIK_LOG", "PELTEVIK_EXEC" }) Environment.SetEnvironmentVariable(name, null);
        Restore(CollectionConfiguration, _savedCollectionConfiguration);
        Restore(DefaultConfiguration, _savedDefaultConfiguration);
        Directory.Delete(_runFolder, true);
    }

    static void Restore(string file, byte[]? content)
    {
        if (content != null) File.WriteAllBytes(file, content);
        else File.Delete(file);
    }

    static void Click(Control control) => control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    static void Click(Window window, string name) => Click(window.FindControl<Control>(name)!);

    /// <summary>
    /// Waits for the owner's message box and clicks its button.
    /// </summary>
    static void Answer(Window owner, string button)
    {
        Assert.True(ControlInterfaceTests.WaitFor(() => owner.OwnedWindows.OfType<ZalvaniaManager.MessageBox>().Any(), 10), "no message box");
        var box = owner.OwnedWindows.OfType<ZalvaniaManager.MessageBox>().First();
        box.FindControl<StackPanel>("Buttons")!.Children.OfType<Button>().First(b => (string?)b.Content == button)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        ControlInterfaceTests.WaitFor(() => !owner.OwnedWindows.Contains(box), 5);
    }

    /// <summary>
    /// A mouse click on a row's cell of the given column, as the user taps it.
    /// </summary>
    static void Tap(Window window, DataGrid grid, object row, int column)
    {
        window.UpdateLayout();
        var cell = grid.GetVisualDescendants().OfType<DataGridRow>().First(r => r.DataContext == row)
            .GetVisualDescendants().OfType<DataGridCell>().ElementAt(column);
        var point = cell.TranslatePoint(new Point(cell.Bounds.Width / 2, 4), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void ConfigurationSavedByTheWindowIsTheOneTheServiceCollectsBy()
    {
        File.Delete(CollectionConfiguration);
        var window = TestApp.OpenMainWindow();
        try
        {
            Click(window, "EditFileCollectionConfigurationMenuItem");
            Assert.True(ControlInterfaceTests.WaitFor(() => window.OwnedWindows.OfType<ConfigureFileCollection>().Any(), 10), "no configuration window");
            var dialog = window.OwnedWindows.OfType<ConfigureFileCollection>().First();

            Click(dialog, "AddSftpOfflineButton");
            Answer(dialog, "Yes");
            Assert.True(ControlInterfaceTests.WaitFor(() => dialog.ConfigurationList.Count == 1, 5));
            var press1 = dialog.ConfigurationList[0];
            Assert.True(press1.IsDefaultConfiguration);
            // The grid's cells edit these properties.
            (press1.ControlName, press1.IP, press1.BackupIP, press1.UpdateInterval, press1.NvDatalogFolder) = ("Press1", "127.0.0.1", "127.0.0.2", 30, "/srv/datalogs");
            // Closing with unsaved changes, then staying: a row added next still takes the default row's values.
            Click(dialog, "CancelButton");
            Answer(dialog, "Cancel");
            Click(dialog, "AddFtpOfflineButton");
            Answer(dialog, "Yes");
            Assert.True(ControlInterfaceTests.WaitFor(() => dialog.ConfigurationList.Count == 2, 5));
            var press2 = dialog.ConfigurationList[1];
            Assert.Equal(("SFTP", "FTP", 30), (press1.Protocol, press2.Protocol, press2.UpdateInterval));
            (press2.ControlName, press2.IP, press2.SystemlogsFolder) = ("Press2", "127.0.0.3", "/srv/logs");
            var grid = dialog.FindControl<DataGrid>("ConfigurationGrid")!;
            grid.ItemsSource = null;
            grid.ItemsSource = dialog.ConfigurationList;
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Tap(dialog, grid, press2, 0);                   // ★: the default row
            Assert.True(press2.IsDefaultConfiguration);
            Assert.False(press1.IsDefaultConfiguration);
            Assert.False(press2.CollectSystemlogFiles);
            Tap(dialog, grid, press2, 6);                   // Collect System logs
            Assert.True(press2.CollectSystemlogFiles);

            dialog.FindControl<TextBox>("PurgeFileMinDays")!.Text = "45";
            dialog.FindControl<TextBox>("MinGBFreeForAutoPurging")!.Text = "2";
            dialog.FindControl<TimePicker>("SettingsDownloadTime")!.SelectedTime = new TimeSpan(4, 45, 0);
            Click(dialog, "HideBackupIPColumn");
            Assert.False(grid.Columns.First(c => Utility.HeaderAsString(c.Header) == "Backup\nIP").IsVisible);
            Assert.Contains("Backup\nIP", ConfigureFileCollection.FileCollectorHiddenColumns);

            Click(dialog, "SaveFileButton");
            Answer(dialog, "Yes");                          // save despite the uncached PKI fingerprint warning
            Answer(dialog, "Ok");                           // finished writing
            Assert.True(ControlInterfaceTests.WaitFor(() => !dialog.FindControl<Button>("SaveFileButton")!.IsEnabled, 5), "nothing saved");
            Click(dialog, "CancelButton");
            Assert.True(ControlInterfaceTests.WaitFor(() => !window.OwnedWindows.Contains(dialog), 5), "configuration window still open");
        }
        finally
        {
            ConfigureFileCollection.FileCollectorHiddenColumns.Remove("Backup\nIP");
            window.Close();
        }

        string schema = Path.Combine(Utility.InstallationFolder(), "PelteVikConfiguration.xsd");
        byte[] builtSchema = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "PelteVikConfiguration.xsd"));
        if (!File.Exists(schema) || !File.ReadAllBytes(schema).SequenceEqual(builtSchema)) File.WriteAllBytes(schema, builtSchema);
        Configuration.Couriers.Clear();

        Assert.True(new FileCollectorService().LoadConfiguration());

        Assert.Equal(["Press1", "Press2"], Configuration.Couriers.Select(c => c.ControlName));
        var (service1, service2) = (Configuration.Couriers[0], Configuration.Couriers[1]);
        Assert.Equal(("127.0.0.1", "127.0.0.2", 30, "/srv/datalogs", false), (service1.IP, service1.BackupIP, service1.UpdateIntervalSeconds, service1.NvDatalogFolder, service1.CollectSystemLogFiles));
        Assert.Equal(("127.0.0.3", "/srv/logs", true), (service2.IP, service2.SystemLogsFolder, service2.CollectSystemLogFiles));
        Assert.Equal((45, 2, new TimeSpan(4, 45, 0)),
            (FileCollector.DefaultConfiguration.PurgeFileMinDays, FileCollector.DefaultConfiguration.MinGBFreeForAutoPurging, FileCollector.DefaultConfiguration.SettingsCollectionTime));
        Configuration.Couriers.Clear();
    }

    [AvaloniaFact]
    public void OpenedConfigurationIsShownWithNothingToSave()
    {
        File.Delete(CollectionConfiguration);
        string other = Path.Combine(_runFolder, "Other.xml");
        File.WriteAllText(other, "<FileCollectionConfiguration><DatalogPurgeOptions PurgeFilePattern=\"*.dat\" MinGBFreeForAutoPurging=\"3\" " +
            "PurgeFileMinDays=\"45\" PurgeMaxBatchSize=\"7\" /><Controls><Control Name=\"Press9\" IP=\"127.0.0.9\" /></Controls></FileCollectionConfiguration>");
        var window = TestApp.OpenMainWindow();
        try
        {
            Click(window, "EditFileCollectionConfigurationMenuItem");
            Assert.True(ControlInterfaceTests.WaitFor(() => window.OwnedWindows.OfType<ConfigureFileCollection>().Any(), 10), "no configuration window");
            var dialog = window.OwnedWindows.OfType<ConfigureFileCollection>().First();
            Thread.Sleep(1000);                             // the window's change handlers are attached 500 ms after it opens

            Picker.Answers.Enqueue(other);
            Click(dialog, "LoadFileMenuItem");
            Assert.True(ControlInterfaceTests.WaitFor(() => dialog.ConfigurationList.Count == 1, 5), "nothing loaded");
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();

            Assert.Equal(("Press9", "45"), (dialog.ConfigurationList[0].ControlName, dialog.FindControl<TextBox>("PurgeFileMinDays")!.Text));
            Assert.False(dialog.FindControl<Button>("SaveFileButton")!.IsEnabled);
            Click(dialog, "CancelButton");
            Assert.True(ControlInterfaceTests.WaitFor(() => !window.OwnedWindows.Contains(dialog), 5), "closing asked about unsaved changes");
        }
        finally
        {
            window.Close();
        }
    }

    [AvaloniaFact]
    public void FileCollectorMenuStartsAndStopsTheServiceThroughSystemctl()
    {
        Directory.CreateDirectory(FileCollectionService.ConfigurationFolder);
        File.WriteAllText(CollectionConfiguration, "<FileCollectionConfiguration><Controls /></FileCollectionConfiguration>");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(RepositoryRoot(), "stubs") + ":" + _path);
        Environment.SetEnvironmentVariable("PELTEVIK_EXEC", Path.Combine(AppContext.BaseDirectory, "PelteVik"));
        long logLength = File.Exists(FileCollectionService.LogfilePath) ? new FileInfo(FileCollectionService.LogfilePath).Length : 0;
        var window = TestApp.OpenMainWindow();
        var messages = window.FindControl<TextBox>("ControlTabMessages")!;
        try
        {
            Click(window, "StartFileCollectorMenuItem");
            Assert.True(ControlInterfaceTests.WaitFor(() => (messages.Text ?? "").Contains("start requested"), 30), messages.Text);
            Assert.True(FileCollectionService.IsRunning());
            Assert.True(ControlInterfaceTests.WaitFor(() => ServiceLogSince(logLength).Contains("started running"), 30), ServiceLogSince(logLength));

            Click(window, "StopFileCollectorMenuItem");
            Assert.True(ControlInterfaceTests.WaitFor(() => (messages.Text ?? "").Contains("stop requested"), 30), messages.Text);
            Assert.False(FileCollectionService.IsRunning());
        }
        finally
        {
            string message = "";
            FileCollectionService.StopFileCollectionService(ref message);
            window.Close();
        }
    }

    static string ServiceLogSince(long length)
    {
        using var log = new FileStream(FileCollectionService.LogfilePath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
        log.Seek(Math.Min(length, log.Length), SeekOrigin.Begin);
        return new StreamReader(log).ReadToEnd();
    }

    static string RepositoryRoot([CallerFilePath] string testFile = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(testFile)!, "..", ".."));
}
