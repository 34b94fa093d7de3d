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

    [AvaloniaFact]
    public void SavedControlsAndOptionsComeBackValidatedOnTheNextStart()
    {
        File.Delete(DefaultConfigurationFile);
        var window = TestApp.OpenMainWindow();
        bool added = false;
        window.AddControlToList(true, "Line 1", "A", "Press", "Left press", "127.0.0.1", "Linux SSH", ref added);
        window.FindControl<MenuItem>("DarkThemeMenuItem")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        window.Close();

        long logLength = new FileInfo(SecureShell.Utility.ApplicationLogPath).Length;
        window = TestApp.OpenMainWindow();
        try
        {
            var row = Assert.Single(window.ControlList);
            Assert.Equal(("Line 1", "A", "Press", "Left press", "127.0.0.1"), (row.Group, row.GroupPosition, row.Name, row.Nickname, row.IPAddress));
            Assert.True(MainWindow.Dark);
            // The file the program wrote passes its schema: no violation was logged while loading.
            using var log = new FileStream(SecureShell.Utility.ApplicationLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            log.Seek(logLength, SeekOrigin.Begin);
            var logged = new StreamReader(log).ReadToEnd();
            Assert.Contains("Loaded 1 control entries", logged);
            Assert.DoesNotContain("schema", logged);
        }
        finally
        {
            MainWindow.Dark = false;
            window.Close();
        }
    }
}
