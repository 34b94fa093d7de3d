using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using WinPanel.ViewModels;
using WinPanel.Views;
using static WinPanel.Tests.TestApp;

namespace WinPanel.Tests;

/// <summary>
/// The main window's job against the stand-in control (stubs/control/start.sh, run by test.sh) at
/// 127.0.0.1: connect (log in, approve the host key if asked), browse its parameters, add a branch
/// to the panel, see the values polled, disconnect.
/// </summary>
public class ConnectJobTests
{
    private const string IP = "127.0.0.1";

    [AvaloniaFact]
    public void Connect_BrowseTree_AddParametersToPanel_ShowsPolledValues()
    {
        var (window, vm) = Connect();

        var root = vm.BrowseTree.Single();
        Assert.Equal("Connected to " + IP, root.ConnectState);
        Assert.False(window.FindControl<TextBox>("IPAddressTextBox")!.IsEnabled);
        var pump = root.FindChildNode("Tuning")!.FindChildNode("Pump")!;
        Assert.False(pump.IsLeaf);

        vm.SelectedBrowseTreeNode = pump;
        vm.AddParametersCommand.Execute().Subscribe();
        var panel = vm.SelectedPanelViewModel!;
        WaitFor(() => panel.ParameterViewModels.Count == 7 && panel.ParameterViewModels.All(p => p.Value != "<Unknown>" && !string.IsNullOrEmpty(p.Value)), "the polled values");

        var count = panel.ParameterViewModels.Single(p => p.FullName == "Tuning.Pump.Count");
        Assert.Equal(("-30000", "30000", "*"), (count.LowRange, count.HighRange, count.Tunable));
        Assert.InRange(int.Parse(count.Value), -30000, 30000);
        Assert.Equal(IP, count.IPAddress);
        Assert.Equal(pump.KeyNames.OrderBy(n => n), panel.ParameterViewModels.Select(p => p.FullName).OrderBy(n => n));

        // Find (Ctrl+F): the next row whose full name holds the text becomes the selected row.
        vm.TextToFind = "speed";
        vm.FindNextCommand.Execute().Subscribe();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Tuning.Pump.Speed", panel.SelectedItem?.FullName);

        vm.DisconnectCommand.Execute().Subscribe();
        WaitFor(() => root.ConnectState == $"Disconnected  ({IP})", "the disconnect");
        WaitFor(() => count.Value == "<Unknown>", "the rows to show the lost connection");
        Assert.Equal(7, panel.ParameterViewModels.Count);
        window.Close();
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void LockIO_RetrieveAndSendTunables_ThenResetControlReconnects()
    {
        var (window, vm) = Connect();
        var root = vm.BrowseTree.Single();
        var states = new List<string?>();
        root.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(BrowseTreeNode.ConnectState)) states.Add(root.ConnectState); };
        Assert.False(vm.CanSendTunables);

        vm.LockIOCommand.Execute().Subscribe();
        WaitFor(() => vm.IsIOLocked, "the IO lock (GetRunStatus is polled every 2 s)");
        Assert.True(vm.CanSendTunables);

        // Retrieve (Ctrl+R): the report, then the list opens in the tunable window.
        int listsBefore = TunableWindow.Instance is null ? 0 : TunableWindowViewModel.Instance.TunableListViewModels.Count;
        vm.RetrieveTunablesCommand.Execute().Subscribe();
        WaitFor(() => window.OwnedWindows.OfType<RetrieveTunablesReportWindow>().Any(), "the retrieval report");
        var retrieved = window.OwnedWindows.OfType<RetrieveTunablesReportWindow>().Single();
        Assert.StartsWith($"All 22 tunables were retrieved from control 'CTRL-01' at IP {IP}", retrieved.FindControl<SelectableTextBlock>("reportTextBlock")!.Text);
        Click(retrieved, "openButton");
        WaitFor(() => TunableWindow.Instance is not null && TunableWindowViewModel.Instance.TunableListViewModels.Count == listsBefore + 1, "the retrieved list");
        var tunableWindow = TunableWindow.Instance!;

        // Send: the open list, every value written back (timers included), Store skipped.
        vm.SendTunablesCommand.Execute().Subscribe();
        WaitFor(() => window.OwnedWindows.OfType<SelectSendTunableListWindow>().Any(), "the list choice");
        Click(window.OwnedWindows.OfType<SelectSendTunableListWindow>().Single(), "sendButton");
        WaitFor(() => window.OwnedWindows.OfType<SendTunablesReportWindow>().Any(), "the send report");
        var sent = window.OwnedWindows.OfType<SendTunablesReportWindow>().Single();
        Assert.StartsWith($"All 22 tunables were succesfully written to control 'CTRL-01' at {IP}", sent.FindControl<SelectableTextBlock>("reportTextBlock")!.Text);
        Click(sent, "skipStoreButton");

        // What was sent reads back unchanged: a second retrieval gives the same timers (WgTime too).
        vm.RetrieveTunablesCommand.Execute().Subscribe();
        WaitFor(() => window.OwnedWindows.OfType<RetrieveTunablesReportWindow>().Any(), "the second retrieval report");
        Click(window.OwnedWindows.OfType<RetrieveTunablesReportWindow>().Single(), "openButton");
        var lists = TunableWindowViewModel.Instance.TunableListViewModels;
        WaitFor(() => lists.Count == listsBefore + 2, "the second retrieved list");
        string Timers(TunableListViewModel list) => string.Join("; ", list.TunableViewModels.Where(t => t.Type == "Timer").Select(t => $"{t.FullName}={t.CurrentValue}"));
        Assert.Contains("Tuning.Valve.Calibrated=", Timers(lists[listsBefore]));
        Assert.Equal(Timers(lists[listsBefore]), Timers(lists[listsBefore + 1]));

        tunableWindow.Close();
        while (TunableWindow.Instance is not null)
        {
            WaitFor(() => tunableWindow.OwnedWindows.OfType<QuerySaveWindow>().Any() || TunableWindow.Instance is null, "the question to save a retrieved list");
            if (tunableWindow.OwnedWindows.OfType<QuerySaveWindow>().SingleOrDefault() is QuerySaveWindow query) Click(query, "dontSaveButton");
            Dispatcher.UIThread.RunJobs();
        }

        vm.ResetControlCommand.Execute().Subscribe();
        WaitFor(() => window.OwnedWindows.OfType<ResetControlWindow>().Any(), "the reset dialog");
        var reset = window.OwnedWindows.OfType<ResetControlWindow>().Single();
        reset.FindControl<CheckBox>("confirmationCheckBox")!.IsChecked = true;
        Click(reset, "resetButton");

        WaitFor(() => states.Contains("Reconnecting to " + IP) && vm.IsConnected, "the reconnect after the reset");
        Assert.False(vm.IsIOLocked);
        Assert.False(vm.CanSendTunables);
        Assert.Equal(Message.Category.Info, vm.MessageCategory);

        vm.DisconnectCommand.Execute().Subscribe();
        WaitFor(() => !vm.IsConnected, "the disconnect");
        window.Close();
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void PanelConfiguration_SavedThenLoaded_RebuildsThePanel()
    {
        string file = Path.Combine(Directory.CreateTempSubdirectory("wp-panelcfg-").FullName, "pump.panelcfg");
        var (window, vm) = Connect();
        var pump = vm.BrowseTree.Single().FindChildNode("Tuning")!.FindChildNode("Pump")!;
        vm.SelectedBrowseTreeNode = pump;
        vm.AddParametersCommand.Execute().Subscribe();
        var saved = vm.SelectedPanelViewModel!;
        WaitFor(() => saved.ParameterViewModels.Count == 7, "the panel rows");

        Picker.Answers.Enqueue(file);
        vm.SavePanelCfgCommand.Execute().Subscribe();
        WaitFor(() => File.Exists(file), "the saved configuration");
        var xml = System.Xml.Linq.XDocument.Load(file).Root!;
        Assert.Equal(IP, xml.Element("Sessions")!.Value.Trim());
        Assert.Equal(pump.KeyNames.OrderBy(n => n), xml.Element("Panel")!.Elements("Parameter").Select(p => p.Value).OrderBy(n => n));

        Picker.Answers.Enqueue(file);
        vm.LoadPanelCfgCommand.Execute().Subscribe();
        WaitFor(() => window.OwnedWindows.OfType<QueryLoadPanelCfgWindow>().Any(), "the load question");
        var query = window.OwnedWindows.OfType<QueryLoadPanelCfgWindow>().Single();
        Assert.True(query.FindControl<Button>("keepButton")!.IsVisible);
        query.FindControl<CheckBox>("closeCurrentPanelsCheckBox")!.IsChecked = true;
        Click(query, "keepButton");

        WaitFor(() => vm.PanelViewModels.Count == 1 && vm.PanelViewModels[0] != saved && vm.PanelViewModels[0].ParameterViewModels.Count == 7, "the loaded panel");
        var loaded = vm.PanelViewModels.Single();
        Assert.Equal(saved.Name, loaded.Name);
        Assert.Equal(saved.ParameterNames.OrderBy(n => n), loaded.ParameterNames.OrderBy(n => n));
        Assert.Equal(file, vm.RecentPanelCfgFiles.First());

        vm.DisconnectCommand.Execute().Subscribe();
        WaitFor(() => !vm.IsConnected, "the disconnect");
        window.Close();
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void SetControlID_ToTheCurrentID_IsReportedWithoutAsking()
    {
        var (window, vm) = Connect();
        WaitFor(() => vm.ControlID == "CTRL-01", "the control's ID (polled after the connect)");
        Assert.Equal($"WinPanel - CTRL-01 ({IP})", window.Title);

        vm.SetControlIDCommand.Execute().Subscribe();
        WaitFor(() => window.OwnedWindows.OfType<SetControlIDWindow>().Any(), "the Set Control ID dialog");
        var dialog = window.OwnedWindows.OfType<SetControlIDWindow>().Single();
        Assert.Equal("CTRL-01", dialog.FindControl<TextBox>("controlIDTextBox")!.Text);
        Click(dialog, "setButton");

        WaitFor(() => vm.MessageText.StartsWith("ControlID not changed"), "the report");
        Assert.Equal("ControlID not changed; already set to value specified", vm.MessageText);
        Assert.Equal(Message.Category.Info, vm.MessageCategory);

        vm.DisconnectCommand.Execute().Subscribe();
        WaitFor(() => !vm.IsConnected, "the disconnect");
        window.Close();
        Dispatcher.UIThread.RunJobs();
    }

}
