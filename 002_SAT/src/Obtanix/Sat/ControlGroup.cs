/*
 * Saves and loads a control group, which is a zip archive holding a DeviceCertificates folder and
 * a TrustedCertificates folder of certificate files. Save copies each wrapper's file into a fresh
 * temporary folder tree, zips it over the target path and removes the tree. Import unzips into a
 * temporary folder and wraps every file found there, so the resulting wrappers point at the
 * extracted copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Collections.ObjectModel;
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
            string tempDir = Path.Combine(Path.GetTempPath(), "SATControlGroupTemp");
            string deviceCertsDir = Path.Combine(tempDir, "DeviceCertificates");
            string trustedCertsDir = Path.Combine(tempDir, "TrustedCertificates");

            // Removes leftovers from an earlier save so the archive holds only this call's files.
            if (Directory.Exists(tempDir))
                Directory.Delete(tempDir, true);

            Directory.CreateDirectory(tempDir);
            Directory.CreateDirectory(deviceCertsDir);
            Directory.CreateDirectory(trustedCertsDir);

            foreach (CertificateWrapper cw in deviceCertList)
            {
                // Colons and backslashes become underscores, and a name already taken gets a
                // counter: two files named "dev.crt" are stored as "dev.crt" and "dev_1.crt".
                string baseName = cw.FileName.Replace(':', '_').Replace('\\', '_');
                string destFile = Path.Combine(deviceCertsDir, baseName);
                for (int n = 1; File.Exists(destFile); n++)
                    destFile = Path.Combine(deviceCertsDir, Path.GetFileNameWithoutExtension(baseName) + "_" + n + Path.GetExtension(baseName));
                File.Copy(cw.FullFileName, destFile, true);
            }

            foreach (CertificateWrapper cw in trustedCertList)
            {
                string destFile = Path.Combine(trustedCertsDir, cw.FileName.Replace(':', '_').Replace('\\', '_'));
                File.Copy(cw.FullFileName, destFile, true);
            }

            // ZipFile.CreateFromDirectory throws if the target exists, so any previous archive is
            // deleted first.
            File.Delete(cg.FullName);
            ZipFile.CreateFromDirectory(tempDir, cg.FullName);
            Directory.Delete(tempDir, true);
        }

        public static ControlGroup Import(FileInfo cgFile)
        {
            // The folder is named after the archive: "group.zip" extracts to
            // "group_ControlGroupTemp" in the temp path.
            string tempDir = Path.GetTempPath() + Path.GetFileNameWithoutExtension(cgFile.Name) + "_ControlGroupTemp";

            using (FileStream zs = new FileStream(cgFile.FullName, FileMode.Open))
            {
                using (ZipArchive za = new ZipArchive(zs, ZipArchiveMode.Read))
                {
                    // Extraction fails on existing files, so a previous extraction for the same
                    // name is removed first.
                    if (Directory.Exists(tempDir))
                        Directory.Delete(tempDir, true);
                    za.ExtractToDirectory(tempDir);
                }
            }

            // The extracted folder is kept, because each wrapper's FullFileName points into it and
            // Save later copies from there. A duplicate certificate within one folder throws
            // CertificateAlreadyImportedException and aborts the import.
            ControlGroup cg = new ControlGroup();
            foreach (string filename in Directory.GetFiles(tempDir + Path.DirectorySeparatorChar + "DeviceCertificates"))
            {
                CertificateWrapper.ImportCertificate(cg.DeviceCertList, CertificateWrapper.CertType.Device, new FileInfo(filename));
            }
            foreach (string filename in Directory.GetFiles(tempDir + Path.DirectorySeparatorChar + "TrustedCertificates"))
            {
                CertificateWrapper.ImportCertificate(cg.TrustedCertList, CertificateWrapper.CertType.Trusted, new FileInfo(filename));
            }

            return cg;
        }
    }

    [Serializable()]
    public class InvalidControlGroupException : Exception
    {
        public InvalidControlGroupException() { }

        public InvalidControlGroupException(string msg) : base(msg) { }

        public InvalidControlGroupException(string msg, Exception inner) : base(msg, inner) { }
    }
}
