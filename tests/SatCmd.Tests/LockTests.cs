using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Obtanix.Sat;

namespace SatCmd.Tests;

/// <summary>
/// The lock job of sat_cmd through the stand-in libproglock.so: a root and an intermediate CA,
/// device certificates named Device:SN..., an expired and a self-signed one, made fresh for each test.
/// </summary>
public class LockTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;
    private readonly X509Certificate2 root, intermediate;

    public LockTests()
    {
        root = Ca("CN=Test Root CA, O=Obtanix", null);
        intermediate = Ca("CN=Test Intermediate CA, O=Obtanix", root);
        File.WriteAllText(Path.Combine(dir, "chain.crt"), intermediate.ExportCertificatePem() + "\n" + root.ExportCertificatePem() + "\n");
        File.WriteAllBytes(Path.Combine(dir, "app.prog"), RandomNumberGenerator.GetBytes(3000));
    }

    private string? cgTemp;

    public void Dispose()
    {
        Directory.Delete(dir, true);
        // ControlGroup.Import leaves its extraction folder behind, as the program does.
        if (cgTemp != null && Directory.Exists(cgTemp))
            Directory.Delete(cgTemp, true);
    }

    private static X509Certificate2 Ca(string subject, X509Certificate2? issuer)
    {
        var key = RSA.Create(2048);
        var req = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        var from = new DateTimeOffset(2019, 1, 1, 0, 0, 0, TimeSpan.Zero);
        if (issuer == null)
            return req.CreateSelfSigned(from, from.AddYears(30));
        return req.Create(issuer, from, from.AddYears(29), RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(key);
    }

    /// <summary>Writes a device certificate (PEM, or DER when der) and returns it with its private key.</summary>
    private X509Certificate2 Device(string file, string serial, DateTimeOffset from, DateTimeOffset to, bool der = false, bool selfSigned = false)
    {
        var key = RSA.Create(2048);
        var req = new CertificateRequest($"CN=Device:{serial}, O=Obtanix", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var cert = selfSigned ? req.CreateSelfSigned(from, to)
                              : req.Create(intermediate, from, to, RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(key);
        if (der)
            File.WriteAllBytes(Path.Combine(dir, file), cert.Export(X509ContentType.Cert));
        else
            File.WriteAllText(Path.Combine(dir, file), cert.ExportCertificatePem());
        return cert;
    }

    private X509Certificate2 Device(string file, string serial, bool der = false) =>
        Device(file, serial, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), der);

    /// <summary>
    /// The plain file back from a locked one: the CMS part after END_READABLE_SECTION, opened by
    /// `openssl cms -decrypt` with the key of cert. Null when openssl cannot open it with that key.
    /// </summary>
    private byte[]? Unlock(string lockedFile, X509Certificate2 cert)
    {
        var locked = File.ReadAllBytes(lockedFile);
        var marker = Encoding.ASCII.GetBytes("END_READABLE_SECTION\n");
        int at = locked.AsSpan().IndexOf(marker);
        Assert.True(at >= 0, "no readable section");
        string body = Path.Combine(dir, "body.der"), key = Path.Combine(dir, "key.pem"), crt = Path.Combine(dir, "recip.pem"), plain = Path.Combine(dir, "plain.out");
        File.WriteAllBytes(body, locked[(at + marker.Length)..]);
        File.WriteAllText(key, cert.GetRSAPrivateKey()!.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(crt, cert.ExportCertificatePem());
        File.Delete(plain);
        var psi = new ProcessStartInfo("openssl", new[] { "cms", "-decrypt", "-binary", "-inform", "DER", "-in", body, "-recip", crt, "-inkey", key, "-out", plain })
        { RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        p.StandardOutput.ReadToEnd();
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode == 0 ? File.ReadAllBytes(plain) : null;
    }

    [Fact]
    public void LockJobWritesFileThatRecipientsOpen()
    {
        var d1 = Device("d1.crt", "SN1001");
        var d2 = Device("d2.crt", "SN1002", der: true);

        var output = SatCmd.Run(dir, "-input", "app.prog", "-output", "app_LOCKED.prog",
                                "-device", "d1.crt", "d2.crt", "-trusted", "chain.crt");

        var nl = Environment.NewLine;
        Assert.Equal("INFO: Loading trusted certificates..." + nl
                     + "  [chain.crt]" + nl
                     + "  CN=Test Intermediate CA, O=Obtanix; CN=Test Root CA, O=Obtanix" + nl
                     + "INFO: Recipients certificates validation..." + nl
                     + "  [d1.crt]" + nl + "  CN=Device:SN1001, O=Obtanix" + nl
                     + "  [d2.crt]" + nl + "  CN=Device:SN1002, O=Obtanix" + nl
                     + "INFO: Locked PROG written to " + Path.Combine(dir, "app_LOCKED.prog") + nl, output);
        var plain = File.ReadAllBytes(Path.Combine(dir, "app.prog"));
        Assert.Equal(plain, Unlock(Path.Combine(dir, "app_LOCKED.prog"), d1));
        Assert.Equal(plain, Unlock(Path.Combine(dir, "app_LOCKED.prog"), d2));
        // The GUI's "view authorized controls" reads the recipients back from the readable header.
        Assert.Equal(new[] { "SN1001", "SN1002" }, SecuredApp.ExtractRecipientSerialNums(Path.Combine(dir, "app_LOCKED.prog")));
        // A key that is not a recipient's does not open it.
        Assert.Null(Unlock(Path.Combine(dir, "app_LOCKED.prog"), Device("d3.crt", "SN1003")));
    }

    [Fact]
    public void ControlGroupLocksForItsDevicesAndSkipsDuplicates()
    {
        var d1 = Device("d1.crt", "SN1001");
        var d2 = Device("d2.crt", "SN1002");
        var group = Path.Combine(dir, "group");
        Directory.CreateDirectory(Path.Combine(group, "DeviceCertificates"));
        Directory.CreateDirectory(Path.Combine(group, "TrustedCertificates"));
        File.Copy(Path.Combine(dir, "d1.crt"), Path.Combine(group, "DeviceCertificates", "d1.crt"));
        File.Copy(Path.Combine(dir, "d2.crt"), Path.Combine(group, "DeviceCertificates", "d2.crt"));
        File.Copy(Path.Combine(dir, "chain.crt"), Path.Combine(group, "TrustedCertificates", "chain.crt"));
        // Import extracts to a temp folder named after the group file: one name per test run.
        var cg = "group" + Guid.NewGuid().ToString("N") + ".cg";
        cgTemp = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(cg) + "_ControlGroupTemp");
        ZipFile.CreateFromDirectory(group, Path.Combine(dir, cg));

        var output = SatCmd.Run(dir, "-input", "app.prog", "-output", "app_LOCKED.prog", "-device", "d1.crt", "-cg", cg);

        Assert.StartsWith("WARN: Duplicate certificate ignored: d1.crt" + Environment.NewLine, output);
        Assert.Contains("  [chain.crt]", output);
        Assert.DoesNotContain("ERROR", output);
        Assert.EndsWith("INFO: Locked PROG written to " + Path.Combine(dir, "app_LOCKED.prog") + Environment.NewLine, output);
        Assert.Equal(new[] { "SN1001", "SN1002" }, SecuredApp.ExtractRecipientSerialNums(Path.Combine(dir, "app_LOCKED.prog")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "app.prog")), Unlock(Path.Combine(dir, "app_LOCKED.prog"), d2));
    }

    [Fact]
    public void ValidationFailuresAreReportedWithCauseAndLockingGoesOn()
    {
        Device("old.crt", "SN1009", new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2021, 1, 1, 0, 0, 0, TimeSpan.Zero));
        Device("rogue.crt", "SN6666", DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), selfSigned: true);

        var output = SatCmd.Run(dir, "-input", "app.prog", "-output", "app_LOCKED.prog",
                                "-device", "old.crt", "rogue.crt", "-trusted", "chain.crt");

        Assert.Contains("  [old.crt]" + Environment.NewLine + "  CN=Device:SN1009, O=Obtanix" + Environment.NewLine
                        + "  ERROR: Validation failed: certificate expired (not valid after Jan  1 00:00:00 2021 GMT)", output);
        Assert.Contains("  [rogue.crt]" + Environment.NewLine + "  CN=Device:SN6666, O=Obtanix" + Environment.NewLine
                        + "  ERROR: Validation failed: unknown issuer CN=Device:SN6666, O=Obtanix", output);
        Assert.Contains("INFO: Locked PROG written to ", output);
    }

    [Fact]
    public void InvalidCertificateIsRejected()
    {
        File.WriteAllText(Path.Combine(dir, "bad.crt"), "not a certificate");

        var output = SatCmd.Run(dir, "-input", "app.prog", "-output", "app_LOCKED.prog", "-device", "bad.crt");

        Assert.StartsWith("Invalid certificate provided: bad.crt", output);
        Assert.Contains("Usage:", output);
        Assert.False(File.Exists(Path.Combine(dir, "app_LOCKED.prog")));
    }

    [Fact]
    public void InvalidControlGroupIsRejected()
    {
        File.WriteAllText(Path.Combine(dir, "notzip.cg"), "not a zip");

        var output = SatCmd.Run(dir, "-input", "app.prog", "-output", "app_LOCKED.prog", "-cg", "notzip.cg");

        Assert.StartsWith("Invalid control group provided: notzip.cg", output);
        Assert.False(File.Exists(Path.Combine(dir, "app_LOCKED.prog")));
    }
}
