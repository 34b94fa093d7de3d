/*
 * Copies files from one remote control over SFTP into per-control folders under the service's
 * program data directory: datalogs, system logs and application files. The constructor reads the
 * control's settings from the attributes of an XML node and then creates the local destination
 * folders. A caller checks ReadyToCollect and then calls Collect, which holds a mutex for the
 * pass, connects once and reuses the session key on later passes, and runs the enabled collection
 * steps in a fixed order. Stop drops the session so that the next pass reconnects. Any setting the
 * XML leaves unset falls back to DefaultConfiguration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.ServiceProcess;
using System.Threading;
using System.Xml;
using SecureShell;

namespace FileCollector
{
    /// <summary>
    /// Holds the per-control state kept between passes: the open session key, the time of the last
    /// pass, and counters that keep repeated error messages out of the logs.
    /// </summary>
    public class Courier
    {
        #region Constants
        
        private const string FTP = "FTP";
        private const string SFTP = "SFTP";
        private const string RAM_LOG_DIR = "RamLog";
        private const string DATALOG_EXTENSION = ".log";
        private const string SYSTEMLOG_EXTENSION = ".old";
        private const string ALL_EXTENSION = ".*";
        /// <summary>
        /// Passed to SecureShell.Sftp.Connect as its retry count, so that one connect call can make
        /// several attempts before it reports failure.
        /// </summary>
        private const int CONNECTION_RETRIES = 3;

        #endregion

        #region Properties

        public string ControlName;
        public string IP;
        public string Protocol;
        public string BackupIP;
        /// <summary>
        /// A null backing field means the XML node had no such attribute, and the matching public
        /// property then returns the DefaultConfiguration value.
        /// </summary>
        private bool? _collectDatalogFiles;
        private bool? _collectSystemLogFiles;
        private bool? _collectApplicationFiles;
        private bool? _datalogDeleteFiles;
        private bool? _datalogGroupInDestPath;
        private bool? _datalogDateInDestPath;
        private bool? _controlTimeIsUTC;
        private bool? _logFilenamesNotLocalized;
        private bool? _notifyControlUponCollection;
        private int? _updateIntervalSeconds;
        private int? _minSystemInfoCreationMinutes;
        private string _groupName;

        private string _accountName;
        private string _accountPasswordEncrypted;
        private string _applicationFolder;
        private string _nvDatalogFolder;
        private string _ramDatalogFolder;
        private string _systemLogsFolder;

        #endregion

        #region Private members

        // SFTP fields
        private Int64 _sftpKey = 0;

        // Control fields
        private Mutex _collectionMutex = new Mutex();
        /// <summary>
        /// MinValue makes the first pass ready at once, because the elapsed time is huge and gets
        /// clamped to int.MaxValue.
        /// </summary>
        private DateTime _lastCollectionTime = DateTime.MinValue;
        private DateTime _lastControlInfoUpdate = DateTime.MinValue;
        private bool _collecting = false;
        private bool _connected = false;
        private bool _disabled = false;
        /// <summary>
        /// Keyed by "ControlName.folder". The value is the number of failed browses counted for
        /// that folder.
        /// </summary>
        private Dictionary<string, int> ConsecutiveBrowseErrors = new Dictionary<string, int>();
        /// <summary>
        /// Status messages from the download loop that have already gone to the system event log.
        /// Stop clears the list, so each message can appear once per session.
        /// </summary>
        private List<string> AlreadyDisplayedFailureMessages = new List<string>();

        /// <summary>
        /// Elapsed time since DateTime.MinValue is far beyond the range of int, so Math.Min caps it
        /// before the cast. For example, the first call yields 2147483647 instead of an overflowed
        /// value.
        /// </summary>
        private int SecondsSinceLastCollection => (int)Math.Min((DateTime.Now - _lastCollectionTime).TotalSeconds, int.MaxValue);
        private int MinutesSinceLastControlInfoUpdate => (int)Math.Min((DateTime.Now - _lastControlInfoUpdate).TotalMinutes, int.MaxValue);
        private string _accountPassword;
        
        #endregion

        #region Control actions

        /// <summary>
        /// Example: with UpdateIntervalSeconds at 60 and a pass that ended 45 seconds ago, 45 &lt;
        /// 60 and the control is not ready. At 60 seconds or more it is ready, unless the FTP path
        /// has disabled it or a pass is still running.
        /// </summary>
        public bool ReadyToCollect => !_disabled && !_collecting && !(SecondsSinceLastCollection < UpdateIntervalSeconds);
        
        public void Collect()
        {
            // Waits up to 1000 ms for the mutex. On timeout the whole pass is skipped, and
            // _lastCollectionTime keeps its old value.
            if (_collectionMutex.WaitOne(1000))  // Only one collection at a time
            {
                try
                {
                    _collecting = true;
                    // A Protocol value other than "FTP" or "SFTP" matches no case, so the pass
                    // does nothing but still updates the collection time.
                    switch (Protocol)
                    {
                        case FTP:
                            CollectFTP();
                            break;
                        case SFTP:
                            CollectSFTP();
                            break;
                    }
                }
                finally
                {
                    // Stamped in finally, so the interval counts from the end of every pass,
                    // including one that threw. ReleaseMutex runs on the same thread that acquired
                    // the mutex, which a Mutex requires.
                    _lastCollectionTime = DateTime.Now;
                    _collectionMutex.ReleaseMutex();
                    _collecting = false;
                }
            }
        }

        private void CollectFTP()
        {
            // Logs the error once. Setting _disabled then keeps ReadyToCollect false for the life
            // of this object.
            FileCollectorService.LogSystemEvent("FTP file collection not yet supported", EventLogEntryType.Error);
            _disabled = true; // Don't do it again
        }
        
        public void Stop()
        {
            // Has no effect for other protocols. Clearing the shown messages lets failures be
            // reported again in the next session.
            if (Protocol == SFTP)
            {
                AlreadyDisplayedFailureMessages.Clear();
                // A key of zero means no session is open. Resetting the key to zero makes the next
                // ConnectSFTP open a new one.
                if (_sftpKey != 0)
                {
                    SecureShell.Sftp.Disconnect(_sftpKey);
                    _sftpKey = 0;
                }
            }
        }

        #endregion

        #region File paths

        /// <summary>
        /// A history file in this control's datalog folder that records copies and deletes.
        /// CollectLogFilesFromFolder also uploads it back to the control.
        /// </summary>
        private string CollectionHistoryPath => Path.Combine(DatalogDestinationPath, FileCollectorService.EVENTLOG_FILENAME);

        private void ConnectSFTP()
        {
            // An existing nonzero key is reused without a new connect, and _connected keeps its
            // earlier value.
            if (_sftpKey == 0)
            {
                // Port 0 is passed as is. Debug logging is off and no callback pointer is given.
                int port = 0;
                string connectFailReason = "";
                bool debugLogging = false;
                IntPtr debugLogCallback = IntPtr.Zero;
                _connected = false;

                try
                {
                    _sftpKey = SecureShell.Sftp.Connect(IP, ControlName, port, AccountName, AccountPassword, CONNECTION_RETRIES,
                        ref connectFailReason, debugLogging, SecureShell.CS_CONNECT_TYPE.SSH_SFTP, debugLogCallback);
                    // A zero key signals failure, and connectFailReason then holds the reason.
                    // _connected stays false, so CollectSFTP skips the pass, and the next pass
                    // tries to connect again because the key is still zero.
                    if (_sftpKey == 0)
                    {
                        FileCollectorService.LogSystemEvent("Unable to connect to control \"" + ControlName + "\" (" + IP + "): " + connectFailReason, EventLogEntryType.Error);
                        return;
                    }
                    FileCollectorService.LogEvent("Connected to control \"" + ControlName + "\" (" + IP + ")", "");
                    _connected = true;
                }
                catch(Exception ex)
                {
                    // A thrown exception leaves _connected false, so this pass collects nothing.
                    FileCollectorService.LogSystemEvent("Exception connecting SFTP to \"" + ControlName + "\" (" + IP + "): " + ex.Message, EventLogEntryType.Error);
                }
            }
        }
        
        private static string BaseCollectionDestinationPath => FileCollectorService.PROGRAMDATA_FILECOLLECTOR;

        private static string BaseDatalogDestinationPath => Path.Combine(BaseCollectionDestinationPath, "Datalogs");

        /// <summary>
        /// Example: with DatalogGroupInDestPath true and GroupName "LineA", datalogs go to
        /// &lt;base&gt;\Datalogs\LineA\&lt;ControlName&gt;. When GroupName is empty, Path.Combine
        /// gives back the Datalogs folder unchanged.
        /// </summary>
        private string DatalogDestinationGroupFolder => DatalogGroupInDestPath ? Path.Combine(BaseDatalogDestinationPath, GroupName) : BaseDatalogDestinationPath;

        private string DatalogDestinationPath => Path.Combine(DatalogDestinationGroupFolder, ControlName);

        private string ApplicationDestinationPath => Path.Combine(BaseCollectionDestinationPath, "ApplicationBackup", ControlName);

        private string SystemLogDestinationPath => Path.Combine(BaseCollectionDestinationPath, "System Log Files", ControlName);

        /// <summary>
        /// Runs only from the constructor, after all attributes have been read, because the paths
        /// depend on ControlName, GroupName and the Collect flags. CreateDirectory also creates any
        /// missing parent folders.
        /// </summary>
        private void InitializeFolders()
        {
            //---Create folders if they don't already exist
            if (CollectDatalogFiles && !Directory.Exists(DatalogDestinationPath))
            {
                Directory.CreateDirectory(DatalogDestinationPath);
            }

            if (CollectApplicationFiles && !Directory.Exists(ApplicationDestinationPath))
            {
                Directory.CreateDirectory(ApplicationDestinationPath);
            }

            if (CollectSystemLogFiles && !Directory.Exists(SystemLogDestinationPath))
            {
                Directory.CreateDirectory(SystemLogDestinationPath);
            }
        }
        
        #endregion

        #region Logging

        /// <summary>
        /// Appends a line to this control's collection history file.
        /// </summary>
        private void ReportCopy(string fileName, string path)
        {
            FileCollectorService.LogEvent("Copied \"" + fileName + "\" from " + ControlName + " to " + path, CollectionHistoryPath);
        }

        private void ReportBrowseResult(bool success, string folder, string message)
        {
            // Supress consecutive browse failures over 3 -- It probably means the Control hasn't been created yet or the architect
            // is not configured to allow file browsing for higher privilege levels (i.e. engineer or admin rights)
            string key = ControlName + "." + folder;
            // A folder that has not been seen before starts at zero.
            int consecutiveErrorCount = ConsecutiveBrowseErrors.ContainsKey(key) ? 
                ConsecutiveBrowseErrors[key] : 0;

            if (!success)
            {
                consecutiveErrorCount++;
                // Example: on the first three consecutive failures the messages are logged as (1),
                // (2) and (3), and the third carries the suppression note. From the fourth failure
                // on, the count keeps rising but nothing is logged.
                if (consecutiveErrorCount <= 3)
                {
                    var strSuppress = (consecutiveErrorCount == 3) ? " ...suppressing further browse error messages until there is a resetting event" : "";
                    FileCollectorService.LogEvent($"Browse error ({consecutiveErrorCount}) on {ControlName}: {message}{strSuppress}", "");
                }
            }

            // Writes the count back so that the next call continues from it.
            if (ConsecutiveBrowseErrors.ContainsKey(key))
                ConsecutiveBrowseErrors[key] = consecutiveErrorCount;
            else
                ConsecutiveBrowseErrors.Add(key, consecutiveErrorCount);
        }

        #endregion

        // SFTP
        #region Log actions

        private void CollectLogFilesFromFolder(string sourcePath, string baseDestinationPath, string extension,
            bool addDateToPath, bool deleteFileAfterCopy)
        {
            // Browses the source folder first and then downloads files one at a time until the
            // download call returns false. Each copy is logged, and the file is deleted on
            // request. If anything was copied, the history file is pushed back to the control.
            var CurrentPath = "";
            var ft = "";

            var contents = "";
            // On failure, contents holds the message passed to ReportBrowseResult, and the folder
            // is skipped. Later the same variable receives the messages from RemoveFile and
            // TransferFile.
            bool bOK = SecureShell.Sftp.GetFolderContents(_sftpKey, sourcePath, ref contents);
            ReportBrowseResult(bOK, sourcePath, contents);
            if (!bOK)
                return;

            var umStatusMsg = "";
            var copiedAFile = false;
            // Each successful call fills CurrentPath, ft and umStatusMsg for the file it just
            // downloaded into baseDestinationPath. The settings for date folders, UTC and
            // localization are forwarded unchanged.
            while (SecureShell.Sftp.DownloadNextLogFile(_sftpKey, baseDestinationPath, ControlName,
                extension, addDateToPath, ControlTimeIsUTC, LogFilenamesNotLocalized, ref CurrentPath, ref ft,
                ref umStatusMsg))
            {
                ReportCopy(CurrentPath, DatalogDestinationPath);
                copiedAFile = true;

                // Deletes only when the caller asked for it and the path ends with the requested
                // extension.
                if (deleteFileAfterCopy && CurrentPath.EndsWith(extension))
                {
                    // The path is split by length: the first CurrentPath.Length - ft.Length
                    // characters go as the first argument and ft as the second. For example, a
                    // 20-character path with a 4-character ft passes the first 16 characters.
                    if (SecureShell.Sftp.RemoveFile(_sftpKey, CurrentPath.Substring(0, CurrentPath.Length - ft.Length),
                        ft, ref contents))
                        FileCollectorService.LogEvent("Deleted \"" + CurrentPath + "\".", CollectionHistoryPath);
                    else
                        FileCollectorService.LogEvent("Failed to delete \"" + CurrentPath + "\": " + contents, CollectionHistoryPath);
                }

                // Each distinct status message goes to the system event log once per session, with
                // the control name and IP added.
                if (!String.IsNullOrEmpty(umStatusMsg) && !AlreadyDisplayedFailureMessages.Contains(umStatusMsg))
                {
                    FileCollectorService.LogSystemEvent(umStatusMsg + " (" + ControlName + " / " + IP + ")", EventLogEntryType.Error);
                    AlreadyDisplayedFailureMessages.Add(umStatusMsg);
                }
            }

            // Runs only after at least one file was copied in this call and with
            // NotifyControlUponCollection set. It uploads the local history file into the
            // control's NvDatalogFolder.
            if (copiedAFile && NotifyControlUponCollection)
            {
                // Overwrite event log file on control with updated one to indicate files have been copied
                bool success = SecureShell.Sftp.TransferFile(_sftpKey, NvDatalogFolder, DatalogDestinationPath, FileCollectorService.EVENTLOG_FILENAME,
                    ref contents, false);
                var msg = (success ? "Transferred" : "Failed to transfer") + " \"" + CollectionHistoryPath + "\" to " + ControlName + "/" + NvDatalogFolder;
                if (!success)
                {
                    var serviceCredsConfigFile = Path.Combine(FileCollectorService.PROGRAMDATA_FILECOLLECTOR, FileCollectorService.FILE_COLLECTOR_CONFIGURATION_FILE);
                    // The note changes wording depending on whether AccountName equals the default
                    // account name. Either way, it points to the service configuration file where
                    // the credentials can be changed.
                    msg += (AccountName == DefaultConfiguration.AccountName) ?
                        ("\n**NOTE: The configuration uses credentials from the default account \"" + AccountName + "\" --this account probably does not have sufficient privilege to write files to the control.") :
                        ("\n**NOTE: The configuration uses credentials from \"" + AccountName + "\" --this account may not have sufficient privilege to write files to the control.");
                    msg += ("\n**FileCollector service credentials may be modified in the configuration file \"" +
                        serviceCredsConfigFile + "\"");
                }
                FileCollectorService.LogEvent(msg, "");
            }
        }
        
// Collect all new files from the application folder that are not log files
        private void CollectApplicationFolderFiles()
        {
            // Receives the path of each file that DownloadNextNewNonLogFile copies into
            // ApplicationDestinationPath.
            var currentFile = "";

            // Report failure browsing the folder here because it is the only place where browse failure is reported
            var contents = "";
            // A failed browse is counted and logged through ReportBrowseResult, and no download is
            // tried.
            bool bOk = SecureShell.Sftp.GetFolderContents(_sftpKey, ApplicationFolder, ref contents);
            ReportBrowseResult(bOk, ApplicationFolder, contents);
            if (!bOk)
                return;

            while (SecureShell.Sftp.DownloadNextNewNonLogFile(_sftpKey, ApplicationDestinationPath, ControlName, ControlTimeIsUTC, 
                ref currentFile))
            {
                ReportCopy(currentFile, ApplicationDestinationPath);
            }
        }

        private bool CreateSystemInfoFile()
        {
            return false;
        }

        #endregion

        #region Data collection

        /// <summary>
        /// Fixed order: datalogs from the RAM folder, then from the NV folder, then from the
        /// application folder, then system logs, then application files. Steps whose Collect flag
        /// is off are skipped.
        /// </summary>
        private void CollectSFTP()
        {
            ConnectSFTP();
            if (_connected)
            {
                if (CollectDatalogFiles)
                {
                    CollectLogFilesFromFolder(RamDatalogFolder, DatalogDestinationPath, DATALOG_EXTENSION, DatalogDateInDestPath, 
                        DatalogDeleteFiles);

                    CollectLogFilesFromFolder(NvDatalogFolder, DatalogDestinationPath, DATALOG_EXTENSION, DatalogDateInDestPath, 
                        DatalogDeleteFiles);

                    // When the NV folder and the application folder are the same path, the second
                    // browse of that folder is skipped.
                    if (NvDatalogFolder != ApplicationFolder)
                    {
                        CollectLogFilesFromFolder(ApplicationFolder, DatalogDestinationPath, DATALOG_EXTENSION, DatalogDateInDestPath, 
                            DatalogDeleteFiles);
                    }
                }

                if (CollectSystemLogFiles)
                {
                    // System logs use their own extension and are never given date folders or
                    // deleted on the control.
                    CollectLogFilesFromFolder(SystemLogsFolder, SystemLogDestinationPath, SYSTEMLOG_EXTENSION, false, false);
                }

                if (CollectApplicationFiles)
                {
                    CollectApplicationFolderFiles();
                    // Example: with MinSystemInfoCreationMinutes at 60, the first pass sees a
                    // clamped int.MaxValue and runs this step. After that it runs only once more
                    // than 60 minutes have passed. The timestamp is updated whatever
                    // CreateSystemInfoFile returns.
                    if (MinutesSinceLastControlInfoUpdate > MinSystemInfoCreationMinutes)
                    {
                        CreateSystemInfoFile();
                        _lastControlInfoUpdate = DateTime.Now;
                    }
                }
            }
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Each setter stores a value that overrides the default. The getters return
        /// DefaultConfiguration values until a value has been set.
        /// </summary>
        public bool CollectDatalogFiles { get { return _collectDatalogFiles ?? DefaultConfiguration.CollectDatalogFiles; } set { _collectDatalogFiles = value; } }
        public bool CollectSystemLogFiles { get { return _collectSystemLogFiles ?? DefaultConfiguration.CollectSystemLogFiles; } set { _collectSystemLogFiles = value; } }
        public bool CollectApplicationFiles { get { return _collectApplicationFiles ?? DefaultConfiguration.CollectApplicationFiles; } set { _collectApplicationFiles = value; } }
        public bool DatalogDeleteFiles { get { return _datalogDeleteFiles ?? DefaultConfiguration.DatalogDeleteFiles; } set { _datalogDeleteFiles = value; } }
        public bool DatalogGroupInDestPath { get { return _datalogGroupInDestPath ?? DefaultConfiguration.DatalogGroupInDestPath; } set { _datalogGroupInDestPath = value; } }
        public bool DatalogDateInDestPath { get { return _datalogDateInDestPath ?? DefaultConfiguration.DatalogDateInDestPath; } set { _datalogDateInDestPath = value; } }
        public bool ControlTimeIsUTC { get { return _controlTimeIsUTC ?? DefaultConfiguration.ControlTimeIsUTC; } set { _controlTimeIsUTC = value; } }
        public bool LogFilenamesNotLocalized { get { return _logFilenamesNotLocalized ?? DefaultConfiguration.LogFilenamesNotLocalized; } set { _logFilenamesNotLocalized = value; } }
        public bool NotifyControlUponCollection { get { return _notifyControlUponCollection ?? DefaultConfiguration.NotifyControlUponCollection; } set { _notifyControlUponCollection = value; } }
        public int UpdateIntervalSeconds { get { return _updateIntervalSeconds ?? DefaultConfiguration.UpdateIntervalSeconds; } set { _updateIntervalSeconds = value; } }
        public int MinSystemInfoCreationMinutes { get { return _minSystemInfoCreationMinutes ?? DefaultConfiguration.MinSystemInfoCreationMinutes; } set { _minSystemInfoCreationMinutes = value; } }
        
        public string AccountName { get { return _accountName ?? DefaultConfiguration.AccountName; } set { _accountName = value; } }
        public string AccountPasswordEncrypted { get { return _accountPasswordEncrypted ?? DefaultConfiguration.AccountPasswordEncrypted; } set { _accountPasswordEncrypted = value; } }
        /// <summary>
        /// Decoded on first use from AccountPasswordEncrypted and cached in _accountPassword. Once
        /// the cache holds a non-empty value, a later change to AccountPasswordEncrypted does not
        /// change the password used to connect.
        /// </summary>
        private string AccountPassword
        {
            get
            {
                if (String.IsNullOrEmpty(_accountPassword))
                    SecureShell.Utility.UnGarble(AccountPasswordEncrypted, "GARBLE_KEY_PLACEHOLDER", ref _accountPassword, true);
                return _accountPassword;
            }
        }
        public string ApplicationFolder { get { return _applicationFolder ?? DefaultConfiguration.ApplicationFolder; } set { _applicationFolder = value; } }
        public string NvDatalogFolder { get { return _nvDatalogFolder ?? DefaultConfiguration.NvDatalogFolder; } set { _nvDatalogFolder = value; } }
        public string RamDatalogFolder { get { return _ramDatalogFolder ?? DefaultConfiguration.RamDatalogFolder; } set { _ramDatalogFolder = value; } }
        public string SystemLogsFolder { get { return _systemLogsFolder ?? DefaultConfiguration.SystemLogsFolder; } set { _systemLogsFolder = value; } }
        /// <summary>
        /// When unset, GroupName falls back to an empty string and not to DefaultConfiguration, so
        /// the group folder level collapses in DatalogDestinationGroupFolder.
        /// </summary>
        public string GroupName { get { return _groupName ?? String.Empty; } set { _groupName = value; } }

        /// <summary>
        /// Maps each attribute of the node to the property of the same name by way of the
        /// XmlSerializing helpers. Unknown attribute names are logged as errors and ignored. If
        /// Name comes after an unknown attribute, that log message shows an empty ControlName.
        /// </summary>
        public Courier(XmlNode controlNode)
        {
            // Deserialize the control configuration from the file

            //// Populate the attributes of this object
            foreach (XmlAttribute xa in controlNode.Attributes)
            {
                switch (xa.Name)
                {
                    case "Name":
                        ControlName = XmlSerializing.AttributeValue(controlNode, "Name");
                        break;

                    case "IP":
                        IP = XmlSerializing.AttributeValue(controlNode, "IP");
                        break;

                    case "Protocol":
                        Protocol = XmlSerializing.AttributeValue(controlNode, "Protocol");
                        break;

                    case "BackupIP":
                        BackupIP = XmlSerializing.AttributeValue(controlNode, "BackupIP");
                        break;

                    case "GroupName":
                        GroupName = XmlSerializing.AttributeValue(controlNode, "GroupName");
                        break;

                    case "CollectApplicationFiles":
                        CollectApplicationFiles = XmlSerializing.BooleanAttributeValue(controlNode, "CollectApplicationFiles");
                        break;

                    case "CollectDatalogFiles":
                        CollectDatalogFiles = XmlSerializing.BooleanAttributeValue(controlNode, "CollectDatalogFiles");
                        break;

                    case "CollectSystemLogFiles":
                        CollectSystemLogFiles = XmlSerializing.BooleanAttributeValue(controlNode, "CollectSystemLogFiles");
                        break;

                    case "AccountName":
                        // String settings are read raw. An attribute with no value here leaves the
                        // property null, and it then falls back to the default.
                        AccountName = controlNode.Attributes["AccountName"]?.Value;
                        break;

                    case "AccountPasswordEncrypted":
                        AccountPasswordEncrypted = controlNode.Attributes["AccountPasswordEncrypted"]?.Value;
                        break;

                    case "ApplicationFolder":
                        ApplicationFolder = controlNode.Attributes["ApplicationFolder"]?.Value;
                        break;

                    case "NvDatalogFolder":
                        NvDatalogFolder = controlNode.Attributes["NvDatalogFolder"]?.Value;
                        break;

                    case "RamDatalogFolder":
                        RamDatalogFolder = controlNode.Attributes["RamDatalogFolder"]?.Value;
                        break;

                    case "SystemLogsFolder":
                        SystemLogsFolder = controlNode.Attributes["SystemLogsFolder"]?.Value;
                        break;

                    case "UpdateIntervalSeconds":
                        UpdateIntervalSeconds = XmlSerializing.IntegerAttributeValue(controlNode, "UpdateIntervalSeconds");
                        break;

                    case "MinSystemInfoCreationMinutes":
                        MinSystemInfoCreationMinutes = XmlSerializing.IntegerAttributeValue(controlNode, "MinSystemInfoCreationMinutes");
                        break;

                    case "DatalogDeleteFiles":
                        DatalogDeleteFiles = XmlSerializing.BooleanAttributeValue(controlNode, "DatalogDeleteFiles");
                        break;

                    case "DatalogGroupInDestPath":
                        DatalogGroupInDestPath = XmlSerializing.BooleanAttributeValue(controlNode, "DatalogGroupInDestPath");
                        break;

                    case "DatalogDateInDestPath":
                        DatalogDateInDestPath = XmlSerializing.BooleanAttributeValue(controlNode, "DatalogDateInDestPath");
                        break;

                    case "ControlTimeIsUTC":
                        ControlTimeIsUTC = XmlSerializing.BooleanAttributeValue(controlNode, "ControlTimeIsUTC");
                        break;

                    case "LogFilenamesNotLocalized":
                        LogFilenamesNotLocalized = XmlSerializing.BooleanAttributeValue(controlNode, "LogFilenamesNotLocalized");
                        break;

                    case "NotifyControlUponCollection":
                        NotifyControlUponCollection = XmlSerializing.BooleanAttributeValue(controlNode, "NotifyControlUponCollection");
                        break;

                    default:
                        FileCollectorService.LogSystemEvent("Unexpected control attribute in collection configuration for " + ControlName + ": \"" + xa.Name + "\", ...ignoring",
                            EventLogEntryType.Error);
                        break;
                }
            }


            // Called after the loop, so the folders are built from the final ControlName,
            // GroupName and flags.
            InitializeFolders();
        }

        #endregion
        
        /// <summary>
        /// Calls PurgeOldestDatalogFile up to numFiles times over the shared Datalogs folder, which
        /// holds all controls. The loop stops early at the first call that returns an empty
        /// message.
        /// </summary>
        public bool PurgeDatalogFiles(int numFiles, string DatalogPurgeFilePattern, int DatalogPurgeFileMinDays)
        {
            var anyDatalogPurged = false;
             for (var i = 0; i < numFiles; i++)
                {
                var message = "";
                SecureShell.Utility.PurgeOldestDatalogFile(BaseDatalogDestinationPath, DatalogPurgeFilePattern,
                    DatalogPurgeFileMinDays, ref message);
                // Example: with numFiles 5, two calls that return messages and a third that
                // returns an empty one, two messages are logged and the method returns true.
                if(String.IsNullOrEmpty(message))
                    break;

                FileCollectorService.LogEvent(message, "");
                anyDatalogPurged = true;
            }
             return anyDatalogPurged;
        }
    }
}
