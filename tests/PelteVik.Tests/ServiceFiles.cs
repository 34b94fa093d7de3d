using System.Xml;
using FileCollector;
using SecureShell;

// The service keeps static state (couriers, defaults) and fixed paths, so its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelteVik.Tests;

/// <summary>
/// The service's files where it looks for them: its schema in the installation folder, its
/// configuration and log under the Obtanix program data folder.
/// </summary>
internal static class ServiceFiles
{
    public static string RepositoryRoot
    {
        get
        {
            string? dir = AppContext.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "FrontEnd.sln")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir ?? throw new DirectoryNotFoundException("FrontEnd.sln not found above " + AppContext.BaseDirectory);
        }
    }

    public static string ServiceLog => FileCollectionService.LogfilePath;

    /// <summary>
    /// Installs the schema, writes the configuration, empties the log and forgets earlier couriers.
    /// </summary>
    public static void Prepare(string configurationXml)
    {
        string schema = Path.Combine(AppContext.BaseDirectory, "PelteVikConfiguration.xsd");
        string installedSchema = Path.Combine(Utility.InstallationFolder(), "PelteVikConfiguration.xsd");
        // The service keeps a schema it has read open, so an unchanged copy is left alone.
        if (!File.Exists(installedSchema) || !File.ReadAllBytes(installedSchema).SequenceEqual(File.ReadAllBytes(schema)))
        {
            Directory.CreateDirectory(Utility.InstallationFolder());
            File.Copy(schema, installedSchema, true);
        }
        Directory.CreateDirectory(FileCollectionService.ConfigurationFolder);
        File.WriteAllText(FileCollectionService.ConfigurationFilepath, configurationXml);
        File.Delete(ServiceLog);
        Configuration.Couriers.ForEach(c => c.Stop());
        Configuration.Couriers.Clear();
    }

    public static string ConfigurationWithControls(string controls) =>
        "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>\n" +
        "<FileCollectionConfiguration>\n" +
        "  <DatalogPurgeOptions PurgeFilePattern=\"*.log\" MinGBFreeForAutoPurging=\"1\" PurgeFileMinDays=\"30\" PurgeMaxBatchSize=\"5\" />\n" +
        "  <SettingsCollectionTime>02:30:00</SettingsCollectionTime>\n" +
        "  <Controls>\n" + controls + "  </Controls>\n" +
        "</FileCollectionConfiguration>\n";

    public static Courier CourierFor(string attributes)
    {
        XmlDocument document = new();
        document.LoadXml($"<Control {attributes} />");
        return new Courier(document.DocumentElement!);
    }
}
