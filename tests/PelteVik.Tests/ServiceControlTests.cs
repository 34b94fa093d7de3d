using SecureShell;

namespace PelteVik.Tests;

public class ServiceControlTests
{
    private static bool WaitFor(Func<bool> condition, int seconds = 30)
    {
        DateTime deadline = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < deadline)
        {
            Thread.Sleep(200);
        }
        return condition();
    }

    private static string ServiceLogText() => File.Exists(ServiceFiles.ServiceLog) ? File.ReadAllText(ServiceFiles.ServiceLog) : "";

    /// <summary>
    /// BelroVia's start and stop of the file collector, through stubs/systemctl first on PATH,
    /// with this build of the service as the unit's program.
    /// </summary>
    [Fact]
    public void FileCollectorStartsAndStopsThroughSystemctl()
    {
        ServiceFiles.Prepare(ServiceFiles.ConfigurationWithControls(""));
        string? path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(ServiceFiles.RepositoryRoot, "stubs") + ":" + path);
        Environment.SetEnvironmentVariable("PELTEVIK_EXEC", Path.Combine(AppContext.BaseDirectory, "PelteVik"));
        string message = "";
        try
        {
            Assert.True(FileCollectionService.StartFileCollectionService(ref message), message);
            Assert.True(FileCollectionService.IsRunning());
            Assert.True(WaitFor(() => ServiceLogText().Contains("started running")), ServiceLogText());

            Assert.True(FileCollectionService.StopFileCollectionService(ref message), message);
            Assert.False(FileCollectionService.IsRunning());
            Assert.Contains("stop requested", ServiceLogText());
        }
        finally
        {
            FileCollectionService.StopFileCollectionService(ref message);
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("PELTEVIK_EXEC", null);
        }
    }
}
