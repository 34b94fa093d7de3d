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
}
