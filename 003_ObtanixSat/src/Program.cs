/*
 * Command-line entry point that turns flag-and-value arguments into a filled SecuredApp and prints
 * the text returned by CreateSA. Parse walks the arguments in order: a flag sets ArgFlag, and
 * every following non-flag argument is handled according to that flag, updating the static
 * completion flags. IsComplete then decides whether locking can run, and Main converts the known
 * exception types into a message followed by usage text.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Obtanix.Sat
{
    public static class Program
    {
        /// <summary>
        /// Holds the last flag seen: 1 device, 2 trusted, 3 control group, 4 input, 5 output, and 0
        /// before any flag.
        /// </summary>
        private static int ArgFlag { get; set; }
        private static bool DeviceCertSet { get; set; }
        private static bool CGset { get; set; }
        private static bool OutSet { get; set; }
        private static bool InSet { get; set; }
        public static SecuredApp SecuredApp { get; private set; }

        private static void Main(string[] args)
        {
            // Created before parsing because HandleArgument adds certificates and files straight
            // into it.
            SecuredApp = new SecuredApp();

            // Only the five exception types caught below become usage text; any other exception
            // propagates out of Main.
            try
            {
                Parse(args);

                if (IsComplete())
                {
                    Console.Write(SecuredApp.CreateSA());
                }
                else
                {
                    throw new ArgumentException($"One of the arguments is missing. Please follow instructions below.\n");
                }
            }
            catch (InvalidCertificateException e) { ShowUsage($"Invalid certificate provided: {e.Message}"); }
            catch (InvalidControlGroupException e) { ShowUsage($"Invalid control group provided: {e.Message}"); }
            catch (ArgumentException e) { ShowUsage(e.Message); }
            catch (FileNotFoundException e) { ShowUsage($"File not found: {e.Message}"); }
            catch (ImproperStateException) { ShowUsage($"Unexpected error occurred, please try again. If this error persists, please reinstall SAT."); }
        }

        private static void Parse(string[] args)
        {
            // Example: "-device a.crt b.crt -input x.prog" sets ArgFlag to 1, imports both
            // certificates, then sets 4 and selects x.prog; a value before any flag reaches the
            // default case and throws.
            for (int i = 0; i < args.Length; i++)
            {
                if (!SetFlag(args[i])) // not setting the flag, value should be the value for the flag that was set on prior iteration
                    try
                    {
                        HandleArgument(args[i]);
                    }
                    catch (InvalidOperationException e)
                    {
                        // Wrapped so that Main reports it with the generic message instead of
                        // letting it escape.
                        throw new ImproperStateException("InvOp", e);
                    }
            }
        }

        private static void HandleArgument(string arg)
        {
            // Built before the switch so that each case can check existence and pass the same
            // FileInfo on.
            var arguFile = new FileInfo(arg);

            switch (ArgFlag)
            {
                case 1: // Device certificate
                    // Checked outside the try so that a missing file reaches Main as
                    // FileNotFoundException instead of being turned into
                    // InvalidCertificateException by the bare catch.
                    if (!arguFile.Exists) { throw new FileNotFoundException(arguFile.FullName); }
                    try
                    {
                        CertificateWrapper.ImportCertificate(
                            SecuredApp._DeviceCerts,
                            CertificateWrapper.CertType.Device,
                            arguFile);
                        // Set only after a successful import; a duplicate only prints a warning
                        // and leaves the flag as it was.
                        DeviceCertSet = true;
                    }
                    catch (CertificateAlreadyImportedException ci)
                    {
                        Console.WriteLine("WARN: Duplicate certificate ignored: "
                                          + arguFile.Name + Environment.NewLine);
                    }
                    catch
                    {
                        // Any other failure, such as a file that does not parse as a certificate,
                        // is reported with the argument as the message.
                        throw new InvalidCertificateException(arg);
                    }
                    break;

                case 2: // Trusted certificate
                    if (!arguFile.Exists) { throw new FileNotFoundException(arguFile.FullName); }
                    try
                    {
                        // Trusted certificates set no completion flag because they are optional
                        // for locking.
                        CertificateWrapper.ImportCertificate(
                            SecuredApp._TrustedCerts,
                            CertificateWrapper.CertType.Trusted,
                            arguFile);
                    }
                    catch (CertificateAlreadyImportedException ci)
                    {
                        Console.WriteLine("WARN: Duplicate certificate ignored: "
                                          + arguFile.Name + Environment.NewLine);
                    }
                    catch
                    {
                        throw new InvalidCertificateException(arg);
                    }
                    break;

                case 3: // Control Group
                    if (!arguFile.Exists) { throw new FileNotFoundException(arguFile.FullName); }
                    try
                    {
                        // The group's wrappers point at files extracted to a temporary folder;
                        // each is re-imported from that path so that duplicates of certificates
                        // from earlier -device or -cg arguments are skipped with a warning.
                        var c = ControlGroup.Import(new FileInfo(arg));
                        foreach (var device in c.DeviceCertList)
                        {
                            try
                            {
                                CertificateWrapper.ImportCertificate(SecuredApp._DeviceCerts, device.Type, new FileInfo(device.FullFileName));
                            }
                            catch (CertificateAlreadyImportedException ci)
                            {
                                Console.WriteLine("WARN: Duplicate certificate ignored: "
                                    + device.FileName + Environment.NewLine);
                            }
                        }
                        foreach (var trusted in c.TrustedCertList)
                        {
                            try
                            {
                                CertificateWrapper.ImportCertificate(SecuredApp._TrustedCerts, trusted.Type, new FileInfo(trusted.FullFileName));
                            }
                            catch (CertificateAlreadyImportedException ci)
                            {
                                Console.WriteLine("WARN: Duplicate certificate ignored: "
                                    + trusted.FileName + Environment.NewLine);
                            }
                        }
                        // Set even when the group added no new device certificates, which still
                        // satisfies IsComplete.
                        CGset = true;

                    }
                    catch
                    {
                        // Any failure other than a handled duplicate, including a malformed
                        // archive or a duplicate inside the group's own folders, is reported as an
                        // invalid control group.
                        throw new InvalidControlGroupException(arg);
                    }
                    break;

                case 4: // Application (selected app)
                    if (!arguFile.Exists) { throw new FileNotFoundException(arguFile.FullName); }
                    // A later -input value replaces the earlier one.
                    SecuredApp.SelectedApp = arguFile;
                    InSet = true;
                    break;

                case 5: // Output file
                    // The output path is not checked for existence; the native build writes to it.
                    SecuredApp.AppOutFile = new FileInfo(arg);
                    OutSet = true;
                    break;

                default:
                    throw new ArgumentException("Unknown argument: " + arg);
            }
        }

        private static bool SetFlag(string arg)
        {
            // Flags match exactly and case-sensitively; anything else is treated as a value for
            // the current flag.
            if (arg.Equals("-device")) { ArgFlag = 1; return true; }
            if (arg.Equals("-trusted")) { ArgFlag = 2; return true; }
            if (arg.Equals("-cg")) { ArgFlag = 3; return true; }
            if (arg.Equals("-input")) { ArgFlag = 4; return true; }
            if (arg.Equals("-output")) { ArgFlag = 5; return true; }
            return false;
        }

        private static bool IsComplete()
        {
            // Command has either a local device cert or a control group,
            // and an input file and output file
            bool ret = false;
            // Example: "-input a.prog -output b.prog -trusted t.crt" returns false because neither
            // a device certificate nor a control group was set.
            if (InSet && OutSet)
                if (DeviceCertSet || CGset)
                    ret = true;
            return ret;
        }

        private static void ShowUsage(string errorMessage)
        {
            var sb = new StringBuilder();
            // Picks the executable name shown in the examples from the running OS.
            var cmdName = RuntimeInformation.IsOSPlatform(OSPlatform.Linux)?"sat_cmd":"sat_cmd.exe";
            sb.AppendLine(errorMessage);
            sb.AppendLine();
            sb.AppendLine("Usage:");
            sb.AppendLine($"{cmdName} -input app.prog -output app_LOCKED.prog -device device.crt");
            sb.AppendLine($"{cmdName} -input app.prog -output app_LOCKED.prog -device device.crt -trusted trusted.crt");
            sb.AppendLine($"{cmdName} -input app.prog -output app_LOCKED.prog -device device1.crt device2.crt -trusted trusted1.crt trusted2.crt");
            sb.AppendLine($"{cmdName} -input app.prog -output app_LOCKED.prog -cg controlGroup1.cg");
            sb.AppendLine($"{cmdName} -input app.prog -output app_LOCKED.prog -device device.crt -cg controlGroup1.cg");
            sb.AppendLine($"Where:");
            sb.AppendLine($"-input <Application .prog filename>");
            sb.AppendLine($"-output <Secured application .prog filename>");
            sb.AppendLine($"-device <Device Certificate File .crt filename>");
            sb.AppendLine($"-trusted <Trusted Certificate File .crt filename>");
            sb.AppendLine($"-cg <Control Group .cg filename>");
            sb.AppendLine($"Note: At least one valid -device or -cg argument is required.");
            Console.WriteLine(sb);
        }
    }
}
