using System.Globalization;
using System.Reactive.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using WinPanel.ViewModels;
using WinPanel.Views;
using static WinPanel.Tests.TestApp;

namespace WinPanel.Tests;

/// <summary>The tunable list window's offline jobs: open/edit/save .tc, compare and .tc_comp, the file errors it reports.</summary>
public class TunableWindowTests : IDisposable
{
    internal const string TC_HEADER = "Control Assistant Tunable Configuration File Version 2.0";
    internal const string TC_DATA_HEADER = "Mode\tCategory\tBlock Name\tField Name\tType\tCurrent\tInitial\tLow\tHigh";

    private readonly string _dir = Directory.CreateTempSubdirectory("winpanel-tc-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>One row per value type; the analog array has 60 elements, so its values take two lines each.</summary>
    internal static string[] AllTypesFile(string current60)
    {
        string initial60 = string.Join(",", Enumerable.Repeat("0", 60));
        return new[]
        {
            TC_HEADER, "APP", "2024-01-01", TC_DATA_HEADER,
            "D\tCat1\tBlk1\tGain\tA\t1.5\t1.00\t0.00\t10.00",
            "D\tCat1\tBlk1\tCount\tI\t5\t3\t0\t100",
            "D\tCat1\tBlk2\tEnable\tB\tTRUE\tFALSE\t(null)\t(null)",
            "D\tCat2\tBlk2\tDelay\tT\t0:01:05\t0:00:10\t0:00:00\t1:00:00",
            "D\tCat2\tBlk3\tLabel\tC\thello\tworld\t(null)\t(null)",
            "D\tCat2\tBlk3\tCurve\t[a]\t60\t60\t0.00\t100.00",
            "[c]\t[" + string.Join(",", current60.Split(',').Take(50)) + "]",
            "[c]\t[" + string.Join(",", current60.Split(',').Skip(50)) + "]",
            "[i]\t[" + string.Join(",", initial60.Split(',').Take(50)) + "]",
            "[i]\t[" + string.Join(",", initial60.Split(',').Skip(50)) + "]",
            "D\tCat3\tBlk4\tBytes\t[b]\t[1,2,3]\t[0,0,0]\t0\t255",
        };
    }

    internal static TunableWindowViewModel OpenTunableWindow()
    {
        MainWindowOpen();
        MainWindowViewModel.Instance.ShowTunableWindowCommand.Execute().Subscribe();
        Dispatcher.UIThread.RunJobs();
        return TunableWindowViewModel.Instance;
    }

    internal static void Run(Task task) => WaitFor(() => task.IsCompleted, "the job");

    /// <summary>Saved lists close without a prompt; the window goes with them.</summary>
    internal static void CloseTunableWindow()
    {
        TunableWindow.Instance?.Close();
        WaitFor(() => TunableWindow.Instance is null, "the tunable window to close");
    }

    [Fact]
    public void AnalogArray_KeepsItsDecimalPoint_UnderACommaCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var t = Tunable.Create(null, null, TunableMode.Debug, "D", "C", "B", "F", TunableType.AnalogArray, "[a]",
                                   "[1.5,2.5]", "[0,0]", "2", "2", "0.00", "10.00");
            Assert.Equal("[1.5,2.5]", t.CurrentValue);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void AnalogArray_TypedWithCommaAndSpace_IsAccepted() =>
        Assert.Equal("[1,2]", new SlFloat32Array.Builder(2, false).CreateValue("[1, 2]").ToString());

    [AvaloniaFact]
    public void TcFile_OpenEditSave_KeepsEachValueType()
    {
        string current60 = string.Join(",", Enumerable.Range(1, 60));
        string file = Path.Combine(_dir, "all.tc");
        File.WriteAllLines(file, AllTypesFile(current60));
        var vm = OpenTunableWindow();

        Picker.Answers.Enqueue(file);
        Run(vm.OpenCommand.Execute().ToTask());
        var list = vm.SelectedListViewModel;
        Assert.Equal("all.tc", list.Name);
        Assert.Equal(new[] { "Analog", "Integer", "Boolean", "Timer", "String", "AnalogArray", "ByteArray" }, list.TunableViewModels.Select(t => t.Type));
        Assert.All(list.TunableViewModels, t => Assert.False(t.HasError, t.FullName + ": " + t.ErrorFlyOutText));
        Assert.Equal("[" + current60 + "]", list.TunableViewModels[5].CurrentValue);
        Assert.Contains(file, MainWindowViewModel.Instance.RecentTunableFiles);

        // Edit through the grid's cell: the integer becomes 7, the timer 90 seconds.
        list.TunableViewModels[1].SetCurrentValue("7");
        list.TunableViewModels[3].SetCurrentValue("90");
        Assert.True(list.IsEdited);
        Assert.Equal("all.tc *", list.TabTitle);

        string saved = Path.Combine(_dir, "saved.tc");
        Picker.Answers.Enqueue(saved);
        Run(vm.SaveAsCommand.Execute().ToTask());
        Assert.False(list.IsEdited);
        Assert.Equal(saved, MainWindowViewModel.Instance.RecentTunableFiles[0]);

        string[] expected = AllTypesFile(current60);
        expected[5] = "D\tCat1\tBlk1\tCount\tI\t7\t3\t0\t100";
        expected[7] = "D\tCat2\tBlk2\tDelay\tT\t0:01:30\t0:00:10\t0:00:00\t1:00:00";
        Assert.Equal(expected, File.ReadAllLines(saved));

        // The saved file opens again with the same values.
        Run(vm.Open(saved));
        Assert.Equal(list.TunableViewModels.Select(t => t.CurrentValue), vm.SelectedListViewModel.TunableViewModels.Select(t => t.CurrentValue));
        CloseTunableWindow();
    }

    [AvaloniaFact]
    public void TcFile_WhoseSaveFails_StaysEdited_AndIsNotClosedUnsaved()
    {
        string file = Path.Combine(_dir, "all.tc");
        File.WriteAllLines(file, AllTypesFile(string.Join(",", Enumerable.Range(1, 60))));
        var vm = OpenTunableWindow();
        Run(vm.Open(file));
        var list = vm.SelectedListViewModel;
        list.TunableViewModels[1].SetCurrentValue("7");

        // Into a folder that does not exist: the error is shown and the edits stay marked.
        Picker.Answers.Enqueue(Path.Combine(_dir, "missing", "saved.tc"));
        var save = vm.SaveAsCommand.Execute().ToTask();
        Answer<OkWindow>(MainWindow.Instance!, "okButton");
        Run(save);
        Assert.True(list.IsEdited);

        // Closing asks to save; a save that fails again keeps the list open.
        File.Delete(file);
        Directory.CreateDirectory(file);
        var window = TunableWindow.Instance!;
        window.Close();
        Answer<QuerySaveWindow>(window, "saveButton");
        Answer<OkWindow>(MainWindow.Instance!, "okButton");
        WaitFor(() => !window.OwnedWindows.Any(), "the close to end");
        Assert.True(window.IsVisible);
        Assert.Contains(list, vm.TunableListViewModels);
        window.Close();
        Answer<QuerySaveWindow>(window, "dontSaveButton");
        WaitFor(() => TunableWindow.Instance is null, "the tunable window to close");
    }

    [AvaloniaFact]
    public void Compare_WithBaseline_ListsDifferencesAndRoundTripsAsTcComp()
    {
        string baselineFile = Path.Combine(_dir, "baseline.tc");
        string otherFile = Path.Combine(_dir, "other.tc");
        File.WriteAllLines(baselineFile, new[]
        {
            TC_HEADER, "APP", "2024-01-01", TC_DATA_HEADER,
            "D\tC\tB\tSame\tI\t1\t1\t0\t9",
            "D\tC\tB\tChanged\tA\t1.5\t1.00\t0.00\t10.00",
            "D\tC\tB\tGone\tB\tTRUE\tTRUE\t(null)\t(null)",
        });
        File.WriteAllLines(otherFile, new[]
        {
            TC_HEADER, "APP", "2024-02-02", TC_DATA_HEADER,
            "D\tC\tB\tSame\tI\t1\t1\t0\t9",
            "D\tC\tB\tChanged\tA\t2.5\t1.00\t0.00\t10.00",
            "D\tC\tB\tNew\tC\tx\tx\t(null)\t(null)",
        });
        var vm = OpenTunableWindow();
        Run(vm.Open(baselineFile));
        vm.SetCompareBaselineCommand.Execute().Subscribe();
        Assert.True(vm.SelectedListViewModel.IsCompareBaseline);
        Assert.False(vm.CanCompare);
        Run(vm.Open(otherFile));
        Assert.True(vm.CanCompare);

        Run(vm.CompareCommand.Execute().ToTask());
        var comparison = vm.SelectedListViewModel;
        Assert.True(comparison.IsCompareView);
        Assert.Equal("Comparison: 'other.tc' vs. baseline 'baseline.tc'", comparison.Name);
        Assert.Equal(new[] { "Changed", "Gone", "New" }, comparison.TunableViewModels.Select(t => t.FieldName));
        var changed = comparison.TunableViewModels[0];
        Assert.Equal(("1.5", "2.5"), (changed.CurrentValue, changed.CurrentValue2));
        Assert.True(comparison.TunableViewModels[1].IsDeletion);

        string compFile = Path.Combine(_dir, "cmp.tc_comp");
        Picker.Answers.Enqueue(compFile);
        Run(vm.SaveAsCommand.Execute().ToTask());
        string[] lines = File.ReadAllLines(compFile);
        Assert.Equal("Control Assistant Tunable Configuration Comparison File Version 2.0", lines[0]);
        Assert.Equal("Comparison: 'other.tc' vs. baseline 'baseline.tc'", lines[1]);
        Assert.Equal(2, lines.Count(l => l == TC_HEADER));

        Run(vm.Open(compFile));
        var reopened = vm.SelectedListViewModel;
        Assert.True(reopened.IsCompareView);
        Assert.Equal(comparison.TunableViewModels.Select(t => (t.FieldName, t.CurrentValue, t.CurrentValue2, t.DifferenceType)),
            reopened.TunableViewModels.Select(t => (t.FieldName, t.CurrentValue, t.CurrentValue2, t.DifferenceType)));
        Assert.Equal("2024-02-02", reopened.GAPDate2);
        CloseTunableWindow();
    }

    [AvaloniaFact]
    public void CopyPasteAndModifications_WorkOnTheSelectedRows()
    {
        string file = Path.Combine(_dir, "edit.tc");
        File.WriteAllLines(file, new[]
        {
            TC_HEADER, "APP", "2024-01-01", TC_DATA_HEADER,
            "D\tC\tB\tA1\tI\t1\t1\t0\t9",
            "D\tC\tB\tA2\tI\t2\t1\t0\t9",
            "D\tC\tB\tA3\tI\t3\t3\t0\t9",
        });
        var vm = OpenTunableWindow();
        Run(vm.Open(file));
        var list = vm.SelectedListViewModel;

        // Select the second row, copy it, paste it into a new list.
        TunableDataGrid.Instance!.SelectedItems.Clear();
        TunableDataGrid.Instance.SelectedItems.Add(list.TunableViewModels[1]);
        Dispatcher.UIThread.RunJobs();
        vm.CopyCommand.Execute().Subscribe();
        Assert.True(vm.CanPaste);
        vm.NewCommand.Execute().Subscribe();
        Dispatcher.UIThread.RunJobs();
        var newList = vm.SelectedListViewModel;
        vm.PasteCommand.Execute().Subscribe();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(new[] { "A2" }, newList.TunableViewModels.Select(t => t.FieldName));

        // The modifications of the file: rows whose current value differs from the initial one.
        vm.SelectedListViewModel = list;
        Dispatcher.UIThread.RunJobs();
        vm.ModificationsCommand.Execute().Subscribe();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Modifications: 'edit.tc'", vm.SelectedListViewModel.Name);
        Assert.Equal(new[] { "A2" }, vm.SelectedListViewModel.TunableViewModels.Select(t => t.FieldName));

        // The new lists are saved so the window closes without a prompt.
        Run(newList.Save(Path.Combine(_dir, "new.tc")));
        Run(vm.SelectedListViewModel.Save(Path.Combine(_dir, "mods.tc")));
        CloseTunableWindow();
    }

    [AvaloniaFact]
    public void MalformedRows_AreFlagged_AndUnknownTokensSurviveASave()
    {
        string file = Path.Combine(_dir, "odd.tc");
        File.WriteAllLines(file, new[]
        {
            TC_HEADER, "APP", "2024-01-01", TC_DATA_HEADER,
            "D\tC\tB\tShort\tI\t1",
            "D\tC\tB\tLong\tI\t1\t1\t0\t9\textra",
            "D\tC\tB\tOddType\tQ\t1\t1\t0\t9",
            "X\tC\tB\tOddMode\tI\t1\t1\t0\t9",
            "D\tC\tB\tNotANumber\tI\tabc\t1\t0\t9",
        });
        var vm = OpenTunableWindow();
        Run(vm.Open(file));
        var rows = vm.SelectedListViewModel.TunableViewModels;

        Assert.Contains("Insufficient number of tokens (6 < 9)", rows[0].ErrorFlyOutText);
        Assert.Contains("Too many tokens", rows[1].ErrorFlyOutText);
        Assert.Equal("Unsupported", rows[2].Type);
        Assert.True(rows[2].HasError);
        Assert.Contains("Tunable mode token 'X' is not supported", rows[3].ErrorFlyOutText);
        Assert.True(rows[4].HasError);

        string saved = Path.Combine(_dir, "odd-saved.tc");
        Run(vm.SelectedListViewModel.Save(saved));
        string[] lines = File.ReadAllLines(saved);
        Assert.Equal("D\tC\tB\tShort\tI\t1\t(null)\t(null)\t(null)", lines[4]);
        Assert.Equal("D\tC\tB\tOddType\tQ\t1\t1\t0\t9", lines[6]);
        Assert.Equal("X\tC\tB\tOddMode\tI\t1\t1\t0\t9", lines[7]);
        CloseTunableWindow();
    }

    [AvaloniaFact]
    public void OpenMissingOrHeaderlessFile_ReportsTheErrorAndAddsNoTab()
    {
        var vm = OpenTunableWindow();
        int tabs = vm.TunableListViewModels.Count;

        Run(vm.Open(Path.Combine(_dir, "missing.tc")));
        WaitFor(() => MainWindowViewModel.Instance.MessageText.StartsWith("Could not open tunable list"), "the error message");
        Assert.Contains("missing.tc", MainWindowViewModel.Instance.MessageText);

        string bad = Path.Combine(_dir, "bad.tc");
        File.WriteAllLines(bad, new[] { "not a tunable file", "APP" });
        Run(vm.Open(bad));
        WaitFor(() => MainWindowViewModel.Instance.MessageText.Contains("Expected header not encountered in tunable file at line 1"), "the header error");

        string badComp = Path.Combine(_dir, "bad.tc_comp");
        File.WriteAllLines(badComp, new[] { TC_HEADER });
        Run(vm.Open(badComp));
        WaitFor(() => MainWindowViewModel.Instance.MessageText.Contains("Unexpected first line in .tc_comp-file"), "the comparison error");

        Assert.Equal(tabs, vm.TunableListViewModels.Count);
        Assert.Equal(Message.Category.Error, MainWindowViewModel.Instance.MessageCategory);
        foreach (var w in TunableWindow.Instance!.OwnedWindows.ToList()) w.Close();
        CloseTunableWindow();
    }
}
