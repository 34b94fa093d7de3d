/*
 * Loads configuration files, adds controls found by multicast network scanning, manages grid
 * column visibility, and picks, sends and deletes application files on the connected controls.
 * Scanning is driven by the ScanningNetwork setter, which creates or stops an MCListener through
 * ScanControls. The listener calls the static ReceiveMulticastControlInformation, which hands the
 * data to DoInvoke and on to DoReceiveControlInformation on the window instance, and that adds the
 * control to the grid. Sending runs QueryAndSend, then a privilege check, then QueryFilesToSend
 * (which uses SelectFiles), then SendSelectedFilesCommand on one or all local control interfaces.
 * SelectFiles records the picked folder in LastSelectFilesFolder, and QueryFilesToSend copies it
 * into LastAppFileFolder for the next pick.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.X11;
using ReactiveUI;
using SecureShell;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive;
using System.Threading.Tasks;

namespace ZalvaniaManager
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared body of the two menu handlers. The picker allows a single file only, and the
        /// augment flag goes to LoadConfiguration unchanged. Because the method is async void, the
        /// try/catch is the only place its errors are caught; they replace the control tab message
        /// in error colour.
        /// </summary>
        public async void OnOpenConfiguration(object sender, RoutedEventArgs e, bool augment)
        {
            try
            {
                ReportMenuSelection(sender, e);

                var selectedFiles = new List<FileInfo>();
                await SelectFiles(selectedFiles, this,
                    "Load configuration from file",
                    ConfigurationFiles,
                    Utility.AppManagerConfigurationFolder,
                    DefaultConfigurationFile,
                    false);
                // A cancelled picker leaves the list empty, because SelectFiles clears it and adds
                // only returned items; nothing is loaded in that case.
                if (selectedFiles.Count < 1)
                {
                    if (VerboseMessages)
                    {
                        AddTabWindowMessage("No file selected" + Environment.NewLine);
                    }
                    return;
                }
                // At least one entry exists here, so First() cannot throw; the pattern still skips
                // loading if FullName is not a string.
                if (selectedFiles?.First().FullName is string filePath)
                {
                    // The picked path is checked again because the file may have been removed or
                    // renamed after it was chosen.
                    if (!File.Exists(filePath))
                    {
                        AddTabWindowMessage($"File \"{filePath}\" does not exist." + Environment.NewLine, DisplayMessageType.Replace, TargetWindow.ControlTabOnly, TextColorType.Error);
                        return;
                    }
                    LoadConfiguration(filePath, augment);
                }
            }
            catch (Exception ex)
            {
                AddTabWindowMessage("Error opening file: " + ex.Message + Environment.NewLine, DisplayMessageType.Replace, TargetWindow.ControlTabOnly, TextColorType.Error);
            }
        }
        /// <summary>
        /// The menu handlers differ only in the augment flag passed on to LoadConfiguration: true
        /// here, false for the replace handler.
        /// </summary>
        public void OnOpenConfigurationAugment(object sender, RoutedEventArgs e) => OnOpenConfiguration(sender, e, true);

        public void OnOpenConfigurationReplace(object sender, RoutedEventArgs e) => OnOpenConfiguration(sender, e, false);

        /// <summary>
        /// Adds one discovered control to the grid. The protocol label is normalised first.
        /// AddControlToList may clear the ref flag, and a null row means there is nothing to
        /// refresh or report. RefreshControlsGrid gets the row only when it was newly added,
        /// otherwise null. Example message: group "G1", position "2", name "C5" gives "Added
        /// G1-2/C5 to the control grid."; an empty group gives "Added C5 to the control grid.".
        /// </summary>
        private void DoReceiveControlInformation(string ipAddress, string protocol, string controlName, string groupName, string groupPosition)
        {   // Invoke on UI thread
            // The long protocol label from the multicast data is stored in the grid under the
            // shorter name.
            if (protocol == "VxWorks FTP/TCP Cyber")
            {
                protocol = "VxWorks Cyber";
            }
            bool added = true;
            var row = AddControlToList(false, groupName, groupPosition, controlName, "", ipAddress, protocol, ref added);
            if (row != null)
            {
                RefreshControlsGrid(added ? row : null);
                if (VerboseMessages)
                {
                    if (added)
                    {
                        AddTabWindowMessage(
                            $"Added {(string.IsNullOrEmpty(groupName) ? "" : groupName + "-" + groupPosition + "/")}{controlName} to the control grid.{Environment.NewLine}");
                    }
                }
            }
        }

        /// <summary>
        /// Static callback handed to MCListener. It goes through DoInvoke, and if Instance is null
        /// the data is dropped.
        /// </summary>
        public static void ReceiveMulticastControlInformation(string ipAddress, string protocol, string controlName, string groupName, string groupPosition)
            => DoInvoke(() => { Instance?.DoReceiveControlInformation(ipAddress, protocol, controlName, groupName, groupPosition); });

        public void SelectMulticastAdapter(object sender, RoutedEventArgs e)
        {
            SecureShell.Utility.GetAdapter(this);
        }

        /// <summary>
        /// The setter acts only when the value changes, so assigning the current value neither
        /// restarts nor stops the listener. On a change it starts or stops the listener, then
        /// updates the main-menu and context-menu headers and check marks so both menus agree.
        /// </summary>
        public bool ScanningNetwork
        {
            get => _scanningNetwork;
            set
            {
                if (_scanningNetwork != value)
                {
                    _scanningNetwork = value;
                    if (VerboseMessages)
                    {
                        AddTabWindowMessage("Network scanning " + (value ? "started" : "stopped") + Environment.NewLine);
                    }
                    ScanControls(value);
                    string menuText = value ? "Scanning network for controls..." : "Scan network for controls";
                    ScanNetworkMenuItem.Header = menuText;
                    ScanNetworkCMenuItem.Header = menuText;
                    NetworkScanMCheckMark.IsVisible = value;
                    NetworkScanCMCheckMark.IsVisible = value;
                }
            }
        }

        /// <summary>
        /// Menu handler that flips the property, which goes through the change-only setter.
        /// </summary>
        public void ToggleNetworkScanning(object sender, RoutedEventArgs e) => ScanningNetwork = !ScanningNetwork;
        /// <summary>
        /// With active true, a new MCListener is built with the static callback. Any error it
        /// reports through the ref string is shown in a message box that is not awaited. With
        /// active false, the listener is stopped and the field cleared, so a later start builds a
        /// fresh one. Exceptions from either branch are written to the tab window.
        /// </summary>
        public void ScanControls(bool active = true)
        {
            try
            {
                if (active)
                {
                    string errorMessage = "";
                    _multicastListener = new BelroVia.Models.MCListener(ReceiveMulticastControlInformation, ref errorMessage);
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        _ = MessageBox.Show(this,
                                        errorMessage,
                                        "Scan network for controls",
                                        MessageBox.MessageBoxButtons.Ok,
                                        MessageBox.MessageBoxIcons.Error);
                    }
                }
                else
                {
                    _multicastListener?.Stop();
                    _multicastListener = null;
                }
            }
            catch (Exception e)
            {
                AddTabWindowMessage($"Exception occurred while {(active ? "enabling" : "disabling")} control scanning: {e.Message}{Environment.NewLine}");
            }
        }

        /// <summary>
        /// Finds the column whose header text equals columnHeader and updates both the column and
        /// its check mark, which is visible while the column is hidden. An empty header does
        /// nothing. Only the Controls tab uses the visibility argument; the Applications and GUI
        /// tabs always flip the current state. A matching header not handled by the inner switch
        /// lets the loop go on to the next column.
        /// </summary>
        private void ChangeColumnVisibility(string columnHeader, TAB tab, Visibility visibility)
        {
            if (!string.IsNullOrEmpty(columnHeader))
            {
                switch (tab)
                {
                    case TAB.Controls:
                        foreach (var col in ControlsGrid.Columns)
                        {
                            if (Utility.HeaderAsString(col.Header) == columnHeader)
                            {
                                // Toggle falls to the default arm, so hide equals the current
                                // visibility. A visible column gives hide true, so it is hidden
                                // and its check mark shown; a hidden one is shown again.
                                bool hide = visibility switch
                                {
                                    Visibility.Hide => true,
                                    Visibility.Show => false,
                                    _ => col.IsVisible,
                                };
                                switch (columnHeader)
                                {
                                    case "Group":
                                        col.IsVisible = !hide;
                                        HideGroupCheckMark.IsVisible = hide;
                                        return;
                                    case "Nickname":
                                        col.IsVisible = !hide;
                                        HideNicknameCheckMark.IsVisible = hide;
                                        return;
                                    case "Protocol":
                                        col.IsVisible = !hide;
                                        HideProtocolCheckMark.IsVisible = hide;
                                        return;
                                }
                            }
                        }
                        break;
                    case TAB.Applications:
                        foreach (var col in ApplicationsGrid.Columns)
                        {
                            if (Utility.HeaderAsString(col.Header) == columnHeader)
                            {
                                // These tabs ignore the visibility argument and always invert the
                                // column's current state.
                                bool isVisible = col.IsVisible;
                                switch (columnHeader)
                                {
                                    case "Size":
                                        col.IsVisible = !isVisible;
                                        HideSizeCheckMark.IsVisible = isVisible;
                                        return;
                                    case "Date":
                                        col.IsVisible = !isVisible;
                                        HideDateCheckMark.IsVisible = isVisible;
                                        return;
                                }
                            }
                        }
                        break;
                    case TAB.GUI:
                        foreach (var col in GuiApplicationsGrid.Columns)
                        {
                            if (Utility.HeaderAsString(col.Header) == columnHeader)
                            {
                                bool isVisible = col.IsVisible;
                                switch (columnHeader)
                                {
                                    case "Size":
                                        col.IsVisible = !isVisible;
                                        HideGuiSizeCheckMark.IsVisible = isVisible;
                                        return;
                                    case "Date":
                                        col.IsVisible = !isVisible;
                                        HideGuiDateCheckMark.IsVisible = isVisible;
                                        return;
                                }
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Maps the clicked menu item to a column header for the selected tab and asks
        /// ChangeColumnVisibility to toggle it. An item that does not match the current tab leaves
        /// the header empty, so nothing changes.
        /// </summary>
        public void ToggleColumnVisibility(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                string columnHeader = "";
                if (Tabs.SelectedIndex == 0)
                {
                    if (item == HideGroupColumn)
                    {
                        columnHeader = Utility.HeaderAsString(CRGroup);
                    }
                    else if (item == HideNicknameColumn)
                    {
                        columnHeader = Utility.HeaderAsString(CRNickname);
                    }
                    else if (item == HideProtocolColumn)
                    {
                        columnHeader = Utility.HeaderAsString(CRProtocol);
                    }
                }
                else if (Tabs.SelectedIndex == 1)
                {
                    if (item == HideSizeColumn)
                    {
                        columnHeader = Utility.HeaderAsString(ARSize);
                    }
                    else if (item == HideDateColumn)
                    {
                        columnHeader = Utility.HeaderAsString(ARDate);
                    }
                }
                else if (Tabs.SelectedIndex == 2)
                {
                    // The GUI tab reuses the ARSize and ARDate headers, so it only matches
                    // GuiApplicationsGrid columns whose header text is the same.
                    if (item == HideGuiSizeColumn)
                    {
                        columnHeader = Utility.HeaderAsString(ARSize);
                    }
                    else if (item == HideGuiDateColumn)
                    {
                        columnHeader = Utility.HeaderAsString(ARDate);
                    }
                }

                // The tab index is cast straight to TAB, so indices 0 to 2 must line up with
                // TAB.Controls, TAB.Applications and TAB.GUI.
                ChangeColumnVisibility(columnHeader, (TAB)Tabs.SelectedIndex, Visibility.Toggle);
            }
        }

        /// <summary>
        /// Each getter builds a new FilePickerFileType on every access. The primary type goes
        /// before "All files" in the picker helpers below.
        /// </summary>
        public static FilePickerFileType VxServicePackFiles { get => new("Servicepack files") { Patterns = new[] { "*.exe" } }; }
        public static FilePickerFileType XtServicePackFiles { get => new(MASTERPROG_IMAGE_FILES) { Patterns = new[] { "*.prog" } }; }
        public static FilePickerFileType VxApplicationFiles { get => new("Application files") { Patterns = new[] { "*.out", "*.logConfig" } }; }
        public static FilePickerFileType VxSAMApplicationFiles { get => new("Secure App. files") { Patterns = new[] { "*.out.enc", "*.logConfig", "*.aef" } }; }
        public static FilePickerFileType XtApplicationFiles { get => new("Application files") { Patterns = new[] { "*.prog", "*.logConfig" } }; }
        public static FilePickerFileType GuiApplicationFiles { get => new("GUI App. files") { Patterns = new[] { "*.wgui" } }; }
        public static FilePickerFileType CertificateFiles { get => new("Certificate/Key files") { Patterns = new[] { "*.crt", "*.key", "*.pem" } }; }

        public static async Task<string?> SelectSaveFile(Window window, string title, FilePickerFileType? primaryFilter, string initialFolder = "", string initialFile = "")
        {
            // "All files" is always offered, after the primary type; a cancelled picker gives null.
            var initialStorageFolder = string.IsNullOrEmpty(initialFolder) ? null : await window.StorageProvider.TryGetFolderFromPathAsync(initialFolder);
            var filtersList = new List<FilePickerFileType>() { FilePickerFileTypes.All };
            if (primaryFilter != null)
            {
                filtersList.Insert(0, primaryFilter);
            }
            // Only the file name part of initialFile is suggested, so a full path passed in
            // contributes just its last segment.
            var storageFile = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions()
            {
                Title = title,
                SuggestedStartLocation = initialStorageFolder,
                SuggestedFileName = Path.GetFileName(initialFile),
                FileTypeChoices = filtersList
            });
            // LocalPath turns the picked item's URI into a plain file-system path.
            return storageFile?.Path.LocalPath;
        }

        /// <summary>
        /// Results are returned through selectedFiles, which is cleared first so the caller sees
        /// only this pick. It stays empty when window is null or the picker returns nothing. Unlike
        /// SelectSaveFile, initialFolder is passed to TryGetFolderFromPathAsync even when empty.
        /// </summary>
        public static async Task SelectFiles(List<FileInfo> selectedFiles, Window window, string title, FilePickerFileType? primaryFilter, string initialFolder = "", string initialFile = "", bool allowMultiple = true)
        {
            selectedFiles.Clear();
            if (window != null)
            {
                {
                    var initialStorageFolder = await window.StorageProvider.TryGetFolderFromPathAsync(initialFolder);
                    var filtersList = new List<FilePickerFileType>() { FilePickerFileTypes.All };
                    if (primaryFilter != null)
                    {
                        filtersList.Insert(0, primaryFilter);
                    }
                    var storageItems = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions()
                    {
                        Title = title,
                        AllowMultiple = allowMultiple,
                        SuggestedStartLocation = initialStorageFolder,
                        FileTypeFilter = filtersList
                    });
                    if (storageItems != null)
                    {
                        selectedFiles.AddRange(storageItems.Select(f => new FileInfo(f.Path.LocalPath)).ToList());
                        // The folder of the first picked file becomes LastSelectFilesFolder. If
                        // the picker returned no items, the previous value is kept.
                        LastSelectFilesFolder = selectedFiles.FirstOrDefault()?.Directory?.FullName ?? LastSelectFilesFolder;
                    }
                }
            }
        }

        /// <summary>
        /// Fills the two caller-owned lists from one picker session. Both are cleared first, so
        /// after a cancel or an exception they are empty. For a Linux control, each file for which
        /// IsXtApplicationFile returns true goes into progFilesToSend and the rest into
        /// otherFilesToSend; for other controls all files go into otherFilesToSend.
        /// </summary>
        public async Task QueryFilesToSend(ControlInterface? ci, List<FileInfo> progFilesToSend, List<FileInfo> otherFilesToSend)
        {
            if (ci == null)
            {
                AddTabWindowMessage("No control connected." + Environment.NewLine, DisplayMessageType.Replace, TargetWindow.ApplicationsTabOnly, TextColorType.Error);
                return;
            }

            try
            {
                progFilesToSend.Clear();
                otherFilesToSend.Clear();
                var selectedFiles = new List<FileInfo>();
                // Filter precedence: the GUI view uses GUI files, then a Linux control uses the
                // .prog set, then a SAM-enabled control uses the encrypted set, and anything else
                // uses the plain .out set.
                var fileFilterType = GuiView ? GuiApplicationFiles : (ConnectedControlIsLinux ? XtApplicationFiles : (ci.SamEnabled ? VxSAMApplicationFiles : VxApplicationFiles));
                await SelectFiles(selectedFiles, this, "Select files", fileFilterType, LastAppFileFolder);
                // The picked folder is remembered so the next send starts there.
                if (!string.IsNullOrEmpty(LastSelectFilesFolder))
                    LastAppFileFolder = LastSelectFilesFolder;

                if (selectedFiles.Count > 0)
                {
                    if (ConnectedControlIsLinux)
                    {
                        foreach (var f in selectedFiles)
                        {
                            if (ci.IsXtApplicationFile(f.Name))
                            {
                                progFilesToSend.Add(f);
                            }
                            else
                            {
                                otherFilesToSend.Add(f);
                            }
                        }
                        if (progFilesToSend.Count + otherFilesToSend.Count == 0)
                        {
                            AddTabWindowMessage("No files to send" + Environment.NewLine, DisplayMessageType.Replace, TargetWindow.ApplicationsTabOnly, TextColorType.Error);
                        }
                    }
                    else
                    {
                        otherFilesToSend.AddRange(selectedFiles);
                    }
                }
            }
            catch (Exception ex)
            {
                AddTabWindowMessage("Error selecting files to send: " + ex.Message + Environment.NewLine, DisplayMessageType.Replace, TargetWindow.ApplicationsTabOnly, TextColorType.Error);
            }
        }

        /// <summary>
        /// Does nothing for a null ci or when the write-level privilege check fails. ci alone
        /// drives file selection (its SamEnabled and IsXtApplicationFile). With allLocalControls,
        /// the same two lists go to every entry of LocalControlInterfaces; otherwise they go only
        /// to ci. Sending is skipped when both lists are empty, for example after a cancelled
        /// picker.
        /// </summary>
        private async void QueryAndSend(ControlInterface? ci, bool allLocalControls)
        {
            if (ci != null)
                if (await CheckPrivilege("Send files", ControlInterface.SecurityLevels.WriteLevel, null))
                {
                    List<FileInfo> progFilesToSend = new();
                    List<FileInfo> otherFilesToSend = new();
                    await QueryFilesToSend(ci, progFilesToSend, otherFilesToSend);
                    if (progFilesToSend.Count + otherFilesToSend.Count > 0)
                    {
                        if (allLocalControls)
                        {
                            LocalControlInterfaces.ForEach(g_ci => g_ci.SendSelectedFilesCommand(progFilesToSend, otherFilesToSend, false, AMService.TRequest.UserREQ_NewApplicationSetup));
                        }
                        else
                        {
                            ci.SendSelectedFilesCommand(progFilesToSend, otherFilesToSend, false, AMService.TRequest.UserREQ_NewApplicationSetup);
                        }
                    }
                }
        }
        /// <summary>
        /// Uses the first local control to choose files, then sends them to all local controls; the
        /// static QueryAndSendFiles below sends only to the given control.
        /// </summary>
        public void SendFilesCommand(object sender, RoutedEventArgs e) => QueryAndSend(FirstLocalControlInterface, true);
        public static void QueryAndSendFiles(ControlInterface? ci) { if (Instance != null) Instance.QueryAndSend(ci, false); }


        /// <summary>
        /// Runs the folder-explore command on each local control interface, passing this window.
        /// </summary>
        public void ExploreApplicationFolderCommand(object sender, RoutedEventArgs e) => LocalControlInterfaces.ForEach((ci) => ci.ExploreApplicationFolderCommand(this));

        /// <summary>
        /// Needs a selection and write privilege. Every selected row must be STOPPED; the first row
        /// that is not stops the whole operation before anything is deleted. Names are collected
        /// without duplicates, confirmed in one dialog, and the same list is then removed on every
        /// local control interface.
        /// </summary>
        public async void DeleteSelectedApplicationsCommand(object sender, RoutedEventArgs e)
        {
            DataGrid grid = GuiView ? GuiApplicationsGrid : ApplicationsGrid;
            string applications = GuiView ? GUI_APPLICATIONS : "applications";
            if (grid.SelectedItems.Count > 0)
            {
                var title = "Delete selected " + applications;
                if (await CheckPrivilege(title, ControlInterface.SecurityLevels.WriteLevel, null))
                {
                    List<string> filesToDelete = new();
                    string displayNames = Environment.NewLine;
                    foreach (ApplicationRow row in grid.SelectedItems)
                    {
                        if (row.AppStateString != AMService.ApplicationState.STOPPED.ToString())
                        {
                            await MessageBox.Show(this, "Application \"" + row.ApplicationName + "\" is not stopped, so its file(s) may not be deleted!", title, MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.None);
                            return;
                        }
                        string fileName = row.ApplicationName;
                        if (ConnectedControlIsLinux && !GuiView)
                        {
                            // On a Linux control outside the GUI view, the grid shows ".wtoc"
                            // names, but the ".prog" file is deleted; for example "app.wtoc"
                            // becomes "app.prog".
                            fileName = fileName.Replace(".wtoc", ".prog");
                        }
                        if (!filesToDelete.Contains(fileName))
                        {
                            filesToDelete.Add(fileName);
                        }
                        displayNames = displayNames + " - " + row.ApplicationNameDisplay + Environment.NewLine;
                        // This runs before the confirmation dialog, so the rows it reaches have
                        // SetFresh cleared even if the user then cancels.
                        row.SetFresh = false;
                    }
                    MessageBox.MessageBoxResult result = await MessageBox.Show(this, "Would you like to remove the following selected " + applications + "?" + displayNames, title,
                        MessageBox.MessageBoxButtons.OkCancel, MessageBox.MessageBoxIcons.Question);
                    if (result == MessageBox.MessageBoxResult.Ok)
                    {
                        LocalControlInterfaces.ForEach((ci) => ci.RemoveApplicationFiles(filesToDelete));
                    }
                }
            }
        }

        /// <summary>
        /// IP address of each row in ControlList, in list order. The static wrapper gives null when
        /// there is no window instance.
        /// </summary>
        List<string> GetAvailableControls => ControlList.Select(row => row.IPAddress).ToList();
        public static List<string>? AvailableControls => Instance?.GetAvailableControls;

        public static List<string>? CachedIPs => _cachedIPs;

        /// <summary>
        /// Keeps only the first _maximumCachedIPs entries. AddToCachedIPs inserts at the front, so
        /// these are the most recent. Example: a limit of 10 with 11 entries keeps indices 0 to 9
        /// and drops the oldest. The null-forgiving operator means _cachedIPs must already be set.
        /// </summary>
        public void ManageCachedIPs()
        {
            if (_cachedIPs!.Count > _maximumCachedIPs)
            {
                _cachedIPs = _cachedIPs.GetRange(0, _maximumCachedIPs);
            }
        }

        /// <summary>
        /// Most-recently-used list: an existing entry is removed and reinserted at index 0, so each
        /// address appears once, and the list is then trimmed.
        /// </summary>
        public void AddToCachedIPs(string ip)
        {
            if (_cachedIPs!.Contains(ip))
            {  // already exists... remove it
                _cachedIPs.Remove(ip);
            }
            // move to the top
            _cachedIPs.Insert(0, ip);
            ManageCachedIPs();
            // Clearing ItemsSource before assigning a fresh array makes the list box rebind to the
            // new order.
            IPAddressListBox.ItemsSource = null;
            IPAddressListBox.ItemsSource = _cachedIPs.ToArray();
        }

        /// <summary>
        /// Only a value that parses as an IP address is stored, and MCListener.NetworkEndpoint is
        /// updated with it, so the two stay in step. A bad value is logged and the previous
        /// endpoint is kept. The getter uses the null-forgiving operator, so it returns null if
        /// nothing has been set.
        /// </summary>
        public static string MulticastEndpointString
        {
            get => _multicastEndpointString!;
            set
            {
                if (IPAddress.TryParse(value, out IPAddress? endpoint))
                {
                    _multicastEndpointString = value;
                    BelroVia.Models.MCListener.NetworkEndpoint = endpoint;
                }
                else
                {
                    Utility.AddToApplicationLog($"Ignoring bad value for MulticastEndpointString ({value}) from configuration file!" + Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// The null-forgiving operator only silences the compiler warning, so this returns null
        /// whenever Instance is null.
        /// </summary>
        public static Window ParentWindow => Instance!; 
    }
}
