using System.Reflection;
using FileCollector;
using PkiCache.Core;
using SecureShell;

namespace PelteVik.Tests;

/// <summary>
/// Collection passes against the stand-in control (stubs/control/start.sh: SSH on 127.0.0.1:22,
/// the WinPanel service on 127.0.0.1:666).
/// </summary>
public class CollectionPassTests
{
    private const string ControlName = "CollectCtl";

    private static string StartScriptValue(string name) =>
        File.ReadLines(Path.Combine(ServiceFiles.RepositoryRoot, "stubs", "control", "start.sh"))
            .First(line => line.StartsWith(name + "=")).Substring(name.Length + 1);

    private static string WriteControlFile(string folder, string name, string text)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, name), text);
        return folder;
    }

    private static string Account => StartScriptValue("CONTROL_ACCOUNT");

    /// <summary>The control account's password as BelroVia's file collection window encrypts it into the configuration.</summary>
    private static string EncryptedPassword => (string)typeof(BelroVia.Views.ConfigureFileCollection)
        .GetMethod("EncryptPassword", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [StartScriptValue("CONTROL_PASSWORD")])!;

    /// <summary>The control's host key approved, as a user does in BelroVia before the service may collect.</summary>
    private static void ApproveHostKey()
    {
        Fingerprint.CheckFingerprint("127.0.0.1", out string fingerprint, out string error, out PkiService? pki);
        Assert.True(pki != null, error);
        pki.ProcessFingerprint(fingerprint, "127.0.0.1", true, true, new PkiParentProcessDetails("PelteVik.Tests"));
    }

    private static void RunOnePass(string control, string awaitedFile = "")
    {
        ServiceFiles.Prepare(ServiceFiles.ConfigurationWithControls(control));
        Assert.True(new FileCollectorService().LoadConfiguration());
        try
        {
            FileCollectorService.PerformCollection();
            // A file the pass sends to the control goes in the background, before the courier disconnects.
            SpinWait.SpinUntil(() => awaitedFile == "" || File.Exists(awaitedFile), TimeSpan.FromSeconds(20));
        }
        finally
        {
            Configuration.Couriers.ForEach(c => c.Stop());
        }
    }

    [Fact]
    public void CollectionPassBringsDatalogsApplicationFilesAndSystemLogs()
    {
        string account = Account;
        // The control's folders, in the control account's home.
        string controlRoot = Path.Combine("/home", account, "PelteVikTest");
        if (Directory.Exists(controlRoot))
        {
            Directory.Delete(controlRoot, true);
        }
        string applications = WriteControlFile(Path.Combine(controlRoot, "Applications"), "press.prog", "application");
        string ramLog = WriteControlFile(Path.Combine(applications, "RamLog"), "ram1.log", "ram datalog");
        string nvLog = WriteControlFile(Path.Combine(controlRoot, "Datalogs"), "nv1.log", "nv datalog");
        string systemLogs = WriteControlFile(Path.Combine(controlRoot, "Logs"), "messages.log", "system log");
        // The control account writes the collection history back into the NV datalog folder.
        File.SetUnixFileMode(nvLog, File.GetUnixFileMode(nvLog) | UnixFileMode.OtherWrite);

        string collected = FileCollectorService.PROGRAMDATA_FILECOLLECTOR;
        string datalogs = Path.Combine(collected, "Datalogs", ControlName);
        string applicationBackup = Path.Combine(collected, "ApplicationBackup", ControlName);
        string systemLogfiles = Path.Combine(collected, "SystemLogfiles", ControlName);
        foreach (string folder in new[] { datalogs, applicationBackup, systemLogfiles })
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        ApproveHostKey();
        string history = Path.Combine(datalogs, "LogCollectionHistory.txt");
        try
        {
            RunOnePass(
                $"    <Control Name=\"{ControlName}\" IP=\"127.0.0.1\" Protocol=\"SFTP\" AccountName=\"{account}\" AccountPasswordEncrypted=\"{EncryptedPassword}\" " +
                "CollectDatalogFiles=\"true\" CollectApplicationFiles=\"true\" CollectSystemLogFiles=\"true\" CollectSettingsFiles=\"false\" NotifyControlUponCollection=\"true\" " +
                $"ApplicationFolder=\"{applications}\" ApplicationDataFolder=\"{applications}\" NvDatalogFolder=\"{nvLog}\" RamDatalogFolder=\"{ramLog}\" SystemLogsFolder=\"{systemLogs}\" />\n",
                Path.Combine(nvLog, "LogCollectionHistory.txt"));

            Assert.Contains(Directory.GetFiles(datalogs), f => f.StartsWith(Path.Combine(datalogs, ControlName + " ")) && f.EndsWith(" ram1.log"));
            Assert.Contains(Directory.GetFiles(datalogs), f => f.EndsWith(" nv1.log"));
            Assert.Equal("application", File.ReadAllText(Path.Combine(applicationBackup, "press.prog")));
            Assert.Equal("system log", File.ReadAllText(Path.Combine(systemLogfiles, "messages.log")));
            Assert.Contains("Copied \"press.prog\" from 127.0.0.1", File.ReadAllText(history));
            // The control is notified: the collection history lands in its NV datalog folder.
            Assert.True(File.Exists(Path.Combine(nvLog, "LogCollectionHistory.txt")));
            Assert.Contains($"Transferred \"{history}\" to {ControlName} {nvLog}", File.ReadAllText(ServiceFiles.ServiceLog));
        }
        finally
        {
            Directory.Delete(controlRoot, true);
        }
    }

    /// <summary>
    /// The settings step: the service runs WinPanel_cmd from its installation folder, which
    /// retrieves the tunables from the control's WinPanel service, and logs its result.
    /// </summary>
    [Fact]
    public void SettingsAreCollectedThroughWinPanelCmd()
    {
        string built = typeof(CollectionPassTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "WinPanelCmdFolder").Value!;
        string installed = Path.Combine(SecureShell.Utility.InstallationFolder(), "WinPanel");
        foreach (string file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(installed, Path.GetRelativePath(built, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
        ApproveHostKey();
        string history = Path.Combine(FileCollectorService.PROGRAMDATA_FILECOLLECTOR, "Datalogs", "SettingsCtl", "LogCollectionHistory.txt");
        if (File.Exists(history))
        {
            File.Delete(history);
        }

        RunOnePass(
            $"    <Control Name=\"SettingsCtl\" IP=\"127.0.0.1\" Protocol=\"SFTP\" AccountName=\"{Account}\" AccountPasswordEncrypted=\"{EncryptedPassword}\" " +
            "CollectDatalogFiles=\"false\" CollectApplicationFiles=\"false\" CollectSystemLogFiles=\"false\" CollectSettingsFiles=\"true\" />\n");

        Assert.Contains("Success: All tunables retrieved from control 127.0.0.1", File.ReadAllText(history));
    }
}
