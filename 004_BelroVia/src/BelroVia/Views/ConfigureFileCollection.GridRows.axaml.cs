/*
 * Builds, edits, loads and checks the rows of a file-collection configuration grid, where each
 * ConfigurationRow describes one control to collect files from. Rows come from a connected control
 * interface, from a blank entry filled with defaults through PopulateRowFromControlInterface, or
 * from an XML file through LoadConfiguration. LoadConfiguration first overwrites the shared
 * Defaults values and then uses them as the fallback for every missing Control attribute. Grid
 * event handlers toggle boolean cells on tap, reorder or remove rows, and move the default-row
 * mark so that a remaining row carries it. Most edits end with EnableSaveButton(true), while a
 * finished load posts EnableSaveButton(false).
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using SecureShell;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using static ZalvaniaManager.MessageBox;
using DynamicData;
using ZalvaniaManager;

namespace BelroVia.Views
{
    public partial class ConfigureFileCollection : Window
    {
        /// <summary>
        /// Fills a row's connection, credential and folder fields either from a live control
        /// interface or, when it is null, from Defaults and per-protocol folder values. The per-row
        /// collection options are overwritten only when newRow is true. For example, AddDefaultRow
        /// passes null, a fresh row and true, so every field comes from defaults. The method ends
        /// by refreshing the grid and enabling save, so a caller that fills several rows refreshes
        /// once per row.
        /// </summary>
        private void PopulateRowFromControlInterface(ControlInterface? controlInterface,
                                                 ConfigurationRow row, bool newRow,
                                                 string protocol)
        {
            // The protocol is stored first. In the null-interface branch it is replaced with
            // Defaults.Protocol when the caller passed an empty or null string.
            row.Protocol = protocol;

            if (controlInterface != null)
            {
                // BackupIP is not assigned in this branch, so a row filled from a live interface
                // keeps whatever BackupIP value it already held.
                row.ControlName = controlInterface.ControlName;
                row.IP = controlInterface.IPAddress;

                // The comparison is exact and case-sensitive. Only the literal "Administrator" is
                // swapped for the "<not specified>" placeholder, and the same placeholder stands
                // in for the password, so no real password is encrypted for that account.
                if (controlInterface.AccountName == "Administrator")
                {
                    row.AccountName = "<not specified>";     // "Administrator" not allowed!
                    row.AccountPasswordEncrypted = "<not specified>";
                }
                else
                {
                    row.AccountName = controlInterface.AccountName;
                    // The plain password from the interface is stored only in its encrypted form,
                    // produced by EncryptPassword.
                    row.AccountPasswordEncrypted = EncryptPassword(controlInterface.Password);
                }

                row.GroupName = controlInterface.Group;
                row.ApplicationFolder = controlInterface.ApplicationProgramsFolder;
                row.ApplicationDataFolder = controlInterface.ApplicationDataFolder;
                row.RamDatalogFolder = controlInterface.RamDatalogFolder;
                row.NvDatalogFolder = controlInterface.NvDatalogFolder;
                row.SystemlogsFolder = controlInterface.SystemLogsFolder;
                // The warning flag is true only for SFTP rows whose fingerprint status is anything
                // other than VERIFIED_AND_CACHED. An FTP row from a live interface never gets the
                // warning.
                row.UncachedPkiFingerprint = (protocol == "SFTP" && controlInterface.FingerprintStatus != Fingerprint.FingerprintStatus.VERIFIED_AND_CACHED);
            }
            else
            {
                row.ControlName = ConfigureFileCollection.Defaults.ControlName;
                row.IP = ConfigureFileCollection.Defaults.IP;
                row.GroupName = ConfigureFileCollection.Defaults.Group;
                row.BackupIP = ConfigureFileCollection.Defaults.BackupIP;
                row.AccountName = ConfigureFileCollection.Defaults.AccountName;
                row.AccountPasswordEncrypted = ConfigureFileCollection.Defaults.AccountPasswordEncrypted;

                // FTP rows get fixed folder paths here rather than the Defaults folder values that
                // a loaded file may have changed. Only the RAM datalog folder comes from a
                // ControlInterface constant.
                if (protocol == "FTP")
                {
                    row.ApplicationFolder = "/HD1/Obtanix/Applications/";
                    row.ApplicationDataFolder = "/HD1/Obtanix/Applications/";
                    row.RamDatalogFolder = ControlInterface.DEFAULT_FTP_RAMLOG_FOLDER;
                    row.NvDatalogFolder = "/HD1/Obtanix/Applications/";
                    row.SystemlogsFolder = @"/HD1FX/Logs/";
                    row.UncachedPkiFingerprint = false;
                }
                else
                {
                    // This branch handles both "SFTP" and an empty protocol. Both receive the
                    // Defaults folders and start with the fingerprint warning set, because no
                    // cached fingerprint can be known for a control that was not connected.
                    if (String.IsNullOrEmpty(protocol))
                    {
                        row.Protocol = ConfigureFileCollection.Defaults.Protocol;
                    }
                    row.ApplicationFolder = ConfigureFileCollection.Defaults.ApplicationFolder;
                    row.ApplicationDataFolder = ConfigureFileCollection.Defaults.ApplicationDataFolder;
                    row.RamDatalogFolder = ConfigureFileCollection.Defaults.RamDatalogFolder;
                    row.NvDatalogFolder = ConfigureFileCollection.Defaults.NvDatalogFolder;
                    row.SystemlogsFolder = ConfigureFileCollection.Defaults.SystemLogsFolder;
                    row.UncachedPkiFingerprint = true;
                }
                
            }

            // For an existing row (newRow false), the collection and path options are left as they
            // were, and only identity, credentials and folders are refreshed.
            if (newRow)
            {
                row.UpdateInterval = ConfigureFileCollection.Defaults.UpdateInterval;
                row.MinimumSystemInfoCreationMinutes = ConfigureFileCollection.Defaults.MinimumSystemInfoCreationMinutes;
                row.CollectDatalogFiles = ConfigureFileCollection.Defaults.CollectDatalogFiles;
                row.CollectApplicationFiles = ConfigureFileCollection.Defaults.CollectApplicationFiles;
                row.CollectSystemlogFiles = ConfigureFileCollection.Defaults.CollectSystemlogFiles;
                row.CollectSettingsFiles = ConfigureFileCollection.Defaults.CollectSettingsFiles;
                row.IncludeDateInPath = ConfigureFileCollection.Defaults.IncludeDateInPath;
                row.IncludeGroupInPath = ConfigureFileCollection.Defaults.IncludeGroupInPath;
                row.DatalogDeleteFiles = ConfigureFileCollection.Defaults.DatalogDeleteFiles;
                row.ControlTimeIsUTC = ConfigureFileCollection.Defaults.ControlTimeIsUTC;
                row.DatalogFilenamesNotLocalized = ConfigureFileCollection.Defaults.DatalogFilenamesNotLocalized;
                row.NotifyControlUponCollection = ConfigureFileCollection.Defaults.NotifyControlUponCollection;

                // The count is taken before the caller adds the row to ConfigurationList. With an
                // empty list the count is 0, so the first row becomes the default; with two rows
                // already present the count is 2 and the new row is not the default.
                row.IsDefaultConfiguration = (ConfigurationList.Count < 1);     // First row entered is the default;
            }

            RefreshGrid();

            EnableSaveButton(true);
        }

        /// <summary>
        /// Holds the grid's rows in display order. Row numbers in error reports, moves, removal and
        /// default-row promotion all act on this order directly.
        /// </summary>
        public ObservableCollection<ConfigurationRow> ConfigurationList { get; }

        /// <summary>
        /// Runs whenever the grid prepares a row, so the background follows the row's current index
        /// rather than its data. Rows whose data context is not a ConfigurationRow keep their
        /// existing background.
        /// </summary>
        private void OnLoadingRow(object? sender, DataGridRowEventArgs e)
        {
            var dataContext = e.Row.DataContext;
            if (dataContext is ConfigurationRow row)
            {
                ((TemplatedControl)e.Row).Background = (MainWindow.IsOddNumber(e.Row.Index)) ? MainWindow.AltRowBrush : MainWindow.BackgroundBrush; ;
            }
        }

        /// <summary>
        /// Every finished cell edit enables save, even one that left the value unchanged.
        /// </summary>
        private void OnCellEditEnded(object? sender, DataGridCellEditEndedEventArgs e)
        {
            EnableSaveButton(true);
        }

        /// <summary>
        /// The remove button is enabled exactly while at least one row is selected.
        /// </summary>
        public void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            RemoveSelected.IsEnabled = (bool)(ConfigurationGrid.SelectedItems.Count > 0);
        }


        /// <summary>
        /// A tap on a cell in one of the boolean columns flips that row's flag instead of entering
        /// edit mode. The column is identified by its header text, which must also appear in
        /// BooleanColumnHeaders.List. A header that is listed there but has no case below returns
        /// early, without a refresh or enabling save.
        /// </summary>
        public void OnClickedConfigurationGrid(object? sender, TappedEventArgs e)
        {
            var row = ConfigurationGrid.SelectedItem as ConfigurationRow;
            if (row != null)
            {
                if (ConfigurationGrid.CurrentColumn != null)
                {
                    // Headers are compared as strings, so the case labels must match the header
                    // text exactly, including the embedded "\n" line breaks.
                    string? columnHeader = Utility.HeaderAsString(ConfigurationGrid.CurrentColumn.Header);
                    if (BooleanColumnHeaders.List.Contains(columnHeader))
                    {
                        switch (columnHeader)
                        {
                            case "Collect\nDatalog\nfiles":
                                row.CollectDatalogFiles = !row.CollectDatalogFiles;
                                break;
                            case "Collect\nApp.\nfiles":
                                row.CollectApplicationFiles = !row.CollectApplicationFiles;
                                break;
                            case "Collect\nSystem\nlogs":
                                row.CollectSystemlogFiles = !row.CollectSystemlogFiles;
                                break;
                            case "Collect\nSettings\nfiles":
                                row.CollectSettingsFiles = !row.CollectSettingsFiles;
                                break;
                            case "Path\nincludes\nGroup":
                                row.IncludeGroupInPath = !row.IncludeGroupInPath;
                                break;
                            case "Path\nincludes\nDate":
                                row.IncludeDateInPath = !row.IncludeDateInPath;
                                break;
                            case "Delete\ndatalog files\nafter collect":
                                row.DatalogDeleteFiles = !row.DatalogDeleteFiles;
                                break;
                            case "Notify\ncontrol upon\ncollect":
                                row.NotifyControlUponCollection = !row.NotifyControlUponCollection;
                                break;
                            case "Control\ntime is\nUTC":
                                row.ControlTimeIsUTC = !row.ControlTimeIsUTC;
                                break;
                            case "Datalog\nfilenames\nnot localized":
                                row.DatalogFilenamesNotLocalized = !row.DatalogFilenamesNotLocalized;
                                break;
                            // The warning column reacts only when the row carries the warning. A
                            // plain click explains the symbol, and a Control-click clears the flag
                            // after showing a caution.
                            case "△":
                                if (row.UncachedPkiFingerprint)
                                {
                                    string caption = $"PKI fingerprint warning";

                                    if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && row.UncachedPkiFingerprint)
                                    {
                                        // The message box is not awaited, so the flag is cleared
                                        // at once while the message is still on screen.
                                        MessageBox.Show(this, "Removing PKI fingerprint warning." + Environment.NewLine +
                                            "While the PKI fingerprint remains un-cached, files will not be collected from this control!", caption, MessageBoxButtons.Ok, MessageBoxIcons.Warning);
                                        row.UncachedPkiFingerprint = false;
                                    }
                                    else
                                    {
                                        MessageBox.Show(this, $"A warning symbol in this column indicates that the control's PKI fingerprint may not yet have been verified and cached." + Environment.NewLine + "An un-cached PKI fingerprint will prevent PelteVik from collecting from the control." +
                                            $"{Environment.NewLine}{Environment.NewLine}(Control-click on this item to remove the warning)",
                                            caption, MessageBoxButtons.Ok, MessageBoxIcons.Info);
                                    }
                                }
                                break;
                            // Makes the tapped row the only default by clearing the mark on every
                            // other row first. Tapping the row that is already default changes
                            // nothing, but still falls through to the refresh and enables save.
                            case "★":
                                if (!row.IsDefaultConfiguration)
                                {
                                    foreach (var item in ConfigurationList)
                                    {
                                        if (item.IsDefaultConfiguration)
                                        {
                                            item.IsDefaultConfiguration = false;
                                        }
                                    }
                                    row.IsDefaultConfiguration = true;
                                }
                                break;
                            default:
                                return;
                        }

                        // Both toggles and default changes reach this point. RefreshCommand
                        // redraws the grid so the flipped value shows, and save becomes available.
                        RefreshCommand(sender, e);
                        EnableSaveButton(true);
                    }
                }
            }
        }

        /// <summary>
        /// Turns the window's Closed event into an awaitable task whose result is whatever _result
        /// holds when the window closes. With a parent the window is shown modally over it; without
        /// one it is shown modeless. In both cases the task completes only on close. TrySetResult
        /// keeps a second Closed notification from throwing.
        /// </summary>
        public static Task<MessageBoxResult> Show(Window? parent, ConfigureFileCollection dialog)
        {
            var tcs = new TaskCompletionSource<MessageBoxResult>();
            dialog.Closed += (sender, args) =>
            {
                tcs.TrySetResult(_result);
            };
            if (parent != null)
                dialog.ShowDialog(parent);
            else
                dialog.Show();
            return tcs.Task;
        }

        /// <summary>
        /// Moves the selected row by the enum value of increment, cast to an int offset. It returns
        /// false, with no change, when nothing is selected or the target index falls outside the
        /// list. For example, moving the row at index 0 by a negative offset gives a target below
        /// 0, so nothing happens.
        /// </summary>
        private bool MoveSelectedConfigRow(Move increment)
        {
            var row = ConfigurationGrid.SelectedItem as ConfigurationRow;
            if (row != null)
            {
                int idx = ConfigurationList.IndexOf(row);
                int target = idx + (int)increment;
                if ((target >= 0) && (target < ConfigurationList.Count))
                {
                    ConfigurationList.Move(idx, target);

                    EnableSaveButton(true);
                    RefreshGrid();

                    // The moved row is selected again after the refresh, so repeated Ctrl+Up or
                    // Ctrl+Down presses keep acting on the same row.
                    ConfigurationGrid.SelectedItem = row;
                    return true;
                }
            }
            return false;
        }

        public void MoveRowUpClick(object? sender, RoutedEventArgs e)
        {
            MoveSelectedConfigRow(Move.UP);
        }

        public void MoveRowDownClick(object? sender, RoutedEventArgs e)
        {
            MoveSelectedConfigRow(Move.DOWN);
        }

        /// <summary>
        /// Plain F1, F5 and Delete, and Control with Up or Down, are the only combinations acted
        /// on. Any other modifier mix is ignored apart from the timeout reset at the end.
        /// </summary>
        public void OnKeyPressed(object? sender, KeyEventArgs e)
        {
            if (e.KeyModifiers == KeyModifiers.None)
            {
                switch (e.Key)
                {
                    case Key.F1:
                        HelpCommand(sender, e);
                        break;
                    case Key.F5:
                        RefreshCommand(sender, e);
                        break;
                    case Key.Delete:
                        // Delete removes rows only while the grid itself has focus, so pressing
                        // Delete in a text box does not remove a row.
                        if (ConfigurationGrid.IsFocused)
                        {
                            RemoveSelectedCommand(sender, e);
                        }
                        break;
                    default:
                        break;
                }
            }
            else if (e.KeyModifiers == KeyModifiers.Control)
            {
                switch (e.Key)
                {
                    case Key.Down:
                        MoveRowDownClick(sender, e);
                        // Marking the event handled keeps the grid from also moving its own
                        // selection for the same arrow key.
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
            // This runs after every key press, whether or not the key was acted on, and is skipped
            // when no control interface exists.
            _controlInterface?.ResetLastSessionActiveTime();             /// Reset the external communication timeout
        }

        /// <summary>
        /// Removes every selected row. If the default row was among them and rows remain, the new
        /// first row becomes the default. For example, with rows A (default), B and C and a
        /// selection of A and C, only B remains and B becomes the default.
        /// </summary>
        public void RemoveSelectedCommand(object? sender, RoutedEventArgs e)
        {
            // The rows are collected into a separate list first, so the removal does not run while
            // SelectedItems is being enumerated.
            var selectedRows = new List<ConfigurationRow>();

            bool defaultRowRemoved = false;
            foreach (ConfigurationRow row in ConfigurationGrid.SelectedItems)
            {
                selectedRows.Add(row);
                defaultRowRemoved |= row.IsDefaultConfiguration;
            }

            if (selectedRows.Count > 0)
            {
                ConfigurationList.RemoveMany(selectedRows);
                EnableSaveButton(true);
            }

            // Removing every row leaves no default to promote, and the next row added becomes the
            // default through the empty-list check in PopulateRowFromControlInterface.
            if (defaultRowRemoved && ConfigurationList.Count > 0)
            {
                ConfigurationList.First().IsDefaultConfiguration = true;
                RefreshCommand(sender, e);
            }
        }

        /// <summary>
        /// True whenever at least one row exists. TemplateRowType is fixed to "SFTP", so the
        /// template wording in AddOfflineCommand applies only to SFTP requests.
        /// </summary>
        private bool TemplateRowEstablished { get { return ConfigurationList.Count > 0; } }
        private static string TemplateRowType { get { return "SFTP"; } }

        /// <summary>
        /// The row is populated before it is added, so its default check counts only the rows
        /// already present.
        /// </summary>
        private void AddDefaultRow(string protocol)
        {
            ConfigurationRow row = new ConfigurationRow();

            PopulateRowFromControlInterface(null, row, true, protocol);
            ConfigurationList.Add(row);
        }

        /// <summary>
        /// Asks the user to confirm adding a blank row for the given protocol and adds it on Yes.
        /// The message names where common values come from. SFTP requests with rows present point
        /// at the default row number, FTP requests always name typical values, and an empty SFTP
        /// list names typical values for "XT".
        /// </summary>
        private async void AddOfflineCommand(string protocol)
        {
            string title = $"Add {protocol} control for collection";
            string message = $"It is best to use the \"{AddOnlineButton.Content}\" button above to add configuration information from a connected control.  However, it is possible to add a blank/default entry and then fill in the required information." + Environment.NewLine;

            if (TemplateRowEstablished && TemplateRowType == protocol)
                message += $"(Common values will be copied from the {protocol} control row with a pin in the first column (currently row #{ConfigureFileCollection.Defaults.DefaultRowNumber}))."
                            + Environment.NewLine +
                            $"{Environment.NewLine}Would you like to create a blank/default {protocol} control entry for editing?";
            else
            {
                // Only the wording changes here. The values actually used come from
                // PopulateRowFromControlInterface with a null interface.
                string defaultType = protocol == "SFTP" ? "XT" : protocol;

                message += $"(Common values will be copied from typical values for an {defaultType} control).";
                message += $"{Environment.NewLine}{Environment.NewLine}Would you like to create a blank/default {protocol} control entry for editing?";
            }

            var result = await MessageBox.Show(this, message, title, MessageBoxButtons.YesNo, MessageBoxIcons.Question);
            if (result == MessageBoxResult.Yes)
            {
                AddDefaultRow(protocol);
            }
        }

        public void AddSftpOfflineCommand(object? sender, RoutedEventArgs e)
        {
            AddOfflineCommand("SFTP");
        }

        public void AddFtpOfflineCommand(object? sender, RoutedEventArgs e)
        {
            AddOfflineCommand("FTP");
        }

        /// <summary>
        /// Returns the attribute's text, or defaultValue when the node has no attributes or lacks
        /// this one. An attribute that is present but empty returns the empty string, not the
        /// default.
        /// </summary>
        static private string StringFromXmlNodeAttribute( XmlNode node, string attributeName, string defaultValue)
        {
            if (node.Attributes != null)
            {
                if (node.Attributes[attributeName] != null)
                {
                    return node.Attributes[attributeName]?.Value ?? defaultValue;
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns defaultValue when the attribute is absent or its text cannot be converted. For
        /// example, "abc" or "2147483648" (above int range) throw inside Convert.ToInt32, the empty
        /// catch swallows the exception, and defaultValue is returned.
        /// </summary>
        static private int IntFromXmlNodeAttribute(XmlNode node, string attributeName, int defaultValue)
        {
            if (node.Attributes != null)
            {
                if (node.Attributes[attributeName] != null)
                {
                    try
                    {
                        return Convert.ToInt32(node.Attributes[attributeName]?.Value);
                    }
                    catch
                    {
                    }
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Convert.ToBoolean accepts only "true" or "false" in any letter case, with surrounding
        /// spaces allowed. Values such as "1" or "yes" throw, and defaultValue is returned instead.
        /// </summary>
        static private bool BoolFromXmlNodeAttribute(XmlNode node, string attributeName, bool defaultValue)
        {
            if (node.Attributes != null)
            {
                if (node.Attributes[attributeName] != null)
                {
                    try
                    {
                        return Convert.ToBoolean(node.Attributes[attributeName]?.Value);
                    }
                    catch
                    {
                    }
                }
            }
            return defaultValue;
        }


        /// <summary>
        /// Replaces the grid and the shared Defaults values with those from an XML file. It returns
        /// false when the file does not exist or an exception escapes the inner handlers. It
        /// returns true otherwise, even when the file has no FileCollectionConfiguration root and
        /// nothing was changed.
        /// </summary>
        private bool LoadConfiguration(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }

            // The whole load runs inside this scope, and the using block disposes it on every exit
            // path, including the early return in the catch.
            using (new LoadingConfigurationScope())
            {
                try
                {
                    /// Set default values in case they are not listed in the .xml file
                    string purgeFilePattern = "*.log";
                    string minGBFreeForAutoPurging = "10";
                    string purgeFileMinDays = "30";
                    string purgeMaxBatchSize = "5";

                    XmlNode controlNode;

                    XmlDocument xmlDocument = new XmlDocument();
                    XmlReaderSettings readerSettings = new();

                    using (XmlReader xmlReader = XmlReader.Create(System.IO.Path.GetFullPath(filePath), readerSettings))
                    {
                        xmlDocument.Load(xmlReader);
                    }
                    int numRowsLoaded = 0;

                    XmlNode? fileCollectionConfiguration = null;
                    // Only the document's top-level nodes are searched, and the name match is
                    // case-sensitive.
                    foreach (XmlNode node in xmlDocument.ChildNodes)
                    {
                        if (node.Name == "FileCollectionConfiguration")
                        {
                            fileCollectionConfiguration = node;
                            break;
                        }
                    }

                    if (fileCollectionConfiguration != null)
                    {
                        // The existing rows are cleared only once a root element has been found,
                        // so a file without one leaves the grid as it was.
                        ConfigurationList.Clear();

                        // Child elements are handled in document order. Default elements that
                        // appear after Controls change Defaults for later use but not the fallback
                        // values of rows already read.
                        foreach (XmlNode fileCollectionConfigurationChild in fileCollectionConfiguration.ChildNodes)
                        {
                            if (fileCollectionConfigurationChild.Name == "DatalogPurgeOptions")
                            {
                                XmlNode? xmlPurgeOptions = fileCollectionConfigurationChild as XmlNode;
                                if ((xmlPurgeOptions != null) && (xmlPurgeOptions.Attributes != null))
                                {
                                    try
                                    {
                                        // An attribute that is missing falls back to the same
                                        // literal default used above, so a partial element still
                                        // yields four values.
                                        purgeFilePattern = xmlPurgeOptions.Attributes["PurgeFilePattern"]?.Value ?? "*.log";
                                        minGBFreeForAutoPurging = xmlPurgeOptions.Attributes["MinGBFreeForAutoPurging"]?.Value ?? "10";
                                        purgeFileMinDays = xmlPurgeOptions.Attributes["PurgeFileMinDays"]?.Value ?? "30";
                                        purgeMaxBatchSize = xmlPurgeOptions.Attributes["PurgeMaxBatchSize"]?.Value ?? "5";
                                    }
                                    catch (Exception ex)
                                    {
                                        Utility.AddToApplicationLog("Error loading Purge Options from configuration file: " + ex.Message + "." + Environment.NewLine);
                                    }
                                }
                            }
                            else if (fileCollectionConfigurationChild.Name == "SettingsCollectionTime")
                            {
                                try
                                {
                                    // The element text must parse as a TimeSpan, for example
                                    // "02:30:00". Any parse failure is swallowed and the picker
                                    // keeps its current time.
                                    this.SettingsDownloadTime.SelectedTime = TimeSpan.Parse(fileCollectionConfigurationChild.InnerText);
                                }
                                catch
                                {
                                }
                            }
                            else if (fileCollectionConfigurationChild.Name == "DefaultCollectors")
                            {
                                controlNode = fileCollectionConfigurationChild;
                                if (controlNode.Attributes != null)
                                {
                                    // Each recognised attribute is looked up again by name through
                                    // the helper. Its fallback of true is used only when the value
                                    // cannot be parsed, for example "yes". Unknown attributes are
                                    // ignored.
                                    foreach (XmlAttribute attribute in controlNode.Attributes)
                                    {
                                        switch (attribute.Name)
                                        {
                                            case "CollectDatalogFiles":
                                                Defaults.CollectDatalogFiles = BoolFromXmlNodeAttribute(controlNode, attribute.Name, true);
                                                break;
                                            case "CollectApplicationFiles":
                                                Defaults.CollectApplicationFiles = BoolFromXmlNodeAttribute(controlNode, attribute.Name, true);
                                                break;
                                            case "CollectSystemLogFiles":
                                                Defaults.CollectSystemlogFiles = BoolFromXmlNodeAttribute(controlNode, attribute.Name, true);
                                                break;
                                            case "CollectSettingsFiles":
                                                Defaults.CollectSettingsFiles = BoolFromXmlNodeAttribute(controlNode, attribute.Name, true);
                                                break;
                                        }
                                    }
                                }
                            }
                            else if (fileCollectionConfigurationChild.Name == "DefaultCredentials")
                            {
                                controlNode = fileCollectionConfigurationChild;
                                if (controlNode.Attributes != null)
                                {
                                    foreach (XmlAttribute attribute in controlNode.Attributes)
                                    {
                                        switch (attribute.Name)
                                        {
                                            case "AccountName":
                                                Defaults.AccountName = StringFromXmlNodeAttribute(controlNode, attribute.Name, "");
                                                break;
                                            case "AccountPasswordEncrypted":
                                                Defaults.AccountPasswordEncrypted = StringFromXmlNodeAttribute(controlNode, attribute.Name, "");
                                                break;
                                        }
                                    }
                                }
                            }
                            else if (fileCollectionConfigurationChild.Name == "DefaultSourceFolders")
                            {
                                controlNode = fileCollectionConfigurationChild;
                                if (controlNode.Attributes != null)
                                {
                                    foreach (XmlAttribute attribute in controlNode.Attributes)
                                    {
                                        switch (attribute.Name)
                                        {
                                            case "ApplicationFolder":
                                                Defaults.ApplicationFolder = StringFromXmlNodeAttribute(controlNode, attribute.Name, "");
                                                break;
                                            case "ApplicationDataFolder":
                                                Defaults.ApplicationDataFolder = StringFromXmlNodeAttribute(controlNode, attribute.Name, "");
                                                break;
                                            case "NvDatalogFolder":
                                                Defaults.NvDatalogFolder = StringFromXmlNodeAttribute(controlNode, attribute.Name, "");
                                                break;
                                            case "RamDatalogFolder":
                                                Defaults.RamDatalogFolder = StringFromXmlNodeAttribute(controlNode, attribute.Name, "");
                                                break;
                                            case "SystemLogsFolder":
                                                Defaults.SystemLogsFolder = StringFromXmlNodeAttribute(controlNode, attribute.Name, "");
                                                break;
                                        }
                                    }
                                }
                            }
                            else if (fileCollectionConfigurationChild.Name == "DefaultOptions")
                            {
                                controlNode = fileCollectionConfigurationChild;
                                if (controlNode.Attributes != null)
                                {
                                    foreach (XmlAttribute attribute in controlNode.Attributes)
                                    {
                                        switch (attribute.Name)
                                        {
                                            case "UpdateIntervalSeconds":
                                                // An unparsable interval, for example "x", yields 15
                                                // for both the update interval and the minimum
                                                // system-info minutes.
                                                Defaults.UpdateInterval = IntFromXmlNodeAttribute(controlNode, attribute.Name, 15);
                                                break;
                                            case "MinSystemInfoCreationMinutes":
                                                Defaults.MinimumSystemInfoCreationMinutes = IntFromXmlNodeAttribute(controlNode, attribute.Name, 15);
                                                break;
                                            case "DatalogDeleteFiles":
                                                Defaults.DatalogDeleteFiles = BoolFromXmlNodeAttribute(controlNode, attribute.Name, false);
                                                break;
                                            case "DatalogGroupInDestPath":
                                                Defaults.IncludeGroupInPath = BoolFromXmlNodeAttribute(controlNode, attribute.Name, true);
                                                break;
                                            case "DatalogDateInDestPath":
                                                Defaults.IncludeDateInPath = BoolFromXmlNodeAttribute(controlNode, attribute.Name, true);
                                                break;
                                            case "ControlTimeIsUTC":
                                                Defaults.ControlTimeIsUTC = BoolFromXmlNodeAttribute(controlNode, attribute.Name, true);
                                                break;
                                            case "LogFilenamesNotLocalized":
                                                Defaults.DatalogFilenamesNotLocalized = BoolFromXmlNodeAttribute(controlNode, attribute.Name, false);
                                                break;
                                            case "NotifyControlUponCollection":
                                                Defaults.NotifyControlUponCollection = BoolFromXmlNodeAttribute(controlNode, attribute.Name, false);
                                                break;
                                        }
                                    }
                                }
                            }
                            else if (fileCollectionConfigurationChild.Name == "Controls")
                            {
                                foreach (XmlNode controlsChild in fileCollectionConfigurationChild.ChildNodes)
                                {
                                    // Each Control element gets its own try block, so a failing
                                    // element is logged and skipped while the remaining controls
                                    // still load.
                                    try
                                    {
                                        if (controlsChild.Name == "Control" && controlsChild.Attributes != null)
                                        {
                                            ConfigurationRow row = new ConfigurationRow();
                                            row.ControlName = StringFromXmlNodeAttribute(controlsChild, "Name", Defaults.ControlName);
                                            row.IP = StringFromXmlNodeAttribute(controlsChild, "IP", Defaults.IP);
                                            row.BackupIP = StringFromXmlNodeAttribute(controlsChild, "BackupIP", Defaults.BackupIP);
                                            // The protocol text, or Defaults.Protocol when the
                                            // attribute is missing, passes through
                                            // CollectionProtocol before it is stored on the row.
                                            row.Protocol = CollectionProtocol(StringFromXmlNodeAttribute(controlsChild, "Protocol", Defaults.Protocol));
                                            row.GroupName = StringFromXmlNodeAttribute(controlsChild, "GroupName", Defaults.Group);
                                            row.AccountName = StringFromXmlNodeAttribute(controlsChild, "AccountName", Defaults.AccountName);
                                            row.AccountPasswordEncrypted = StringFromXmlNodeAttribute(controlsChild, "AccountPasswordEncrypted", Defaults.AccountPasswordEncrypted);
                                            row.ApplicationFolder = StringFromXmlNodeAttribute(controlsChild, "ApplicationFolder", Defaults.ApplicationFolder);
                                            row.ApplicationDataFolder = StringFromXmlNodeAttribute(controlsChild, "ApplicationDataFolder", Defaults.ApplicationDataFolder);
                                            row.NvDatalogFolder = StringFromXmlNodeAttribute(controlsChild, "NvDatalogFolder", Defaults.NvDatalogFolder);
                                            row.RamDatalogFolder = StringFromXmlNodeAttribute(controlsChild, "RamDatalogFolder", Defaults.RamDatalogFolder);
                                            row.SystemlogsFolder = StringFromXmlNodeAttribute(controlsChild, "SystemLogsFolder", Defaults.SystemLogsFolder);
                                            row.UpdateInterval = IntFromXmlNodeAttribute(controlsChild, "UpdateIntervalSeconds", Defaults.UpdateInterval);
                                            row.MinimumSystemInfoCreationMinutes = IntFromXmlNodeAttribute(controlsChild, "MinSystemInfoCreationMinutes", Defaults.MinimumSystemInfoCreationMinutes);
                                            row.CollectDatalogFiles = BoolFromXmlNodeAttribute(controlsChild, "CollectDatalogFiles", Defaults.CollectDatalogFiles);
                                            row.CollectApplicationFiles = BoolFromXmlNodeAttribute(controlsChild, "CollectApplicationFiles", Defaults.CollectApplicationFiles);
                                            row.CollectSystemlogFiles = BoolFromXmlNodeAttribute(controlsChild, "CollectSystemLogFiles", Defaults.CollectSystemlogFiles);
                                            row.CollectSettingsFiles = BoolFromXmlNodeAttribute(controlsChild, "CollectSettingsFiles", Defaults.CollectSettingsFiles);
                                            row.DatalogDeleteFiles = BoolFromXmlNodeAttribute(controlsChild, "DatalogDeleteFiles", Defaults.DatalogDeleteFiles);
                                            row.IncludeGroupInPath = BoolFromXmlNodeAttribute(controlsChild, "DatalogGroupInDestPath", Defaults.IncludeGroupInPath);
                                            row.IncludeDateInPath = BoolFromXmlNodeAttribute(controlsChild, "DatalogDateInDestPath", Defaults.IncludeDateInPath);
                                            row.ControlTimeIsUTC = BoolFromXmlNodeAttribute(controlsChild, "ControlTimeIsUTC", Defaults.ControlTimeIsUTC);
                                            row.DatalogFilenamesNotLocalized = BoolFromXmlNodeAttribute(controlsChild, "LogFilenamesNotLocalized", Defaults.DatalogFilenamesNotLocalized);
                                            row.NotifyControlUponCollection = BoolFromXmlNodeAttribute(controlsChild, "NotifyControlUponCollection", Defaults.NotifyControlUponCollection);

                                            // These two flags are only ever set to true from the
                                            // file. A missing or false attribute leaves the value
                                            // the new ConfigurationRow starts with.
                                            if (BoolFromXmlNodeAttribute(controlsChild, "IsDefaultConfiguration", false))
                                            {
                                                row.IsDefaultConfiguration = true;
                                            }
                                            if (BoolFromXmlNodeAttribute(controlsChild, "UncachedPkiFingerprintWarning", false))
                                            {
                                                row.UncachedPkiFingerprint = true;
                                            }

                                            ConfigurationList.Add(row);
                                            ++numRowsLoaded;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Utility.AddToApplicationLog("Error loading Controls from configuration file: " + ex.Message + "." + Environment.NewLine);
                                    }
                                }
                            }
                        }

                        // The purge boxes are written once after the loop. Their values come from
                        // the last DatalogPurgeOptions element read, or the literal defaults if
                        // none was present.
                        PurgeFilePattern.Text = purgeFilePattern;
                        MinGBFreeForAutoPurging.Text = minGBFreeForAutoPurging;
                        PurgeFileMinDays.Text = purgeFileMinDays;
                        PurgeMaxBatchSize.Text = purgeMaxBatchSize;

                        // When rows were loaded and Defaults.DefaultRow is null, the first row is
                        // marked as the default.
                        if (ConfigurationList.Count > 0 && ConfigureFileCollection.Defaults.DefaultRow == null)
                        {
                            if (ConfigurationList.FirstOrDefault() != null)
                            {
                                ConfigurationList.First().IsDefaultConfiguration = true;
                            }
                        }

                        RefreshGrid();
                    }
                }
                catch (Exception ex)
                {
                    // The message replaces the control tab's text in the error colour. Returning
                    // false tells the caller the load failed.
                    MainWindow.AddTabWindowMessage($"Failed to load \"{filePath}\": {ex.Message}.{Environment.NewLine}",
                        MainWindow.DisplayMessageType.Replace, MainWindow.TargetWindow.ControlTabOnly, MainWindow.TextColorType.Error, true);
                    return false;
                }
            }

            // A successful load leaves the grid matching the file, so save starts out disabled.
            // This line is also reached when the root element was absent. The purge boxes raise
            // TextChanged later, through the dispatcher, so save is disabled after those events.
            Dispatcher.UIThread.Post(() => EnableSaveButton(false));

            return true;
        }

        /// <summary>
        /// Joins the entries into one string with a two-space indent and a bullet before each
        /// entry. For example, ["a", "b"] yields "  • a", a newline, then "  • b". An empty list
        /// yields a lone bullet.
        /// </summary>
        public static string ToBulletedMultilineString(List<string> returnValues)
        {
            return "  • " + string.Join(Environment.NewLine + "  • ", returnValues.ToArray());
        }

        /// <summary>
        /// Collects every row's errors, numbering rows from 1 in display order, and shows them in
        /// one Yes/No box. It returns true only when errors exist and the user declines to save
        /// anyway. With no errors it returns false without showing anything.
        /// </summary>
        private async Task<bool> ReportAnyRowErrors()
        {
            var errors = new List<string>();

            int rowNumber = 1;

            foreach (var row in ConfigurationList)
            {
                // ReportErrors receives the list by reference and appends to it, so the messages
                // from all rows end up in the same list.
                row.ReportErrors(rowNumber, ref errors);
                ++rowNumber;
            }

            if (errors.Count > 0)
            {
                var result = await MessageBox.Show(this, $"The following errors should be corrected before attempting to use this configuration:{Environment.NewLine}{ToBulletedMultilineString(errors)}{Environment.NewLine}{Environment.NewLine}Save anyway?",
                    "Configuration errors",
                    MessageBoxButtons.YesNo, MessageBoxIcons.Error);

                return (result != MessageBoxResult.Yes);
            }

            return false;
        }

        /// <summary>
        /// Produces "true" or "false" in lower case, which Convert.ToBoolean reads back when the
        /// file is loaded.
        /// </summary>
        private static string XmlBooleanString(bool value)
        {
            return value.ToString().ToLower();
        }

  
        /// <summary>
        /// Keeps the save button and the save menu item enabled or disabled together.
        /// </summary>
        private void EnableSaveButton(bool enable)
        {
            SaveFileButton.IsEnabled = enable;
            SaveFileMenuItem.IsEnabled = enable;
        }

    }
}
