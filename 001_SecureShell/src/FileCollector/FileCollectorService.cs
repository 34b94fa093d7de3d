/*
 * Hosts the file collector as a Windows service or a hosted background worker, and writes its log.
 * PelteVik, the worker, creates a FileCollectorService and loads the schema-validated XML
 * configuration. It then calls PerformCollection about once a second until stopped; each pass lets
 * ready couriers collect and then manages datalog disk space. Every log call goes through
 * LogEvent, which rotates the main log and an optional extra file by size; LogSystemEvent also
 * writes to the Windows event log once a service instance exists. MainWindow offers display
 * methods with empty bodies.
 */
using System.Xml;
using System.Xml.Schema;
using System.ServiceProcess;
using SecureShell;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FileCollector
{
    public class FileCollectorService : ServiceBase
    {
        #region Public Properties
        /// <summary>
        /// Recomputed on every read as the PelteVik subfolder of the shared program-data folder; it
        /// is the log directory and picks the drive checked for free space.
        /// </summary>
        public static string PROGRAMDATA_FILECOLLECTOR
        {
            get
            {
                string retVal = Path.Combine(PROGRAMDATA_OBTANIX, "PelteVik");
                return retVal;
            }
        }
        #endregion
        #region Private Variables
        
        #region service variables
        /// <summary>
        /// Holds only the latest schema message, since the handler overwrites it each time;
        /// LoadConfiguration clears it before reading.
        /// </summary>
        private string _schemaViolationMessage = "";
        private static readonly string PROGRAMDATA_OBTANIX = Utility.ObtanixProgramDataFolder;
        #endregion event logging variables
        #endregion Private variables

        public static readonly Mutex CollectionMutex = new Mutex();

        #region Constructor
        /// <summary>
        /// On Windows only the service name is set here; elsewhere the file collection service is
        /// started directly, and any error text it returns is logged. Instance is assigned last, so
        /// anything logged during construction reaches the log files but not this object's event
        /// log.
        /// </summary>
        public FileCollectorService()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                ServiceName = "PelteVik";
                base.OnStart(new string[] { ServiceName });
            }
            else // Linux
            {
                string errMsg = "";
                FileCollectionService.StartFileCollectionService(ref errMsg);

                if (!string.IsNullOrEmpty(errMsg))
                {
                    LogSystemEvent(errMsg, MyEventLogEntryType.Error, MyEventLogCategory.Error);
                }
            }

            Instance = this;
        }
        #endregion Constructor
       
        #region Service event handlers
        protected override void OnStart(string[] args)
        {
            string strMessage = "Starting PelteVik...";
            LogSystemEvent(strMessage, MyEventLogEntryType.Information, MyEventLogCategory.Started);

            RunFileCollector();
        }

        protected override void OnStop()
        {
            string strMessage = "Stopping PelteVik...";
            LogSystemEvent(strMessage, MyEventLogEntryType.Information, MyEventLogCategory.Stopped);

            // The width matches the logged line "timestamp: message": message length plus
            // timestamp length plus 2 for the ": " separator.
            AddDividerToEventLog(strMessage.Length + DateTime.Now.ToString().Length + 2);

            StopFileCollector();
        }
        #endregion Service event handlers

        /// <summary>
        /// Values equal the EventLogEntryType members, so LogSystemEvent can cast straight across.
        /// </summary>
        public enum MyEventLogEntryType
        {
            Error = EventLogEntryType.Error,
            Warning = EventLogEntryType.Warning,
            Information = EventLogEntryType.Information,
            SuccessAudit = EventLogEntryType.SuccessAudit,
            FailureAudit = EventLogEntryType.FailureAudit
        }

        /// <summary>
        /// Passed to the event log as a short category; all values fit that range.
        /// </summary>
        public enum MyEventLogCategory
        {
            Status = 0,
            Started = 1,
            Stopped = 2,
            Validated = 3,
            Warning = 100,
            Error = 1000,
            Exception = 1001,
            Failed = 1002,
            Invalid = 1003,
            Unavailable = 1004,
            Unsupported = 1005,
            Unexpected = 1006
        };

        #region Event logging
        private static FileCollectorService? Instance = null;
        private static string DividerLine(int length) => new('=', length);
        /// <summary>
        /// The writer is opened before the try, so a failure to open the log propagates to the
        /// caller; only write failures are swallowed.
        /// </summary>
        private static void AddDividerToEventLog(int length)
        {
            using StreamWriter tw = new(FileCollectionService.LogfilePath, true);
            try
            {
                tw.WriteLine(DividerLine(length));
            }
            catch (Exception)
            {
                // Can't write to the log file
            }
        }

        /// <summary>
        /// Sets bNewLog to tell the writer whether to start the file with a header. A missing file,
        /// a file over maxLogFileSize (moved to .bak, replacing any older backup), or a file
        /// shorter than dividerCount all give true. Only an existing file of at least dividerCount
        /// bytes and within the limit is appended to.
        /// </summary>
        private static void ManageFileSize(string logFile, int dividerCount, int maxLogFileSize, out bool bNewLog)
        {
            bNewLog = true; // Default to it will be a new file

            if (File.Exists(logFile)) // Copy and clear the log file if a max file size is reached
            {
                FileInfo fileInfo = new FileInfo(logFile);
                if (fileInfo.Length > maxLogFileSize)  // If bigger than the maximum size, clear it first
                {
                    string backupFile = logFile + ".bak";
                    if (File.Exists(backupFile))
                    {
                        File.Delete(backupFile);
                    }
                    File.Move(logFile, backupFile);  // Keeps the last set of log entries in case the problem occurred just prior to reaching the max file size
                }
                else if (fileInfo.Length >= dividerCount)
                {
                    bNewLog = false;
                }
            }
        }

        /// <summary>
        /// When createFile is true the writer opens without append and overwrites, writing the
        /// header and a divider of equal length first. Each entry is written as "timestamp: text",
        /// with a blank line before it when addSpace is set.
        /// </summary>
        private static void WriteEventToFile(string logPath, string logEntry, bool createFile, bool addSpace)
        {
            using StreamWriter tw = new(logPath, !createFile); // true = append mode
            try
            {
                if (createFile) // New file needed, include a header at the beginning
                {
                    tw.WriteLine("Obtanix File Collection Service event log");
                    tw.WriteLine(DividerLine("Obtanix File Collection Service event log".Length));
                }
                tw.WriteLine($"{(addSpace ? "\r\n" : "")}{DateTime.Now}: {logEntry}");
            }
            catch (Exception)
            {
                // Can't write to specific log file
            }
        }

        public static void LogEvent(string logEntry, string additionalFilepath = "", bool addSpace = false)
        {
            // Smallest size of a file that already holds a header: the header text is 41
            // characters, so its line plus an equal divider needs at least 83 bytes. Shorter files
            // are rewritten with a fresh header.
            int dividerCount = "Obtanix File Collection Service event log".Length * 2 + 1;
            if (!Directory.Exists(PROGRAMDATA_FILECOLLECTOR))
            {
                Directory.CreateDirectory(PROGRAMDATA_FILECOLLECTOR);
            }

            // The main log is rotated at 5 MB (5,242,880 bytes).
            ManageFileSize(FileCollectionService.LogfilePath, dividerCount, maxLogFileSize: 5 * 1024 * 1024, out bool bNewLog);
            WriteEventToFile(FileCollectionService.LogfilePath, logEntry, bNewLog, addSpace);

            // The extra file is skipped when empty or the same as the main log, compared without
            // case, so one call never writes an entry to the main log twice.
            if (!string.IsNullOrEmpty(additionalFilepath) && !additionalFilepath.Equals(FileCollectionService.LogfilePath, StringComparison.OrdinalIgnoreCase))
            {
                string? addedDir = Path.GetDirectoryName(additionalFilepath);
                if (!string.IsNullOrEmpty(addedDir) && !Directory.Exists(addedDir))
                {
                    Directory.CreateDirectory(addedDir);
                }

                // Extra files rotate at 512 KB (524,288 bytes), much sooner than the main log.
                ManageFileSize(additionalFilepath, dividerCount, maxLogFileSize: 512 * 1024, out bool bNewLog2);
                WriteEventToFile(additionalFilepath, logEntry, bNewLog2, addSpace);
            }
        }

        /// <summary>
        /// Writes the files first, then the Windows event log with event ID 0 when a service
        /// instance exists; with no instance only the files get the entry.
        /// </summary>
        public static void LogSystemEvent(string logEntry,
                                          MyEventLogEntryType type,
                                          MyEventLogCategory category,
                                          string additionalFilepath = "",
                                          bool addSpace = false)
        {
            LogEvent(logEntry, additionalFilepath, addSpace);
            Instance?.EventLog.WriteEntry(logEntry, (EventLogEntryType)type, 0, (short)category);
        }
        #endregion Event logging

        /// <summary>
        /// Called once per loop pass; couriers not yet ready are skipped, and disk-space management
        /// runs after every pass whether or not anything was collected.
        /// </summary>
        public static void PerformCollection()
        {
            Configuration.Couriers.ForEach(c =>
            {
                if (c.ReadyToCollect)
                {
                     c.Collect();
                }
            });

            Configuration.ManageDatalogDiskspace();
        }

        #region Private Members

        private void RunFileCollector()
        {
            LoadConfiguration();
        }
       
        /// <summary>
        /// Stops every configured courier in list order.
        /// </summary>
        private static void StopFileCollector()
        {
            Configuration.Couriers.ForEach(c =>
            {
                c.Stop();
            });
        }

        #region Configuration
        /// <summary>
        /// Formats the message as "Warning: ..." or "Error: ..."; warnings go only to the log file,
        /// while errors also go to the system event log.
        /// </summary>
        private void SchemaValidationEventHandler(object? sender, ValidationEventArgs ex)
        {
            _schemaViolationMessage = ((ex.Severity == XmlSeverityType.Warning) ? "Warning" : "Error")
                                + ": " + ex.Message ;

            string msgStart = "Sid file schema ";
            if (ex.Severity == XmlSeverityType.Warning)
            {
                LogEvent($"{msgStart} {_schemaViolationMessage}");
            }
            else
            {
                LogSystemEvent($"{msgStart}{_schemaViolationMessage}",
                                MyEventLogEntryType.Error,
                                MyEventLogCategory.Invalid);
            }
        }

        /// <summary>
        /// Returns false when the schema cannot be read, the file fails validation with an error,
        /// or Configuration.LoadConfiguration rejects it; exceptions are logged and reported as
        /// false. Validation runs while reading and again on the loaded document, both through the
        /// same handler.
        /// </summary>
        public bool LoadConfiguration() 
        {
            try
            {
                string sidFilePath = FileCollectionService.ConfigurationFilepath;

                // Define schema
                string schemaFile = "PelteVikConfiguration.xsd";
                string schemaPath = Path.Combine(Utility.InstallationFolder(), schemaFile);

                // Open and read sid file
                XmlDocument xmlDoc = new();
                XmlReaderSettings xmlSettings = new();
                xmlSettings.Schemas.Add(null, XmlReader.Create(schemaPath));
                xmlSettings.ValidationType = ValidationType.Schema;
                // Without this flag, schema warnings would not reach the handler; errors are
                // reported either way.
                xmlSettings.ValidationFlags = XmlSchemaValidationFlags.ReportValidationWarnings;
                xmlSettings.ValidationEventHandler += new ValidationEventHandler(SchemaValidationEventHandler);

                _schemaViolationMessage = "";
                using (XmlReader xmlReader = XmlReader.Create(Path.GetFullPath(sidFilePath), xmlSettings))
                {
                    xmlDoc.Load(xmlReader);
                }

                // Validate against schema
                xmlDoc.Validate(new ValidationEventHandler(SchemaValidationEventHandler));
                // Matches when the last stored message contains "Error", as the handler's prefix
                // for errors does.
                if (_schemaViolationMessage.Contains(MyEventLogEntryType.Error.ToString()))
                {
                    LogSystemEvent(_schemaViolationMessage,
                                                             MyEventLogEntryType.Error,
                                                             MyEventLogCategory.Invalid);
                    return false;
                }

                // Now process sid file
                return Configuration.LoadConfiguration(xmlDoc, this);
            }
            catch (Exception ex)
            {
                LogSystemEvent($"Failed to load configuration: " + ex.Message,
                                                         MyEventLogEntryType.Error,
                                                         MyEventLogCategory.Exception);
                return false;
            }
        }
        #endregion configuration
        #endregion private members
    }

    #region Main Window
    /// <summary>
    /// All members have empty bodies; calls do nothing, and RecordFileCollectionMessage always
    /// returns false.
    /// </summary>
    public class MainWindow
    {
        public enum PROGRESSBAR_OPERATION
        {
            None,
            Transfer,
            Retrieve,
        }

        public enum DisplayMessageType
        {
            Append,
            Replace
        }

        public enum TextColorType
        {
            Default,
            Error,
            Attention,
        }

        public enum TargetWindow
        {
            ApplicationsTabOnly,
            ControlTabOnly,
            Both,
            GuiApplicationsTab,
            LogFileOnly,
            All,
        }

        public static void AddTabWindowMessage(
                string msg, 
                DisplayMessageType displayType = DisplayMessageType.Append,
                TargetWindow tabWindow = TargetWindow.Both,
                TextColorType textColorType = TextColorType.Default,
                bool bWriteToLogfile = true) {}

        public static void StartFileTransferProgress(string sourceFilepath, string destinationFilepath, PROGRESSBAR_OPERATION operation, string msg) {}

        public static bool RecordFileCollectionMessage(object sender, string eventDesc) { return false; }

        public static void CloseFileTransferProgress(bool success, string reasonIfFailure = "") {}
    }
    #endregion Main Window

    /// <summary>
    /// Hosted worker that drives collection, one pass per second until the host signals stop.
    /// </summary>
    public class PelteVik(ILogger<PelteVik> logger) : BackgroundService
    {
        private readonly ILogger<PelteVik> _logger = logger;

        /// <summary>
        /// Builds a line of '=' characters 23 longer than the text, ending with \r\n; for the
        /// 62-character stop message the line is 85 characters.
        /// </summary>
        private static string SessionEndLine(string text) => new string('=', text.Length + 23) + "\r\n";

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Constructing the service runs its platform-specific startup.
            FileCollectorService service = new();
            bool bLogStatus = false; // Used to log the first pass through the FileCollector loop
            try
            {
                // The loop below starts whether or not loading succeeded; with no couriers, a pass
                // only checks disk space.
                service.LoadConfiguration();

                while (!stoppingToken.IsCancellationRequested)
                {
                    if (!bLogStatus)
                    {
                        FileCollectorService.LogSystemEvent("Obtanix File Collection Service started running...",
                                                            FileCollectorService.MyEventLogEntryType.Information,
                                                            FileCollectorService.MyEventLogCategory.Started);
                        bLogStatus = true;
                    }
                    FileCollectorService.PerformCollection();
                    // Cancelling the token makes this delay throw, which the catch turns into the
                    // normal stop path below.
                    await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
                }
            }
            catch (Exception ex)
            {
                // Exceptions seen after stop was requested, including the cancelled delay, are not
                // reported as failures and fall through to the stop message.
                if (!stoppingToken.IsCancellationRequested)
                {
                    string eventStr = $"Threw exception running Obtanix File Collection Service: \"{ex.Message}\"." + "\r\n";
                    _logger.LogInformation("{s}", eventStr);
                    FileCollectorService.LogSystemEvent(eventStr + SessionEndLine(eventStr),
                                                        FileCollectorService.MyEventLogEntryType.Error,
                                                        FileCollectorService.MyEventLogCategory.Exception);
                    return;
                }
            }

            string stopStr = "Obtanix File Collection Service stop requested. Terminating." + "\r\n";
            _logger.LogInformation("{s}", stopStr);
            // The stop entry is logged with the Error type and Exception category.
            FileCollectorService.LogSystemEvent(stopStr + SessionEndLine(stopStr),
                                                FileCollectorService.MyEventLogEntryType.Error,
                                                FileCollectorService.MyEventLogCategory.Exception);
        }
    }
}
