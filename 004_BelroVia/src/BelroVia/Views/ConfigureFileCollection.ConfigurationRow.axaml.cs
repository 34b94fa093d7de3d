/*
 * Defines, as part of the ConfigureFileCollection window, the per-control configuration row model,
 * its validation, the values new rows fall back on, the column header texts and the builders for
 * icon cells. Defaults answers each setting from the row flagged IsDefaultConfiguration in the
 * window's ConfigurationList when Instance exists and such a row is found; otherwise it answers
 * from its own static fields. ReportErrors checks one row against fixed rules and against the
 * other rows of the same list, appending readable messages. The icon builders bind an image's
 * visibility to a boolean row property, so each cell shows its icon only while that property is
 * true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.Data.Common;
using System.Security.Cryptography;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ZalvaniaManager;
using SecureShell;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace BelroVia.Views;

public partial class ConfigureFileCollection : Window
{
    private const string AssetBaseUri = "avares://AppManager";

    /// <summary>
    /// Source of starting values: a row marked as default wins; the static fields below are used
    /// only while no such row exists.
    /// </summary>
    private class Defaults
    {
        private static int _updateInterval = 15;
        private static int _minimumSystemInfoCreationMinutes = 15;
        private static bool _collectDatalogFiles = true;
        private static bool _collectApplicationFiles = false;
        private static bool _collectSystemlogFiles = false;
        private static bool _collectSettingsFiles = false;
        private static bool _includeDateInPath = false;
        private static bool _includeGroupInPath = true;
        private static bool _datalogDeleteFiles = false;
        private static bool _controlTimeIsUTC = true;
        private static bool _datalogFilenamesNotLocalized = false;
        private static bool _notifyControlUponCollection = false;
        private static string _protocol = "SFTP";
        private static string _accountName = "Datalog";
        private static string _accountPasswordEncrypted = "ENCRYPTED_PASSWORD_PLACEHOLDER";
        private static string _applicationFolder = "/mnt/ramdrive/public/progfiles/";
        private static string _applicationDataFolder = "/mnt/ramdrive/public/applications/";
        private static string _ramDatalogFolder = ControlInterface.DEFAULT_XT_RAMLOG_FOLDER;
        private static string _nvDatalogFolder = "/mnt/ramdrive/public/applications/";
        private static string _systemlogsFolder = "/var/log/";

        public const string PurgeFilePattern = "*.log";
        public const string MinGBFreeForAutoPurging = "10";     // GB
        public const string PurgeFileMinDays = "30";            // days
        public const string PurgeMaxBatchSize = "5";            // files

        /// <summary>
        /// ControlName and IP start as the NOT_SPECIFIED marker, which ReportErrors rejects for
        /// ControlName, so a name left untouched is flagged. Group and BackupIP start empty; an
        /// empty BackupIP passes validation because it is optional.
        /// </summary>
        public static string ControlName { get { return ConfigurationRow.NOT_SPECIFIED; } }
        public static string IP { get { return ConfigurationRow.NOT_SPECIFIED; } }
        public static string Group { get { return ""; } }
        public static string BackupIP { get { return ""; } }

        /// <summary>
        /// Null when the window Instance is null or no row is flagged. If several rows are flagged,
        /// the first in list order is used.
        /// </summary>
        public static ConfigurationRow? DefaultRow
        {
            get
            {
                var config = ConfigureFileCollection.Instance;
                return config?.ConfigurationList.FirstOrDefault(row => row.IsDefaultConfiguration);
            }
        }

        /// <summary>
        /// One-based position of the default row: FindIndex gives -1 when nothing is flagged, so
        /// the result is 0, the same as when Instance is null. A default row at index 2 yields 3.
        /// </summary>
        public static int DefaultRowNumber
        {
            get
            {
                if (Instance != null)
                    return Instance.ConfigurationList.ToList().FindIndex(row => row != null && row.IsDefaultConfiguration) + 1;
                else
                    return 0;
            }
        }

        /// <summary>
        /// Getters read the default row first. Setters write only the static field, so a value set
        /// here shows up only while no row is flagged as default. For example, after UpdateInterval
        /// = 30 the getter still returns the default row's value, e.g. 15, until that row loses its
        /// flag.
        /// </summary>
        public static int UpdateInterval { get { return DefaultRow?.UpdateInterval ?? _updateInterval; } set { _updateInterval = value; } }
        public static int MinimumSystemInfoCreationMinutes { get { return DefaultRow?.MinimumSystemInfoCreationMinutes ?? _minimumSystemInfoCreationMinutes; } set { _minimumSystemInfoCreationMinutes = value; } }

        public static bool CollectDatalogFiles { get { return DefaultRow?.CollectDatalogFiles ?? _collectDatalogFiles; } set { _collectDatalogFiles = value; } }
        public static bool CollectApplicationFiles { get { return DefaultRow?.CollectApplicationFiles ?? _collectApplicationFiles; } set { _collectApplicationFiles = value; } }
        public static bool CollectSystemlogFiles { get { return DefaultRow?.CollectSystemlogFiles ?? _collectSystemlogFiles; } set { _collectSystemlogFiles = value; } }
        public static bool CollectSettingsFiles { get { return DefaultRow?.CollectSettingsFiles ?? _collectSettingsFiles; } set { _collectSettingsFiles = value; } }

        public static bool IncludeDateInPath { get { return DefaultRow?.IncludeDateInPath ?? _includeDateInPath; } set { _includeDateInPath = value; } }
        public static bool IncludeGroupInPath { get { return DefaultRow?.IncludeGroupInPath ?? _includeGroupInPath; } set { _includeGroupInPath = value; } }
        public static bool DatalogDeleteFiles { get { return DefaultRow?.DatalogDeleteFiles ?? _datalogDeleteFiles; } set { _datalogDeleteFiles = value; } }
        public static bool ControlTimeIsUTC { get { return DefaultRow?.ControlTimeIsUTC ?? _controlTimeIsUTC; } set { _controlTimeIsUTC = value; } }
        public static bool DatalogFilenamesNotLocalized { get { return DefaultRow?.DatalogFilenamesNotLocalized ?? _datalogFilenamesNotLocalized; } set { _datalogFilenamesNotLocalized = value; } }

        public static bool NotifyControlUponCollection { get { return DefaultRow?.NotifyControlUponCollection ?? _notifyControlUponCollection; } set { _notifyControlUponCollection = value; } }

        public static string Protocol { get { return DefaultRow?.Protocol ?? _protocol; } set { _protocol = value; } }
        public static string AccountName { get { return DefaultRow?.AccountName ?? _accountName; } set { _accountName = value; } }
        public static string AccountPasswordEncrypted { get { return DefaultRow?.AccountPasswordEncrypted ?? _accountPasswordEncrypted; } set { _accountPasswordEncrypted = value; } }
        public static string ApplicationFolder { get { return DefaultRow?.ApplicationFolder ?? _applicationFolder; } set { _applicationFolder = value; } }
        public static string ApplicationDataFolder { get { return DefaultRow?.ApplicationDataFolder ?? _applicationDataFolder; } set { _applicationDataFolder = value; } }
        public static string RamDatalogFolder { get { return DefaultRow?.RamDatalogFolder ?? _ramDatalogFolder; } set { _ramDatalogFolder = value; } }
        public static string NvDatalogFolder { get { return DefaultRow?.NvDatalogFolder ?? _nvDatalogFolder; } set { _nvDatalogFolder = value; } }
        public static string SystemLogsFolder { get { return DefaultRow?.SystemlogsFolder ?? _systemlogsFolder; } set { _systemlogsFolder = value; } }
    }

    /// <summary>
    /// One control's collection settings. The boolean properties are referenced by nameof as
    /// binding paths in the icon builders below.
    /// </summary>
    public class ConfigurationRow
    {
        public const string NOT_SPECIFIED = "<not specified>";

        /// <summary>
        /// Inclusive range for UpdateInterval in seconds, as stated in the error text: 1 and 6000
        /// pass, 0 and 6001 fail.
        /// </summary>
        private const int MIN_UPDATE_INTERVAL = 1;
        private const int MAX_UPDATE_INTERVAL = 6000;

        /// <summary>
        /// Inclusive range in minutes; 1440 is one day.
        /// </summary>
        private const int MIN_SYSTEM_INFO_CREATION_MINUTES = 1;
        private const int MAX_SYSTEM_INFO_CREATION_MINUTES = 1440;

        /// <summary>
        /// Only the two flags are set here. The string properties stay null until assigned, so a
        /// bare new row fails every IsNullOrEmpty check in ReportErrors.
        /// </summary>
        public ConfigurationRow()
        {
            IsDefaultConfiguration = false;

            UncachedPkiFingerprint = false;
        }

        public string ControlName { get; set; }
        public string IP { get; set; }
        public string BackupIP { get; set; }

        public bool IsDefaultConfiguration { get; set; }

        public bool UncachedPkiFingerprint { get; set; }

        public bool CollectDatalogFiles { get; set; }
        public bool CollectApplicationFiles { get; set; }
        public bool CollectSystemlogFiles { get; set; }
        public bool CollectSettingsFiles { get; set; }

        public bool IncludeGroupInPath { get; set; }
        public bool IncludeDateInPath { get; set; }
        public bool DatalogDeleteFiles { get; set; }
        public bool NotifyControlUponCollection { get; set; }
        public bool ControlTimeIsUTC { get; set; }
        public bool DatalogFilenamesNotLocalized { get; set; }

        public int UpdateInterval { get; set; }
        public int MinimumSystemInfoCreationMinutes { get; set; }

        public string Protocol { get; set; }
        public string AccountName { get; set; }
        public string AccountPasswordEncrypted { get; set; }
        public string GroupName { get; set; }
        public string ApplicationFolder { get; set; }
        public string ApplicationDataFolder { get; set; }
        public string NvDatalogFolder { get; set; }
        public string RamDatalogFolder { get; set; }
        public string SystemlogsFolder { get; set; }

        /// <summary>
        /// Appends one message per failed rule to errors; rowNumber is used only in message text.
        /// Any exception is caught and turned into one more message, so the messages gathered
        /// before it are kept.
        /// </summary>
        public bool ReportErrors(int rowNumber, ref List<string> errors)
        {
            try
            {
                // Uniqueness is checked only when the name itself is acceptable, so an empty name
                // produces one message rather than two.
                if (string.IsNullOrEmpty(ControlName) || ControlName == NOT_SPECIFIED)
                {
                    errors.Add($"Invalid Control name (\"{ControlName}\") in row {rowNumber}");
                }
                else if (ConfigureFileCollection.Instance?.ConfigurationList.Count(row => row.ControlName == ControlName) > 1)
                {
                    errors.Add($"Control Name in row {rowNumber} is not unique.");
                }

                // IP gets the same two-step check: validity first, then a count over all rows with
                // an exact string match.
                if (!Utility.ValidIPAddress(IP))
                {
                    errors.Add($"Invalid IP address (\"{IP}\") in row {rowNumber}");
                }
                else if (ConfigureFileCollection.Instance?.ConfigurationList.Count(row => row.IP == IP) > 1)
                {
                    errors.Add($"IP Address in row {rowNumber} is not unique.");
                }

                // BackupIP may be empty; when it is given it must parse, but it is not checked for
                // uniqueness.
                if (!string.IsNullOrEmpty(BackupIP) && !Utility.ValidIPAddress(BackupIP))
                {
                    errors.Add($"Invalid Backup IP Address (\"{BackupIP}\") in row {rowNumber}");
                }

                if (UpdateInterval < MIN_UPDATE_INTERVAL || UpdateInterval > MAX_UPDATE_INTERVAL)
                {
                    errors.Add($"Update interval must be between {MIN_UPDATE_INTERVAL} and {MAX_UPDATE_INTERVAL} seconds");
                }

                if (MinimumSystemInfoCreationMinutes < MIN_SYSTEM_INFO_CREATION_MINUTES || MinimumSystemInfoCreationMinutes > MAX_SYSTEM_INFO_CREATION_MINUTES)
                {
                    errors.Add($"Minimum system creation minutes must be between {MIN_SYSTEM_INFO_CREATION_MINUTES} and {MAX_SYSTEM_INFO_CREATION_MINUTES} minutes");
                }

                // The account, password, protocol and folder messages do not carry the row number,
                // unlike the messages above.
                if (string.IsNullOrEmpty(AccountName) || AccountName == NOT_SPECIFIED)
                {
                    errors.Add($"Account name has invalid value (\"{AccountName}\")");
                }
                else
                {
                    // A name that passes the basic check is handed to the account rules, which add
                    // their own messages to the same list.
                    AccountManager.AccountRow.CheckForAccountNameError(AccountName, ref errors);
                }

                // Only the presence of the encrypted text is checked; it is not decrypted or
                // verified here.
                if (string.IsNullOrEmpty(AccountPasswordEncrypted) || AccountPasswordEncrypted == NOT_SPECIFIED)
                {
                    errors.Add($"Encrypted password has invalid value (\"{AccountPasswordEncrypted}\")");
                }

                if (string.IsNullOrEmpty(Protocol) || Protocol == NOT_SPECIFIED)
                {
                    errors.Add($"Protocol has invalid value (\"{Protocol}\")");
                }

                if (string.IsNullOrEmpty(ApplicationFolder) || ApplicationFolder == NOT_SPECIFIED)
                {
                    errors.Add($"Application folder has invalid value (\"{ApplicationFolder}\")");
                }

                if (string.IsNullOrEmpty(ApplicationDataFolder) || ApplicationDataFolder == NOT_SPECIFIED)
                {
                    errors.Add($"Application data folder has invalid value (\"{ApplicationDataFolder}\")");
                }

                if (string.IsNullOrEmpty(NvDatalogFolder) || NvDatalogFolder == NOT_SPECIFIED)
                {
                    errors.Add($"NvDatalog folder has invalid value (\"{NvDatalogFolder}\")");
                }

                if (string.IsNullOrEmpty(RamDatalogFolder) || RamDatalogFolder == NOT_SPECIFIED)
                {
                    errors.Add($"Ram Datalog folder has invalid value (\"{RamDatalogFolder}\")");
                }

                if (string.IsNullOrEmpty(SystemlogsFolder) || SystemlogsFolder == NOT_SPECIFIED)
                {
                    errors.Add($"Systemlogs folder has invalid value (\"{SystemlogsFolder}\")");
                }

                // Reported through the same list as the errors. The text tells the user that a
                // control-click on the row clears the flag.
                if (UncachedPkiFingerprint)
                {
                    errors.Add($"Row {rowNumber} indicates a possible uncached PKI fingerprint.  An uncached PKI fingerprint will prevent file collection from this control.  Control-click on the row to remove this warning.");
                }
            }
            catch (Exception e)
            {
                // Keeps validation from throwing into the caller; e.Message is appended after
                // whatever was gathered so far.
                errors.Add("Unexpected exception occurred when checking for errors: " + e.Message);
            }


            return false;
        }
    }

    /// <summary>
    /// Protocol names; the default protocol in Defaults uses the same "SFTP" text.
    /// </summary>
    public class CollectionType
    {
        public const string SFTP = "SFTP";
        public const string FTP = "FTP";

    }

    /// <summary>
    /// Static flag that is true while a scope is open, typically used as using (new
    /// LoadingConfigurationScope()). The flag is not counted, so disposing an inner scope clears
    /// Active while an outer one is still open.
    /// </summary>
    class LoadingConfigurationScope : IDisposable
    {
        static bool _active;

        public static bool Active { get { return _active; } }

        public LoadingConfigurationScope()
        {
            _active = true;
        }

        /// <summary>
        /// Explicit interface implementation: Dispose is reachable only through IDisposable, e.g.
        /// at the end of a using block.
        /// </summary>
        void IDisposable.Dispose()
        {
            _active = false;

            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Headers of the columns that show boolean state. It refers to the HeaderNames constants, so
    /// changing a header text keeps this list in step.
    /// </summary>
    class BooleanColumnHeaders
    {
        public static List<string> List = new List<string>
        {
            HeaderNames.UseAsDefaultConfiguration,
            HeaderNames.WarningSymbol,
            HeaderNames.CollectDatalogFiles,
            HeaderNames.CollectApplicationFiles,
            HeaderNames.CollectSystemlogs,
            HeaderNames.CollectSettingsFiles,
            HeaderNames.IncludeGroupInPath,
            HeaderNames.IncludeDateInPath,
            HeaderNames.DeleteDatalogFiles,
            HeaderNames.NotifyControlUponCollection,
            HeaderNames.ControlTimeIsUTC,
            HeaderNames.DatalogFilenamesNotLocalized
        };
    }

    /// <summary>
    /// Embedded newlines stack header text on several lines, keeping the columns narrow. The star
    /// and triangle are the header texts for the default-row and warning columns.
    /// </summary>
    class HeaderNames
    {
        public const string UseAsDefaultConfiguration = "★";
        public const string WarningSymbol = "△";
        public const string ControlName = "Control Name";
        public const string IP = "IP";
        public const string BackupIP = "Backup\nIP";
        public const string CollectDatalogFiles = "Collect\nDatalog\nfiles";
        public const string CollectSystemlogs = "Collect\nSystem\nlogs";
        public const string CollectApplicationFiles = "Collect\nApp.\nfiles";
        public const string CollectSettingsFiles = "Collect\nSettings\nfiles";
        public const string UpdateInterval = "Update\nInterval\n(secs)";

        public const string IncludeGroupInPath = "Path\nincludes\nGroup";
        public const string IncludeDateInPath = "Path\nincludes\nDate";
        public const string DeleteDatalogFiles = "Delete\ndatalog files\nafter collect";
        public const string NotifyControlUponCollection = "Notify\ncontrol upon\ncollect";
        public const string ControlTimeIsUTC = "Control\ntime is\nUTC";
        public const string DatalogFilenamesNotLocalized = "Datalog\nfilenames\nnot localized";
        public const string MinimumSystemInfoCreationMinutes = "Minimum\nsystem info.\ncreation minutes";

        public const string Protocol = "Protocol";
        public const string AccountName = "Account\nName";
        public const string AccountPassword = "Password\n(encrypted)";
        public const string ControlGroup = "Control\nGroup";
        public const string ApplicationFolder = "Application folder";
        public const string ApplicationDataFolder = "Application data folder";
        public const string NVDatalogFolder = "NV Datalog folder";
        public const string RamDatalogFolder = "Ram Datalog folder";
        public const string SystemLogsFolder = "System logs folder";
    }

    /// <summary>
    /// Each call loads a new Bitmap from the application assets. The IsVisible binding resolves
    /// bindingPath against the image's DataContext, so the icon appears only while that boolean is
    /// true. The fixed height of 12 keeps it within a grid row.
    /// </summary>
    private static Image BuildCellIcon(string assetPath, string bindingPath, string? toolTip = null)
    {
        var image = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri(AssetBaseUri + assetPath))),
            Height = 12
        };

        // The tooltip is also allowed to show while the image is disabled.
        if (toolTip != null)
        {
            ToolTip.SetTip(image, toolTip);
            ToolTip.SetShowOnDisabled(image, true);
        }

        image.Bind(Visual.IsVisibleProperty, new Binding(bindingPath));
        return image;
    }

    /// <summary>
    /// Marks the row whose values Defaults hands out as starting values for new rows.
    /// </summary>
    private static Image BuildDefaultStarIcon()
    {
        return BuildCellIcon("/Assets/star_green.png", nameof(ConfigurationRow.IsDefaultConfiguration),
            "This star indicates that this row serves as the template for configuration values for new rows");
    }

    /// <summary>
    /// Shown while UncachedPkiFingerprint is set, matching the warning that ReportErrors adds for
    /// the same flag.
    /// </summary>
    private static Image BuildUncachedWarningIcon()
    {
        return BuildCellIcon("/Assets/Warning.png", nameof(ConfigurationRow.UncachedPkiFingerprint),
            "A warning symbol in this column indicates that the control PKI fingerprint verification has not been cached");
    }

    /// <summary>
    /// Check-mark cells carry no tooltip; each one differs only in the row property it is bound to.
    /// </summary>
    private static Image BuildCollectDatalogIcon()
    {
        return BuildCellIcon("/Assets/Check.png", nameof(ConfigurationRow.CollectDatalogFiles));
    }

    private static Image BuildCollectSystemlogIcon()
    {
        return BuildCellIcon("/Assets/Check.png", nameof(ConfigurationRow.CollectSystemlogFiles));
    }

    private static Image BuildCollectApplicationIcon()
    {
        return BuildCellIcon("/Assets/Check.png", nameof(ConfigurationRow.CollectApplicationFiles));
    }

    private static Image BuildCollectSettingsIcon()
    {
        return BuildCellIcon("/Assets/Check.png", nameof(ConfigurationRow.CollectSettingsFiles));
    }

    /// <summary>
    /// Shows a check while IncludeGroupInPath is true.
    /// </summary>
    private static Image BuildIncludeGroupIcon()
    {
        return BuildCellIcon("/Assets/Check.png", nameof(ConfigurationRow.IncludeGroupInPath));
    }

}
