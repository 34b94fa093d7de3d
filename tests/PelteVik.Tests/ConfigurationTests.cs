using FileCollector;

namespace PelteVik.Tests;

public class ConfigurationTests
{
    // The form BelroVia's ConfigureFileCollection saves: purge options, settings time and one
    // Control element per row, each with every flag and number, and the PKI warning flag.
    private const string WindowRows =
        "    <Control Name=\"Press1\" IP=\"127.0.0.1\" Protocol=\"SFTP\" BackupIP=\"127.0.0.2\" GroupName=\"Line1\" AccountName=\"collector\" " +
        "CollectDatalogFiles=\"true\" CollectApplicationFiles=\"true\" CollectSystemLogFiles=\"false\" CollectSettingsFiles=\"false\" " +
        "UpdateIntervalSeconds=\"30\" MinSystemInfoCreationMinutes=\"15\" DatalogDeleteFiles=\"false\" DatalogGroupInDestPath=\"true\" " +
        "DatalogDateInDestPath=\"false\" ControlTimeIsUTC=\"false\" LogFilenamesNotLocalized=\"false\" NotifyControlUponCollection=\"false\" " +
        "ApplicationFolder=\"/srv/apps\" IsDefaultConfiguration=\"true\" UncachedPkiFingerprintWarning=\"true\" />\n" +
        "    <Control Name=\"Press2\" IP=\"127.0.0.1\" Protocol=\"FTP\" " +
        "CollectDatalogFiles=\"false\" CollectApplicationFiles=\"false\" CollectSystemLogFiles=\"true\" CollectSettingsFiles=\"false\" " +
        "UpdateIntervalSeconds=\"5\" MinSystemInfoCreationMinutes=\"15\" DatalogDeleteFiles=\"false\" DatalogGroupInDestPath=\"false\" " +
        "DatalogDateInDestPath=\"false\" ControlTimeIsUTC=\"false\" LogFilenamesNotLocalized=\"false\" NotifyControlUponCollection=\"false\" />\n";

    [Fact]
    public void ServiceLoadsTheConfigurationTheWindowSaves()
    {
        ServiceFiles.Prepare(ServiceFiles.ConfigurationWithControls(WindowRows)
            .Replace("PurgeMaxBatchSize=\"5\"", "PurgeMaxBatchSize=\"3\""));

        Assert.True(new FileCollectorService().LoadConfiguration());

        Assert.Equal(["Press1", "Press2"], Configuration.Couriers.Select(c => c.ControlName));
        Courier press1 = Configuration.Couriers[0];
        Assert.Equal("127.0.0.2", press1.BackupIP);
        Assert.Equal("Line1", press1.GroupName);
        Assert.Equal(30, press1.UpdateIntervalSeconds);
        Assert.Equal("/srv/apps", press1.ApplicationFolder);
        Assert.True(press1.CollectApplicationFiles);
        // Press2 names no folders, so it takes the defaults.
        Assert.Equal(DefaultConfiguration.NvDatalogFolder, Configuration.Couriers[1].NvDatalogFolder);
        Assert.Equal(TimeSpan.FromMinutes(150), DefaultConfiguration.SettingsCollectionTime);
        Assert.Equal(3, DefaultConfiguration.PurgeMaxBatchSize);
    }

    [Fact]
    public void SchemaErrorStopsTheLoad()
    {
        ServiceFiles.Prepare(ServiceFiles.ConfigurationWithControls(
            "    <Control Name=\"Press1\" IP=\"127.0.0.1\" UpdateIntervalSeconds=\"often\" />\n"));

        Assert.False(new FileCollectorService().LoadConfiguration());

        Assert.Empty(Configuration.Couriers);
        Assert.Contains("schema Error", File.ReadAllText(ServiceFiles.ServiceLog));
    }
}
