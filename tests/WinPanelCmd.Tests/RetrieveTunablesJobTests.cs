using WinPanel;

namespace WinPanelCmd.Tests;

/// <summary>
/// The job as a user runs it against the stand-in control: refused while the control's host key is
/// not approved, then, once approved and cached, every tunable written to the .tc with the control's
/// values.
/// </summary>
public class RetrieveTunablesJobTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("winpanel_cmd").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // The stand-in control's tunable-list parameters (stubs/control/winpanel_service.py) as the .tc shows them:
    // type and current value (arrays: their size; elements checked below).
    private static readonly Dictionary<string, (TunableType Type, string Current)> ControlValues = new()
    {
        ["Managers.Analog.Inlet"] = (TunableType.ByteArray, "[20,21,22,23,24,25,26,27,28,29,30,31,32,33]"),
        ["Managers.Logic.Main"] = (TunableType.ByteArray, "[1,2,3,4,5,6,7,8,9,10,11,12,13,14]"),
        ["Tables.Boiler.Curve"] = (TunableType.AnalogArray, "[0,10,20,30,40,50,60,70,80,90]"),
        ["Tuning.Boiler.Enable"] = (TunableType.Boolean, "TRUE"),
        ["Tuning.Boiler.Flags"] = (TunableType.Integer, "165"),
        ["Tuning.Boiler.Mode"] = (TunableType.Boolean, "FALSE"),
        ["Tuning.Curve.Points"] = (TunableType.AnalogArray, "[0,0.5,1,2,4,8,16,32]"),
        ["Tuning.Curve.Samples"] = (TunableType.AnalogArray, "[" + string.Join(",", Enumerable.Range(0, 1100).Select(i => (i % 97 / 4.0).ToString(System.Globalization.CultureInfo.InvariantCulture))) + "]"),
        ["Tuning.Pump.Count"] = (TunableType.Integer, "-1234"),
        ["Tuning.Pump.Hours"] = (TunableType.Integer, "3000000"),
        ["Tuning.Pump.Level"] = (TunableType.Integer, "200"),
        ["Tuning.Pump.Offset"] = (TunableType.Integer, "-12"),
        ["Tuning.Pump.Speed"] = (TunableType.Integer, "54321"),
        ["Tuning.Pump.Total"] = (TunableType.Integer, "-123456"),
        ["Tuning.Secure.Limit"] = (TunableType.Analog, "42.5"),
        ["Tuning.Text.Label"] = (TunableType.String, "Boiler 1"),
        ["Tuning.Text.Site"] = (TunableType.String, "Zürich"),
        ["Tuning.Valve.Bias"] = (TunableType.Analog, "-1.5"),
        ["Tuning.Valve.Calibrated"] = (TunableType.Timer, "1:02:03"),
        ["Tuning.Valve.Delay"] = (TunableType.Timer, "0:25:00"),
        ["Tuning.Valve.Gain"] = (TunableType.Analog, "1.25"),
        ["Tuning.Valve.Ratio"] = (TunableType.Analog, "12.625"),
    };

    [Fact]
    public void RetrievesEveryTunableOnceTheFingerprintIsApprovedAndCached()
    {
        var output = Path.Combine(_dir, "tunables.tc");
        var password = StandInControl.Encrypted(StandInControl.Password);

        StandInControl.ForgetFingerprint();
        var refused = WinPanelCmd.Run(_dir, "-rt", "-ip", StandInControl.IP, "-u", StandInControl.User, "-p", password, "-o", output);
        Assert.True(refused.Contains("Failure: Control 127.0.0.1 has unrecognized fingerprint; aborting tunable retrieval"), refused);
        Assert.False(File.Exists(output));

        // Unknown first: CheckFingerprint hands back the approval question; accepted with caching, the
        // next program run (another process) finds it approved.
        var fingerprint = Connection.CheckFingerprint(StandInControl.IP, "WinPanelCmd.Tests", out var message, out var process);
        Assert.Contains(fingerprint!, message);
        process(true, true);

        var run = WinPanelCmd.Run(_dir, "-rt", "-ip", StandInControl.IP, "-u", StandInControl.User, "-p", password, "-o", output);
        Assert.True(run.Contains("All 22 tunables were retrieved from control 'CTRL-01' at IP 127.0.0.1"), run);
        Assert.EndsWith("Success: All tunables retrieved from control 127.0.0.1", run.TrimEnd());

        var list = TC2_0_File.Parse(output, _ => { });
        Assert.Equal("WPDEMO", list.ApplicationName);
        Assert.Equal("2024-05-17", list.GAPDate);
        var rows = list.Cast<Tunable>().ToDictionary(t => $"{t.Category}.{t.BlockName}.{t.FieldName}");
        Assert.Equal(ControlValues.Keys.Order(), rows.Keys.Order());
        foreach (var (name, (type, current)) in ControlValues)
        {
            var row = rows[name];
            Assert.Empty(row.Errors);
            Assert.Equal(type, row.Type);
            Assert.Equal(current, row.CurrentValue);
        }
    }
}
