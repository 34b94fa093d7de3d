using System.Diagnostics;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using SecureShell;
using ZalvaniaManager;

namespace BelroVia.Tests;

/// <summary>
/// Connecting by typed address to a control the beacon found, against a stand-in AMService
/// (stubs/control/amservice.py) of the test's own on 127.0.66.112, a TCP/FTP control.
/// </summary>
public class ConnectSlipTests
{
    const string ControlIP = "127.0.66.112";

    sealed class OwnControl : StandInAMService
    {
        public OwnControl() : base(ControlIP, "SlipControl", "--protocol", "VxWorks FTP/TCP", "--account", "admin:Admin#015:15")
        {
        }
    }

    /// <summary>
    /// The row the beacon added keeps its protocol, so the typed address connects over TCP as the
    /// control announced, and the login dialog's account reaches its AMService.
    /// </summary>
    [AvaloniaFact]
    public void TypedAddressOfAFoundControlKeepsItsProtocol()
    {
        using var control = new OwnControl();
        var window = TestApp.OpenMainWindow();
        try
        {
            bool added = false;
            window.AddControlToList(false, "", "", "SlipControl", "", ControlIP, "VxWorks FTP/TCP", ref added);
            window.FindControl<TextBox>("IPAddressTextBox")!.Text = ControlIP;
            window.FindControl<Button>("ToggleConnectButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

            Assert.True(ControlInterfaceTests.WaitFor(() => window.OwnedWindows.OfType<BelroVia.Views.LoginDialog>().Any(), 10), "no login dialog");
            var login = window.OwnedWindows.OfType<BelroVia.Views.LoginDialog>().First();
            login.FindControl<TextBox>("AccountBox")!.Text = "admin";
            login.FindControl<TextBox>("PasswordBox")!.Text = "Admin#015";
            login.FindControl<Button>("OkButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

            Assert.True(ControlInterfaceTests.WaitFor(() => window.FirstLocalControlInterface?.SessionFullyEstablished == true, 30), "session not established");
            Assert.Equal(CS_CONNECT_TYPE.TCP_FTP, window.FirstLocalControlInterface!.ConnectType);
            Assert.Equal("VxWorks FTP/TCP", window.ControlList.First(r => r.IPAddress == ControlIP).Protocol);
        }
        finally
        {
            window.LocalControlInterfaces.ForEach(ci => ci.Disconnect(false));
            window.LocalControlInterfaces.Clear();
            window.Close();
        }
    }

    /// <summary>
    /// A control of a redundant group whose reply has no CPU field connects and takes its group
    /// and position from that field.
    /// </summary>
    [AvaloniaFact]
    public void AControlInARedundantGroupWithNoCpuFieldConnects()
    {
        using var control = new StandInAMService("127.0.66.121", "GroupControl", "--protocol", "VxWorks FTP/TCP",
            "--cpu", "Redundant group A North", "--account", "admin:Admin#015:15");
        var (window, ci) = Drive.Connect("127.0.66.121", CS_CONNECT_TYPE.TCP_FTP, "VxWorks FTP/TCP", "admin", "Admin#015");
        try
        {
            Assert.Equal("North", ci.Group);
            Assert.Equal("A", ci.GroupPosition);
            Assert.True(ci.Connected);
        }
        finally
        {
            Drive.Close(window, ci);
        }
    }
}
