/*
 * Main window of a tool that builds a locked application file from a chosen application and
 * selected device and trusted certificates. File dialogs feed certificate paths through
 * ProcessCertificateFile, which fills two observable collections, selects each new entry and
 * appends per-file failures to errMsg while setting ErrorOccured; ShowImportFailedDlg later
 * reports and resets them. EnableControls turns menus and buttons on or off from the current
 * selections and the application path. On opening, LoadState replays the project file, and on
 * closing SaveState writes the certificate paths and application back to it. CreateSA_Click copies
 * the selections into App.SecuredApp, runs the locker and turns its text output into a result
 * dialog.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Obtanix.Sat;
using Obtanix.Sat.Properties;
using OSPlatform = System.Runtime.InteropServices.OSPlatform;


namespace SAT.Views
{
    public sealed partial class MainWindow : Window, IDisposable
    {
        // Certificate Collections
        private ObservableCollection<CertificateWrapper> DeviceCertCollection { get; } = new();
        /// <summary>
        /// Both collections may hold certificates that aren't selected; only the selected items in
        /// the two lists are used for locking, control groups and properties.
        /// </summary>
        private ObservableCollection<CertificateWrapper> TrustedCertCollection { get; } = new();

        // Import failure dialog variables
        private string errMsg = string.Empty;
        /// <summary>
        /// Header text for the failure dialog after a control group import; the certificate imports
        /// elsewhere pass their own header.
        /// </summary>
        private string errHdr = string.Empty;
        /// <summary>
        /// Set by any import step that records a failure in errMsg; ShowImportFailedDlg clears it
        /// together with errMsg once the dialog has closed.
        /// </summary>
        private bool ErrorOccured = false;

        /// <summary>
        /// Becomes true only once the user has agreed to close despite a save error, so the next
        /// OnClosing call skips saving and lets the window close.
        /// </summary>
        bool _closeConfirmed;

        // Avalonia XAML Designer Constructor
        public MainWindow()
        {

            InitializeComponent();
            // The window is its own DataContext, so XAML bindings resolve against this class's
            // members.
            DataContext = this;
            Opened += MainWindow_Opened;
            // Focus is set only once the button is in the visual tree, because it can't take focus
            // before then.
            ImportDeviceCertBtn.AttachedToVisualTree += (s, e) => ImportDeviceCertBtn.Focus(); // set focus to 'Import' button
        }

        // Window_Opened
        private async void MainWindow_Opened(object? sender, EventArgs e)
        {
            // Errors from the dialogs, the project file check or LoadState are caught here and
            // shown, so they don't escape this async void handler.
            try 
            {
                // The preliminary dialog is awaited, so nothing below runs until the user closes
                // it.
                if (Settings.Default.Preliminary)
                    await new PrelimDialog().ShowDialog(this);

                // With no project file the exception skips both the getting-started dialog and
                // LoadState and goes straight to the error dialog.
                if (App.ProjectFile == null)
                    throw new Exception("Project file path could not be established; previous project configuration cannot be loaded.");

                // Shown without awaiting, so the saved state loads while this dialog is still
                // open.
                if (Settings.Default.ShowGStarted)
                    new GettingStartedDialog().Show(this);

                LoadState();
            }
            catch (Exception ex)
            {
                ShowGeneralErrorDialog(ex);
            }
        }

        // Menu: Help
        private void Help_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                string? appDir = Path.GetDirectoryName(Environment.ProcessPath);
                Process help = new();
                help.StartInfo.UseShellExecute = true;

                // Two spellings are tried because file names differ by case on case-sensitive file
                // systems; the mixed-case name wins when both exist.
                string appHelpFile = Path.Combine(appDir, "SAT_help.pdf");
                string helpFile = Path.Combine(appDir, "sat_help.pdf");

                help.StartInfo.FileName = File.Exists(appHelpFile)
                                          ? appHelpFile
                                          : helpFile;

                // UseShellExecute hands the PDF to the operating system's default viewer.
                help.Start();
            }
            catch (Exception ex)
            {
                ShowGeneralErrorDialog(ex);
            }
        }

        /******************************************************
         *  Certificate Panel support
         *******************************************************/
        // -------------------------------->
        // Button: CreateSA  - Create Secured Application file
        // -------------------------------->

        private async void CreateSA_Click(object? sender, RoutedEventArgs e)
        {
            // Trusted certificates are optional, since EnableControls only requires a device
            // certificate and an application, so an empty trusted selection asks for confirmation
            // instead.
            if (TrustedCertList.SelectedItems.Count == 0)
            {
                var tcWarningdlg = new GeneralWarningDialog("You have not selected any trusted certificates, so device certificates will not be verified." + Environment.NewLine + "Continue?");
                var toContinue_tc = await tcWarningdlg.ShowDialog<bool>(this);

                if (toContinue_tc == false) return;
            }

            // Stays true only while every certificate checked so far is valid; after the first
            // invalid one the short-circuit skips further IsValid calls, but every certificate is
            // still added.
            bool certsCurrent = true;

            // A lock that was cancelled or failed before CreateSA cleared them left its certificates behind.
            App.SecuredApp._DeviceCerts.Clear();
            // Example: if the second of three device certificates is expired, certsCurrent turns
            // false there, the third is added without being checked, and the date warning appears.
            App.SecuredApp._TrustedCerts.Clear();
            foreach (CertificateWrapper d in DeviceCertList.SelectedItems)
            {
                if (certsCurrent)
                    certsCurrent = d.IsValid();
                App.SecuredApp.AddDeviceCert(d);
            }
            foreach (CertificateWrapper t in TrustedCertList.SelectedItems)
            {
                if (certsCurrent)
                    certsCurrent = t.IsValid();
                App.SecuredApp.AddTrustedCert(t);
            }

            if (!certsCurrent)
            {
                var dateWarningdlg = new GeneralWarningDialog("Some certificates are expired or not yet valid." + Environment.NewLine + "Do you want to continue?");
                var toContinue_date = await dateWarningdlg.ShowDialog<bool>(this);

                if (toContinue_date == false) return;
            }

            // The output path is worked out from the chosen application before locking, and
            // ProcessProgLockerOutput reads AppOutFile to name the written file.
            App.SecuredApp.AppOutFile = new FileInfo(SecuredApp.CreateOutputFile(App.SecuredApp.SelectedApp.FullName));

            Window dlg;
            try
            {
                // CreateSA returns the locker's text output, which ProcessProgLockerOutput turns
                // into a success, warning or error dialog; only a missing file is caught here and
                // shown as an error naming the file.
                dlg = ProcessProgLockerOutput(App.SecuredApp.CreateSA());
            }
            catch (FileNotFoundException ex)
            {
                dlg = new GeneralErrorDialog($"{ex.Message}: {ex.FileName}");
            }
            await dlg.ShowDialog(this);

            return;
        }

        // -------------------------------->
        // Menubar: Import Certificates
        // -------------------------------->
        private async void ImportDeviceCertificate_Click(object? sender, RoutedEventArgs e) 
        {
            try
            {
                OpenFileDialog openFileDlg = new()
                {
                    Title = "Import Device Certificate",
                    AllowMultiple = true,
                };
                openFileDlg.Filters.Add(new FileDialogFilter
                {
                    Name = "Device Certificates",
                    Extensions = { "crt" }
                });
                openFileDlg.Directory = getDefaultDir(getOSPlatform(), CertificateWrapper.CertType.Device);

                // ShowAsync returns null or an empty array when the user cancels, and that case
                // returns before anything is imported.
                string[] res = await openFileDlg.ShowAsync(this);

                if (res == null || res.Length == 0) return;

                // Each file is imported on its own, so one bad file doesn't stop the rest;
                // failures pile up in errMsg.
                foreach (var x in res) ProcessCertificateFile(CertificateWrapper.CertType.Device, x);
                
                // Only one dialog appears after the loop, listing every file that failed, and
                // nothing is shown if all of them were imported.
                ShowImportFailedDlg("Import Failed." + Environment.NewLine + "The following certificates were not imported:");
            }
            catch (Exception ex) 
            {
                ShowGeneralErrorDialog(ex);
            }
        }

        /// <summary>
        /// Same flow as the device import, but results go to the trusted collection and list.
        /// </summary>
        private async void ImportTrustedCertificate_Click(object? sender, RoutedEventArgs e) 
        {
            try
            {
                OpenFileDialog openFileDlg = new()
                {
                    Title = "Import Trusted Certificate",
                    AllowMultiple = true
                };
                openFileDlg.Filters.Add(new FileDialogFilter
                {
                    Name = "Trusted Certificates",
                    Extensions = { "crt" }
                });
                openFileDlg.Directory = getDefaultDir(getOSPlatform(), CertificateWrapper.CertType.Trusted);

                string[] res = await openFileDlg.ShowAsync(this);

                if (res == null || res.Length == 0) return;

                foreach (var x in res) ProcessCertificateFile(CertificateWrapper.CertType.Trusted, x);

                ShowImportFailedDlg("Import Failed." + Environment.NewLine + "The following certificates were not imported:");
            }
            catch (Exception ex) // if anything fails - dialog
            {
                ShowGeneralErrorDialog(ex);
            }
        }

        /// <summary>
        /// Pulls the outcome, errors and warnings from the locker's text output and builds the
        /// dialog that reports them.
        /// </summary>
        private static Window ProcessProgLockerOutput(string output) 
        {
            // The output is expected to hold at least two lines. If it ends with a newline the
            // last element is empty, so the second-to-last element is the final line of text and
            // decides success.
            string[] lines = output.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            string logFiles = lines[lines.Length - 2];

            List<string> retStr = new();

            // A line in square brackets sets the context for the ERROR lines after it; Substring
            // drops the first and last characters, so "[Device]" becomes "Device". WARN lines are
            // kept without a context.
            string context = "";
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();

                if(line.StartsWith("["))
                    context = line.Substring(1, line.Length - 2);
                else if(line.StartsWith("ERROR")) 
                    retStr.Add($"{context}: {line}");
                else if(line.StartsWith("WARN")) 
                    retStr.Add(line);
            }
            var warnAndErrors = String.Join(Environment.NewLine, retStr);

            Window dlg;
            // Success is judged only by the closing INFO line. A written file gets a success
            // dialog, or an OK-only warning listing the messages when there are any; anything else
            // gets an error dialog.
            if (logFiles.StartsWith("INFO: Locked PROG written"))
            {
                if(retStr.Count > 0) 
                {
                    dlg = new GeneralWarningDialogOkOnly("Locked PROG file written to " + App.SecuredApp.AppOutFile.FullName + Environment.NewLine + Environment.NewLine +
                                                "The following errors and warnings were produced:" + Environment.NewLine +
                                                warnAndErrors);
                }
                else
                {
                    dlg = new GeneralSuccessDialog("Successfully locked PROG file written to " + App.SecuredApp.AppOutFile.FullName);
                }
            }
            else
            {
                dlg = new GeneralErrorDialog("Locking failed with the following errors and warnings:" + Environment.NewLine + warnAndErrors);
            }
            return dlg;
        }

        // The default folder is given to a file dialog only when it exists; otherwise the dialog
        // opens in its own start folder.
        private string getDefaultDir(OSPlatform platform, CertificateWrapper.CertType certType)
        {
            string dir = defaultDir(platform, certType);
            // A null Directory leaves the dialog's own start folder in place.
            return Directory.Exists(dir) ? dir : null;
        }

        /// <summary>
        /// Builds the default folder from the platform and certificate type. Windows paths use
        /// backslashes with a trailing separator, and every other platform uses the POSIX root;
        /// CertType.None falls to the default case, the base folder used for application and
        /// control group dialogs.
        /// </summary>
        private string defaultDir(OSPlatform platform, CertificateWrapper.CertType certType) 
        {
            string defaultWin = "C:\\ProgramData\\Obtanix\\SAT\\";
            string defaultPosix = "/home/obtanix/ProgramData/SAT/";

            if (platform == OSPlatform.Windows) 
            {
                switch (certType) 
                {
                    case CertificateWrapper.CertType.Device:
                        return defaultWin + "DeviceCertificates\\";
                    case CertificateWrapper.CertType.Trusted:
                        return defaultWin + "TrustCertificates\\";
                    default:
                        return defaultWin;
                }
            }
            else 
            {
                switch (certType)
                {
                    case CertificateWrapper.CertType.Device:
                        return defaultPosix + "DeviceCertificates/_";
                    case CertificateWrapper.CertType.Trusted:
                        return defaultPosix + "TrustCertificates/_";
                    default:
                        return defaultPosix + "_";
                }
            }
        }

        private OSPlatform getOSPlatform() 
        {
            // Any platform other than Windows counts as Linux, so macOS also gets the POSIX
            // default folders.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return OSPlatform.Windows;
            else return OSPlatform.Linux;
        }

        /// <summary>
        /// The parameter hides the errHdr field, so the header passed in by the caller is the one
        /// shown.
        /// </summary>
        private async void ShowImportFailedDlg(string errHdr) 
        {
            // Does nothing unless a failure was recorded. The flag and message are reset only
            // after the modal dialog closes, so failures recorded while it is open end up in the
            // same reset.
            if (ErrorOccured)
            {
                var dlg = new ErrorDialog(errMsg, errHdr);
                await dlg.ShowDialog(this);
                ErrorOccured = false;
                errMsg = "";
            }
        }

        /// <summary>
        /// Imports one certificate file into the collection for its type and selects it, which also
        /// triggers the list's selection change and EnableControls. The last item of the collection
        /// is taken to be the certificate just imported.
        /// </summary>
        private void ProcessCertificateFile(CertificateWrapper.CertType certType, string fullName) 
        {
            FileInfo fileInfo = new(fullName);
            try
            {
                if (certType == CertificateWrapper.CertType.Device)
                {
                    CertificateWrapper.ImportCertificate(DeviceCertCollection, certType, fileInfo);
                    DeviceCertList.SelectedItems.Add(DeviceCertCollection.Last());
                }
                else 
                {
                    CertificateWrapper.ImportCertificate(TrustedCertCollection, certType, fileInfo);
                    TrustedCertList.SelectedItems.Add(TrustedCertCollection.Last());
                }
            }
            catch (CertificateAlreadyImportedException)
            {
                // Expected failures only add a line to errMsg so the caller can report them
                // together later; any other exception opens a general error dialog at once.
                errMsg += fileInfo.FullName + ": Already imported" + Environment.NewLine;
                ErrorOccured = true;
            }
            catch (FileNotFoundException fnfex)
            {
                errMsg += fileInfo.FullName + ": " + fnfex.Message + Environment.NewLine;
                ErrorOccured = true;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                errMsg += fileInfo.FullName + ": Unable to read certificate." + Environment.NewLine;
                ErrorOccured = true;
            }
            catch (Exception ex)
            {
                ShowGeneralErrorDialog(ex);
            }
        }


        /// <summary>
        /// Only the currently selected certificates go into the control group, not the whole
        /// collections; a cancelled dialog returns null or empty and nothing is saved.
        /// </summary>
        private async void SaveControlGroup_Click(object? sender, RoutedEventArgs e)
        {
            var saveFileDlg = new SaveFileDialog
            {
                Title = "Create Control Group",
                DefaultExtension = "cg",
            };
            saveFileDlg.Filters.Add(new FileDialogFilter
            {
                Name = "Control Group",
                Extensions = { "cg" }
            });
            saveFileDlg.Directory = getDefaultDir(getOSPlatform(), CertificateWrapper.CertType.None);

            var saveFileName = await saveFileDlg.ShowAsync(this);

            if (!string.IsNullOrEmpty(saveFileName))
                ControlGroup.Save(DeviceCertList.SelectedItems, TrustedCertList.SelectedItems, new(saveFileName));
        }

        private async void ImportCG_Click(object? sender, RoutedEventArgs e)
        {

            OpenFileDialog ofd = new()
            {
                Title = "Open Control Group",
                AllowMultiple = false,
            };
            ofd.Filters.Add(new FileDialogFilter
            {
                Name = "Control Group",
                Extensions = { "cg" }
            });
            ofd.Directory = getDefaultDir(getOSPlatform(), CertificateWrapper.CertType.None);

            string[] res = await ofd.ShowAsync(this);

            // Only the first path is used, since the dialog allows a single choice.
            if (res != null && res.Length != 0) 
            {
                FileInfo fi = new(res[0]);
                try 
                { ImportCG(ControlGroup.Import(fi), fi); }
                
                catch (InvalidDataException) 
                {
                    ErrorOccured = true;
                    errHdr = "Unable to read file: '" + fi.FullName + "'. The file may be corrupt." + Environment.NewLine;
                }
                catch (IOException ioEx) 
                {
                    ErrorOccured = true;
                    errHdr = ioEx.Message + Environment.NewLine;
                }
                catch (InvalidOperationException)
                {
                    ErrorOccured = true;
                    errHdr = "Import Failed." + Environment.NewLine + "Invalid Control Group file: " + fi.FullName;
                }
                catch (CertificateAlreadyImportedException ciEx)
                {
                    ErrorOccured = true;
                    errHdr = "Import Failed." + Environment.NewLine + "Invalid Control Group file: " + fi.FullName;
                    errMsg += ciEx.Message + ": Already imported" + Environment.NewLine;
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    ErrorOccured = true;
                    errHdr = "Import Failed." + Environment.NewLine + "Invalid Control Group file: " + fi.FullName;
                    errMsg += "Unable to read certificate." + Environment.NewLine;
                }
                finally
                {
                    // Runs whether or not the import threw. With no recorded failure nothing is
                    // shown; otherwise the header set by the catch or by ImportCG is used.
                    ShowImportFailedDlg(errHdr);
                }
            }

        }

        /// <summary>
        /// Replays a control group by importing each listed certificate file through the normal
        /// path, device certificates first; a failure changes the header to the per-certificate
        /// wording and the loop goes on.
        /// </summary>
        private void ImportCG(ControlGroup cg, FileInfo fi) 
        {
            foreach (var cert in cg.DeviceCertList.Concat(cg.TrustedCertList))
            {
                ProcessCertificateFile(cert.Type, cert.FullFileName);
                if (ErrorOccured) errHdr = "Import Failed." + Environment.NewLine + "The following certificates were not imported:";
            }
        }


        private void DeleteDeviceCert_Click(object? sender, RoutedEventArgs e) 
        {

            DeleteCerts(DeviceCertList.SelectedItems, DeviceCertCollection);
        }

        private void DeleteTrustedCert_Click(object? sender, RoutedEventArgs e) 
        {
            DeleteCerts(TrustedCertList.SelectedItems, TrustedCertCollection);
        }

        /// <summary>
        /// Removes every certificate whose serial number matches a selected one, so entries sharing
        /// a serial number all go. The serials are collected first so the selection isn't read
        /// while the collection changes.
        /// </summary>
        static void DeleteCerts(IList selected, ObservableCollection<CertificateWrapper> collection) 
        {
            HashSet<string> toBeDeleted = new();

            foreach (CertificateWrapper cw in selected)
            {
                toBeDeleted.Add(cw.SerialNumber);
            }
            // Iterating from the end keeps RemoveAt from shifting items that haven't been checked
            // yet.
            for (int i = collection.Count - 1; i >= 0; i--)
            {
                if (toBeDeleted.Contains(collection[i].SerialNumber))
                    collection.RemoveAt(i);
            }

        }

        private async void ViewAuthorizedControls_Click(object? sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new()
            {
                Title = "Open Secured Application file",
                AllowMultiple = false
            };
            ofd.Filters.Add(new FileDialogFilter
            {
                Name = "Secured Application files",
                Extensions = { "prog" }
            });
            ofd.Directory = getDefaultDir(getOSPlatform(), CertificateWrapper.CertType.None);

            string[] res = await ofd.ShowAsync(this);

            if (res != null && res.Length != 0)
            {
                var saFileName = res[0];
                try
                {
                    // Reads the recipient serial numbers stored in the chosen locked file; an
                    // empty list means no controls are authorized for it.
                    List<string> serialNumbers = SecuredApp.ExtractRecipientSerialNums(saFileName);
                    
                    if(serialNumbers.Count == 0) 
                    {
                        new GeneralWarningDialogOkOnly($"No authorized controls found for {saFileName}").Show();
                        return;
                    }

                    // The list is sorted before display so the serial numbers appear in a stable
                    // order.
                    serialNumbers.Sort();
                    new AuthorizedControlsDialog(serialNumbers).Show(this);
                }
                catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentOutOfRangeException)
                {
                    ShowGeneralErrorDialog("Unable to extract serial numbers due to unexpected format");
                }
                catch (IOException)
                {
                    ShowGeneralErrorDialog("Unable to read file " + saFileName);
                }
            }
        }

        // -------------------------------->
        // Menubar: Properties
        // -------------------------------->
        private void Properties_Click(object? sender, RoutedEventArgs e) 
        {
            // Device certificates come first, then trusted ones, in their list selection order.
            List<CertificateWrapper> allSelectedCerts = new();

            foreach (CertificateWrapper c in DeviceCertList.SelectedItems)
            {
                allSelectedCerts.Add(c);
            }
            foreach (CertificateWrapper c in TrustedCertList.SelectedItems)
            {
                allSelectedCerts.Add(c);
            }

            new CertificatePropertiesDialog(allSelectedCerts).Show(this);
        }
        // Menubar: ABout
        private void About_Click(object? sender, RoutedEventArgs e)
        {
            new AboutDialog().ShowDialog(this);
        }

        // Menubar: GetStarted
        private void GetStarted_Click(object? sender, RoutedEventArgs e)
        {
            new GettingStartedDialog().Show(this);
        }

        // DataGridSelectionChanged
        private void CertList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            EnableControls();
        }

        // Menubar: Exit
        private void Exit_Click(object? sender, RoutedEventArgs e)
        {
            this.Close();
        }


        //--------------------------------> secured application selection    
        private async void BrowseB_Click(object? sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDlg = new()
            {
                Title = "Open Application file"
            };
            openFileDlg.Filters.Add(new FileDialogFilter
            {
                Name = "Application files",
                Extensions = { "prog" }
            });
            openFileDlg.AllowMultiple = false;
            openFileDlg.Directory = getDefaultDir(getOSPlatform(), CertificateWrapper.CertType.None);

            try
            {
                var res = await openFileDlg.ShowAsync(this);

                // Only exactly one non-empty path is accepted; cancelling leaves the current
                // application unchanged.
                if (res != null && res.Length == 1 && !string.IsNullOrEmpty(res[0]))
                {
                    ImportApplication(res[0]);
                    EnableControls();
                }
            }
            catch (COMException openEx)
            {
                // A COMException is shown with its full text, including the stack trace, not just
                // the message.
                ShowGeneralErrorDialog(openEx.ToString());
            }
            catch (Exception ex)
            {
                ShowGeneralErrorDialog(ex);
            }
        }

        /// <summary>
        /// The text box and SelectedApp are always set together because EnableControls checks the
        /// text box while CreateSA and SaveState read SelectedApp.
        /// </summary>
        private void ImportApplication(string fileName)
        {
            Application_tb.Text = fileName;
            App.SecuredApp.SelectedApp = new FileInfo(fileName);
        }

        private void RemoveApplication()
        {
            Application_tb.Clear();
            App.SecuredApp.SelectedApp = null;
        }

        /*****************************
         *  Enable / Disable support
         ******************************/
        private void EnableControls()
        {
            // Locking needs at least one selected device certificate and an application; trusted
            // certificates only affect delete, save and properties.
            bool dc = DeviceCertList.SelectedItems.Count != 0;
            bool tc = TrustedCertList.SelectedItems.Count != 0;
            bool ap = !string.IsNullOrEmpty(Application_tb.Text);

            fileCreateSecuredApplicationMenuItem.IsEnabled = (dc && ap);
            SA_button.IsEnabled = (dc && ap);
            DeleteDeviceCertBtn.IsEnabled = (dc);
            DeleteTrustedCertBtn.IsEnabled = (tc);
            fileSaveControlGroupMenuItem.IsEnabled = (dc || tc);

            propertiesMenuItem.IsEnabled = (dc || tc);
            certificateDeleteDeviceCertMenuItem.IsEnabled = (dc);
            certificateDeleteTrustedCertMenuItem.IsEnabled = (tc);

            fileClearSelectionsMenuItem.IsEnabled = (ap || dc || tc);
        }

        private void ClearSelections_Click(object? sender, RoutedEventArgs e)
        {
            // Empties both collections entirely, not just their selections, and drops the
            // application, so the next SaveState writes an empty project.
            DeviceCertCollection.Clear();
            TrustedCertCollection.Clear();
            RemoveApplication();
            EnableControls();
        }

        /// <summary>
        /// Writes the project file that LoadPrjFile reads back: one "Device,path" or "Trusted,path"
        /// line per certificate, then the application path on its own line.
        /// </summary>
        private void SaveState()
        {
            // FileMode.Create truncates an existing project file, so a failure partway through
            // leaves only the lines written so far.
            if (App.ProjectFile == null)
                throw new Exception("Project file path could not be established; configuration cannot be saved");

            using StreamWriter sw = new(File.Open(App.ProjectFile.FullName, FileMode.Create));
            // Device lines are written only while the device list has an items source; trusted
            // lines are always written.
            if (DeviceCertList.ItemsSource != null)
            {
                foreach (CertificateWrapper cert in DeviceCertCollection)
                {
                    sw.WriteLine("Device," + cert.FullFileName);
                }
            }
            foreach (CertificateWrapper cert in TrustedCertCollection)
            {
                sw.WriteLine("Trusted," + cert.FullFileName);
            }
            // The text box decides whether the application line is written, but the path comes
            // from SelectedApp, which ImportApplication keeps in step with it.
            if (!string.IsNullOrEmpty(Application_tb.Text))
            {
                sw.WriteLine(App.SecuredApp.SelectedApp.FullName);
            }
        }

        public void LoadState()
        {
            // A missing path or a missing project file simply means there is nothing to restore.
            if (App.ProjectFile == null) return;

            if (!File.Exists(App.ProjectFile.FullName)) return;

            using (StreamReader sr = new(File.Open(App.ProjectFile.FullName, FileMode.Open)))
            {
                // Failures from every line of the project file are gathered first, then reported
                // in one dialog.
                LoadPrjFile(sr);

                if (ErrorOccured)
                {
                    ShowImportFailedDlg("Import Failed." + Environment.NewLine + "The following files were not imported:");
                    // The flag is cleared right after the call; ShowImportFailedDlg also clears it
                    // and errMsg when its dialog closes.
                    ErrorOccured = false;
                }
            }
            EnableControls();
        }

        /// <summary>
        /// Reads the project file line by line and picks the handler by file extension, ignoring
        /// case; lines ending in neither ".crt" nor ".prog" are skipped.
        /// </summary>
        private void LoadPrjFile(StreamReader sr)
        {
            while (sr.ReadLine() is string project_param)
            {
                if (project_param.EndsWith(".crt", StringComparison.OrdinalIgnoreCase))
                {
                    var certInfo = project_param.Split(',');
                    // Example: "Trusted,C:\certs\root.crt" gives type Trusted and path
                    // "C:\certs\root.crt"; any first field other than "Device" is treated as
                    // Trusted.
                    var certType = certInfo[0] == "Device" ? CertificateWrapper.CertType.Device : CertificateWrapper.CertType.Trusted;
                    var certPath = certInfo[1];

                    ProcessCertificateFile(certType, certPath);
                }
                else if (project_param.EndsWith(".prog", StringComparison.OrdinalIgnoreCase))
                {
                    var appFileInfo = new FileInfo(project_param);

                    // A missing application file is recorded as a failure and the rest of the file
                    // is still processed; an existing one becomes the selected application.
                    if (!appFileInfo.Exists)
                    {
                        errMsg += appFileInfo.FullName + ": File not found!" + Environment.NewLine;
                        ErrorOccured = true;
                        continue;
                    }

                    ImportApplication(appFileInfo.FullName);
                }
            }
            return;
        }

        // on EXIT
        protected override async void OnClosing(WindowClosingEventArgs e)
        {
            // Set after the user agreed to close despite a save error, so this second pass neither
            // saves nor cancels.
            if (_closeConfirmed) return;

            try
            {
                // A save failure cancels the close and asks the user. A true result confirms and
                // closes again, and if the dialog itself fails the window closes anyway.
                SaveState();
            }
            catch (Exception ex)
            {
                // cancel shutdown gracefully if user wants to stay
                e.Cancel = true;

                try
                {
                    var errorDlg = new GeneralErrorDialog(ex);
                    if (await errorDlg.ShowDialog<bool>(this))
                    {
                        _closeConfirmed = true;
                        Close();                 // retry the normal shutdown path
                    }
                }
                catch
                {
                    _closeConfirmed = true;
                    Close();
                }
            }
        }

        // Display General Error Dialog
        public void ShowGeneralErrorDialog(Exception ex)
        {
            // Exceptions from creating or showing the dialog are ignored, so reporting an error
            // can't raise a new one from the handlers that call this.
            try
            {
                var errorDlg = new GeneralErrorDialog(ex);
                errorDlg.ShowDialog<bool>(this);
            }
            catch { }
        }

        // Display General Error Dialog
        public void ShowGeneralErrorDialog(string msg)
        {
            try
            {
                // Same as the exception overload, but for a ready-made message.
                var errorDlg = new GeneralErrorDialog(msg);
                errorDlg.ShowDialog<bool>(this);
            }
            catch { }
        }

        /// <summary>
        /// No resources are released here; the only effect is suppressing finalization.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
