/*
 * Holds default settings as public static mutable fields, grouped as root, security, datalog and
 * purging values, so any caller can reassign them at runtime.
 */
namespace FileCollector
{
    internal static class DefaultConfiguration
    {
        // Root settings.
        public static bool CollectDatalogFiles = false;
        public static bool CollectSystemLogFiles = false;
        public static bool CollectApplicationFiles = false;
        public static bool DatalogDeleteFiles = false;
        public static bool DatalogGroupInDestPath = false;
        public static bool DatalogDateInDestPath = false;
        public static bool ControlTimeIsUTC = false;
        public static bool LogFilenamesNotLocalized = false;
        public static bool NotifyControlUponCollection = false;
        public static int UpdateIntervalSeconds = 5;
        public static int MinSystemInfoCreationMinutes = 15;

        // Security settings.
        public static string AccountName = "Datalog";
        public static string AccountPasswordEncrypted = "<ENCRYPTED_ACCOUNT_PASSWORD>";

        // Datalog settings.
        public static string ApplicationFolder = "/HD1/Obtanix/Applications";
        /// <summary>
        /// Static initializers run in textual order, so ApplicationFolder must stay declared above
        /// this line; the value is copied once at type initialization, so later changes to
        /// ApplicationFolder don't reach this field or RamDatalogFolder.
        /// </summary>
        public static string NvDatalogFolder = ApplicationFolder;
        /// <summary>
        /// With the default ApplicationFolder this yields /HD1/Obtanix/Applications/RamLog.
        /// </summary>
        public static string RamDatalogFolder = ApplicationFolder + "/RamLog";
        public static string SystemLogsFolder = "/HD1Flash/Logs";
        public static string PurgeFilePattern = "*.log";
        public static int MinGBFreeForAutoPurging = 1;

        // Purging settings.
        public static int PurgeFileMinDays = 30;
        public static int PurgeMaxBatchSize = 5;
    }
}
