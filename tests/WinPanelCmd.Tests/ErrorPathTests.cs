using System.Diagnostics;
using WinPanel;

namespace WinPanelCmd.Tests;

/// <summary>The error paths WinPanel_cmd checks: its command line, and the connection to the control.</summary>
public class ErrorPathTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("winpanel_cmd_err").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Theory]
    [InlineData("Error: Invalid IP Address specified ('127.0.0')", "-rt", "-ip", "127.0.0", "-u", "obtanix", "-o", "x.tc")]
    [InlineData("Error: No user name specified.", "-rt", "-ip", "127.0.0.1", "-p", "x", "-o", "x.tc")]
    [InlineData("Error: Unrecognized command-line switch '-x'.", "-rt", "-ip", "127.0.0.1", "-u", "obtanix", "-x", "y")]
    public void CommandLineErrorShowsUsage(string error, params string[] args)
    {
        var output = WinPanelCmd.Run(_dir, args);
        Assert.True(output.Contains(error), output);
        Assert.Contains("Usage:", output);
        Assert.DoesNotContain("Start Tunable Retrieval", output);
    }

    [Fact]
    public void WrongPasswordFailsTheConnectionWithItsReason()
    {
        StandInControl.ApproveFingerprint();
        var output = WinPanelCmd.Run(_dir, "-rt", "-ip", StandInControl.IP, "-u", StandInControl.User,
            "-p", StandInControl.Encrypted("wrong"), "-o", "x.tc", "-v");
        Assert.True(output.Contains("Connection aborted:\n   Invalid credentials"), output);
        Assert.EndsWith("Failure: Connection to control 127.0.0.1 failed; aborting tunable retrieval", output.TrimEnd());
        Assert.False(File.Exists(Path.Combine(_dir, "x.tc")));
    }

    [Fact]
    public void ConnectionOpensAnSshChannelToTheControlAndUsesIt()
    {
        var fingerprint = StandInControl.ApproveFingerprint();
        using var established = new ManualResetEventSlim();
        using var replied = new ManualResetEventSlim();
        string? applicationID = null;
        var connection = new Connection(StandInControl.IP, new Session.Credentials.NonExpiring(StandInControl.User, StandInControl.Password, false),
            fingerprint, established.Set, () => { }, () => { });
        try
        {
            connection.Connect();
            Assert.True(established.Wait(10000), "no connect reply through the SSH channel");
            Assert.Equal(4096, connection.DeviceInputBufferSize);
            connection.Send(new Request.GetApplicationIdentifier(r =>
            {
                applicationID = r.HasFailed ? r.Result : SlString.Create1252(r.ReplyStream!).ToString();
                replied.Set();
            }));
            Assert.True(replied.Wait(10000), "no reply through the SSH channel");
            Assert.Equal("WPDEMO 2024-05-17", applicationID);
        }
        finally
        {
            connection.Disconnect();
        }
    }
}
