using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WinPanel.ViewModels;
using WinPanel.Views;
using static WinPanel.Tests.TestApp;

namespace WinPanel.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public void MainWindow_OpensThroughApp_WithMenusIPBoxBrowseTreeAndPanelTab()
    {
        var window = StartMainWindow("127.0.0.1");

        var menu = window.GetVisualDescendants().OfType<Menu>().First();
        Assert.Equal(new object[] { "_File", "_Control", "_Panel", "_Edit", "C_olumns" }, menu.Items.OfType<MenuItem>().Select(m => m.Header));

        var ipBox = window.FindControl<TextBox>("IPAddressTextBox")!;
        Assert.Equal("127.0.0.1", ipBox.Text);
        Assert.True(ipBox.IsEnabled);

        var tree = window.FindControl<TreeView>("TreeView")!;
        var root = Assert.IsType<BrowseTreeNode>(Assert.Single(tree.Items));
        Assert.Equal("Disconnected  (127.0.0.1)", root.ConnectState);

        var tabs = window.FindControl<TabControl>("PanelTabControl")!;
        var panel = Assert.IsType<PanelViewModel>(Assert.Single(tabs.Items));
        Assert.StartsWith("Panel ", panel.Name);
        var grid = Assert.Single(window.GetVisualDescendants().OfType<PanelDataGrid>());
        Assert.Equal(new object[] { "IP", "Control", "Full name", "Category", "Block", "Field", "*", "Value", "Low", "High", "R", "W" },
            grid.Columns.Select(c => c.Header));

        window.Close();
        Dispatcher.UIThread.RunJobs();
        Assert.False(window.IsVisible);
        Assert.True(File.Exists(ApplicationProperties.FileName));
    }

    [AvaloniaFact]
    public void ColumnsMenu_TogglesAPanelColumn_AndDefaultRestoresIt()
    {
        var window = StartMainWindow();
        var vm = (MainWindowViewModel)window.DataContext!;
        var grid = window.GetVisualDescendants().OfType<PanelDataGrid>().Single();
        var block = grid.Columns.Single(c => (string)c.Header == "Block");
        Assert.True(block.IsVisible);

        vm.ToggleColumnVisibilityCommand.Execute(vm.ColumnVisibilityDescriptors.Single(d => d.Contains("Header=\"Block\""))).Subscribe();
        Dispatcher.UIThread.RunJobs();
        Assert.False(block.IsVisible);

        vm.ToggleColumnVisibilityCommand.Execute(vm.ColumnVisibilityDescriptors.Last()).Subscribe();
        Dispatcher.UIThread.RunJobs();
        Assert.True(block.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void Connect_WithInvalidAddress_ReportsErrorAndAsksForNoLogin()
    {
        var window = StartMainWindow();
        var vm = (MainWindowViewModel)window.DataContext!;
        vm.IPAddress = "10.1.2";

        var ipBox = window.FindControl<TextBox>("IPAddressTextBox")!;
        ipBox.Focus();
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        WaitFor(() => window.OwnedWindows.OfType<OkWindow>().Any(), "the error dialog");

        Assert.Equal("'10.1.2' is not a valid IP address", vm.MessageText);
        Assert.Equal(Message.Category.Error, vm.MessageCategory);
        Assert.Empty(window.OwnedWindows.OfType<LoginWindow>());
        Assert.False(vm.IsConnected);
        foreach (var w in window.OwnedWindows.ToList()) w.Close();
        window.Close();
    }
}
