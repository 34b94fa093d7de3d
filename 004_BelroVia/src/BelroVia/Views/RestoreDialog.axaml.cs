using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Interactivity;
using ZalvaniaManager;
using AMService;
using ICSharpCode.SharpZipLib.Zip;
using SecureShell;
using static ZalvaniaManager.MessageBox;
using System.Linq.Expressions;

namespace BelroVia.Views;

public partial class RestoreDialog : Window
{

    #region Static objects
    /// <summary>
    /// The currently open restore dialog.
    /// </summary>
    static private RestoreDialog? Instance = null;

    /// <summary>
    /// Interface to the control being restored.
    /// </summary>
    readonly private ControlInterface? _controlInterface;
    #endregion
    /// <summary>
    /// Folders of owner certificate and key files, restored in sequence.
    /// </summary>
    public enum CERT_FOLDERS {
        /// <summary>
        /// The declaration order is the restore order, because completion handling increments the
        /// current value. NONE must stay first and DONE last. A folder added between them is picked
        /// up by the sequence.
        /// </summary>
        NONE,
        CERTIFICATES,
        PUBLIC_KEYS,
        PRIVATE_KEYS,
        DONE
    }
    private enum RestoreOperation {
        None,
        ApplicationFiles,
        OwnerCertFiles,
        MasterImageFile,
        AccountsConfiguration,
        NetworkConfiguration
    }
    
    #region Class variables
    private readonly string _archiveFilePath = string.Empty;
    private string _baseExpandedFilePath = string.Empty;
    private bool _currentOperationError = false;
    private bool _complete = false;
    private RestoreOperation _currentOperation = RestoreOperation.None;
    private CERT_FOLDERS _currentCertFolder = CERT_FOLDERS.NONE;
    private int _applicationFilesCount = 0;
    private int _applicationFilesTransferred = 0;
    private int _progFileCount = 0;
    private int _progFilesRegistered = 0;
    private readonly IBrush _failedOperationButtonBackground = Brushes.Salmon;
    private readonly IBrush _incompleteOperationButtonBackground = Brushes.PeachPuff;
    /// <summary>
    /// The leading newline puts the failure note on its own line beneath the existing tooltip.
    /// </summary>
    private readonly string OPERATION_FAILED = Environment.NewLine + "(previous attempt did not complete successfully)";
    private const string COMPLETE = "Operation complete";
    #endregion

    /// <summary>
    /// Return a string that describes the current operation underway.
    /// </summary>
    /// <returns></returns>
    private string CurrentOperationString(string verb = "Restore")
    {
        // The text depends on the operation currently set. Callers must build their messages
        // before the operation is reset to None.
        return CurrentOperation switch
        {
            RestoreOperation.None => "None",
            RestoreOperation.ApplicationFiles => verb + " application files",
            RestoreOperation.OwnerCertFiles => verb + " owner certificate and key files",
            RestoreOperation.MasterImageFile => verb + " master image file",
            RestoreOperation.AccountsConfiguration => verb + " accounts configuration",
            RestoreOperation.NetworkConfiguration => verb + " network configuration",
            _ => "Unknown operation"
        };
    }

    /// <summary>
    /// Invoked when an error is reported during the current operation.
    /// </summary>
    private void ErrorReported()
    {
        // An error reported while no operation is running is ignored, so it cannot mark a later
        // operation as failed.
        switch (CurrentOperation) {
        case RestoreOperation.None:
            // Backstop
            return;

        case RestoreOperation.ApplicationFiles:
        case RestoreOperation.OwnerCertFiles:
        case RestoreOperation.MasterImageFile:
        case RestoreOperation.AccountsConfiguration:
        case RestoreOperation.NetworkConfiguration:
            _currentOperationError = true;
            break;
        }
    }


    /// <summary>
    /// Report that an error has occurred.  This is called by the MainWindow when it reports an error
    /// during a restore operation.
    /// </summary>
    public static void ReportError() => Instance?.ErrorReported();

    /// <summary>
    /// While an operation runs, the wait cursor covers the whole window.
    /// </summary>
    private void SetWaitCursor(bool wait) => Cursor = wait ? new Cursor(StandardCursorType.Wait) : Cursor.Default;

    /// <summary>
    /// Get or set the current operation in progress.  Setting the operation to non-none will disable all
    /// operations until an operation is completed.  Setting the current operation to none will enable
    /// all operations.
    /// </summary>
    private RestoreOperation CurrentOperation
    {
        get => _currentOperation;
        set
        {
            // Only non-None values swap a row's button for its hourglass. Setting None leaves the
            // row icons alone; the finish methods set them.
            switch (value) {
            case RestoreOperation.ApplicationFiles:
                RestoreApplicationFilesButton.IsVisible = false;
                RestoreApplicationFilesPending.IsVisible = true;
                break;
            case RestoreOperation.MasterImageFile:
                RestoreMasterImageFileButton.IsVisible = false;
                RestoreMasterImageFilePending.IsVisible = true;
                break;
            case RestoreOperation.OwnerCertFiles:
                RestoreOwnerCertFilesButton.IsVisible = false;
                RestoreOwnerCertFilesPending.IsVisible = true;
                break;
            case RestoreOperation.AccountsConfiguration:
                RestoreAccountsConfigurationButton.IsVisible = false;
                RestoreAccountsConfigurationPending.IsVisible = true;
                break;
            case RestoreOperation.NetworkConfiguration:
                RestoreNetworkConfigurationButton.IsVisible = false;
                RestoreNetworkConfigurationPending.IsVisible = true;
                break;
            }
            // The operation is stored before the status text is built below, because
            // CurrentOperationString reads it.
            _currentOperation = value;
            // Any change of operation clears the error flag. An error can therefore only be
            // recorded after the operation starts. The finish methods read the flag before they
            // set the operation back to None.
            _currentOperationError = false;
            bool waiting = value != RestoreOperation.None;
            SetWaitCursor(waiting);
            StatusTextBlock.IsVisible = waiting;
            // The ready prompt returns when idle, unless all operations have completed.
            ReadyPrompt.IsVisible = !waiting && !_complete;
            // Only the application files restore reports progress, so the bar is shown just for
            // it.
            RestoreProgress.IsVisible = _currentOperation == RestoreOperation.ApplicationFiles;
            StatusTextBlock.Text = waiting ? CurrentOperationString("Restoring") + ".  Please wait..." : "";
        }
    }

    public RestoreDialog()
    {
        InitializeComponent();
        // Only the most recently constructed dialog receives the static notifications. OnClosed
        // and CloseInstance clear the reference.
        Instance = this;
        // The tunnel route lets the window see F1 before a focused child control can handle it.
        AddHandler(InputElement.KeyDownEvent, OnKeyPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        PointerMoved += OnPointerMoved;
        Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;
        DialogBorder.Background = ZalvaniaManager.MainWindow.BackgroundBrush;

        // Make the status text blue (for quick visibility, since it's in red a lot
        StatusTextBlock.Foreground = ZalvaniaManager.MainWindow.Dark ? Brushes.CornflowerBlue : Brushes.RoyalBlue;
        // These counters reset for each new dialog, since progress is computed from them.
        _applicationFilesCount = 0;
        _applicationFilesTransferred = 0;
        _progFileCount = 0;
        _progFilesRegistered = 0;
        _complete = false;
    }

    /// <summary>
    /// Constructor that extracts the backup archive and indicates which of the files in it are present.
    /// </summary>
    public RestoreDialog(ControlInterface? controlInterface, string archiveFilePath, string password) : this()
    {
        _controlInterface = controlInterface;
        _archiveFilePath = archiveFilePath;
        // Without a control interface or an archive path, nothing is extracted and every row is
        // disabled. The expanded path stays empty, so OnClosed has nothing to delete.
        if (_controlInterface == null || String.IsNullOrEmpty(_archiveFilePath)) {
            MarkUnavailable(RestoreApplicationFilesButton);
            MarkUnavailable(RestoreMasterImageFileButton);
            MarkUnavailable(RestoreOwnerCertFilesButton);
            MarkUnavailable(RestoreAccountsConfigurationButton);
            MarkUnavailable(RestoreNetworkConfigurationButton);
            return;
        }
        FastZip zip = new();
        // A password is set only when one was given.
        if (!String.IsNullOrEmpty(password)) {
            zip.Password = password;
        }
        // The folder is created before extraction. If extraction fails, it still exists and is
        // removed when the dialog closes.
        _baseExpandedFilePath = GetTemporaryDirectory();
        // Restore the files to the temporary folder in their hierarchies
        try {
            // The empty filter takes every entry, and the folder hierarchy is kept so the paths
            // checked below line up.
            zip.ExtractZip(archiveFilePath, _baseExpandedFilePath, "");
        } catch (Exception ex) {
            // If extraction fails, every row is disabled and the error replaces the ready prompt.
            MarkUnavailable(RestoreAccountsConfigurationButton);
            MarkUnavailable(RestoreNetworkConfigurationButton);
            MarkUnavailable(RestoreOwnerCertFilesButton);
            MarkUnavailable(RestoreMasterImageFileButton);
            MarkUnavailable(RestoreApplicationFilesButton);
            ReadyPrompt.Text = "Error extracting restore archive: " + ex.Message;
            return;
        }
        // Now verify that each of the files and folders is present
        string certificateParent = Utility.CombinePath(_baseExpandedFilePath, "Owner Certificates", "");
        // Certificate files sit in subfolders, so the search is recursive. One file anywhere under
        // the folder is enough to enable the row.
        if (!Directory.Exists(certificateParent) || Directory.GetFiles(certificateParent, "*.*", System.IO.SearchOption.AllDirectories).Length < 1) {
            MarkUnavailable(RestoreOwnerCertFilesButton);
        }
        string masterPath =  Utility.CombinePath(_baseExpandedFilePath, "Master image files", "");
        // Only top-level files are checked here, of any type. The restore itself takes .prog files
        // from any depth and completes at once if there are none.
        if (!Directory.Exists(masterPath) || Directory.GetFiles(masterPath).Length < 1) {
            MarkUnavailable(RestoreMasterImageFileButton);
        }
        string appLoadPath = Utility.CombinePath(_baseExpandedFilePath, "Application Backup", "Applications");
        if (!Directory.Exists(appLoadPath) || Directory.GetFiles(appLoadPath, "*.*", System.IO.SearchOption.AllDirectories).Length < 1) {
            MarkUnavailable(RestoreApplicationFilesButton);
        }
        string configPath = Utility.CombinePath(_baseExpandedFilePath, "Configuration files", "");
        string accountsFile = Utility.CombinePath(configPath, ZalvaniaManager.MainWindow.AccountsConfigFileName(_controlInterface), "");
        // Each configuration row needs the specific file name the main window derives for this
        // control, not just the folder.
        if (!Directory.Exists(configPath) || !System.IO.File.Exists(accountsFile)) {
            MarkUnavailable(RestoreAccountsConfigurationButton);
        }
        string networkFile = Utility.CombinePath(configPath, ZalvaniaManager.MainWindow.NetworkConfigFileName(_controlInterface), "");
        if (!Directory.Exists(configPath) || !System.IO.File.Exists(networkFile)) {
            MarkUnavailable(RestoreNetworkConfigurationButton);
        }
    }

    /// <summary>
    /// Check to see if any instances are running.
    /// </summary>
    public static bool IsRestoring => Instance != null && Instance.CurrentOperation != RestoreOperation.None;


    #region Local Methods
    private static string GetTemporaryDirectory()
    {
        // A random name under the temp folder is used. Only a clash with an existing file causes a
        // retry with a new name.
        string tempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        if (File.Exists(tempDirectory)) {
            return GetTemporaryDirectory();
        } else {
            Directory.CreateDirectory(tempDirectory);
            return tempDirectory;
        }
    }

    /// <summary>
    /// Set a button background to light gray and disable it.
    /// </summary>
    /// <param name="b">The button to be changed.</param>
    private static void MarkUnavailable(Button? b)
    {
        // A null button is ignored.
        if (b != null) {
            b.Background = Brushes.LightGray;
            b.IsEnabled = false;
            // The tooltip is replaced so a disabled row explains itself; ShowOnDisabled in the
            // markup keeps it visible.
            ToolTip.SetTip(b, "No update available");
        }
    }

    /// <summary>
    /// Verify that a times-dependent operation is not already underway.
    /// </summary>
    /// <param name="operation">The operation to perform</param>
    /// <returns>True if operation can proceed.</returns>
    private bool VerifyEnablement(RestoreOperation operation)
    {
        // Only one operation may run at a time. The warning names the one already in progress.
        if (CurrentOperation != RestoreOperation.None) {
            ZalvaniaManager.MainWindow.ShowMessage($"Another restore operation ({CurrentOperationString("Restore")}) is already in progress." +
                "  Please wait for it to complete before starting a new one.",
                CurrentOperationString("Restore"), this, MessageBoxIcons.Warning);
            return false;
        }
        // A disabled row refuses silently, with no message.
        return operation switch
        {
            RestoreOperation.ApplicationFiles => RestoreApplicationFilesButton.IsEnabled,
            RestoreOperation.MasterImageFile => RestoreMasterImageFileButton.IsEnabled,
            RestoreOperation.OwnerCertFiles => RestoreOwnerCertFilesButton.IsEnabled,
            RestoreOperation.AccountsConfiguration => RestoreAccountsConfigurationButton.IsEnabled,
            RestoreOperation.NetworkConfiguration => RestoreNetworkConfigurationButton.IsEnabled,
            _ => false,
        };
    }

    /// <summary>
    /// Handler used to show the cause of exceptions that are captured during asynchronous operations initiated here.
    /// </summary>
    /// <param name="ex">The captured exception.</param>
    private void ShowCurrentOperationException(Exception ex)
    {
        ZalvaniaManager.MainWindow.ShowMessage($"Error {CurrentOperationString("restoring")}: {ex.Message}",
            CurrentOperationString("Restore"), this, MessageBoxIcons.Error);
    }

    /// <summary>
    /// Invoked for each registered application file (from the transfer's thread).
    /// </summary>
    public static void FinishedApplicationRegistration() => ZalvaniaManager.MainWindow.DoInvoke(() => Instance?.ApplicationFileRegistered());
    private void ApplicationFileRegistered()
    {
        // Registration notifications outside an application files restore are ignored.
        if (CurrentOperation != RestoreOperation.ApplicationFiles) {
            return;
        }
        _progFilesRegistered++;
        // Registration progress is a percentage of the .prog files only. For example, 2 of 8
        // registered gives 25.
        RestoreProgress.Value = ((double) _progFilesRegistered / (double) _progFileCount) * 100.0;
        StatusTextBlock!.Text = $"{CurrentOperationString("Registering")} ({_progFilesRegistered} of {_progFileCount}).  Please wait...";
    }
    #endregion

    #region Restore Application Files
    /// <summary>
    /// Restore application files.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">Event args.</param>
    public void RestoreApplicationFiles(object? sender, RoutedEventArgs e)
    {
        RestoreOperation operation = RestoreOperation.ApplicationFiles;
        try {
            if (_controlInterface == null) {
                throw new Exception("Control interface is null!");
            }

            // Check for prior in-progress update operation
            if (!VerifyEnablement(operation)) {
                return;
            }

            // Set flag to disable other operations, etc.
            CurrentOperation = operation;
            ZalvaniaManager.MainWindow.AddTabWindowMessage(
                $"  • Started {CurrentOperationString("Restore").ToLower()} operation...{Environment.NewLine}",
                ZalvaniaManager.MainWindow.DisplayMessageType.Append);
            string appLoadPath = Utility.CombinePath(_baseExpandedFilePath, "Application Backup", "Applications");
            // Should always have at least our AMSERVICE program file
            string[] progNames = Directory.GetFiles(appLoadPath, "*", System.IO.SearchOption.AllDirectories);
            // The total file count drives the transfer progress, and the .prog count drives the
            // registration progress. Both are set before the transfer starts, so notifications
            // never see stale totals.
            _applicationFilesCount = progNames.Length;
            _progFileCount = progNames.Count(path => path.EndsWith(".prog", StringComparison.OrdinalIgnoreCase));
            // Files from the archive replace any existing copies on the control.
            bool alwaysOverwrite = true;
            // The catch below covers only the setup on this thread. Results and errors from the
            // background transfer arrive through the static notification methods.
            Task.Run(() => _controlInterface.SendSelectedFilesCommand(
                progNames.Select(path => new FileInfo(path)).ToList(),
                new List<FileInfo>(),   // Not needed for this operation.
                alwaysOverwrite,
                TRequest.UserREQ_NewApplicationSetup));
        }
        catch (Exception ex) {
            ShowCurrentOperationException(ex);
            // On a setup failure the operation is cleared so the other rows become usable again.
            CurrentOperation = RestoreOperation.None;
        }
    }

    /// <summary>
    /// Detect if _all_ operations are complete and report it if so.
    /// </summary>
    /// <returns></returns>
    private bool CheckForAllComplete()
    {
        // A completion icon becomes visible only in a finish method. Because of that, this reports
        // only after all five components have been restored in this dialog, and a row marked
        // unavailable keeps it from ever firing.
        if (RestoreApplicationFilesComplete.IsVisible &&
                RestoreOwnerCertFilesComplete.IsVisible &&
                RestoreMasterImageFileComplete.IsVisible &&
                RestoreAccountsConfigurationComplete.IsVisible &&
                RestoreNetworkConfigurationComplete.IsVisible) {
            // Once everything is complete, the ready prompt stays hidden through later operation
            // changes.
            _complete = true;
            ReadyPrompt.IsVisible = false;
            string message = "All restore operations are complete.";
            ZalvaniaManager.MainWindow.AddTabWindowMessage(message + Environment.NewLine,
                ZalvaniaManager.MainWindow.DisplayMessageType.Append);
            ZalvaniaManager.MainWindow.ShowMessage(message,
                "Restore Complete", this, MessageBoxIcons.Check);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Update the status of the buttons when the application files restore is complete.
    /// </summary>
    public void RestoreApplicationFilesFinished()
    {
        // The flag is set by ReportError while this operation was running.
        if (!_currentOperationError) {
            RestoreApplicationFilesButton.IsVisible = false;
            RestoreApplicationFilesPending.IsVisible = false;
            RestoreApplicationFilesComplete.IsVisible = true;
            ToolTip.SetTip(RestoreApplicationFilesComplete, COMPLETE);
            ZalvaniaManager.MainWindow.AddTabWindowMessage(
                $"  • Completed {CurrentOperationString("Restore").ToLower()} operation...{Environment.NewLine}",
                ZalvaniaManager.MainWindow.DisplayMessageType.Append);
            CheckForAllComplete();
        } else {
            RestoreApplicationFilesPending.IsVisible = false;
            RestoreApplicationFilesButton.IsVisible = true;
            RestoreApplicationFilesButton.Background = _failedOperationButtonBackground;
            string? currentTip = ToolTip.GetTip(RestoreApplicationFilesButton)?.ToString() ?? "";
            // The failure note is appended only once, so repeated failures do not make the tooltip
            // grow.
            if (!currentTip.Contains(OPERATION_FAILED)) {
                ToolTip.SetTip(RestoreApplicationFilesButton, currentTip + OPERATION_FAILED);
            }
        }
        // This reset must stay last. The messages above use CurrentOperationString, which returns
        // "None" once the operation has been cleared, and the branch test reads
        // _currentOperationError, which the setter clears.
        CurrentOperation = RestoreOperation.None;
    }

    /// <summary>
    /// Invoked when the file upload operations have finished.
    /// </summary>
    /// <param name="success"></param>
    public static void FileUploadOperationsFinished(bool success)
    {
        if (Instance == null) {
            return;
        }
        // The notification may arrive off the UI thread, so the finish methods are invoked through
        // DoInvoke. Accounts and network operations end through their own callbacks and are not
        // routed here.
        switch (Instance.CurrentOperation) {
        case RestoreOperation.ApplicationFiles:
            ZalvaniaManager.MainWindow.DoInvoke(() => Instance.RestoreApplicationFilesFinished());
            break;
        case RestoreOperation.MasterImageFile:
            ZalvaniaManager.MainWindow.DoInvoke(() => Instance.RestoreMasterImageFileCompleted());
            break;
        case RestoreOperation.OwnerCertFiles:
            ZalvaniaManager.MainWindow.DoInvoke(() => Instance.RestoreOwnerCertFilesCompleted());
            break;
        }
    }
    #endregion

    #region Restore Owner Cert Files
    /// <summary>
    /// Restore the owner key and certificate files.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">Event args.</param>
    public void RestoreOwnerCertFiles(object? sender, RoutedEventArgs e)
    {
        if (_controlInterface == null) {
            throw new Exception("Control interface is null!");
        }
        RestoreOperation operation = RestoreOperation.OwnerCertFiles;

        // Check for prior in-progress update operation
        if (!VerifyEnablement(operation)) {
            return;
        }

        // Set flag to disable other operations, etc.
        CurrentOperation = operation;
        ZalvaniaManager.MainWindow.AddTabWindowMessage(
            $"  • Started {CurrentOperationString("Restore").ToLower()} operation...{Environment.NewLine}",
            ZalvaniaManager.MainWindow.DisplayMessageType.Append);
        // The sequence always begins with the certificate files folder.
        RestoreOwnerCertFolder(CERT_FOLDERS.CERTIFICATES);
    }

    /// <summary>
    /// Restore one of the folders containing certificate files.  This is called
    /// by the handler that receives notification that the last file for the previous has
    /// been transferred.
    /// </summary>
    /// <param name="certFolder">The folder that contains the desired file.</param>
    public void RestoreOwnerCertFolder(CERT_FOLDERS certFolder)
    {
      // DONE or any later value is rejected here, so the sequence stops at PRIVATE_KEYS.
      if (certFolder >= CERT_FOLDERS.DONE || _controlInterface == null) {
            return;
        }
        // The folder is remembered so the completion handler knows which folder to advance from.
        _currentCertFolder = certFolder;
        try {
            string sourceFolder = string.Empty;
            string destinationFolder = string.Empty;
            switch (certFolder) {
            case CERT_FOLDERS.CERTIFICATES:
                sourceFolder = Utility.CombinePath(_baseExpandedFilePath, "Owner Certificates", "Certificate files");
                destinationFolder = _controlInterface.OwnerCertificatesFolder;
                break;

            case CERT_FOLDERS.PUBLIC_KEYS:
                sourceFolder = Utility.CombinePath(_baseExpandedFilePath, "Owner Certificates", "Public keys");
                destinationFolder = _controlInterface.OwnerPublicKeyFolder;
                break;

            case CERT_FOLDERS.PRIVATE_KEYS:
                sourceFolder = Utility.CombinePath(_baseExpandedFilePath, "Owner Certificates", "Private keys");
                destinationFolder = _controlInterface.OwnerPrivateKeyFolder;
            break;
            }
            // A missing or empty source folder does not stop the sequence. Completion is called
            // directly, which moves on to the next folder synchronously on this thread.
            if (Directory.Exists(sourceFolder)) {
                DirectoryInfo directoryInfo = new(sourceFolder);
                FileInfo[] files = directoryInfo.GetFiles();
                if (files.Length > 0 ) {
                    // The transfer runs off the UI thread. This method returns at once, and the
                    // next folder is started only when the upload notification for this folder
                    // arrives.
                    Task.Run(() => _controlInterface.SendFiles(files, destinationFolder, true));
                } else {
                    // If there are no files, go to the next directory
                    RestoreOwnerCertFilesCompleted();
                }
            } else {
                RestoreOwnerCertFilesCompleted();
            }
        } catch (Exception ex) {
            ShowCurrentOperationException(ex);
        }
    }

    /// <summary>
    /// Move on to the next certificate folder, or finish the operation once all folders are done.
    /// </summary>
    public void RestoreOwnerCertFilesCompleted() { 
        // Incrementing the enum steps through the declaration order, CERTIFICATES, PUBLIC_KEYS,
        // PRIVATE_KEYS and then DONE. Only reaching DONE finishes the owner certificate operation.
        if (++_currentCertFolder < CERT_FOLDERS.DONE) {
            RestoreOwnerCertFolder(_currentCertFolder);
        } else {
            _currentCertFolder = CERT_FOLDERS.NONE;
            if (!_currentOperationError) {
                RestoreOwnerCertFilesButton.IsVisible = false;
                RestoreOwnerCertFilesPending.IsVisible = false;
                RestoreOwnerCertFilesComplete.IsVisible = true;
                ToolTip.SetTip(RestoreOwnerCertFilesComplete, COMPLETE);
                ZalvaniaManager.MainWindow.AddTabWindowMessage(
                    $"  • Completed {CurrentOperationString("Restore").ToLower()} operation...{Environment.NewLine}",
                    ZalvaniaManager.MainWindow.DisplayMessageType.Append);
                CheckForAllComplete();
            } else {
                RestoreOwnerCertFilesPending.IsVisible = false;
                RestoreOwnerCertFilesButton.Background = _failedOperationButtonBackground;
                RestoreOwnerCertFilesButton.IsVisible = true;
                string? currentTip = ToolTip.GetTip(RestoreOwnerCertFilesButton)?.ToString() ?? "";
                if (!currentTip.Contains(OPERATION_FAILED)) {
                    ToolTip.SetTip(RestoreOwnerCertFilesButton, currentTip + OPERATION_FAILED);
                }
            }
            CurrentOperation = RestoreOperation.None;
        }
    }
    #endregion

    #region Restore Master Image File
    /// <summary>
    /// Restore the master image file.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">Event args.</param>
    public void RestoreMasterImageFile(object? sender, RoutedEventArgs e)
    {
        RestoreOperation operation = RestoreOperation.MasterImageFile;
        try {
            if (_controlInterface == null) {
                throw new Exception("Control interface is null!");
            }

            // Check for prior in-progress update operation
            if (!VerifyEnablement(operation)) {
                return;
            }

            // Set flag to disable other operations, etc.
            CurrentOperation = operation;
            ZalvaniaManager.MainWindow.AddTabWindowMessage(
                $"  • Started {CurrentOperationString("Restore").ToLower()} operation...{Environment.NewLine}",
                ZalvaniaManager.MainWindow.DisplayMessageType.Append);
            string masterPath = Utility.CombinePath(_baseExpandedFilePath, "Master image files", "");
            // Only .prog files are sent, searched at every depth under the master image folder.
            string[] filePaths = Directory.GetFiles(masterPath, "*.prog", System.IO.SearchOption.AllDirectories);
            if (filePaths.Length > 0) {
                bool alwaysOverwrite = true;
                Task.Run(() => _controlInterface.SendSelectedFilesCommand(
                    filePaths.Select(path => new FileInfo(path)).ToList(),
                    new List<FileInfo>(),   // Not needed for this operation.
                    alwaysOverwrite,
                    TRequest.UserREQ_LoadMasterPROGFile));
            } else {
                // With no image file, the operation completes immediately on this thread.
                RestoreMasterImageFileCompleted();
            }
        }
        catch (Exception ex) {
            ShowCurrentOperationException(ex);
        }
    }

    public void RestoreMasterImageFileCompleted()
    {
        if (!_currentOperationError) {
            RestoreMasterImageFileButton.IsVisible = false;
            RestoreMasterImageFilePending.IsVisible = false;
            RestoreMasterImageFileComplete.IsVisible = true;
            ToolTip.SetTip(RestoreMasterImageFileComplete, COMPLETE);
            ZalvaniaManager.MainWindow.AddTabWindowMessage(
                $"  • Completed {CurrentOperationString("Restore").ToLower()} operation...{Environment.NewLine}",
                ZalvaniaManager.MainWindow.DisplayMessageType.Append);
            CheckForAllComplete();
        } else {
            RestoreMasterImageFilePending.IsVisible = false;
            RestoreMasterImageFileButton.Background = _failedOperationButtonBackground;
            RestoreMasterImageFileButton.IsVisible = true;
            string? currentTip = ToolTip.GetTip(RestoreMasterImageFileButton)?.ToString() ?? "";
            if (!currentTip.Contains(OPERATION_FAILED)) {
                ToolTip.SetTip(RestoreMasterImageFileButton, currentTip + OPERATION_FAILED);
            }
        }
        CurrentOperation = RestoreOperation.None;
    }
    #endregion

    #region Restore Acccounts Configuration
    /// <summary>
    /// Restore the accounts configuration.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">Event args.</param>
    public void RestoreAccountsConfiguration(object? sender, RoutedEventArgs e)
    {
        RestoreOperation operation = RestoreOperation.AccountsConfiguration;
        try {
            if (_controlInterface == null) {
                throw new Exception("Control interface is null!");
            }

            // Check for prior in-progress update operation
            if (!VerifyEnablement(operation)) {
                return;
            }

            // Set flag to disable other operations, etc.
            CurrentOperation = operation;
            ZalvaniaManager.MainWindow.AddTabWindowMessage(
                $"  • Started {CurrentOperationString("Restore").ToLower()} operation...{Environment.NewLine}",
                ZalvaniaManager.MainWindow.DisplayMessageType.Append);
            // The accounts dialog is loaded from the extracted file and given this window.
            // Completion returns through FinishedRestoreAccountsConfiguration.
            Task.Run(() => _controlInterface.GetAccountsConfiguration(
                ControlInterface.DIALOG_MODE.LoadFromFile,
                Utility.CombinePath(_baseExpandedFilePath, "Configuration files", ZalvaniaManager.MainWindow.AccountsConfigFileName(_controlInterface)),
                this));
        }
        catch (Exception ex) {
            ShowCurrentOperationException(ex);
        }
    }

    /// <summary>
    /// Indicates that the restore accounts command is complete.
    /// </summary>
    /// <param name="success"></param>
    private void FinishRestoreAccountsConfiguration(bool success)
    {
        // If the dialog reports no success and no error was recorded, the button is shown as
        // incomplete (PeachPuff) rather than failed (Salmon). Both cases add the failure note to
        // the tooltip.
        if (success && !_currentOperationError) {
            RestoreAccountsConfigurationButton.IsVisible = false;
            RestoreAccountsConfigurationPending.IsVisible = false;
            RestoreAccountsConfigurationComplete.IsVisible = true;
            ToolTip.SetTip(RestoreAccountsConfigurationComplete, COMPLETE);
            ZalvaniaManager.MainWindow.AddTabWindowMessage(
                $"  • Completed {CurrentOperationString("Restore").ToLower()} operation...{Environment.NewLine}",
                ZalvaniaManager.MainWindow.DisplayMessageType.Append);
            CheckForAllComplete();
        } else {
            RestoreAccountsConfigurationPending.IsVisible = false;
            RestoreAccountsConfigurationButton.Background = _currentOperationError ? _failedOperationButtonBackground : _incompleteOperationButtonBackground;
            RestoreAccountsConfigurationButton.IsVisible = true;
            string? currentTip = ToolTip.GetTip(RestoreAccountsConfigurationButton)?.ToString() ?? "";
            if (!currentTip.Contains(OPERATION_FAILED)) {
                ToolTip.SetTip(RestoreAccountsConfigurationButton, currentTip + OPERATION_FAILED);
            }
        }
        CurrentOperation = RestoreOperation.None;
    }

    public static void FinishedRestoreAccountsConfiguration(bool success) => Instance?.FinishRestoreAccountsConfiguration(success);
    #endregion

    #region Restore Network Configuration
    /// <summary>
    /// Restore the network configuration.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">Event args.</param>
    public void RestoreNetworkConfiguration(object? sender, RoutedEventArgs e)
    {
        RestoreOperation operation = RestoreOperation.NetworkConfiguration;
        try {
            if (_controlInterface == null) {
                throw new Exception("Control interface is null!");
            }

            // Check for prior in-progress update operation
            if (!VerifyEnablement(operation)) {
                return;
            }

            // Set flag to disable other operations, etc.
            CurrentOperation = operation;
            ZalvaniaManager.MainWindow.AddTabWindowMessage(
                $"  • Started {CurrentOperationString("Restore").ToLower()} operation...{Environment.NewLine}",
                ZalvaniaManager.MainWindow.DisplayMessageType.Append);
            // The network dialog is loaded from the extracted file. Completion returns through
            // FinishedRestoreNetworkConfiguration.
            Task.Run(() => _controlInterface.GetNetworkConfiguration(
                ControlInterface.DIALOG_MODE.LoadFromFile, 
                Utility.CombinePath(_baseExpandedFilePath, "Configuration files", ZalvaniaManager.MainWindow.NetworkConfigFileName(_controlInterface)), 
                this));
        }
        catch (Exception ex) {
            ShowCurrentOperationException(ex);
        }
    }

    /// <summary>
    /// Indicates that the restore network command is complete.
    /// </summary>
    /// <param name="success"></param>
    private void FinishRestoreNetworkConfiguration(bool success)
    {
        if (success && !_currentOperationError) {
            RestoreNetworkConfigurationButton.IsVisible = false;
            RestoreNetworkConfigurationPending.IsVisible = false;
            RestoreNetworkConfigurationComplete.IsVisible = true;
            ToolTip.SetTip(RestoreNetworkConfigurationComplete, COMPLETE);
            ZalvaniaManager.MainWindow.AddTabWindowMessage(
                $"  • Completed {CurrentOperationString("Restore").ToLower()} operation...{Environment.NewLine}",
                ZalvaniaManager.MainWindow.DisplayMessageType.Append);
            CheckForAllComplete();
        } else {
            RestoreNetworkConfigurationPending.IsVisible = false;
            RestoreNetworkConfigurationButton.Background = _currentOperationError ? _failedOperationButtonBackground : _incompleteOperationButtonBackground;
            RestoreNetworkConfigurationButton.IsVisible = true;
            string? currentTip = ToolTip.GetTip(RestoreNetworkConfigurationButton)?.ToString() ?? "";
            if (!currentTip.Contains(OPERATION_FAILED)) {
                ToolTip.SetTip(RestoreNetworkConfigurationButton, currentTip + OPERATION_FAILED);
            }
        }
        CurrentOperation = RestoreOperation.None;
    }

    public static void FinishedRestoreNetworkConfiguration(bool success) => Instance?.FinishRestoreNetworkConfiguration(success);
    #endregion

    #region Notifications from Control Interface
    /// <summary>
    /// Indicates that the last progfile command registration has been sent.  Stop the
    /// progress indicator.
    /// 
    /// In general, after all commands to restore are sent, this event handler is called
    /// to indicate that the operation is complete (at least as far as the local command
    /// is concerned).  Here we need to check for failures to determine what to display.
    /// </summary>
    private void FinishedProgfileRegistrationRequests()
    {
        // A notification that registration requests were sent ends the application or master image
        // operation. It is ignored for other operations.
        switch (CurrentOperation) {
        case RestoreOperation.ApplicationFiles:
            RestoreApplicationFilesFinished();
            break;
        case RestoreOperation.MasterImageFile:
            RestoreMasterImageFileCompleted();
            break;
        }
    }

    /// <summary>
    /// Called when a file transfer has been completed.  This handles 
    /// the used dialogs.  Other dialogs have their own event handlers for their 
    /// completion in their own objects.
    /// </summary>
    /// <param name="success"></param>
    /// <param name="folder"></param>
    private void FinishedFileUpload(bool success, string fileName, string folder, string errorMessage)
    {
        if (CurrentOperation == RestoreOperation.None) {
            return;
        } else if (success && CurrentOperation == RestoreOperation.ApplicationFiles) {
            _applicationFilesTransferred++;
            RestoreProgress.Value = ((double) _applicationFilesTransferred / (double) _applicationFilesCount) * 100.0;

        } else if (CurrentOperation == RestoreOperation.MasterImageFile) {
            // Uploads during the master image restore are ignored here, failed ones included. That
            // operation finishes through the registration or upload-finished notifications.
            return;
        } else if (success && _controlInterface != null) {
            // Folder names are compared without regard to case against the control's three owner
            // folders. A successful upload into one of them moves the certificate sequence on to
            // its next folder.
            if (folder.Equals(_controlInterface.OwnerCertificatesFolder, StringComparison.OrdinalIgnoreCase)
                    || folder.Equals(_controlInterface.OwnerPublicKeyFolder, StringComparison.OrdinalIgnoreCase)
                    || folder.Equals(_controlInterface.OwnerPrivateKeyFolder, StringComparison.OrdinalIgnoreCase)) {
                RestoreOwnerCertFilesCompleted();
            } else {
                RestoreApplicationFilesFinished();
            }
        } else {
            // A failed upload ends whichever operation is running and shows the file name. An
            // empty error message is shown as "Unknown error".
            CurrentOperation = RestoreOperation.None;
            string error = string.IsNullOrEmpty(errorMessage) ? "Unknown error" : errorMessage;
            ZalvaniaManager.MainWindow.ShowMessage($"Error uploading file {fileName}: {error}.", "File upload error", this, MessageBox.MessageBoxIcons.Error);
        }
    }

    /// <summary>
    /// Public static method to propagate notifications about the file transfers up to the singleton that receives
    /// notifications of them from the ZalvaniaManager.
    /// </summary>
    public static void NotifyFinishedFileUpload(bool success, string fileName, string folder, string errorMessage) => Instance?.FinishedFileUpload(success, fileName, folder, errorMessage);

    /// <summary>
    /// Public static method to propagate notification that the progfile registration requests have been sent.
    /// </summary>
    public static void NotifyFinishedProgfileRegistrationRequests() => Instance?.FinishedProgfileRegistrationRequests();

    #endregion

    #region Common event handlers for buttons
    /// <summary>
    /// Forward pointer movement to the main window's handler.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    public void OnPointerMoved(object? sender, PointerEventArgs e) => ZalvaniaManager.MainWindow.BaseHandlePointerMoved(sender, e);
    public void OnKeyPressed(object? sender, KeyEventArgs e)
    {
        switch(e.Key) {
        case Key.F1:
            HelpCommand(sender, e);
            break;
        }
        // Any key press keeps the control session's activity time current.
        _controlInterface?.ResetLastSessionActiveTime();    // In case we're in an unsecured session
    }

    public void HelpCommand(object? sender, RoutedEventArgs e) => ZalvaniaManager.MainWindow.GlobalShowHelp(36);

    /// <summary>
    /// Handle his dialog's Close button.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">Event args.</param>
    public void CloseCommand(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Manually close the dialog instance.
    /// </summary>
    public static void CloseInstance()
    {
        // Close runs OnClosed, which also clears the instance and deletes the extracted files.
        Instance?.Close();
        Instance = null;
    }

    /// <summary>
    /// Handler for generic exit from this dialog in case of X button click.
    /// </summary>
    /// <param name="e">The event arguments</param>
    protected override void OnClosed(EventArgs e)
    {
        // The extracted archive is deleted recursively when the dialog closes. A failed delete is
        // ignored and leaves the folder in place.
        if (!String.IsNullOrEmpty(_baseExpandedFilePath) && Directory.Exists(_baseExpandedFilePath)) {
            try {
                Directory.Delete(_baseExpandedFilePath, true);
                _baseExpandedFilePath = String.Empty;
            } catch {
                // Eh...
            }
        }
        // The instance is cleared on every close path, so notifications after closing are dropped.
        Instance = null;
        base.OnClosed(e);
    }
    #endregion
    
}
