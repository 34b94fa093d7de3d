using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Obtanix.Sat;
using SAT.Views;

namespace Sat.Tests;

/// <summary>
/// Test data made at test time: a root CA (trusted), device certificates it signed with
/// CN "Device:SN100x", a file that is no certificate, and a plain application file.
/// </summary>
internal sealed class Files
{
    public readonly string Dir = Directory.CreateTempSubdirectory("sat-data-").FullName;
    public string Root => Path.Combine(Dir, "root.crt");
    public string Dev1 => Path.Combine(Dir, "dev_SN1001.crt");
    public string Dev2 => Path.Combine(Dir, "dev_SN1002.crt");
    public string Bad => Path.Combine(Dir, "bad.crt");
    public string App => Path.Combine(Dir, "my_app.prog");

    public Files()
    {
        using var rootKey = RSA.Create(2048);
        var rootReq = new CertificateRequest("CN=Test Root CA", rootKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        rootReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var root = rootReq.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        File.WriteAllText(Root, root.ExportCertificatePem());
        byte serial = 1;
        foreach (var (path, sn) in new[] { (Dev1, "SN1001"), (Dev2, "SN1002") })
        {
            using var key = RSA.Create(2048);
            var req = new CertificateRequest($"CN=Device:{sn}, O=Obtanix", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var cert = req.Create(root, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(100), new[] { serial++ });
            File.WriteAllText(path, cert.ExportCertificatePem());
        }
        File.WriteAllText(Bad, "not a certificate");
        File.WriteAllBytes(App, RandomNumberGenerator.GetBytes(2000));
    }
}

/// <summary>
/// Drives one SAT main window headless: starts it as the program does (with an optional
/// curr_prj.sat written first), clicks its buttons and menu items, and finds the dialogs it opens.
/// </summary>
internal sealed class Sat
{
    public readonly MainWindow Window = new();

    public static Sat Start(params string[] session)
    {
        Picker.Answers.Clear();
        Directory.CreateDirectory(Obtanix.Sat.App.ProjectFile.DirectoryName!);
        File.Delete(Obtanix.Sat.App.ProjectFile.FullName);
        if (session.Length > 0)
            File.WriteAllLines(Obtanix.Sat.App.ProjectFile.FullName, session);
        var sat = new Sat();
        sat.Window.Show();
        Dispatcher.UIThread.RunJobs();
        return sat;
    }

    public T Get<T>(string name) where T : Control => Window.FindControl<T>(name)!;

    public IList Devices => (IList)Get<DataGrid>("DeviceCertList").ItemsSource;
    public IList Trusted => (IList)Get<DataGrid>("TrustedCertList").ItemsSource;
    public string AppText => Get<TextBox>("Application_tb").Text ?? "";

    /// <summary>
    /// Clicks the button or menu item with this name, content or header. A dialog that a handler
    /// awaits must be closed before the test ends: xunit waits for the handler to finish.
    /// </summary>
    public void Click(string nameOrText, params string[] pickerAnswer) => Click(Window, nameOrText, pickerAnswer);

    public static void Click(Window window, string nameOrText, params string[] pickerAnswer)
    {
        if (pickerAnswer.Length > 0) Picker.Answers.Enqueue(pickerAnswer);
        var target = window.GetLogicalDescendants().OfType<Control>().First(c =>
            c.Name == nameOrText
            || c is MenuItem m && (m.Header as string)?.Replace("_", "") == nameOrText
            || c is Button b && b.Content as string == nameOrText);
        target.RaiseEvent(new RoutedEventArgs(target is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    public T Dialog<T>() where T : Window
    {
        Dispatcher.UIThread.RunJobs();
        return Window.OwnedWindows.OfType<T>().Last(w => w.IsVisible);
    }

    public static string Text(Window dialog, string label) => dialog.FindControl<Label>(label)!.Content as string ?? "";

    /// <summary>Imports the device and trusted certificates and chooses the application.</summary>
    public Sat Load(Files f, params string[] devices)
    {
        Click("ImportDeviceCertBtn", devices.Length > 0 ? devices : new[] { f.Dev1 });
        Click("Import Trusted Certificate...", f.Root);
        Click("Browse...", f.App);
        return this;
    }
}
