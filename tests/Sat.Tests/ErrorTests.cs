using System.IO.Compression;
using Avalonia.Headless.XUnit;
using SAT.Views;

namespace Sat.Tests;

/// <summary>The error paths the jobs check: what the user is told, and what is left imported.</summary>
public class ErrorTests
{
    private static readonly Files f = new();
    private static readonly string NotImported = "Import Failed." + Environment.NewLine + "The following certificates were not imported:";

    [AvaloniaFact]
    public void InvalidCertificate_IsListed_AndTheOthersImported()
    {
        var sat = Sat.Start();
        sat.Click("ImportDeviceCertBtn", f.Bad, f.Dev1);

        var dlg = sat.Dialog<ErrorDialog>();
        Assert.Equal(NotImported, Sat.Text(dlg, "ErrHeader"));
        Assert.Equal(f.Bad + ": Unable to read certificate." + Environment.NewLine, Sat.Text(dlg, "ErrMsg"));
        Assert.Single(sat.Devices);
        Sat.Click(dlg, "OkButton");
    }

    [AvaloniaFact]
    public void DuplicateCertificate_UnderAnotherPath_IsRefused()
    {
        var copy = Path.Combine(Directory.CreateTempSubdirectory("sat-copy-").FullName, "copy.crt");
        File.Copy(f.Dev1, copy);
        var sat = Sat.Start();
        sat.Click("ImportDeviceCertBtn", f.Dev1);
        sat.Click("ImportDeviceCertBtn", copy);

        var dlg = sat.Dialog<ErrorDialog>();
        Assert.Equal(copy + ": Already imported" + Environment.NewLine, Sat.Text(dlg, "ErrMsg"));
        Assert.Single(sat.Devices);
        Sat.Click(dlg, "OkButton");
    }

    [AvaloniaFact]
    public void ControlGroupThatIsNoZip_IsReportedAsCorrupt()
    {
        var cg = Path.Combine(f.Dir, "corrupt.cg");
        File.WriteAllText(cg, "not a zip");
        var sat = Sat.Start();
        sat.Click("Import Control Group...", cg);

        var dlg = sat.Dialog<ErrorDialog>();
        Assert.Equal("Unable to read file: '" + cg + "'. The file may be corrupt." + Environment.NewLine, Sat.Text(dlg, "ErrHeader"));
        Assert.Empty(sat.Devices);
        Sat.Click(dlg, "OkButton");
    }

    [AvaloniaFact]
    public void ControlGroupWithoutTrustedFolder_IsReported()
    {
        var src = Directory.CreateTempSubdirectory("sat-cg-");
        File.Copy(f.Dev1, Path.Combine(src.CreateSubdirectory("DeviceCertificates").FullName, "dev.crt"));
        var cg = Path.Combine(f.Dir, "notrusted.cg");
        File.Delete(cg);
        ZipFile.CreateFromDirectory(src.FullName, cg);
        var sat = Sat.Start();
        sat.Click("Import Control Group...", cg);

        var dlg = sat.Dialog<ErrorDialog>();
        Assert.Contains("TrustedCertificates", Sat.Text(dlg, "ErrHeader"));
        Assert.Empty(sat.Devices);
        Sat.Click(dlg, "OkButton");
    }

    [AvaloniaFact]
    public void ControlGroupWithUnreadableOrDuplicateCertificate_IsReported_AndTheWindowStaysOpen()
    {
        var sat = Sat.Start();
        foreach (var (name, second, expected) in new[] { ("unreadable", f.Bad, "Unable to read certificate."), ("duplicate", f.Dev1, ".crt: Already imported") })
        {
            var src = Directory.CreateTempSubdirectory("sat-cg-");
            src.CreateSubdirectory("TrustedCertificates");
            File.Copy(f.Dev1, Path.Combine(src.CreateSubdirectory("DeviceCertificates").FullName, "dev.crt"));
            File.Copy(second, Path.Combine(src.FullName, "DeviceCertificates", "second.crt"));
            var cg = Path.Combine(f.Dir, name + ".cg");
            ZipFile.CreateFromDirectory(src.FullName, cg);
            sat.Click("Import Control Group...", cg);

            var dlg = sat.Dialog<ErrorDialog>();
            Assert.Equal("Import Failed." + Environment.NewLine + "Invalid Control Group file: " + cg, Sat.Text(dlg, "ErrHeader"));
            Assert.EndsWith(expected + Environment.NewLine, Sat.Text(dlg, "ErrMsg"));
            Assert.Empty(sat.Devices);
            Sat.Click(dlg, "OkButton");
        }
        Assert.True(sat.Window.IsVisible);
    }

    [AvaloniaFact]
    public void Lock_WithCertificateFileGone_NamesTheCertificate()
    {
        var gone = Path.Combine(Directory.CreateTempSubdirectory("sat-gone-").FullName, "gone.crt");
        File.Copy(f.Dev2, gone);
        var sat = Sat.Start().Load(f, gone);
        File.Delete(gone);
        sat.Click("SA_button");

        var dlg = sat.Dialog<GeneralErrorDialog>();
        Assert.Equal("File not found: " + gone, Sat.Text(dlg, "ErrMsg"));
        Sat.Click(dlg, "OkButton");
    }

    [AvaloniaFact]
    public void Lock_WithoutTrustedCertificates_AsksFirst_ThenWarns()
    {
        var sat = Sat.Start();
        sat.Click("ImportDeviceCertBtn", f.Dev1);
        sat.Click("Browse...", f.App);
        sat.Click("SA_button");

        Sat.Click(sat.Dialog<GeneralWarningDialog>(), "OkButton");

        var dlg = sat.Dialog<GeneralWarningDialogOkOnly>();
        Assert.EndsWith("WARN: No trusted certificates specified. Recipients certificates verification disabled.", Sat.Text(dlg, "WarningMsg"));
        Sat.Click(dlg, "OkButton");
    }

    [AvaloniaFact]
    public void ViewAuthorizedControls_OfMalformedHeader_IsReported()
    {
        var prog = Path.Combine(f.Dir, "malformed_LOCKED.prog");
        File.WriteAllLines(prog, new[] { "\"RECIPIENTS\": [", "\"SUBJECT\": \"CN=NoSerialHere\"", "END_READABLE_SECTION" });
        var sat = Sat.Start();
        sat.Click("View Authorized Controls...", prog);

        var dlg = sat.Dialog<GeneralErrorDialog>();
        Assert.Equal("Unable to extract serial numbers due to unexpected format", Sat.Text(dlg, "ErrMsg"));
        Sat.Click(dlg, "OkButton");
    }
}
