using System.Diagnostics;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using SecureShell;
using ZalvaniaManager;

namespace BelroVia.Tests;

/// <summary>
/// Connecting by typed address to a control the beacon found, the GUI applications probe of the
/// session start and the Start button following the selected row, against a stand-in AMService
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
    /// Each session start waits for the GUI probe's answer, so the GUI applications tab is shown on
    /// every connect; clicking an application row then enables Start without a grid refresh.
    /// </summary>
    [AvaloniaFact]
    public void EveryConnectShowsGuiTabAndRowClickEnablesStart()
    {
        using var control = new OwnControl();
        for (int connect = 0; connect < 6; connect++)
        {
            var window = new MainWindow();
            window.Show();
            var ci = new ControlInterface(window, ControlIP, CS_CONNECT_TYPE.TCP_FTP, 0, 0, "admin", "Admin#015");
            try
            {
                bool added = false;
                window.AddControlToList(false, "", "", "", "", ControlIP, "VxWorks FTP/TCP", ref added);
                window.LocalControlInterfaces.Add(ci);
                string message = "";
                Assert.True(ci.Connect(ref message), message);
                Assert.True(ControlInterfaceTests.WaitFor(() => ci.SessionFullyEstablished), "session not established");
                Assert.True(window.FindControl<TabItem>("GuiApplicationsTab")!.IsVisible, $"no GUI applications tab on connect {connect + 1}");
                if (connect > 0) continue;

                var grid = window.FindControl<DataGrid>("ApplicationsGrid")!;
                Assert.True(ControlInterfaceTests.WaitFor(() => window.ApplicationList.Any(r => r.StartableApplicationState), 15));
                grid.SelectedItem = null;
                Assert.False(window.FindControl<Button>("StartButton")!.IsEnabled);
                grid.SelectedItem = window.ApplicationList.First(r => r.StartableApplicationState);
                Assert.True(window.FindControl<Button>("StartButton")!.IsEnabled);
            }
            finally
            {
                ci.Disconnect(false);
                window.LocalControlInterfaces.Clear();
                window.Close();
            }
        }
    }
}
