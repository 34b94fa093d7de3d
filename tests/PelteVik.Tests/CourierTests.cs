using FileCollector;

namespace PelteVik.Tests;

/// <summary>
/// The rules each collection pass rests on. 127.0.0.2 is a loopback address where nothing
/// listens, so a connection to it fails at once.
/// </summary>
public class CourierTests
{
    [Fact]
    public void NextPassWaitsForTheInterval()
    {
        ServiceFiles.Prepare(ServiceFiles.ConfigurationWithControls(""));
        Courier courier = ServiceFiles.CourierFor("Name=\"Idle\" IP=\"127.0.0.2\" Protocol=\"SFTP\" UpdateIntervalSeconds=\"60\"");
        Assert.True(courier.ReadyToCollect);

        courier.Collect();

        Assert.False(courier.ReadyToCollect);
    }

    [Fact]
    public void FailedConnectionSwitchesToTheBackupIp()
    {
        ServiceFiles.Prepare(ServiceFiles.ConfigurationWithControls(""));
        Courier courier = ServiceFiles.CourierFor("Name=\"Twin\" IP=\"127.0.0.2\" BackupIP=\"127.0.0.1\" Protocol=\"SFTP\"");

        courier.Collect();

        Assert.Equal("127.0.0.1", courier.IP);
        Assert.Equal("127.0.0.2", courier.BackupIP);
        Assert.Contains("Switching IP from \"127.0.0.2\" (primary) to \"127.0.0.1\" (backup)", File.ReadAllText(ServiceFiles.ServiceLog));
    }

    /// <summary>
    /// A purge of a datalog folder that does not exist yet is logged, and the service runs on.
    /// The folder is scanned on the dictionary timer (5 s, then every 30 s).
    /// </summary>
    [Fact]
    public void AMissingDatalogFolderIsLoggedAndTheServiceRunsOn()
    {
        string missing = Path.Combine(Path.GetTempPath(), "NoDatalogs_" + Guid.NewGuid().ToString("N"));
        string message = "";
        SecureShell.Utility.PurgeOldestDatalogFile(missing, "*.log", 30, ref message);
        string expected = $"Failed scanning datalog folder \"{missing}\"";
        DateTime deadline = DateTime.Now.AddSeconds(40);
        while (DateTime.Now < deadline && !File.ReadAllText(SecureShell.Utility.ApplicationLogPath).Contains(expected))
            Thread.Sleep(500);
        Assert.Contains(expected, File.ReadAllText(SecureShell.Utility.ApplicationLogPath));
    }

    [Fact]
    public void OldDatalogsArePurgedOnlyWhenDiskSpaceIsShort()
    {
        ServiceFiles.Prepare(ServiceFiles.ConfigurationWithControls(""));
        Configuration.Couriers.Add(ServiceFiles.CourierFor("Name=\"Purge\" IP=\"127.0.0.2\" CollectDatalogFiles=\"true\""));
        string folder = Path.Combine(FileCollectorService.PROGRAMDATA_FILECOLLECTOR, "Datalogs", "Purge");
        string old = Path.Combine(folder, "Purge 2026-1-2 3.4.5 (UTC+0) line1.log");
        string recent = Path.Combine(folder, "Purge 2026-1-2 3.4.6 (UTC+0) line2.log");
        File.WriteAllText(old, "old");
        File.WriteAllText(recent, "recent");
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-40));
        DefaultConfiguration.PurgeFilePattern = "*.log";
        DefaultConfiguration.PurgeFileMinDays = 30;
        try
        {
            // This machine has more than 1 GB free: nothing to purge.
            DefaultConfiguration.MinGBFreeForAutoPurging = 1;
            Assert.False(Configuration.ManageDatalogDiskspace());

            // No disk has this much free: purge, oldest first, only files older than the minimum age.
            DefaultConfiguration.MinGBFreeForAutoPurging = int.MaxValue;
            DateTime deadline = DateTime.Now.AddSeconds(60);
            while (File.Exists(old) && DateTime.Now < deadline)
            {
                Assert.True(Configuration.ManageDatalogDiskspace());
                Thread.Sleep(1000);
            }
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }
        finally
        {
            DefaultConfiguration.MinGBFreeForAutoPurging = 1;
            File.Delete(recent);
        }
    }
}
