/*
 * Connects to port 22 of a host with the Chilkat Ssh component, reads the host key fingerprint,
 * and asks a PkiService whether that fingerprint is approved for the address. The outcome is
 * reported as a FingerprintStatus. If unlocking the component or connecting fails, the fingerprint
 * is not read and ERROR is reported with the component's error text. The PkiService created for
 * the check is handed back through an out parameter, or null when no check ran.
 */
using Chilkat;
using PkiCache.Core;

namespace SecureShell
{
    public class Fingerprint
    {
        /// <summary>
        /// Negative values mark failures and positive values mark verification, so IsVerified
        /// accepts only the two positive members.
        /// </summary>
        public enum FingerprintStatus
        {
            REJECTED = -2,
            ERROR = -1,
            UNVERIFIED = 0,
            VERIFIED_NOT_CACHED = 1,
            VERIFIED_AND_CACHED = 2
        };

        public static bool IsVerified(FingerprintStatus status)
        {
            switch (status) {
                case FingerprintStatus.VERIFIED_NOT_CACHED: case FingerprintStatus.VERIFIED_AND_CACHED:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only ERROR, UNVERIFIED and VERIFIED_AND_CACHED are produced here.
        /// </summary>
        public static FingerprintStatus CheckFingerprint(string IPAddress, out string fingerprint, out string errorMessage, out PkiService? pkiService)
        {
            FingerprintStatus fs = FingerprintStatus.UNVERIFIED;
            errorMessage = "";
            fingerprint = "";
            pkiService = null;

            Ssh ssh = new();
            if (!ssh.UnlockComponent("CHILKAT_UNLOCK_CODE_PLACEHOLDER"))
            {
                fs = FingerprintStatus.ERROR;
                errorMessage = ssh.LastErrorText;
            }
            // An empty errorMessage is what shows that unlocking succeeded, so the connect attempt
            // is skipped after an unlock failure that set error text.
            if (string.IsNullOrEmpty(errorMessage) && !ssh.Connect(IPAddress, 22))
            {
                fs = FingerprintStatus.ERROR;
                errorMessage = "Unable to establish connection." + Environment.NewLine + ssh.LastErrorText;
            }
            if (fs != FingerprintStatus.ERROR)
            {
                fingerprint = ssh.HostKeyFingerprint;
                // On non-Linux hosts an empty folder string is passed to PkiService.
                string programDataFolder = OperatingSystem.IsLinux() ? Utility.ObtanixProgramDataFolder : "";
                pkiService = new PkiService(programDataFolder);

                switch (pkiService.IsApprovedFingerprint(fingerprint, IPAddress))
                {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'PkiService.IsApprovedFingerprint()' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                    case true:
                        fs = FingerprintStatus.VERIFIED_AND_CACHED;
                        break;
                    default:
                        fs = FingerprintStatus.UNVERIFIED;
                        errorMessage = "Control PKI fingerprint (" + fingerprint + ") not verified";
                        break;
#pragma warning restore CA1416
                }
            }
            // Disconnect runs on every path, including after a failed unlock or connect.
            ssh.Disconnect();
            return fs;
        }
    }
}
