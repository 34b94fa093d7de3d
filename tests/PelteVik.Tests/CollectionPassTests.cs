using System.Reflection;
using FileCollector;
using PkiCache.Core;
using SecureShell;

namespace PelteVik.Tests;

/// <summary>
/// One collection pass against the stand-in control (stubs/control/start.sh, SSH on 127.0.0.1:22).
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

    [Fact]
    public void CollectionPassBringsDatalogsApplicationFilesAndSystemLogs()
    {
        string account = StartScriptValue("CONTROL_ACCOUNT");
        string password = StartScriptValue("CONTROL_PASSWORD");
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
        // The password as BelroVia's file collection window encrypts it into the configuration.
        string encryptedPassword = (string)typeof(BelroVia.Views.ConfigureFileCollection)
            .GetMethod("EncryptPassword", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [password])!;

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

        // The host key is approved first, as a user does in BelroVia before the service may collect.
        Fingerprint.CheckFingerprint("127.0.0.1", out string fingerprint, out string error, out PkiService? pki);
        Assert.True(pki != null, error);
        pki.ProcessFingerprint(fingerprint, "127.0.0.1", true, true, new PkiParentProcessDetails("PelteVik.Tests"));

        ServiceFiles.Prepare(ServiceFiles.ConfigurationWithControls(
            $"    <Control Name=\"{ControlName}\" IP=\"127.0.0.1\" Protocol=\"SFTP\" AccountName=\"{account}\" AccountPasswordEncrypted=\"{encryptedPassword}\" " +
            "CollectDatalogFiles=\"true\" CollectApplicationFiles=\"true\" CollectSystemLogFiles=\"true\" CollectSettingsFiles=\"false\" " +
            $"ApplicationFolder=\"{applications}\" ApplicationDataFolder=\"{applications}\" NvDatalogFolder=\"{nvLog}\" RamDatalogFolder=\"{ramLog}\" SystemLogsFolder=\"{systemLogs}\" />\n"));
        Assert.True(new FileCollectorService().LoadConfiguration());

        try
        {
            FileCollectorService.PerformCollection();
        }
        finally
        {
            Configuration.Couriers.ForEach(c => c.Stop());
        }

        Assert.Contains(Directory.GetFiles(datalogs), f => f.StartsWith(Path.Combine(datalogs, ControlName + " ")) && f.EndsWith(" ram1.log"));
        Assert.Contains(Directory.GetFiles(datalogs), f => f.EndsWith(" nv1.log"));
        Assert.Equal("application", File.ReadAllText(Path.Combine(applicationBackup, "press.prog")));
        Assert.Equal("system log", File.ReadAllText(Path.Combine(systemLogfiles, "messages.log")));
        Assert.Contains("Copied \"press.prog\" from 127.0.0.1", File.ReadAllText(Path.Combine(datalogs, "LogCollectionHistory.txt")));
    }
}
