/*
 * Handles the main window's keyboard shortcuts, the light and dark theme, the option toggles on
 * the menus, help and about display, and which menu items and buttons are enabled as the control
 * connection and the selected tab change. Key presses are routed to the same command handlers the
 * menus and buttons use, and each key press also resets the session activity time. Each option
 * flag lives in a static field behind a static property, so the flags can be read without a
 * window. The setters for the concurrent-update flags also update this window's check marks
 * through Instance when it exists. Menu, button and hotkey actions are echoed to the message panes
 * only while verbose messages are on.
 */
using System;
using System.Collections;           //  for IList
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;        //      for event handler CancelEventArgs
using System.Diagnostics;
using System.Globalization;         //      for DateTimeStyles in DownloadRawDysWithDmbtFiles date parsing
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;             //      for Mutex
using System.Threading.Tasks;
using System.Timers;                //      for Platform.Timer
using System.Management;            //      for ManagementClass

using SecureShell;

using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;               //      for Color, Brush & brushes
using Avalonia.Controls;
using Avalonia.Controls.Documents;  //      for InlineUIContainer
using Avalonia.Layout;              //      for VerticalAlignment, HorizontalAlignment
using Avalonia.Markup.Xaml;

namespace ZalvaniaManager;

public partial class MainWindow : Window
{
    /// <summary>
    /// Routes unmodified and Ctrl-modified keys to commands, depending on the selected tab (0 is
    /// the controls tab, the others are application tabs). Keys with any other modifier combination
    /// only reset the session activity time.
    /// </summary>
    public void OnKeyPressed(object sender, KeyEventArgs e)
    {
        if (e.KeyModifiers == KeyModifiers.None)
        {
            switch (e.Key)
            {
                case Key.F1:
                    this.ShowHelp(sender, e);
                    break;

                case Key.F5:
                    this.RefreshCommand(sender, e);
                    break;

                // Delete acts only while one of the three grids has focus, so pressing Delete
                // while typing in a text box is left to that box.
                case Key.Delete:
                    if (!(!(ControlsGrid?.IsFocused == true ||
                             ApplicationsGrid?.IsFocused == true ||
                             GuiApplicationsGrid?.IsFocused == true)))
                    {
                        // On the controls tab Delete removes the selected control rows; on either
                        // application tab it deletes the selected applications.
                        if (Tabs.SelectedIndex == 0)
                        {
                            this.RemoveSelectedControls();
                        }
                        else
                        {
                            this.DeleteSelectedApplicationsCommand(sender, e);
                        }
                        e.Handled = true;
                    }
                    break;

                default:
                    break;
            }
        }

        if (e.KeyModifiers == KeyModifiers.Control)
        {
            // Ctrl+Space clears the messages on every tab; OnKeyUp also marks the matching key
            // release as handled.
            if (e.Key == Key.Space)
            {
                this.ClearStatusMessages(sender, e);
                e.Handled = true;
            }
            else if (Tabs.SelectedIndex == 0)
            {
                // On the controls tab Ctrl+Up and Ctrl+Down move the selected row, so row order
                // can be changed without the mouse.
                switch (e.Key)
                {
                    case Key.Down:
                        MoveRowDownClick(sender, e);
                        e.Handled = true;
                        break;
                    case Key.Up:
                        MoveRowUpClick(sender, e);
                        e.Handled = true;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                switch (e.Key)
                {
                    case Key.E:
                        this.ExploreApplicationFolderCommand(sender, e);
                        e.Handled = true;
                        break;

                    case Key.I:
                        this.ControlInfoCommand(sender, e);
                        e.Handled = true;
                        break;

                    case Key.L:
                        this.RetrieveSystemLogfilesCommand(sender, e);
                        e.Handled = true;
                        break;

                    // Ctrl+M is marked handled even when module management is disabled, so the key
                    // press goes no further.
                    case Key.M:
                        if (ManageModulesMenuItem.IsEnabled)
                        {
                            this.ManageModulesCommand(sender, e);
                        }
                        e.Handled = true;
                        break;

                    // Ctrl+R is marked handled only when a restart actually runs, so otherwise the
                    // key press continues to other handlers.
                    case Key.R:
                        if (AnyApplicationIsActive && RestartMenuItem.IsEnabled)
                        {
                            this.RestartCommand(sender, e);
                            e.Handled = true;
                        }
                        break;

                    // Ctrl+S works as a toggle: it stops when an application is active and Stop is
                    // enabled, otherwise it starts if Start is enabled. It is marked handled
                    // either way.
                    case Key.S:
                        if (AnyApplicationIsActive && StopMenuItem.IsEnabled)
                        {
                            this.StopCommand(sender, e);
                        }
                        else if (StartMenuItem.IsEnabled)
                        {
                            this.StartCommand(sender, e);
                        }
                        e.Handled = true;
                        break;

                    default:
                        break;
                }
            }
        }

        // Any key press, handled or not, counts as activity for the session timeout.
        ResetLastSessionActiveTime();
    }

    public void OnKeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space && e.KeyModifiers == KeyModifiers.Control)
        {
            e.Handled = true;
        }
    }

    public static bool Dark
    {
        get => _dark;
        set => _dark = value;
    }

    /// <summary>
    /// These brushes are chosen again on each read, so after Dark changes, a new EstablishTheme
    /// call picks up the other set. Rows and background share the same brush in each theme.
    /// </summary>
    public static Brush RowBrush => Dark ? DarkBrush : LightBrush;
    public static Brush AltRowBrush => Dark ? AltDarkBrush : AltLightBrush;
    public static Brush ForegroundBrush => Dark ? DarkPenBrush : LightPenBrush;
    public static Brush BackgroundBrush => Dark ? DarkBrush : LightBrush;

    /// <summary>
    /// Gives the menu the same light gray background in both themes; a null menu is skipped.
    /// </summary>
    private static void SetMenuTheme(Menu menu)
    {
        if (menu is object)
        {
            menu.Background = Brushes.LightGray;
        }
    }

    /// <summary>
    /// Applies the current Dark setting to every themed control, and only shows the check mark of
    /// the active theme menu item. It must run again after Dark changes, because the brushes are
    /// copied onto the controls, not bound to them.
    /// </summary>
    private void EstablishTheme()
    {
        DarkThemeChecked.IsVisible = Dark;
        LightThemeChecked.IsVisible = !Dark;

        MainPanel.Background = Dark ? Brushes.DimGray : Brushes.Gray;

        SetMenuTheme(MainMenu);

        Tabs.Background = Dark ? Brushes.DimGray : Brushes.LightGray;
        ControlsTab.Foreground = Dark ? Brushes.White : Brushes.Black;

        // The application tabs only have full contrast while connected to a control, so their text
        // is dimmed while they have nothing to show.
        if (ConnectedToControl)
        {
            ApplicationsTab.Foreground = Dark ? Brushes.White : Brushes.Black;
            GuiApplicationsTab.Foreground = Dark ? Brushes.White : Brushes.Black;
        }
        else
        {
            ApplicationsTab.Foreground = Dark ? Brushes.Gray : Brushes.DarkGray;
            GuiApplicationsTab.Foreground = Dark ? Brushes.Gray : Brushes.DarkGray;
        }

        ExternalBorder.Background = BackgroundBrush;
        // The text boxes keep their theme background while pointed at or focused.
        ExternalBorder.Resources["TextControlBackgroundPointerOver"] = ExternalBorder.Resources["TextControlBackgroundFocused"] = BackgroundBrush;

        ControlsTabBorder.Background = BackgroundBrush;
        ApplicationsTabBorder.Background = BackgroundBrush;
        GuiApplicationsTabBorder.Background = BackgroundBrush;

        ControlsGrid.Background = BackgroundBrush;

        IPAddressTitle.Foreground = ForegroundBrush;
        IPAddressTextBox.Foreground = ForegroundBrush;
        IPAddressTextBox.Background = BackgroundBrush;
        IPAddressTextBox.CaretBrush = ForegroundBrush;
        IPAddressListBox.Foreground = ForegroundBrush;
        IPAddressListBox.Background = BackgroundBrush;

        ControlsGridTitle.Foreground = ForegroundBrush;
        ControlsGrid.Foreground = ForegroundBrush;
        ControlsGrid.RowBackground = RowBrush;

        ControlTabMessages.Foreground = ForegroundBrush;
        ControlTabMessages.Background = BackgroundBrush;

        ApplicationsTitle.Foreground = ForegroundBrush;
        ApplicationsGrid.Foreground = ForegroundBrush;
        ApplicationsGrid.Background = BackgroundBrush;
        ApplicationsGrid.RowBackground = RowBrush;

        ApplicationTabMessages.Foreground = ForegroundBrush;
        ApplicationTabMessages.Background = BackgroundBrush;

        TaskStatus.Background = BackgroundBrush;
        TaskStatus.Foreground = Dark ? Brushes.CornflowerBlue : Brushes.RoyalBlue;

        GuiApplicationsTitle.Foreground = ForegroundBrush;
        GuiApplicationsGrid.Foreground = ForegroundBrush;
        GuiApplicationsGrid.Background = BackgroundBrush;
        GuiApplicationsGrid.RowBackground = RowBrush;

        GuiApplicationTabMessages.Foreground = ForegroundBrush;
        GuiApplicationTabMessages.Background = BackgroundBrush;

        ApplicationMessages.Foreground = ForegroundBrush;
        ApplicationMessages.Background = Dark ? Brushes.Black : Brushes.White;
        ApplicationMessages.BorderBrush = ForegroundBrush;
        ApplicationMessages.SelectionBrush = ForegroundBrush;

        MessagesTitle.Foreground = ForegroundBrush;

        // Refreshes the grid of the visible tab so its rows are redrawn with the new brushes; tabs
        // 1 and 2 both use the applications grid refresh.
        switch (Tabs.SelectedIndex)
        {
            case 0:
                this.RefreshControlsGrid(null);
                break;

            case 1:
                this.RefreshApplicationsGrid();

                AppConnectingLabel.Foreground = ForegroundBrush;
                SessionTimeoutLabel.Foreground = ForegroundBrush;
                break;

            case 2:
                this.RefreshApplicationsGrid();

                GuiConnectingLabel.Foreground = ForegroundBrush;
                GuiSessionTimeoutLabel.Foreground = ForegroundBrush;
                break;

            default:
                break;
        }
    }

    public static bool LocalizeTimestamps
    {
        get => _localizeTimestamps;
        set => _localizeTimestamps = value;
    }

    /// <summary>
    /// Flips the timestamp option and clears the cached timestamp text in the application lists, so
    /// it is built again in the new form.
    /// </summary>
    public void ToggleLocalizeTimestamps(object sender, RoutedEventArgs e)
    {
        LocalizeTimestamps = !LocalizeTimestamps;
        LocalizeTimestampsChecked.IsVisible = LocalizeTimestamps;
        ReportMenuItemChecked(sender, e, LocalizeTimestamps);
        this.UncacheRawTimestampsInAppLists();
    }

    public static bool VerboseMessages
    {
        get => _verboseMessages;
        set => _verboseMessages = value;
    }

    /// <summary>
    /// A verbose report is written only while VerboseMessages is true. Reporting before switching
    /// off and after switching on means both changes appear in the messages.
    /// </summary>
    public void ToggleVerboseMessages(object sender, RoutedEventArgs e)
    {
        if (VerboseMessages)
        {
            ReportMenuItemChecked(sender, e, false);
        }

        VerboseMessages = !VerboseMessages;
        VerboseMessagesChecked.IsVisible = VerboseMessages;

        if (VerboseMessages)
        {
            ReportMenuItemChecked(sender, e, true);
        }
    }

    public static bool CacheLoginCredentials
    {
        get => _cacheLoginCredentials;
        set => _cacheLoginCredentials = value;
    }

    public void ToggleCacheLoginCredentials(object sender, RoutedEventArgs e)
    {
        CacheLoginCredentials = !CacheLoginCredentials;
        CacheLoginCredentialsChecked.IsVisible = CacheLoginCredentials;
        ReportMenuItemChecked(sender, e, CacheLoginCredentials);
    }

    /// <summary>
    /// The RTN check mark is shown only when both flags are true, but the RTN flag itself is kept.
    /// For example, with RTN on and module updates turned off, the RTN item is disabled and its
    /// mark hidden; turning module updates back on shows the mark again.
    /// </summary>
    public static bool ConcurrentModuleUpdates
    {
        get => _concurrentModuleUpdates;
        set
        {
            _concurrentModuleUpdates = value;

            if (Instance is object)
            {
                Instance.ConcurrentModuleUpdatesChecked.IsVisible = value;

                Instance.ConcurrentRtnUpdatesMenuItem.IsEnabled = value;
                Instance.ConcurrentRtnUpdatesChecked.IsVisible = (value && _concurrentRtnUpdates);
            }
        }
    }

    public void ToggleConcurrentModuleUpdates(object sender, RoutedEventArgs e)
    {
        ConcurrentModuleUpdates = !ConcurrentModuleUpdates;
        ReportMenuItemChecked(sender, e, ConcurrentModuleUpdates);
    }

    /// <summary>
    /// Only the check mark depends on the module flag; the stored RTN value is always the one
    /// assigned.
    /// </summary>
    public static bool ConcurrentRtnUpdates
    {
        get => _concurrentRtnUpdates;
        set
        {
            _concurrentRtnUpdates = value;

            if (Instance is object)
            {
                Instance.ConcurrentRtnUpdatesChecked.IsVisible = (value && _concurrentModuleUpdates);
            }
        }
    }

    public void ToggleConcurrentRtnUpdates(object sender, RoutedEventArgs e)
    {
        ConcurrentRtnUpdates = !ConcurrentRtnUpdates;
        ReportMenuItemChecked(sender, e, ConcurrentRtnUpdates);
    }

    /// <summary>
    /// Disconnects when RTN is connected; otherwise it asks the first local control interface for
    /// RTN information. Backup CPUs and systems with an active application are refused with a
    /// message box. Nothing happens when there is no local control interface.
    /// </summary>
    public void ToggleRtnConnection(object sender, RoutedEventArgs e)
    {
        if (FirstLocalControlInterface != null)
        {
            if (_rtnConnected)
            {
                this.DisconnectRtnControlInterfaces();
            }
            else
            {
                if (FirstLocalControlInterface.IsBackup)
                {
                    MessageBox.Show(this, $"The connected cpu is a backup cpu and thus does not support retrieving RTN information.",
                        MainWindow.ExploreRTNMenuHeader,
                        MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Forbidden);
                }
                else if (AnyApplicationIsActive)
                {
                    MessageBox.Show(this, $"RTN information may not be retrieved while there is an active application.",
                        MainWindow.ExploreRTNMenuHeader,
                        MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Forbidden);
                }
                else
                {
                    // While an earlier request is still marked pending, a repeated toggle returns
                    // without sending a second request.
                    if (_rtnConnectRequestPending)
                    {
                        return;
                    }
                    _rtnConnectRequestPending = true;

                    FirstLocalControlInterface.RetrieveRtnInformation();
                }
            }
        }
    }

    /// <summary>
    /// Does nothing when the light theme is already active, so choosing the current theme neither
    /// redraws nor reports.
    /// </summary>
    public void SetLightTheme(object sender, RoutedEventArgs e)
    {
        if (Dark)
        {
            Dark = false;
            this.EstablishTheme();
            ReportMenuItemChecked(sender, e, true);
        }
    }

    public void SetDarkTheme(object sender, RoutedEventArgs e)
    {
        if (!Dark)
        {
            Dark = true;
            this.EstablishTheme();
            ReportMenuItemChecked(sender, e, true);
        }
    }

    /// <summary>
    /// Opens the help PDF at a page, or searching for a topic, in the chosen viewer. The PDF is
    /// looked for in the installation folder first, then in a fixed help folder; if neither holds
    /// it, an error box is shown and nothing starts.
    /// </summary>
    private void DoShowHelp(int page, string? topic)
    {
        const string helpFile = "AppManagerHelp.pdf";
        const string caption = "Show Help";

        var pathname = Utility.CombinePath(Utility.InstallationFolder(), helpFile);

        if (!File.Exists(pathname))
        {
            var alternativePathname = Utility.CombinePath("C:\\Zalvania\\Help", helpFile);
            if (File.Exists(alternativePathname))
            {
                pathname = alternativePathname;
            }
            else
            {
                MessageBox.Show(this, $"Unable to find the file \"{pathname}\"",
                                caption, MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Error);
                return;
            }
        }

        var process = new Process();
        process.StartInfo.UseShellExecute = true;

        var args = "";
        // On Windows the viewer gets a file: URL with a #page fragment, unless a launch suffix is
        // set in the settings, in which case the suffix is followed directly by the page number.
        // For example, page 9 with no suffix gives file:"<path>#page=9".
        if (OperatingSystem.IsWindows())
        {
            if (!string.IsNullOrEmpty(topic))
            {
                page = 1;   // If there is going to be a search topic, start on the front page anyway...
            }

            if (string.IsNullOrEmpty(PdfHelpStringLaunchSuffix.Text))
            {
                args = $@"file:""{pathname}#page={page}""";
            }
            else
            {
                args = $@" {PdfHelpStringLaunchSuffix.Text}{page}";
            }

            //          Set path first time thru to perform a happy path selection
            if (string.IsNullOrEmpty(HelpFileViewerPath) ||
                (HelpFileViewerPath != SYSTEM_PDF_VIEWER && !File.Exists(HelpFileViewerPath)))
            {
                if (File.Exists(DEFAULT_CHROME_PATH))
                {
                    HelpFileViewerPath = DEFAULT_CHROME_PATH;
                }
                else if (File.Exists(DEFAULT_EDGE_PATH))
                {
                    HelpFileViewerPath = DEFAULT_EDGE_PATH;
                }
                else
                {
                    HelpFileViewerPath = SYSTEM_PDF_VIEWER;
                }
            }

            // For the system viewer the PDF itself is started through the shell, so the program
            // registered for PDF files opens it.
            if (HelpFileViewerPath == SYSTEM_PDF_VIEWER ||
                !File.Exists(HelpFileViewerPath))
            {
                process.StartInfo.FileName = pathname;
            }
            else
            {
                process.StartInfo.FileName = HelpFileViewerPath;
            }

            process.StartInfo.Arguments = args;
        }
        else
        {
            // On other platforms a positive page becomes a page-label argument (or the suffix
            // followed by the page); otherwise a topic becomes a find argument. Backslashes and
            // quotes in the topic are escaped so it stays one quoted argument. For example, page 5
            // gives " --page-label=5".
            if (page > 0)
            {
                if (string.IsNullOrEmpty(PdfHelpStringLaunchSuffix.Text))
                {
                    args = " --page-label=";
                }
                else
                {
                    args = PdfHelpStringLaunchSuffix.Text ?? "";
                }
                args += page.ToString();
            }
            else if (!string.IsNullOrEmpty(topic))
            {
                args = " --find=\"" + topic.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            }

            if (HelpFileViewerPath == SYSTEM_PDF_VIEWER ||
                !File.Exists(HelpFileViewerPath))
            {
                process.StartInfo.FileName = pathname;
                process.StartInfo.Arguments = args;
            }
            else
            {
                // A chosen viewer is started by its file name without the extension, with the PDF
                // path followed by the arguments.
                process.StartInfo.FileName = Path.GetFileNameWithoutExtension(HelpFileViewerPath);
                process.StartInfo.Arguments = $@"{pathname}{args}";
            }
        }

        process.Start();
    }

    /// <summary>
    /// Page 0 selects the topic branch; on Windows the topic moves the start to page 1.
    /// </summary>
    public static void GlobalShowHelp(string findString)
    {
        Instance?.DoShowHelp(0, findString);
    }

    public static void GlobalShowHelp(int targetPage)
    {
        Instance?.DoShowHelp(targetPage, "");
    }

    /// <summary>
    /// Picks the help page for the visible tab: 5 for controls, 9 for applications, 10 for GUI
    /// applications, and 1 for any other case. With no Instance the call does nothing.
    /// </summary>
    public static void GlobalShowHelp()
    {
        switch (Instance?.Tabs.SelectedIndex)
        {
            case 0:
                GlobalShowHelp(5);
                break;

            case 1:
                GlobalShowHelp(9);
                break;

            case 2:
                GlobalShowHelp(10);
                break;

            default:
                GlobalShowHelp(1);
                break;
        }
    }

    private void ShowHelp(object sender, RoutedEventArgs e)
        => GlobalShowHelp();

    /// <summary>
    /// Chooses the program the help opens in (a cancelled choice goes back to the system's own
    /// PDF viewer), then opens the help with it.
    /// </summary>
    public async void SelectHelpViewer(object sender, RoutedEventArgs e)
    {
        ReportMenuSelection(sender, e);
        var selectedFiles = new List<FileInfo>();
        // The file dialog opens in the folder of the current viewer when that file exists,
        // otherwise in the installation folder.
        await SelectFiles(selectedFiles, this, "Select the help file viewer (cancel for the system viewer)", null,
            File.Exists(HelpFileViewerPath) ? Path.GetDirectoryName(HelpFileViewerPath)! : Utility.InstallationFolder(), HelpFileViewerPath, false);
        // A cancelled dialog leaves the list empty, which selects the system PDF viewer.
        HelpFileViewerPath = selectedFiles.FirstOrDefault()?.FullName ?? SYSTEM_PDF_VIEWER;
        UpdateHelpViewerMenuItem();
        GlobalShowHelp();
    }

    /// <summary>
    /// Opens the diagnostic log with the program the shell associates with it, or shows an error
    /// when the log file does not exist.
    /// </summary>
    private void ShowDiagnosticLog(object sender, RoutedEventArgs e)
    {
        var caption = "Diagnostic Log";
        var pathname = Utility.ApplicationLogPath;

        if (!File.Exists(pathname))
        {
            MessageBox.Show(this, $"Unable to find the file \"{pathname}\"",
                            caption, MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Error);
        }
        else
        {
            var process = new Process();
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.FileName = pathname;
            process.Start();
        }
    }

    public void ShowAbout(object sender, RoutedEventArgs e)
    {
        ReportMenuSelection(sender, e);

        var caption = "About AppManager";
        string version = BelroVia.App.AssemblyNameString;
        var extra = "" + Environment.NewLine + Environment.NewLine;
        extra += BelroVia.Views.LoginDialog.APPROPRIATE_USE_MESSAGE;
        extra += $"{Environment.NewLine}{CopyrightString},  {ObtanixIncString}{Environment.NewLine}";

        MessageBox.Show(this, (version + extra),
                        caption, MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Obtanix);
    }

    /// <summary>
    /// A change of application selection can change which of Start and Stop apply, so their
    /// enablement is worked out again.
    /// </summary>
    public void ApplicationSelected(object sender, SelectionChangedEventArgs e)
    {
        ReportMenuSelection(sender, e);
        EnableStartStop();
    }

    public static string ServicePackMenuItemHeader(bool isLinux) => isLinux ? "Load master image file..." : "Install service pack...";

    /// <summary>
    /// With an interface given, its own account level; otherwise the lowest level among all local
    /// interfaces. Enumerable.Min throws on an empty collection, so the no-argument form needs at
    /// least one local interface.
    /// </summary>
    private int MinAccountLevel(ControlInterface? ci = null)
        => ci is not null ? ci.AccountLevel : LocalControlInterfaces.Min(a => a.AccountLevel);

    /// <summary>
    /// Shows or hides the parts that need a control connection and sets their enablement. On the
    /// first call, from setup, the connection-dependent menu updates are skipped and every command
    /// is disabled until a connection enables them.
    /// </summary>
    private void UpdateConnectedVisibilityAndEnablement(bool initialCall = false)
    {
        ApplicationsGrid.IsVisible = ConnectedToControl;
        AppDisconnectButton.IsVisible = ConnectedToControl;
        MessagesTitle.IsVisible = ConnectedToControl;
        ApplicationMessages.IsVisible = ConnectedToControl;

        GuiDisconnectButton.IsVisible = ConnectedToControl;

        InfoButton.IsEnabled = ConnectedToControl;
        IPAddressTextBox.IsEnabled = !ConnectedToControl;

        UpdateConnectButtons();

        if (!initialCall)
        {
            EnableStartStop();

            UpdateConnectionMenuItems();

            if (FirstLocalControlInterface != null)
            {
                // Logout is enabled only when every local interface has an account level above
                // zero, since the lowest level decides.
                LogoutMenuItem.IsEnabled = (MinAccountLevel() > 0);

                // Linux controls load a master image and restore archives; other controls install
                // service packs and create system archives, so only one archive item is visible at
                // a time.
                InstallServicePackMenuItem.Header = ServicePackMenuItemHeader(ConnectedControlIsLinux);
                if (ConnectedControlIsLinux)
                {
                    ArchiveRestoreMenuItem.IsVisible = true;
                    CreateSystemArchiveMenuItem.IsVisible = false;
                }
                else
                {
                    ArchiveRestoreMenuItem.IsVisible = false;
                    CreateSystemArchiveMenuItem.IsVisible = true;
                }
            }
        }

        if (initialCall)
        {
            SendFilesMenuItem.IsEnabled = false;
            SendFilesButton.IsEnabled = false;
            GuiSendFilesButton.IsEnabled = false;

            DeleteApplicationsMenuItem.IsEnabled = false;

            StartButton.IsEnabled = false;
            StopButton.IsEnabled = StopMenuItem.IsEnabled = false;      //  shared menu & button
            RestartMenuItem.IsEnabled = false;
            ClearAutostartMenuItem.IsEnabled = false;

            GuiStartButton.IsEnabled = false;
            GuiStopButton.IsEnabled = false;

            ManageNetworkSettingsMenuItem.IsEnabled = false;
            InstallServicePackMenuItem.IsEnabled = false;
            ToggleBeaconMenuItem.IsEnabled = false;

            ManageModulesMenuItem.IsEnabled = false;

            AdministerAccountsMenuItem.IsEnabled = false;

            this.HideSessionTimeoutSeconds();
        }
    }

    /// <summary>
    /// Leaving for the controls tab disables the application commands and hides the control,
    /// accounts and RTN menus, then reapplies the cached grid sorting. Opening an application tab
    /// resets the collection timers of all control interfaces, then works out Start and Stop again.
    /// </summary>
    private void OpenedTab(object sender, RoutedEventArgs e)
    {
        if (Tabs.SelectedIndex == 0)
        {
            StopMenuItem.IsEnabled = false;
            StartMenuItem.IsEnabled = false;
            RestartMenuItem.IsEnabled = false;
            RebootMenuItem.IsEnabled = false;

            ControlMenu.IsVisible = false;
            AccountsMenu.IsVisible = false;
            RtnMenu.IsVisible = false;

            ApplyCachedSorting();
        }
        else
        {
            // The control and accounts menus reappear only on tab 1, and only while connected; tab
            // 2 leaves them as they were.
            if (Tabs.SelectedIndex == 1)
            {
                ControlMenu.IsVisible = ConnectedToControl;
                AccountsMenu.IsVisible = ConnectedToControl;
            }

            AllControlInterfaces.ForEach((ControlInterface ci) => ci.ResetCollectionTimers(true));
            EnableStartStop();
        }

        // Opening a configuration, by adding to it or replacing it, is only offered on the
        // controls tab.
        OpenConfigurationMenuItemAugment.IsEnabled = Tabs.SelectedIndex == 0;
        OpenConfigurationMenuItemReplace.IsEnabled = Tabs.SelectedIndex == 0;
    }

    /// <summary>
    /// Adds "selected" or "unselected" only for menu items while verbose messages are on; other
    /// senders get an empty description and fall back to ReportMenuSelection's own wording.
    /// </summary>
    private static void ReportMenuItemChecked(object sender, RoutedEventArgs e, bool isChecked)
    {
        var severity = "";
        if (VerboseMessages && sender is MenuItem)
        {
            severity = isChecked ? "selected" : "unselected";
        }

        ReportMenuSelection(sender, e, severity);
    }

    /// <summary>
    /// Writes one line describing the action to both message panes, but only when verbose messages
    /// are on. The wording depends on whether the sender is a menu item, check box or button, or
    /// the action came from a key press; any other sender writes nothing.
    /// </summary>
    private static void ReportMenuSelection(object sender, RoutedEventArgs e, string description = "")
    {
        if (VerboseMessages)
        {
            string command = "";

            if (sender is MenuItem mi)
            {
                if (string.IsNullOrEmpty(description))
                {
                    description = "menu item selected";
                }

                // Trim removes leading and trailing underscores from the header, so "_Save" is
                // reported as "Save".
                command = $"\"{mi.Header?.ToString()?.Trim('_')}\" {description}";
            }
            else if (sender is CheckBox cb)
            {
                var name = cb.Content?.ToString();
                if (string.IsNullOrEmpty(name))
                {
                    name = cb.Name;
                }

                command = $"\"{name}\" selected";
            }
            else if (sender is Button b)
            {
                var name = b.Content?.ToString();
                // A button whose content prints as an image's type name, or has no content, is
                // reported by its control name.
                if (string.IsNullOrEmpty(name) || name.EndsWith(".Image"))
                {
                    command = $"\"{b.Name}\" clicked";
                }
                else
                {
                    command = $"\"{name}\" button clicked";
                }
            }
            else if (e is KeyEventArgs ka)
            {
                // A hotkey is reported with its modifiers and key, for example "Control+S", plus
                // the description in parentheses when there is one.
                command = $"\"{ka.KeyModifiers}+{ka.Key}\" hotkey clicked";
                if (!string.IsNullOrEmpty(description))
                {
                    command += $" ({description})";
                }
            }

            if (!string.IsNullOrEmpty(command))
            {
                AddTabWindowMessage($"{command}{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.Both, TextColorType.Default);
            }
        }
    }

    private static string DefaultConfigurationFile => Utility.CombinePath(Utility.AppManagerConfigurationFolder, DefaultConfigurationFileName);

    /// <summary>
    /// An empty or null result from the save dialog means it was cancelled, and nothing is written.
    /// </summary>
    public async void OnSaveConfiguration(object sender, RoutedEventArgs e)
    {
        ReportMenuSelection(sender, e);

        var saveFile = await SelectSaveFile(this, "Save configuration to file", ConfigurationFiles, Utility.AppManagerConfigurationFolder, DefaultConfigurationFileName);

        if (!string.IsNullOrEmpty(saveFile))
        {
            SaveConfigurationFile(saveFile);
        }
    }

    /// <summary>
    /// An existing file is first copied to the same name plus ".bak", replacing any earlier backup,
    /// then deleted, so the new configuration is written to a fresh file. A message reporting the
    /// file name and folder follows the write.
    /// </summary>
    private void SaveConfigurationFile(string saveFile)
    {
        if (File.Exists(saveFile))
        {
            File.Copy(saveFile, saveFile + ".bak", true);
            File.Delete(saveFile);
        }

        WriteConfigurationToFile(saveFile);

        AddTabWindowMessage($@"""{Path.GetFileName(saveFile)}"" was written to ""{Utility.AppManagerConfigurationFolder}""{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.Both, TextColorType.Default);
    }
}
