/*
 * Collects files from one control device over FTP or SFTP and copies them into per-control folders
 * under the service's program-data directory. The constructor reads one control's options from XML
 * attributes, with unset options falling back to DefaultConfiguration. It then creates the enabled
 * destination folders and marks settings collection as due on the first pass. ReadyToCollect tells
 * a caller when Collect may run again. Collect opens or reuses a session through EnsureConnection,
 * swapping to the backup address when that fails, and then pulls datalogs, application files and
 * system logs, running an external command-line tool for settings about once a day. All transfers
 * share the single protocol key held by the instance, which Stop releases, and copies and
 * deletions are written to a per-control history file that can be sent back to the control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Xml;
using Microsoft.Extensions.Logging;
using SecureShell;
using static SecureShell.ChilkatFileTransfer;
using static SecureShell.Utility;

namespace FileCollector
{
    /// <summary>
    /// The Courier class is the object that interacts with control devices to collect files.
    /// Instances are created based on XML configuration.
    /// Collect() <i>actively</i> reaches out to the control for file collection.
    ///
    /// A Courier instance is created by reading application configuration from XML.  Configuration
    /// properties are stored in optional members (int?, bool?, string), and if null are provided by
    /// DefaultConfiguration.
    /// </summary>
    public class Courier
    {

        /// <summary>
        /// Starts at DateTime.MinValue, so the first ReadyToCollect check sees a huge elapsed time
        /// and the first pass is not delayed by UpdateIntervalSeconds.
        /// </summary>
        private DateTime _lastCollectionTime = DateTime.MinValue;
        /// <summary>
        /// Advanced in Collect only after application files are collected and
        /// MinutesSinceLastControlInfoUpdate exceeds MinSystemInfoCreationMinutes.
        /// </summary>
        private DateTime _lastControlInfoUpdate = DateTime.MinValue;
        /// <summary>
        /// Compared with DateTime.Now in Collect and moved by ScheduleNextSettingsCollection; it
        /// stays at MinValue while settings collection is off, which is harmless because Collect
        /// checks CollectSettingsFiles first.
        /// </summary>
        private DateTime _nextSettingsCollectionTime = DateTime.MinValue;

        /// <summary>
        /// Counts consecutive browse failures per "ControlName.folder" key, so ReportBrowseResult
        /// can log only the third failure in a row for each folder.
        /// </summary>
        private readonly Dictionary<string, int> ConsecutiveBrowseErrors = new Dictionary<string, int>();
        /// <summary>
        /// Holds erroneous-file texts that were already sent to the system event log, so each
        /// distinct text is logged once; Stop empties it, so the same texts can be reported again
        /// after collection restarts.
        /// </summary>
        private readonly List<string> AlreadyDisplayedFailureMessages = new List<string>();

        /// <summary>
        /// Each attribute name selects one switch case, and the value is then fetched again by name
        /// through XmlSerializing; missing string values become "". A null node, or a node without
        /// attributes, leaves the defaults set just below and every option falls back to
        /// DefaultConfiguration.
        /// </summary>
        public Courier(XmlNode xmlConfiguration)
        {
            // These defaults hold when the XML lacks the matching attribute. Protocol stays
            // UNDECIDED if there is no Protocol attribute, which skips the fingerprint check in
            // EnsureConnection and selects the non-FTP system log suffixes.
            ControlName = "None";
            Protocol = CS_CONNECT_TYPE.UNDECIDED;
            IP = "0.0.0.0";
            BackupIP = "0.0.0.0";
            if (xmlConfiguration != null && xmlConfiguration.Attributes != null)
            {
                foreach (XmlAttribute attribute in xmlConfiguration.Attributes)
                {
                    switch (attribute.Name)
                    {
                        case "Name":
                            ControlName =
                                XmlSerializing.AttributeValue(xmlConfiguration, "Name") ?? "";
                            break;
                        case "IP":
                            IP =
                                XmlSerializing.AttributeValue(xmlConfiguration, "IP") ?? "";
                            break;
                        case "Protocol":
                            string protocol =
                                XmlSerializing.AttributeValue(xmlConfiguration, "Protocol");
                            if (protocol == "FTP")
                            {
                                Protocol = CS_CONNECT_TYPE.TCP_FTP;
                            }
                            else if (protocol == "SFTP")
                            {
                                Protocol = CS_CONNECT_TYPE.SSH_SFTP;
                            }

                            // This chain sets the final Protocol. Null or empty text, or any text
                            // containing "SFTP", gives SSH_SFTP, and text containing "Cyber" in
                            // any letter case also gives SSH_SFTP. Anything else, for example
                            // "FTP", gives TCP_FTP.
                            if (string.IsNullOrEmpty(protocol) || protocol.Contains("SFTP"))
                            {
                                Protocol = CS_CONNECT_TYPE.SSH_SFTP;
                            }
                            else if (protocol.Contains("Cyber", StringComparison.OrdinalIgnoreCase))
                            {
                                Protocol = CS_CONNECT_TYPE.SSH_SFTP;
                            }
                            else
                            {
                                Protocol = CS_CONNECT_TYPE.TCP_FTP;
                            }
                            break;
                        case "BackupIP":
                            BackupIP =
                                XmlSerializing.AttributeValue(xmlConfiguration, "BackupIP") ?? "";
                            break;
                        case "GroupName":
                            GroupName =
                                XmlSerializing.AttributeValue(xmlConfiguration, "GroupName") ?? "";
                            break;
                        case "CollectDatalogFiles":
                            CollectDatalogFiles =
                                XmlSerializing.BooleanAttributeValue(xmlConfiguration, "CollectDatalogFiles");
                            break;
                        case "CollectApplicationFiles":
                            CollectApplicationFiles =
                                XmlSerializing.BooleanAttributeValue(xmlConfiguration, "CollectApplicationFiles");
                            break;
                        case "CollectSystemLogFiles":
                            CollectSystemLogFiles =
                                XmlSerializing.BooleanAttributeValue(xmlConfiguration, "CollectSystemLogFiles");
                            break;
                        case "CollectSettingsFiles":
                            CollectSettingsFiles =
                                XmlSerializing.BooleanAttributeValue(xmlConfiguration, "CollectSettingsFiles");
                            // Each Courier built with settings collection on copies the shared
                            // static counter and then advances it by 3. The first such control
                            // gets 0, the second 3 and the third 6, and nothing here resets the
                            // counter.
                            if (CollectSettingsFiles)
                            {
                                SettingsCollectionStaggerMinutes = _settingsCollectionStaggerMinutes;
                                _settingsCollectionStaggerMinutes += 3;
                            }
                            break;
                        case "AccountName":
                            AccountName =
                                XmlSerializing.AttributeValue(xmlConfiguration, "AccountName") ?? "";
                            break;
                        case "AccountPasswordEncrypted":
                            AccountPasswordEncrypted =
                                XmlSerializing.AttributeValue(xmlConfiguration, "AccountPasswordEncrypted") ?? "";
                            break;
                        case "ApplicationFolder":
                            ApplicationFolder =
                                XmlSerializing.AttributeValue(xmlConfiguration, "ApplicationFolder") ?? "";
                            break;
                        case "ApplicationDataFolder":
                            ApplicationDataFolder =
                                XmlSerializing.AttributeValue(xmlConfiguration, "ApplicationDataFolder") ?? "";
                            break;
                        case "NvDatalogFolder":
                            NvDatalogFolder =
                                XmlSerializing.AttributeValue(xmlConfiguration, "NvDatalogFolder") ?? "";
                            break;
                        case "RamDatalogFolder":
                            RamDatalogFolder =
                                XmlSerializing.AttributeValue(xmlConfiguration, "RamDatalogFolder") ?? "";
                            break;
                        case "SystemLogsFolder":
                            SystemLogsFolder =
                                XmlSerializing.AttributeValue(xmlConfiguration, "SystemLogsFolder") ?? "";
                            break;
                        case "UpdateIntervalSeconds":
                            UpdateIntervalSeconds =
                                XmlSerializing.IntegerAttributeValue(xmlConfiguration, "UpdateIntervalSeconds");
                            break;
                        case "MinSystemInfoCreationMinutes":
                            MinSystemInfoCreationMinutes =
                                XmlSerializing.IntegerAttributeValue(xmlConfiguration, "MinSystemInfoCreationMinutes");
                            break;
                        case "DatalogDeleteFiles":
                            DatalogDeleteFiles =
                                XmlSerializing.BooleanAttributeValue(xmlConfiguration, "DatalogDeleteFiles");
                            break;
                        case "DatalogGroupInDestPath":
                            DatalogGroupInDestPath =
                                XmlSerializing.BooleanAttributeValue(xmlConfiguration, "DatalogGroupInDestPath");
                            break;
                        case "DatalogDateInDestPath":
                            DatalogDateInDestPath =
                                XmlSerializing.BooleanAttributeValue(xmlConfiguration, "DatalogDateInDestPath");
                            break;
                        case "ControlTimeIsUTC":
                            ControlTimeIsUTC =
                                XmlSerializing.BooleanAttributeValue(xmlConfiguration, "ControlTimeIsUTC");
                            break;
                        case "LogFilenamesNotLocalized":
                            LogFilenamesNotLocalized =
                                XmlSerializing.BooleanAttributeValue(xmlConfiguration, "LogFilenamesNotLocalized");
                            break;
                        case "NotifyControlUponCollection":
                            NotifyControlUponCollection =
                                XmlSerializing.BooleanAttributeValue(xmlConfiguration, "NotifyControlUponCollection");
                            break;
                        case "IsDefaultConfiguration":
                            IsDefaultConfiguration =
                                XmlSerializing.BooleanAttributeValue(xmlConfiguration, "IsDefaultConfiguration");
                            break;
                        // Unknown attribute names are logged as errors and skipped while
                        // construction continues, so a misspelled option falls back to its default
                        // value.
                        default:
                            FileCollectorService.LogSystemEvent($"Unexpected control attribute in collection configuration for {ControlName}: \"{attribute.Name}\", ...ignoring",
                                FileCollectorService.MyEventLogEntryType.Error, FileCollectorService.MyEventLogCategory.Unexpected);
                            break;
                    }
                }
            }

            // The system log extensions depend on the final protocol: FTP controls match .txt,
            // .log and .old, and all others, including UNDECIDED, match .gz, .log and .old.
            if (Protocol == CS_CONNECT_TYPE.TCP_FTP)
            {
                SYSTEMLOG_SUFFIXES = new List<string> { ".txt", ".log", ".old" };
            }
            else
            {
                SYSTEMLOG_SUFFIXES = new List<string> { ".gz", ".log", ".old" };
            }

            // Must run after the attribute loop, because the folder paths and the Collect flags
            // read ControlName, GroupName and the parsed options.
            InitializeFolders();
            // Passing 0 sets the next settings time to now when settings collection is on, so the
            // first Collect pass runs it.
            ScheduleNextSettingsCollection(0);
        }

        /// <summary>
        /// Removes up to <paramref name="count"/> of the oldest datalog files of the given type.
        /// </summary>
        /// <param name="count"></param>
        /// <param name="controlName"></param>
        /// <param name="source">The Datalog file type to purge.</param>
        /// <returns></returns>
        public static bool PurgeDatalogFiles(int count, string controlName, int source)
        {
            // Each iteration asks Utility.PurgeOldestDatalogFile to remove one file, and an empty
            // message ends the loop. With count 3 and only two files left, two messages are
            // logged, the third call returns empty, and the result is true. A count of 0 or less
            // returns false without any call.
            bool didPurge = false;
            for (int i = 0; i < count; i++)
            {
                string message = "";
                Utility.PurgeOldestDatalogFile(BaseDatalogDestinationPath, controlName, source, ref message);
                if (string.IsNullOrEmpty(message)) break; // we're done, purge is finished.
                FileCollectorService.LogEvent(message);
                didPurge = true;
            }

            return didPurge;
        }

        /// <summary>
        /// Measured against the initial MinValue this is very large, so the interval test in
        /// ReadyToCollect passes on the first check.
        /// </summary>
        private double SecondsSinceLastCollection => (DateTime.Now - _lastCollectionTime).TotalSeconds;

        /// <summary>
        /// Uses the TimeSpan Minutes component, which stays within 0 to 59, not the total minutes;
        /// an elapsed 90 minutes reads as 30.
        /// </summary>
        private int MinutesSinceLastControlInfoUpdate => (DateTime.Now - _lastControlInfoUpdate).Minutes;

        /// <summary>
        /// Indicates whether the UpdateIntervalSeconds has passed since the last update <i>and</i> we're not
        /// currently collecting.
        /// </summary>
        public bool ReadyToCollect => !_disabled && !_collecting && !(SecondsSinceLastCollection < UpdateIntervalSeconds);

        /// <summary>
        /// Ensures that we have a connection to the control -- connects to the control if not yet connected.
        /// </summary>
        /// <returns></returns>
        public bool EnsureConnection()
        {
            // A key of zero or below means there is no session: before the first connect, after
            // Stop, or after a failed Connect. The connect path therefore runs again on each call
            // until it succeeds.
            if (_protocolKey <= 0)
            {
                int parameter = 0;
                bool useCredentials = false;

                // Only SFTP sessions check the host fingerprint first. An unverified status
                // returns false before any connect attempt, so Collect falls through to TryBackup.
                if (this.Protocol == CS_CONNECT_TYPE.SSH_SFTP)
                {
                    var status = SecureShell.Fingerprint.CheckFingerprint(this.IP, out string PrimaryFingerprint,
                        out string Message, out PkiCache.Core.PkiService PkiService);
                    if (!SecureShell.Fingerprint.IsVerified(status))
                    {
                        // Separate flags for the primary and backup roles keep the log to one
                        // entry per role. TryBackup flips _isBackup, so after a switch the other
                        // flag governs the new address.
                        if ((!_isBackup && !_reportedFingerprintError) || (_isBackup && !_reportedFingerprintErrorBackup))
                        {
                            // only report this once per IP
                            FileCollectorService.LogSystemEvent(
                                $"Unable to connect to control \"{ControlName}\" ({IP}): {Message}",
                                FileCollectorService.MyEventLogEntryType.Error,
                                FileCollectorService.MyEventLogCategory.Invalid);
                            if (!_isBackup)
                            {
                                _reportedFingerprintError = true;
                            }
                            else
                            {
                                _reportedFingerprintErrorBackup = true;
                            }
                        }

                        return false;
                    }
                }

                string message = "";
                // If ControlTimeIsUTC was never configured, true is passed here instead of a
                // DefaultConfiguration value.
                _protocolKey = ChilkatFileTransfer.Connect(Protocol, IP, ControlName, parameter, AccountName,
                    AccountPassword, 3, ref message, useCredentials, _controlTimeIsUTC ?? true, null);
                // On failure the stored key stays at zero or below, so the next call retries the
                // connect from the start.
                if (_protocolKey <= 0)
                {
                    FileCollectorService.LogSystemEvent(
                        $"Failed to connect to {ControlName} at {IP}: {message}",
                        FileCollectorService.MyEventLogEntryType.Error,
                        FileCollectorService.MyEventLogCategory.Failed);
                    return false;
                }

                // Make sure that the collection interval is not longer
                // than the idle timeout.
                if (UpdateIntervalSeconds * 1001 >= ChilkatFileTransfer.GetIdleTimeoutMs(_protocolKey))
                {
                    // Example: with a 60 second interval, 60 × 1001 = 60060, which exceeds a 60000
                    // ms idle timeout, so the timeout is raised to max(300000, 30000) = 300000 ms,
                    // five intervals. Short intervals get a 30000 ms floor: 5 seconds gives 30000,
                    // not 25000.
                    int maxKeepalive = Math.Max(UpdateIntervalSeconds * 5000, 30000);
                    ChilkatFileTransfer.SetIdleTimeoutMs(_protocolKey, maxKeepalive);
                }
            }

            // Runs on every call, including right after a new connect, and its result decides
            // whether Collect proceeds or tries the backup address.
            return ChilkatFileTransfer.EnsureConnection(_protocolKey);
        }

        /// <summary>
        /// Closes any connections.
        /// </summary>
        public void Stop()
        {
            // Clearing the list lets file errors that were already shown be logged again on the
            // next run.
            AlreadyDisplayedFailureMessages.Clear();
            if (_protocolKey != 0)
            {
                // Resetting the key to 0 makes the next EnsureConnection open a new session.
                ChilkatFileTransfer.Disconnect(_protocolKey);
                _protocolKey = 0;
            }
        }

        private bool IPValid(string value)
        {
            // The text checks run first because && short-circuits, so the ping, with 1500 as its
            // timeout argument, is attempted only for a well-formed address other than 0.0.0.0.
            return !string.IsNullOrEmpty(value) && value != "0.0.0.0" && Utility.ValidIPAddress(value) &&
                   Utility.CanPing(value, 1500);
        }

        private bool TryBackup()
        {
            // Reconnecting on the new IP will occur in the next Collect().
            if (IPValid(BackupIP))
            {
                FileCollectorService.LogSystemEvent(
                    $"Switching IP from \"{IP}\" {(_isBackup ? "(backup)" : "(primary)")} to \"{BackupIP}\" {(_isBackup ? "(primary)" : "(backup)")} for \"{ControlName}\" file collection.",
                    FileCollectorService.MyEventLogEntryType.Information,
                    FileCollectorService.MyEventLogCategory.Warning
                );
                // The two addresses trade places, so a later failure on the new address can switch
                // back again; _isBackup records which configured address IP now holds.
                string secondaryIP = IP;
                string primaryIP = BackupIP;
                BackupIP = secondaryIP;
                IP = primaryIP;
                _isBackup = !_isBackup;
                _reportedBackupConnectionError = false; // we haven't yet failed with the new IP
                return true;
            }

            // When the backup address is set but unusable, the warning is logged once; the flag is
            // cleared only by a successful switch above.
            if (!String.IsNullOrEmpty(BackupIP) && BackupIP.Equals("0.0.0.0") == false && !_reportedBackupConnectionError)
            {
                // We could not connect with the primary IP, the backup IP is not usable.
                FileCollectorService.LogSystemEvent(
                    $"Not switching to BackupIP because it's not valid: \"{BackupIP}\".  CanPing = \"{Utility.CanPing(BackupIP, 1500)}\".",
                    FileCollectorService.MyEventLogEntryType.Information,
                    FileCollectorService.MyEventLogCategory.Warning
                );
                _reportedBackupConnectionError = true;
            }

            return false;
        }

        /// <summary>
        /// Lives in the control's datalog destination folder, so ReportCopy entries for application
        /// files and system logs land there too. The same file is what gets sent to the control
        /// when notification is on.
        /// </summary>
        private string CollectionHistoryPath
        {
            get { return Path.Combine(DatalogDestinationPath, "LogCollectionHistory.txt"); }
        }

        private static string BaseCollectionDestinationPath => FileCollectorService.PROGRAMDATA_FILECOLLECTOR;
        private static string BaseDatalogDestinationPath => Path.Combine(BaseCollectionDestinationPath, "Datalogs");

        /// <summary>
        /// With DatalogGroupInDestPath on, GroupName "LineA" and ControlName "Press1", datalogs go
        /// to &lt;base&gt;\Datalogs\LineA\Press1, and with it off they go to
        /// &lt;base&gt;\Datalogs\Press1. An empty GroupName gives the same path as off, since
        /// Path.Combine skips an empty segment.
        /// </summary>
        private string DatalogDestinationGroupFolder => DatalogGroupInDestPath ? Path.Combine(BaseDatalogDestinationPath, GroupName) : BaseDatalogDestinationPath;

        private string DatalogDestinationPath => Path.Combine(DatalogDestinationGroupFolder, ControlName);

        private string ApplicationDestinationPath => Path.Combine(BaseCollectionDestinationPath, "ApplicationBackup",
            ControlName);

        private string SystemLogDestinationPath =>
            Path.Combine(BaseCollectionDestinationPath, "SystemLogfiles", ControlName);

        /// <summary>
        /// Makes sure the destination directories exist.
        /// </summary>
        private void InitializeFolders()
        {
            // Only the enabled types get a folder. Directory.CreateDirectory also creates missing
            // parent folders such as Datalogs or the group folder.
            if (CollectDatalogFiles)
            {
                if (!Directory.Exists(DatalogDestinationPath))
                {
                    Directory.CreateDirectory(DatalogDestinationPath);
                }
            }

            if (CollectApplicationFiles)
            {
                if (!Directory.Exists(ApplicationDestinationPath))
                {
                    Directory.CreateDirectory(ApplicationDestinationPath);
                }
            }

            if (CollectSystemLogFiles)
            {
                if (!Directory.Exists(SystemLogDestinationPath))
                {
                    Directory.CreateDirectory(SystemLogDestinationPath);
                }
            }
        }

        /// <summary>
        /// Reports file movement to the appropriate Datalog file tracking file.
        /// </summary>
        /// <param name="fileData"></param>
        /// <param name="destinationPath"></param>
        private void ReportCopy(string fileData, string destinationPath)
        {
            // The second argument routes the entry to the control's collection history file, which
            // is the file later sent to the control.
            FileCollectorService.LogEvent($"Copied \"{fileData}\" from {IP} to {destinationPath}",
                CollectionHistoryPath);
        }

        private void ReportBrowseResult(bool success, string folderName, string message)
        {
            // The key joins the control and folder names, so each folder keeps its own count.
            string key = ControlName + "." + folderName;
            int _consecutiveBrowseErrors =
                ConsecutiveBrowseErrors.ContainsKey(key) ? ConsecutiveBrowseErrors[key] : 0;
            // Failures raise the count, but only the third consecutive failure is logged; later
            // failures are counted silently. On success the current count is stored back
            // unchanged.
            if (!success)
            {
                ++_consecutiveBrowseErrors;
                if (_consecutiveBrowseErrors <= 3)
                {
                    if (_consecutiveBrowseErrors == 3)
                    {
                        string logMessage =
                            $"Browse error ({_consecutiveBrowseErrors}) on {ControlName}: {message}" +
                            (_consecutiveBrowseErrors == 3
                                 ? " ...suppressing further browse error messages until there is a resetting event"
                                 : "");
                        FileCollectorService.LogEvent(logMessage);
                    }
                }
            }

            // The count is written back on every call, success or failure, so the dictionary gains
            // an entry for each folder browsed.
            if (ConsecutiveBrowseErrors.ContainsKey(key))
            {
                ConsecutiveBrowseErrors[key] = _consecutiveBrowseErrors;
            }
            else
            {
                ConsecutiveBrowseErrors.Add(key, _consecutiveBrowseErrors);
            }
        }

        /// <summary>
        /// Collects files from the control's datalogs folder (based on file extensions).
        /// Notifies the control that files have been collected.
        /// </summary>
        /// <param name="controlFolder"></param>
        /// <param name="destinationFolder"></param>
        /// <param name="fileTypes"></param>
        /// <param name="folderizeByDate"></param>
        /// <param name="deleteSourceFile"></param>
        private void CollectDatalogFilesFromFolder(
            string controlFolder,
            string destinationFolder,
            List<string> fileTypes,
            bool folderizeByDate,
            bool deleteSourceFile)
        {
            var sourcePath = controlFolder;
            string fileOrFolderName = "";
            string remoteSubFolder = ""; // current folder name
            string message = "";

            // The download calls below take no source folder, so the folder must be listed for
            // this connection key first. A failed listing is counted by ReportBrowseResult and
            // ends this folder's pass.
            bool folderBrowse = ChilkatFileTransfer.GetFolderContents(_protocolKey, sourcePath, ref message);
            ReportBrowseResult(folderBrowse, sourcePath, message);
            if (!folderBrowse)
            {
                return;
            }

            string lastErroneousFileDetails = "";
            bool success = false;
            bool copied = false;
            // Filled only when deleteSourceFile is true; otherwise null is passed in its place.
            List<string> _filesDeletedList = new List<string>();
            // The loop runs until DownloadNextDatalogFile reports no more entries. After each
            // iteration, success holds only the result of that iteration's download; copied
            // tells whether any download of this pass succeeded.
            while (ChilkatFileTransfer.DownloadNextDatalogFile(
                       _protocolKey,
                       destinationFolder,
                       ControlName,
                       fileTypes,
                       folderizeByDate,
                       LogFilenamesNotLocalized,
                       ref fileOrFolderName, ref remoteSubFolder, ref lastErroneousFileDetails, ref success,
                       deleteSourceFile ? _filesDeletedList : null
                   ))
            {
                if (success)
                {
                    ReportCopy(fileOrFolderName, destinationFolder);
                    copied = true;
                }

                // Each distinct error text reaches the system event log once per Stop cycle, and
                // repeats on later passes are dropped.
                if (!String.IsNullOrEmpty(lastErroneousFileDetails) &&
                    !AlreadyDisplayedFailureMessages.Contains(lastErroneousFileDetails))
                {
                    FileCollectorService.LogSystemEvent(
                        lastErroneousFileDetails + $" ({ControlName} / {IP})",
                        FileCollectorService.MyEventLogEntryType.Error,
                        FileCollectorService.MyEventLogCategory.Failed);
                    AlreadyDisplayedFailureMessages.Add(lastErroneousFileDetails);
                }
            }

            // Clean up the Datalog folder on the device.  We don't want to delete non-log files
            // because DownloadNextDatalogFile() chooses to ignore files without log filetypes,
            // so they would never be copied to the PC because collection would stop.
            if (deleteSourceFile && _filesDeletedList.Count > 0)
            {
                // Only names ending in ".log" are removed, matched case-sensitively, and each
                // removal or failure is recorded in the history file. The shared message variable
                // carries the error text of the failed removal into its log line.
                _filesDeletedList.ForEach(deleted =>
                {
                    if (deleted.EndsWith(".log"))
                    {
                        if (ChilkatFileTransfer.RemoveFile(_protocolKey, sourcePath, deleted, ref message))
                        {
                            FileCollectorService.LogEvent(
                                $"Deleted \"{deleted}\" from \"{ControlName} {sourcePath}\".", CollectionHistoryPath);
                        }
                        else
                        {
                            FileCollectorService.LogEvent(
                                $"Failed to delete \"{deleted}\" from \"{ControlName} {sourcePath}\": {message}",
                                CollectionHistoryPath);
                        }
                    }
                });
            }

            // Notify the device that we've been here.
            if (copied && NotifyControlUponCollection)
            {
                // Sends LogCollectionHistory.txt from the local datalog destination to the
                // control's NV datalog folder. It runs only when this folder's pass copied a file,
                // so each of the up to three datalog passes in Collect can send it.
                bool notified = ChilkatFileTransfer.TransferFile(_protocolKey, NvDatalogFolder, DatalogDestinationPath,
                    "LogCollectionHistory.txt", "LogCollectionHistory.txt", ref message);
                string logMessage =
                    $"{(notified ? "Transferred" : "Failed to transfer")} \"{CollectionHistoryPath}\" to {ControlName} {NvDatalogFolder}";
                if (!notified)
                {
                    // This is how files are advertised to the control.  Let the customer know.
                    string filepath = SecureShell.FileCollectionService.ConfigurationFilepath;
                    // The two notes differ only in wording: the default account is said to
                    // probably lack write privilege, and any other account may lack it. Both then
                    // point to the configuration file.
                    if (AccountName == DefaultConfiguration.AccountName)
                    {
                        logMessage +=
                            ($"\n**NOTE: The configuration uses credentials from the default account \"{AccountName}\" --" +
                             $"this account probably does not have sufficient privilege to write files to the control.");
                    }
                    else
                    {
                        logMessage +=
                            $"\n**NOTE: The configuration uses credentials from \"{AccountName}\" --" +
                            $"this account may not have sufficient privilege to write files to the control.";
                    }

                    logMessage +=
                        $"\n**FileCollector service credentials may be modified in the configuration file \"{filepath}\"";
                }

                FileCollectorService.LogEvent(logMessage);
            }
        }

        /// <summary>
        /// Set once in the constructor from the protocol and passed to
        /// CollectSystemlogFilesFromFolder.
        /// </summary>
        private List<string> SYSTEMLOG_SUFFIXES;

        private void CollectSystemlogFilesFromFolder(string controlFolder, string destinationFolder,
            List<string> fileTypes)
        {
            var sourcePath = controlFolder;
            string fileOrFolderName = "";
            string message = "";

            // Unlike the datalog pass, a failed listing here also logs the returned message on
            // every failure, in addition to the browse counter.
            bool folderBrowse = ChilkatFileTransfer.GetFolderContents(_protocolKey, sourcePath, ref message);
            ReportBrowseResult(folderBrowse, sourcePath, message);
            if (!folderBrowse)
            {
                if (!string.IsNullOrEmpty(message))
                {
                    FileCollectorService.LogEvent(message);
                }

                return;
            }

            message = "";
            bool gotAll = false, copied = false;
            // The loop ends when the download call returns false. The body still runs once after
            // that final call, so its message is logged too.
            while (!gotAll)
            {
                gotAll = !ChilkatFileTransfer.DownloadNextFileMatchingExtensions(
                    _protocolKey,
                    destinationFolder,
                    fileTypes,
                    true,
                    ref fileOrFolderName,
                    ref message, ref copied, null);
                if (!string.IsNullOrEmpty(message))
                {
                    FileCollectorService.LogEvent(message);
                }

                // A copy is recorded only when a name is set and the file now exists under the
                // destination folder joined with CombinePath.
                if (copied)
                {
                    if (!string.IsNullOrEmpty(fileOrFolderName))
                    {
                        if (File.Exists(
                                CombinePath(destinationFolder, fileOrFolderName)))
                        {
                            ReportCopy(fileOrFolderName, destinationFolder);
                        }
                    }
                }
            }
        }

        private void CollectApplicationFolderFiles()
        {
            string fileOrFolder = "";
            string message = "";

            // The application folder is listed and drained first, and the application data folder
            // follows only when it names a different path.
            bool folderBrowse = ChilkatFileTransfer.GetFolderContents(_protocolKey, ApplicationFolder, ref message);
            ReportBrowseResult(folderBrowse, ApplicationFolder, message);
            if (!folderBrowse)
            {
                return;
            }

            message = "";
            bool copied = false;
            // Only the message left after the last call is logged, after the loop ends.
            while (ChilkatFileTransfer.DownloadNextNewNonLogFile(
                       _protocolKey,
                       ApplicationDestinationPath,
                       ControlName,
                       ref fileOrFolder, ref message, ref copied))
            {
                if (copied)
                {
                    ReportCopy(fileOrFolder, ApplicationDestinationPath);
                }
            }

            if (!string.IsNullOrEmpty(message))
            {
                FileCollectorService.LogEvent(message);
            }

            // Equal folder strings skip the second pass, so one folder is not downloaded twice.
            if (ApplicationDataFolder != ApplicationFolder)
            {
                folderBrowse =
                    ChilkatFileTransfer.GetFolderContents(_protocolKey, ApplicationDataFolder, ref message);
                ReportBrowseResult(folderBrowse, ApplicationDataFolder, message);
                if (!folderBrowse)
                {
                    // A failed listing of the second folder ends the method, and the first
                    // folder's results stand.
                    return;
                }

                message = "";
                copied = false;
                while (ChilkatFileTransfer.DownloadNextNewNonLogFile(
                           _protocolKey,
                           ApplicationDestinationPath,
                           ControlName,
                           ref fileOrFolder, ref message, ref copied))
                {
                    if (copied)
                    {
                        ReportCopy(fileOrFolder, ApplicationDestinationPath);
                    }
                }

                if (!string.IsNullOrEmpty(message))
                {
                    FileCollectorService.LogEvent(message);
                }
            }
        }

        /// <summary>
        /// Per-instance copy of the shared stagger counter, taken in the constructor.
        /// </summary>
        private int SettingsCollectionStaggerMinutes;
        /// <summary>
        /// Static, so it is shared by every Courier in the process and grows by 3 for each one
        /// built with settings collection on.
        /// </summary>
        private static int _settingsCollectionStaggerMinutes = 0;

        private bool ParseSettingsDownloadResult(string result,
            out string loggableResult, out string successKeyword)
        {
            // The loggable text starts with a header naming the control, its address and the
            // WinPanel log folder; every non-blank output line is then appended to it.
            string logPath = $"(See {"WinPanel"} event log file in \"" +
                        Path.Combine(Utility.ObtanixProgramDataFolder, "WinPanel") +
                        "\" for more information)";
            loggableResult = $"Collecting settings from \"{ControlName}\" @{IP}. {logPath}:{"\r\n"}";
            successKeyword = "";
            // Example: output "Connecting\r\nSUCCESS\r\n" splits into "Connecting\r", "SUCCESS\r"
            // and "". Both non-blank lines are trimmed and appended with "\r\n", the keyword ends
            // as "SUCCESS\r\n", and the method returns true. Empty output leaves the keyword ""
            // and returns false.
            string[] lines = result.Split('\n', StringSplitOptions.None);
            // The last non-empty line holds the result keyword.
            foreach (var line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line.Trim()))
                {
                    successKeyword = line.Trim() + "\r\n";
                    loggableResult += successKeyword;
                }
            }

            return !string.IsNullOrWhiteSpace(successKeyword);
        }

        /// <summary>
        /// Sets the next settings collection time.  Set this to > zero, since this is used to <i>defer</i> collection.
        /// </summary>
        private void ScheduleNextSettingsCollection(double days)
        {
            // Collect on restart...
            if (CollectSettingsFiles)
            {
                // Zero or less means now, which the constructor uses. The whole method does
                // nothing when settings collection is off, leaving the previous time in place.
                if (days <= 0.0)
                {
                    _nextSettingsCollectionTime = DateTime.Now;
                }
                else
                {
                    // Example: with days 1 and DefaultConfiguration.SettingsCollectionTime at
                    // 02:00, a run at 15:30 schedules 02:00 on the next day, because the time of
                    // day is dropped before adding days.
                    _nextSettingsCollectionTime = DateTime.Now.Date.AddDays(days) +
                                                  DefaultConfiguration.SettingsCollectionTime;
                }
            }
        }

        private void CollectSettingsFile()
        {
            // The mutex is a static member of FileCollectorService, so only one settings run
            // proceeds at a time across couriers. After 1000 ms of waiting this pass gives up
            // without rescheduling, so the next Collect tries again.
            if (FileCollectorService.CollectionMutex.WaitOne(1000))
            {
                try
                {
                    string installationPath = Utility.InstallationFolder();
                    string cliPath = Path.Combine(installationPath, "WinPanel");
                    // ".exe" is appended only on Windows, so the same folder layout serves either
                    // executable name.
                    string winPanelCmd = Path.Combine(cliPath, "WinPanel_cmd") + (OperatingSystem.IsWindows() ? ".exe" : "");
                    // The password goes through WinPanel.CommandLineCredentialEncryption.Encrypt
                    // instead of appearing as plain text on the command line.
                    string[] args =
                        { "-rt", "-ip", IP, "-u", AccountName, "-p", WinPanel.CommandLineCredentialEncryption.Encrypt(AccountPassword) };
                    var output = "";
                    // A missing tool turns settings collection off for this instance, so later
                    // passes skip it. The return still runs the finally block that releases the
                    // mutex.
                    if (!File.Exists(winPanelCmd))
                    {
                        FileCollectorService.LogSystemEvent(
                            "WinPanel_cmd is not available.  WinPanel must be installed for settings collection to function.",
                            FileCollectorService.MyEventLogEntryType.Error,
                            FileCollectorService.MyEventLogCategory.Unexpected);
                        CollectSettingsFiles = false; // path doesn't exist, don't bother checking this control
                        return;
                    }

                    using (System.Diagnostics.Process process = new System.Diagnostics.Process())
                    {
                        process.StartInfo =
                            new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = Path.Combine(installationPath, winPanelCmd)
                            };
                        // ArgumentList passes each entry as its own argument, with quoting handled
                        // by .NET, so names with spaces stay intact. A null entry, such as an
                        // unset account name, becomes an empty argument.
                        foreach (string arg in args)
                        {
                            process.StartInfo.ArgumentList.Add(arg ?? "");
                        }
                        process.StartInfo.RedirectStandardOutput = true;
                        process.Start();
                        // Reading all output before WaitForExit keeps the child from blocking on a
                        // full output pipe while this thread waits for it to exit.
                        output = process.StandardOutput.ReadToEnd();
                        process.WaitForExit();
                    }

                    ParseSettingsDownloadResult(output, out string loggableResult,
                        out string successKeyword);

                    // Classification uses the last non-blank output line. A FAILURE or ERROR
                    // prefix is logged as an error, text containing "PARTIAL " as a warning, a
                    // SUCCESS prefix as validated, and anything else, including no output, as
                    // unexpected. Each result also goes to the collection history file.
                    if (successKeyword.StartsWith("FAILURE", StringComparison.OrdinalIgnoreCase) ||
                        successKeyword.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase))
                    {
                        FileCollectorService.LogSystemEvent(loggableResult,
                            FileCollectorService.MyEventLogEntryType.Error,
                            FileCollectorService.MyEventLogCategory.Failed, CollectionHistoryPath);
                    }
                    else
                    {
                        if (successKeyword.Contains("PARTIAL ",StringComparison.OrdinalIgnoreCase))
                        {
                            FileCollectorService.LogSystemEvent(loggableResult,
                                FileCollectorService.MyEventLogEntryType.Warning,
                                FileCollectorService.MyEventLogCategory.Warning, CollectionHistoryPath);
                        }
                        else // SUCCESS
                        {
                            if (successKeyword.StartsWith("SUCCESS", StringComparison.OrdinalIgnoreCase))
                            {
                                FileCollectorService.LogSystemEvent(loggableResult,
                                    FileCollectorService.MyEventLogEntryType.Information,
                                    FileCollectorService.MyEventLogCategory.Validated, CollectionHistoryPath);
                            }
                            else
                            {
                                FileCollectorService.LogSystemEvent(loggableResult,
                                    FileCollectorService.MyEventLogEntryType.Information,
                                    FileCollectorService.MyEventLogCategory.Unexpected, CollectionHistoryPath);
                            }
                        }
                    }

                    // Schedule the next collection for tomorrow.
                    ScheduleNextSettingsCollection(1);
                }
                catch (Exception exc)
                {
                    // An exception skips the rescheduling above, so the settings run repeats on
                    // the next Collect pass.
                    FileCollectorService.LogSystemEvent(
                        $"Threw exception when attempting to retrieve settings from {ControlName}: {exc.Message}",
                        FileCollectorService.MyEventLogEntryType.Error,
                        FileCollectorService.MyEventLogCategory.Failed);
                }
                finally
                {
                    // Releasing in finally covers both the early return for a missing tool and any
                    // exception.
                    FileCollectorService.CollectionMutex.ReleaseMutex();
                }
            }
            else
            {
                FileCollectorService.LogEvent(
                    $"Timed out waiting for the mutex for {ControlName}\r\n");
            }
        }

        /// <summary>
        /// Collects files from datalogs folders and nonlog files from the application folder.
        /// </summary>
        public void Collect()
        {
            try
            {
                // Set first so that ReadyToCollect reports false while this pass runs.
                _collecting = true;
                if (!EnsureConnection())
                {
                    // After a failed connection, the address may be swapped for the next pass and
                    // this pass ends here. The finally block still stamps the time, so the retry
                    // waits a full UpdateIntervalSeconds.
                    TryBackup();
                    return;
                }

                if (CollectDatalogFiles)
                {
                    // The RAM datalog folder is never cleaned on the control, since false is
                    // passed. The NV folder, and an application data folder that differs from it,
                    // delete collected .log files when DatalogDeleteFiles is on. All three passes
                    // copy into the same destination.
                    CollectDatalogFilesFromFolder(RamDatalogFolder, DatalogDestinationPath,
                        ChilkatFileTransfer.LOGFILE_SUFFIXES, DatalogDateInDestPath,
                        false);
                    CollectDatalogFilesFromFolder(NvDatalogFolder, DatalogDestinationPath,
                        ChilkatFileTransfer.LOGFILE_SUFFIXES, DatalogDateInDestPath,
                        DatalogDeleteFiles);
                    if (NvDatalogFolder != ApplicationDataFolder)
                    {
                        CollectDatalogFilesFromFolder(ApplicationDataFolder, DatalogDestinationPath,
                            ChilkatFileTransfer.LOGFILE_SUFFIXES, DatalogDateInDestPath,
                            DatalogDeleteFiles);
                    }
                }

                if (CollectApplicationFiles)
                {
                    CollectApplicationFolderFiles();
                    // Only the timestamp is advanced here, and the comparison reads the minutes
                    // component of the elapsed time.
                    if (MinutesSinceLastControlInfoUpdate > MinSystemInfoCreationMinutes)
                    {
                        _lastControlInfoUpdate = DateTime.Now;
                    }
                }

                if (CollectSystemLogFiles)
                {
                    CollectSystemlogFilesFromFolder(SystemLogsFolder, SystemLogDestinationPath, SYSTEMLOG_SUFFIXES);
                }
                
                // Runs when due; a completed settings run moves the due time to the next day
                // through ScheduleNextSettingsCollection.
                if (CollectSettingsFiles && DateTime.Now >= _nextSettingsCollectionTime)
                {
                    CollectSettingsFile();
                }
            }
            catch (Exception exc)
            {
                // Any exception skips the rest of this pass and is logged through LogEvent to the
                // history file.
                FileCollectorService.LogEvent(
                    $"Error collecting from {ControlName} ({IP}): {exc.Message}{"\r\n"}", CollectionHistoryPath);
            }
            finally
            {
                // The flag is cleared in finally, so ReadyToCollect becomes true again even after
                // an exception, once UpdateIntervalSeconds have passed since this pass.
                _collecting = false;
                // Stamped after the pass, so the interval counts from the end of a collection, not
                // its start.
                _lastCollectionTime = DateTime.Now;
            }
        }

        public bool CollectDatalogFiles
        {
            // Each optional property returns its own nullable value when the XML set it and
            // otherwise falls back to DefaultConfiguration. Assigning through the setter overrides
            // the default for this instance only.
            get => _collectDatalogFiles ?? DefaultConfiguration.CollectDatalogFiles;
            set => _collectDatalogFiles = value;
        }

        public bool CollectApplicationFiles
        {
            get => _collectApplicationFiles.HasValue
                ? _collectApplicationFiles.Value
                : DefaultConfiguration.CollectApplicationFiles;
            set => _collectApplicationFiles = value;
        }

        public bool CollectSystemLogFiles
        {
            get => _collectSystemLogFiles.HasValue
                ? _collectSystemLogFiles.Value
                : DefaultConfiguration.CollectSystemLogFiles;
            set => _collectSystemLogFiles = value;
        }

        public bool CollectSettingsFiles
        {
            get => _collectSettingsFiles.HasValue
                ? _collectSettingsFiles.Value
                : DefaultConfiguration.CollectSettingsFiles;
            set => _collectSettingsFiles = value;
        }

        public bool DatalogDeleteFiles
        {
            get => _datalogDeleteFiles.HasValue ? _datalogDeleteFiles.Value : DefaultConfiguration.DatalogDeleteFiles;
            set => _datalogDeleteFiles = value;
        }

        public bool DatalogGroupInDestPath
        {
            get => _datalogGroupInDestPath.HasValue
                ? _datalogGroupInDestPath.Value
                : DefaultConfiguration.DatalogGroupInDestPath;
            set => _datalogGroupInDestPath = value;
        }

        public bool DatalogDateInDestPath
        {
            get => _datalogDateInDestPath.HasValue
                ? _datalogDateInDestPath.Value
                : DefaultConfiguration.DatalogDateInDestPath;
            set => _datalogDateInDestPath = value;
        }

        public bool ControlTimeIsUTC
        {
            // Write-only: EnsureConnection reads the backing field directly and uses true when it
            // was never set.
            set => _controlTimeIsUTC = value;
        }

        public bool LogFilenamesNotLocalized
        {
            get => _logFilenamesNotLocalized ?? DefaultConfiguration.LogFilenamesNotLocalized;
            set => _logFilenamesNotLocalized = value;
        }

        public bool NotifyControlUponCollection
        {
            get => _notifyControlUponCollection.HasValue ? _notifyControlUponCollection.Value : DefaultConfiguration.NotifyControlUponCollection;
            set => _notifyControlUponCollection = value;
        }

        public int UpdateIntervalSeconds
        {
            // Also sets the gap ReadyToCollect waits between passes and the idle timeout check in
            // EnsureConnection.
            get => _updateIntervalSeconds ?? DefaultConfiguration.UpdateIntervalSeconds;
            set => _updateIntervalSeconds = value;
        }

        public int MinSystemInfoCreationMinutes
        {
            get => _minSystemInfoCreationMinutes ?? DefaultConfiguration.MinSystemInfoCreationMinutes;
            set => _minSystemInfoCreationMinutes = value;
        }

        public string AccountName
        {
            get => _accountName ?? DefaultConfiguration.AccountName;
            set => _accountName = value;
        }

        public string AccountPasswordEncrypted
        {
            // Holds the encrypted form, which AccountPassword decodes on first use.
            get => _accountPasswordEncrypted ?? DefaultConfiguration.AccountPasswordEncrypted;
            set => _accountPasswordEncrypted = value;
        }

        private string AccountPassword
        {
            get
            {
                // The decoded password is cached after the first non-empty result, but an empty
                // result is decoded again on each access. A later change to
                // AccountPasswordEncrypted does not replace a cached non-empty value.
                if (string.IsNullOrEmpty(_accountPassword))
                {
                    _accountPassword = "";
                    Utility.UnGarble(AccountPasswordEncrypted, "PLACEHOLDER_KEY_", ref _accountPassword, true);
                }

                return _accountPassword;
            }
        }

        public string ApplicationFolder
        {
            get => _applicationFolder ?? DefaultConfiguration.ApplicationFolder;
            set => _applicationFolder = value;
        }

        public string ApplicationDataFolder
        {
            get => _applicationDataFolder ?? DefaultConfiguration.ApplicationDataFolder;
            set => _applicationDataFolder = value;
        }

        public string NvDatalogFolder
        {
            get => _nvDatalogFolder ?? DefaultConfiguration.NvDatalogFolder;
            set => _nvDatalogFolder = value;
        }

        public string RamDatalogFolder
        {
            get => _ramDatalogFolder ?? DefaultConfiguration.RamDatalogFolder;
            set => _ramDatalogFolder = value;
        }

        public string SystemLogsFolder
        {
            get => _systemLogsFolder ?? DefaultConfiguration.SystemLogsFolder;
            set => _systemLogsFolder = value;
        }

        public string GroupName
        {
            // Falls back to an empty string, not to DefaultConfiguration, which leaves the datalog
            // path without a group level.
            get => _groupName ?? String.Empty;
            set => _groupName = value;
        }

        /// <summary>
        /// This is considered to be a default configured Courier.
        /// </summary>
        public bool IsDefaultConfiguration
        {
            set => _isDefaultConfiguration = value;
        }

        /// <summary>
        /// Used in folder paths, log lines and browse error keys; it is "None" when the XML has no
        /// Name.
        /// </summary>
        public string ControlName;
        /// <summary>
        /// IP and BackupIP trade values in TryBackup; IP is the address EnsureConnection connects
        /// to and the address used for settings collection.
        /// </summary>
        public string IP;
        public string BackupIP;
        /// <summary>
        /// Fixed in the constructor; it decides the fingerprint check and the system log suffixes.
        /// </summary>
        private CS_CONNECT_TYPE Protocol;

        /*
         * Optional parameters.  When not present, the value from DefaultConfiguration is used.
         */
        private bool? _collectDatalogFiles = null;
        /// <summary>
        /// Null means the XML did not set the option, which routes the property getter to
        /// DefaultConfiguration.
        /// </summary>
        private bool? _collectApplicationFiles = null;
        private bool? _collectSystemLogFiles = null;
        private bool? _collectSettingsFiles = null;
        private bool? _datalogDeleteFiles;
        private bool? _datalogGroupInDestPath;
        private bool? _datalogDateInDestPath;
        private bool? _controlTimeIsUTC;
        private bool? _logFilenamesNotLocalized;
        private bool? _notifyControlUponCollection;
        private int? _updateIntervalSeconds;
        private int? _minSystemInfoCreationMinutes;
        private string _groupName;

        /*
         * Optional parameters.  When not set, the value from DefaultConfiguration is used.
         */
        private string _accountName;
        private string _accountPasswordEncrypted;
        private string _applicationFolder;
        private string _applicationDataFolder;
        private string _nvDatalogFolder;
        private string _ramDatalogFolder;
        private string _systemLogsFolder;
        /// <summary>
        /// Filled by the AccountPassword getter.
        /// </summary>
        private string _accountPassword; // decrypted on demand

        /// <summary>
        /// Connection handle returned by ChilkatFileTransfer.Connect and passed to every transfer
        /// call. Zero or below means not connected, and Stop resets it to 0.
        /// </summary>
        private long _protocolKey;
        /// <summary>
        /// Keeps ReadyToCollect false while Collect runs; it is cleared in Collect's finally block.
        /// </summary>
        private bool _collecting;
        private bool _disabled;
        /// <summary>
        /// True while IP holds the address that was configured as BackupIP.
        /// </summary>
        private bool _isBackup = false;
        /// <summary>
        /// Set after the first fingerprint failure is logged in the primary role; the next field
        /// does the same for the backup role.
        /// </summary>
        private bool _reportedFingerprintError = false;
        private bool _reportedFingerprintErrorBackup = false;
        /// <summary>
        /// Cleared when TryBackup switches addresses, so an unusable backup is reported once per
        /// switch.
        /// </summary>
        private bool _reportedBackupConnectionError = false;

        /// <summary>
        /// This is a default configured Courier.
        /// </summary>
        private bool _isDefaultConfiguration;
    }
}
