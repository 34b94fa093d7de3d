using System.IO.Compression;
using Avalonia.Controls;
using System.Reactive.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using WinPanel.ViewModels;
using WinPanel.Views;
using static WinPanel.Tests.TestApp;
using static WinPanel.Tests.TunableWindowTests;

namespace WinPanel.Tests;

/// <summary>The datalog configuration window's jobs: .logconfig open/edit/save, the SID as browse tree and check.</summary>
public class DatalogCfgWindowTests : IDisposable
{
    private const string HEADER = "OBTANIX DATA_LOG_M Configuration File";

    private readonly string _dir = Directory.CreateTempSubdirectory("winpanel-log-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static DatalogCfgWindowViewModel OpenDatalogCfgWindow()
    {
        MainWindowOpen();
        MainWindowViewModel.Instance.ShowDatalogCfgWindowCommand.Execute().Subscribe();
        Dispatcher.UIThread.RunJobs();
        return DatalogCfgWindowViewModel.Instance;
    }

    private static void CloseDatalogCfgWindow()
    {
        DatalogCfgWindow.Instance?.Close();
        Dispatcher.UIThread.RunJobs();
    }

    private static void Select(DatalogCfgViewModel cfg, params int[] rows)
    {
        DatalogCfgDataGrid.Instance!.SelectedItems.Clear();
        foreach (int row in rows) DatalogCfgDataGrid.Instance.SelectedItems.Add(cfg.DatalogCfgParameterViewModels[row]);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A SID as the stand-in reader takes it: gzip-compressed XML.</summary>
    private static void WriteSid(string fileName, params string[] parameters)
    {
        using var gzip = new GZipStream(File.Create(fileName), CompressionLevel.Fastest);
        using var writer = new StreamWriter(gzip);
        writer.Write("<Sid Identifier=\"LOG 2024-01-01\" SchemaVersion=\"21\">");
        foreach (string p in parameters) writer.Write(p);
        writer.Write("</Sid>");
    }

    [AvaloniaFact]
    public void LogConfig_OpenCommentOutSave_KeepsCommentsRevisionAndRows()
    {
        string file = Path.Combine(_dir, "a.logconfig");
        File.WriteAllLines(file, new[]
        {
            HEADER, "// first comment", "/second", "[Revision]R1",
            "Cat.Blk.Speed Speed",
            "//Cat.Blk.Temp Temp",
            "",
            "Cat.Blk.Flag\tFlag tag",
        });
        var vm = OpenDatalogCfgWindow();

        Run(vm.Open(file));
        var cfg = vm.SelectedCfgViewModel;
        Assert.Single(vm.CfgViewModels);   // the untouched "new 1" made way for the file
        Assert.Equal("first comment\nsecond", cfg.Comments);
        Assert.Equal("R1", cfg.Revision);
        Assert.Equal(new[] { ("", "Cat.Blk.Speed", "Speed"), ("//", "Cat.Blk.Temp", "Temp"), ("", "Cat.Blk.Flag", "Flag tag") },
            cfg.DatalogCfgParameterViewModels.Select(p => (p.CommentedOut, p.Detail, p.Tag)));

        Select(cfg, 0);
        Assert.True(DatalogCfgWindowViewModel.CanCommentOut);
        vm.CommentOutCommand.Execute().Subscribe();
        Select(cfg, 1);
        vm.UncommentCommand.Execute().Subscribe();
        Assert.True(cfg.IsEdited);

        string saved = Path.Combine(_dir, "b.logconfig");
        Picker.Answers.Enqueue(saved);
        Run(vm.SaveAsCommand.Execute().ToTask());
        Assert.Equal(new[] { HEADER, "//first comment", "//second", "[Revision]R1", "//Cat.Blk.Speed Speed", "Cat.Blk.Temp Temp", "Cat.Blk.Flag Flag tag" },
            File.ReadAllLines(saved));
        Assert.Equal("b.logconfig", cfg.Name);
        Assert.Equal(new[] { saved, file }, MainWindowViewModel.Instance.RecentDatalogCfgFiles.Take(2));
        CloseDatalogCfgWindow();
    }

    [AvaloniaFact]
    public void AFailedSave_KeepsTheEditsMarked_AndClosingTheLastTabAsksToSave()
    {
        string file = Path.Combine(_dir, "a.logconfig");
        File.WriteAllLines(file, new[] { HEADER, "[Revision]R1", "Cat.Blk.Speed Speed" });
        var vm = OpenDatalogCfgWindow();
        Run(vm.Open(file));
        var cfg = vm.SelectedCfgViewModel;
        Select(cfg, 0);
        vm.CommentOutCommand.Execute().Subscribe();

        // Into a folder that does not exist: the error is shown and the edits stay marked.
        Picker.Answers.Enqueue(Path.Combine(_dir, "missing", "b.logconfig"));
        Run(vm.SaveAsCommand.Execute().ToTask());
        Answer<OkWindow>(MainWindow.Instance!, "okButton");
        Assert.True(cfg.IsEdited);

        // Closing the window asks about its only tab; a save that fails again keeps it open.
        File.Delete(file);
        Directory.CreateDirectory(file);
        var window = DatalogCfgWindow.Instance!;
        window.Close();
        Answer<QuerySaveWindow>(window, "saveButton");
        Answer<OkWindow>(MainWindow.Instance!, "okButton");
        Assert.True(window.IsVisible);
        Assert.Same(cfg, vm.SelectedCfgViewModel);
        window.Close();
        Answer<QuerySaveWindow>(window, "dontSaveButton");
        WaitFor(() => DatalogCfgWindow.Instance is null, "the window to close");
    }

    [AvaloniaFact]
    public void SidFile_BecomesTheBrowseTree_AndTheCheckFlagsDetailsNotInIt()
    {
        string sid = Path.Combine(_dir, "app.sid");
        WriteSid(sid,
            "<Parameter Name=\"Cat.Blk.Speed\" Handle=\"1\" Access=\"ReadOnly\" ReadLevel=\"0\" WriteLevel=\"1\"><Float Precision=\"SINGLE\"/></Parameter>",
            "<Parameter Name=\"Cat.Blk.Running\" Handle=\"2\" Access=\"ReadOnly\" ReadLevel=\"0\" WriteLevel=\"1\"><Boolean/></Parameter>",
            "<Parameter Name=\"Cat.Blk.UNIT_NAME\" Handle=\"3\" Access=\"ReadOnly\" ReadLevel=\"0\" WriteLevel=\"1\"><Integer Size=\"16\" Signed=\"false\"/></Parameter>",
            "<Parameter Name=\"Cat.Blk.Label\" Handle=\"4\" Access=\"ReadOnly\" ReadLevel=\"0\" WriteLevel=\"1\"><String Encoding=\"ASCII\"/></Parameter>");
        string file = Path.Combine(_dir, "check.logconfig");
        File.WriteAllLines(file, new[] { HEADER, "[Revision]R2", "Cat.Blk.Speed Speed", "Cat.Blk.Label Label", "Cat.Blk.Unknown Unknown" });
        var vm = OpenDatalogCfgWindow();
        Run(vm.Open(file));
        var cfg = vm.SelectedCfgViewModel;

        Run(vm.OpenSidFile(sid));
        WaitFor(() => vm.BrowseTree.Single().SidFileName == sid, "the SID browse tree");
        var blk = vm.BrowseTree.Single().ChildNodes.Single(n => n.Name == "Cat").ChildNodes.Single(n => n.Name == "Blk");
        // Float, integer and boolean parameters are logged; the string is not offered.
        Assert.Equal(new[] { "Running", "Speed", "UNIT_NAME" }, blk.ChildNodes.Select(n => n.Name).OrderBy(n => n));
        Assert.Contains(sid, vm.RecentSidFiles);

        vm.ToggleCheckSidCommand.Execute().Subscribe();
        Assert.True(vm.CheckSidSelected);
        Assert.Equal(new[] { false, true, true }, cfg.DatalogCfgParameterViewModels.Select(p => p.HasError));
        Assert.Equal("X", cfg.Error);

        // The branch's *_NAME items, then all its items, are added as rows.
        vm.SelectedBrowseTreeNode = blk;
        Assert.True(vm.CanAddNamesToCfg);
        vm.AddNameParametersCommand.Execute().Subscribe();
        vm.AddParametersCommand.Execute().Subscribe();
        Assert.Equal(new[] { "Cat.Blk.Speed", "Cat.Blk.Label", "Cat.Blk.Unknown", "Cat.Blk.UNIT_NAME", "Cat.Blk.Running", "Cat.Blk.Speed", "Cat.Blk.UNIT_NAME" },
            cfg.DatalogCfgParameterViewModels.Select(p => p.Detail));

        cfg.Save(Path.Combine(_dir, "check-saved.logconfig"));
        CloseDatalogCfgWindow();
    }

    [AvaloniaFact]
    public void Find_EnterInTheFindWindow_SelectsTheNextMatchingRow()
    {
        string file = Path.Combine(_dir, "find.logconfig");
        File.WriteAllLines(file, new[] { HEADER, "[Revision]R3", "A.B.Speed Speed", "A.B.Temp Temp", "A.C.Speed Speed2" });
        var vm = OpenDatalogCfgWindow();
        Run(vm.Open(file));
        var cfg = vm.SelectedCfgViewModel;
        // The first row is the current one, as a click on it makes it.
        (cfg.SelectedIndex, cfg.SelectedItem) = (0, cfg.DatalogCfgParameterViewModels[0]);

        vm.FindCommand.Execute().Subscribe();
        Dispatcher.UIThread.RunJobs();
        var find = FindDatalogCfgWindow.Instance!;
        vm.TextToFind = "speed";
        find.RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = Avalonia.Input.Key.Enter });
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("A.C.Speed", cfg.SelectedItem?.Detail);

        find.RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = Avalonia.Input.Key.Escape });
        Assert.False(find.IsVisible);
        CloseDatalogCfgWindow();
    }

    [AvaloniaFact]
    public void InsertedAndDuplicateRows_AreFlagged()
    {
        var vm = OpenDatalogCfgWindow();
        vm.NewCommand.Execute().Subscribe();
        Dispatcher.UIThread.RunJobs();
        var cfg = vm.SelectedCfgViewModel;
        cfg.AddParameters(new List<string> { "A.B.C" });
        vm.InsertRowCommand.Execute().Subscribe();
        Dispatcher.UIThread.RunJobs();
        var inserted = cfg.DatalogCfgParameterViewModels.Single(p => p.Detail == "");
        Assert.True(inserted.HasError);
        Assert.Contains("Empty detail name", inserted.ErrorFlyOutText);

        Select(cfg, cfg.DatalogCfgParameterViewModels.IndexOf(cfg.DatalogCfgParameterViewModels.Single(p => p.Detail == "A.B.C")));
        vm.CopyCommand.Execute().Subscribe();
        vm.PasteCommand.Execute().Subscribe();
        Dispatcher.UIThread.RunJobs();
        string saved = Path.Combine(_dir, "dup.logconfig");
        cfg.Save(saved);
        Run(vm.Open(saved));
        var dups = vm.SelectedCfgViewModel.DatalogCfgParameterViewModels.Where(p => p.Detail == "A.B.C").ToList();
        Assert.Equal(2, dups.Count);
        Assert.All(dups, p => Assert.Contains("Duplicate detail name", p.ErrorFlyOutText));
        Assert.All(dups, p => Assert.Contains("Duplicate tag name", p.ErrorFlyOutText));
        CloseDatalogCfgWindow();
    }

    [AvaloniaFact]
    public void OpenMissingOrMalformedFiles_ReportsTheError()
    {
        var vm = OpenDatalogCfgWindow();
        int tabs = vm.CfgViewModels.Count;

        Run(vm.Open(Path.Combine(_dir, "missing.logconfig")));
        WaitFor(() => MainWindowViewModel.Instance.MessageText.StartsWith("Could not open datalog configuration"), "the error message");

        string noHeader = Path.Combine(_dir, "noheader.logconfig");
        File.WriteAllLines(noHeader, new[] { "[Revision]R1", "A.B.C C" });
        Run(vm.Open(noHeader));
        WaitFor(() => MainWindowViewModel.Instance.MessageText.Contains("Expected header not encountered in datalog configuration file at line 1"), "the header error");

        string noRevision = Path.Combine(_dir, "norevision.logconfig");
        File.WriteAllLines(noRevision, new[] { HEADER, "//comment", "A.B.C C" });
        Run(vm.Open(noRevision));
        WaitFor(() => MainWindowViewModel.Instance.MessageText.Contains("Expected revision not encountered in file at line 3"), "the revision error");
        Assert.Equal(tabs, vm.CfgViewModels.Count);

        string badSid = Path.Combine(_dir, "bad.sid");
        File.WriteAllText(badSid, "not a sid");
        var open = vm.OpenSidFile(badSid);
        WaitFor(() => DatalogCfgWindow.Instance.OwnedWindows.OfType<OkWindow>().Any(), "the SID error dialog");
        Assert.False(vm.CanCheckSid);
        foreach (var w in DatalogCfgWindow.Instance.OwnedWindows.ToList()) w.Close();
        Run(open);
        CloseDatalogCfgWindow();
    }
}
