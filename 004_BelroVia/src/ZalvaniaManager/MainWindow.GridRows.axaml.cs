/*
 * Holds the main window's grid row models and the code that fills, refreshes, reorders and exports
 * the controls and applications grids. Control rows are keyed by IP address. Application rows are
 * merged from every local control interface on each refresh. A refresh pass reads the clock once,
 * stamps each row it touches and then drops the rows it did not stamp. Each grid is bound through
 * a DataGridCollectionView that is created on first refresh and reused, so column sorting lives on
 * the view rather than in the lists. ApplicationRow reads the window-wide ConnectedControlIsLinux
 * and GuiView values whenever its Linux-related properties are evaluated, so its display depends
 * on the connection at that moment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using AMService;
using BelroVia.Views;
using SecureShell;

namespace ZalvaniaManager;


public partial class MainWindow : Window
{
    /// <summary>
    /// Header texts of the controls grid columns; the first two are single glyphs rather than
    /// words, and CRGroup, CRNickname and CRProtocol below reuse three of them.
    /// </summary>
    public class ControlGridColumnHeaders
    {
        public const string Save = "◻";
        public const string GroupPos = "⬗";
        public const string Group = "Group";
        public const string Name = "Name";
        public const string Nickname = "Nickname";
        public const string IPAddress = "IPAddress";
        public const string Protocol = "Protocol";
    }

    /// <summary>
    /// Headers of the columns that the column-visibility menu items hide and show.
    /// </summary>
    static readonly string CRGroup = ControlGridColumnHeaders.Group;
    static readonly string CRNickname = ControlGridColumnHeaders.Nickname;
    static readonly string CRProtocol = ControlGridColumnHeaders.Protocol;
    /// <summary>
    /// The size and date headers reuse the XmlNames strings, so the column header and the
    /// configuration element name are the same value.
    /// </summary>
    static readonly string ARSize = XmlNames.APPLICATION_SIZE;
    static readonly string ARDate = XmlNames.APPLICATION_DATE;

    /// <summary>
    /// Holds an account name and password until the end of the local day they were cached on. Date
    /// drops the time of day and one day is added, so credentials cached at 15:30 expire at the
    /// following midnight.
    /// </summary>
    private class CachedCredentials
    {
        readonly DateTime _expiration;
        public CachedCredentials(string accountName, string password)
        {
            AccountName = accountName;
            Password = password;
            _expiration = DateTime.Now.Date + TimeSpan.FromDays(1);
        }
        /// <summary>
        /// Strictly later than the expiry, so the exact midnight instant still counts as valid.
        /// </summary>
        public bool Expired => DateTime.Now > _expiration;
        public string AccountName;
        public string Password;
    }

    /// <summary>
    /// Mutable row model for one control; AddControlToList finds rows by exact IPAddress match, so
    /// that property acts as the row key.
    /// </summary>
    public class ControlRow
    {
        public ControlRow(bool serializeControlRow, string controlGroup, string groupPosition, string controlName, string nickname, string controlIP, string protocol)
        {
            SerializeControlRow = serializeControlRow;
            Group = controlGroup;
            GroupPosition = groupPosition;
            Name = controlName;
            Nickname = nickname;
            IPAddress = controlIP;
            Protocol = protocol;
        }
        public bool SerializeControlRow { get; set; }
        public string Group { get; set; }
        public string GroupPosition { get; set; }
        public string Name { get; set; }
        public string Nickname { get; set; }
        public string IPAddress { get; set; }
        public string Protocol { get; set; }
    }

    public class ApplicationRow
    {
        /// <summary>
        /// Every display and sort field first gets the raw text, then UpdateSizeAndDate formats it.
        /// The Linux adjustments come last because they read ApplicationName and AppState, which
        /// must already be set.
        /// </summary>
        public ApplicationRow(string applicationName, string rawSize, string rawDate, ApplicationState applicationState, bool unmatchedApplication = false)
        {
            ApplicationName = applicationName;
            ApplicationNameDisplay = applicationName;
            AppState = applicationState;
            UnmatchedApplication = unmatchedApplication;

            RawDate = rawDate;
            ApplicationDate = rawDate;
            // Chained assignment gives all three size fields the raw text; UpdateSizeAndDate on
            // the next line overwrites them with the formatted values.
            ApplicationSize = SortableApplicationSize = ApplicationSizeDisplay = rawSize;
            UpdateSizeAndDate(rawSize, rawDate);

            // On a Linux control, a parent such as "server.wtoc" in a running state shows its
            // display name followed by " ●" and a blank size. A child such as "libx.so" is shown
            // indented as "  ●  libx.so".
            if (IsLinuxParentApp)
            {
                ApplicationNameDisplay = ApplicationNameForDisplay(applicationName) + (IsActiveParent ? $" {HIERARCHY_CHAR}" : "");
                ApplicationSizeDisplay = "";
            }
            else if (ConnectedControlIsLinux)
            {
                ApplicationNameDisplay = CHILD_INDENT + applicationName;
            }

            // Stamps RefreshTime with the current time. A row created during a
            // RefreshApplicationsGrid pass is therefore fresh for that pass, because the pass read
            // its start time before creating any rows.
            SetFresh = true;
        }
        public string ApplicationName { get; set; }
        public string ApplicationNameDisplay { get; set; }
        public string ApplicationSize { get; set; } // formatted
        public string ApplicationSizeDisplay { get; set; } // formatted
        /// <summary>
        /// Sort key from ObtanixFormatSize, kept apart from the formatted text so the size column
        /// does not sort on the display string.
        /// </summary>
        public string SortableApplicationSize { get; set; }
        public string ApplicationDate { get; set; } // formatted
        /// <summary>
        /// Left at its default until a date parses; a later unparsable date keeps the previous
        /// value, because UpdateSizeAndDate only writes a parsed one.
        /// </summary>
        public DateTime SortableDate { get; set; }
        public string RawDate { get; set; }

        public ApplicationState AppState { get; set; }
        public DateTime RefreshTime { get; set; }
        public bool IsFresh(DateTime startTime) => RefreshTime >= startTime;
        /// <summary>
        /// Write-only. True stamps the current time; false stores DateTime.MinValue, which makes
        /// the row stale for every pass.
        /// </summary>
        public bool SetFresh { set => RefreshTime = value ? DateTime.Now : DateTime.MinValue; }
        public void UpdateSizeAndDate(string rawSize, string rawDate)
        {
            RawDate = rawDate;

            // FormatDateTime returns the display text and sets dt through ref; dt still equal to
            // MinValue afterwards means no date was parsed.
            DateTime dt = DateTime.MinValue;
            ApplicationDate = ControlInterface.FormatDateTime(rawDate, ref dt);
            if (dt != DateTime.MinValue)
                SortableDate = dt;

            ControlInterface.ObtanixFormatSize(rawSize, out string appSize, out string sortkey);
            ApplicationSize = appSize;
            // A Linux parent row never shows a size, the same as in the constructor.
            ApplicationSizeDisplay = IsLinuxParentApp ? "" : appSize;
            SortableApplicationSize = sortkey;
        }

        /// <summary>
        /// Only STOPPED, AVAILABLE, NONE, NO_STATE and INACTIVE count as inactive. Any state not
        /// named in the switch falls to default and counts as active.
        /// </summary>
        public bool IsActive
        {
            get
            {
                switch (AppState)
                {
                    case ApplicationState.INITIALIZING:
                    case ApplicationState.RUNNING:
                    case ApplicationState.DECRYPTING:
                        return true;
                    case ApplicationState.RESET_REQUEST:
                    case ApplicationState.RUNTIME_ERROR:
                    case ApplicationState.SYSTEM_ERROR:
                    case ApplicationState.STOPPING:
                        return true;
                    case ApplicationState.STOPPED:
                        return false;
                    case ApplicationState.AVAILABLE:
                    case ApplicationState.NONE:
                    case ApplicationState.NO_STATE:
                        return false;
                    case ApplicationState.INACTIVE:
                        return false;
                    default:
                        return true;
                };
            }
        }
        /// <summary>
        /// STOPPING is still active but is excluded here, so a parent created while stopping gets
        /// no ● suffix.
        /// </summary>
        public bool IsActiveParent => IsLinuxParentApp && IsActive && AppState != ApplicationState.STOPPING;

        /// <summary>
        /// On a Linux control, a name ending in .wtoc (any case) or containing no dot at all is a
        /// parent. "server" and "Main.WTOC" are parents; "libx.so" is a child. On any other control
        /// nothing is a parent.
        /// </summary>
        public bool IsLinuxParentApp => ConnectedControlIsLinux && (ApplicationName.EndsWith(".wtoc", StringComparison.OrdinalIgnoreCase) || !ApplicationName.Contains('.'));

        /// <summary>
        /// Refers to HIERARCHY_CHAR, which is a const, so its later position in the class does not
        /// matter.
        /// </summary>
        static readonly string CHILD_INDENT = $"  {HIERARCHY_CHAR}  ";

        /// <summary>
        /// An application missing on some connected control can be neither started nor stopped.
        /// INACTIVE is stoppable even though IsActive reports it as not active.
        /// </summary>
        public bool StartableApplicationState => !UnmatchedApplication && AppState switch { ApplicationState.AVAILABLE or ApplicationState.STOPPED => true, _ => false };
        public bool StoppableApplicationState => !UnmatchedApplication && AppState switch { ApplicationState.RUNNING or ApplicationState.INACTIVE => true, _ => false };

        /// <summary>
        /// Rebuilds the display name without the ● suffix, but only for .wtoc names; an
        /// extensionless parent keeps its current display text.
        /// </summary>
        public void SetWtocApplicationStopped()
        {
            AppState = ApplicationState.STOPPED;
            if (ApplicationName.EndsWith(".wtoc", StringComparison.OrdinalIgnoreCase))
                ApplicationNameDisplay = ApplicationNameForDisplay(ApplicationName);
        }

        /// <summary>
        /// Every row is primary unless the apps view is showing a Linux control; in that case only
        /// .wtoc files are primary. "server" on a Linux control in the apps view is not primary
        /// even though it is a parent.
        /// </summary>
        public bool IsPrimary => !(!GuiView && ConnectedControlIsLinux) || string.Equals(Path.GetExtension(ApplicationName), ".wtoc", StringComparison.OrdinalIgnoreCase);

        const char HIERARCHY_CHAR = '●';

        /// <summary>
        /// The mismatch state takes precedence over the unmatched flag. An unmatched RUNNING row
        /// reads "(RUNNING)", and a matched one reads "RUNNING".
        /// </summary>
        public string AppStateString
        {
            get
            {
                if (AppState == ApplicationState.UNAVAILABLE)
                    return MISMATCH;
                else if (UnmatchedApplication)
                    return $"({AppState})";
                else
                    return AppState.ToString();
            }
        }

        public bool UnmatchedApplication { get; set; }
        public const string MISMATCH = "<mismatch>";
        /// <summary>
        /// RefreshApplicationsGrid writes this state when two controls report different states for
        /// one application; AppStateString then shows MISMATCH.
        /// </summary>
        public const ApplicationState MISMATCH_STATE = ApplicationState.UNAVAILABLE;
    }

    /// <summary>
    /// Constructing a scope sets a single static flag, and disposing it clears the flag, so it is
    /// meant for a using block; InEffect can also be set directly.
    /// </summary>
    public class PassiveScope : IDisposable
    {
        static bool _ineffect;
        public PassiveScope()
        {
            _ineffect = true;
        }
        public static bool InEffect { get => _ineffect; set => _ineffect = value; }
        void IDisposable.Dispose() { _ineffect = false; GC.SuppressFinalize(this); }
    }

    /// <summary>
    /// Names of the configuration XML elements. NOT_ESTABLISHED, PING_FAILED and INVALID_IP are
    /// bracketed status texts rather than element names; AddControlToList treats NOT_ESTABLISHED as
    /// "no protocol".
    /// </summary>
    private class XmlNames
    {
        public const string CONFIGURATION = "Configuration";
        public const string CONTROL_LIST = "ControlList";
        public const string CONTROL = "Control";
        public const string GROUP = "Group";
        public const string GROUP_POSITION = "GroupPosition";
        public const string NAME = "Name";
        public const string NICKNAME = "Nickname";
        public const string IPADDRESS = "IPAddress";
        public const string PROTOCOL = "Protocol";
        public const string APPLICATION_SIZE = "Size";
        public const string APPLICATION_DATE = "Date";
        public const string SSH_SFTP = "SSH/SFTP";
        public const string OPTIONS = "Options";
        public const string WINDOW_SIZE = "WindowSize";
        public const string HEIGHT = "Height";
        public const string WIDTH = "Width";
        public const string COLOR_THEME = "ColorTheme";
        public const string LIGHT_THEME = "Light";
        public const string DARK_THEME = "Dark";
        public const string SCAN_NETWORK = "ScanNetwork";
        public const string SPTEMP_DIR = "SPTempDir";
        public const string APPLIST_REFRESH_SECONDS = "ApplicationListRefreshSeconds";
        public const string REGISTER_PROGFILE_SECONDS = "RegisterProgFileSeconds";
        public const string DEFAULT_SESSION_TIMEOUT_MINUTES = "DefaultSessionTimeoutMinutes";
        public const string ADMINISTRATOR_SESSION_TIMEOUT_MINUTES = "AdministratorSessionTimeoutMinutes";
        public const string MAXIMUM_CACHED_IP_LIST_SIZE = "MaximumCachedIPs";
        public const string LOCALIZE_TIMESTAMPS = "LocalizeTimestamps";
        public const string VERBOSE_MESSAGES = "VerboseMessages";
        public const string DONT_CACHE_LOGIN_CREDENTIALS = "DontCacheLoginCredentials";
        public const string PDF_HELPSTRING_SUFFIX = "PdfHelpStringLaunchSuffix";
        public const string HELP_FILE_VIEWER = "HelpFileViewer";
        public const string HIDE_GRID_COLUMNS = "HideGridColumns";
        public const string CONCURRENT_MODULE_UPDATES = "ConcurrentModuleUpdates";
        public const string CONCURRENT_RTN_UPDATES = "ConcurrentRtnUpdates";
        public const string COLUMN = "Column";
        public const string GRID = "Grid";
        public const string CONTROL_GRID = "Controls";
        public const string APPLICATION_GRID = "Applications";
        public const string GUI_GRID = "GUI";
        public const string FILE_COLLECTOR_GRID = "FILE_COLLECTOR";
        public const string MULTICAST_ENDPOINT_STRING = "MulticastEndpointString";
        public const string CACHED_IP_LIST = "CachedIPs";
        public const string IP = "IP";
        public const string NOT_ESTABLISHED = "<not established>";
        public const string PING_FAILED = "<ping failed>";
        public const string INVALID_IP = "<invalid IP>";
        public const string LAST_APP_FILE_FOLDER = "LastAppFileFolder";
        public const string LAST_SP_FILE_FOLDER = "LastSPFileFolder";
    }

    /// <summary>
    /// Same pattern as PassiveScope: the static Active flag is true from construction until
    /// Dispose, and can only be read from outside.
    /// </summary>
    private class LoadingConfigurationScope : IDisposable
    {
        static bool _active;

        public static bool Active => _active;

        public LoadingConfigurationScope()
        {
            _active = true;
        }
        void IDisposable.Dispose() { _active = false; GC.SuppressFinalize(this); }
    }

    /// <summary>
    /// Service-pack install flow: pick one file, show the EULA, then either send the file to a
    /// Linux control, or expand a VxWorks pack locally and transfer it. Being async void, any
    /// exception escapes to the UI dispatcher instead of to a caller.
    /// </summary>
    private async void PromptForSPAndInstall(ControlInterface ci)
    {
        // Used as the title of every message box below; it is null if the menu header is not a
        // string.
        string spHeader = InstallServicePackMenuItem.Header as string;

        if (ci == null)
            return;

        // A VxWorks pack cannot be handled from a Linux PC, so this is rejected before any file
        // dialog opens.
        if (OperatingSystem.IsLinux() && !ConnectedControlIsLinux)
        {
            await MessageBox.Show(this, "VxWorks service packs cannot be run on a Linux PC.", spHeader, MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Forbidden);
            return;
        }

        List<FileInfo> selected = new();
        // The file filter and the starting folder both depend on the kind of control connected.
        FilePickerFileType allowed = ConnectedControlIsLinux ? XtServicePackFiles : VxServicePackFiles;
        await SelectFiles(selected, this, spHeader, allowed, LastSPFileFolder);

        // Only a single selected file proceeds; a cancelled dialog or several files return without
        // a message.
        if (selected.Count == 1)
        {
            if (!string.IsNullOrEmpty(LastSelectFilesFolder))
                LastSPFileFolder = LastSelectFilesFolder;

            EulaWindow Eula = new();
            string EulaText;
            const string LicenseAgreement = "LicenseAgreement.txt";
            // A missing or unreadable license file does not abort; its error text is shown in the
            // EULA dialog instead.
            try
            {
                EulaText = File.ReadAllText(Utility.CombinePath(Utility.InstallationFolder(), LicenseAgreement));
            }
            catch(Exception exc)
            {
                EulaText = $"Unable to read EULA text file: {exc.Message}!";
            }
            Eula.Prepare(EulaText);
            await Eula.ShowDialog(this);

            if (Eula.Accepted)
            {
                if (ConnectedControlIsLinux)
                {
                    DoShowModuleUpdatesAvailable(false);
                    // The Linux path uploads the one file with a LoadMasterPROGFile request and an
                    // empty second file list, after turning off the module-update indicator.
                    ci.SendSelectedFilesCommand(selected, new List<FileInfo>(), true, AMService.TRequest.UserREQ_LoadMasterPROGFile);
                }
                else
                {
                    if (!OperatingSystem.IsWindows())
                    {
                        await MessageBox.Show(this, "Service packs for non-Linux controls are only supported in Windows.", spHeader, MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Forbidden);
                        return;
                    }

                    // The temp folder is cleared first because success is judged only by whether
                    // it holds anything once the pack process ends; leftovers would otherwise look
                    // like a successful expansion.
                    Utility.ClearDirectory(SPTempFolder);
                    // UseShellExecute opens the pack with whatever the OS associates with its file
                    // type.
                    Process zipProcess = new()
                    {
                        StartInfo = new ProcessStartInfo()
                        {
                            UseShellExecute = true,
                            FileName = selected.First().FullName
                        }
                    };
                    bool started;
                    try
                    {
                        started = zipProcess.Start();
                    }
                    catch (Exception)
                    {
                        started = false;
                    }
                    // WaitForExit is synchronous, so the window waits here until the expansion
                    // process ends. A failed start skips the wait and falls through to the
                    // empty-folder check.
                    if (started)
                        zipProcess.WaitForExit();
                    if (Utility.IsEmpty(SPTempFolder))
                        await MessageBox.Show(this, $"The service pack \"{selected.First().Name}\" was not expanded successfully.  Please check the file and try again.", spHeader, MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Error);
                    else
                        if (await VxWorks_VerifyServicepackCompatibility(ci))
                        {
                            // Background tasks of every control interface are suspended before the
                            // transfer begins.
                            AllControlInterfaces.ForEach(aci => aci.SuspendBackgroundTasks(true));

                            this.BringIntoView();
                            VxWorks_TransferSPTempContentsToVxControl(ci, selected.First().Name);
                        }
                }
            }
        }
    }

    /// <summary>
    /// Asks for confirmation, then logs out every local control interface and disables the menu
    /// item; nothing happens while no local interface exists.
    /// </summary>
    private async void Logout(object sender, RoutedEventArgs e)
    {
        if (FirstLocalControlInterface != null)
        {
            var result = await MessageBox.Show(this, $"Please confirm that you would like to logout from \"{ApplicationsTabNameDisplay(": ")}\"", "Logout", MessageBox.MessageBoxButtons.OkCancel, MessageBox.MessageBoxIcons.Question);
            if (result == MessageBox.MessageBoxResult.Ok)
            {
                LocalControlInterfaces.ForEach(ci => ci.AMServiceLogout());
                LogoutMenuItem.IsEnabled = false;
            }
        }
    }

    /// <summary>
    /// Builds an image from the bundled save.png that is visible only while the row's
    /// SerializeControlRow is true. Each call loads a new bitmap.
    /// </summary>
    private static Control BuildSaveIndicatorCell()
    {
        Image image = new()
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://AppManager/Assets/save.png"))),
            Height = 10
        };
        image.Bind(Visual.IsVisibleProperty, new Binding(nameof(ControlRow.SerializeControlRow)));
        return image;
    }

    /// <summary>
    /// Rows of the controls grid, in their display order; the grid shows them through a
    /// collection view, so a column sort does not reorder the list itself.
    /// </summary>
    public List<ControlRow> ControlList { get; } = new();
    /// <summary>
    /// The apps view and the GUI view keep separate row lists; CurrentApplicationList picks one by
    /// GuiView.
    /// </summary>
    public List<ApplicationRow> ApplicationList { get; } = new();
    public List<ApplicationRow> GuiApplicationList { get; } = new();
    /// <summary>
    /// Created on first refresh and reused afterwards, so sort descriptions set on a view survive
    /// later refreshes.
    /// </summary>
    DataGridCollectionView? _controlsView;
    DataGridCollectionView? _applicationsView;
    DataGridCollectionView? _guiApplicationsView;
    /// <summary>
    /// Cleared by RefreshApplicationsGrid for whichever view it has just rebuilt.
    /// </summary>
    bool _applicationListChangeDetected;
    bool _guiApplicationListChangeDetected;
    /// <summary>
    /// Rows of a group being connected together, and the control-tab messages written while a
    /// connection is set up; both are dropped on disconnect.
    /// </summary>
    readonly List<ControlRow> _controlGroupRows = new();
    /// <summary>
    /// WriteMessageListToFile writes these cached lines ahead of the tab texts.
    /// </summary>
    readonly List<string> _cachedControlMessages = new();

    /// <summary>
    /// Adds a control to the grid, or updates the row that already has its IP address. "added"
    /// comes back true only for a new row, which is selected; an updated row leaves the selection
    /// alone. Rows read from a configuration file are serialized
    /// again when the configuration is written; discovered ones only once connected.
    /// </summary>
    public ControlRow? AddControlToList(bool serialize, string group, string position, string name, string nickname, string ip, string protocol, ref bool added, bool refreshGrid = true)
    {
        // An empty or null IP address creates no row, reports added as false and does not refresh
        // the grid.
        if (string.IsNullOrEmpty(ip))
        {
            added = false;
            return null;
        }
        // Exact, case-sensitive string match, returning the first row with that address.
        ControlRow? row = ControlList.FirstOrDefault(r => r.IPAddress == ip);
        if (row == null)
        {
            // Null fields are stored as empty strings, so bound cells never receive null.
            row = new ControlRow(serialize, group ?? "", position ?? "", name ?? "", nickname ?? "", ip, protocol ?? "");
            ControlList.Add(row);
            added = true;
        }
        else
        {
            // A discovered control keeps the nickname and the save mark of its existing row.
            if (!string.IsNullOrEmpty(group)) row.Group = group;
            // Empty incoming values never overwrite existing ones.
            if (!string.IsNullOrEmpty(position)) row.GroupPosition = position;
            if (!string.IsNullOrEmpty(name)) row.Name = name;
            if (!string.IsNullOrEmpty(nickname)) row.Nickname = nickname;
            // A known protocol is not replaced by the not-established placeholder.
            if (!string.IsNullOrEmpty(protocol) && protocol != XmlNames.NOT_ESTABLISHED) row.Protocol = protocol;
            // The OR keeps a row marked once it has been marked: a row that is false becomes true
            // with serialize true, and a row that is true stays true with serialize false.
            row.SerializeControlRow |= serialize;
            added = false;
        }
        if (refreshGrid)
        {
            // Only a newly added row is selected; passing null leaves the current selection.
            RefreshControlsGrid(added ? row : null);
        }
        return row;
    }

    /// <summary>
    /// Binds the grid to the view the first time, or when the grid has been given another source,
    /// then refreshes so rows and sorting match ControlList. The row brush is reapplied on every
    /// refresh.
    /// </summary>
    public void RefreshControlsGrid(ControlRow? selectRow = null)
    {
        _controlsView ??= new DataGridCollectionView(ControlList);
        if (ControlsGrid.ItemsSource != _controlsView)
        {
            ControlsGrid.ItemsSource = _controlsView;
        }
        _controlsView.Refresh();
        ControlsGrid.RowBackground = RowBrush;
        if (selectRow != null)
        {
            ControlsGrid.SelectedItem = selectRow;
        }
    }

    /// <summary>
    /// Rebuilds the application rows of the current view from the connected controls' lists.
    /// A row whose state differs between controls is shown as a mismatch.
    /// </summary>
    public void RefreshApplicationsGrid()
    {
        bool gui = GuiView;
        var list = gui ? GuiApplicationList : ApplicationList;
        var grid = gui ? GuiApplicationsGrid : ApplicationsGrid;
        // The selection is remembered by name and restored after the rebuild; if that row was
        // dropped, the lookup returns null and the selection is cleared.
        var selected = (grid.SelectedItem as ApplicationRow)?.ApplicationName;
        // Read once before any row is stamped. Rows stamped in this pass are then fresh, and rows
        // from earlier passes are not.
        var startTime = DateTime.Now;
        foreach (var ci in LocalControlInterfaces)
        {
            foreach (var application in ci.Applications)
            {
                var status = ci.ApplicationStatus(application);
                // An application that some controls of the group do not have cannot be started or stopped.
                bool unmatched = LocalControlInterfaces.Any(other => !other.Applications.Contains(application));
                var row = list.FirstOrDefault(r => r.ApplicationName == application);
                if (row == null)
                {
                    list.Add(new ApplicationRow(application, ci.ApplicationSize(application), ci.ApplicationDate(application), status, unmatched));
                }
                else if (row.IsFresh(startTime) && row.AppState != status)
                {
                    row.AppState = ApplicationRow.MISMATCH_STATE;
                }
                else if (!row.IsFresh(startTime))
                {
                    row.AppState = status;
                    row.UnmatchedApplication = unmatched;
                    row.UpdateSizeAndDate(ci.ApplicationSize(application), ci.ApplicationDate(application));
                    row.SetFresh = true;
                }
            }
        }
        // Rows no control reported this time are dropped.
        list.RemoveAll(r => !r.IsFresh(startTime));
        // Only the flag of the view that was just rebuilt is cleared.
        if (gui) _guiApplicationListChangeDetected = false; else _applicationListChangeDetected = false;

        DataGridCollectionView view = gui ? (_guiApplicationsView ??= new DataGridCollectionView(GuiApplicationList))
                                          : (_applicationsView ??= new DataGridCollectionView(ApplicationList));
        if (grid.ItemsSource != view)
        {
            grid.ItemsSource = view;
        }
        view.Refresh();
        // The grid stays hidden while no control is connected, even though its rows have been
        // rebuilt.
        grid.IsVisible = ConnectedToControl;
        if (selected != null)
        {
            grid.SelectedItem = list.FirstOrDefault(r => r.ApplicationName == selected);
        }
        // Start/stop enabling is re-evaluated after the row states have changed.
        EnableStartStop();
    }

    /// <summary>
    /// Re-sorts the grids with the sort columns the user last chose.
    /// </summary>
    void ApplyCachedSorting()
    {
        // Refresh reapplies each view's own sort descriptions; a view not yet created is skipped.
        _controlsView?.Refresh();
        _applicationsView?.Refresh();
        _guiApplicationsView?.Refresh();
    }

    /// <summary>
    /// Date cells are formatted once per row; a change of the localization option formats them
    /// again from the raw text the control sent.
    /// </summary>
    void UncacheRawTimestampsInAppLists()
    {
        // Only the display text is re-formatted from RawDate; dt is discarded, so SortableDate
        // keeps its earlier value.
        foreach (var row in ApplicationList.Concat(GuiApplicationList))
        {
            DateTime dt = DateTime.MinValue;
            row.ApplicationDate = ControlInterface.FormatDateTime(row.RawDate, ref dt);
        }
        _applicationsView?.Refresh();
        _guiApplicationsView?.Refresh();
    }

    List<ApplicationRow> CurrentApplicationList => GuiView ? GuiApplicationList : ApplicationList;
    public ApplicationRow? SelectedApplicationRow => (GuiView ? GuiApplicationsGrid : ApplicationsGrid).SelectedItem as ApplicationRow;
    /// <summary>
    /// Only primary rows count, so in the Linux apps view an active row counts only if it is a
    /// .wtoc file.
    /// </summary>
    public bool AnyApplicationIsActive => CurrentApplicationList.Any(r => r.IsActive && r.IsPrimary);
    /// <summary>
    /// False when there is no window instance.
    /// </summary>
    public static bool AnApplicationIsActive => Instance?.AnyApplicationIsActive ?? false;
    public string FirstActiveApplication => CurrentApplicationList.FirstOrDefault(r => r.IsActive && r.IsPrimary)?.ApplicationName ?? "";
    /// <summary>
    /// The selected row if it is active; otherwise the first active primary row, or an empty string
    /// if there is none.
    /// </summary>
    string GetSelectedRunningApplication => SelectedApplicationRow is ApplicationRow row && row.IsActive ? row.ApplicationName : FirstActiveApplication;
    /// <summary>
    /// Empty when nothing is selected or when the selection is active.
    /// </summary>
    string GetSelectedNotRunningApplication => SelectedApplicationRow is ApplicationRow row && !row.IsActive ? row.ApplicationName : "";

    public void RemoveSelectedControls()
    {
        // Copied into a new list so ControlList can be changed without enumerating the live
        // selection.
        var rows = ControlsGrid.SelectedItems.OfType<ControlRow>().ToList();
        // A connected control stays in the list.
        rows.RemoveAll(r => LocalControlInterfaces.Any(ci => ci.IPAddress == r.IPAddress));
        rows.ForEach(r => ControlList.Remove(r));
        if (rows.Count > 0)
        {
            // The count is taken after connected controls have been filtered out, so it reports
            // only the rows actually removed.
            AddTabWindowMessage($"Removed {rows.Count} control(s) from the control grid.{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.ControlTabOnly);
        }
        RefreshControlsGrid();
    }

    /// <summary>
    /// Adds the integer value of the direction to the row's index; a target outside 0 to Count-1
    /// leaves the list unchanged. Example: with three rows, an offset of +1 from index 2 gives
    /// target 3, and nothing moves.
    /// </summary>
    void MoveSelectedControlRow(Move direction)
    {
        if (ControlsGrid.SelectedItem is ControlRow row)
        {
            int index = ControlList.IndexOf(row);
            int target = index + (int)direction;
            if (index >= 0 && target >= 0 && target < ControlList.Count)
            {
                // Removing before inserting places the row exactly at target: moving b from
                // [a,b,c] to target 2 gives [a,c] and then [a,c,b].
                ControlList.RemoveAt(index);
                ControlList.Insert(target, row);
                // Clearing the column sort shows the list order the move changed.
                _controlsView?.SortDescriptions.Clear();
                RefreshControlsGrid(row);
            }
        }
    }

    public void MoveRowUpClick(object sender, RoutedEventArgs e) => MoveSelectedControlRow(Move.UP);
    public void MoveRowDownClick(object sender, RoutedEventArgs e) => MoveSelectedControlRow(Move.DOWN);

    /// <summary>
    /// Runs through DoInvoke and changes only the first row with the old address, then selects it;
    /// with no window instance or no match, nothing changes.
    /// </summary>
    public static void ReplaceControlIPAddress(string oldIp, string newIp)
    {
        DoInvoke(() =>
        {
            if (Instance?.ControlList.FirstOrDefault(r => r.IPAddress == oldIp) is ControlRow row)
            {
                row.IPAddress = newIp;
                Instance.RefreshControlsGrid(row);
            }
        });
    }

    /// <summary>
    /// C# remainder keeps the sign of the dividend, so -3 gives -1, which is not 0, and negative
    /// odd numbers also report true.
    /// </summary>
    public static bool IsOddNumber(int value) => value % 2 != 0;

    /// <summary>
    /// Writes the messages of both tabs, as shown, into one text file.
    /// </summary>
    void WriteMessageListToFile(string path)
    {
        // File order: the cached control messages, then the control, applications and GUI tab
        // texts, joined by newlines. A null tab text becomes an empty line, an existing file is
        // overwritten, and write errors propagate to the caller.
        var lines = new List<string>();
        lines.AddRange(_cachedControlMessages);
        lines.Add(ControlTabMessages.Text ?? "");
        lines.Add(ApplicationTabMessages.Text ?? "");
        lines.Add(GuiApplicationTabMessages.Text ?? "");
        File.WriteAllText(path, string.Join(Environment.NewLine, lines));
    }
}
