/*
 * Holds the collector's default settings as public, writable static fields. They cover which file
 * groups to collect, the polling interval, the account and folder paths, the datalog destination
 * layout, purge thresholds and notification flags. Any code can replace a value at run time. The
 * fields derived from ApplicationFolder below take their value once, when the type initializes.
 */
using System;

namespace FileCollector
{
	static class DefaultConfiguration
	{
        public static bool CollectDatalogFiles = false;
        public static bool CollectSystemLogFiles = false;
        /// <summary>
        /// The value is a count of seconds, as the name says.
        /// </summary>
        public static int UpdateIntervalSeconds = 5;
        public static bool CollectApplicationFiles = false;
        public static bool CollectSettingsFiles = false;

        public static string AccountName = "Datalog";
        public static string AccountPasswordEncrypted = "ENCRYPTED_PASSWORD_PLACEHOLDER";
        public static string ApplicationFolder = "/HD1/Obtanix/Applications";
        /// <summary>
        /// Static initializers run in textual order, so these take ApplicationFolder's value at
        /// type initialization. RamDatalogFolder becomes "/HD1/Obtanix/Applications/RamLog", and
        /// later changes to ApplicationFolder do not carry over.
        /// </summary>
        public static string ApplicationDataFolder = ApplicationFolder;
        public static string NvDatalogFolder = ApplicationFolder;
        public static string RamDatalogFolder = ApplicationFolder + "/RamLog";
        public static string SystemLogsFolder = "/HD1Flash/Logs";

        public static bool DatalogDeleteFiles = false;
        public static bool DatalogGroupInDestPath = false;
        public static bool DatalogDateInDestPath = false;
        public static bool ControlTimeIsUTC = false;

        /// <summary>
        /// This is a wildcard pattern that matches any file ending in ".log".
        /// </summary>
        public static string PurgeFilePattern = "*.log";
        /// <summary>
        /// The unit of each purge threshold follows its field name: gigabytes free, file age in
        /// days, and files per batch.
        /// </summary>
        public static int MinGBFreeForAutoPurging = 1;
        public static int PurgeFileMinDays = 30;
        public static int PurgeMaxBatchSize = 5;

        public static bool LogFilenamesNotLocalized = false;
        public static int MinSystemInfoCreationMinutes = 15;
        /// <summary>
        /// One minute, stored as a TimeSpan rather than as a count like the interval fields above.
        /// </summary>
        public static TimeSpan SettingsCollectionTime = TimeSpan.FromMinutes(1);

        public static bool NotifyControlUponCollection = false;
    }
}
