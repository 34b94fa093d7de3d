using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using AMService;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using SecureShell;
using ZalvaniaManager;
using static BelroVia.Tests.Drive;

namespace BelroVia.Tests;

/// <summary>
/// The jobs of the applications tab (start, restart, stop, clear autostart), network scan, control
/// information and reboot, the privilege levels, the request timeout and the connection response's
/// protocol and CPU fields, through the main window's handlers and ControlInterface, against a control of its own: the stand-in control's AMService
/// (stubs/control/amservice.py) on 127.0.66.8:667, reached as a TCP/FTP control, so that no other
/// session changes its applications meanwhile.
/// </summary>
public class ApplicationJobTests
{
    const string ControlIP = "127.0.66.8";

    /// <summary>
    /// One stand-in AMService for a test, with an administrator and a level 1 account.
    /// </summary>
    sealed class OwnControl : StandInAMService
    {
        public OwnControl(string protocol = "Linux SSH", string cpu = "Syscon1", bool beacon = false)
            : base(ControlIP, "JobControl", "--protocol", protocol, "--cpu", cpu, "--beacon", beacon ? "on" : "off", "--beacon-interval", "0.5",
                "--account", "admin:Admin#015:15", "--account", "viewer:Viewer#01:1")
        {
        }

        /// <summary>
        /// A request of its own to the control, to read what the control itself holds.
        /// </summary>
        public static string[] Ask(params string[] fields) => StandInAMService.Ask(ControlIP, fields);
    }

    static (MainWindow, ControlInterface) Connect(string account, string password)
        => Drive.Connect(ControlIP, CS_CONNECT_TYPE.TCP_FTP, "Linux SSH", account, password);

    /// <summary>
    /// Selects the application's row, as a click on it does.
    /// </summary>
    static void Select(MainWindow window, string application)
    {
        Assert.True(ControlInterfaceTests.WaitFor(() => window.ApplicationList.Any(r => r.ApplicationName == application), 15));
        window.FindControl<DataGrid>("ApplicationsGrid")!.SelectedItem = window.ApplicationList.First(r => r.ApplicationName == application);
    }

    static void Click(MainWindow window, string menuItem) =>
        window.FindControl<MenuItem>(menuItem)!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    static string ControlMessages(MainWindow window) =>
        (window.FindControl<TextBox>("ApplicationTabMessages")!.Text ?? "") + (window.FindControl<TextBox>("ControlTabMessages")!.Text ?? "");

    static bool StateIs(ControlInterface ci, string application, ApplicationState state) =>
        ci.Applications.Contains(application) && ci.ApplicationStatus(application) == state;

    static bool RowIsActive(MainWindow window, string application) =>
        window.ApplicationList.Any(r => r.ApplicationName == application && r.IsActive);

    [AvaloniaFact]
    public void StartRestartStopAndClearAutostartChangeTheControlsApplications()
    {
        using var control = new OwnControl();
        var (window, ci) = Connect("admin", "Admin#015");
        try
        {
            const string application = "Conveyor.wtoc";
            Select(window, application);
            window.StartCommand(window, new RoutedEventArgs());
            Assert.Contains("start", Answer(window, "Ok"));
            Assert.True(ControlInterfaceTests.WaitFor(() => StateIs(ci, application, ApplicationState.RUNNING), 20), "not running");
            // The running manifest lists its program as a child application.
            Assert.Contains(ci.Applications, a => a.Trim().EndsWith("Conveyor.prog"));
            Assert.Contains($"Autostart application: {application}", OwnControl.Ask("10", "0")[2]);

            Assert.True(ControlInterfaceTests.WaitFor(() => RowIsActive(window, application), 10));
            window.RestartCommand(window, new RoutedEventArgs());
            Assert.Contains("restart", Answer(window, "Ok"));
            Assert.True(ControlInterfaceTests.WaitFor(() => StateIs(ci, application, ApplicationState.INITIALIZING), 10), "no restart");
            Assert.True(ControlInterfaceTests.WaitFor(() => StateIs(ci, application, ApplicationState.RUNNING), 20));

            window.ClearAutostartCommand(window, new RoutedEventArgs());
            Assert.True(ControlInterfaceTests.WaitFor(() => OwnControl.Ask("10", "0")[2].Contains("Autostart application: <none>"), 10));

            Assert.True(ControlInterfaceTests.WaitFor(() => RowIsActive(window, application), 10));
            Select(window, application);
            window.StopCommand(window, new RoutedEventArgs());
            Assert.Contains("stop", Answer(window, "Ok"));
            Assert.True(ControlInterfaceTests.WaitFor(() => StateIs(ci, application, ApplicationState.STOPPED), 20), "not stopped");
            Assert.Equal("10", OwnControl.Ask("9", application)[2]);
        }
        finally
        {
            Close(window, ci);
        }
    }

    [AvaloniaFact]
    public void ALevelBelowElevenIsRefusedByTheWindowAndByTheControl()
    {
        using var control = new OwnControl();
        var (window, ci) = Connect("viewer", "Viewer#01");
        try
        {
            Assert.Equal(1, ci.AccountLevel);
            Select(window, "Mixer.wtoc");
            window.StartCommand(window, new RoutedEventArgs());
            string refusal = Answer(window, "Ok");
            Assert.Contains("requires account level 11", refusal);
            Assert.Contains("\"viewer\", has level 1", refusal);

            // Sent regardless of the window's check, the control refuses it as well.
            ci.StartApplication("Mixer.wtoc");
            var messages = window.FindControl<TextBox>("ApplicationTabMessages")!;
            Assert.True(ControlInterfaceTests.WaitFor(() => (messages.Text ?? "").Contains("REQ_StartApp(\"Mixer.wtoc\") failed on JobControl: ACCESS_DENIED"), 10),
                messages.Text);
            Assert.Equal("10", OwnControl.Ask("9", "Mixer.wtoc")[2]);
        }
        finally
        {
            Close(window, ci);
        }
    }

    [AvaloniaFact]
    public void ScanningTheNetworkListsTheControlFromItsBeacon()
    {
        using var control = new OwnControl(beacon: true);
        var window = new MainWindow();
        window.Show();
        try
        {
            window.ControlList.RemoveAll(r => r.IPAddress == ControlIP);     // a row kept from an earlier run
            Click(window, "ScanNetworkMenuItem");
            Assert.True(ControlInterfaceTests.WaitFor(() => window.ControlList.Any(r => r.IPAddress == ControlIP), 10), "no beacon received");
            var row = window.ControlList.First(r => r.IPAddress == ControlIP);
            Assert.Equal("JobControl", row.Name);
            Assert.Equal("Linux SSH", row.Protocol);
            // Repeat beacons of the listed control leave the row the user selected selected. A newly
            // found control's row is selected, so every beaconing control (the shared stand-in
            // control's beacon comes every 2 s) is listed first.
            ControlInterfaceTests.WaitFor(() => false, 3);
            bool added = false;
            var grid = window.FindControl<DataGrid>("ControlsGrid")!;
            var other = window.AddControlToList(false, "", "", "Other", "", "127.0.66.9", "Linux SSH", ref added);
            grid.SelectedItem = other;
            Assert.False(ControlInterfaceTests.WaitFor(() => grid.SelectedItem != other, 3));
            window.ControlList.Remove(other!);
        }
        finally
        {
            if (window.ScanningNetwork) Click(window, "ScanNetworkMenuItem");
            window.Close();
        }
    }

    [AvaloniaFact]
    public void ControlInformationIsShownAndWrittenToItsFile()
    {
        using var control = new OwnControl();
        var (window, ci) = Connect("admin", "Admin#015");
        BelroVia.Views.ControlInfoWindow? info = null;
        using var opened = Window.WindowOpenedEvent.AddClassHandler<BelroVia.Views.ControlInfoWindow>((shown, _) => info = shown);
        bool infoWindowClosed = false;
        try
        {
            File.Delete(ci.ControlInfoFile);
            window.FindControl<Button>("InfoButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.True(ControlInterfaceTests.WaitFor(() => File.Exists(ci.ControlInfoFile), 10), "no information file");
            Assert.EndsWith("JobControl_Info.txt", ci.ControlInfoFile);
            // A Linux control's CPU information is the description of its CPU module (chassis 0, slot 1).
            Assert.Contains("XT-CPU-LX", File.ReadAllText(ci.ControlInfoFile));
            // Its temperature histogram is read as a Linux one although no module explorer was opened.
            Assert.DoesNotContain("Unexpected temperature histogram line", ControlMessages(window));
            Assert.True(ControlInterfaceTests.WaitFor(() => info?.IsVisible == true, 10), "no information window");
            info!.Closed += (_, _) => infoWindowClosed = true;
            info.CloseCommand(info, new RoutedEventArgs());
        }
        finally
        {
            Close(window, ci);
        }
        // Its Close button only hides it; it closes with the main window, so the program can end.
        Assert.True(infoWindowClosed);
    }

    [AvaloniaFact]
    public void RebootDisconnectsAndTheControlComesBackWithItsAutostartApplication()
    {
        using var control = new OwnControl();
        var (window, ci) = Connect("admin", "Admin#015");
        try
        {
            ci.StartApplication("Mixer.wtoc");
            Assert.True(ControlInterfaceTests.WaitFor(() => StateIs(ci, "Mixer.wtoc", ApplicationState.RUNNING), 20), "not running");

            Click(window, "RebootMenuItem");
            Assert.Contains("reboot", Answer(window, "Yes"));
            Assert.True(ControlInterfaceTests.WaitFor(() => !ci.Connected, 10), "still connected");
            Assert.Contains("is honoring the reboot request", ControlMessages(window));

            // After its restart the control runs its autostart application again.
            string? state = null;
            Assert.True(ControlInterfaceTests.WaitFor(() =>
            {
                try { state = OwnControl.Ask("9", "Mixer.wtoc")[2]; } catch (Exception) { state = null; }
                return state == "8" || state == "9";
            }, 15), $"state {state}");
        }
        finally
        {
            Close(window, ci);
        }
    }

    [AvaloniaFact]
    public void ARequestWithoutReplyTimesOutAfterSevenSeconds()
    {
        // A control that takes the request and never answers.
        var silent = new TcpListener(System.Net.IPAddress.Parse("127.0.66.9"), 667);
        silent.Start();
        try
        {
            string message = "";
            long key = EthernetType.Connect("127.0.66.9", 0, "", "", ref message, CS_CONNECT_TYPE.TCP_FTP, null);
            Assert.True(key != 0, message);
            using var protocol = new ZalvaniaManager.Models.AMProtocol(key);
            RequestResult? result = null;
            var watch = Stopwatch.StartNew();
            protocol.SendRequest(TRequest.REQ_GetAppDir, ZalvaniaManager.Models.AMProtocol.PrepareRequest(TRequest.REQ_GetAppDir),
                (_, r, _, _, _) => result = r);
            Assert.True(ControlInterfaceTests.WaitFor(() => result != null, 15));
            Assert.Equal(RequestResult.REQ_TIMEOUT, result);
            Assert.InRange(watch.ElapsedMilliseconds, 7000, 10000);
            Assert.False(protocol.Busy);
            EthernetType.Disconnect(key);
        }
        finally
        {
            silent.Stop();
        }
    }

    [AvaloniaFact]
    public void TheConnectionResponseSetsTheProtocolAndTheCpu()
    {
        using var control = new OwnControl("VxWorks FTP/TCP", "Syscon0");
        var (window, ci) = Connect("admin", "Admin#015");
        try
        {
            Assert.Equal("JobControl", ci.ControlName);
            Assert.Equal("VxWorks FTP/TCP", ci.Protocol);
            Assert.False(ci.IsLinuxControl);
            Assert.Equal(CS_CONNECT_TYPE.TCP_FTP, ci.ConnectType);
            Assert.True(ci.IsBackup);
            // A control that is not Linux lists its program files themselves.
            Assert.True(ControlInterfaceTests.WaitFor(() => ci.Applications.Contains("Conveyor.out"), 15));
        }
        finally
        {
            Close(window, ci);
        }
    }
}
