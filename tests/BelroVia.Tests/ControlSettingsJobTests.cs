using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using BelroVia.Views;
using ICSharpCode.SharpZipLib.Zip;
using SecureShell;
using ZalvaniaManager;
using static BelroVia.Tests.Drive;

namespace BelroVia.Tests;

/// <summary>
/// The jobs of the Control and Accounts menus that act on one control (administer accounts, the
/// current account, network settings, beacon, master image, system backup, troubleshooting archive,
/// restore) through the main window's handlers and their windows, and the rules they rest on. Most
/// tests have a control of their own: the stand-in AMService (stubs/control/amservice.py) and
/// Debian's pyftpdlib on an address of their own serving one folder tree, reached over TCP. A Linux
/// control's files travel over SFTP, so the backup, restore and master image tests use the stand-in
/// control on 127.0.0.1 (stubs/control, account obtanix) with files of their own.
/// </summary>
public class ControlSettingsJobTests
{
    const string Name = "SettingsControl";
    const string ProgramsFolder = "/mnt/ramdrive/public/progfiles/";
    const string StandInRoot = "/home/obtanix/control";

    sealed class OwnControl : StandInAMService
    {
        // An address of this test process's own, as test runs in this checkout may overlap.
        public static readonly string IP = $"127.0.68.{10 + Environment.ProcessId % 240}";

        public OwnControl(string protocol)
            : base(IP, Name, "--protocol", protocol, "--account", "admin:Admin#015:15", "--account", "viewer:Viewer#01:1")
        {
            ServeFtp("admin:Admin#015");
        }

        /// <summary>
        /// A request of its own to the control, made by its administrator, to read what the control
        /// itself holds; returns the reply's fields (code, result, values).
        /// </summary>
        public static string[] Ask(params string[] fields) => StandInAMService.Ask(IP, new[] { "54", "admin", "Admin#015" }, fields);
    }

    static (MainWindow, ControlInterface) Connect(string protocol) => Drive.Connect(OwnControl.IP, CS_CONNECT_TYPE.TCP_FTP, protocol, "admin", "Admin#015");

    static (MainWindow, ControlInterface) ConnectStandIn() => Drive.Connect("127.0.0.1", CS_CONNECT_TYPE.SSH_SFTP, "Linux SSH", "obtanix", "control");

    static void Close(MainWindow window, ControlInterface ci)
    {
        Drive.Close(window, ci);
        string folder = Utility.CombinePath(Utility.AppManagerProgramDataFolder, Name);
        if (ci.ControlName == Name && Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [AvaloniaFact]
    public void APasswordWindowClosedWithoutOkAnswersCancelAfterAnEarlierOk()
    {
        var first = new RequestPasswordDialog();
        var firstResult = RequestPasswordDialog.Show(null, first, "Password:", false);
        first.FindControl<TextBox>("PasswordBox")!.Text = "Blue#Sky2026";
        first.OnOk(first, new RoutedEventArgs());
        Assert.Equal(MessageBox.MessageBoxResult.Ok, firstResult.Result);

        var second = new RequestPasswordDialog();
        var secondResult = RequestPasswordDialog.Show(null, second, "Password:", false);
        second.Close();
        Assert.Equal(MessageBox.MessageBoxResult.Cancel, secondResult.Result);
    }

    /// <summary>
    /// Types a password into the password window and presses Ok.
    /// </summary>
    static RequestPasswordDialog EnterPassword(Window owner, string password)
    {
        var dialog = Owned<RequestPasswordDialog>(owner);
        dialog.FindControl<TextBox>("PasswordBox")!.Text = password;
        dialog.OnOk(dialog, new RoutedEventArgs());
        return dialog;
    }

    static List<AccountManager.AccountRow> Rows(AccountManager manager) =>
        ((IEnumerable<AccountManager.AccountRow>)manager.GetVisualDescendants().OfType<DataGrid>().First().ItemsSource!).ToList();

    static AccountManager.AccountRow NewAccount(AccountManager manager, string name, string password, string level)
    {
        manager.AddAccountCommand(manager, new RoutedEventArgs());
        var row = Rows(manager).Last();
        row.AccountName = name;
        row.Password = password;
        row.Level = level;
        return row;
    }

    [AvaloniaFact]
    public void AccountsAddedChangedAndRemovedInTheAccountWindowAndItsRulesReachTheControl()
    {
        using var control = new OwnControl("Linux SSH");
        var (window, ci) = Connect("Linux SSH");
        try
        {
            var info = new AccountInfo();
            info.Show(ci);
            Assert.Equal("admin", info.FindControl<Label>("AccountName")!.Content);
            Assert.Equal(15, info.FindControl<Label>("Level")!.Content);
            Assert.Equal("<modifiable>", info.FindControl<Label>("PasswordType")!.Content);
            info.Close();

            window.AdministerAccountsCommand(window, new RoutedEventArgs());
            var manager = Owned<AccountManager>(window);
            var viewer = Rows(manager).Single(r => r.AccountName == "viewer" && r.Level == "1");
            // The control's lockout duration 600 s and failed-login counter time 300 s.
            Assert.Equal("600", manager.FindControl<TextBox>("LockTime_TextBox")!.Text);
            Assert.Equal("300", manager.FindControl<TextBox>("FailInterval_TextBox")!.Text);
            // A new account, a changed one (password, duration, fixed password), a longer
            // minimum password length and a lower failure count go to the control in one commit.
            NewAccount(manager, "tester", "Blue#Sky2026", "5");
            viewer.Password = "Green#Leaf2026";
            viewer.Duration = "30";
            viewer.FixedPassword = true;
            manager.FindControl<TextBox>("PasswordLength_TextBox")!.Text = "10";
            manager.FindControl<TextBox>("FailCount_TextBox")!.Text = "4";
            manager.CommitCommand(manager, new RoutedEventArgs());
            Assert.Contains("Account changes committed (1 removed, 2 added)", Answer(manager, "Ok"));
            string accounts = OwnControl.Ask("60")[2];
            Assert.Contains("tester:5:100:Blue#Sky2026:1;", accounts);
            Assert.Contains("viewer:1:30:Green#Leaf2026:0;", accounts);
            Assert.Equal("10", OwnControl.Ask("98")[2]);
            Assert.Equal(new[] { "600", "300", "4" }, OwnControl.Ask("97")[2..5]);

            // The configuration file keeps the rules and accounts, never a password.
            string file = Path.Combine(control.Root, "accounts.xml");
            Picker.Answers.Enqueue(file);
            manager.SaveConfiguration(manager, new RoutedEventArgs());
            Assert.True(ControlInterfaceTests.WaitFor(() => File.Exists(file), 10));
            string saved = File.ReadAllText(file);
            Assert.Contains("MinPasswordLength=\"10\"", saved);
            Assert.Contains("<Account Name=\"tester\" Level=\"5\" Duration=\"100\" FixedPassword=\"False\" />", saved);
            Assert.DoesNotContain("Blue#Sky2026", saved);

            // The account added in this window shows its password masked and keeps it: a change
            // of its level alone is sent with it.
            var tester = Rows(manager).Single(r => r.AccountName == "tester");
            Assert.Equal("<hidden>", tester.PasswordDisplay);
            tester.Level = "7";
            manager.CommitCommand(manager, new RoutedEventArgs());
            Assert.Contains("Account changes committed (1 removed, 1 added)", Answer(manager, "Ok"));
            Assert.Contains("tester:7:100:Blue#Sky2026:1;", OwnControl.Ask("60")[2]);

            manager.FindControl<DataGrid>("AccountsGrid")!.SelectedItem = Rows(manager).Single(r => r.AccountName == "tester");
            manager.RemoveAccountCommand(manager, new RoutedEventArgs());
            manager.CommitCommand(manager, new RoutedEventArgs());
            Assert.Contains("Account changes committed (1 removed, 0 added)", Answer(manager, "Ok"));
            Assert.DoesNotContain("tester:", OwnControl.Ask("60")[2]);

            manager.FindControl<DataGrid>("AccountsGrid")!.SelectedItem = Rows(manager).Single(r => r.AccountName == "viewer");
            manager.UnlockAccountCommand(manager, new RoutedEventArgs());
            Assert.Equal("Account \"viewer\" is unlocked.", Answer(manager, "Ok"));
            manager.Close();
        }
        finally
        {
            Close(window, ci);
        }
    }

    [AvaloniaFact]
    public void NewAccountsWithAShortTakenOrBadlyCharacteredNameAreRefusedWithTheirReasons()
    {
        using var control = new OwnControl("Linux SSH");
        var (window, ci) = Connect("Linux SSH");
        try
        {
            window.AdministerAccountsCommand(window, new RoutedEventArgs());
            var manager = Owned<AccountManager>(window);
            NewAccount(manager, "ops", "Blue#Sky2026", "5");
            NewAccount(manager, "viewer", "Blue#Sky2026", "5");
            NewAccount(manager, "line:2", "Blue#Sky2026", "5");
            manager.CommitCommand(manager, new RoutedEventArgs());
            string errors = Answer(manager, "Ok");
            Assert.Contains("ops: Account name must be at least 4 characters in length", errors);
            Assert.Contains("viewer: Account name \"viewer\" already in use", errors);
            Assert.Contains("line:2: Account name contains an invalid character: \":\"", errors);
            Assert.DoesNotContain("ops:", OwnControl.Ask("60")[2]);
            manager.Close();
        }
        finally
        {
            Close(window, ci);
        }
    }

    [Fact]
    public void PasswordRulesRefuseTheAccountNameAPalindromeBadCharactersAndMissingCharacterTypes()
    {
        PasswordRules.ResetXTPasswordRules();
        string Error(string account, string password, bool xt)
        {
            string error = "";
            return PasswordRules.CheckPasswordValueErrors(account, password, xt, ref error) ? error : "";
        }
        Assert.Equal("Password may not contain the account name (case-insensitive)", Error("tester", "my#TESTER1", true));
        Assert.StartsWith("Password may not be a palindrome", Error("", "Ab#1#bA", true));
        Assert.Equal("Account password contains an invalid character: \";\"", Error("tester", "Blue;Sky2026", true));
        Assert.Equal("Password must be at least 8 characters in length", Error("", "Ab#1x", true));
        Assert.Contains("1 Symbols (not letter or digit) ❌", Error("", "BlueSky2026", true));
        Assert.Contains("2 Non-letters (0-9, symbols) ❌", Error("", "abcde1", false));
        Assert.Equal("", Error("", "ab12cd", false));
        Assert.Equal("", Error("tester", "Blue#Sky2026", true));
    }

    [AvaloniaFact]
    public void NetworkSettingsAppliedInTheWindowChangeTheControlsAddressAndNtpAndTheProgramFollows()
    {
        using var control = new OwnControl("Linux SSH");
        var (window, ci) = Connect("Linux SSH");
        try
        {
            window.ManageNetworkSettingsCommand(window, new RoutedEventArgs());
            var settings = Owned<NetworkSettings>(window);
            Assert.Equal(OwnControl.IP, settings.FindControl<TextBox>("IPAddress_TextBox")!.Text);
            // A new address of the connected adapter: the stand-in keeps it as its state only.
            string moved = OwnControl.IP[..OwnControl.IP.LastIndexOf('.')] + ".251";
            settings.FindControl<TextBox>("IPAddress_TextBox")!.Text = moved;
            settings.OnIPAddressChanged(settings, new RoutedEventArgs());
            settings.FindControl<CheckBox>("EnableNTP")!.IsChecked = true;
            settings.FindControl<TextBox>("NTP_IPAddress_TextBox")!.Text = "127.0.0.1";
            settings.FindControl<TextBox>("NTP_PollingSeconds_TextBox")!.Text = "64";
            settings.Apply(settings, new RoutedEventArgs());
            string changes = Answer(settings, "Ok");
            Assert.Contains("Enable NTP with IP address \"127.0.0.1\" and update rate \"64\"", changes);
            Assert.Contains($"Change IP address of Adapter#1 to \"{moved}\"", changes);
            Assert.Contains("Successfully performed requested changes", Answer(settings, "Ok"));
            Assert.Equal("1", OwnControl.Ask("30")[2]);
            Assert.Equal(new[] { "64", "127.0.0.1" }, OwnControl.Ask("31")[2..4]);
            Assert.Equal(moved, OwnControl.Ask("20", "0")[2]);
            // The program follows the control to its new address.
            Assert.True(ControlInterfaceTests.WaitFor(() => window.ControlList.Any(r => r.IPAddress == moved), 5));

            // A saved configuration file, loaded again with another rate, fills the window.
            string file = Path.Combine(control.Root, "network.xml");
            Picker.Answers.Enqueue(file);
            settings.SaveConfiguration(settings, new RoutedEventArgs());
            Assert.True(ControlInterfaceTests.WaitFor(() => File.Exists(file), 10));
            Assert.Contains($"<Adapter Mode=\"Fixed\" IPAddress=\"{moved}\"", File.ReadAllText(file));
            File.WriteAllText(file, File.ReadAllText(file).Replace("<PollingInterval>64<", "<PollingInterval>128<"));
            Picker.Answers.Enqueue(file);
            settings.LoadConfiguration(settings, new RoutedEventArgs());
            Assert.True(ControlInterfaceTests.WaitFor(() => settings.FindControl<TextBox>("NTP_PollingSeconds_TextBox")!.Text == "128", 10));
            Assert.True(settings.FindControl<Button>("ApplyButton")!.IsEnabled);
            settings.Close();
        }
        finally
        {
            Close(window, ci);
        }
    }

    [AvaloniaFact]
    public void AnAdapterSwitchedToAFixedAddressGetsItsSubnetMask()
    {
        using var control = new OwnControl("Linux SSH");
        var (window, ci) = Connect("Linux SSH");
        try
        {
            window.ManageNetworkSettingsCommand(window, new RoutedEventArgs());
            var settings = Owned<NetworkSettings>(window);
            settings.FindControl<ListBox>("AdaptersLB")!.SelectedIndex = 1;
            settings.OnAdapterSelected(settings, new RoutedEventArgs());
            var fixedButton = settings.FindControl<RadioButton>("Configured_RadioButton")!;
            fixedButton.IsChecked = true;
            settings.OnAdapterRoleChanged(fixedButton, new RoutedEventArgs());
            settings.FindControl<TextBox>("IPAddress_TextBox")!.Text = "192.168.50.10";
            settings.OnIPAddressChanged(settings, new RoutedEventArgs());
            settings.FindControl<TextBox>("SubnetMask_TextBox")!.Text = "255.255.255.0";
            settings.OnSubnetMaskChanged(settings, new RoutedEventArgs());
            settings.Apply(settings, new RoutedEventArgs());
            Answer(settings, "Ok");
            Assert.Contains("Successfully performed requested changes", Answer(settings, "Ok"));
            Assert.Equal("255.255.255.0", OwnControl.Ask("22", "1")[2]);
            settings.Close();
        }
        finally
        {
            Close(window, ci);
        }
    }

    [AvaloniaFact]
    public void NetworkSettingsRefuseABroadcastAddressAndRoundTheNtpRateToAPowerOfTwo()
    {
        using var control = new OwnControl("Linux SSH");
        var (window, ci) = Connect("Linux SSH");
        try
        {
            window.ManageNetworkSettingsCommand(window, new RoutedEventArgs());
            var settings = Owned<NetworkSettings>(window);
            settings.FindControl<TextBox>("IPAddress_TextBox")!.Text = "127.0.68.255";
            settings.OnIPAddressChanged(settings, new RoutedEventArgs());
            settings.FindControl<CheckBox>("EnableNTP")!.IsChecked = true;
            settings.FindControl<TextBox>("NTP_IPAddress_TextBox")!.Text = "127.0.0.1";
            settings.FindControl<TextBox>("NTP_PollingSeconds_TextBox")!.Text = "100";
            settings.Apply(settings, new RoutedEventArgs());
            string issues = Answer(settings, "Ok");
            Assert.Contains("Unable to set IP address for Adapter#1 to \"127.0.68.255\" (\"127.0.68.255\" is a broadcast address)", issues);
            Assert.Contains("NTP update rate must be a power of 2. Changing value to \"64\"", issues);
            Assert.Equal("64", settings.FindControl<TextBox>("NTP_PollingSeconds_TextBox")!.Text);
            Assert.Equal(OwnControl.IP, OwnControl.Ask("20", "0")[2]);
            settings.Close();
        }
        finally
        {
            Close(window, ci);
        }
    }

    [AvaloniaFact]
    public void TheBeaconMenuItemTurnsTheControlsBeaconOnAndOff()
    {
        using var control = new OwnControl("Linux SSH");
        var (window, ci) = Connect("Linux SSH");
        try
        {
            var item = window.FindControl<MenuItem>("ToggleBeaconMenuItem")!;
            Assert.True(ControlInterfaceTests.WaitFor(() => (string?)item.Header == "Turn beacon on" && item.IsEnabled, 10));
            window.ToggleBeaconCommand(window, new RoutedEventArgs());
            Assert.True(ControlInterfaceTests.WaitFor(() => (string?)item.Header == "Turn beacon off", 10), Messages(window));
            Assert.Equal("1", OwnControl.Ask("76", "3")[2]);
            window.ToggleBeaconCommand(window, new RoutedEventArgs());
            Assert.True(ControlInterfaceTests.WaitFor(() => (string?)item.Header == "Turn beacon on", 10));
            Assert.Equal("0", OwnControl.Ask("76", "3")[2]);
        }
        finally
        {
            Close(window, ci);
        }
    }

    [AvaloniaFact]
    public void AMasterImageIsSentAndRegisteredOnlyOnceTheLicenceIsAccepted()
    {
        string name = "B14_" + Guid.NewGuid().ToString("N")[..8] + ".prog";
        string image = Path.Combine(Path.GetTempPath(), name), onControl = StandInRoot + ProgramsFolder + name;
        File.WriteAllText(image, "master image");
        var (window, ci) = ConnectStandIn();
        try
        {
            Picker.Answers.Enqueue(image);
            window.InstallServicePackCommand(window, new RoutedEventArgs());
            var eula = Owned<EulaWindow>(window);
            var accept = eula.FindControl<Button>("AcceptButton")!;
            Assert.False(accept.IsEnabled);
            eula.FindControl<CheckBox>("Acknowledged")!.IsChecked = true;
            Assert.True(accept.IsEnabled);
            eula.AcceptCommand(accept, new RoutedEventArgs());

            Assert.True(ControlInterfaceTests.WaitFor(() => Messages(window).Contains($"Sent \"{name}\""), 30), Messages(window));
            Assert.Equal("master image", File.ReadAllText(onControl));
            Assert.DoesNotContain("failed", Messages(window));
        }
        finally
        {
            Close(window, ci);
            File.Delete(onControl);
            File.Delete(image);
        }
    }

    [AvaloniaFact]
    public void APasswordProtectedBackupHoldsTheControlsConfigurationAndFilesAndRestoresItsOwnerCertificates()
    {
        string certificate = "B14_" + Guid.NewGuid().ToString("N")[..8] + ".crt";
        string onControl = StandInRoot + "/etc/owner-certs/" + certificate;
        File.WriteAllText(onControl, "owner certificate");
        var (window, ci) = ConnectStandIn();
        const string password = "Backup#2026x";
        string zip = "";
        try
        {
            window.BackupSystemCommand(window, new RoutedEventArgs());
            Assert.Contains($"Protect the backup of \"{ci.ControlName}\" with a password?", Answer(window, "Yes"));
            var dialog = EnterPassword(window, "Ab#1x");
            Assert.Equal("Password must be at least 8 characters in length", Answer(dialog, "Ok"));
            EnterPassword(window, password);
            var shown = Owned<DisplayFilesRetrievedDialog>(window, 60);
            string prefix = MainWindow.PathFriendly(ci.ControlName);
            zip = Directory.GetFiles(ci.RootApplicationsArchiveFolder, prefix + "_SystemBackup_*.zip").OrderBy(File.GetLastWriteTimeUtc).Last();
            Assert.True(Utility.IsArchivePasswordProtected(zip));
            using (var archive = new ZipFile(zip) { Password = password })
            {
                var names = archive.Cast<ZipEntry>().Select(e => e.Name).ToList();
                Assert.Contains($"Configuration files/{prefix}_NetworkConfiguration.xml", names);
                Assert.Contains($"Configuration files/{prefix}_AccountConfiguration.xml", names);
                Assert.Contains("Application Backup/Applications/Conveyor.prog", names);
                Assert.Contains("Application Backup/GUI Applications/Panel.wgui", names);
                Assert.Contains("Owner Certificates/Certificate files/" + certificate, names);
                Assert.DoesNotContain(names, n => n.StartsWith("System Log files"));
            }
            shown.Close();

            File.Delete(onControl);
            Picker.Answers.Enqueue(zip);
            window.RestoreSystemCommand(window, new RoutedEventArgs());
            EnterPassword(window, "Wrong#2026x");
            Assert.Contains("The password does not open", Answer(window, "Ok"));
            Picker.Answers.Enqueue(zip);
            window.RestoreSystemCommand(window, new RoutedEventArgs());
            EnterPassword(window, password);
            var restore = Owned<RestoreDialog>(window);
            Assert.True(restore.FindControl<Button>("RestoreApplicationFilesButton")!.IsEnabled);
            // The network configuration opens in its window, filled from the archive: nothing to change.
            restore.RestoreNetworkConfiguration(restore, new RoutedEventArgs());
            var settings = Owned<NetworkSettings>(restore);
            Assert.Equal("The restore operation did not call for any network settings changes...", Answer(settings, "Ok"));
            settings.Close();
            Assert.True(ControlInterfaceTests.WaitFor(() => restore.FindControl<Image>("RestoreNetworkConfigurationComplete")!.IsVisible, 10));
            // The accounts open in theirs; closed with nothing left to commit, the step is done.
            restore.RestoreAccountsConfiguration(restore, new RoutedEventArgs());
            var manager = Owned<AccountManager>(restore);
            Assert.Equal("The restore operation did not call for any account changes...", Answer(manager, "Ok"));
            manager.Close();
            Assert.True(ControlInterfaceTests.WaitFor(() => restore.FindControl<Image>("RestoreAccountsConfigurationComplete")!.IsVisible, 10));
            restore.RestoreOwnerCertFiles(restore, new RoutedEventArgs());
            Assert.True(ControlInterfaceTests.WaitFor(() => restore.FindControl<Image>("RestoreOwnerCertFilesComplete")!.IsVisible, 60), Messages(window));
            Assert.Equal("owner certificate", File.ReadAllText(onControl));
            restore.Close();
        }
        finally
        {
            Close(window, ci);
            File.Delete(onControl);
            if (zip != "") File.Delete(zip);
        }
    }

    [AvaloniaFact]
    public void ATroubleshootingArchiveOfAVxWorksControlHoldsItsMessagesAndLogsAndNoAccounts()
    {
        using var control = new OwnControl("VxWorks FTP/TCP");
        var (window, ci) = Connect("VxWorks FTP/TCP");
        try
        {
            // Accounts > Administer is offered on a VxWorks control too.
            Assert.True(window.FindControl<MenuItem>("AdministerAccountsMenuItem")!.IsEnabled);
            // A VxWorks service pack is not for a Linux PC.
            window.InstallServicePackCommand(window, new RoutedEventArgs());
            Assert.Equal("VxWorks service packs cannot be run on a Linux PC.", Answer(window, "Ok"));

            window.CreateSystemArchiveCommand(window, new RoutedEventArgs());
            Assert.Contains("Protect the archive of \"SettingsControl\" with a password?", Answer(window, "No"));
            Owned<DisplayFilesRetrievedDialog>(window, 60).Close();
            string zip = Directory.GetFiles(ci.RootApplicationsArchiveFolder, "SettingsControl_TroubleshootingArchive_*.zip").Single();
            Assert.False(Utility.IsArchivePasswordProtected(zip));
            using var archive = new ZipFile(zip);
            var names = archive.Cast<ZipEntry>().Select(e => e.Name).ToList();
            Assert.Contains("Information files/SettingsControl_Messages.txt", names);
            Assert.Contains("System Log files/messages.log", names);
            Assert.Contains("Configuration files/SettingsControl_NetworkConfiguration.xml", names);
            Assert.Contains("Application Backup/Applications/Conveyor.out", names);
            Assert.DoesNotContain(names, n => n.StartsWith("Owner Certificates") || n.EndsWith("_AccountConfiguration.xml"));
        }
        finally
        {
            Close(window, ci);
        }
    }
}
