using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AMService;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using BelroVia.Views;
using SecureShell;
using ZalvaniaManager;
using static BelroVia.Tests.Drive;

namespace BelroVia.Tests;

/// <summary>
/// The file jobs (send program files, explore, delete applications, system logs, AEF file,
/// certificates) through ControlInterface and the main window's handlers. SFTP jobs go to the
/// stand-in control on 127.0.0.1 (stubs/control, account obtanix) with file names of their own, so
/// other sessions keep theirs; FTP jobs go to a VxWorks control of the test's own: the stand-in
/// AMService and Debian's pyftpdlib on an address of its own (127.0.67.x) serving one folder tree.
/// </summary>
public class FileJobTests
{
    const string ControlRoot = "/home/obtanix/control";
    const string ProgramsFolder = "/mnt/ramdrive/public/progfiles/";
    static readonly DateTime FileTime = new(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);

    static string Unique(string extension) => "B13_" + Guid.NewGuid().ToString("N")[..8] + extension;

    /// <summary>
    /// A local file to send, with its content and time.
    /// </summary>
    static string LocalFile(string name, string text)
    {
        string folder = Path.Combine(Path.GetTempPath(), "FileJobTests");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, FileTime);
        return path;
    }

    static (MainWindow, ControlInterface) Connect(string ip, CS_CONNECT_TYPE type, string account, string password)
        => Drive.Connect(ip, type, type == CS_CONNECT_TYPE.TCP_FTP ? "VxWorks FTP/TCP" : "Linux SSH", account, password);

    static (MainWindow, ControlInterface) ConnectStandIn() => Connect("127.0.0.1", CS_CONNECT_TYPE.SSH_SFTP, "obtanix", "control");

    static void Click(Window window, string content) =>
        window.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void ASentProgramFileArrivesUnderItsNameWithItsTimeAndIsRegistered()
    {
        string name = Unique(".prog");
        string onControl = ControlRoot + ProgramsFolder + name;
        var (window, ci) = ConnectStandIn();
        try
        {
            ci.SendSelectedFilesCommand(new() { new FileInfo(LocalFile(name, "press program")) }, new(), false, TRequest.UserREQ_NewApplicationSetup);

            string application = Path.ChangeExtension(name, ".wtoc");
            Assert.True(ControlInterfaceTests.WaitFor(() => ci.Applications.Contains(application), 30), Messages(window));
            Assert.Equal("press program", File.ReadAllText(onControl));
            Assert.Equal(FileTime, File.GetLastWriteTimeUtc(onControl));
            Assert.False(File.Exists(onControl + ControlInterface.TMP_EXT));
            Assert.Contains($"Sent \"{name}\" to \"{ci.ControlName}\"", Messages(window));
        }
        finally
        {
            Close(window, ci);
            File.Delete(onControl);
        }
    }

    [AvaloniaFact]
    public void AFileSentUnderAnExistingNameReplacesIt()
    {
        string name = Unique(".prog");
        string onControl = ControlRoot + ProgramsFolder + name;
        File.WriteAllText(onControl, "old program");
        var (window, ci) = ConnectStandIn();
        try
        {
            ci.SendSelectedFilesCommand(new() { new FileInfo(LocalFile(name, "new program")) }, new(), false, TRequest.UserREQ_NewApplicationSetup);

            Assert.True(ControlInterfaceTests.WaitFor(() => Messages(window).Contains($"Sent \"{name}\""), 30), Messages(window));
            Assert.Equal("new program", File.ReadAllText(onControl));
            Assert.Equal(FileTime, File.GetLastWriteTimeUtc(onControl));
            Assert.Single(Directory.GetFiles(ControlRoot + ProgramsFolder, name + "*"));
        }
        finally
        {
            Close(window, ci);
            File.Delete(onControl);
        }
    }

    [AvaloniaFact]
    public void AnAbortedTransferLeavesNoApplication()
    {
        string name = Unique(".prog");
        string onControl = ControlRoot + ProgramsFolder + name;
        string local = LocalFile(name, "");
        using (var stream = File.OpenWrite(local)) stream.SetLength(256L * 1024 * 1024);
        var (window, ci) = ConnectStandIn();
        try
        {
            ci.SendSelectedFilesCommand(new() { new FileInfo(local) }, new(), false, TRequest.UserREQ_NewApplicationSetup);
            var abort = window.FindControl<Button>("AbortAppFileXferButton")!;
            Assert.True(ControlInterfaceTests.WaitFor(() => abort.IsVisible, 30), "no progress");
            abort.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

            Assert.True(ControlInterfaceTests.WaitFor(() => Messages(window).Contains($"Transfer of \"{name}\" to \"{ci.ControlName}\" failed"), 60), Messages(window));
            Assert.False(File.Exists(onControl));
            Assert.DoesNotContain(Path.ChangeExtension(name, ".wtoc"), ci.Applications);
        }
        finally
        {
            Close(window, ci);
            File.Delete(local);
            File.Delete(onControl);
            File.Delete(onControl + ControlInterface.TMP_EXT);
        }
    }

    [AvaloniaFact]
    public void DeleteApplicationsRemovesTheSelectedApplicationsFile()
    {
        string name = Unique(".prog");
        string onControl = ControlRoot + ProgramsFolder + name;
        File.WriteAllText(onControl, "to delete");
        var (window, ci) = ConnectStandIn();
        try
        {
            string application = Path.ChangeExtension(name, ".wtoc");
            Assert.True(ControlInterfaceTests.WaitFor(() => window.ApplicationList.Any(r => r.ApplicationName == application), 20));
            window.FindControl<DataGrid>("ApplicationsGrid")!.SelectedItem = window.ApplicationList.First(r => r.ApplicationName == application);
            window.DeleteSelectedApplicationsCommand(window, new RoutedEventArgs());
            Assert.Contains(Path.GetFileNameWithoutExtension(name), Answer(window, "Ok"));

            Assert.True(ControlInterfaceTests.WaitFor(() => !File.Exists(onControl), 20), Messages(window));
            Assert.True(ControlInterfaceTests.WaitFor(() => !ci.Applications.Contains(application), 20));
        }
        finally
        {
            Close(window, ci);
            File.Delete(onControl);
        }
    }

    [AvaloniaFact]
    public void TheFileExplorerListsTheFilesOfTheFolderChosen()
    {
        string program = Unique(".logConfig"), log = Unique(".log");
        File.WriteAllText(ControlRoot + ProgramsFolder + program, "explored");
        File.WriteAllText(ControlRoot + "/var/log/" + log, "system log");
        var (window, ci) = ConnectStandIn();
        try
        {
            ci.ExploreApplicationFolderCommand(window);
            Assert.True(ControlInterfaceTests.WaitFor(() => window.OwnedWindows.OfType<FileExplorerDialog>().Any(), 20));
            var explorer = window.OwnedWindows.OfType<FileExplorerDialog>().First();
            var list = explorer.GetVisualDescendants().OfType<ListBox>().First();
            FileExplorerDialog.FileEntry? Entry(string file) => list.Items.OfType<FileExplorerDialog.FileEntry>().FirstOrDefault(e => e.Name == file);
            Assert.True(ControlInterfaceTests.WaitFor(() => Entry(program) != null, 20));
            Assert.Equal("8", Entry(program)!.Size);

            explorer.GetVisualDescendants().OfType<ComboBox>().First().SelectedItem = "System logfiles";
            Assert.True(ControlInterfaceTests.WaitFor(() => Entry(log) != null && Entry(program) == null, 20));
            explorer.Close();
        }
        finally
        {
            Close(window, ci);
            File.Delete(ControlRoot + ProgramsFolder + program);
            File.Delete(ControlRoot + "/var/log/" + log);
        }
    }

    [AvaloniaFact]
    public void SystemLogsArriveInTheControlsLogFolder()
    {
        string name = Unique(".log");
        string onControl = ControlRoot + "/var/log/" + name;
        File.WriteAllText(onControl, "system log");
        File.SetLastWriteTimeUtc(onControl, FileTime);
        var (window, ci) = ConnectStandIn();
        string local = Path.Combine(ci.SystemLogsFolderForControl, name);
        try
        {
            MainWindow.VerboseMessages = true;
            ci.RetrieveSystemLogfiles(false);
            Assert.True(ControlInterfaceTests.WaitFor(() => Messages(window).Contains("system log file(s) from"), 30), Messages(window));
            Assert.Contains($"Retrieving system log files from \"{ci.ControlName}\"{Environment.NewLine}", Messages(window));
            Assert.Equal("system log", File.ReadAllText(local));
            Assert.Equal(FileTime, File.GetLastWriteTimeUtc(local));
        }
        finally
        {
            MainWindow.VerboseMessages = false;
            Close(window, ci);
            File.Delete(onControl);
            File.Delete(local);
        }
    }

    [AvaloniaFact]
    public void ACertificateIsUploadedListedWithItsDetailsAndDeleted()
    {
        string name = Unique(".crt");
        string onControl = ControlRoot + "/etc/owner-certs/" + name;
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=B13 Plant Owner", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        string local = LocalFile(name, certificate.ExportCertificatePem());
        // A SAT trust certificate of the PC, listed beside the control's.
        string pcFolder = Path.Combine(Utility.ObtanixProgramDataFolder, "SAT", "TrustCertificates");
        Directory.CreateDirectory(pcFolder);
        string pcName = Unique(".pem"), pcCertificate = Path.Combine(pcFolder, pcName);
        File.WriteAllText(pcCertificate, certificate.ExportCertificatePem());
        var (window, ci) = ConnectStandIn();
        try
        {
            string error = "";
            Assert.True(ci.UploadCertificate(local, ci.OwnerCertificatesFolder, ref error), error);
            Assert.True(ControlInterfaceTests.WaitFor(() => File.Exists(onControl) && File.ReadAllText(onControl) == certificate.ExportCertificatePem(), 20));

            // The dialog reads the control's certificates.
            var dialog = new CertificatesDialog(ci);
            dialog.Show(window);
            var grid = dialog.FindControl<DataGrid>("CertificateGrid")!;
            Assert.True(ControlInterfaceTests.WaitFor(() => grid.ItemsSource!.OfType<CertificatesDialog.CertificateRow>().Any(r => r.FileName == name), 30));
            var row = grid.ItemsSource!.OfType<CertificatesDialog.CertificateRow>().First(r => r.FileName == name);
            Assert.Contains("B13 Plant Owner", row.Subject);
            Assert.Equal(certificate.SerialNumber, row.SerialNumber.Replace(":", "").ToUpperInvariant());
            Assert.Equal(CertificatesDialog.ValidityState.VALID, row.Validity);
            Assert.True(ControlInterfaceTests.WaitFor(() => grid.ItemsSource!.OfType<CertificatesDialog.CertificateRow>().Any(r => r.FileName == pcName && r.IsLocalFile), 10));

            grid.SelectedItem = row;
            Click(dialog, "Remove selected");
            Assert.Contains(name, Answer(dialog, "Yes"));
            Assert.True(ControlInterfaceTests.WaitFor(() => !File.Exists(onControl), 20), Messages(window));
            dialog.Close();
        }
        finally
        {
            Close(window, ci);
            File.Delete(onControl);
            File.Delete(pcCertificate);
        }
    }

    /// <summary>
    /// A VxWorks control with SAM enabled, its files served over FTP: the stand-in AMService and
    /// pyftpdlib on an address of their own, one folder tree, an administrator and a level 1 account.
    /// </summary>
    sealed class FtpControl : StandInAMService
    {
        // An address of this test process's own, as test runs in this checkout may overlap.
        public static readonly string IP = $"127.0.67.{10 + Environment.ProcessId % 240}";
        public const string Name = "FtpJobControl";

        public FtpControl()
            : base(IP, Name, "--protocol", "VxWorks FTP/TCP", "--sam", "on", "--account", "admin:Admin#015:15", "--account", "viewer:Viewer#01:1")
        {
            ServeFtp("admin:Admin#015", "viewer:Viewer#01");
        }
    }

    [AvaloniaFact]
    public void OverFtpAProgramGetsItsTimeFromTheControlAndTheAefFileComesBack()
    {
        using var control = new FtpControl();
        var (window, ci) = Connect(FtpControl.IP, CS_CONNECT_TYPE.TCP_FTP, "admin", "Admin#015");
        string aef = FtpControl.Name + ".aef";
        string retrieved = Path.Combine(ci.SystemLogsFolderForControl, aef);
        File.Delete(retrieved);
        try
        {
            Assert.True(ci.SamEnabled);
            ci.SendSelectedFilesCommand(new(), new() { new FileInfo(LocalFile("Press.out", "vx program")), new FileInfo(LocalFile(aef, "aef")) },
                false, TRequest.UserREQ_NewApplicationSetup);

            // The program gives each request after an upload up to 30 s for its reply; the wait allows one such delay.
            Assert.True(ControlInterfaceTests.WaitFor(() => Messages(window).Contains($"Sent \"{aef}\""), 90), Messages(window));
            Assert.True(ControlInterfaceTests.WaitFor(() => ci.Applications.Contains("Press.out"), 20));
            string onControl = control.Root + ProgramsFolder + "Press.out";
            Assert.Equal("vx program", File.ReadAllText(onControl));
            Assert.Equal(FileTime, File.GetLastWriteTimeUtc(onControl));

            var aefItem = window.FindControl<MenuItem>("RetrieveSatCertificatesMenuItem")!;
            Assert.True(aefItem.IsVisible);
            Assert.Equal("Retrieve AEF file", aefItem.Header);
            window.RetrieveSatCertificatesCommand(aefItem, new RoutedEventArgs());
            // Read once the download has let go of the file (missing or still open: not yet).
            Assert.True(ControlInterfaceTests.WaitFor(() => { try { return File.ReadAllText(retrieved) == "aef"; } catch (IOException) { return false; } }, 20), Messages(window));
        }
        finally
        {
            Close(window, ci);
            File.Delete(retrieved);
        }
    }

    [AvaloniaFact]
    public void BelowTheWriteLevelTheWindowAndTheControlRefuseAFile()
    {
        using var control = new FtpControl();
        var (window, ci) = Connect(FtpControl.IP, CS_CONNECT_TYPE.TCP_FTP, "viewer", "Viewer#01");
        try
        {
            window.SendFilesCommand(window, new RoutedEventArgs());
            Assert.Contains("requires account level 11", Answer(window, "Ok"));

            // Sent regardless of the window's check, the file lands but the control refuses its time.
            ci.SendSelectedFilesCommand(new(), new() { new FileInfo(LocalFile("Refused.out", "refused")) }, false, TRequest.UserREQ_NewApplicationSetup);
            Assert.True(ControlInterfaceTests.WaitFor(() => Messages(window).Contains("ACCESS_DENIED"), 30), Messages(window));
            Assert.NotEqual(FileTime, File.GetLastWriteTimeUtc(control.Root + ProgramsFolder + "Refused.out"));
            // The send ends after the refusal; closing before that would leave it running into the next test.
            Assert.True(ControlInterfaceTests.WaitFor(() => Messages(window).Contains("Sent \"Refused.out\""), 30), Messages(window));
        }
        finally
        {
            Close(window, ci);
        }
    }
}
