using WinPanel;

namespace WinPanelCmd.Tests;

/// <summary>The .tc writer and reader (TC2_0_File) on a list holding a tunable of each value type.</summary>
public class TunableFileTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("winpanel_tc").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static Tunable Row(string field, TunableType type, string current, string? initial, string? low = null, string? high = null, string? size = null) =>
        Tunable.Create(null, null, TunableMode.None, null!, "Tuning", "Block", field, type, null, current, initial, size, size, low, high);

    [Fact]
    public void WritesAndReadsBackATunableOfEachType()
    {
        var list = TunableList.CreateNew("list", "WPDEMO", "2024-05-17");
        var rows = new[]
        {
            Row("Gain", TunableType.Analog, "1.25", "1.00", "0.00", "10.00"),
            Row("Count", TunableType.Integer, "-1234", "0", "-30000", "30000"),
            Row("Enable", TunableType.Boolean, "TRUE", "FALSE"),
            Row("Delay", TunableType.Timer, "0:25:00", "0:16:40", "0:00:00", "16:40:00"),
            Row("Label", TunableType.String, "Boiler 1", "Boiler"),
            Row("Manager", TunableType.ByteArray, "[1,2,3,4,5,6,7,8,9,10,11,12,13,14]", null),
            Row("Curve", TunableType.AnalogArray, "[" + string.Join(",", Enumerable.Range(0, 60)) + "]", "[" + string.Join(",", Enumerable.Repeat(1, 60)) + "]", size: "60"),
            Row("Broken", TunableType.Analog, TC2_0_File.EscapeError("<Access Denied>")!, null),
        };
        foreach (var row in rows) list.Add(row);

        var file = Path.Combine(_dir, "list.tc");
        TC2_0_File.Write(file, list);
        var lines = File.ReadAllLines(file);
        Assert.Equal("Control Assistant Tunable Configuration File Version 2.0", lines[0]);
        Assert.Contains("D\tTuning\tBlock\tCurve\t[a]\t60\t60\t(null)\t(null)", lines);
        Assert.Equal(2, lines.Count(l => l.StartsWith("[c]\t")));   // 50 elements a line
        Assert.Equal(2, lines.Count(l => l.StartsWith("[i]\t")));

        var read = TC2_0_File.Parse(file, _ => { });
        Assert.Equal("WPDEMO", read.ApplicationName);
        Assert.Equal("2024-05-17", read.GAPDate);
        var back = read.Cast<Tunable>().ToList();
        Assert.Equal(rows.Length, back.Count);
        for (int i = 0; i < rows.Length; i++)
        {
            Assert.Equal(rows[i].FieldName, back[i].FieldName);
            Assert.Equal(rows[i].Type, back[i].Type);
            Assert.Equal(rows[i].CurrentValue, back[i].CurrentValue);
            Assert.Equal(rows[i].InitialValue, back[i].InitialValue);
            Assert.Equal(rows[i].LowValue, back[i].LowValue);
            Assert.Equal(rows[i].HighValue, back[i].HighValue);
        }
        Assert.All(back.Take(rows.Length - 1), t => Assert.Empty(t.Errors));
        Assert.True(TC2_0_File.HasErrorEsc(back[^1].CurrentValue));
    }
}
