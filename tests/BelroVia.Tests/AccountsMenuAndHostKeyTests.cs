using System.Diagnostics;
using System.Net.Sockets;
using System.Xml.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using BelroVia.Views;
using SecureShell;
using ZalvaniaManager;

namespace BelroVia.Tests;

/// <summary>
/// The Accounts menu's change password, logout, login again and login with different credentials, against a
/// stand-in AMService (stubs/control/amservice.py) of the test's own on 127.0.66.120 (a TCP/FTP
/// control); and the SSH host-key approval through PkiDialog before connecting to the stand-in
/// control on 127.0.0.1.
/// </summary>
public class AccountsMenuAndHostKeyTests
{
    const string ControlIP = "127.0.66.120";

    static void Click(Control control) => control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    static T Dialog<T>(MainWindow window) where T : Window
    {
        Assert.True(ControlInterfaceTests.WaitFor(() => window.OwnedWindows.OfType<T>().Any(), 10), $"no {typeof(T).Name}");
        return window.OwnedWindows.OfType<T>().First();
    }

    static void LogIn(MainWindow window, string account, string password)
    {
        var dialog = Dialog<LoginDialog>(window);
        dialog.FindControl<TextBox>("AccountBox")!.Text = account;
        dialog.FindControl<TextBox>("PasswordBox")!.Text = password;
        Click(dialog.FindControl<Button>("OkButton")!);
    }

    [AvaloniaFact]
    public void AccountsMenuChangesThePasswordLogsOutInAgainAndWithOtherCredentials()
    {
        using var control = new StandInAMService(ControlIP, "AccountsControl", "--account", "admin:Admin#015:15", "--account", "viewer:Viewer#01:1");
        var window = new MainWindow();
        window.Show();
        var ci = new ControlInterface(window, ControlIP, CS_CONNECT_TYPE.TCP_FTP, 0, 0, "admin", "Admin#015");
        bool added = false;
        window.AddControlToList(false, "", "", "", "", ControlIP, "Linux SSH", ref added);
        window.LocalControlInterfaces.Add(ci);
        try
        {
            string message = "";
            Assert.True(ci.Connect(ref message), message);
            Assert.True(ControlInterfaceTests.WaitFor(() => ci.SessionFullyEstablished && window.ApplicationList.Count > 0), "session not established");

            Click(window.FindControl<MenuItem>("ChangePasswordMenuItem")!);
            var change = Dialog<ChangePasswordDialog>(window);
            change.FindControl<TextBox>("CurrentPasswordBox")!.Text = "Admin#015";
            change.FindControl<TextBox>("NewPasswordBox")!.Text = "Qz#5072kw";
            change.FindControl<TextBox>("ConfirmPasswordBox")!.Text = "Qz#5072kw";
            Click(change.FindControl<Button>("OkButton")!);
            Assert.True(ControlInterfaceTests.WaitFor(() => ci.Password == "Qz#5072kw", 10), "password not changed");
            Assert.Equal("0", StandInAMService.Ask(ControlIP, ["54", "admin", "Qz#5072kw"])[1]);

            // After a logout the credentials are no longer cached: login again asks for them, and
            // the applications cleared by the logout are listed again.
            Click(window.FindControl<MenuItem>("LogoutMenuItem")!);
            Assert.Contains("logout", Drive.Answer(window, "Ok"));
            Assert.True(ControlInterfaceTests.WaitFor(() => ci.AccountLevel == 0 && window.ApplicationList.Count == 0, 10), "not logged out");
            Click(window.FindControl<MenuItem>("ReLoginMenuItem")!);
            LogIn(window, "admin", "Qz#5072kw");
            Assert.True(ControlInterfaceTests.WaitFor(() => ci.AccountLevel == 15 && window.ApplicationList.Count > 0, 10), "not logged in again");

            // A wrong password is refused with the control's answer; the right one logs in.
            Click(window.FindControl<MenuItem>("LoginWithDifferentCredentialsMenuItem")!);
            LogIn(window, "viewer", "wrong");
            var messages = window.FindControl<TextBox>("ControlTabMessages")!;
            Assert.True(ControlInterfaceTests.WaitFor(() => (messages.Text ?? "").Contains("Login failed: ACCESS_DENIED"), 10), messages.Text);
            Click(window.FindControl<MenuItem>("LoginWithDifferentCredentialsMenuItem")!);
            LogIn(window, "viewer", "Viewer#01");
            Assert.True(ControlInterfaceTests.WaitFor(() => ci.AccountName == "viewer" && ci.AccountLevel == 1, 10), "not logged in as viewer");
        }
        finally
        {
            ci.Disconnect(false);
            window.LocalControlInterfaces.Clear();
            window.Close();
        }
    }

    [AvaloniaFact]
    public void ConnectingToAnUnapprovedHostKeyAsksThroughPkiDialogAndARejectionConnectsNothing()
    {
        string cache = Path.Combine(Utility.ObtanixProgramDataFolder, "PkiCache", "ApprovedFingerprints.xml");
        byte[] original = File.ReadAllBytes(cache);
        var window = new MainWindow();
        window.Show();
        try
        {
            // 127.0.0.1 is taken out of the approved host keys only until the dialog shows.
            var document = XDocument.Load(cache);
            document.Root!.Elements("Host").Where(h => (string?)h.Attribute("ip") == "127.0.0.1").Remove();
            document.Save(cache);
            window.FindControl<TextBox>("IPAddressTextBox")!.Text = "127.0.0.1";
            Click(window.FindControl<Button>("ToggleConnectButton")!);
            var pki = Dialog<PkiDialog>(window);
            File.WriteAllBytes(cache, original);
            Assert.Contains("127.0.0.1", pki.FindControl<TextBox>("Message")!.Text);
            Click(pki.FindControl<Button>("RejectButton")!);
            Assert.True(ControlInterfaceTests.WaitFor(() => !window.OwnedWindows.Any(), 5));
            Assert.Empty(window.LocalControlInterfaces);

            // An approved host key goes straight on to the login.
            Click(window.FindControl<Button>("ToggleConnectButton")!);
            var login = Dialog<LoginDialog>(window);
            Assert.Empty(window.OwnedWindows.OfType<PkiDialog>());
            Click(login.FindControl<Button>("CancelButton")!);
            Assert.Empty(window.LocalControlInterfaces);
        }
        finally
        {
            File.WriteAllBytes(cache, original);
            window.Close();
        }
    }
}
