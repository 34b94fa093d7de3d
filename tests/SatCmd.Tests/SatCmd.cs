using System.Diagnostics;

namespace SatCmd.Tests;

/// <summary>
/// Runs the built sat_cmd through its own Program.Main, one process a run: Program keeps its
/// parsed arguments in static state, so every run starts fresh as a user's would.
/// </summary>
internal static class SatCmd
{
    public static string Run(string workDir, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "sat_cmd.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        Assert.True(p.WaitForExit(60000), "sat_cmd did not finish");
        return stdout.Result + stderr.Result;
    }
}
