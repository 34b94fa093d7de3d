using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using SecureShell;
using ZalvaniaManager;

namespace BelroVia.Tests;

/// <summary>
/// The main window's own jobs, which need no control: configuration files, the controls list,
/// the options and the help. The default configuration file and the program's settings are shared
/// with the other tests and the machine, so each test puts them back.
/// </summary>
public class MainWindowOwnJobTests : IDisposable
{
    static string DefaultConfigurationFile => Utility.CombinePath(Utility.AppManagerConfigurationFolder, MainWindow.DefaultConfigurationFileName);

    readonly byte[]? _savedConfiguration = File.Exists(DefaultConfigurationFile) ? File.ReadAllBytes(DefaultConfigurationFile) : null;
    readonly byte[]? _savedBackup = File.Exists(DefaultConfigurationFile + ".bak") ? File.ReadAllBytes(DefaultConfigurationFile + ".bak") : null;
    readonly string _folder = Directory.CreateTempSubdirectory("BelroVia.Tests.").FullName;

    public MainWindowOwnJobTests() => ResetSettings();

    public void Dispose()
    {
        if (_savedConfiguration != null) File.WriteAllBytes(DefaultConfigurationFile, _savedConfiguration);
        else File.Delete(DefaultConfigurationFile);
        if (_savedBackup != null) File.WriteAllBytes(DefaultConfigurationFile + ".bak", _savedBackup);
        else File.Delete(DefaultConfigurationFile + ".bak");
        Directory.Delete(_folder, true);
        ResetSettings();
    }

    /// <summary>
    /// The program's start values.
    /// </summary>
    static void ResetSettings()
    {
        MainWindow.Dark = MainWindow.LocalizeTimestamps = MainWindow.VerboseMessages = false;
        MainWindow.CacheLoginCredentials = true;
        MainWindow.ConcurrentModuleUpdates = MainWindow.ConcurrentRtnUpdates = false;
        (MainWindow.ApplistRefreshSeconds, MainWindow.RegisterProgFileSeconds) = (5, 10);
        (MainWindow.DefaultSessionTimeoutMinutes, MainWindow.AdministratorSessionTimeoutMinutes) = (15, 2);
        MainWindow.HelpFileViewerPath = "";
        MainWindow.CachedIPs!.Clear();
    }

    static string Configuration(params (string name, string ip)[] controls) =>
        "<?xml version=\"1.0\" encoding=\"utf-8\"?><Configuration><ControlList>" +
        string.Concat(controls.Select(c => $"<Control Group=\"\" GroupPosition=\"\" Name=\"{c.name}\" Nickname=\"\" IPAddress=\"{c.ip}\" Protocol=\"\" />")) +
        "</ControlList></Configuration>";

    static void Click(MenuItem item) => item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    static MenuItem Item(MainWindow window, string header) =>
        window.GetLogicalDescendants().OfType<MenuItem>().First(m => m.Header as string == header);

    static List<string> Names(MainWindow window) => window.ControlList.Select(r => r.Name).ToList();

    [AvaloniaFact]
    public void OpenedConfigurationReplacesOrAugmentsTheListAndAFileBreakingTheSchemaIsLoadedWithItsViolationShown()
    {
        File.Delete(DefaultConfigurationFile);
        string first = Path.Combine(_folder, "first.cfg"), second = Path.Combine(_folder, "second.cfg"), broken = Path.Combine(_folder, "broken.cfg");
        File.WriteAllText(first, Configuration(("Press", "127.0.0.11"), ("Oven", "127.0.0.12")));
        File.WriteAllText(second, Configuration(("Oven 2", "127.0.0.12"), ("Lab", "127.0.0.13")));
        File.WriteAllText(broken, Configuration(("Dryer", "127.0.0.14")).Replace("</ControlList>", "</ControlList><Extra />"));
        var window = TestApp.OpenMainWindow();
        var messages = window.FindControl<TextBox>("ControlTabMessages")!;
        void Open(string menuItem, string file)
        {
            Picker.Answers.Enqueue(file);
            Click(window.FindControl<MenuItem>(menuItem)!);
        }
        try
        {
            Open("OpenConfigurationMenuItemReplace", first);
            Open("OpenConfigurationMenuItemAugment", second);
            Assert.Equal(new[] { "Press", "Oven 2", "Lab" }, Names(window));
            Assert.Contains("Loaded 1 control entries from second.cfg; Updated 1 entries.", messages.Text);

            // Saved and opened again in place of the list: the same three controls.
            string saved = Path.Combine(_folder, "saved.cfg");
            Picker.Answers.Enqueue(saved);
            Click(window.FindControl<MenuItem>("SaveConfigurationMenuItem")!);
            Open("OpenConfigurationMenuItemReplace", first);
            Assert.Equal(new[] { "Press", "Oven" }, Names(window));
            Open("OpenConfigurationMenuItemReplace", saved);
            Assert.Equal(new[] { "Press", "Oven 2", "Lab" }, Names(window));

            // A file that breaks the schema is loaded past the violation, which stays in view.
            Open("OpenConfigurationMenuItemReplace", broken);
            Assert.Equal(new[] { "Dryer" }, Names(window));
            Assert.Contains("Configuration file schema Error: The element 'Configuration' has invalid child element 'Extra'",
                window.FindControl<TextBox>("ApplicationTabMessages")!.Text);
        }
        finally
        {
            Picker.Answers.Clear();
            window.Close();
        }
    }

    [AvaloniaFact]
    public void ControlsListTakesCachedIPsMovesRowsWithCtrlArrowsAndMenuAndRemovesThemWithDel()
    {
        File.WriteAllText(DefaultConfigurationFile, Configuration(("Press", "127.0.0.11"), ("Oven", "127.0.0.12"), ("Lab", "127.0.0.13")));
        var window = TestApp.OpenMainWindow();
        try
        {
            // The cached list offers the addresses of the loaded controls; a choice fills the box.
            window.FindControl<Button>("IPAddressListButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.True(window.FindControl<ListBox>("IPAddressListBox")!.IsVisible);
            Assert.Equal(new[] { "127.0.0.11", "127.0.0.12", "127.0.0.13" }, window.FindControl<ListBox>("IPAddressListBox")!.Items.Cast<string>());
            window.FindControl<ListBox>("IPAddressListBox")!.SelectedItem = "127.0.0.12";
            Assert.Equal("127.0.0.12", window.FindControl<TextBox>("IPAddressTextBox")!.Text);
            Assert.False(window.FindControl<ListBox>("IPAddressListBox")!.IsVisible);

            // An address typed by hand is checked before anything is tried.
            window.FindControl<TextBox>("IPAddressTextBox")!.Text = "127.0.0.256";
            window.FindControl<Button>("ToggleConnectButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Contains("\"127.0.0.256\" is not a valid IP address.", window.FindControl<TextBox>("ControlTabMessages")!.Text);
            Assert.Equal(3, window.ControlList.Count);

            window.FindControl<DataGrid>("ControlsGrid")!.SelectedItem = window.ControlList[2];
            window.FindControl<DataGrid>("ControlsGrid")!.Focus();
            window.KeyPress(Key.Up, RawInputModifiers.Control, PhysicalKey.ArrowUp, null);
            Assert.Equal(new[] { "Press", "Lab", "Oven" }, Names(window));
            window.KeyPress(Key.Up, RawInputModifiers.Control, PhysicalKey.ArrowUp, null);
            Assert.Equal(new[] { "Lab", "Press", "Oven" }, Names(window));
            Click(window.FindControl<MenuItem>("MoveRowDown")!);
            Assert.Equal(new[] { "Press", "Lab", "Oven" }, Names(window));

            window.FindControl<DataGrid>("ControlsGrid")!.Focus();
            window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
            Assert.Equal(new[] { "Press", "Oven" }, Names(window));
            Assert.Contains("Removed 1 control(s) from the control grid.", window.FindControl<TextBox>("ControlTabMessages")!.Text);
            window.Close();

            // The order left on exit is the one the next start shows.
            window = TestApp.OpenMainWindow();
            Assert.Equal(new[] { "Press", "Oven" }, Names(window));
        }
        finally
        {
            window.Close();
        }
    }

    [AvaloniaFact]
    public void ControlsOptionsSettingLimitsAndHiddenColumnsAreKeptInTheConfigurationForTheNextStart()
    {
        File.Delete(DefaultConfigurationFile);
        var window = TestApp.OpenMainWindow();
        bool added = false;
        window.AddControlToList(true, "Line 1", "A", "Press", "Left press", "127.0.0.1", "Linux SSH", ref added);
        Click(window.FindControl<MenuItem>("DarkThemeMenuItem")!);
        foreach (var header in new[] { "Localize timestamps", "Verbose messages", "Cache login credentials", "Concurrent module updates" })
            Click(Item(window, header));
        Click(window.FindControl<MenuItem>("ConcurrentRtnUpdatesMenuItem")!);
        Click(window.FindControl<MenuItem>("HideGroupColumn")!);
        Click(window.FindControl<MenuItem>("HideProtocolColumn")!);
        Click(window.FindControl<MenuItem>("HideProtocolColumn")!);

        // Each box takes a value within its limits when it loses the focus.
        void Enter(TextBox box, string text)
        {
            box.Text = text;
            window.OnSettingTextBoxLostFocus(box, new RoutedEventArgs());
        }
        Enter(window.FindControl<TextBox>("ApplistRefreshSecondsTextBox")!, "0");
        Assert.Equal("5", window.FindControl<TextBox>("ApplistRefreshSecondsTextBox")!.Text);
        Enter(window.FindControl<TextBox>("ApplistRefreshSecondsTextBox")!, "30");
        Enter(window.FindControl<TextBox>("RegisterProgFileSecondsTextBox")!, "61");
        Assert.Equal("10", window.FindControl<TextBox>("RegisterProgFileSecondsTextBox")!.Text);
        Enter(window.FindControl<TextBox>("RegisterProgFileSecondsTextBox")!, "abc");
        Assert.Equal("10", window.FindControl<TextBox>("RegisterProgFileSecondsTextBox")!.Text);
        Enter(window.FindControl<TextBox>("DefaultSessionTimeoutMinutesTextBox")!, "500");
        Assert.Equal("120", window.FindControl<TextBox>("DefaultSessionTimeoutMinutesTextBox")!.Text);
        Enter(window.FindControl<TextBox>("AdministratorSessionTimeoutMinutesTextBox")!, "0");
        Assert.Equal("1", window.FindControl<TextBox>("AdministratorSessionTimeoutMinutesTextBox")!.Text);
        Click(window.FindControl<MenuItem>("ExitMenuItem")!);

        // The next start reads them back from the configuration it wrote, which passes its schema:
        // no violation is logged while loading.
        ResetSettings();
        long logLength = new FileInfo(Utility.ApplicationLogPath).Length;
        window = TestApp.OpenMainWindow();
        try
        {
            var row = Assert.Single(window.ControlList);
            Assert.Equal(("Line 1", "A", "Press", "Left press", "127.0.0.1"), (row.Group, row.GroupPosition, row.Name, row.Nickname, row.IPAddress));
            using var log = new FileStream(Utility.ApplicationLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            log.Seek(logLength, SeekOrigin.Begin);
            var logged = new StreamReader(log).ReadToEnd();
            Assert.Contains("Loaded 1 control entries", logged);
            Assert.DoesNotContain("schema", logged);
            Assert.True(MainWindow.Dark);
            Assert.True(window.FindControl<Image>("DarkThemeChecked")!.IsVisible);
            Assert.True(MainWindow.LocalizeTimestamps && MainWindow.VerboseMessages && !MainWindow.CacheLoginCredentials);
            Assert.True(MainWindow.ConcurrentModuleUpdates && MainWindow.ConcurrentRtnUpdates);
            Assert.Equal(new[] { "30", "10", "120", "1" }, new[] { window.FindControl<TextBox>("ApplistRefreshSecondsTextBox")!, window.FindControl<TextBox>("RegisterProgFileSecondsTextBox")!,
                window.FindControl<TextBox>("DefaultSessionTimeoutMinutesTextBox")!, window.FindControl<TextBox>("AdministratorSessionTimeoutMinutesTextBox")! }.Select(b => b.Text));
            var hidden = window.FindControl<DataGrid>("ControlsGrid")!.Columns.Where(c => !c.IsVisible).Select(c => Utility.HeaderAsString(c.Header));
            Assert.Equal(new[] { "Group" }, hidden);
            Assert.True(window.FindControl<Image>("HideGroupCheckMark")!.IsVisible);
            Assert.False(window.FindControl<Image>("HideProtocolCheckMark")!.IsVisible);
        }
        finally
        {
            window.Close();
        }
    }

    [AvaloniaFact]
    public void TheHelpViewerItemAndF1OpenTheHelpInTheChosenViewerAtThePageOfTheTab()
    {
        File.Delete(DefaultConfigurationFile);
        // A viewer that writes down what it was given; the window starts it by its bare name.
        string viewer = Path.Combine(_folder, "helpviewer"), arguments = Path.Combine(_folder, "arguments");
        File.WriteAllText(viewer, $"#!/bin/sh\necho \"$@\" > {arguments}\n");
        File.SetUnixFileMode(viewer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string path = Environment.GetEnvironmentVariable("PATH")!;
        Environment.SetEnvironmentVariable("PATH", _folder + ":" + path);
        string expected = Utility.CombinePath(Utility.InstallationFolder(), "AppManagerHelp.pdf") + " --page-label=5";
        string Shown()
        {
            Assert.True(ControlInterfaceTests.WaitFor(() => File.Exists(arguments) && new FileInfo(arguments).Length > 0, 10));
            string text = File.ReadAllText(arguments).Trim();
            File.Delete(arguments);
            return text;
        }
        var window = TestApp.OpenMainWindow();
        try
        {
            var item = window.FindControl<MenuItem>("HelpViewerMenuItem")!;
            Assert.Equal("Help Viewer (system)", item.Header);
            Picker.Answers.Enqueue(viewer);
            Click(item);
            Assert.Equal("Help Viewer (\"helpviewer\")", item.Header);
            Assert.Equal(expected, Shown());

            window.KeyPress(Key.F1, RawInputModifiers.None, PhysicalKey.F1, null);
            Assert.Equal(expected, Shown());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            window.Close();
        }
    }
}
