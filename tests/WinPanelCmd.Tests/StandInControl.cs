using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using WinPanel;

namespace WinPanelCmd.Tests;

/// <summary>
/// The stand-in control (stubs/control/start.sh, run by .ci/run) at 127.0.0.1: its control account,
/// and its SSH host key's approval in the PKI cache the programs share.
/// </summary>
internal static class StandInControl
{
    public const string IP = "127.0.0.1";
    public const string User = "obtanix";
    public const string Password = "control";

    /// <summary>The password as the GUI's Encrypt-password window gives it for the command line.</summary>
    public static string Encrypted(string password) => CommandLineCredentialEncryption.Encrypt(password);

    private static string CacheFile => Path.Combine(Platform.ObtanixProgramDataDirectory, "PkiCache", "ApprovedFingerprints.xml");

    /// <summary>Drops the cached approval of the control's host key, under the cache's own lock.</summary>
    public static void ForgetFingerprint()
    {
        using var mutex = new Mutex(false, "PkiCache.Core.ApprovedFingerprints");
        mutex.WaitOne();
        try
        {
            if (!File.Exists(CacheFile)) return;
            var doc = XDocument.Load(CacheFile);
            doc.Root!.Elements("Host").Where(h => (string?)h.Attribute("ip") == IP).Remove();
            doc.Save(CacheFile);
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }

    /// <summary>Approves and caches the host key as a user does in the interactive connection.</summary>
    public static string ApproveFingerprint()
    {
        var fingerprint = Connection.CheckFingerprint(IP, "WinPanelCmd.Tests", out var message, out var process);
        Assert.NotNull(fingerprint);
        if (message != null) process(true, true);
        return fingerprint!;
    }
}

/// <summary>
/// Runs the built WinPanel_cmd through its own Program.Main, one process a run: Main holds a named
/// mutex for the life of the process, so every run starts fresh as a user's would.
/// </summary>
internal static class WinPanelCmd
{
    private static readonly object _oneAtATime = new();

    public static string Run(string workDir, params string[] args)
    {
        lock (_oneAtATime)
        {
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WinPanel_cmd.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            Assert.True(p.WaitForExit(120000), "WinPanel_cmd did not finish");
            return stdout.Result + stderr.Result;
        }
    }
}
