using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Obtanix.Sat;
using SAT.Views;

namespace Sat.Tests;

/// <summary>One test a job of the main window, driven through its own buttons and menus.</summary>
public class JobTests
{
    private static readonly Files f = new();

    [AvaloniaFact]
    public void ImportDeviceCertificates_AddsAndSelectsEachRow()
    {
        var sat = Sat.Start();
        sat.Click("ImportDeviceCertBtn", f.Dev1, f.Dev2);

        Assert.Equal(new[] { "SN1001", "SN1002" }, sat.Devices.Cast<CertificateWrapper>().Select(c => c.ControlSerialNum));
        Assert.Equal(2, sat.Get<DataGrid>("DeviceCertList").SelectedItems.Count);
        Assert.True(sat.Get<Button>("DeleteDeviceCertBtn").IsEnabled);
    }

    [AvaloniaFact]
    public void ImportTrustedCertificate_AddsRow()
    {
        var sat = Sat.Start();
        sat.Click("Import Trusted Certificate...", f.Root);

        var root = Assert.Single(sat.Trusted.Cast<CertificateWrapper>());
        Assert.Equal("Test Root CA", root.SubjectCN);
        Assert.Equal(CertificateWrapper.CertType.Trusted, root.Type);
    }

    [AvaloniaFact]
    public void Browse_ChoosesApplication_AndEnablesLocking()
    {
        var sat = Sat.Start();
        sat.Click("ImportDeviceCertBtn", f.Dev1);
        Assert.False(sat.Get<Button>("SA_button").IsEnabled);

        sat.Click("Browse...", f.App);

        Assert.Equal(f.App, sat.AppText);
        Assert.Equal(f.App, App.SecuredApp.SelectedApp.FullName);
        Assert.True(sat.Get<Button>("SA_button").IsEnabled);
    }

    [AvaloniaFact]
    public void CreateSecuredApplication_WritesLockedProg()
    {
        var sat = Sat.Start().Load(f);
        sat.Click("SA_button");

        var locked = Path.Combine(f.Dir, "my_app_LOCKED.prog");
        var dlg = sat.Dialog<GeneralSuccessDialog>();
        Assert.Equal("Successfully locked PROG file written to " + locked, Sat.Text(dlg, "SuccessMsg"));
        Assert.True(new FileInfo(locked).Length > 0);
        Sat.Click(dlg, "OkButton");
    }

    [AvaloniaFact]
    public void SaveControlGroup_ZipsSelectedCertificates()
    {
        var sat = Sat.Start().Load(f);
        var cg = Path.Combine(f.Dir, "group.cg");
        sat.Click("Save Control Group...", cg);

        using var zip = ZipFile.OpenRead(cg);
        Assert.Equal(new[] { "DeviceCertificates/dev_SN1001.crt", "TrustedCertificates/root.crt" },
                     zip.Entries.Select(e => e.FullName).Order());
    }

    [AvaloniaFact]
    public void SaveControlGroup_KeepsDeviceCertificatesWithTheSameFileName()
    {
        var other = Path.Combine(Directory.CreateTempSubdirectory("sat-same-").FullName, "dev_SN1001.crt");
        File.Copy(f.Dev2, other);
        var sat = Sat.Start().Load(f, f.Dev1, other);
        var cg = Path.Combine(f.Dir, "same.cg");
        sat.Click("Save Control Group...", cg);

        using var zip = ZipFile.OpenRead(cg);
        Assert.Equal(2, zip.Entries.Count(e => e.FullName.StartsWith("DeviceCertificates/")));
    }

    [AvaloniaFact]
    public void ImportControlGroup_AddsItsCertificates()
    {
        var src = Directory.CreateDirectory(Path.Combine(f.Dir, "cg"));
        Directory.CreateDirectory(Path.Combine(src.FullName, "DeviceCertificates"));
        Directory.CreateDirectory(Path.Combine(src.FullName, "TrustedCertificates"));
        File.Copy(f.Dev2, Path.Combine(src.FullName, "DeviceCertificates", "dev_SN1002.crt"));
        File.Copy(f.Root, Path.Combine(src.FullName, "TrustedCertificates", "root.crt"));
        var cg = Path.Combine(f.Dir, "imported.cg");
        ZipFile.CreateFromDirectory(src.FullName, cg);

        var sat = Sat.Start();
        sat.Click("Import Control Group...", cg);

        Assert.Equal("SN1002", Assert.Single(sat.Devices.Cast<CertificateWrapper>()).ControlSerialNum);
        Assert.Equal("root.crt", Assert.Single(sat.Trusted.Cast<CertificateWrapper>()).FileName);
    }

    [AvaloniaFact]
    public void ViewAuthorizedControls_ListsRecipientsOfLockedProg()
    {
        var sat = Sat.Start().Load(f, f.Dev2, f.Dev1);
        sat.Click("SA_button");
        Sat.Click(sat.Dialog<GeneralSuccessDialog>(), "OkButton");

        sat.Click("View Authorized Controls...", Path.Combine(f.Dir, "my_app_LOCKED.prog"));

        var list = sat.Dialog<AuthorizedControlsDialog>().FindControl<ListBox>("ControlBoardSerialNums")!;
        Assert.Equal(new[] { "SN1001", "SN1002" }, list.ItemsSource!.Cast<string>());
    }

    [AvaloniaFact]
    public void DeleteDeviceCertificate_RemovesSelectedRows()
    {
        var sat = Sat.Start().Load(f, f.Dev1, f.Dev2);
        sat.Click("DeleteDeviceCertBtn");

        Assert.Empty(sat.Devices);
        Assert.Single(sat.Trusted);
        Assert.False(sat.Get<Button>("DeleteDeviceCertBtn").IsEnabled);
    }

    [AvaloniaFact]
    public void Properties_ShowsControlSerialForDeviceCertificatesOnly()
    {
        var sat = Sat.Start().Load(f);
        sat.Click("Properties...");

        var dlg = sat.Dialog<CertificatePropertiesDialog>();
        Assert.Equal(2, dlg.CertList.Count);
        Assert.Equal("SN1001", Sat.Text(dlg, "Control_board_serial_number_value"));
        Assert.Equal("CN=Device:SN1001, O=Obtanix", Sat.Text(dlg, "Subject_value"));

        dlg.FindControl<DataGrid>("CertDataGrid")!.SelectedIndex = 1;
        Assert.Equal("(not applicable to trusted certificate)", Sat.Text(dlg, "Control_board_serial_number_value"));
    }

    [AvaloniaFact]
    public void Properties_ShowsEllipticCurveDeviceCertificate()
    {
        var ec = Path.Combine(f.Dir, "dev_ec.crt");
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Device:SN2001, O=Obtanix", key, HashAlgorithmName.SHA256);
        File.WriteAllText(ec, request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(100)).ExportCertificatePem());
        var sat = Sat.Start();
        sat.Click("ImportDeviceCertBtn", ec);
        sat.Click("Properties...");

        var dlg = sat.Dialog<CertificatePropertiesDialog>();
        Assert.Equal("SN2001", Sat.Text(dlg, "Control_board_serial_number_value"));
        Assert.False(string.IsNullOrEmpty(dlg.FindControl<TextBox>("pub_key")!.Text));
    }

    [AvaloniaFact]
    public void ClearSelections_EmptiesEverything()
    {
        var sat = Sat.Start().Load(f);
        sat.Click("Clear Selections");

        Assert.Empty(sat.Devices);
        Assert.Empty(sat.Trusted);
        Assert.Equal("", sat.AppText);
        Assert.Null(App.SecuredApp.SelectedApp);
        Assert.False(sat.Get<Button>("SA_button").IsEnabled);
    }

    [AvaloniaFact]
    public void GettingStarted_WalksFourPagesAndCloses()
    {
        var sat = Sat.Start();
        sat.Click("Getting Started...");
        var dlg = sat.Dialog<GettingStartedDialog>();

        for (int page = 1; page < 4; page++) Sat.Click(dlg, "NextButton");
        Assert.True(dlg.FindControl<Control>("step4")!.IsVisible);
        Assert.Equal("Finish", dlg.FindControl<Button>("NextButton")!.Content);

        Sat.Click(dlg, "NextButton");
        Assert.False(dlg.IsVisible);
    }

    [AvaloniaFact]
    public void About_OpensAboutDialog()
    {
        var sat = Sat.Start();
        sat.Click("About...");

        Sat.Click(sat.Dialog<AboutDialog>(), "OkButton");
        Assert.Empty(sat.Window.OwnedWindows.OfType<AboutDialog>().Where(w => w.IsVisible));
    }

    [AvaloniaFact]
    public void Exit_SavesSession()
    {
        var sat = Sat.Start().Load(f, f.Dev1, f.Dev2);
        sat.Click("Exit");

        Assert.False(sat.Window.IsVisible);
        Assert.Equal(new[] { "Device," + f.Dev1, "Device," + f.Dev2, "Trusted," + f.Root, f.App },
                     File.ReadAllLines(App.ProjectFile.FullName));
    }

    [AvaloniaFact]
    public void Start_RestoresSavedSession()
    {
        var sat = Sat.Start("Device," + f.Dev2, "Trusted," + f.Root, f.App);

        Assert.Equal("SN1002", Assert.Single(sat.Devices.Cast<CertificateWrapper>()).ControlSerialNum);
        Assert.Single(sat.Trusted);
        Assert.Equal(f.App, sat.AppText);
        Assert.True(sat.Get<Button>("SA_button").IsEnabled);
    }
}
