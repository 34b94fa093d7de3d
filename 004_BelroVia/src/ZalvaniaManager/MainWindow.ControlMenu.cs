using System;
using System.Collections.Generic;
using System.IO;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using BelroVia.Views;
using SecureShell;

namespace ZalvaniaManager
{
    /// <summary>
    /// Click handlers of the Control and Accounts menu items that act on the one connected control:
    /// accounts, network settings, beacon, service pack, backup, troubleshooting archive, restore.
    /// </summary>
    public partial class MainWindow
    {
        public void AdministerAccountsCommand(object? sender, RoutedEventArgs e)
        {
            if (FirstLocalControlInterface != null) TryAdministerRtnAccounts(FirstLocalControlInterface, ADMINISTER_ACCOUNTS_MENU_TEXT);
        }

        public void ManageNetworkSettingsCommand(object? sender, RoutedEventArgs e) =>
            FirstLocalControlInterface?.GetNetworkConfiguration(ControlInterface.DIALOG_MODE.Default, "", this);

        /// <summary>
        /// The beacon is switched at the administrator level, as in the network settings window.
        /// </summary>
        public async void ToggleBeaconCommand(object? sender, RoutedEventArgs e)
        {
            if (FirstLocalControlInterface is ControlInterface ci && await CheckPrivilege("Toggle beacon", 15, ci))
                ci.SetBeaconCommand(AMService.BeaconCommand.TOGGLE);
        }

        public void InstallServicePackCommand(object? sender, RoutedEventArgs e)
        {
            if (FirstLocalControlInterface != null) InstallServicepackCommand(FirstLocalControlInterface);
        }

        public void BackupSystemCommand(object? sender, RoutedEventArgs e) => StartArchive(ArchiveType.SystemBackup);

        public void CreateSystemArchiveCommand(object? sender, RoutedEventArgs e) => StartArchive(ArchiveType.TroubleshootingArchive);

        /// <summary>
        /// Sets up an archive run (type, optional password, temporary folder, its log and the zip
        /// name) and starts the step chain; BuildIntoArchive ends it.
        /// </summary>
        async void StartArchive(ArchiveType type)
        {
            ControlInterface? ci = FirstLocalControlInterface;
            if (ci == null || LocalControlInterfaces.Count != 1 || CreatingSystemArchive) return;
            bool backup = type == ArchiveType.SystemBackup;
            string title = backup ? "Backup system" : "Create troubleshooting archive";
            var answer = await MessageBox.Show(this, $"Protect the {(backup ? "backup" : "archive")} of \"{ci.ControlName}\" with a password?",
                title, MessageBox.MessageBoxButtons.YesNoCancel, MessageBox.MessageBoxIcons.Question);
            if (answer != MessageBox.MessageBoxResult.Yes && answer != MessageBox.MessageBoxResult.No) return;
            string password = "";
            if (answer == MessageBox.MessageBoxResult.Yes)
            {
                var dialog = new RequestPasswordDialog();
                if (await RequestPasswordDialog.Show(this, dialog, "Password of the archive:", true) != MessageBox.MessageBoxResult.Ok) return;
                password = dialog.Password;
            }
            _currentArchiveType = type;
            _passwordForArchive = password;
            TempFolderForArchive = GetTempFolder();
            Directory.CreateDirectory(TempConfigFolder);
            LogFileForArchive = Utility.CombinePath(TempFolderForArchive, "ArchiveLog.txt", "");
            _systemArchiveFileName = $"{PathFriendly(ci.ControlName)}_{(backup ? "SystemBackup" : "TroubleshootingArchive")}_{DateTime.Now:yyyyMMdd_HHmmss}.zip";
            ci.SetWaitCursor(true, backup ? TaskStatusStrings.CreatingSystemBackup : TaskStatusStrings.CreatingSystemArchive);
            _currentArchiveStep = ArchiveFileSteps.StartArchive;
            AddTabWindowMessage($"{title} of \"{ci.ControlName}\":{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.Both);
            PerformNextArchiveStep();
        }

        /// <summary>
        /// A backup zip of the connected control is chosen and opened (asking for its password when
        /// its entries are encrypted) in the restore window.
        /// </summary>
        public async void RestoreSystemCommand(object? sender, RoutedEventArgs e)
        {
            ControlInterface? ci = FirstLocalControlInterface;
            if (ci == null || LocalControlInterfaces.Count != 1) return;
            const string title = "Restore system";
            var selected = new List<FileInfo>();
            await SelectFiles(selected, this, title, new FilePickerFileType("Backup archives") { Patterns = new[] { "*.zip" } },
                ci.RootApplicationsArchiveFolder, "", false);
            if (selected.Count != 1) return;
            string path = selected[0].FullName, password = "";
            try
            {
                if (Utility.IsArchivePasswordProtected(path))
                {
                    var dialog = new RequestPasswordDialog();
                    if (await RequestPasswordDialog.Show(this, dialog, $"Password of \"{selected[0].Name}\":", false) != MessageBox.MessageBoxResult.Ok) return;
                    if (!Utility.VerifyArchivePassword(path, dialog.Password))
                    {
                        await MessageBox.Show(this, $"The password does not open \"{selected[0].Name}\".", title, MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Error);
                        return;
                    }
                    password = dialog.Password;
                }
            }
            catch (Exception exc)
            {
                await MessageBox.Show(this, $"\"{selected[0].Name}\" cannot be read as an archive: {exc.Message}", title, MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Error);
                return;
            }
            await new RestoreDialog(ci, path, password).ShowDialog(this);
        }
    }
}
