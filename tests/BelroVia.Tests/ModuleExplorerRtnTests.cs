using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using BelroVia.Views;
using SecureShell;
using ZalvaniaManager;
using static BelroVia.Tests.Drive;

namespace BelroVia.Tests;

/// <summary>
/// The module explorer (chassis, description with tables and temperature histogram, description
/// file, module updates and their order) and the RTN connection (CPU definitions of [50], the
/// per-CPU menus, closing), through the main window's and the explorer's own handlers and
/// ControlInterface, against the stand-in control's AMService (stubs/control/amservice.py): a
/// control of the test's own on 127.0.66.15:667 reached as a TCP/FTP control, and for the RTN
/// CPUs behind their NAT ports the stand-in control itself (stubs/control/start.sh: 127.0.0.1,
/// RTN-1L and RTN-1R at 127.0.0.1:4601/4701 and 4602/4702).
/// </summary>
public class ModuleExplorerRtnTests
{
    const string ControlIP = "127.0.66.15";

    sealed class OwnControl : StandInAMService
    {
        public OwnControl(params string[] extra)
            : base(ControlIP, "ModuleControl", new[] { "--account", "admin:Admin#015:15" }.Concat(extra).ToArray())
        {
        }

        /// <summary>
        /// Index of the first (or last) request the control answered that starts with the text.
        /// </summary>
        public int Answered(string request, bool last = false)
        {
            lock (Log) return last ? Log.FindLastIndex(l => l.Contains($" {request}")) : Log.FindIndex(l => l.Contains($" {request}"));
        }
    }

    static (MainWindow, ControlInterface) Connect(string ip, CS_CONNECT_TYPE type, string account, string password)
        => Drive.Connect(ip, type, "Linux SSH", account, password);

    static List<ModuleExplorer> OpenExplorers(MainWindow window, int count)
    {
        window.ManageModulesCommand(window, new RoutedEventArgs());
        Assert.True(ControlInterfaceTests.WaitFor(() => window.OwnedWindows.OfType<ModuleExplorer>().Count() == count, 30), "no module explorer");
        return window.OwnedWindows.OfType<ModuleExplorer>().OrderBy(e => e.Chassis).ToList();
    }

    static string Slot(ModuleExplorer explorer, int slot) => explorer.FindControl<Label>($"Module{slot + 1}Label")!.Content as string ?? "";

    [AvaloniaFact]
    public void ADescriptionCellWithTwoBackslashesIsShown()
    {
        var table = new ModuleExplorer.DescriptionTable("|2");
        table.AddLine(@"Channel|\\ok");
        var cell = table.TableGrid.Children.OfType<TextBlock>().First(t => Grid.GetColumn(t) == 1);
        Assert.Contains("ok", string.Concat(cell.Inlines!.OfType<Avalonia.Controls.Documents.Run>().Select(r => r.Text)));
    }

    [AvaloniaFact]
    public void TheModuleExplorerShowsEachChassisAndWritesAModulesDetailsToAFile()
    {
        using var control = new OwnControl();
        var (window, ci) = Connect(ControlIP, CS_CONNECT_TYPE.TCP_FTP, "admin", "Admin#015");
        try
        {
            // One window a chassis, with the slots and update states the control reports.
            var explorers = OpenExplorers(window, 2);
            Assert.Equal([0, 1], explorers.Select(e => e.Chassis));
            Assert.StartsWith("XT-CPU-LX", Slot(explorers[0], 1));
            Assert.Equal("XT-DO-16" + ModuleExplorer.UPDATE_SUFFIX.AVAILABLE, Slot(explorers[0], 3));
            Assert.Equal("XT-AI-8" + ModuleExplorer.UPDATE_SUFFIX.REQUIRED, Slot(explorers[1], 2));
            Assert.True(explorers[1].FindControl<TabItem>("Chassis2Tab")!.IsVisible);

            // Updates are available: the main window's module explorer button flashes.
            var button = window.FindControl<Button>("ModuleExplorerButton")!;
            Assert.Equal("Module updates are available", ToolTip.GetTip(button));
            bool green() => (button.Background as ISolidColorBrush)?.Color == Color.FromRgb(0x00, 0x87, 0x52);
            Assert.True(ControlInterfaceTests.WaitFor(green, 5));
            Assert.True(ControlInterfaceTests.WaitFor(() => !green(), 5));

            // A closed chassis window opens again from its tab.
            explorers[1].Close();
            explorers[0].FindControl<TabControl>("Tabs")!.SelectedIndex = 1;
            Assert.True(ControlInterfaceTests.WaitFor(() => window.OwnedWindows.OfType<ModuleExplorer>().Any(e => e.Chassis == 1 && e != explorers[1]), 10));
            Assert.Equal(0, explorers[0].FindControl<TabControl>("Tabs")!.SelectedIndex);

            // The details of a module: its tables and the temperature histogram drawn by ScottPlot.
            var explorer = explorers[0];
            explorer.OnShowModuleDetails(explorer.FindControl<Label>("Module4Label")!, new RoutedEventArgs());
            var plots = explorer.FindControl<StackPanel>("PlotPanel")!;
            Assert.True(ControlInterfaceTests.WaitFor(() => plots.Children.OfType<ScottPlot.Avalonia.AvaPlot>().Any(), 15), "no histogram");
            Assert.Equal(3, explorer.FindControl<StackPanel>("DescriptionStackPanel")!.Children.OfType<Grid>().Count());
            Assert.True(File.Exists(ModuleExplorer.PlotImageFilePath));

            // Written to the control's system log folder as <slot>--<module>_details.txt.
            string file = Path.Combine(ci.SystemLogsFolderForControl, "A3--XT-DO-16_details.txt");
            if (File.Exists(file)) File.Delete(file);
            explorer.OnWriteModuleInformationToFile(explorer, new RoutedEventArgs());
            Assert.Contains(file, Answer(explorer));
            string text = File.ReadAllText(file);
            Assert.StartsWith("XT-DO-16:", text);
            Assert.Matches(@"Temperature \(30, 40\)C\s+2650", text);

            // The same text goes to the clipboard.
            explorer.OnCopyModuleInformation(explorer, new RoutedEventArgs());
            string? copied = null;
            Assert.True(ControlInterfaceTests.WaitFor(() =>
            {
                var read = explorer.Clipboard!.TryGetTextAsync();
                ControlInterfaceTests.WaitFor(() => read.IsCompleted, 2);
                copied = read.Result;
                return copied == text;
            }, 5), copied);
        }
        finally
        {
            Close(window, ci);
        }
    }

    [AvaloniaFact]
    public void AVxWorksControlShowsItsIoModulesAfterThePowerSupplyAndCpuSlots()
    {
        using var control = new OwnControl("--protocol", "VxWorks FTP/TCP");
        var (window, ci) = Connect(ControlIP, CS_CONNECT_TYPE.TCP_FTP, "admin", "Admin#015");
        try
        {
            // I/O module n ([42], [49] from 0) is slot n + 2 of the VME chassis.
            var explorer = OpenExplorers(window, 1)[0];
            Assert.Equal(["", "", "Smart I/O 16 DI", "Smart I/O 16 DO", "Analog I/O 8 AI"], Enumerable.Range(0, 5).Select(slot => Slot(explorer, slot)));
            explorer.OnShowModuleDescription(explorer.FindControl<Label>("Module4Label")!, new RoutedEventArgs());
            var description = explorer.FindControl<StackPanel>("DescriptionStackPanel")!;
            Assert.True(ControlInterfaceTests.WaitFor(() => description.Children.OfType<TextBlock>().Any(t => (t.Text ?? "").StartsWith("Smart I/O 16 DO")), 15));
        }
        finally
        {
            Close(window, ci);
        }
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public void UpdateAllUpdatesTheIoModulesOfEveryChassisBeforeTheRtnCpu(bool concurrent)
    {
        using var control = new OwnControl();
        var (window, ci) = Connect(ControlIP, CS_CONNECT_TYPE.TCP_FTP, "admin", "Admin#015");
        bool concurrentBefore = MainWindow.ConcurrentModuleUpdates;
        MainWindow.ConcurrentModuleUpdates = concurrent;
        try
        {
            var explorers = OpenExplorers(window, 2);
            explorers[0].OnUpdateAllModules(explorers[0], new RoutedEventArgs());
            // While the I/O modules update, the RTN CPU waits (IoModuleUpdatingChecker).
            Assert.True(ControlInterfaceTests.WaitFor(() => explorers.Any(e => e.ExplorerUpdatingIOModules()), 5));
            Assert.True(ControlInterfaceTests.WaitFor(() => Messages(window).Contains("Chassis2 of \"ModuleControl\": 2 module update(s) completed, 0 failed."), 40),
                Messages(window));
            Assert.Contains("Chassis1 of \"ModuleControl\": 1 module update(s) completed, 0 failed.", Messages(window));

            int rtnCpuRequest = control.Answered("1116['1', '1']");
            Assert.True(control.Answered("1116['0', '3']") >= 0 && control.Answered("1116['1', '2']") >= 0 && rtnCpuRequest >= 0);
            Assert.True(control.Answered("1117['1', '2']", last: true) < rtnCpuRequest);
            Assert.True(control.Answered("1117['0', '3']", last: true) < rtnCpuRequest);
            Assert.False(ModuleExplorer.IsUpdatingModules);
            Assert.Equal("XT-D16 RTN remote CPU" + ModuleExplorer.UPDATE_SUFFIX.SUCCEEDED, Slot(explorers[1], 1));
        }
        finally
        {
            MainWindow.ConcurrentModuleUpdates = concurrentBefore;
            Close(window, ci);
        }
    }

    [AvaloniaFact]
    public void RtnDefinitionsGiveEachCpuItsChassisAndSide()
    {
        // A TCP control (VxWorks) reaches its CPUs without the NAT ports: each is this control again,
        // logged in with the RTN account.
        string rtnAccount = $"{ControlInterface.RTN_ACCOUNT}:{ControlInterface.RTN_PASSWORD}:1";
        string[] vxWorks = ["--protocol", "VxWorks FTP/TCP", "--account", rtnAccount];
        MainWindow window;
        ControlInterface ci;
        using (new OwnControl([.. vxWorks, "--rtn", "1:0:1", "--rtn", "2:1:2", "--rtn", "3:2:3"]))
        {
            (window, ci) = Connect(ControlIP, CS_CONNECT_TYPE.TCP_FTP, "admin", "Admin#015");
            try
            {
                window.ToggleRtnConnection(window, new RoutedEventArgs());
                Assert.True(ControlInterfaceTests.WaitFor(() => window.RtnControlInterfaces.Count == 3 && window.RtnControlInterfaces.All(r => r.SessionFullyEstablished), 30), Messages(window));
                Assert.Equal(["1L", "2R", "3Undefined"], window.RtnControlInterfaces.OrderBy(r => r.ChassisNumber).Select(r => $"{r.ChassisNumber}{r.RTNCpuPosition}"));
                Assert.All(window.RtnControlInterfaces, r => Assert.Equal(ControlInterface.RTN_ACCOUNT, r.AccountName));
                Assert.Contains("Connected to remote CPUs", Answer(window));
            }
            finally
            {
                Close(window, ci);
            }
        }

        using var wrong = new OwnControl([.. vxWorks, "--rtn", "1:0:1:7"]);
        (window, ci) = Connect(ControlIP, CS_CONNECT_TYPE.TCP_FTP, "admin", "Admin#015");
        try
        {
            // Four pieces for one CPU: the count and the data disagree, nothing is connected.
            window.ToggleRtnConnection(window, new RoutedEventArgs());
            Assert.True(ControlInterfaceTests.WaitFor(() => Messages(window).Contains("No RTN CPUs reported by \"ModuleControl\""), 15), Messages(window));
            Assert.Contains("Unexpected CPU definition count", Messages(window));
            Assert.Empty(window.RtnControlInterfaces);
        }
        finally
        {
            Close(window, ci);
        }
    }

    [AvaloniaFact]
    public void TheRtnConnectionReachesEachCpuThroughItsNatPortsAndCloses()
    {
        var (window, ci) = Connect("127.0.0.1", CS_CONNECT_TYPE.SSH_SFTP, "obtanix", "control");
        try
        {
            window.ToggleRtnConnection(window, new RoutedEventArgs());
            Assert.True(ControlInterfaceTests.WaitFor(() => window.RtnControlInterfaces.Count == 2 && window.RtnControlInterfaces.All(r => r.SessionFullyEstablished), 40),
                Messages(window));
            Assert.Contains("Connected to remote CPUs", Answer(window));
            var left = window.RtnControlInterfaces.Single(r => r.RTNCpuPosition == ControlInterface.RTN_CPU_POS.L);
            Assert.Equal("RTN-1L", left.ControlName);
            Assert.Equal("RTNAdmin", left.AccountName);
            Assert.True(left.IsSyscon);
            Assert.True(window.RtnControlInterfaces.Single(r => r.RTNCpuPosition == ControlInterface.RTN_CPU_POS.R).IsBackup);

            // The CPU's menu reaches that CPU: its information file names it.
            var rtnMenu = window.FindControl<MenuItem>("RtnMenu")!;
            var cpuMenu = rtnMenu.Items.OfType<MenuItem>().Single(m => (m.Header as string ?? "").Contains("\"RTN-1L\""));
            Assert.Equal(12, cpuMenu.Items.Count);
            string info = Path.Combine(left.SystemLogsFolderForControl, "RTN-1L_Info.txt");
            if (File.Exists(info)) File.Delete(info);
            cpuMenu.Items.OfType<MenuItem>().First().RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            Assert.True(ControlInterfaceTests.WaitFor(() => File.Exists(info) && File.ReadAllText(info).Contains("Control: RTN-1L"), 20), "no information from RTN-1L");

            // Closing removes the CPUs and their menus.
            window.ToggleRtnConnection(window, new RoutedEventArgs());
            Assert.Empty(window.RtnControlInterfaces);
            Assert.Equal(2, rtnMenu.Items.Count);
            Assert.False(left.Connected);
        }
        finally
        {
            Close(window, ci);
        }
    }
}
