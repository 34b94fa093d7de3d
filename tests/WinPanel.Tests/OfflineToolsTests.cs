using System.Diagnostics;
using System.Reactive.Threading.Tasks;
using System.Xml;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using WinPanel.ViewModels;
using WinPanel.Views;
using static WinPanel.Tests.TestApp;

namespace WinPanel.Tests;

/// <summary>Encrypt password, diagnostic log, application properties kept between runs, loading a panel configuration.</summary>
public class OfflineToolsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("winpanel-tools-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [AvaloniaFact]
    public void EncryptPassword_MakesWhatTheCommandLineDecrypts_AndCopiesIt()
    {
        var main = MainWindowOpen();
        var vm = (MainWindowViewModel)main.DataContext!;
        vm.EncryptPasswordCommand.Execute().Subscribe();
        WaitFor(() => main.OwnedWindows.OfType<EncryptPasswordWindow>().Any(), "the encrypt password window");
        var dialog = main.OwnedWindows.OfType<EncryptPasswordWindow>().Single();
        Assert.False(dialog.FindControl<Button>("encryptButton")!.IsEnabled);

        dialog.FindControl<TextBox>("passwordTextBox")!.Text = "control";
        Click(dialog, "encryptButton");
        string encrypted = dialog.FindControl<TextBox>("encryptedTextBox")!.Text!;
        // The value WinPanel_cmd takes after -p for the stand-in control's password.
        Assert.Equal("1rjml5PTzSWGxzhzz/5Bag==", encrypted);
        Assert.Equal("control", CommandLineCredentialEncryption.Decrypt(encrypted));

        Click(dialog, "copyButton");
        var text = main.Clipboard!.GetTextAsync();
        WaitFor(() => text.IsCompleted, "the clipboard");
        Assert.Equal(encrypted, text.Result);

        Click(dialog, "closeButton");
        Assert.False(dialog.IsVisible);
    }

    [AvaloniaFact]
    public void Properties_AreKeptBetweenRuns_RecentFilesAndLogSize()
    {
        var main = MainWindowOpen();
        var vm = (MainWindowViewModel)main.DataContext!;
        MainWindowViewModel.AddNewRecentFile(vm.RecentTunableFiles, "/data/first.tc");
        main.Close();
        WaitFor(() => !main.IsVisible, "the main window to close");

        // The file the first run wrote, as the next run finds it, with two values changed.
        var xml = new XmlDocument();
        xml.Load(ApplicationProperties.FileName);
        XmlNode recent = xml.SelectSingleNode("//PropertyGroup[@Name='MainWindow']/Property[@Name='RecentTunableFiles']")!;
        Assert.Contains("/data/first.tc", recent.InnerXml);
        recent.InnerXml = recent.InnerXml.Replace("/data/first.tc", "/data/second.tc");
        xml.SelectSingleNode("//PropertyGroup[@Name='DiagnosticLog']/Property[@Name='MaxEntries']/Value")!.InnerText = "3";
        xml.Save(ApplicationProperties.FileName);

        var next = StartMainWindow();
        var nextVm = (MainWindowViewModel)next.DataContext!;
        Assert.Equal("/data/second.tc", nextVm.RecentTunableFiles[0]);
        Assert.DoesNotContain("/data/first.tc", nextVm.RecentTunableFiles);

        // The diagnostic log keeps only the last MaxEntries lines.
        for (int i = 1; i <= 5; i++) Trace.WriteLine("entry " + i, "test");
        string log = DiagnosticLogViewModel.LogText;
        Assert.Contains("<older entries have been deleted>", log);
        Assert.Contains("test: entry 5", log);
        Assert.DoesNotContain("test: entry 3", log);

        next.Close();
        WaitFor(() => !next.IsVisible, "the main window to close");
        // Back to the default for the other tests.
        xml.Load(ApplicationProperties.FileName);
        xml.SelectSingleNode("//PropertyGroup[@Name='DiagnosticLog']/Property[@Name='MaxEntries']/Value")!.InnerText = "2048";
        xml.Save(ApplicationProperties.FileName);
        ApplicationProperties.Load();
    }

    [AvaloniaFact]
    public void DiagnosticLog_ShowsTracesAndClears()
    {
        var main = MainWindowOpen();
        ((MainWindowViewModel)main.DataContext!).ShowDiagnosticLogCommand.Execute().Subscribe();
        Dispatcher.UIThread.RunJobs();
        var window = DiagnosticLogWindow.Instance!;
        var vm = (DiagnosticLogViewModel)window.DataContext!;

        var worker = Task.Run(() => Trace.WriteLine("traced on a worker thread", "test"));
        WaitFor(() => worker.IsCompleted, "the trace");
        Assert.Contains("test: traced on a worker thread", DiagnosticLogViewModel.LogText);

        string export = Path.Combine(_dir, "diagnostic");
        Picker.Answers.Enqueue(export);
        var exported = vm.ExportCommand.Execute().ToTask();
        WaitFor(() => exported.IsCompleted, "the export");
        Assert.Equal(DiagnosticLogViewModel.LogText, File.ReadAllText(export + DiagnosticLogViewModel.EXT));

        vm.ClearCommand.Execute().Subscribe();
        Dispatcher.UIThread.RunJobs();
        Assert.DoesNotContain("traced on a worker thread", DiagnosticLogViewModel.LogText);
        Assert.EndsWith("Log cleared" + Environment.NewLine, DiagnosticLogViewModel.LogText);
        window.Close();
    }

    [AvaloniaFact]
    public void LoadPanelCfg_StayingDisconnected_TakesTheFilesAddress()
    {
        string file = Path.Combine(_dir, "panels" + MainWindowViewModel.PANEL_CFG_EXT);
        MainWindowViewModel.WritePanelCfg(file, "127.0.0.2", new[] { ("Boiler", new List<string> { "Tuning.Boiler.Enable" }) });

        var main = MainWindowOpen();
        var vm = (MainWindowViewModel)main.DataContext!;
        vm.IPAddress = "127.0.0.1";
        vm.OpenRecentPanelCfgFileCommand.Execute(file).Subscribe();
        WaitFor(() => main.OwnedWindows.OfType<QueryLoadPanelCfgWindow>().Any(), "the load question");
        var query = main.OwnedWindows.OfType<QueryLoadPanelCfgWindow>().Single();
        Assert.Equal("The requested configuration specifies 127.0.0.2", query.FindControl<Label>("messageLabel2")!.Content);
        Click(query, "stayDisconectedButton");
        WaitFor(() => vm.IPAddress == "127.0.0.2", "the address of the file");
        Assert.Equal(file, vm.RecentPanelCfgFiles[0]);
        Assert.Single(vm.PanelViewModels);

        // Edit the address the file names and save it under another name.
        string edited = Path.Combine(_dir, "edited" + MainWindowViewModel.PANEL_CFG_EXT);
        Picker.Answers.Enqueue(file);
        Picker.Answers.Enqueue(edited);
        vm.EditPanelCfgIPCommand.Execute().Subscribe();
        WaitFor(() => main.OwnedWindows.OfType<EditPanelCfgIPWindow>().Any(), "the edit IP window");
        var edit = main.OwnedWindows.OfType<EditPanelCfgIPWindow>().Single();
        var editVm = (EditPanelCfgIPWindowViewModel)edit.DataContext!;
        Assert.Equal("127.0.0.2", editVm.CurrentIP);
        editVm.SelectedIPAddress = "127.0.0.3";
        editVm.SaveCommand.Execute().Subscribe();
        WaitFor(() => File.Exists(edited), "the edited file");
        var editedCfg = MainWindowViewModel.ReadPanelCfg(edited);
        Assert.Equal("127.0.0.3", editedCfg.IPAddress);
        Assert.Equal(new[] { "Tuning.Boiler.Enable" }, editedCfg.Panels[0].ParameterNames);
        edit.Close();

        File.WriteAllText(file, "<NotAPanelConfiguration/>");
        vm.OpenRecentPanelCfgFileCommand.Execute(file).Subscribe();
        WaitFor(() => vm.MessageText.StartsWith("Could not load panel configuration"), "the error message");
        foreach (var w in main.OwnedWindows.ToList()) w.Close();
    }
}
