/*
 * Holds shared ping settings: a fixed ASCII payload, a timeout the pollers adjust within set
 * bounds, and options with a TTL of 64 and the don't-fragment flag set. BUFFER builds a new byte
 * array on every read.
 */
using System.Net.NetworkInformation;
using System.Text;

namespace SecureShell
{
    public static class PingProperties
    {
        private const string DATA = "Obtanix AppManager control ping";
        private static int _timeout = DEFAULT_TIMEOUT;

        public const int DEFAULT_TIMEOUT = 2500;
        public const int MINIMUM_TIMEOUT = 500;
        public const int MAXIMUM_TIMEOUT = 30000;

        public static int Timeout { get => _timeout; set => _timeout = value; }
        public static byte[] BUFFER { get => Encoding.ASCII.GetBytes(DATA); }
        public static readonly PingOptions OPTIONS = new(64, true);
    }
}
