/*
 * Collects recipient (device) certificates, optional trusted certificates and the input and output
 * program files, then drives the native libproglock library through P/Invoke to write a locked
 * PROG. CreateSA checks that the files exist, picks the .so entry points on Linux and the .dll
 * ones elsewhere, and runs the same sequence on either: load trusted certificates and verify each
 * recipient when any are present, add a header, add each device certificate as a recipient, build,
 * then clear. Progress, warnings and the result are returned as text rather than thrown. Two
 * static helpers derive an output name and read recipient serial numbers back from a locked file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Obtanix.Sat
{
    public class SecuredApp : IDisposable
    {
        /// <summary>
        /// Public fields written directly by Program's imports; every device certificate becomes
        /// one recipient of the locked file.
        /// </summary>
        public List<CertificateWrapper> _DeviceCerts;
        public List<CertificateWrapper> _TrustedCerts;
        public FileInfo AppOutFile { get; set; }
        public FileInfo SelectedApp { get; set; }

        /// <summary>
        /// Values are numbered from 0 in declaration order and compared with the native return
        /// codes, so members must not be reordered or inserted.
        /// </summary>
        private enum tProgPack_ErrorCodes
        {
            ProgPack_Result_Ok = 0,
            ProgPack_InvalidArg,
            ProgPack_FileNotFound,
            ProgPack_FileAddFailed,
            ProgPack_RemoveFailed,
            ProgPack_InvalidDestinationPath,
            ProgPack_MissingContents,
            ProgPack_MissingFilesOnDisk,
            ProgPack_ZipFailed,
            ProgPack_UnzipFailed,
            ProgPack_KeyLoadFailed,
            ProgPack_InvalidState,
            ProgPack_FileIOError,
            ProgPack_AddRecipientError,
            ProgPack_EncryptionError,
            ProgPack_DecryptionError
        }

        /// <summary>
        /// The same numbering rule as above applies, here for the certificate loading and
        /// verification calls.
        /// </summary>
        private enum tX509Validation_ErrorCodes
        {
            X509Validation_Result_Ok = 0,
            X509Validation_X509Error,
            X509Validation_ValidationFailed,
            X509Validation_RngError,
            X509Validation_KeyError
        }
        
        /// <summary>
        /// Each native entry point is declared twice, once per library file name; only the set
        /// chosen at run time is called, and the runtime resolves a library on the first call into
        /// it.
        /// </summary>
        [DllImport("libproglock.dll", EntryPoint = "ProgLockAddLockedHeader")]
        private static extern tProgPack_ErrorCodes ProgLockAddLockedHeaderDll(string progName, string details);

        [DllImport("libproglock.dll", EntryPoint = "ProgLockAddRecipient")]
        private static extern tProgPack_ErrorCodes ProgLockAddRecipientDll(string certFile, string details);

        [DllImport("libproglock.dll", EntryPoint = "ProgLockBuildProg")]
        private static extern tProgPack_ErrorCodes ProgLockBuildProgDll(string plainProgFile, string destination);

        [DllImport("libproglock.dll", EntryPoint = "ProgLockClear")]
        private static extern void ProgLockClearDll();

        [DllImport("libproglock.dll", EntryPoint = "ProgLockLoadTrustedCerts")]
        private static extern tX509Validation_ErrorCodes ProgLockLoadTrustedCertsDll(string chainFile, System.Text.StringBuilder subDns, int subDnsLen, ref int allCnt, ref int retCnt);

        /// <summary>
        /// The cause buffer is read back as text only when verification fails.
        /// </summary>
        [DllImport("libproglock.dll", EntryPoint = "ProgLockVerifyCert")]
        private static extern tX509Validation_ErrorCodes ProgLockVerifyCertDll(string certFile, System.Text.StringBuilder cause, int causeLen);

        [DllImport("libproglock.dll", EntryPoint = "ProgLockUnloadTrustedCerts")]
        private static extern void ProgLockUnloadTrustedCertsDll();
        /// <summary>
        /// Returns a raw pointer; turning it into text is left to the caller.
        /// </summary>
        [DllImport("libproglock.dll", EntryPoint = "GetLibProgVerInfo")]
        public static extern IntPtr GetLibProgVerInfoDll();

        [DllImport("libproglock.so", EntryPoint = "ProgLockAddLockedHeader")]
        private static extern tProgPack_ErrorCodes ProgLockAddLockedHeaderSo(string progName, string details);

        [DllImport("libproglock.so", EntryPoint = "ProgLockAddRecipient")]
        private static extern tProgPack_ErrorCodes ProgLockAddRecipientSo(string certFile, string details);

        [DllImport("libproglock.so", EntryPoint = "ProgLockBuildProg")]
        private static extern tProgPack_ErrorCodes ProgLockBuildProgSo(string plainProgFile, string destination);

        [DllImport("libproglock.so", EntryPoint = "ProgLockClear")]
        private static extern void ProgLockClearSo();

        [DllImport("libproglock.so", EntryPoint = "ProgLockLoadTrustedCerts")]
        private static extern tX509Validation_ErrorCodes ProgLockLoadTrustedCertsSo(string chainFile, System.Text.StringBuilder subDns, int subDnsLen, ref int allCnt, ref int retCnt);

        [DllImport("libproglock.so", EntryPoint = "ProgLockVerifyCert")]
        private static extern tX509Validation_ErrorCodes ProgLockVerifyCertSo(string certFile, System.Text.StringBuilder cause, int causeLen);

        [DllImport("libproglock.so", EntryPoint = "ProgLockUnloadTrustedCerts")]
        private static extern void ProgLockUnloadTrustedCertsSo();
        [DllImport("libproglock.so", EntryPoint = "GetLibProgVerInfo")]
        public static extern IntPtr GetLibProgVerInfoSo();

        public SecuredApp()
        {
            _DeviceCerts = new List<CertificateWrapper>();
            _TrustedCerts = new List<CertificateWrapper>();
        }

        /// <summary>
        /// Appends without the serial-and-key duplicate check that
        /// CertificateWrapper.ImportCertificate applies.
        /// </summary>
        public void AddDeviceCert(CertificateWrapper cw) { _DeviceCerts.Add(cw); }
        public void AddTrustedCert(CertificateWrapper cw) { _TrustedCerts.Add(cw); }

        public string CreateSA()
        {
            string retStr = "";

            // Check all input files exist
            try
            {
                // Must run first: a missing input file or certificate file throws
                // FileNotFoundException here, before any native call, and the rethrow below passes
                // it to the caller unchanged.
                checkAllInputFilesExist();
            }
            catch (FileNotFoundException) { throw; }
            
            // Without trusted certificates, the loading and recipient verification steps are
            // skipped entirely.
            if (_TrustedCerts.Count == 0)
            { retStr += "WARN: No trusted certificates specified. Recipients certificates verification disabled." + Environment.NewLine; }
            
            // 1024 sets the size of every text buffer passed to the native validation calls.
            var progLockingResult = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) == true?CreateSecuredAppLinux(ref retStr, 1024):CreateSecuredAppWindows(ref retStr, 1024);

            // Both sides are cast to int so the native code is compared by value; a failure is
            // reported in the text, not thrown.
            retStr += ((int)progLockingResult == (int)tProgPack_ErrorCodes.ProgPack_Result_Ok)?
                "INFO: Locked PROG written to " + AppOutFile.FullName + Environment.NewLine :
                $"ERROR: PROG locking failed with error {progLockingResult}" + Environment.NewLine;

            // Clean up: All secured Apps must be generated with a fresh SecuredApp object
            _DeviceCerts.Clear();
            _TrustedCerts.Clear();

            return retStr;
        }

        private void checkAllInputFilesExist()
        {
            // Not using exception handling as this application is likely to be non-interactive
            if (!SelectedApp.Exists) { throw new FileNotFoundException("File not found", SelectedApp.FullName); }

            // Certificates from a control group live in its extraction folder, so this check also
            // catches those files having been removed since import.
            foreach (var certWrapper in _DeviceCerts.Concat(_TrustedCerts))
            {
                if (!File.Exists(certWrapper.FullFileName)) { throw new FileNotFoundException("File not found", SelectedApp.FullName); }
            }
        }

        private tProgPack_ErrorCodes CreateSecuredAppLinux(ref string output, int defaultCapacity)
        {
            // Trusted certificates must be loaded before recipients are verified against them;
            // verification failures only add text and do not stop the build.
            if (_TrustedCerts.Count > 0)
            {
                LoadTrustedCerts(ref output, defaultCapacity, true);
                ValidateRecipients(ref output, defaultCapacity, true);
            }

            // The header gets only the output file's name, not its path.
            ProgLockAddLockedHeaderSo(AppOutFile.Name, "Locked PROG");
            foreach (var deviceCertWrapper in _DeviceCerts)
            {
                ProgLockAddRecipientSo(deviceCertWrapper.FullFileName, "");
            }
            // Only the build call's code is returned; ProgLockClear and ProgLockUnloadTrustedCerts
            // run after it whether or not trusted certificates were loaded.
            var progLockingResult = ProgLockBuildProgSo(SelectedApp.FullName, AppOutFile.FullName);
            ProgLockClearSo();
            ProgLockUnloadTrustedCertsSo();
            return progLockingResult;
        }

        /// <summary>
        /// Mirror of CreateSecuredAppLinux that uses the .dll entry points; the two must be kept in
        /// step.
        /// </summary>
        private tProgPack_ErrorCodes CreateSecuredAppWindows(ref string output, int defaultCapacity)
        {
            if (_TrustedCerts.Count > 0)
            {
                LoadTrustedCerts(ref output, defaultCapacity, false);
                ValidateRecipients(ref output, defaultCapacity, false);
            }

            ProgLockAddLockedHeaderDll(AppOutFile.Name, "Locked PROG");
            foreach (var deviceCertWrapper in _DeviceCerts)
            {
                ProgLockAddRecipientDll(deviceCertWrapper.FullFileName, "");
            }
            var progLockingResult = ProgLockBuildProgDll(SelectedApp.FullName, AppOutFile.FullName);
            ProgLockClearDll();
            ProgLockUnloadTrustedCertsDll();
            return progLockingResult;
        }

        private void LoadTrustedCerts(ref string output, int defaultCapacity, bool isLinux)
        {
            output += "INFO: Loading trusted certificates..." + Environment.NewLine;
            foreach (var trustedCert in _TrustedCerts)
            {
                output += $"  [{trustedCert.FileName}]" + Environment.NewLine;
                int allCnt = 0, retCnt = 0;
                // A fresh buffer for each certificate, so text from one file does not carry into
                // the next.
                var subDsn = new StringBuilder(defaultCapacity);
                //Make sure the security certificates are valid along with the certificate chain
                var ret = isLinux?ProgLockLoadTrustedCertsSo(trustedCert.FullFileName, subDsn, subDsn.Capacity, ref allCnt, ref retCnt): ProgLockLoadTrustedCertsDll(trustedCert.FullFileName, subDsn, subDsn.Capacity, ref allCnt, ref retCnt);
                // On success the buffer text is printed; on failure only a generic parse error
                // line is added and the loop continues.
                output += (ret == tX509Validation_ErrorCodes.X509Validation_Result_Ok) ? $"  {subDsn.ToString()}" + Environment.NewLine : $"  ERROR: File parsing failed" + Environment.NewLine;
            }
        }

        private void ValidateRecipients(ref string output, int defaultCapacity, bool isLinux)
        {
            output += "INFO: Recipients certificates validation..." + Environment.NewLine;
            foreach (var deviceCert in _DeviceCerts)
            {
                output += $"  [{deviceCert.FileName}]" + Environment.NewLine;
                output += $"  {deviceCert.SubjectDN}" + Environment.NewLine;
                var cause = new StringBuilder(defaultCapacity);
                // Verify the recipient certificate by loading the trusted certificates chain
                var ret = isLinux?ProgLockVerifyCertSo(deviceCert.FullFileName, cause, cause.Capacity):ProgLockVerifyCertDll(deviceCert.FullFileName, cause, cause.Capacity);
                if (ret != tX509Validation_ErrorCodes.X509Validation_Result_Ok) { output += $"  ERROR: Validation failed: {cause.ToString()}" + Environment.NewLine; }
            }
        }

        /// <summary>
        /// Insert the string "_LOCKED" before the last occurrence of '.'
        /// If no '.', append "_LOCKED"
        /// </summary>
        public static string CreateOutputFile(string inputFile)
        {
            // Searches backwards over the whole string, e.g. "app.prog" gives index 3 and
            // "app_LOCKED.prog", while "app" has no '.' and becomes "app_LOCKED".
            var lastInd = inputFile.LastIndexOf(".", inputFile.Length - 1, inputFile.Length, StringComparison.OrdinalIgnoreCase);
            if (lastInd == -1)
                lastInd = inputFile.Length;
            return inputFile.Insert(lastInd, "_LOCKED");
        }

        /// <summary>
        /// Attempt to find already locked UNK or PROG file
        /// Returns list of cert numbers for each recipient found
        /// </summary>
        public static List<string> ExtractRecipientSerialNums(string file)
        {
            var ret = new List<string>();
            const string headerString = "\"SUBJECT\":";
            using (var sr = new StreamReader(file))
            {
                bool headerFound = false;
                // Lines are trimmed before matching, and reading stops at the first line starting
                // with END_READABLE_SECTION or at end of file.
                var line = sr.ReadLine()?.Trim();
                while (line != null && !line.StartsWith("END_READABLE_SECTION"))
                {
                    // SUBJECT lines count only after the first RECIPIENTS line, so subject lines
                    // earlier in the header are ignored.
                    if (!headerFound && line.StartsWith("\"RECIPIENTS\":")) { headerFound = true; }
                    if (headerFound && line.StartsWith(headerString))
                    {
                        // Skips the header plus one character, strips quotes, takes the CN and
                        // then its second ':'-separated part, e.g. "SUBJECT": "CN=Dev:1234, O=Org"
                        // yields "1234"; a CN without ':' throws IndexOutOfRangeException.
                        var serno = CertificateWrapper.GetCNFromCommaSeparatedStr(line.Substring(headerString.Length + 1,
                            line.Length - (headerString.Length + 1)).Trim().Trim('"')).Split(':')[1];
                        ret.Add(serno);
                    }
                    line = sr.ReadLine()?.Trim();
                }
            }
            return ret;
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
