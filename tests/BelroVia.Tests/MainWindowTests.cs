using System.Xml;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ZalvaniaManager;

namespace BelroVia.Tests;

/// <summary>
/// The program keeps its default configuration in a fixed place; the tests put back whatever was
/// there before them.
/// </summary>
public class MainWindowTests : IDisposable
{
    static string DefaultConfigurationFile =>
        SecureShell.Utility.CombinePath(SecureShell.Utility.AppManagerConfigurationFolder, MainWindow.DefaultConfigurationFileName);

    readonly byte[]? _savedConfiguration = File.Exists(DefaultConfigurationFile) ? File.ReadAllBytes(DefaultConfigurationFile) : null;

    public void Dispose()
    {
        if (_savedConfiguration != null) File.WriteAllBytes(DefaultConfigurationFile, _savedConfiguration);
        else File.Delete(DefaultConfigurationFile);
    }

    [AvaloniaFact]
    public void MainWindowOpensWithMenusTabsAndControlsGridAndClosingWritesTheConfiguration()
    {
        File.Delete(DefaultConfigurationFile);
        var window = TestApp.OpenMainWindow();

        Assert.Same(window, MainWindow.Instance);
        var menu = window.FindControl<Menu>("MainMenu")!;
        var headers = menu.Items.OfType<MenuItem>().Select(m => m.Header?.ToString()).ToList();
        Assert.Contains("_File", headers);
        Assert.Contains("_Help", headers);
        var tabs = window.FindControl<TabControl>("Tabs")!;
        Assert.Equal(3, tabs.Items.Count);
        Assert.Equal(0, tabs.SelectedIndex);
        var grid = window.FindControl<DataGrid>("ControlsGrid")!;
        Assert.True(grid.IsEffectivelyVisible);
        Assert.Equal(new[] { "◻", "⬗", "Group", "Name", "Nickname", "IPAddress", "Protocol" },
            grid.Columns.Select(c => SecureShell.Utility.HeaderAsString(c.Header)));

        window.Close();

        var document = new XmlDocument();
        document.Load(DefaultConfigurationFile);
        Assert.NotNull(document.SelectSingleNode("/Configuration/Options/ApplicationListRefreshSeconds"));
    }
}
