/*
 * Runs the main window of a control manager: start, stop and restart commands for applications on
 * connected controls, routing of status messages to the tab text boxes and the log, a step-by-step
 * archive builder, window and session timers, connection set-up and file-transfer progress.
 * Commands act on every entry in LocalControlInterfaces, and replies from the controls come back
 * through static callbacks that find the window through Instance and move onto the UI thread with
 * DoInvoke. Archive creation is a chain: PerformNextArchiveStep moves _currentArchiveStep on and
 * starts one collector. Each collector either moves the chain on itself or hands
 * PerformNextArchiveStep on as its completion callback, until BuildIntoArchive zips the temporary
 * folder. While CreatingSystemArchive is true, every message is also appended to
 * LogFileForArchive. Connections are opened per control row off the UI thread, after host-key and
 * credential checks.
 */
using Avalonia.Controls;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BelroVia.Views;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using SecureShell;
using System.Security.Cryptography.X509Certificates;
using Avalonia.Controls.Shapes;
using Avalonia.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using static ZalvaniaManager.MessageBox;
using Avalonia.Media.Imaging;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Utilities;
using Avalonia.Controls.Converters;
using System;
using System.Security;
using System.Configuration;
using Avalonia.FreeDesktop;
using PkiCache;
using System.Runtime.Intrinsics.X86;
using Avalonia.Styling;
using System.IO;
using Avalonia;
using BelroVia.ViewModels;

namespace ZalvaniaManager
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stops the selected running application on every local control after a privilege check at
        /// level 11 and a confirmation. When no running application was targeted, it falls back to
        /// the selected row that is not running. It is async void, so the handler returns to the UI
        /// at its first await while the dialogs run.
        /// </summary>
        public async void StopCommand(object sender, RoutedEventArgs e)
        {
            // Set only once a running application has passed the checks. A cancelled confirmation
            // still counts as found, so the fallback below is skipped.
            bool targetApplicationFound = false;
            if (AnyApplicationIsActive)
            {
                string application = GetSelectedRunningApplication;
                string operation = "Stop application";
                // An empty name skips CheckPrivilege, because && short-circuits. When
                // CheckPrivilege returns false the flag stays false, and the fallback below runs.
                if (string.IsNullOrEmpty(application) == false &&
                    await CheckPrivilege(operation, 11))
                {
                    targetApplicationFound = true;
                    // ApplicationNameForDisplay shapes the name for the prompt only; the raw name
                    // is what is sent to the controls.
                    MessageBoxResult result = await MessageBox.Show(this, $"Would you like to stop \"{ApplicationNameForDisplay(application)}\"?", operation,
                            MessageBoxButtons.OkCancel, MessageBoxIcons.Question);
                    if (result == MessageBoxResult.Ok)
                    {
                        // A null first interface means the local list is empty, so the error
                        // replaces the text of both message boxes and nothing is stopped.
                        if (FirstLocalControlInterface == null)
                        {
                            AddTabWindowMessage($"Control interface is null!  Please reconnect.{Environment.NewLine}", DisplayMessageType.Replace, TargetWindow.Both, TextColorType.Error);
                        }
                        else
                        {
                            // The stop request goes to each local control, so a connected group
                            // stops the same application on all of its controls.
                            LocalControlInterfaces.ForEach(ci => ci.StopApplication(application));
                        }
                    }
                }
            }
            if (targetApplicationFound == false)
            {
                // Fallback path: a selected row that is not running is sent the stop request
                // directly, with no privilege check or confirmation, and the handler returns
                // before the refresh.
                string app = GetSelectedNotRunningApplication;
                if (string.IsNullOrEmpty(app) == false)
                {
                    LocalControlInterfaces.ForEach(ci => ci.StopApplication(app));
                    return;
                }
                string verb = "stop";
                // With nothing suitable to stop, the list shown may not match the controls, so it
                // is reloaded after the message.
                AddTabWindowMessage($"No suitable application found to {verb}.  Refreshing application list{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.ApplicationsTabOnly, TextColorType.Error);
                RefreshApplicationsGrid();
            }
        }

        /// <summary>
        /// Restarts the first active application rather than the selected row, under the same
        /// level-11 privilege check and confirmation as stop. An empty name or a refused privilege
        /// leads to the "no suitable application" message and a grid refresh.
        /// </summary>
        public async void RestartCommand(object sender, RoutedEventArgs e)
        {
            bool targetApplicationFound = false;
            string operation = "Restart application";
            if (AnyApplicationIsActive)
            {
                string application = FirstActiveApplication;
                if (string.IsNullOrEmpty(application) == false &&
                    await CheckPrivilege(operation, 11))
                {
                    targetApplicationFound = true;
                    MessageBoxResult result = await MessageBox.Show(this, $"Would you like to restart \"{ApplicationNameForDisplay(application)}\"?", "Restart application",
                        MessageBoxButtons.OkCancel, MessageBoxIcons.Question);
                    if (result == MessageBoxResult.Ok)
                    {
                        // With Instance set but no local controls, the ForEach sends nothing and
                        // the notice is still written.
                        if (Instance != null)
                        {
                            LocalControlInterfaces.ForEach(ci => ci.RestartApplication(application));
                            // The notice goes to the applications tab only, in the attention
                            // colour.
                            AddTabWindowMessage($"A restart has been requested for \"{application}\".  Please wait for the restart to complete before issuing another command.{Environment.NewLine}", DisplayMessageType.Append,
                                TargetWindow.ApplicationsTabOnly, TextColorType.Attention);
                        }
                    }
                }
            }
            if (targetApplicationFound == false)
            {
                string verb = "restart";
                AddTabWindowMessage($"No suitable application found to {verb}.  Refreshing application list{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.ApplicationsTabOnly, TextColorType.Error);
                RefreshApplicationsGrid();
            }
        }

        /// <summary>
        /// Double-tap on an applications grid. A running row is stopped, and any row is started
        /// when nothing is active. Otherwise the user is told another application already runs.
        /// Nothing happens without a connection or a selected ApplicationRow.
        /// </summary>
        public void OnDoubleClickedApplicationsGrid(object? sender, Avalonia.Input.TappedEventArgs e)
        {
            DataGrid? dataGrid;
            if (ConnectedToControl && (dataGrid = sender as DataGrid) != null && dataGrid.SelectedItem != null &&
                dataGrid.SelectedItem is ApplicationRow ar)
            {
                if (AnyApplicationIsActive)
                {
                    // The state is compared as text with the name of the RUNNING enum value, so
                    // only a row whose state string is exactly that name counts as running.
                    if (ar.AppStateString.ToString() == AMService.ApplicationState.RUNNING.ToString())
                    {
                        StopCommand(sender, e);
                    }
                    else
                    {
                        // Only one application may run at a time, so a row that is not running
                        // cannot be started while another is active.
                        MessageBox.Show(this, $"\"{ApplicationNameForDisplay(ar.ApplicationName)}\" cannot be started because another application is already running!", "Start Application",
                            MessageBoxButtons.Ok, MessageBoxIcons.Forbidden);
                    }
                }
                else
                {
                    // With nothing active, any selected row goes to StartCommand, which makes its
                    // own checks.
                    StartCommand(sender, e);
                }
            }
        }

        /// <summary>
        /// Each local control is asked to clear its autostart setting; no confirmation or privilege
        /// check is made here.
        /// </summary>
        public void ClearAutostartCommand(object? sender, RoutedEventArgs e) => LocalControlInterfaces.ForEach(ci => ci.ClearAutostart());

        /// <summary>
        /// Asks each local control for its information, passing the control's own Linux flag and an
        /// empty folder. The archive step calls GetControlInfo with other flags and an archive
        /// folder.
        /// </summary>
        public void ControlInfoCommand(object? sender, RoutedEventArgs e) => LocalControlInterfaces.ForEach(ci => ci.GetControlInfo(true, ci.IsLinuxControl, ""));

        /// <summary>
        /// Confirms and reboots one control. The level-11 privilege check is made against that
        /// control. An empty prompt is replaced by a default that names the control.
        /// </summary>
        public async void PromptReboot(ControlInterface ci, string prompt = "")
        {
            string operation = "Reboot control";
            if (string.IsNullOrEmpty(prompt))
            {
                prompt = $"Would you like to reboot \"{ci.ControlName}\"?";
            }
            if (await CheckPrivilege(operation, 11, ci))
            {
                MessageBoxResult result = await MessageBox.Show(this, prompt, operation,
                    MessageBoxButtons.YesNo, MessageBoxIcons.Reboot);
                if (result == MessageBoxResult.Yes)
                {
                    ci.RebootControl();
                }
            }
        }

        /// <summary>
        /// Calls the async void PromptReboot once per local control without awaiting it, so each
        /// control gets its own privilege check and Yes/No prompt.
        /// </summary>
        public void RebootCommand(object? sender, RoutedEventArgs e) => LocalControlInterfaces.ForEach(ci => PromptReboot(ci));

        /// <summary>
        /// Returns the last line of the text that is longer than two characters, with a newline
        /// appended, or an empty string. The message boxes use it to skip appending a message equal
        /// to the one already at their end.
        /// </summary>
        private static string LastLine(string text)
        {
            if (string.IsNullOrEmpty(text) == false)
            {
                // Text that ends in a newline splits into an empty last element, which the length
                // test passes over. Example: "A" + NewLine + "Connecting..." + NewLine splits into
                // ["A", "Connecting...", ""], and the result is "Connecting..." + NewLine. Index 0
                // is left out of the scan, so text with a single line gives "".
                string[] lines = text.Split(Environment.NewLine);
                for (int l = lines.Length - 1; l > 0; l--)
                {
                    if (lines[l].Length > 2)
                    {
                        return lines[l] + Environment.NewLine;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Writes a message into the applications message box of the tab in view. The colour
        /// applies to the whole box, so the latest message decides the colour of all its text.
        /// </summary>
        private void DoAddApplicationTabMessage(string message, DisplayMessageType type, TextColorType textColorType)
        {
            // GuiView picks the GUI applications box when that tab is selected; either box may be
            // null, and then nothing is written.
            TextBox? txtApplications = GuiView ? GuiApplicationTabMessages : ApplicationTabMessages;
            if (txtApplications != null)
            {
                SetTabMessageColor(txtApplications, textColorType);
                // An error message is also reported to RestoreDialog through its static
                // ReportError.
                if (textColorType == TextColorType.Error)
                {
                    BelroVia.Views.RestoreDialog.ReportError();
                }
                // Replace, or an empty box, sets the text outright, so an empty message with
                // Replace clears the box.
                if (type == DisplayMessageType.Replace || string.IsNullOrEmpty(txtApplications.Text))
                {
                    txtApplications.Text = message;
                }
                else
                {
                    // Append skips a message equal to the last line longer than two characters, so
                    // a status line repeated back to back shows once.
                    if (LastLine(txtApplications.Text) != message) { txtApplications.Text += message; }
                }
                // The caret is moved to the end, which brings the newest text into view.
                ScrollToEnd(txtApplications);
            }
        }

        /// <summary>
        /// Routes a message from any thread. The target picks which boxes get the text, and each
        /// box update is queued onto the UI thread. The message is also logged and, during archive
        /// creation, copied into the archive's log file.
        /// </summary>
        public static void AddTabWindowMessage(string message, DisplayMessageType type = DisplayMessageType.Append,
            TargetWindow targetWindow = TargetWindow.Both, TextColorType textColorType = TextColorType.Default, bool logToFile = true)
        {
            if (Instance != null)
            {
                // LogFileOnly touches no box. TargetWindow.Both has no case of its own, so it
                // takes the default branch and writes to both boxes like All.
                switch (targetWindow)
                {
                    // Forcing logToFile means a LogFileOnly message is logged even when the caller
                    // passed false.
                    case TargetWindow.LogFileOnly:
                        logToFile = true;
                        break;
                    case TargetWindow.ControlTabOnly:
                        // Instance is read into a local that the queued lambda captures, so the
                        // lambda writes to the window that existed when the message was routed.
                        MainWindow? mw = Instance;
                        if (mw != null)
                        {
                            DoInvoke(() => { if (mw != null) { mw.DoAddControlTabMessage(message, type, textColorType); } });
                        }
                        break;
                    case TargetWindow.ApplicationsTabOnly:
                        mw = Instance;
                        if (mw != null)
                        {
                            DoInvoke(() => { if (mw != null) { mw.DoAddApplicationTabMessage(message, type, textColorType); } });
                        }
                        break;
                    // Two separate DoInvoke calls. Off the UI thread both are posted in this
                    // order, so the applications box is updated before the controls box.
                    case TargetWindow.All:
                    default:
                        mw = Instance;
                        if (mw != null)
                        {
                            DoInvoke(() => { if (mw != null) { mw.DoAddApplicationTabMessage(message, type, textColorType); } });
                            DoInvoke(() => { if (mw != null) { mw.DoAddControlTabMessage(message, type, textColorType); } });
                        }
                        break;
                }
            }
            // This part runs even when Instance is null. An empty message, as used to clear the
            // boxes, is neither logged nor copied.
            if (string.IsNullOrEmpty(message) == false)
            {
                if (logToFile)
                {
                    Utility.AddToApplicationLog(message);
                }
                // The copy is made only while CreatingSystemArchive is true and a log file is
                // named. A log file whose folder does not exist is skipped.
                if (CreatingSystemArchive && string.IsNullOrEmpty(LogFileForArchive) == false &&
                    Directory.Exists(Utility.GetDirectoryName(LogFileForArchive)))
                {
                    File.AppendAllText(LogFileForArchive, message);
                }
            }
        }

        /// <summary>
        /// Replace with an empty message clears both message boxes, and the empty text keeps the
        /// clear out of the log.
        /// </summary>
        public static void ClearApplicationTabMessages() =>
        AddTabWindowMessage("", DisplayMessageType.Replace, TargetWindow.Both, TextColorType.Default);

        /// <summary>
        /// Error shows red, Attention light salmon, and every other type ForegroundBrush.
        /// </summary>
        private static void SetTabMessageColor(TextBox tb, TextColorType textColorType) => tb.Foreground =
                textColorType == TextColorType.Error ? Avalonia.Media.Brushes.Red :
                (textColorType == TextColorType.Attention ? Avalonia.Media.Brushes.LightSalmon : ForegroundBrush);

        /// <summary>
        /// Counterpart of DoAddApplicationTabMessage for the controls tab, without the error
        /// report. It scrolls only when appending.
        /// </summary>
        private void DoAddControlTabMessage(string message, DisplayMessageType type, TextColorType textColorType)
        {
            SetTabMessageColor(ControlTabMessages, textColorType);
            if (type == DisplayMessageType.Replace)
            {
                ControlTabMessages.Text = message;
            }
            else
            {
                // A null Text is appended to directly; += on a null string gives just the message.
                if (ControlTabMessages.Text == null || LastLine(ControlTabMessages.Text) != message) { ControlTabMessages.Text += message; }
                ScrollToEnd(ControlTabMessages);
            }
        }

        /// <summary>
        /// The warning label is visible only for a non-empty message; null shows as an empty label.
        /// </summary>
        private void DoReportApplicationWarning(string warningMessage)
        {
            ControlWarningLabel.IsVisible = string.IsNullOrEmpty(warningMessage) == false;
            ControlWarningLabel.Content = warningMessage ?? "";
        }

        private void ClearApplicationWarning() => DoReportApplicationWarning(null);

        /// <summary>
        /// Static entry point for other code. The update is queued on the UI thread and does
        /// nothing without a window.
        /// </summary>
        public static void ReportApplicationWarning(string warningMessage) => DoInvoke(() => { Instance?.DoReportApplicationWarning(warningMessage); });

        /// <summary>
        /// Empties only the list of the tab in view and sets its change flag, so the next
        /// one-second tick of OnUpdateControlList redraws that grid.
        /// </summary>
        private void DoClearCurrentApplicationList()
        {
            if (GuiView)
            {
                GuiApplicationList.Clear();
                _guiApplicationListChangeDetected = true;
            }
            else
            {
                ApplicationList.Clear();
                _applicationListChangeDetected = true;
            }
        }

        public static void ClearCurrentApplicationList() => DoInvoke(() => { Instance?.DoClearCurrentApplicationList(); });

        /// <summary>
        /// Each local control retrieves its system log files. The archive builder collects logs
        /// through RetrieveApplicationFolderFiles instead.
        /// </summary>
        public void RetrieveSystemLogfilesCommand(object? sender, RoutedEventArgs e) => LocalControlInterfaces.ForEach(ci => ci.RetrieveSystemLogfiles(true));

        /// <summary>
        /// Only controls that are not Linux are asked for the file; Linux controls are passed over.
        /// </summary>
        public void RetrieveSatCertificatesCommand(object? sender, RoutedEventArgs e) =>
            LocalControlInterfaces.ForEach(ci => { if (ci.IsLinuxControl == false) { ci.RetrieveAefFile(true); } });

        /// <summary>
        /// Given an interface, a certificates dialog opens for that control. Without one, a dialog
        /// opens for each Linux local control and none for the others. ShowDialog is not awaited,
        /// so several dialogs may be open together.
        /// </summary>
        private void DoManageCertificates(ControlInterface? controlInterface = null)
        {
            if (controlInterface != null)
            {
                new BelroVia.Views.CertificatesDialog(controlInterface).ShowDialog(this);
            }
            else
            {
                LocalControlInterfaces.ForEach(ci =>
                {
                    if (ci.IsLinuxControl)
                    {
                        new BelroVia.Views.CertificatesDialog(ci).ShowDialog(this);
                    }
                });
            }
        }

        /// <summary>
        /// Elapsed handler of the one-shot timer below. It runs on a timer thread, so the dialogs
        /// are opened through DoInvoke.
        /// </summary>
        public void ManageCertificates(object? sender, ElapsedEventArgs timerEvent)
        {
            DoInvoke(() => DoManageCertificates());
        }
        /// <summary>
        /// Menu handler. It shows the status text, then starts a 100 ms one-shot timer whose
        /// Elapsed overload opens the dialogs, so they open only after this handler has returned.
        /// </summary>
        public void ManageCertificates(object? sender, RoutedEventArgs menuEvent)
        {
            DoSetTaskStatus("Retrieving certificate files. Please wait...");
            // AutoReset false makes the timer fire once.
            Timer timer = new Timer(100) { AutoReset = false };
            // The Elapsed event resolves to the ElapsedEventArgs overload of ManageCertificates.
            timer.Elapsed += ManageCertificates;
            timer.Start();
        }

        /// <summary>
        /// Each character that is invalid in a file name becomes "___". Example: "A/B" gives
        /// "A___B". "A//B" gives "A______B", because the empty piece between the two slashes is
        /// joined as well.
        /// </summary>
        public static string PathFriendly(string source) => string.Join("___", source.Split(System.IO.Path.GetInvalidFileNameChars()));

        /// <summary>
        /// Per-control file names are the path-friendly control name plus a fixed suffix, so two
        /// controls with the same name map to the same file name.
        /// </summary>
        public static string ControlInfoFileName(ControlInterface ci) => $"{PathFriendly(ci.ControlName)}_Info.txt";

        /// <summary>
        /// Creates a directory with a random name under the system temp path and returns its path.
        /// </summary>
        private static string GetTempFolder()
        {
            string result = SecureShell.Utility.CombinePath(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
            Directory.CreateDirectory(result);
            return result;
        }

        private static string MessagesFileName(ControlInterface ci) => $"{PathFriendly(ci.ControlName)}_Messages.txt";

        /// <summary>
        /// Configuration files of an archive go into this subfolder of the archive's temporary
        /// folder.
        /// </summary>
        private string TempConfigFolder => SecureShell.Utility.CombinePath(TempFolderForArchive, "Configuration files");

        public static string AccountsConfigFileName(ControlInterface ci) => $"{PathFriendly(ci.ControlName)}_AccountConfiguration.xml";

        public static string NetworkConfigFileName(ControlInterface ci) => $"{PathFriendly(ci.ControlName)}_NetworkConfiguration.xml";

        /// <summary>
        /// Archive state machine. It moves _currentArchiveStep to the next ArchiveFileSteps value
        /// and starts that step's work. The steps move the chain on themselves, either directly or
        /// by passing this method on as their completion callback, until BuildIntoArchive. The
        /// parameters play no part in the steps; their types fit the callback that
        /// RetrieveApplicationFolderFiles receives.
        /// </summary>
        private void PerformNextArchiveStep(string dummy1 = "", int dummy2 = 0)
        {
            // No step runs once the archive is finished or when no control is connected, so a
            // completion callback that arrives after that does nothing.
            if (FirstLocalControlInterface == null || _currentArchiveStep == ArchiveFileSteps.None)
            {
                return;
            }
            // KeepAlive(true) is sent to the first control before every step.
            FirstLocalControlInterface.KeepAlive(true);

            // Enum arithmetic: the next step is the next value in the declaration order of
            // ArchiveFileSteps, not in the order of the cases below.
            _currentArchiveStep += 1;
            // For a troubleshooting archive, the steps that do work are the information files, the
            // network configuration, the program, data and GUI files, the master image (Linux
            // only) and the system logs. A system backup does the network and accounts
            // configuration, the same program, data, GUI and image files, and the owner
            // certificates and keys. Every other step moves on at once.
            switch (_currentArchiveStep)
            {
                case ArchiveFileSteps.CreateInformationFiles:
                    CreateInformationFilesForArchive();
                    break;
                case ArchiveFileSteps.CreateNetworkConfigurationFile:
                    WriteNetworkConfigurationToFile();
                    break;
                case ArchiveFileSteps.CreateAccountsConfigurationFile:
                    WriteAccountsConfigurationToFile();
                    break;
                case ArchiveFileSteps.CollectApplicationProgramFiles:
                    CollectApplicationProgramFilesForArchive();
                    break;
                case ArchiveFileSteps.CollectApplicationDataFiles:
                    CollectApplicationDataFilesForArchive();
                    break;
                case ArchiveFileSteps.CollectGuiApplicationFiles:
                    CollectGuiApplicationFilesForArchive();
                    break;
                case ArchiveFileSteps.CollectMasterImageFiles:
                    CollectMasterImageFilesForArchive();
                    break;
                case ArchiveFileSteps.CollectOwnerCertificateFiles:
                    CollectOwnerCertificateFilesForArchive();
                    break;
                case ArchiveFileSteps.CollectOwnerPublicKeys:
                    CollectOwnerPublicKeysForArchive();
                    break;
                case ArchiveFileSteps.CollectOwnerPrivateKeys:
                    CollectOwnerPrivateKeysForArchive();
                    break;
                case ArchiveFileSteps.CollectSystemLogFiles:
                    CollectSystemLogFilesForArchive();
                    break;
                case ArchiveFileSteps.BuildIntoArchive:
                    BuildIntoArchive();
                    break;
                // A value past the listed steps ends the sequence. BuildIntoArchive resets the
                // state itself through FinishedCollectingArchive and does not come back here.
                default:
                    _currentArchiveStep = ArchiveFileSteps.None;
                    break;
            }
        }

        /// <summary>
        /// Called once the network configuration file has been written; on success the writer step
        /// leaves the advance to this callback.
        /// </summary>
        public static void FinishedWritingNetworkConfigFile() => Instance?.PerformNextArchiveStep("", 0);

        /// <summary>
        /// The same for the accounts configuration file.
        /// </summary>
        public static void FinishedWritingAccountConfigFile() => Instance?.PerformNextArchiveStep("", 0);

        /// <summary>
        /// Troubleshooting-archive step. It writes the control information file and the message
        /// list into an "Information files" folder. Each write has its own try, so when the first
        /// fails the second is still attempted.
        /// </summary>
        public void CreateInformationFilesForArchive()
        {
            // With more than one local control this returns before writing anything, and
            // PerformNextArchiveStep is not called.
            if (LocalControlInterfaces.Count > 1)
            {
                return; //Operations of this sort are only permitted for a single-selected control
            }
            // For other archive types nothing is written and the chain moves straight on.
            if (_currentArchiveType == ArchiveType.TroubleshootingArchive &&
                FirstLocalControlInterface != null)
            {
                ControlInterface ci = FirstLocalControlInterface;
                string archiveFolder = SecureShell.Utility.CombinePath(TempFolderForArchive, "Information files");
                Directory.CreateDirectory(archiveFolder);
                try
                {
                    AddTabWindowMessage($"{BULLET}Writing control information file...{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.Both, TextColorType.Default);
                    // The information goes into the archive folder given here.
                    // CreatingSystemArchive is true while a step runs, so WaitingForControlInfo is
                    // false.
                    ci.GetControlInfo(false, false, archiveFolder);
                }
                catch (Exception e)
                {
                    AddTabWindowMessage($"Error preparing control information file for archive: {e.Message}{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.ApplicationsTabOnly, TextColorType.Error);
                }
                try
                {
                    AddTabWindowMessage($"{BULLET}Writing control messages file...{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.Both, TextColorType.Default);
                    WriteMessageListToFile(SecureShell.Utility.CombinePath(archiveFolder, MessagesFileName(ci)));
                }
                catch (Exception e)
                {
                    AddTabWindowMessage($"Error preparing messages file for archive: {e.Message}{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.ApplicationsTabOnly, TextColorType.Error);
                }
            }
            // Moves on directly, so the next step starts after both writes were attempted.
            PerformNextArchiveStep();
        }

        /// <summary>
        /// Network configuration step, for both archive types. On success it does not move on; the
        /// chain continues when FinishedWritingNetworkConfigFile is called. A thrown exception or a
        /// missing control moves on at once.
        /// </summary>
        private void WriteNetworkConfigurationToFile()
        {
            if (FirstLocalControlInterface != null)
            {
                try
                {
                    ControlInterface ci = FirstLocalControlInterface;
                    AddTabWindowMessage($"{BULLET}Writing network configuration file...{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.Both, TextColorType.Default);
                    ci.GetNetworkConfiguration(ControlInterface.DIALOG_MODE.SaveToFile,
                        SecureShell.Utility.CombinePath(TempConfigFolder, NetworkConfigFileName(ci)));
                }
                catch (Exception e)
                {
                    AddTabWindowMessage($"Error converting network configuration to file: {e.Message}{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.ApplicationsTabOnly, TextColorType.Error);
                    PerformNextArchiveStep();
                }
            }
            else
            {
                PerformNextArchiveStep();
            }
        }

        /// <summary>
        /// Accounts configuration step, only for a system backup and only when the first control's
        /// AccountLevel is at least 15. Success returns and waits for
        /// FinishedWritingAccountConfigFile. Every other outcome, exceptions included, reaches the
        /// advance at the end.
        /// </summary>
        private void WriteAccountsConfigurationToFile()
        {
            if (_currentArchiveType == ArchiveType.SystemBackup &&
                FirstLocalControlInterface != null)
            {
                try
                {
                    ControlInterface ci = FirstLocalControlInterface;
                    // Below level 15 the file is skipped without a message.
                    if (ci.AccountLevel >= 15)
                    {
                        AddTabWindowMessage($"{BULLET}Writing accounts configuration file...{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.Both, TextColorType.Default);
                        ci.GetAccountsConfiguration(ControlInterface.DIALOG_MODE.SaveToFile,
                           SecureShell.Utility.CombinePath(TempConfigFolder, AccountsConfigFileName(ci)));
                        return;
                    }
                }
                catch (Exception e)
                {
                    AddTabWindowMessage($"Error converting accounts configuration to file: {e.Message}{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.ApplicationsTabOnly, TextColorType.Error);
                }
            }
            PerformNextArchiveStep();
        }

        /// <summary>
        /// Copies the control's application programs folder into "Application Backup/Applications".
        /// RetrieveApplicationFolderFiles receives PerformNextArchiveStep as its completion
        /// callback, and a thrown exception moves on here instead.
        /// </summary>
        public void CollectApplicationProgramFilesForArchive()
        {
            if (LocalControlInterfaces.Count != 1 || FirstLocalControlInterface == null) { PerformNextArchiveStep(); return; } //Operations of this sort are only permitted for a single-selected control
            try
            {
                string message;
                // When data and programs share a folder, the message says both are retrieved, and
                // the data step below skips itself.
                if (FirstLocalControlInterface.ApplicationDataFolder == FirstLocalControlInterface.ApplicationProgramsFolder)
                {
                    message = $"{BULLET}Retrieving application program and data files...{Environment.NewLine}";
                }
                else
                {
                    message = $"{BULLET}Retrieving application program files...{Environment.NewLine}";
                }
                string targetFolder = SecureShell.Utility.CombinePath(TempFolderForArchive, "Application Backup", "Applications");
                Directory.CreateDirectory(targetFolder);
                FirstLocalControlInterface.RetrieveApplicationFolderFiles(
                    FirstLocalControlInterface.ApplicationProgramsFolder, targetFolder,
                    message, PerformNextArchiveStep);
            }
            catch (Exception e)
            {
                AddTabWindowMessage($"Error retrieving application program files for archive: {e.Message}{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.ApplicationsTabOnly, TextColorType.Error);
                PerformNextArchiveStep();
            }
        }

        /// <summary>
        /// Data step. It is skipped when the data folder equals the programs folder, which the
        /// previous step already copied. Otherwise the folder is copied into "Application
        /// Backup/Application Data".
        /// </summary>
        public void CollectApplicationDataFilesForArchive()
        {
            if (LocalControlInterfaces.Count != 1 ||
                FirstLocalControlInterface == null ||
                FirstLocalControlInterface.ApplicationDataFolder == FirstLocalControlInterface.ApplicationProgramsFolder)
            {
                PerformNextArchiveStep();
                return; //Operations of this sort are only permitted for a single-selected control
            }
            try
            {
                string message = $"{BULLET}Retrieving application data files...{Environment.NewLine}";
                string targetFolder = SecureShell.Utility.CombinePath(TempFolderForArchive, "Application Backup", "Application Data");
                Directory.CreateDirectory(targetFolder);
                FirstLocalControlInterface.RetrieveApplicationFolderFiles(FirstLocalControlInterface.ApplicationDataFolder, targetFolder, message, PerformNextArchiveStep);
            }
            catch (Exception e)
            {
                AddTabWindowMessage($"Error retrieving application data files for archive: {e.Message}{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.ApplicationsTabOnly, TextColorType.Error);
                PerformNextArchiveStep();
            }
        }

        /// <summary>
        /// GUI applications step. It is skipped when that folder equals the programs folder;
        /// otherwise the folder is copied under "Application Backup" into the GUI_APPLICATIONS
        /// folder.
        /// </summary>
        public void CollectGuiApplicationFilesForArchive()
        {
            if (LocalControlInterfaces.Count != 1 ||
                FirstLocalControlInterface == null ||
                FirstLocalControlInterface.GuiApplicationsFolder == FirstLocalControlInterface.ApplicationProgramsFolder)
            {
                PerformNextArchiveStep();
                return; //Operations of this sort are only permitted for a single-selected control
            }
            try
            {
                string message = $"{BULLET}Retrieving GUI applications files ...{Environment.NewLine}";
                string targetFolder = SecureShell.Utility.CombinePath(TempFolderForArchive, "Application Backup", GUI_APPLICATIONS);
                Directory.CreateDirectory(targetFolder);
                FirstLocalControlInterface.RetrieveApplicationFolderFiles(FirstLocalControlInterface.GuiApplicationsFolder, targetFolder, message, PerformNextArchiveStep);
            }
            catch (Exception e)
            {
                AddTabWindowMessage($"Error retrieving GUI application files for archive: {e.Message}{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.ApplicationsTabOnly, TextColorType.Error);
                PerformNextArchiveStep();
            }
        }

        /// <summary>
        /// Master image step. It runs only for a Linux control whose master folder differs from the
        /// programs folder, and copies into MASTERPROG_IMAGE_FILES.
        /// </summary>
        public void CollectMasterImageFilesForArchive()
        {
            if (ConnectedControlIsLinux == false ||
                LocalControlInterfaces.Count != 1 ||
                FirstLocalControlInterface == null ||
                FirstLocalControlInterface.MasterProgFileFolder == FirstLocalControlInterface.ApplicationProgramsFolder)
            {
                PerformNextArchiveStep();
                return; //Operations of this sort are only permitted for a single-selected control
            }
            try
            {
                string message = $"{BULLET}Retrieving master installation file...{Environment.NewLine}";
                string targetFolder = SecureShell.Utility.CombinePath(TempFolderForArchive, MASTERPROG_IMAGE_FILES);
                Directory.CreateDirectory(targetFolder);
                FirstLocalControlInterface.RetrieveApplicationFolderFiles(FirstLocalControlInterface.MasterProgFileFolder, targetFolder, message, PerformNextArchiveStep);
            }
            catch (Exception e)
            {
                AddTabWindowMessage($"Error retrieving master image files for archive: {e.Message}{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.ApplicationsTabOnly, TextColorType.Error);
                PerformNextArchiveStep();
            }
        }

        /// <summary>
        /// Owner certificate step, for system backups only, copying into "Owner
        /// Certificates/Certificate files". The public and private key steps below follow the same
        /// pattern, each with its own folder.
        /// </summary>
        public void CollectOwnerCertificateFilesForArchive()
        {
            if (_currentArchiveType != ArchiveType.SystemBackup ||
                LocalControlInterfaces.Count != 1 || FirstLocalControlInterface == null)
            {
                PerformNextArchiveStep();
                return; //Operations of this sort are only permitted for a single-selected control
            }
            try
            {
                string message = $"{BULLET}Retrieving owner certificate files...{Environment.NewLine}";
                string targetFolder = SecureShell.Utility.CombinePath(TempFolderForArchive, "Owner Certificates", "Certificate files");
                Directory.CreateDirectory(targetFolder);
                FirstLocalControlInterface.RetrieveApplicationFolderFiles(FirstLocalControlInterface.OwnerCertificatesFolder, targetFolder, message, PerformNextArchiveStep);
            }
            catch (Exception e)
            {
                AddTabWindowMessage($"Error retrieving owner certificate files for archive: {e.Message}{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.ApplicationsTabOnly, TextColorType.Error);
                PerformNextArchiveStep();
            }
        }

        /// <summary>
        /// System backups only; the public key files go into "Owner Certificates/Public keys".
        /// </summary>
        public void CollectOwnerPublicKeysForArchive()
        {
            if (_currentArchiveType != ArchiveType.SystemBackup ||
                LocalControlInterfaces.Count != 1 || FirstLocalControlInterface == null)
            {
                PerformNextArchiveStep();
                return; //Operations of this sort are only permitted for a single-selected control
            }
            try
            {
                string message = $"{BULLET}Retrieving owner public key files...{Environment.NewLine}";
                string targetFolder = SecureShell.Utility.CombinePath(TempFolderForArchive, "Owner Certificates", "Public keys");
                Directory.CreateDirectory(targetFolder);
                FirstLocalControlInterface.RetrieveApplicationFolderFiles(FirstLocalControlInterface.OwnerPublicKeyFolder, targetFolder, message, PerformNextArchiveStep);
            }
            catch (Exception e)
            {
                AddTabWindowMessage($"Error retrieving owner public key files for archive: {e.Message}{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.ApplicationsTabOnly, TextColorType.Error);
                PerformNextArchiveStep();
            }
        }

        /// <summary>
        /// System backups only; the private key files go into "Owner Certificates/Private keys" and
        /// from there into the zipped archive.
        /// </summary>
        public void CollectOwnerPrivateKeysForArchive()
        {
            if (_currentArchiveType != ArchiveType.SystemBackup ||
                LocalControlInterfaces.Count != 1 || FirstLocalControlInterface == null)
            {
                PerformNextArchiveStep();
                return; //Operations of this sort are only permitted for a single-selected control
            }
            try
            {
                string message = $"{BULLET}Retrieving owner private key files...{Environment.NewLine}";
                string targetFolder = SecureShell.Utility.CombinePath(TempFolderForArchive, "Owner Certificates", "Private keys");
                Directory.CreateDirectory(targetFolder);
                FirstLocalControlInterface.RetrieveApplicationFolderFiles(FirstLocalControlInterface.OwnerPrivateKeyFolder, targetFolder, message, PerformNextArchiveStep);
            }
            catch (Exception e)
            {
                AddTabWindowMessage($"Error retrieving owner private key files for archive: {e.Message}{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.ApplicationsTabOnly, TextColorType.Error);
                PerformNextArchiveStep();
            }
        }

        /// <summary>
        /// Troubleshooting archives only; system log files go into "System Log files". The message
        /// and folder are built before the try, so only folder creation and retrieval are guarded.
        /// </summary>
        public void CollectSystemLogFilesForArchive()
        {
            if (_currentArchiveType != ArchiveType.TroubleshootingArchive ||
                LocalControlInterfaces.Count != 1 ||
                FirstLocalControlInterface == null)
            {
                PerformNextArchiveStep();
                return; //Operations of this sort are only permitted for a single-selected control
            }
            string message = $"{BULLET}Retrieving system log files...{Environment.NewLine}";
            string targetFolder = SecureShell.Utility.CombinePath(TempFolderForArchive, "System Log files");
            try
            {
                Directory.CreateDirectory(targetFolder);
                FirstLocalControlInterface.RetrieveApplicationFolderFiles(FirstLocalControlInterface.SystemLogsFolder, targetFolder, message, PerformNextArchiveStep);
            }
            catch (Exception e)
            {
                AddTabWindowMessage($"Error retrieving system log files for archive: {e.Message}{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.ApplicationsTabOnly, TextColorType.Error);
                PerformNextArchiveStep();
            }
        }

        /// <summary>
        /// Returns every archive field to its idle value, which makes CreatingSystemArchive false,
        /// and turns the wait cursor off. _systemArchiveFileName keeps its value.
        /// </summary>
        private void FinishedCollectingArchive()
        {
            _currentArchiveType = ArchiveType.None;
            _currentArchiveStep = ArchiveFileSteps.None;
            TempFolderForArchive = "";
            LogFileForArchive = "";
            _passwordForArchive = "";
            FirstLocalControlInterface?.SetWaitCursor(false);
        }

        /// <summary>
        /// Last step. It zips the temporary folder into the control's archive folder, then, on the
        /// UI thread, resets the archive state and shows where the archive was written. A failure
        /// is reported on the applications tab.
        /// </summary>
        public void BuildIntoArchive()
        {
            if (FirstLocalControlInterface != null)
            {
                // Any type other than SystemBackup is named a troubleshooting archive.
                string archiveName = _currentArchiveType == ArchiveType.SystemBackup ? "System backup archive" : "Troubleshooting archive";
                try
                {
                    // The archive folder is created on first use.
                    string targetFolder = FirstLocalControlInterface.RootApplicationsArchiveFolder;
                    if (Directory.Exists(targetFolder) == false)
                    {
                        Directory.CreateDirectory(targetFolder);
                    }

                    AddTabWindowMessage($"{BULLET}Creating \"{_systemArchiveFileName}\"...{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.Both, TextColorType.Default);
                    // Zips everything the earlier steps put into TempFolderForArchive, using the
                    // file name and password set when the archive was started.
                    Utility.ZipDirectory(TempFolderForArchive, targetFolder, _systemArchiveFileName, _passwordForArchive);
                    AddTabWindowMessage($"{ControlInterface.ControlInfoDividerString}{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.Both, TextColorType.Default);

                    // The dialog reads _systemArchiveFileName after FinishedCollectingArchive,
                    // which leaves that field set, so the name still shows.
                    DoInvoke(() =>
                    {
                        FinishedCollectingArchive();
                        BelroVia.Views.DisplayFilesRetrievedDialog displayFilesRetrievedDialog = new BelroVia.Views.DisplayFilesRetrievedDialog();
                        displayFilesRetrievedDialog.Prepare($"{archiveName} created", $"A {archiveName.ToLower()} named \"{_systemArchiveFileName}\" has been created in{Environment.NewLine}\"{targetFolder}\".", targetFolder,
                            BelroVia.Views.DisplayFilesRetrievedDialog.DisplayImage.Archive);
                        displayFilesRetrievedDialog.ShowDialog(this);
                    });

                    if (Directory.Exists(TempFolderForArchive))
                    {
                        Directory.Delete(TempFolderForArchive, true);
                    }
                }
                catch (Exception e)
                {
                    AddTabWindowMessage($"Error creating {archiveName.ToLower()}: {e.Message}{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.ApplicationsTabOnly, TextColorType.Error);
                }
            }
        }

        #region WINDOW
        /// <summary>
        /// The single window that every static helper routes through. The constructor sets it
        /// first.
        /// </summary>
        public static MainWindow? Instance { get; private set; }

        /// <summary>
        /// The list and session tick runs every second, the transfer-close check every 500 ms and
        /// the module button blink every 600 ms. Their Elapsed events fire off the UI thread and go
        /// through DoInvoke.
        /// </summary>
        readonly Timer _updateControlList;
        readonly Timer? _dragDropIndicationTimeout = null;
        readonly Timer _checkUpdateTransferredFiles;
        readonly Timer _moduleExplorerButtonFlashTimer;
        /// <summary>
        /// Time of the last user activity. Pointer movement and successful connections reset it,
        /// and the session timeout countdown reads it.
        /// </summary>
        DateTime _lastSessionActiveTime = DateTime.Now;
        /// <summary>
        /// Set by CloseFileTransferProgress and cleared by OnCheckUpdateTransferredFiles, which
        /// then hides the progress controls.
        /// </summary>
        bool _fileTransferClosed;

        public MainWindow()
        {
            // Instance is set before InitializeComponent and the configuration load, so static
            // helpers such as AddTabWindowMessage find this window during start-up.
            Instance = this;
            InitializeComponent();

            // The save mark of the first column is built in code, one image per row.
            if (ControlsGrid.Columns[0] is DataGridTemplateColumn saveColumn)
            {
                saveColumn.CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ControlRow>((_, _) => BuildSaveIndicatorCell());
            }
            // The menu click resolves to the RoutedEventArgs overload of ManageCertificates.
            CertificateManagerMenuItem.Click += ManageCertificates;
            // Attached after the layout is loaded: the tab control selects its first tab while
            // loading, before the named controls the handler uses are assigned.
            Tabs.SelectionChanged += OpenedTab;
            ControlsGrid.LoadingRow += OnLoadingRow;
            // The grid would take Ctrl+Up/Down to move its selection; they move the row instead.
            ControlsGrid.AddHandler(KeyDownEvent, (s, e) => { if (e.KeyModifiers == KeyModifiers.Control && e.Key is Key.Up or Key.Down) OnKeyPressed(s!, e); }, RoutingStrategies.Tunnel);
            ApplicationsGrid.LoadingRow += OnLoadingRow;
            GuiApplicationsGrid.LoadingRow += OnLoadingRow;
            PointerMoved += BaseHandlePointerMoved;
            // The menu texts for RTN and service packs come from properties and not from the
            // layout.
            ToggleRtnConnectionMenuItem.Header = ExploreRTNMenuHeader;
            ToolTip.SetTip(ToggleRtnConnectionMenuItem, ExploreRTNMenuTooltip);
            InstallServicePackMenuItem.Header = ServicePackMenuItemHeader(false);

            // The default configuration is read before the option boxes show their values.
            if (!LoadConfiguration(DefaultConfigurationFile))
            {
                AddTabWindowMessage($"No configuration loaded from \"{DefaultConfigurationFile}\"; the defaults are in use.{Environment.NewLine}",
                    DisplayMessageType.Append, TargetWindow.LogFileOnly);
            }
            // The text boxes show the values after the configuration load;
            // OnSettingTextBoxLostFocus writes edits back.
            ApplistRefreshSecondsTextBox.Text = ApplistRefreshSeconds.ToString();
            RegisterProgFileSecondsTextBox.Text = RegisterProgFileSeconds.ToString();
            DefaultSessionTimeoutMinutesTextBox.Text = DefaultSessionTimeoutMinutes.ToString();
            AdministratorSessionTimeoutMinutesTextBox.Text = AdministratorSessionTimeoutMinutes.ToString();
            // The recent-address list is filled from _cachedIPs, and it is filled again whenever
            // its button is pressed.
            IPAddressListBox.ItemsSource = _cachedIPs.ToArray();
            UpdateHelpViewerMenuItem();
            ConcurrentModuleUpdates = _concurrentModuleUpdates;
            EstablishTheme();
            RefreshControlsGrid();
            UpdateConnectedVisibilityAndEnablement(true);
            // OpenedTab is called once by hand, because it was attached only after the tab control
            // made its own first selection.
            OpenedTab(Tabs, new RoutedEventArgs());

            // The timers start last, after the grids, menus and settings have their first state.
            _updateControlList = new Timer(1000) { AutoReset = true };
            _updateControlList.Elapsed += (_, _) => DoInvoke(OnUpdateControlList);
            _updateControlList.Start();
            _checkUpdateTransferredFiles = new Timer(500) { AutoReset = true };
            _checkUpdateTransferredFiles.Elapsed += (_, _) => DoInvoke(OnCheckUpdateTransferredFiles);
            _checkUpdateTransferredFiles.Start();
            // Not started here; DoShowModuleUpdatesAvailable starts and stops it.
            _moduleExplorerButtonFlashTimer = new Timer(600) { AutoReset = true };
            _moduleExplorerButtonFlashTimer.Elapsed += (_, _) => DoInvoke(() =>
            {
                // Switches the button between the highlight brush and its theme background, so one
                // full blink takes two ticks, 1.2 seconds.
                if (ModuleExplorerButton.Background == ObtanixGreenBrush)
                    ModuleExplorerButton.ClearValue(Button.BackgroundProperty);
                else
                    ModuleExplorerButton.Background = ObtanixGreenBrush;
            });
        }

        /// <summary>
        /// Runs the action on the UI thread: at once when already there, otherwise queued.
        /// </summary>
        public static void DoInvoke(Action action)
        {
            // Post only queues the action, so a caller off the UI thread returns before the action
            // has run.
            if (Dispatcher.UIThread.CheckAccess())
            {
                action();
            }
            else
            {
                Dispatcher.UIThread.Post(action);
            }
        }

        /// <summary>
        /// Once a second: the application grid in view is redrawn when its list changed, and the idle time
        /// of a logged-in session is counted down; a session idle past its timeout (the shorter
        /// administrator one at level 15) is logged out.
        /// </summary>
        void OnUpdateControlList()
        {
            // The change flag of the list in view decides the redraw; a change to the other list
            // waits until its tab is shown.
            if (GuiView ? _guiApplicationListChangeDetected : _applicationListChangeDetected)
            {
                RefreshApplicationsGrid();
            }
            // The countdown runs only while connected with an account level above 0.
            if (ConnectedToControl && FirstLocalControlInterface != null && MinAccountLevel() > 0)
            {
                // Example: with a 5-minute timeout and 290 seconds since the last activity,
                // remainingSeconds is 300 - 290 = 10 and the countdown shows 10. At 300 seconds or
                // more the session is logged out.
                int timeoutMinutes = MinAccountLevel() >= ControlInterface.SecurityLevels.AdministratorLevel ? AdministratorSessionTimeoutMinutes : DefaultSessionTimeoutMinutes;
                int remainingSeconds = timeoutMinutes * 60 - (int)(DateTime.Now - _lastSessionActiveTime).TotalSeconds;
                if (remainingSeconds <= 0)
                {
                    HideSessionTimeoutSeconds();
                    AddTabWindowMessage($"The session was idle for {timeoutMinutes} minute(s) and is logged out.{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.Both, TextColorType.Attention);
                    // One logout per idle period, while the replies are on their way.
                    _lastSessionActiveTime = DateTime.Now;
                    // Each local control is asked to log out, and LogoutMenuItem is disabled at
                    // once, before any reply arrives.
                    LocalControlInterfaces.ForEach(ci => ci.AMServiceLogout());
                    LogoutMenuItem.IsEnabled = false;
                }
                else
                {
                    DoDisplaySessionTimeoutSeconds(remainingSeconds);
                }
            }
            else if (SessionTimeoutSeconds.IsVisible || GuiSessionTimeoutSeconds.IsVisible)
            {
                // Without a logged-in session, a countdown still showing is hidden.
                HideSessionTimeoutSeconds();
            }
        }

        /// <summary>
        /// Hides the progress controls on the first tick after a transfer closed. The flag is
        /// cleared first, so they are hidden once per close.
        /// </summary>
        void OnCheckUpdateTransferredFiles()
        {
            if (_fileTransferClosed)
            {
                _fileTransferClosed = false;
                HideFileTransferComponents();
            }
        }

        /// <summary>
        /// Called on pointer movement and after a successful connection; it restarts the idle
        /// countdown.
        /// </summary>
        public void ResetLastSessionActiveTime()
        {
            _lastSessionActiveTime = DateTime.Now;
        }

        /// <summary>
        /// Pointer movement over any of the windows counts as session activity.
        /// </summary>
        public static void BaseHandlePointerMoved(object? sender, PointerEventArgs e)
        {
            // The position is relative to the top level. Comparing it with the last seen position,
            // which is static and shared by every window using this handler, keeps events without
            // real movement from counting as activity.
            var position = e.GetPosition(null);
            if (position != _previousMousePosition)
            {
                _previousMousePosition = position;
                Instance?.ResetLastSessionActiveTime();
            }
        }

        public static void ShowMessage(string text, string title, Window parent, MessageBoxIcons icon)
            => DoInvoke(() => MessageBox.Show(parent, text, title, MessageBoxButtons.Ok, icon));

        /// <summary>
        /// Returns a 16x16 image. When the file does not exist the image has no source, so the
        /// caller still gets a control.
        /// </summary>
        Image GetIcon(string folder, string png)
        {
            var image = new Image { Width = 16, Height = 16 };
            string path = SecureShell.Utility.CombinePath(folder, png, "");
            if (File.Exists(path))
            {
                image.Source = new Bitmap(path);
            }
            return image;
        }

        /// <summary>
        /// Rows alternate between the theme's two row brushes; an active application shows in
        /// the running colour (red on the GUI tab) and a state that differs between the
        /// connected controls in the mismatch colour.
        /// </summary>
        void OnLoadingRow(object? sender, DataGridRowEventArgs e)
        {
            // The mismatch colour wins over the running colour. Rows that are not ApplicationRow,
            // such as those of the controls grid, keep the alternating brush.
            bool odd = IsOddNumber(e.Row.Index);
            IBrush brush = odd ? AltRowBrush : RowBrush;
            if (e.Row.DataContext is ApplicationRow row)
            {
                if (row.AppState == ApplicationRow.MISMATCH_STATE)
                    brush = ApplicationMismatchBrush;
                else if (row.IsActive)
                    brush = sender == GuiApplicationsGrid ? (odd ? AltGuiRunningBrush : GuiRunningBrush) : (odd ? AltRunningBrush : RunningBrush);
            }
            e.Row.Background = brush;
        }

        /// <summary>
        /// Moving the caret to the text length scrolls the box to its end; null text puts the caret
        /// at 0.
        /// </summary>
        static void ScrollToEnd(TextBox textBox)
        {
            textBox.CaretIndex = textBox.Text?.Length ?? 0;
        }

        void DoSetTaskStatus(string status)
        {
            TaskStatus.Text = status;
        }

        /// <summary>
        /// Clears the message boxes and task status directly, without AddTabWindowMessage, so
        /// nothing is logged.
        /// </summary>
        public void ClearStatusMessages(object sender, RoutedEventArgs e)
        {
            ControlTabMessages.Text = "";
            ApplicationTabMessages.Text = "";
            GuiApplicationTabMessages.Text = "";
            TaskStatus.Text = "";
        }

        /// <summary>
        /// The option boxes take a value when they lose focus; a value out of range is put back.
        /// </summary>
        public void OnSettingTextBoxLostFocus(object? sender, RoutedEventArgs e)
        {
            // A sender that is not a TextBox is ignored.
            if (sender is not TextBox box) return;
            // A value that does not parse leaves the setting as it was, and the box is rewritten
            // with the current value. Example: typing "abc" into the refresh box brings back the
            // previous number.
            bool valid = int.TryParse(box.Text, out int value);
            if (box == ApplistRefreshSecondsTextBox)
            {
                if (valid && ValidAppListRefreshSeconds(value)) ApplistRefreshSeconds = value;
                box.Text = ApplistRefreshSeconds.ToString();
            }
            else if (box == RegisterProgFileSecondsTextBox)
            {
                // Accepted range is 1 to MAX_REGISTER_PROGFILE_SECONDS; a value outside it is
                // rejected, not clamped.
                if (valid && value >= 1 && value <= MAX_REGISTER_PROGFILE_SECONDS) RegisterProgFileSeconds = value;
                box.Text = RegisterProgFileSeconds.ToString();
            }
            else if (box == DefaultSessionTimeoutMinutesTextBox)
            {
                // Session timeouts are clamped rather than rejected, so an out-of-range number is
                // replaced by what ClampSessionTimeoutMinutes returns.
                if (valid) DefaultSessionTimeoutMinutes = ClampSessionTimeoutMinutes(value);
                box.Text = DefaultSessionTimeoutMinutes.ToString();
            }
            else if (box == AdministratorSessionTimeoutMinutesTextBox)
            {
                if (valid) AdministratorSessionTimeoutMinutes = ClampSessionTimeoutMinutes(value);
                box.Text = AdministratorSessionTimeoutMinutes.ToString();
            }
        }

        /// <summary>
        /// Fills the list box from _cachedIPs each time, then shows or hides it.
        /// </summary>
        public void OnIPAddressListButton(object? sender, RoutedEventArgs e)
        {
            IPAddressListBox.ItemsSource = _cachedIPs.ToArray();
            IPAddressListBox.IsVisible = !IPAddressListBox.IsVisible;
        }

        /// <summary>
        /// Choosing an address copies it into the IP box and closes the list.
        /// </summary>
        public void OnIPAddressListBoxSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (IPAddressListBox.SelectedItem is string ip)
            {
                IPAddressTextBox.Text = ip;
                IPAddressListBox.IsVisible = false;
            }
        }
        #endregion

        #region CONNECTIONS
        /// <summary>
        /// Local interfaces are the controls the user connected to. RTN interfaces are added by
        /// ConnectRTN for CPUs reached through the connected control.
        /// </summary>
        public List<ControlInterface> LocalControlInterfaces { get; } = new();
        public List<ControlInterface> RtnControlInterfaces { get; } = new();
        /// <summary>
        /// A new list on every read, local entries first.
        /// </summary>
        public List<ControlInterface> AllControlInterfaces => LocalControlInterfaces.Concat(RtnControlInterfaces).ToList();
        /// <summary>
        /// Null when nothing is connected; many commands use it as the single control.
        /// </summary>
        public ControlInterface? FirstLocalControlInterface => LocalControlInterfaces.FirstOrDefault();
        /// <summary>
        /// False when there is no window or no local control.
        /// </summary>
        public static bool ConnectedControlIsLinux => Instance?.FirstLocalControlInterface?.IsLinuxControl ?? false;
        /// <summary>
        /// The GUI applications tab is the one in view.
        /// </summary>
        public static bool GuiView => Instance?.Tabs.SelectedIndex == (int)TAB.GUI;
        /// <summary>
        /// Read through ConnectedToControl; in this code it is set false when the last local
        /// interface fails to initialize.
        /// </summary>
        bool _connectedToControl;
        public bool ConnectedToControl => _connectedToControl;
        bool _rtnConnected;
        bool _rtnConnectRequestPending;
        bool _scanningNetwork;
        int _maximumCachedIPs = 10;
        string _schemaViolationMessage = "";
        BelroVia.Models.MCListener? _multicastListener;
        /// <summary>
        /// Credentials keyed by IP address, stored by UpdateLoginCache and removed by
        /// ClearCredentialsCache.
        /// </summary>
        readonly Dictionary<string, CachedCredentials> _cachedCredentials = new();
        /// <summary>
        /// True while EstablishCI_forFileCollector connects; ConnectControls passes it to
        /// PkiDialog.PreConnect.
        /// </summary>
        public bool ConfiguringFileCollection { get; set; }
        /// <summary>
        /// While an archive is built the control information is written into it; otherwise a
        /// user is waiting for it with the wait cursor on.
        /// </summary>
        public static bool WaitingForControlInfo => !CreatingSystemArchive;

        /// <summary>
        /// Joins each local control as name, separator and address. ControlInterfaceUpdated passes
        /// a newline, so each control shows its name above its address in the tab header.
        /// </summary>
        string ApplicationsTabNameDisplay(string separator)
            => string.Join(", ", LocalControlInterfaces.Select(ci => $"{ci.ControlName}{separator}{ci.IPAddress}"));

        void UpdateConnectButtons()
        {
            ToggleConnectButton.Content = ConnectedToControl ? "Disconnect" : "Connect";
            // The connecting label shows while interfaces exist but the connection is not
            // established, which is the state ConnectControls creates before each Connect.
            ConnectingLabel.IsVisible = LocalControlInterfaces.Count > 0 && !ConnectedToControl;
            AppConnectingLabel.IsVisible = GuiConnectingLabel.IsVisible = false;
        }

        void UpdateConnectionMenuItems()
        {
            // Level 0 with no controls keeps the level-dependent items off.
            int level = LocalControlInterfaces.Count > 0 ? MinAccountLevel() : 0;
            // The control and accounts menus are hidden on the controls tab even while connected.
            ControlMenu.IsVisible = ConnectedToControl && Tabs.SelectedIndex != (int)TAB.Controls;
            AccountsMenu.IsVisible = ConnectedToControl && Tabs.SelectedIndex != (int)TAB.Controls;
            // The RTN menu needs a local interface that is not a backup. With no interface, the ??
            // true makes IsBackup count as true and hides the menu.
            RtnMenu.IsVisible = ConnectedToControl && FirstLocalControlInterface?.IsLocalControlInterface == true && !(FirstLocalControlInterface?.IsBackup ?? true);
            DisconnectMenuItem.IsEnabled = ConnectedToControl;
            ControlInfoMenuItem.IsEnabled = ConnectedToControl;
            ExploreFilesMenuItem.IsEnabled = ConnectedToControl;
            RetrieveSystemLogsMenuItem.IsEnabled = ConnectedToControl;
            RebootMenuItem.IsEnabled = ConnectedToControl && level >= ControlInterface.SecurityLevels.StartStopLevel;
            InstallServicePackMenuItem.IsEnabled = ConnectedToControl && LocalControlInterfaces.Count == 1;
            ManageModulesMenuItem.IsEnabled = ConnectedToControl && (FirstLocalControlInterface?.SupportsModuleExplorer ?? false);
            ModuleExplorerButton.IsVisible = ManageModulesMenuItem.IsEnabled;
            AdministerAccountsMenuItem.IsEnabled = ConnectedToControl;
            ManageNetworkSettingsMenuItem.IsEnabled = ConnectedToControl && LocalControlInterfaces.Count == 1;
            // The ! only satisfies the compiler. The left side is true only with exactly one local
            // control, and && stops before FirstLocalControlInterface is read otherwise.
            ToggleBeaconMenuItem.IsEnabled = ManageNetworkSettingsMenuItem.IsEnabled && FirstLocalControlInterface!.SupportsBeaconCommands;
            // The header follows the first control's beacon state; with no control it offers to
            // turn the beacon on.
            ToggleBeaconMenuItem.Header = FirstLocalControlInterface?.BeaconEnabled == true ? "Turn beacon off" : "Turn beacon on";
        }

        /// <summary>
        /// Start, stop and the other application commands follow the selected row, the connected
        /// controls' account level and whether an application is active.
        /// </summary>
        void EnableStartStop()
        {
            bool connected = ConnectedToControl;
            int level = LocalControlInterfaces.Count > 0 ? MinAccountLevel() : 0;
            bool mayStartStop = connected && level >= ControlInterface.SecurityLevels.StartStopLevel;
            bool mayWrite = connected && level >= ControlInterface.SecurityLevels.WriteLevel;
            var row = SelectedApplicationRow;
            bool active = AnyApplicationIsActive;

            // Start needs a startable selected row, and a primary row cannot start while any
            // application is active. Example: at StartStopLevel, a startable primary row with
            // nothing active gives canStart true; the same row with an application active gives
            // false.
            bool canStart = mayStartStop && row != null && row.StartableApplicationState && !(row.IsPrimary && active);
            // Stop depends only on the level and on whether any application is active, not on the
            // selected row.
            bool canStop = mayStartStop && active;
            StartButton.IsEnabled = StartMenuItem.IsEnabled = StartApplicationContextMenuItem.IsEnabled = canStart;
            StopButton.IsEnabled = StopMenuItem.IsEnabled = StopApplicationContextMenuItem.IsEnabled = canStop;
            // Restart is not offered while the GUI tab is in view.
            RestartMenuItem.IsEnabled = RestartApplicationContextMenuItem.IsEnabled = canStop && !GuiView;
            GuiStartButton.IsEnabled = GuiStartApplicationContextMenuItem.IsEnabled = canStart;
            GuiStopButton.IsEnabled = GuiStopApplicationContextMenuItem.IsEnabled = canStop;
            ClearAutostartMenuItem.IsEnabled = mayStartStop;
            // Files may be sent only with write level and while no application is active.
            SendFilesMenuItem.IsEnabled = SendFilesButton.IsEnabled = GuiSendFilesButton.IsEnabled = mayWrite && !active;
            SendFilesCMenuItem.IsEnabled = GuiSendFilesCMenuItem.IsEnabled = mayWrite && !active;
            // Delete needs a selected row that is not itself active.
            DeleteApplicationsMenuItem.IsEnabled = DeleteFilesCMenuItem.IsEnabled = GuiDeleteFilesCMenuItem.IsEnabled = mayWrite && row != null && !row.IsActive;
            ExploreFilesButton.IsEnabled = GuiExploreFilesButton.IsEnabled = connected;
            InfoButton.IsEnabled = GuiInfoButton.IsEnabled = connected;
            RefreshButton.IsEnabled = GuiRefreshButton.IsEnabled = connected;
        }

        /// <summary>
        /// Shows or hides the GUI applications tab; while hidden, its header is empty.
        /// </summary>
        void DoEnableGuiView(bool enable)
        {
            GuiApplicationsTab.IsVisible = enable;
            GuiApplicationsTab.IsEnabled = enable;
            GuiApplicationsGrid.IsVisible = enable;
            GuiApplicationsTab.Header = enable ? GUI_APPLICATIONS_HDR : "";
        }

        /// <summary>
        /// An update sets a tooltip and starts the blink. Clearing it stops the timer and clears
        /// the local background, so the theme value applies again whichever phase the blink was in.
        /// </summary>
        void DoShowModuleUpdatesAvailable(bool available)
        {
            ToolTip.SetTip(ModuleExplorerButton, available ? "Module updates are available" : null);
            if (available)
            {
                _moduleExplorerButtonFlashTimer.Start();
            }
            else
            {
                _moduleExplorerButtonFlashTimer.Stop();
                ModuleExplorerButton.ClearValue(Button.BackgroundProperty);
            }
        }

        public static void ShowModuleUpdatesAvailable() => DoInvoke(() => Instance?.DoShowModuleUpdatesAvailable(true));

        /// <summary>
        /// On the controls tab the control list is reloaded here. On the applications tabs each
        /// local control is asked for its applications, and the replies come back through
        /// FinishedGetApplications.
        /// </summary>
        public void RefreshCommand(object sender, RoutedEventArgs e)
        {
            ReportMenuSelection(sender, e);
            if (Tabs.SelectedIndex == (int)TAB.Controls)
            {
                RefreshControlsGrid();
            }
            else
            {
                LocalControlInterfaces.ForEach(ci => ci.RefreshApplications());
            }
        }

        public void ManageModulesCommand(object sender, RoutedEventArgs e)
        {
            ReportMenuSelection(sender, e);
            // Opening the module manager clears the updates indication.
            DoShowModuleUpdatesAvailable(false);
            FirstLocalControlInterface?.ManageModules();
        }

        public void InstallServicepackCommand(ControlInterface ci) => PromptForSPAndInstall(ci);

        /// <summary>
        /// Static entry for other code; the service pack prompt runs on the UI thread.
        /// </summary>
        public static void MainWindowInstallServicePack(ControlInterface ci) => DoInvoke(() => Instance?.InstallServicepackCommand(ci));

        /// <summary>
        /// An expanded VxWorks service pack is installed only after the user confirms the
        /// control it goes to; an empty expansion is refused.
        /// </summary>
        async Task<bool> VxWorks_VerifyServicepackCompatibility(ControlInterface ci)
        {
            // Returns false without asking for a Linux control or when SPTempFolder is empty.
            if (ci.IsLinuxControl || SecureShell.Utility.IsEmpty(SPTempFolder))
            {
                return false;
            }
            // The dialog title is the menu item's header when that is a string, and empty
            // otherwise.
            var result = await MessageBox.Show(this, $"Install the service pack on \"{ci.ControlName}\"?  Background tasks are suspended during the transfer.",
                InstallServicePackMenuItem.Header as string ?? "", MessageBoxButtons.OkCancel, MessageBoxIcons.Question);
            return result == MessageBoxResult.Ok;
        }

        /// <summary>
        /// Sends the top-level files of SPTempFolder, without subfolders, to the control's service
        /// pack folder on a pool thread. It then registers the pack and resumes background tasks on
        /// every local and RTN interface; the matching suspend is not made here.
        /// </summary>
        async void VxWorks_TransferSPTempContentsToVxControl(ControlInterface ci, string servicePackName)
        {
            var files = new DirectoryInfo(SPTempFolder).GetFiles().ToList();
            await Task.Run(() => ci.SendFiles(files, ci.VxServicePackFolder, true));
            ci.RegisterServicepack(servicePackName);
            AllControlInterfaces.ForEach(aci => aci.SuspendBackgroundTasks(false));
        }

        /// <summary>
        /// Called by a control interface when its connection set-up ended; a failed one is
        /// dropped from the local list.
        /// </summary>
        public static void FinishedInitializingControlInterface(ControlInterface ci, bool success) => DoInvoke(() =>
        {
            // Runs on the UI thread and does nothing without a window.
            if (Instance is not MainWindow mw) return;
            if (success)
            {
                // The control's row takes the name, group and protocol the control reported.
                bool added = false;
                mw.AddControlToList(false, ci.Group, ci.GroupPosition, ci.ControlName, "", ci.IPAddress, ci.Protocol, ref added);
                mw.OnSuccessfulConnection(ci);
                mw.ResetLastSessionActiveTime();
                BelroVia.Views.ConfigureFileCollection.OnFinishedInitializingControlInterface();
            }
            else
            {
                // A failed interface leaves the local list; only when none remain is the window
                // marked disconnected.
                mw.LocalControlInterfaces.Remove(ci);
                BelroVia.Views.ConfigureFileCollection.OnConnectionFailed();
                if (mw.LocalControlInterfaces.Count == 0)
                {
                    mw._connectedToControl = false;
                }
                mw.UpdateConnectButtons();
            }
        });

        public static void ControlInterfaceUpdated(ControlInterface ci) => DoInvoke(() =>
        {
            // Updates are ignored while disconnected.
            if (Instance is not MainWindow mw || !mw.ConnectedToControl) return;
            if (mw.LocalControlInterfaces.Contains(ci))
            {
                // The tab header is rebuilt only for a local interface; for an RTN interface only
                // the enablement is refreshed.
                mw.ApplicationsTab.Header = mw.ApplicationsTabNameDisplay(Environment.NewLine);
            }
            mw.UpdateConnectedVisibilityAndEnablement(false);
        });

        public static void FinishedGetApplications(ControlInterface ci, string activeApplicationBaseName, int applicationCount, int childCount, bool fromGui) => DoInvoke(() =>
        {
            if (Instance is not MainWindow mw) return;
            // Marks the list the reply belongs to as changed. It is redrawn now only when its tab
            // is in view; otherwise OnUpdateControlList redraws it once that tab is shown.
            if (fromGui) mw._guiApplicationListChangeDetected = true; else mw._applicationListChangeDetected = true;
            if (fromGui == GuiView)
            {
                mw.RefreshApplicationsGrid();
            }
        });

        /// <summary>
        /// Example: applicationCount 0, childCount 2 and fromGui false give "No applications found
        /// (2 child applications).". Three GUI applications with no children give "3",
        /// GUI_APPLICATIONS in lower case and "found.".
        /// </summary>
        public static void AddApplicationCollectionMessage(int applicationCount, int childCount, bool fromGui)
        {
            string kind = fromGui ? GUI_APPLICATIONS.ToLower() : "applications";
            string children = childCount > 0 ? $" ({childCount} child applications)" : "";
            AddTabWindowMessage($"{(applicationCount == 0 ? "No" : applicationCount.ToString())} {kind} found{children}.{Environment.NewLine}",
                DisplayMessageType.Append, TargetWindow.ApplicationsTabOnly);
        }

        /// <summary>
        /// Clears both application lists, refreshes whichever views exist, and empties
        /// ApplicationMessages.
        /// </summary>
        public static void ClearApplicationWindows() => DoInvoke(() =>
        {
            if (Instance is not MainWindow mw) return;
            mw.ApplicationList.Clear();
            mw.GuiApplicationList.Clear();
            mw._applicationsView?.Refresh();
            mw._guiApplicationsView?.Refresh();
            mw.ApplicationMessages.Text = "";
        });

        /// <summary>
        /// Called after a failed connection, so a rejected password is not offered again for that
        /// address.
        /// </summary>
        public static void ClearCredentialsCache(string ip) => DoInvoke(() => Instance?._cachedCredentials.Remove(ip));

        /// <summary>
        /// Stores only when CacheLoginCredentials is set; a newer login to the same address
        /// replaces the old entry.
        /// </summary>
        public static void UpdateLoginCache(string ip, string account, string password) => DoInvoke(() =>
        {
            if (Instance != null && CacheLoginCredentials)
            {
                Instance._cachedCredentials[ip] = new CachedCredentials(account, password);
            }
        });

        /// <summary>
        /// Null when no local control is connected.
        /// </summary>
        public static void GetConnectedControlInterface(out ControlInterface? ci)
        {
            ci = Instance?.FirstLocalControlInterface;
        }
        #endregion

        #region FILE TRANSFER PROGRESS
        /// <summary>
        /// Shared abort flag, read and written by transfer code through this property.
        /// </summary>
        public static bool FileXferAborted { get => _abortFileTransfer; set => _abortFileTransfer = value; }

        public static void StartFileTransferProgress(string file, string folder, PROGRESSBAR_OPERATION operation, string controlName)
        {
            // A retrieval starts here (at once: its first progress report may come before the window's update); a send
            // is started by its caller, so an abort asked for before its upload shows progress here stays in force.
            if (operation == PROGRESSBAR_OPERATION.Retrieve) _abortFileTransfer = false;
            DoStartFileTransferProgress(file, folder, operation, controlName);
        }

        /// <summary>
        /// Shows the same text and a reset bar on both the applications tab and the GUI tab, and
        /// records the operation.
        /// </summary>
        static void DoStartFileTransferProgress(string file, string folder, PROGRESSBAR_OPERATION operation, string controlName) => DoInvoke(() =>
        {
            if (Instance is not MainWindow mw) return;
            _currentOperation = operation;
            mw._fileTransferClosed = false;
            string text = operation == PROGRESSBAR_OPERATION.Retrieve ? $"Retrieving \"{file}\" from {controlName} to \"{folder}\"" : $"Sending \"{file}\" to \"{folder}\" on {controlName}";
            foreach (var (label, bar, abort) in new[] { (mw.AppTransferProgressText, mw.AppTransferProgressBar, mw.AbortAppFileXferButton), (mw.GuiTransferProgressText, mw.GuiTransferProgressBar, mw.AbortGuiAppFileXferButton) })
            {
                label.Text = text;
                bar.Value = 0;
                label.IsVisible = bar.IsVisible = abort.IsVisible = true;
            }
        });

        public static void SetFileTransferProgress(int percent) => DoInvoke(() =>
        {
            if (Instance is not MainWindow mw) return;
            // Example: 130 shows as 100, and -5 as 0.
            mw.AppTransferProgressBar.Value = mw.GuiTransferProgressBar.Value = Math.Clamp(percent, 0, 100);
        });

        /// <summary>
        /// Does not hide the controls itself. _fileTransferClosed lets the 500 ms timer hide them,
        /// and a transfer started before that tick clears the flag, so its controls stay visible.
        /// </summary>
        public static void CloseFileTransferProgress(bool success, string message = "") => DoInvoke(() =>
        {
            if (Instance is not MainWindow mw) return;
            _currentOperation = PROGRESSBAR_OPERATION.None;
            mw._fileTransferClosed = true;
            if (!string.IsNullOrEmpty(message))
            {
                // A failure message shows in the error colour on both tabs.
                AddTabWindowMessage(message + Environment.NewLine, DisplayMessageType.Append, TargetWindow.Both, success ? TextColorType.Default : TextColorType.Error);
            }
        });

        public static void DoneWithFileTransferComponents() => DoInvoke(() => Instance?.HideFileTransferComponents());

        /// <summary>
        /// Hides the text, bar and abort button on both tabs.
        /// </summary>
        void HideFileTransferComponents()
        {
            AppTransferProgressText.IsVisible = AppTransferProgressBar.IsVisible = AbortAppFileXferButton.IsVisible = false;
            GuiTransferProgressText.IsVisible = GuiTransferProgressBar.IsVisible = AbortGuiAppFileXferButton.IsVisible = false;
        }

        /// <summary>
        /// Sets the shared abort flag, which transfer code reads through FileXferAborted.
        /// </summary>
        public void AbortFileTransfer(object? sender, RoutedEventArgs e)
        {
            _abortFileTransfer = true;
            AddTabWindowMessage($"File transfer abort requested.{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.Both, TextColorType.Attention);
        }

        /// <summary>
        /// Written only to the log, exactly as given; no newline is added.
        /// </summary>
        public static void RecordFileCollectionMessage(string controlName, string message)
            => AddTabWindowMessage($"{controlName}: {message}", DisplayMessageType.Append, TargetWindow.LogFileOnly);
        #endregion

        #region ARCHIVE
        /// <summary>
        /// Archive state shared by the step methods. Type and step drive PerformNextArchiveStep,
        /// the folder, name and password feed BuildIntoArchive, and FinishedCollectingArchive
        /// resets them all except the name.
        /// </summary>
        ArchiveType _currentArchiveType = ArchiveType.None;
        ArchiveFileSteps _currentArchiveStep = ArchiveFileSteps.None;
        string TempFolderForArchive = "";
        string _systemArchiveFileName = "";
        string _passwordForArchive = "";
        /// <summary>
        /// True from the first step until FinishedCollectingArchive. It also routes messages into
        /// LogFileForArchive and makes WaitingForControlInfo false.
        /// </summary>
        public static bool CreatingSystemArchive => Instance != null && Instance._currentArchiveStep != ArchiveFileSteps.None;
        #endregion

        #region CONNECT
        /// <summary>
        /// The protocol text of a control row chooses the channel, by the same rule as the
        /// control's connection response: Linux, SSH or Cyber take SSH/SFTP, TCP or Hybrid take
        /// TCP/FTP; an unknown protocol is left to the channel's default (SSH).
        /// </summary>
        static CS_CONNECT_TYPE ConnectTypeForProtocol(string protocol)
        {
            // Null protocol text gives UNDECIDED.
            protocol ??= "";
            // The SSH words are tested first, so text containing both, such as "SSH over TCP",
            // picks SSH_SFTP; "Hybrid" alone picks TCP_FTP.
            if (protocol.Contains("Linux", StringComparison.OrdinalIgnoreCase) || protocol.Contains("SSH", StringComparison.OrdinalIgnoreCase) || protocol.Contains("Cyber", StringComparison.OrdinalIgnoreCase))
                return CS_CONNECT_TYPE.SSH_SFTP;
            if (protocol.Contains("TCP", StringComparison.OrdinalIgnoreCase) || protocol.Contains("Hybrid", StringComparison.OrdinalIgnoreCase))
                return CS_CONNECT_TYPE.TCP_FTP;
            return CS_CONNECT_TYPE.UNDECIDED;
        }

        /// <summary>
        /// Cached credentials of the address are used while they last; otherwise the user is
        /// asked. Null when the user cancels.
        /// </summary>
        async Task<CachedCredentials?> GetLoginCredentials(string ip, string controlName, Window owner)
        {
            // A cached entry is used only while caching is on and the entry has not expired;
            // otherwise the login dialog is shown.
            if (CacheLoginCredentials && _cachedCredentials.TryGetValue(ip, out var cached) && !cached.Expired)
            {
                return cached;
            }
            var loginDialog = new LoginDialog();
            var title = "Enter credentials for " + (string.IsNullOrEmpty(controlName) ? ip : controlName);
            var result = await LoginDialog.Show(owner, loginDialog, title, true);
            // Cancel or an empty account name returns null, which ends the loop in
            // ConnectControls.
            if (result != MessageBoxResult.Ok || string.IsNullOrEmpty(loginDialog.AccountName))
            {
                return null;
            }
            // A null password is stored as empty. The result is not cached here; UpdateLoginCache
            // stores it.
            return new CachedCredentials(loginDialog.AccountName, loginDialog.Password ?? "");
        }

        /// <summary>
        /// Connects to each row as one local control (a group is shown consolidated). The channel
        /// is opened off the UI thread; the control interface reports the end of its set-up
        /// through FinishedInitializingControlInterface. True when every channel opened.
        /// </summary>
        async Task<bool> ConnectControls(List<ControlRow> rows, Window owner)
        {
            // Any existing connection is dropped first, so only the new rows end up connected.
            if (LocalControlInterfaces.Count > 0)
            {
                Disconnect(false);
            }
            // The rows are kept in _controlGroupRows as the current group.
            _controlGroupRows.Clear();
            _controlGroupRows.AddRange(rows);
            // An empty list gives false.
            bool allConnected = rows.Count > 0;
            foreach (var row in rows)
            {
                // An SSH control's host key is approved (cached, or through PkiDialog) before the login.
                var fingerprintStatus = ConnectTypeForProtocol(row.Protocol) == CS_CONNECT_TYPE.TCP_FTP ? Fingerprint.FingerprintStatus.UNVERIFIED
                    : await PkiDialog.PreConnect(row.IPAddress, owner, ConfiguringFileCollection);
                // A fingerprint status below UNVERIFIED skips the login and gives null
                // credentials. The loop then stops, later rows are not tried, and interfaces
                // already added stay in the list.
                var credentials = fingerprintStatus < Fingerprint.FingerprintStatus.UNVERIFIED ? null : await GetLoginCredentials(row.IPAddress, row.Name, owner);
                if (credentials == null)
                {
                    allConnected = false;
                    break;
                }
                var ci = new ControlInterface(this, row.IPAddress, ConnectTypeForProtocol(row.Protocol), 0, 0, credentials.AccountName, credentials.Password) { FingerprintStatus = fingerprintStatus };
                // Added before Connect, so UpdateConnectButtons shows the connecting label.
                LocalControlInterfaces.Add(ci);
                UpdateConnectButtons();
                AddTabWindowMessage($"Connecting to {(string.IsNullOrEmpty(row.Name) ? "" : row.Name + " ")}({row.IPAddress})...{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.ControlTabOnly);
                string message = "";
                // Connect runs on a pool thread while the UI thread waits at the await. Its
                // message comes back through m and is copied into message.
                bool connected = await Task.Run(() =>
                {
                    string m = "";
                    bool ok = ci.Connect(ref m);
                    message = m;
                    return ok;
                });
                // A failed connection removes the interface and the address's cached credentials
                // and reports the message; the loop carries on with the next row.
                if (!connected)
                {
                    allConnected = false;
                    LocalControlInterfaces.Remove(ci);
                    ClearCredentialsCache(row.IPAddress);
                    AddTabWindowMessage($"{message}{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.ControlTabOnly, TextColorType.Error);
                }
            }
            UpdateConnectButtons();
            return allConnected;
        }

        /// <summary>
        /// Connects to the address in the IP address box (adding it to the grid when new), or
        /// disconnects when connected.
        /// </summary>
        public async void ToggleConnect(object? sender, RoutedEventArgs e)
        {
            ReportMenuSelection(sender, e);
            // With any local control connected, the button disconnects instead.
            if (LocalControlInterfaces.Count > 0)
            {
                Disconnect();
                return;
            }
            // The address is trimmed and checked before any row is added.
            string ip = (IPAddressTextBox.Text ?? "").Trim();
            if (!Utility.ValidIPAddress(ip))
            {
                AddTabWindowMessage($"\"{ip}\" is not a valid IP address.{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.ControlTabOnly, TextColorType.Error);
                return;
            }
            bool added = false;
            // The address gets a row in the grid, with no group or name, before connecting.
            var row = AddControlToList(false, "", "", "", "", ip, XmlNames.NOT_ESTABLISHED, ref added);
            if (row != null)
            {
                await ConnectControls(new List<ControlRow> { row }, this);
            }
        }

        public async void ConnectControlCommand(object? sender, RoutedEventArgs e)
        {
            // Works only while nothing is connected; the row's address is copied into the IP box.
            if (ControlsGrid.SelectedItem is ControlRow row && LocalControlInterfaces.Count == 0)
            {
                IPAddressTextBox.Text = row.IPAddress;
                await ConnectControls(new List<ControlRow> { row }, this);
            }
        }

        /// <summary>
        /// Connects every control of the selected row's group together.
        /// </summary>
        public async void ConnectControlGroupCommand(object? sender, RoutedEventArgs e)
        {
            if (ControlsGrid.SelectedItem is ControlRow row && LocalControlInterfaces.Count == 0)
            {
                // A row without a group connects alone; otherwise every row of ControlList with
                // the same group text is connected.
                var rows = string.IsNullOrEmpty(row.Group) ? new List<ControlRow> { row } : ControlList.Where(r => r.Group == row.Group).ToList();
                await ConnectControls(rows, this);
            }
        }

        /// <summary>
        /// The file collection window connects through the main window, which stays on the
        /// controls tab meanwhile.
        /// </summary>
        public static async Task<MessageBoxResult> EstablishCI_forFileCollector(string ip, Window owner)
        {
            if (Instance is not MainWindow mw)
            {
                return MessageBoxResult.Cancel;
            }
            // The finally resets the flag even when connecting throws.
            mw.ConfiguringFileCollection = true;
            try
            {
                bool added = false;
                var row = mw.AddControlToList(false, "", "", "", "", ip, XmlNames.NOT_ESTABLISHED, ref added);
                // Ok only when a row was produced and every channel opened.
                return row != null && await mw.ConnectControls(new List<ControlRow> { row }, owner) ? MessageBoxResult.Ok : MessageBoxResult.Cancel;
            }
            finally
            {
                mw.ConfiguringFileCollection = false;
            }
        }

        /// <summary>
        /// Opens an RTN CPU of the connected control through its NAT ports, as the RTN account.
        /// </summary>
        public static void ConnectRTN(ControlInterface.RTNDefinition rtn) => DoInvoke(async () =>
        {
            if (Instance is not MainWindow mw) return;
            // Uses the RTN definition's NAT ports and the fixed RTN account. The interface joins
            // RtnControlInterfaces before Connect, and a failure removes it and reports the
            // chassis and position.
            var ci = new ControlInterface(mw, rtn.IPAddress, rtn.ConnectType, rtn.NATPort, rtn.NATFilePort,
                ControlInterface.RTN_ACCOUNT, ControlInterface.RTN_PASSWORD, false, rtn.Chassis, rtn.Position);
            mw.RtnControlInterfaces.Add(ci);
            string message = "";
            // DoInvoke receives an async lambda, so the await frees the UI thread while Connect
            // runs on a pool thread.
            bool connected = await Task.Run(() =>
            {
                string m = "";
                bool ok = ci.Connect(ref m);
                message = m;
                return ok;
            });
            if (!connected)
            {
                mw.RtnControlInterfaces.Remove(ci);
                AddTabWindowMessage($"RTN CPU (chassis {rtn.Chassis}, {rtn.Position}): {message}{Environment.NewLine}", DisplayMessageType.Append, TargetWindow.Both, TextColorType.Error);
            }
        });
        #endregion
    }
}
