using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using SecureShell;
using ZalvaniaManager;

namespace BelroVia.Tests;

/// <summary>
/// The control interface's request driver against the stand-in control (stubs/control, started by
/// test.sh): SSH channel to AMService, session start, login, folders and the application list.
/// </summary>
public class ControlInterfaceTests
{
    const string ControlIP = "127.0.0.1";
    const string Account = "obtanix";
    const string Password = "control";

    /// <summary>
    /// Runs the UI thread's queue until the condition holds or the time is up.
    /// </summary>
    internal static bool WaitFor(Func<bool> condition, int seconds = 30)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds) return false;
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        return true;
    }

    [AvaloniaFact]
    public void ADiskOfFourGigabytesNinetyTwoPercentFullIsWarnedOf()
    {
        var window = new MainWindow();
        window.Show();
        var ci = new ControlInterface(window, ControlIP, CS_CONNECT_TYPE.SSH_SFTP, 0, 0, Account, Password);
        try
        {
            ci.ParseGetDiskSpace(AMService.TRequest.REQ_GetDiskSpace, AMService.RequestResult.REQ_SUCCESS, new List<string> { "300000000", "4000000000", "" }, 0, 0);
            WaitFor(() => false, 1);
            var label = window.FindControl<Label>("ControlWarningLabel")!;
            Assert.True(label.IsVisible);
            Assert.Contains("Disk is 92% full", label.Content as string);
        }
        finally
        {
            window.Close();
        }
    }

    [AvaloniaFact]
    public void ConnectStartsTheSessionThroughSshAndReadsTheControl()
    {
        var window = new MainWindow();
        window.Show();
        var ci = new ControlInterface(window, ControlIP, CS_CONNECT_TYPE.SSH_SFTP, 0, 0, Account, Password);
        try
        {
            bool added = false;
            window.AddControlToList(false, "", "", "", "", ControlIP, "Linux SSH", ref added);
            window.LocalControlInterfaces.Add(ci);
            string message = "";
            Assert.True(ci.Connect(ref message), message);

            Assert.True(WaitFor(() => ci.SessionFullyEstablished), "session not established");
            Assert.False(string.IsNullOrEmpty(ci.ControlName));
            Assert.True(ci.IsLinuxControl);
            Assert.Equal(Account, ci.AccountName);
            Assert.Equal(15, ci.AccountLevel);
            Assert.EndsWith("/mnt/ramdrive/public/progfiles/", ci.ApplicationProgramsFolder);
            Assert.NotEqual(DateTime.MinValue, ci.LastApplicationsRefreshTime);
            Assert.True(ci.Connected);
        }
        finally
        {
            ci.Disconnect(false);
            window.Close();
        }
    }
}
