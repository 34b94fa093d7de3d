/*
 * Menu handlers for the file collection configuration window: they save the grid rows and purge
 * options as XML, load another file, save under a new name, show help, close the window, and show
 * or hide grid columns. Saving first checks the rows for errors and then writes one Control
 * element per row. A successful save disables the save button, and load and close treat an enabled
 * save button as the sign of unsaved changes. Showing and hiding columns goes through
 * ChangeColumnVisibility, which finds the column by its exact header text, keeps the
 * hidden-columns list and sets the matching menu check mark.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalvaniaManager;
using SecureShell;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using static ZalvaniaManager.MessageBox;
using static SecureShell.Utility;
using static ZalvaniaManager.MainWindow;

namespace BelroVia.Views;

/// <summary>
/// Allows configuration of file collector settings
/// </summary>
public partial class ConfigureFileCollection : Window
{
    /// <summary>
    /// Writes the whole configuration to filepath, overwriting any existing file. SaveAsFileCommand
    /// also calls it after changing filepath, and because this method is async void, that caller
    /// cannot await it.
    /// </summary>
    public async void SaveFileCommand(object sender, RoutedEventArgs e)
    {
        // The check runs before the file is opened, so when any row reports an error the existing
        // file on disk is left as it was.
        bool abort = await ReportAnyRowErrors();

        if (!abort)
        {
            try
            {
                // FileMode.Create truncates an existing file. The writer wraps the stream, and
                // Close at the end of the try block closes both.
                XmlTextWriter writer = new(new FileStream(filepath, FileMode.Create, FileAccess.Write), Encoding.UTF8)
                {
                    Formatting = Formatting.Indented,
                    Namespaces = false
                };

                // Passing true adds standalone="yes" to the XML declaration.
                writer.WriteStartDocument(true);

                writer.WriteStartElement("FileCollectionConfiguration");

                writer.WriteStartElement("DatalogPurgeOptions");
                // Each purge option is written only when its text box is non-empty, so a blank box
                // leaves its attribute out. The text is written as typed, with no numeric check
                // here.
                if (!string.IsNullOrEmpty(PurgeFilePattern.Text)) writer.WriteAttributeString("PurgeFilePattern", PurgeFilePattern.Text);
                if (!string.IsNullOrEmpty(MinGBFreeForAutoPurging.Text)) writer.WriteAttributeString("MinGBFreeForAutoPurging", MinGBFreeForAutoPurging.Text);
                if (!string.IsNullOrEmpty(PurgeFileMinDays.Text)) writer.WriteAttributeString("PurgeFileMinDays", PurgeFileMinDays.Text);
                if (!string.IsNullOrEmpty(PurgeMaxBatchSize.Text)) writer.WriteAttributeString("PurgeMaxBatchSize", PurgeMaxBatchSize.Text);
                writer.WriteEndElement();

                if (SettingsDownloadTime.SelectedTime is not null)
                {
                    // SelectedTime is a nullable time span, so a 2:30 selection is written as
                    // "02:30:00". When no time is picked, the element is left out entirely.
                    writer.WriteElementString("SettingsCollectionTime", SettingsDownloadTime.SelectedTime.ToString());
                }

                writer.WriteStartElement("Controls");

                // Each row becomes one Control element, in the same order as ConfigurationList.
                foreach (ConfigurationRow row in ConfigurationList)
                {
                    writer.WriteStartElement("Control");

                    // The text attributes are left out when empty, while the collect flags,
                    // interval and minute values that follow are written for every row.
                    if (!string.IsNullOrEmpty(row.ControlName)) writer.WriteAttributeString("Name", row.ControlName);
                    if (!string.IsNullOrEmpty(row.IP)) writer.WriteAttributeString("IP", row.IP);
                    if (!string.IsNullOrEmpty(row.Protocol)) writer.WriteAttributeString("Protocol", row.Protocol);
                    if (!string.IsNullOrEmpty(row.BackupIP)) writer.WriteAttributeString("BackupIP", row.BackupIP);
                    if (!string.IsNullOrEmpty(row.GroupName)) writer.WriteAttributeString("GroupName", row.GroupName);
                    if (!string.IsNullOrEmpty(row.AccountName)) writer.WriteAttributeString("AccountName", row.AccountName);
                    // The stored encrypted text is written unchanged; no encryption happens in
                    // this method.
                    if (!string.IsNullOrEmpty(row.AccountPasswordEncrypted)) writer.WriteAttributeString("AccountPasswordEncrypted", row.AccountPasswordEncrypted);

                    writer.WriteAttributeString("CollectDatalogFiles", XmlBooleanString(row.CollectDatalogFiles));
                    writer.WriteAttributeString("CollectApplicationFiles", XmlBooleanString(row.CollectApplicationFiles));
                    // Several attribute names differ from the property names
                    // (CollectSystemLogFiles comes from CollectSystemlogFiles,
                    // DatalogGroupInDestPath from IncludeGroupInPath, LogFilenamesNotLocalized
                    // from DatalogFilenamesNotLocalized), so a reader of the file must use the
                    // attribute names.
                    writer.WriteAttributeString("CollectSystemLogFiles", XmlBooleanString(row.CollectSystemlogFiles));
                    writer.WriteAttributeString("CollectSettingsFiles", XmlBooleanString(row.CollectSettingsFiles));
                    writer.WriteAttributeString("UpdateIntervalSeconds", row.UpdateInterval.ToString());
                    writer.WriteAttributeString("MinSystemInfoCreationMinutes", row.MinimumSystemInfoCreationMinutes.ToString());
                    writer.WriteAttributeString("DatalogDeleteFiles", XmlBooleanString(row.DatalogDeleteFiles));
                    writer.WriteAttributeString("DatalogGroupInDestPath", XmlBooleanString(row.IncludeGroupInPath));
                    writer.WriteAttributeString("DatalogDateInDestPath", XmlBooleanString(row.IncludeDateInPath));
                    writer.WriteAttributeString("ControlTimeIsUTC", XmlBooleanString(row.ControlTimeIsUTC));
                    writer.WriteAttributeString("LogFilenamesNotLocalized", XmlBooleanString(row.DatalogFilenamesNotLocalized));
                    writer.WriteAttributeString("NotifyControlUponCollection", XmlBooleanString(row.NotifyControlUponCollection));

                    if (!string.IsNullOrEmpty(row.ApplicationFolder)) writer.WriteAttributeString("ApplicationFolder", row.ApplicationFolder);
                    if (!string.IsNullOrEmpty(row.ApplicationDataFolder)) writer.WriteAttributeString("ApplicationDataFolder", row.ApplicationDataFolder);
                    if (!string.IsNullOrEmpty(row.NvDatalogFolder)) writer.WriteAttributeString("NvDatalogFolder", row.NvDatalogFolder);
                    if (!string.IsNullOrEmpty(row.RamDatalogFolder)) writer.WriteAttributeString("RamDatalogFolder", row.RamDatalogFolder);
                    if (!string.IsNullOrEmpty(row.SystemlogsFolder)) writer.WriteAttributeString("SystemLogsFolder", row.SystemlogsFolder);

                    // These two flags are written only when true, so a missing attribute stands
                    // for false.
                    if (row.IsDefaultConfiguration) writer.WriteAttributeString("IsDefaultConfiguration", XmlBooleanString(row.IsDefaultConfiguration));
                    if (row.UncachedPkiFingerprint) writer.WriteAttributeString("UncachedPkiFingerprintWarning", XmlBooleanString(row.UncachedPkiFingerprint));

                    writer.WriteEndElement(); // Control
                }

                writer.WriteEndElement(); // Controls

                writer.Close();

                await MessageBox.Show(this, "Finished writing \"" + filepath + "\".", "Save file", MessageBoxButtons.Ok, MessageBoxIcons.Check);
                // Disabling the save button marks the configuration as saved for the prompts in
                // LoadFileCommand and OnClosing.
                EnableSaveButton(false);
            }
            catch (Exception ex)
            {
                // Any exception in the try block lands here, including one from the success
                // message box. The save button stays enabled, so the changes still count as
                // unsaved.
                await MessageBox.Show(this, "Error writing \"" + filepath + "\": " + ex.Message, "Save file", MessageBoxButtons.Ok, MessageBoxIcons.Error);
            }
        }
    }

    /// <summary>
    /// Finds the grid column by its header and hides, shows or flips it. Headers holding line
    /// breaks must be passed with the same "\n" breaks, for example "Backup\nIP".
    /// </summary>
    private void ChangeColumnVisibility(string columnHeader, Visibility visibility = Visibility.Toggle)
    {
        if (!string.IsNullOrEmpty(columnHeader))
        {
            // The lookup ignores case. A column whose Header is not a string compares against null
            // and never matches, and an unknown header makes the method do nothing.
            DataGridColumn column = ConfigurationGrid.Columns.FirstOrDefault(c => columnHeader.Equals(c.Header as string, StringComparison.OrdinalIgnoreCase));

            if (column is not null)
            {
                switch (visibility)
                {
                    // Toggle becomes Hide or Show from the column's current state. Only a toggle
                    // clears DefaultFileCollectorHiddenColumns; explicit Hide or Show calls leave
                    // it as it is.
                    case Visibility.Toggle:
                        visibility = column.IsVisible ? Visibility.Hide : Visibility.Show;
                        DefaultFileCollectorHiddenColumns = false;
                        break;
                    case Visibility.Hide:
                        break;
                    case Visibility.Show:
                        break;
                }

                // Both Show and a toggle that resolves to Show give false here.
                bool hideColumn = visibility == Visibility.Hide;

                if (hideColumn)
                {
                    // The Contains checks keep each header in FileCollectorHiddenColumns at most
                    // once, and removing a header that is not listed does nothing.
                    if (!FileCollectorHiddenColumns.Contains(columnHeader))
                        FileCollectorHiddenColumns.Add(columnHeader);
                }
                else
                {
                    if (FileCollectorHiddenColumns.Contains(columnHeader))
                        FileCollectorHiddenColumns.Remove(columnHeader);
                }

                // Unlike the lookup above, this switch matches case and line breaks exactly, so
                // the header text must match one of the labels below character for character.
                switch (columnHeader)
                {
                    case "Control Name":
                    case "IP":
                    case "★":
                    case "Collect\nDatalog\nfiles":
                    case "Collect\nApp.\nfiles":
                    case "Collect\nSystem\nlogs":
                    case "Collect\nSettings\nfiles":
                    case "Update\nInterval\n(secs)":
                        break; // This column cannot be hidden
                    case "Backup\nIP":
                        // The inner assignment sets the menu check mark to hideColumn, and the
                        // column gets the opposite value, so a visible check mark always means the
                        // column is hidden. The same pattern repeats in each case below.
                        column.IsVisible = !(HideBackupIPCheckMark.IsVisible = hideColumn);
                        break;
                    case "Path\nincludes\nGroup":
                        column.IsVisible = !(HideIncludeGroupInPathCheckMark.IsVisible = hideColumn);
                        break;
                    case "Path\nincludes\nDate":
                        column.IsVisible = !(HideIncludeDateInPathCheckMark.IsVisible = hideColumn);
                        break;
                    case "Delete\ndatalog files\nafter collect":
                        column.IsVisible = !(HideDeleteDatalogsCheckMark.IsVisible = hideColumn);
                        break;
                    case "Notify\ncontrol upon\ncollect":
                        column.IsVisible = !(HideNotifyControlUponCollectionCheckMark.IsVisible = hideColumn);
                        break;
                    case "Control\ntime is\nUTC":
                        column.IsVisible = !(HideControlTimeIsUtcCheckMark.IsVisible = hideColumn);
                        break;
                    case "Datalog\nfilenames\nnot localized":
                        column.IsVisible = !(HideDatalogFilenamesNotLocalizedCheckMark.IsVisible = hideColumn);
                        break;
                    case "Minimum\nsystem info.\ncreation minutes":
                        column.IsVisible = !(HideMinimumSystemInfoCreationMinutesCheckMark.IsVisible = hideColumn);
                        break;
                    case "Protocol":
                        column.IsVisible = !(HideProtocolCheckMark.IsVisible = hideColumn);
                        break;
                    case "Account\nName":
                        column.IsVisible = !(HideAccountNameCheckMark.IsVisible = hideColumn);
                        break;
                    case "Password\n(encrypted)":
                        column.IsVisible = !(HideAccountPasswordCheckMark.IsVisible = hideColumn);
                        break;
                    case "Control\nGroup":
                        column.IsVisible = !(HideControlGroupCheckMark.IsVisible = hideColumn);
                        break;
                    case "Application folder":
                        column.IsVisible = !(HideApplicationFolderCheckMark.IsVisible = hideColumn);
                        break;
                    case "Application data folder":
                        column.IsVisible = !(HideApplicationDataFolderCheckMark.IsVisible = hideColumn);
                        break;
                    case "NV Datalog folder":
                        column.IsVisible = !(HideNVDatalogFolderCheckMark.IsVisible = hideColumn);
                        break;
                    case "Ram Datalog folder":
                        column.IsVisible = !(HideRamDatalogFolderCheckMark.IsVisible = hideColumn);
                        break;
                    case "System logs folder":
                        column.IsVisible = !(HideSystemLogsFolderCheckMark.IsVisible = hideColumn);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Maps each hide menu item to the header text of its column and toggles that column. A menu
    /// item that matches none of these does nothing.
    /// </summary>
    private void ToggleColumnVisibility(MenuItem menuItem)
    {
        if (menuItem == HideBackupIPColumn)
        {
            ChangeColumnVisibility("Backup\nIP");
        }
        else if (menuItem == HideIncludeGroupInPathColumn)
        {
            ChangeColumnVisibility("Path\nincludes\nGroup");
        }
        else if (menuItem == HideIncludeDateInPathColumn)
        {
            ChangeColumnVisibility("Path\nincludes\nDate");
        }
        else if (menuItem == HideDeleteDatalogsColumn)
        {
            ChangeColumnVisibility("Delete\ndatalog files\nafter collect");
        }
        else if (menuItem == HideNotifyControlUponCollectionColumn)
        {
            ChangeColumnVisibility("Notify\ncontrol upon\ncollect");
        }
        else if (menuItem == HideControlTimeIsUtcColumn)
        {
            ChangeColumnVisibility("Control\ntime is\nUTC");
        }
        else if (menuItem == HideDataogFilenamesNotLocalizedColumn)
        {
            ChangeColumnVisibility("Datalog\nfilenames\nnot localized");
        }
        else if (menuItem == HideMinimumSystemInfoCreationMinutesColumn)
        {
            ChangeColumnVisibility("Minimum\nsystem info.\ncreation minutes");
        }
        else if (menuItem == HideProtocolColumn)
        {
            ChangeColumnVisibility("Protocol");
        }
        else if (menuItem == HideAccountNameColumn)
        {
            ChangeColumnVisibility("Account\nName");
        }
        else if (menuItem == HideAccountPasswordColumn)
        {
            ChangeColumnVisibility("Password\n(encrypted)");
        }
        else if (menuItem == HideControlGroupColumn)
        {
            ChangeColumnVisibility("Control\nGroup");
        }
        else if (menuItem == HideApplicationFolderColumn)
        {
            ChangeColumnVisibility("Application folder");
        }
        else if (menuItem == HideApplicationDataFolderColumn)
        {
            ChangeColumnVisibility("Application data folder");
        }
        else if (menuItem == HideNVDatalogFolderColumn)
        {
            ChangeColumnVisibility("NV Datalog folder");
        }
        else if (menuItem == HideRamDatalogFolderColumn)
        {
            ChangeColumnVisibility("Ram Datalog folder");
        }
        else if (menuItem == HideSystemLogsFolderColumn)
        {
            ChangeColumnVisibility("System logs folder");
        }
    }

    /// <summary>
    /// A sender that is not a MenuItem is passed on as null.
    /// </summary>
    public void ToggleColumnVisibility(object sender, RoutedEventArgs e) => ToggleColumnVisibility(sender as MenuItem);

    public async void LoadFileCommand(object sender, RoutedEventArgs e)
    {
        const string Title = "Load configuration file";
        string folder = GetDirectoryName(filepath);
        string filename = Path.GetFileName(filepath);

        // The save prompt appears only when there are unsaved changes and at least one row. With
        // an empty list, any pending edits are dropped without asking.
        if (SaveFileButton.IsEnabled && ConfigurationList.Count > 0)
        {
            MessageBoxResult response = await MessageBox.Show(this, "\"" + Path.GetFileName(filepath) + "\" has unsaved changes.  Would you like to save this configuration first?", Title, MessageBoxButtons.YesNoCancel, MessageBoxIcons.Question);

            switch (response)
            {
                case MessageBoxResult.Yes:
                    // Yes starts Save As and returns without loading, so the user has to choose
                    // Load again. SaveAsFileCommand is async void and is not awaited here.
                    SaveAsFileCommand(sender, e);
                    return;
                case MessageBoxResult.No:
                    break; // Continue load process
                // Cancel, closing the dialog and any other result all stop the load.
                case MessageBoxResult.Cancel:
                default:
                    return;
            }
        }

        // When filepath gives no folder or no file name, no file dialog is shown and nothing
        // happens.
        if (!string.IsNullOrEmpty(folder) && !string.IsNullOrEmpty(filename))
        {
            List<FileInfo> selectedFiles = new();
            // SelectFiles fills the list it is given, and the selection is read from that list
            // afterwards.
            await SelectFiles(selectedFiles, this, "Load configuration from file", ConfigurationFiles, folder, filename, false);

            if (selectedFiles.Count < 1)
            {
                await MessageBox.Show(this, "No file selected", Title, MessageBoxButtons.Ok, MessageBoxIcons.Warning);
                return;
            }

            // Only the first selected file is used. The list was created above, so the
            // null-conditional never applies.
            string newFilepath = selectedFiles?.First().FullName;

            if (newFilepath is not null)
            {
                // The file's existence is checked again after selection, before filepath is
                // changed.
                if (!File.Exists(newFilepath))
                {
                    await MessageBox.Show(this, "File \"" + newFilepath + "\" does not exist", Title, MessageBoxButtons.Ok, MessageBoxIcons.Warning);
                    return;
                }

                // filepath is changed before loading, so later saves and the next dialogs point at
                // the loaded file.
                filepath = newFilepath;
                LoadConfiguration(filepath);
            }
        }
    }

    /// <summary>
    /// Asks for a target file and saves there. When the dialog returns null or an empty string,
    /// filepath is left unchanged and nothing is written.
    /// </summary>
    public async void SaveAsFileCommand(object sender, RoutedEventArgs e)
    {
        string saveFile = await SelectSaveFile(this, "Save file collection configuration",
            ConfigurationFiles,
            GetDirectoryName(filepath), Path.GetFileName(filepath));

        if (!string.IsNullOrEmpty(saveFile))
        {
            filepath = saveFile;
            // The save is started but not awaited, so this handler returns while writing or the
            // error dialog may still be in progress.
            SaveFileCommand(sender, e);
        }
    }

    public void HelpCommand(object sender, RoutedEventArgs e) => GlobalShowHelp(30);

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        // Closing goes ahead when the user has already confirmed or when there are no unsaved
        // changes.
        if (_closeConfirmed || !SaveFileButton.IsEnabled)
        {
            base.OnClosing(e);
            Instance = null;

            // A connection that replaced the one the window started with is disconnected. The
            // starting connection is left open.
            if (_controlInterface != _initialControlInterface)
            {
                if (_controlInterface is not null)
                {
                    // We created this control connection while on this window so we clean it up...
                    DoDisconnect(_controlInterface, false, false);
                    _controlInterface = null;
                }
            }
        }
        else
        {
            // Cancel must be set before the first await, because the close is decided when the
            // handler yields at that await, not when the dialog finishes.
            e.Cancel = true; // Temporarily cancel closing to display message dialog

            MessageBoxResult mbResponse = await MessageBox.Show(this, "Some configuration changes have not been saved." + Environment.NewLine + "Are you sure you want to close?", "Close FileCollector configuration", MessageBoxButtons.OkCancel, MessageBoxIcons.Warning);

            // Any result other than Cancel sets the flag and calls Close again. That call
            // re-enters OnClosing and takes the first branch.
            if (mbResponse != MessageBoxResult.Cancel)
            {
                _closeConfirmed = true;
                Close();
            }
        }
    }

    public void CloseCommand(object sender, RoutedEventArgs e)
    {
        // The result is set before Close, which still runs through the unsaved-changes prompt in
        // OnClosing. When the user cancels there, the window stays open with _result already set
        // to Cancel.
        _result = MessageBoxResult.Cancel;
        Close();
    }
}
