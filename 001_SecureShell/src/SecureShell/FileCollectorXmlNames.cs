/*
 * Declares the names persisted in the file collection configuration XML, grouped by section: purge
 * options, default collectors, default credentials, default source folders, default options, and
 * the entries describing each control.
 */
using System.Xml;
using System.Xml.Serialization;

namespace SecureShell
{
	// These are the persisted names within the Configuration XML file
	//
	public static class FileCollectorXmlNames
	{
		#region Xml Names
		/// <summary>
		/// Each value is the name stored in the XML, so changing a value stops existing files from
		/// matching, while identifiers can be renamed freely. Being const, the strings are copied
		/// into referencing assemblies at compile time, and those assemblies must be rebuilt after
		/// a value changes.
		/// </summary>
		public const string FileCollectionConfiguration			= "FileCollectionConfiguration";
		
		// DatalogPurgeOptions
		public const string DatalogPurgeOptions					= "DatalogPurgeOptions";
		public const string PurgeFilePattern					= "PurgeFilePattern";
		public const string MinGBFreeForAutoPurging				= "MinGBFreeForAutoPurging";
		public const string PurgeFileMinDays					= "PurgeFileMinDays";
		public const string PurgeMaxBatchSize					= "PurgeMaxBatchSize";

		// DefaultCollectors
		public const string DefaultCollectors					= "DefaultCollectors";
		public const string CollectDatalogFiles					= "CollectDatalogFiles";
		public const string CollectApplicationFiles				= "CollectApplicationFiles";
		public const string CollectSystemLogFiles				= "CollectSystemLogFiles";
		public const string CollectSettingsFiles				= "CollectSettingsFiles";

		// DefaultCredentials
		public const string DefaultCredentials					= "DefaultCredentials";
		public const string AccountName							= "AccountName";
		public const string AccountPasswordEncrypted			= "AccountPasswordEncrypted";

		// DefaultSourceFolders
		public const string DefaultSourceFolders				= "DefaultSourceFolders";
		public const string ApplicationFolder					= "ApplicationFolder";
		public const string ApplicationDataFolder				= "ApplicationDataFolder";
		public const string NvDatalogFolder						= "NvDatalogFolder";
		public const string RamDatalogFolder					= "RamDatalogFolder";
		public const string SystemLogsFolder					= "SystemLogsFolder";

		// DefaultOptions
		public const string DefaultOptions						= "DefaultOptions";
		public const string UpdateIntervalSeconds				= "UpdateIntervalSeconds";
		public const string MinSystemInfoCreationMinutes		= "MinSystemInfoCreationMinutes";
		public const string DatalogDeleteFiles					= "DatalogDeleteFiles";
		public const string DatalogGroupInDestPath				= "DatalogGroupInDestPath";
		public const string DatalogDateInDestPath				= "DatalogDateInDestPath";
		public const string ControlTimeIsUTC					= "ControlTimeIsUTC";
		public const string LogFilenamesNotLocalized 			= "LogFilenamesNotLocalized";
		public const string NotifyControlUponCollection			= "NotifyControlUponCollection";

		/// <summary>
		/// Controls and Control are separate names, plural and singular.
		/// </summary>
		public const string Controls							= "Controls";
		public const string Control								= "Control";
		/// <summary>
		/// The stored name is "Name", not the identifier's text.
		/// </summary>
		public const string ControlName							= "Name";
		public const string IP									= "IP";
		public const string BackupIP							= "BackupIP";
		public const string Protocol							= "Protocol";
		public const string GroupName							= "GroupName";
		public const string IsDefaultConfiguration				= "IsDefaultConfiguration";
		public const string UncachedPkiFingerprintWarning       = "UncachedPkiFingerprintWarning";
		public const string SettingsCollectionTime			    = "SettingsCollectionTime";
		#endregion
	}
}
