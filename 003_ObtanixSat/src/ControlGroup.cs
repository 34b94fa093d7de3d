/*
 * Holds device and trusted certificate lists and converts them to and from a zip archive with one
 * folder for each kind. Save stages copies of the files in a temporary folder, zips that folder
 * and removes it. Import extracts an archive to a temporary folder and wraps each file found
 * there, leaving the extracted files in place because the returned wrappers point at them.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;

namespace Obtanix.Sat
{
    public class ControlGroup
    {
        public Collection<CertificateWrapper> DeviceCertList { get; }
        public Collection<CertificateWrapper> TrustedCertList { get; }

        public ControlGroup()
        {
            DeviceCertList = new Collection<CertificateWrapper>();
            TrustedCertList = new Collection<CertificateWrapper>();
        }

        public static void Save(IList deviceCertList, IList trustedCertList, FileInfo cg)
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "SATControlGroupTemp");
            var tempDirDev = Path.Combine(tempDir, "DeviceCertificates");
            var tempDirTru = Path.Combine(tempDir, "TrustedCertificates");

            // The staging folder has a fixed name, so leftovers from an earlier run are removed
            // first.
            if (Directory.Exists(tempDir))
                Directory.Delete(tempDir, true);
            Directory.CreateDirectory(tempDir);
            Directory.CreateDirectory(tempDirDev);
            Directory.CreateDirectory(tempDirTru);

            foreach (CertificateWrapper cert in deviceCertList)
            {
                var baseName = cert.FileName.Replace(':', '_').Replace('\\', '_');
                var newFN = Path.Combine(tempDirDev, baseName);
                // Name clashes among device files get a numbered suffix, e.g. a second "dev.crt"
                // becomes "dev_1.crt", then "dev_2.crt".
                for (int n = 1; File.Exists(newFN); n++)
                    newFN = Path.Combine(tempDirDev, Path.GetFileNameWithoutExtension(baseName) + "_" + n + Path.GetExtension(baseName));
                File.Copy(cert.FullFileName, newFN, true);
            }
            foreach (CertificateWrapper cert in trustedCertList)
            {
                // Trusted copies get no suffix on a name clash and overwrite the existing copy.
                var newFN = Path.Combine(tempDirTru, cert.FileName.Replace(':', '_').Replace('\\', '_'));
                File.Copy(cert.FullFileName, newFN, true);
            }

            // ZipFile.CreateFromDirectory fails if the target exists, so any previous archive is
            // deleted first; the zip holds the two folders at its root.
            File.Delete(cg.FullName);
            ZipFile.CreateFromDirectory(tempDir, cg.FullName);
            Directory.Delete(tempDir, true);
        }

        public static ControlGroup Import(FileInfo cgFile)
        {
            var tempDir = Path.GetTempPath() + Path.GetFileNameWithoutExtension(cgFile.Name) + "_ControlGroupTemp";

            using (var fs = new FileStream(cgFile.FullName, FileMode.Open))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
                // ExtractToDirectory fails on existing files, hence the earlier delete of this
                // folder, which is named after the archive.
                zip.ExtractToDirectory(tempDir);
            }
            // A missing subfolder makes GetFiles throw, and a duplicate certificate within one
            // folder throws CertificateAlreadyImportedException out of Import.
            var cg = new ControlGroup();
            // Import into control group
            foreach (var file in Directory.GetFiles(tempDir + Path.DirectorySeparatorChar + "DeviceCertificates"))
            {
                CertificateWrapper.ImportCertificate(cg.DeviceCertList, CertificateWrapper.CertType.Device, new FileInfo(file));
            }
            foreach (var file in Directory.GetFiles(tempDir + Path.DirectorySeparatorChar + "TrustedCertificates"))
            {
                CertificateWrapper.ImportCertificate(cg.TrustedCertList, CertificateWrapper.CertType.Trusted, new FileInfo(file));
            }
            return cg;
        }
    }
}
