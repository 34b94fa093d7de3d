namespace SatCmd.Tests;

public class UsageTests
{
    [Fact]
    public void IncompleteArgumentsShowUsage()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "app.prog"), "plain");

        var output = SatCmd.Run(dir, "-input", "app.prog", "-output", "app_LOCKED.prog");

        Assert.StartsWith("One of the arguments is missing", output);
        Assert.Contains("Usage:", output);
        Assert.Contains("sat_cmd -input app.prog -output app_LOCKED.prog -cg controlGroup1.cg", output);
    }

    [Fact]
    public void MissingFileIsReported()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;

        var output = SatCmd.Run(dir, "-device", "absent.crt", "-input", "app.prog", "-output", "out.prog");

        Assert.StartsWith("File not found: " + Path.Combine(dir, "absent.crt"), output);
        Assert.Contains("Usage:", output);
    }
}
