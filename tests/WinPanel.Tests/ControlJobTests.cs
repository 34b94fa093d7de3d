using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WinPanel.Models;
using WinPanel.ViewModels;
using WinPanel.Views;
using static WinPanel.Tests.TestApp;

namespace WinPanel.Tests;

/// <summary>
/// The main window's jobs against the stand-in control (stubs/control) not covered by
/// ConnectJobTests: an unknown host key, adding from the tree by mouse, tuning, reset with and
/// without saved values, the GAP pipe service; then the error paths (wrong password, a write the
/// control refuses, a control that stops answering, a login by security level). Values written to the shared control at
/// 127.0.0.1 go to Tuning.Pump.Setpoint (outside the tunable list) and are put back.
/// </summary>
public class ControlJobTests
{
    private const string IP = "127.0.0.1";
    private const string PkiCacheFile = "/home/Obtanix/ProgramData/PkiCache/ApprovedFingerprints.xml";

    [AvaloniaFact]
    public void UnknownHostKey_Rejected_ThenAcceptedAndCached()
    {
        // The approved key is taken out for the test and put back after it, as the other tests
        // rely on it; a machine without a cache file is left without one.
        string? saved = File.Exists(PkiCacheFile) ? File.ReadAllText(PkiCacheFile) : null;
        try
        {
            File.WriteAllText(PkiCacheFile, "<ApprovedFingerprints />");
            var window = StartMainWindow(IP);
            var vm = (MainWindowViewModel)window.DataContext!;

            var pki = LogIn(window, "control", expectPkiWindow: true)!;
            Assert.Contains("is not yet approved", pki.FindControl<TextBox>("messageTextBox")!.Text);
            Click(pki, "rejectButton");
            Dispatcher.UIThread.RunJobs();
            Assert.DoesNotContain("127.0.0.1", File.ReadAllText(PkiCacheFile));

            pki = LogIn(window, "control", expectPkiWindow: true)!;
            pki.FindControl<CheckBox>("trustCheckBox")!.IsChecked = true;
            pki.FindControl<CheckBox>("cacheCheckBox")!.IsChecked = true;
            Click(pki, "acceptButton");
            WaitFor(() => vm.IsConnected, "the connection over SSH");
            Assert.Contains("ip=\"127.0.0.1\"", File.ReadAllText(PkiCacheFile));
            Close(window, vm);
        }
        finally
        {
            if (saved is null) File.Delete(PkiCacheFile);
            else File.WriteAllText(PkiCacheFile, saved);
        }
    }

    [AvaloniaFact]
    public void DragBranchFromTree_AndDoubleClickLeaf_AddToThePanel()
    {
        var (window, vm) = Connect();
        var tree = window.FindControl<TreeView>("TreeView")!;
        var tuning = vm.BrowseTree.Single().FindChildNode("Tuning")!;
        Expand(tree, tuning);
        Expand(tree, tuning.FindChildNode("Pump")!);
        var panel = vm.SelectedPanelViewModel!;
        var grid = PanelDataGrid.Instance!;
        var dropAt = grid.TranslatePoint(new Point(grid.Bounds.Width / 2, grid.Bounds.Height / 2), window)!.Value;

        // Press on "Curve", move onto the panel grid, release: both arrays are added.
        var curve = TextOf(tree, tuning.FindChildNode("Curve")!);
        window.MouseDown(curve, MouseButton.Left);
        window.MouseMove(dropAt);
        window.MouseUp(dropAt, MouseButton.Left);
        WaitFor(() => panel.ParameterViewModels.Count == 2, "the dragged branch");
        Assert.Equal(new[] { "Tuning.Curve.Points", "Tuning.Curve.Samples" }, panel.ParameterViewModels.Select(p => p.FullName).Order());
        WaitFor(() => panel.ParameterViewModels.All(p => p.Value.StartsWith('[')), "the polled arrays");

        // A double-click on a leaf adds that leaf.
        var setpoint = TextOf(tree, tuning.FindChildNode("Pump")!.FindChildNode("Setpoint")!);
        window.MouseDown(setpoint, MouseButton.Left);
        window.MouseUp(setpoint, MouseButton.Left);
        window.MouseDown(setpoint, MouseButton.Left);
        window.MouseUp(setpoint, MouseButton.Left);
        WaitFor(() => panel.ParameterViewModels.Any(p => p.FullName == "Tuning.Pump.Setpoint"), "the double-clicked leaf");
        Assert.Equal(3, panel.ParameterViewModels.Count);
        Close(window, vm);
    }

    [AvaloniaFact]
    public void TuneValue_Write_SlowAndFastSpin_OutOfRangeIsRefused()
    {
        var (window, vm) = Connect();
        var setpoint = AddSetpoint(vm);
        try
        {
            Write(setpoint, "30");
            setpoint.SpinValue(SpinDirection.Increase);
            WaitFor(() => setpoint.Value != "30", "the slow spin");
            float slow = float.Parse(setpoint.Value, System.Globalization.CultureInfo.InvariantCulture) - 30;
            string afterSlow = setpoint.Value;
            setpoint.SpinValue(SpinDirection.Increase, true);
            WaitFor(() => setpoint.Value != afterSlow, "the fast spin");
            float fast = float.Parse(setpoint.Value, System.Globalization.CultureInfo.InvariantCulture) - float.Parse(afterSlow, System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(slow, 0.01f, 1f);
            Assert.True(fast > 5 * slow, $"fast step {fast}, slow step {slow}");

            // Above the SID's maximum: refused before anything is sent, with a dialog.
            setpoint.EditValue = "150";
            setpoint.WriteEditValue();
            WaitFor(() => window.OwnedWindows.OfType<OkWindow>().Any(), "the refusal");
            var ok = window.OwnedWindows.OfType<OkWindow>().Single();
            Assert.Equal("Value out of range (> 100)", ok.FindControl<Label>("messageLabel")!.Content);
            ok.Close();
            Assert.NotEqual("150", setpoint.Value);
        }
        finally
        {
            Write(setpoint, "20");
        }
        Close(window, vm);
    }

    [AvaloniaFact]
    public void ResetControl_DropsUnsavedValues_KeepsSavedOnes()
    {
        var (window, vm) = Connect();
        var setpoint = AddSetpoint(vm);
        try
        {
            Write(setpoint, "25");
            Reset(window, vm, saveValues: false);
            WaitFor(() => setpoint.Value == "20", "the value the control had saved");

            Write(setpoint, "25");
            Reset(window, vm, saveValues: true);
            WaitFor(() => setpoint.Value == "25", "the saved value after the reset");
        }
        finally
        {
            // Put back the starting value, saved.
            Write(setpoint, "20");
            vm.ResetControlCommand.Execute().Subscribe();
            WaitFor(() => window.OwnedWindows.OfType<ResetControlWindow>().Any(), "the reset dialog");
            var dialog = window.OwnedWindows.OfType<ResetControlWindow>().Single();
            Click(dialog, "saveValuesButton");
            WaitFor(() => vm.MessageText == "Save to non-volatile memory issued", "the save");
            Click(dialog, "cancelButton");
        }
        Close(window, vm);
    }

    [AvaloniaFact]
    public void GapPipe_ConnectToIP_AddItemToPanel_ReceiveTunables()
    {
        var window = StartMainWindow(IP);
        var vm = (MainWindowViewModel)window.DataContext!;
        // The program has one main view model, whose session the pipe service serves; this test
        // process makes one per test, so the service is pointed at this one's session.
        var session = typeof(MainWindowViewModel).GetField("_session", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(vm);
        typeof(GAPNamedPipeService).GetField("_session", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, session);
        string fingerprint = Connection.CheckFingerprint(IP, "WinPanel.Tests", out _, out _);

        using (var pipe = new NamedPipeClientStream(".", $"WinPanel::{Environment.ProcessId}", PipeDirection.InOut))
        {
            pipe.Connect(5000);
            var writer = new BinaryWriter(pipe);
            var reader = new BinaryReader(pipe);
            writer.Write("Request:ServerRevision");
            Assert.Equal("1", reader.ReadString());
            writer.Write("Request:ConnectToIP");
            writer.Write(IP); writer.Write("obtanix"); writer.Write("control"); writer.Write(fingerprint);
            WaitFor(() => vm.IsConnected && vm.BrowseTree.Single().ChildNodes.Count > 0, "the connection asked for");
            writer.Write("Request:IsConnectedToIP");
            writer.Write(IP);
            Assert.Equal("True", reader.ReadString());

            writer.Write("Request:AddItemToPanel");
            writer.Write("server"); writer.Write("Tuning.Pump.Level"); writer.Write("Level"); writer.Write("Panel 1");
            WaitFor(() => vm.SelectedPanelViewModel!.ParameterViewModels.Any(p => p.FullName == "Tuning.Pump.Level" && p.Value == "200"), "the item added to the panel");

            writer.Write("Request:ReceiveTunables");
            writer.Write("ignored.tc");
            WaitFor(() => window.OwnedWindows.OfType<RetrieveTunablesReportWindow>().Any(), "the retrieval report");
        }
        Click(window.OwnedWindows.OfType<RetrieveTunablesReportWindow>().Single(), "cancelButton");

        // A second client is served after the first has gone (once the server has made its next
        // pipe).
        Thread.Sleep(500);
        using (var pipe = new NamedPipeClientStream(".", $"WinPanel::{Environment.ProcessId}", PipeDirection.InOut))
        {
            pipe.Connect(5000);
            new BinaryWriter(pipe).Write("Request:ServerRevision");
            var reply = Task.Run(() => new BinaryReader(pipe).ReadString());
            Assert.True(reply.Wait(5000), "the second client was not served");
            Assert.Equal("1", reply.Result);
        }
        Close(window, vm);
    }

    [AvaloniaFact]
    public void WrongPassword_OverSsh_AbortsTheConnection()
    {
        var window = StartMainWindow(IP);
        var vm = (MainWindowViewModel)window.DataContext!;
        Assert.Null(LogIn(window, "wrong", expectPkiWindow: false));
        WaitFor(() => vm.BrowseTree.Single().ConnectState == $"Failed ({IP})", "the failure");
        Assert.Equal("Connection aborted: Invalid credentials", vm.MessageText);
        Assert.Equal(Message.Category.Error, vm.MessageCategory);
        Assert.True(vm.IsDisconnected);
        window.Close();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// A control reached over plain TCP (no SSH on its address): the test's own instance of the
    /// stand-in WinPanel service on 127.0.0.2, so it can be paused without disturbing others.
    /// </summary>
    [AvaloniaFact]
    public void OverTcp_WrongPasswordGivesLevel0_WriteRefused_StalledControlReconnects()
    {
        const string ip = "127.0.0.2";
        using var control = OwnControl.Start(ip);
        var window = StartMainWindow(ip);
        var vm = (MainWindowViewModel)window.DataContext!;
        Assert.Null(LogIn(window, "wrong", expectPkiWindow: false));
        WaitFor(() => vm.IsConnected && vm.BrowseTree.Single().ChildNodes.Count > 0, "the connection");
        var root = vm.BrowseTree.Single();
        var states = new List<string?>();
        root.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(BrowseTreeNode.ConnectState)) states.Add(root.ConnectState); };

        // The login is refused: connected at access level 0, where the control refuses writes.
        vm.SelectedBrowseTreeNode = root.FindChildNode("CurrentAccessLevel");
        vm.AddParametersCommand.Execute().Subscribe();
        var setpoint = AddSetpoint(vm);
        var level = vm.SelectedPanelViewModel!.ParameterViewModels.Single(p => p.FullName == "CurrentAccessLevel");
        Assert.Equal("0", level.Value);
        setpoint.EditValue = "30";
        setpoint.WriteEditValue();
        WaitFor(() => vm.MessageText.StartsWith("Write failed"), "the control's refusal");
        Assert.Equal("Write failed: Access Denied", vm.MessageText);
        Assert.Equal(Message.Category.Error, vm.MessageCategory);

        // The control stops answering: the requests time out after 5 s and the session
        // reconnects once it answers again.
        control.Signal("STOP");
        WaitFor(() => states.Contains("Reconnecting to " + ip), "the timeout", 20000);
        WaitFor(() => setpoint.Value == "<Unknown>", "the rows to show the lost connection");
        control.Signal("CONT");
        WaitFor(() => vm.IsConnected && setpoint.Value == "20", "the reconnect", 30000);
        Close(window, vm);
    }

    /// <summary>
    /// A control whose firmware lacks the Login request (the test's own stand-in on 127.0.0.4,
    /// started with --no-login): the user name is taken as the security level, the password as
    /// that level's.
    /// </summary>
    [AvaloniaFact]
    public void WithoutLoginRequest_UserNameIsTheSecurityLevel()
    {
        const string ip = "127.0.0.4";
        using var control = OwnControl.Start(ip, "--no-login", "--level", "2:configure");
        var window = StartMainWindow(ip);
        var vm = (MainWindowViewModel)window.DataContext!;
        var messages = new List<string>();
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.MessageText)) messages.Add(vm.MessageText); };
        Assert.Null(LogIn(window, "wrong", expectPkiWindow: false, user: "2"));
        WaitFor(() => vm.IsConnected && messages.Contains("Set Security Level failed (Access Denied) Access level set to 0"), "the refused level");
        Close(window, vm);

        window = StartMainWindow(ip);
        vm = (MainWindowViewModel)window.DataContext!;
        Assert.Null(LogIn(window, "configure", expectPkiWindow: false, user: "2"));
        WaitFor(() => vm.IsConnected && vm.BrowseTree.Single().ChildNodes.Count > 0, "the connection");
        var root = vm.BrowseTree.Single();
        vm.SelectedBrowseTreeNode = root.FindChildNode("CurrentAccessLevel");
        vm.AddParametersCommand.Execute().Subscribe();
        vm.SelectedBrowseTreeNode = root.FindChildNode("Managers")!.FindChildNode("Logic")!.FindChildNode("Main");
        vm.AddParametersCommand.Execute().Subscribe();
        var rows = vm.SelectedPanelViewModel!.ParameterViewModels;
        WaitFor(() => rows.Count == 2 && rows.All(p => p.Value is not ("" or "<Unknown>")), "the polled rows");
        Assert.Equal("2", rows.Single(p => p.FullName == "CurrentAccessLevel").Value);
        var manager = rows.Single(p => p.FullName == "Managers.Logic.Main");
        Assert.Equal("2", manager.WriteAccessLevel);
        Write(manager, "[14,13,12,11,10,9,8,7,6,5,4,3,2,1]");
        Close(window, vm);
    }

    // ---- helpers ----

    /// <summary>The stand-in WinPanel service started for one test, on an address of its own.</summary>
    private sealed class OwnControl : IDisposable
    {
        private readonly Process _process;
        private OwnControl(Process process) => _process = process;

        public static OwnControl Start(string ip, params string[] options)
        {
            var start = new ProcessStartInfo("python3")
            {
                ArgumentList = { Path.Combine(RepositoryRoot(), "stubs/control/winpanel_service.py"), "--host", ip, "--account", "obtanix:control:3" },
                RedirectStandardError = true,
            };
            foreach (var option in options) start.ArgumentList.Add(option);
            var process = Process.Start(start)!;
            // It reports on stderr once it listens.
            Assert.Contains("WinPanel service stand-in", process.StandardError.ReadLine());
            return new OwnControl(process);
        }

        private static string RepositoryRoot([CallerFilePath] string thisFile = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile)!, "../.."));

        public void Signal(string signal) => Process.Start("kill", $"-{signal} {_process.Id}")!.WaitForExit();

        public void Dispose()
        {
            Signal("CONT");
            _process.Kill();
            _process.WaitForExit();
        }
    }

    private static PanelParameterViewModel AddSetpoint(MainWindowViewModel vm)
    {
        vm.SelectedBrowseTreeNode = vm.BrowseTree.Single().FindChildNode("Tuning")!.FindChildNode("Pump")!.FindChildNode("Setpoint");
        vm.AddParametersCommand.Execute().Subscribe();
        var panel = vm.SelectedPanelViewModel!;
        WaitFor(() => panel.ParameterViewModels.Any(p => p.FullName == "Tuning.Pump.Setpoint" && p.Value == "20")
            && panel.ParameterViewModels.All(p => p.Value != "<Unknown>"), "the polled setpoint");
        return panel.ParameterViewModels.Single(p => p.FullName == "Tuning.Pump.Setpoint");
    }

    private static void Write(PanelParameterViewModel parameter, string value)
    {
        parameter.EditValue = value;
        parameter.WriteEditValue();
        WaitFor(() => parameter.Value == value, $"the value {value}");
    }

    private static void Reset(MainWindow window, MainWindowViewModel vm, bool saveValues)
    {
        var states = new List<string?>();
        var root = vm.BrowseTree.Single();
        root.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(BrowseTreeNode.ConnectState)) states.Add(root.ConnectState); };
        vm.ResetControlCommand.Execute().Subscribe();
        WaitFor(() => window.OwnedWindows.OfType<ResetControlWindow>().Any(), "the reset dialog");
        var dialog = window.OwnedWindows.OfType<ResetControlWindow>().Single();
        if (saveValues)
        {
            Click(dialog, "saveValuesButton");
            WaitFor(() => vm.MessageText == "Save to non-volatile memory issued", "the save");
        }
        dialog.FindControl<CheckBox>("confirmationCheckBox")!.IsChecked = true;
        Click(dialog, "resetButton");
        WaitFor(() => states.Contains("Reconnecting to " + IP) && vm.IsConnected, "the reconnect after the reset");
    }

    private static void Expand(TreeView tree, BrowseTreeNode node)
    {
        Dispatcher.UIThread.RunJobs();
        tree.GetVisualDescendants().OfType<TreeViewItem>().Single(i => i.DataContext == node).IsExpanded = true;
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The middle of the node's text in the tree, in window coordinates.</summary>
    private static Point TextOf(TreeView tree, BrowseTreeNode node)
    {
        Dispatcher.UIThread.RunJobs();
        var item = tree.GetVisualDescendants().OfType<TreeViewItem>().Single(i => i.DataContext == node);
        var text = item.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == node.Name);
        return text.TranslatePoint(new Point(text.Bounds.Width / 2, text.Bounds.Height / 2), tree.GetVisualRoot() as Visual)!.Value;
    }

    private static void Close(MainWindow window, MainWindowViewModel vm)
    {
        vm.DisconnectCommand.Execute().Subscribe();
        WaitFor(() => !vm.IsConnected, "the disconnect");
        window.Close();
        Dispatcher.UIThread.RunJobs();
    }

}
