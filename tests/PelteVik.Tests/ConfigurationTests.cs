using FileCollector;

namespace PelteVik.Tests;

public class ConfigurationTests
{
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
