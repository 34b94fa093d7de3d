/*
 * Builds a locked copy of a program file for a set of recipient device certificates through the
 * native libproglock library, loaded as a .dll on Windows and a .so on Linux. Callers add device
 * and trusted certificate wrappers, set SelectedApp and AppOutFile, then call CreateSA. CreateSA
 * checks that every input file exists, optionally loads trusted certificates and validates
 * recipients against them, registers a header and each recipient, builds the output, then calls
 * the library's clear and unload functions. Progress and errors are gathered as log text rather
 * than thrown. Static helpers derive an output name and read recipient serial numbers back from a
 * locked file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace Obtanix.Sat
{
    public class SecuredApp : IDisposable
    {
        /// <summary>
        /// Marshalled from the native integer result. Members count up from 0 in this order, so
        /// reordering changes which name a native code maps to; 0 means success.
        /// </summary>
        private enum tProgPack_ErrorCodes
        {
            ProgPack_Result_Ok,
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
            ProgPack_DecryptionError,
        }

        /// <summary>
        /// Uses the same positional mapping as the packing codes, with 0 as success.
        /// </summary>
        private enum tX509Validation_ErrorCodes
		{
            X509Validation_Result_Ok,
			X509Validation_X509Error,
			X509Validation_ValidationFailed,
			X509Validation_RngError,
			X509Validation_KeyError
		}

		/// <summary>
		/// Each entry point is declared twice, once per library file. P/Invoke binds on first call,
		/// so only the set for the running platform has to be present.
		/// </summary>
		[DllImport("libproglock.dll", EntryPoint = "ProgLockAddLockedHeader")]
        private static extern tProgPack_ErrorCodes ProgLockAddLockedHeaderDll(string progName, string details);

        [DllImport("libproglock.dll", EntryPoint = "ProgLockAddRecipient")]
        private static extern tProgPack_ErrorCodes ProgLockAddRecipientDll(string certFile, string details);

        [DllImport("libproglock.dll", EntryPoint = "ProgLockBuildProg")]
        private static extern tProgPack_ErrorCodes ProgLockBuildProgDll(string plainProgFile, string destination);

        [DllImport("libproglock.dll", EntryPoint = "ProgLockClear")]
        private static extern void ProgLockClearDll();
        
        /// <summary>
        /// The library writes text into subDns, a buffer of subDnsLen characters, and writes both
        /// counts back by reference.
        /// </summary>
        [DllImport("libproglock.dll", EntryPoint = "ProgLockLoadTrustedCerts")]
        private static extern tX509Validation_ErrorCodes ProgLockLoadTrustedCertsDll(string chainFile, StringBuilder subDns, int subDnsLen, ref int allCnt, ref int retCnt);

        [DllImport("libproglock.dll", EntryPoint = "ProgLockVerifyCert")]
        private static extern tX509Validation_ErrorCodes ProgLockVerifyCertDll(string certFile, StringBuilder cause, int causeLen);
        
        [DllImport("libproglock.dll", EntryPoint = "ProgLockUnloadTrustedCerts")]
        private static extern void ProgLockUnloadTrustedCertsDll();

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
        private static extern tX509Validation_ErrorCodes ProgLockLoadTrustedCertsSo(string chainFile, StringBuilder subDns, int subDnsLen, ref int allCnt, ref int retCnt);

        [DllImport("libproglock.so", EntryPoint = "ProgLockVerifyCert")]
        private static extern tX509Validation_ErrorCodes ProgLockVerifyCertSo(string certFile, StringBuilder cause, int causeLen);

        [DllImport("libproglock.so", EntryPoint = "ProgLockUnloadTrustedCerts")]
        private static extern void ProgLockUnloadTrustedCertsSo();

        [DllImport("libproglock.so", EntryPoint = "GetLibProgVerInfo")]
        public static extern IntPtr GetLibProgVerInfoSo();

        /// <summary>
        /// Public lists filled by the Add methods; CreateSA empties both after each run.
        /// </summary>
        public List<CertificateWrapper> _DeviceCerts;
        public List<CertificateWrapper> _TrustedCerts;
        public FileInfo AppOutFile { get; set; }
        public FileInfo SelectedApp { get; set; }

        public SecuredApp()
        {
            _DeviceCerts = new List<CertificateWrapper>();
            _TrustedCerts = new List<CertificateWrapper>();
        }
        public void AddDeviceCert(CertificateWrapper cw)
        {
            _DeviceCerts.Add(cw);
        }

        public void AddTrustedCert(CertificateWrapper cw)
        {
            _TrustedCerts.Add(cw);
        }

        /// <summary>
        /// Returns a log of INFO, WARN and ERROR lines. Only a missing input file throws; native
        /// failures become ERROR lines. Both certificate lists are cleared before returning, so
        /// certificates must be added again before the next call.
        /// </summary>
        public string CreateSA()
        {
            string output = "";

            try
            {
                checkAllInputFilesExist();
            }
            catch (FileNotFoundException)
            {
                throw;
            }

            // With no trusted certificates, the platform methods skip loading and validation, and
            // recipients are added unchecked.
            if (_TrustedCerts.Count == 0)
                output += "WARN: No trusted certificates specified. Recipients certificates verification disabled." + Environment.NewLine;

            tProgPack_ErrorCodes error;
            // Any platform other than Linux uses the .dll set. The value 1024 is the character
            // capacity of each text buffer passed to the library.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                error = CreateSecuredAppLinux(ref output, 1024);
            }
            else
            {
                error = CreateSecuredAppWindows(ref output, 1024);
            }

            // The error code is written by name; a failing build might log "ERROR: PROG locking
            // failed with error ProgPack_ZipFailed".
            output += (error == tProgPack_ErrorCodes.ProgPack_Result_Ok) ? "INFO: Locked PROG written to " + AppOutFile.FullName + Environment.NewLine : $"ERROR: PROG locking failed with error {error}" + Environment.NewLine;
            
            _DeviceCerts.Clear();
            _TrustedCerts.Clear();

            return output;
        }

        /// <summary>
        /// SelectedApp must be set. The check covers the program file and every device and trusted
        /// certificate file, and throws for the first one missing.
        /// </summary>
        private void checkAllInputFilesExist()
        {
            if (!SelectedApp.Exists)
                throw new FileNotFoundException("File not found", SelectedApp.FullName);

            foreach (var cert in _DeviceCerts.Concat(_TrustedCerts))
            {
                if (!File.Exists(cert.FullFileName))
                    throw new FileNotFoundException("File not found", cert.FullFileName);
            }
        }

        /// <summary>
        /// Validation results are only logged, so a recipient that fails validation is still added.
        /// The header is named after the output file. Both reset calls run after every build,
        /// whatever its result.
        /// </summary>
        private tProgPack_ErrorCodes CreateSecuredAppLinux(ref string output, int defaultCapacity)
		{
            if (_TrustedCerts.Count > 0)
            {
                LoadTrustedCerts(ref output, defaultCapacity, true);
                ValidateRecipients(ref output, defaultCapacity, true);
            }

			ProgLockAddLockedHeaderSo(AppOutFile.Name, "Locked PROG");
			foreach (var cert in _DeviceCerts)
			{
				ProgLockAddRecipientSo(cert.FullFileName, "");
			}

			tProgPack_ErrorCodes error = ProgLockBuildProgSo(SelectedApp.FullName, AppOutFile.FullName);

			ProgLockClearSo();
			ProgLockUnloadTrustedCertsSo();

			return error;
		}

		/// <summary>
		/// Windows counterpart of CreateSecuredAppLinux, with the same order of calls.
		/// </summary>
		private tProgPack_ErrorCodes CreateSecuredAppWindows(ref string output, int defaultCapacity)
		{
            if (_TrustedCerts.Count > 0)
            {
                LoadTrustedCerts(ref output, defaultCapacity, false);
                ValidateRecipients(ref output, defaultCapacity, false);
            }

			ProgLockAddLockedHeaderDll(AppOutFile.Name, "Locked PROG");
			foreach (var cert in _DeviceCerts)
			{
				ProgLockAddRecipientDll(cert.FullFileName, "");
			}

			tProgPack_ErrorCodes error = ProgLockBuildProgDll(SelectedApp.FullName, AppOutFile.FullName);

			ProgLockClearDll();
			ProgLockUnloadTrustedCertsDll();

			return error;
		}

        /// <summary>
        /// Each trusted file is loaded separately. On success, the text the library wrote to the
        /// buffer is logged; otherwise a parse error line is logged. The two counts are not used.
        /// </summary>
        private void LoadTrustedCerts(ref string output, int defaultCapacity, bool isLinux)
		{
			output += "INFO: Loading trusted certificates..." + Environment.NewLine;
			foreach (var cert in _TrustedCerts)
			{
				output += "  [" + cert.FileName + "]" + Environment.NewLine;

				int allCnt = 0;
				int retCnt = 0;
                StringBuilder sb = new StringBuilder(defaultCapacity);
                tX509Validation_ErrorCodes error = (isLinux) ? ProgLockLoadTrustedCertsSo(cert.FullFileName, sb, sb.Capacity, ref allCnt, ref retCnt) :
                                                                ProgLockLoadTrustedCertsDll(cert.FullFileName, sb, sb.Capacity, ref allCnt, ref retCnt);
                output += (error == tX509Validation_ErrorCodes.X509Validation_Result_Ok) ? "  " + sb.ToString() + Environment.NewLine : "  ERROR: File parsing failed" + Environment.NewLine;

			}
		}

        /// <summary>
        /// Runs after LoadTrustedCerts, so each device certificate is checked against the trusted
        /// set loaded just before; on failure the library's cause text is logged.
        /// </summary>
        private void ValidateRecipients(ref string output, int defaultCapacity, bool isLinux)
        {
			output += "INFO: Recipients certificates validation..." + Environment.NewLine;
			foreach (var cert in _DeviceCerts)
			{
				output += "  [" + cert.FileName + "]" + Environment.NewLine;
				output += "  " + cert.SubjectDN + Environment.NewLine;
				StringBuilder sb = new StringBuilder(defaultCapacity);
				var val_error = (isLinux) ? ProgLockVerifyCertSo(cert.FullFileName, sb, sb.Capacity) :
                                            ProgLockVerifyCertDll(cert.FullFileName, sb, sb.Capacity);
				if (val_error != tX509Validation_ErrorCodes.X509Validation_Result_Ok)
					output += "  ERROR: Validation failed: " + sb.ToString() + Environment.NewLine;
			}
		}

        /// <summary>
        /// Inserts "_LOCKED" before the last dot in the string, or appends it when there is none:
        /// "app.prog" becomes "app_LOCKED.prog", and "app" becomes "app_LOCKED".
        /// </summary>
        public static string CreateOutputFile(string inputFile)
        {
            int i = inputFile.LastIndexOf(".", inputFile.Length - 1, inputFile.Length, StringComparison.OrdinalIgnoreCase);
            if (i == -1) i = inputFile.Length;  
            return inputFile.Insert(i, "_LOCKED");
        }

        /// <summary>
        /// Reads trimmed lines until one starts with END_READABLE_SECTION or the file ends. Once a
        /// "RECIPIENTS": line has been seen, each "SUBJECT": line adds the second colon-separated
        /// field of its CN.
        /// </summary>
        public static List<string> ExtractRecipientSerialNums(string file)
        {
            var result = new List<string>();
            using (StreamReader sr = new StreamReader(file))
            {
                bool foundRecipients = false;
                string line = sr.ReadLine()?.Trim();
                while ((line != null) && (!line.StartsWith("END_READABLE_SECTION")))
                {
                    if (! foundRecipients && line.StartsWith("\"RECIPIENTS\":") )
                    {
                        foundRecipients = true;
                    }

                    if (foundRecipients && line.StartsWith("\"SUBJECT\":"))
                    {
                        string scratch;
                        string tmp = line;
                        // Skips the 10-character key plus one more character, normally the space.
                        // For example, "SUBJECT": "CN=Dev:1234, O=Org" trims to CN=Dev:1234,
                        // O=Org, which gives the CN "Dev:1234" and then "1234".
                        int startSubject = "\"SUBJECT\":".Length + 1;
                        scratch = CertificateWrapper.GetCNFromCommaSeparatedStr(tmp.Substring( startSubject, tmp.Length - startSubject).Trim().Trim(new char[] { '"' })).Split(':')[1];

                        result.Add(scratch);
                    }

                    line = sr.ReadLine()?.Trim();
                }
            }

            return result;
        }

        /// <summary>
        /// The class holds no unmanaged handles itself, so this only suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
