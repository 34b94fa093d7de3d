/*
 * Provides the progress messages shown while long tasks run, as fixed strings plus four functions
 * that add a plural "s" when asked. For example, RemovingProgfiles(true) gives "Removing requested
 * program files...".
 */
using System;
using BelroVia.Views;

namespace ZalvaniaManager
{
	public static class TaskStatusStrings
	{
		public const String Idle =                         "";
		public const String InitializingSession =          "Initializing session. Please wait...";
		public const String CreatingSystemArchive =        "Creating system archive. Please wait...";
		public const String CreatingSystemBackup =         "Backing up system to archive. Please wait...";
		public const String RestoringSystemFromArchive =   "Restoring system from archive. Please wait...";

		public const String RetrievingNetworkInfo =        "Retrieving network configuration information. Please wait...";
		public const String RetrievingModuleInfo =         "Retrieving module layout information. Please wait...";
		public const String RetrievingControlInfo =        "Retrieving control information. Please wait...";
		public const String RetrievingAccountInfo =        "Retrieving account information. Please wait...";
		public const String RetrievingCertificateFiles =   "Retrieving certificate files. Please wait...";
		public const String RetrievingSystemLogfiles =     "Retrieving system log files. Please wait...";
		/// <summary>
		/// Kept on a separate line because the message is long. The text is constant like the
		/// others.
		/// </summary>
		public const String RetrievingRTNInfo = 
			"Enabling network address translation and retrieving RTN information. Please wait...";


		public const String RegisteringProgramFiles =      "Registering application files. Please wait...";
		public const String UpdatingAccounts =             "Updating accounts. Please wait...";

		/// <summary>
		/// plural defaults to false, so a call with no argument gives the singular "file".
		/// </summary>
		public static String RemovingProgfiles(bool plural =false) => $"Removing requested program file{(plural? "s": "")}...";
		public static String RenamingTransferredfiles(bool plural =false) => $"Renaming transferred file{(plural? "s": "")}...";
		public static String TimeStampingfiles(bool plural =false) => $"Setting timestamp of transferred file{(plural? "s": "")}. Please wait...";
		public static String RegisteringProgfiles(bool plural =false) => $"Registering transferred program file{(plural? "s": "")}. Please wait...";
	}
}
