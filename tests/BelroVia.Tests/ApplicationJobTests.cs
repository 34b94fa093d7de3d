using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using AMService;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using SecureShell;
using ZalvaniaManager;

namespace BelroVia.Tests;

/// <summary>
/// The applications jobs (start, restart, stop, clear autostart), the privilege levels, the request
/// timeout and the connection response's protocol and CPU fields, through the main window's handlers and
/// ControlInterface, against a control of its own: the stand-in control's AMService
/// (stubs/control/amservice.py) on 127.0.66.8:667, reached as a TCP/FTP control, so that no other
/// session changes its applications meanwhile.
/// </summary>
public class ApplicationJobTests
{
    const string ControlIP = "127.0.66.8";

    /// <summary>
    /// One stand-in AMService for a test, with an administrator and a level 1 account.
    /// </summary>
    sealed class OwnControl : IDisposable
    {
        readonly Process _process;
        readonly string _root = Path.Combine(Path.GetTempPath(), "BelroVia.Tests." + Guid.NewGuid().ToString("N"));

        public OwnControl(string protocol = "Linux SSH", string cpu = "Syscon1")
        {
            string folder = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs", "control"))) folder = Path.GetDirectoryName(folder)!;
            var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in new[] { Path.Combine(folder, "stubs", "control", "amservice.py"), "--host", ControlIP,
                         "--name", "JobControl", "--protocol", protocol, "--cpu", cpu, "--root", _root, "--beacon", "off",
                         "--account", "admin:Admin#015:15", "--account", "viewer:Viewer#01:1" })
                start.ArgumentList.Add(argument);
            _process = Process.Start(start)!;
            if (!ControlInterfaceTests.WaitFor(Listening, 10))
            {
                Dispose();
                Assert.Fail("the stand-in AMService did not start");
            }
        }

        static bool Listening()
        {
            try
            {
                using var client = new TcpClient(ControlIP, 667);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// A request of its own to the control, to read what the control itself holds.
        /// </summary>
        public static string[] Ask(params string[] fields)
        {
            using var client = new TcpClient(ControlIP, 667);
            var stream = client.GetStream();
            stream.Write(Encoding.ASCII.GetBytes(string.Concat(fields.Select(f => f + "\0"))));
            var buffer = new byte[4096];
            return Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer)).Split('\0');
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }
    }

    static (MainWindow, ControlInterface) Connect(string account, string password)
    {
        var window = new MainWindow();
        window.Show();
        var ci = new ControlInterface(window, ControlIP, CS_CONNECT_TYPE.TCP_FTP, 0, 0, account, password);
        bool added = false;
        window.AddControlToList(false, "", "", "", "", ControlIP, "Linux SSH", ref added);
        window.LocalControlInterfaces.Add(ci);
        string message = "";
        Assert.True(ci.Connect(ref message), message);
        Assert.True(ControlInterfaceTests.WaitFor(() => ci.SessionFullyEstablished), "session not established");
        return (window, ci);
    }

    static void Close(MainWindow window, ControlInterface ci)
    {
        ci.Disconnect(false);
        window.LocalControlInterfaces.Clear();
        window.Close();
    }

    /// <summary>
    /// Selects the application's row, as a click on it does.
    /// </summary>
    static void Select(MainWindow window, string application)
    {
        Assert.True(ControlInterfaceTests.WaitFor(() => window.ApplicationList.Any(r => r.ApplicationName == application), 15));
        window.FindControl<DataGrid>("ApplicationsGrid")!.SelectedItem = window.ApplicationList.First(r => r.ApplicationName == application);
    }

    /// <summary>
    /// Waits for the window's message box and clicks its button; returns the box's text.
    /// </summary>
    static string Answer(MainWindow window, string button)
    {
        Assert.True(ControlInterfaceTests.WaitFor(() => window.OwnedWindows.OfType<ZalvaniaManager.MessageBox>().Any(), 10), "no message box");
        var box = window.OwnedWindows.OfType<ZalvaniaManager.MessageBox>().First();
        string text = box.FindControl<TextBlock>("Text")!.Text ?? "";
        box.FindControl<StackPanel>("Buttons")!.Children.OfType<Button>().First(b => (string?)b.Content == button)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        ControlInterfaceTests.WaitFor(() => !window.OwnedWindows.Contains(box), 5);
        return text;
    }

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
