/*
 * Holds the constants, default folder paths and per-connection state for one session with a remote
 * control, plus a small set of timing helpers. The constructor records the address, connection
 * type, ports and requested credentials, creates the info window and hooks the background update
 * timer to PerformBackgroundUpdates, but does not start it. Periodic work is throttled by storing
 * the tick count of each last call and testing it with Elapsed. KeepAlive, SetWatchDogTimeout and
 * ResetGetApplicationTimers all write into those shared timestamps. Folder fields start empty,
 * except the service pack folder, and are exposed through read-only properties.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BelroVia.Views;
using ZalvaniaManager.Models;
using DynamicData;
using ReactiveUI;
using SecureShell;
using AMService;

namespace ZalvaniaManager
{
    public partial class ControlInterface : IDisposable
    {

        #region CONSTANT
        public const char SEPARATOR = ':';
        public const string TMP = "tmp";
        public const string LINUX_APP_EXT = ".prog";
        public const string LINUX_MANIFEST_EXT = ".wtoc";
        public const string VX_APP_EXT = ".out";
        /// <summary>
        /// Built by concatenation, so the value is ".out.enc".
        /// </summary>
        public const string VX_ENC_APP_EXT = VX_APP_EXT + ".enc";
        public const string EXE_EXT = ".exe";
        /// <summary>
        /// An alias of EXE_EXT, so legacy and executable files share ".exe" and cannot be told
        /// apart by extension alone.
        /// </summary>
        public const string LEGACY_EXT = EXE_EXT;
        public const string GUI_APP_EXT = ".wgui";
        public const string LOG_CONFIG_EXT = ".logConfig";
        public const string CERTIFICATE_EXT = ".crt";
        public const string KEY_EXT = ".key";
        public const string PEM_EXT = ".pem";
        public const string LOG_EXT = ".log";
        public const string AEF_EXT = ".aef";
        public const string ALL_EXT = "*";

        public const string RTN_ACCOUNT = "RTNAdmin";
        public const string RTN_PASSWORD = "<RTN_PASSWORD>";

        public const string FALSE = "False";
        public const string TRUE = "True";

        /// <summary>
        /// Only zero maps to "False". Any other value, including negatives, maps to "True"; for
        /// example -1 gives "True".
        /// </summary>
        public static string ToBooleanString(int value)
        {
            return value == 0 ? FALSE : TRUE;
        }

        private SecureShell.CS_CONNECT_TYPE _connectType;
        private bool _isLinuxControl;
        private const int DEFAULT_RTN_SHELL_BASE_PORT = 4600;
        private const int DEFAULT_RTN_FILE_TRANSFER_BASE_PORT = 4700;

        /// <summary>
        /// Differs from XT_RAMLOG only in letter case ("RamLog/" against "ramlog/"). Each is
        /// combined with a different base folder, so the two must not be swapped.
        /// </summary>
        public const string RAMLOG = "RamLog/";
        private const string XT_RAMLOG = "ramlog/";
        private const string DEFAULT_ROOT = "/";

        public const string DEFAULT_FTP_SYSTEMLOGS_FOLDER = "/HD1FX/Logs/";
        public const string DEFAULT_FTP_APPLICATION_PROGRAMS_FOLDER = "/HD1/Obtanix/Applications/";

        public const string DEFAULT_FTP_APPLICATION_DATA_FOLDER = "/HD1/Obtanix/Applications/";
        /// <summary>
        /// Aliases the application data folder, which in turn has the same path as the application
        /// programs folder.
        /// </summary>
        public const string DEFAULT_FTP_NV_DATATLOG_FOLDER = DEFAULT_FTP_APPLICATION_DATA_FOLDER;
        /// <summary>
        /// Recomputed on every read rather than cached. It passes the programs folder, RAMLOG and
        /// an empty third segment to CombinePath.
        /// </summary>
        public static string DEFAULT_FTP_RAMLOG_FOLDER {
            get { return SecureShell.Utility.CombinePath(DEFAULT_FTP_APPLICATION_PROGRAMS_FOLDER, RAMLOG, ""); }
        }
        /// <summary>
        /// The private defaults mirror the public FTP defaults, with the license folder at the root
        /// and a separate OS system folder.
        /// </summary>
        const string DEFAULT_APPLICATION_PROGRAMS_FOLDER = "/HD1/Obtanix/Applications/";
        static string DEFAULT_LICENSE_FOLDER { get { return "/"; } }
        const string DEFAULT_SYSTEMLOGS_FOLDER = "/HD1FX/Logs/";
        static string DEFAULT_APPLICATION_DATA_FOLDER { get { return "/HD1/Obtanix/Applications/"; } }
        static string DEFAULT_RAMLOG_FOLDER { get { return SecureShell.Utility.CombinePath(DEFAULT_APPLICATION_PROGRAMS_FOLDER, RAMLOG, ""); } }
        const string DEFAULT_OS_SYSTEM_FOLDER = "/OS/System/";
        /// <summary>
        /// Every "Applications" in the path is replaced, not just the last segment. For example,
        /// "/HD1/Obtanix/Applications/" gives "/HD1/Obtanix/GUI/". This stays empty until the
        /// programs folder is known.
        /// </summary>
        string DEFAULT_GUI_APPLICATIONS_FOLDER { get { return _applicationProgramsFolder.Replace("Applications", "GUI"); } }
        public const string DEFAULT_XT_SYSTEMLOGS_FOLDER = "/var/log/";
        public const string DEFAULT_XT_APPLICATION_PROGRAMS_FOLDER = "/mnt/ramdrive/public/progfiles/";
        public const string DEFAULT_XT_APPLICATION_DATA_FOLDER = "/mnt/ramdrive/public/applications/";
        /// <summary>
        /// Aliases the XT application data folder, the same way the FTP NV datalog default does.
        /// </summary>
        public const string DEFAULT_XT_NV_DATALOG_FOLDER = DEFAULT_XT_APPLICATION_DATA_FOLDER;
        public static string DEFAULT_XT_RAMLOG_FOLDER { get { return SecureShell.Utility.CombinePath(DEFAULT_XT_APPLICATION_DATA_FOLDER, XT_RAMLOG, ""); } }
        /// <summary>
        /// Same path as the XT application programs folder, and used as the initial value of
        /// _servicepackFolder.
        /// </summary>
        public const string DEFAULT_XT_SERVICEPACK_FOLDER = "/mnt/ramdrive/public/progfiles/";
        /// <summary>
        /// Device-side folders for certificates and keys, kept separately for device, owner
        /// certificate, owner public key and owner private key material.
        /// </summary>
        const string DEFAULT_XT_OBTANIX_CERT_FOLDER = "/etc/ssl/certs";
        const string DEFAULT_XT_DEVICE_CERT_FOLDER = "/etc/ww-keys";
        const string DEFAULT_XT_OWNER_CERT_FOLDER = "/etc/owner-certs";
        const string DEFAULT_XT_OWNER_PUBLIC_KEY_FOLDER = "/etc/owner-keys/public";
        const string DEFAULT_XT_OWNER_PRIVATE_KEY_FOLDER = "/etc/owner-keys/private";
        /// <summary>
        /// The three PC-side paths are chained: SAT sits under the program data folder, and
        /// TrustCertificates and DeviceCertificates sit under SAT. Each is rebuilt on every read.
        /// </summary>
        static string PC_SAT_CERTIFICATE_FOLDER { get { return SecureShell.Utility.CombinePath(SecureShell.Utility.ObtanixProgramDataFolder, "SAT", ""); } }
        static string PC_OBTANIX_SAT_CERT_FOLDER { get {return SecureShell.Utility.CombinePath(PC_SAT_CERTIFICATE_FOLDER, "TrustCertificates", ""); } }
        static string PC_DEVICE_SAT_CERT_FOLDER { get {return SecureShell.Utility.CombinePath(PC_SAT_CERTIFICATE_FOLDER, "DeviceCertificates", "");} }
        /// <summary>
        /// Builds the program data folder, then ControlName, then "Certificates", then the given
        /// leaf, and calls EnsureFolderExists before returning. Every call can therefore create
        /// folders on the PC, and the result depends on ControlName at the time of the call.
        /// </summary>
        string PcOwnerCertFolder(string leaf)
        {
            var controlLeafFolder = SecureShell.Utility.CombinePath(SecureShell.Utility.AppManagerProgramDataFolder, ControlName, "Certificates");
            var targetFolder = SecureShell.Utility.CombinePath(controlLeafFolder, leaf, "");
            EnsureFolderExists(targetFolder);
            return targetFolder;
        }
        /// <summary>
        /// Display labels for folder categories, not paths.
        /// </summary>
        private const string GUI_APPLICATIONS = "GUI Applications";
        public const string APPLICATIONS = "Applications";
        public const string APPLICATION_DATA = "Application Data";
        #endregion CONSTANT

        #region MEMBERS

        public string OwnerCertificatesFolder
        {
            get { return _ownerCertificatesFolder; }
        }

        public string OwnerPublicKeyFolder
        {
            get { return _ownerPublicKeyFolder; }
        }
        public string OwnerPrivateKeyFolder
        {
            get { return _ownerPrivateKeyFolder; }
        }
        /// <summary>
        /// Compares the whole string against each of the three owner folders, ignoring case.
        /// Trailing slashes are not normalised, so "/etc/owner-certs/" does not match
        /// "/etc/owner-certs". While those fields are still empty, an empty argument matches.
        /// </summary>
        public bool IsControlCertificateFolder(string folder)
        {
            return String.Compare(folder, OwnerCertificatesFolder, StringComparison.OrdinalIgnoreCase) == 0 ||
                   String.Compare(folder, OwnerPublicKeyFolder, StringComparison.OrdinalIgnoreCase) == 0 ||
                   String.Compare(folder, OwnerPrivateKeyFolder, StringComparison.OrdinalIgnoreCase) == 0;
        }
        public bool NatEnabled
        {
            get { return _natEnabled; }
        }
        public bool IsLinuxControl
        {
            get { return _isLinuxControl; }
        }
        /// <summary>
        /// A case-sensitive substring test, so any type string containing "FLEX500" anywhere
        /// qualifies.
        /// </summary>
        bool IsFlex500
        {
            get { return _controlTypeString.Contains("FLEX500"); }
        }
        /// <summary>
        /// Tests for the substring "FLEX200"; the property name is kept as it stands.
        /// </summary>
        bool IsPeak200
        {
            get { return _controlTypeString.Contains("FLEX200"); }
        }
        public bool IsFlexControl
        {
            get { return IsFlex500 || IsPeak200; }
        }
        public bool SamEnabled
        {
            get { return _samEnabled; }
        }
        /// <summary>
        /// Sentinel for values not yet known, such as the disk byte counts below.
        /// </summary>
        const int UNAVAILABLE = -1;
        int _adapterCount;
        /// <summary>
        /// Starts as UNVERIFIED. The public FingerprintStatus property reads and writes it with no
        /// checks.
        /// </summary>
        private SecureShell.Fingerprint.FingerprintStatus _pkiFingerprintStatus = SecureShell.Fingerprint.FingerprintStatus.UNVERIFIED;
        string _footprintPartNumber = "";
        string _footprintDescription = "";
        private string _controlTypeString = "";
        private string _connectionResponse = "";
        private string _controlName = "";
        private string _protocol = "";
        private string _groupName = "";
        private string _groupPosition = "";
        public SecureShell.Fingerprint.FingerprintStatus FingerprintStatus { get => _pkiFingerprintStatus; set => _pkiFingerprintStatus = value; }

        /// <summary>
        /// These setters store the caller's list reference and do not copy it. Later changes the
        /// caller makes to that list show up here too.
        /// </summary>
        public List<ADAPTER_MODE> AdapterModes
        {
            get { return _adapterModes; }
            set { _adapterModes = value; }
        }

        public List<string> AdapterIPAddresses
        {
            get { return _ipAddresses; }
            set { _ipAddresses = value; }
        }

        public List<string> SubnetMasks
        {
            get { return _subnetMasks; }
            set { _subnetMasks = value; }
        }

        public string GatewayAddress
        {
            get { return _gatewayAddress; }
            set { _gatewayAddress = value; }
        }

        public bool NTP_Enabled
        {
            get { return _ntpEnabled; }
            set { _ntpEnabled = value; }
        }
        public int NTP_PollingSeconds
        {
            get { return _ntpPollingSeconds; }
            set { _ntpPollingSeconds = value; }
        }

        public string NTP_Address
        {
            get { return _ntpAddress; }
            set { _ntpAddress = value; }
        }

        /// <summary>
        /// Remote folder paths, all empty until assigned. DEFAULT_GUI_APPLICATIONS_FOLDER derives
        /// from _applicationProgramsFolder, so it stays empty as long as that field does.
        /// </summary>
        private string _applicationProgramsFolder = "";
        private string _applicationDataFolder = "";
        private string _ramlogFolder = "";
        /// <summary>
        /// The only folder field with a non-empty starting value.
        /// </summary>
        private string _servicepackFolder = DEFAULT_XT_SERVICEPACK_FOLDER;
        private string _licenseFolder = "";
        private string _systemLogsFolder = "";
        private string _osSystemFolder = "";
        private string _guiApplicationsFolder = "";
        public string GuiApplicationsFolder
        {
            get { return _guiApplicationsFolder; }
        }
        private bool _necessaryStartupResponseFailed = false;
        private bool _diskSpaceRequestFailed = false;

        public const bool ControlTimeIsUTC = true;
        private const string NO_INDENT = "";
        private const string CHILD_INDENT = " -> ";
        private const int NO_INDEX = -1;
        /// <summary>
        /// True while a first application request is recorded, and false once it is cleared back to
        /// null.
        /// </summary>
        bool PerformingPeriodicGetApplications { get {return _firstApplicationRequest != null;}}
        /// <summary>
        /// Reports not busy when no requestor exists, rather than failing on null.
        /// </summary>
        bool RequestorBusy { get { return _requestor != null ? _requestor.Busy : false;}}

        public string ApplicationProgramsFolder
        {
            get { return _applicationProgramsFolder; }
        }

        public string ApplicationDataFolder
        {
            get { return _applicationDataFolder; }
        }

        /// <summary>
        /// Returns the service pack folder, so before it is changed this is the XT progfiles
        /// default.
        /// </summary>
        public string MasterProgFileFolder
        {
            get { return _servicepackFolder; }
        }

        /// <summary>
        /// Strips a trailing "OS/System" to get the parent path. For example, "/HD1/OS/System"
        /// finds the match at index 5 and returns "/HD1/". A value with a trailing slash, such as
        /// "/OS/System/", or an empty value does not match and falls back to "/".
        /// </summary>
        public string VxServicePackFolder
        {
            get {
                if (_osSystemFolder.EndsWith("OS/System"))
                {
                    return _osSystemFolder.Substring(0, _osSystemFolder.LastIndexOf("OS/System")); 
                } else
                    return DEFAULT_ROOT;
            }
        }

        public string SystemLogsFolder
        {
            get { return _systemLogsFolder; }
        }

        public string RamDatalogFolder
        {
            get { return _ramlogFolder; }
        }

        /// <summary>
        /// Returns the same field as ApplicationDataFolder.
        /// </summary>
        public string NvDatalogFolder
        {
            get { return _applicationDataFolder; }
        }

        private Mutex _communicationMutex = new Mutex();
        private Mutex _fileQueryMutex = new Mutex();
        private Avalonia.Controls.Window _parentWindow = null;
        /// <summary>
        /// Both keys start at zero and are reset to zero again in the constructor.
        /// </summary>
        private long _commKey = 0;
        private long _fileTransferKey = 0;
        private string _ipAddress = "";
        private string _account = "";
        private string _password = "";
        /// <summary>
        /// The requested credentials are kept apart from _account and _password, so what was asked
        /// for and what is in use can differ.
        /// </summary>
        private string _requestedAccount = "";
        private string _requestedPassword = "";
        private string _requestContext = "";
        private string _stoppingApplication = "";
        private bool _controlInfoRequestedLocally = false;
        private bool _closing = false;
        private ControlInterface.CPU.Type _cpuType = ControlInterface.CPU.Type.SystemController;
        private int _rtnShellBasePort = 0;
        private int _rtnFileTransferBasePort = 0;
        private bool _natEnabled = false;
        private string _deviceCertFolder = "";
        private string _ownerCertificatesFolder = "";
        private string _ownerPublicKeyFolder = "";
        private string _ownerPrivateKeyFolder = "";
        private bool _lookedForControlType = false;
        bool _hasGuiApplications = false;
        AMService.TRequest _isFunctionSupportedRequestObject = AMService.TRequest.REQ_None;
        string _controlInfoBuffer = "";
        bool _interactiveControlInfo = true;
        int _dividerLength = DEFAULT_HEADER_DIVIDER_LENGTH;
        string _statusString = "";
        string _destinationFolderForControlInfo = "";
        int _applicationCount = 0;
        int _childApplicationCount = 0;
        DateTime _lastApplicationRefreshTime = DateTime.MinValue;
        bool _unsupportedReported = false;
        /// <summary>
        /// The timers are created with the object. Only the background timer is wired up and given
        /// an interval in the constructor.
        /// </summary>
        private System.Timers.Timer _backgroundUpdateTimer = new System.Timers.Timer();
        private System.Timers.Timer _inactivityTimer = new System.Timers.Timer();
        private System.Timers.Timer _displayFileCollectionDialogTimer = new System.Timers.Timer();
        DateTime _lastActivityTime = DateTime.Now;
        DateTime _lastPing = DateTime.MinValue;
        /// <summary>
        /// The tick fields start at zero, so Elapsed reports true on the first check and each
        /// periodic request runs at once.
        /// </summary>
        uint _prevAppStateIdentifier = 0;
        long _prevGetAppStateIdCall = 0;
        long _prevGetAppStatusCall = 0;
        long _prevGetApplicationsCall = 0;
        long _prevGetDiskSpaceCall = 0;
        long _prevGetAccountLevelCall = 0;
        string _previousMessages = "";
        bool _recordingCertificateCollectionMessages = false;
        List<string> _certificateCollectionMessages = new List<string>();
        string _folderPathForFileCollectionDisplay = "";
        bool _retrieveAefFile = true;
        IStorageFolder _selectedFolderLocation = null;
        bool _retrieveSystemLogfilesInteractive = false;
        AMService.TRequest _currentRegisterProgfileCommand = AMService.TRequest.UserREQ_NewApplicationSetup;
        bool _anyApplicationInitializing = false;
        bool _cancelGetApplications = false;
        bool _keepAliveOnly = false;
        bool _forceApplicationCheck = false;
        bool _sessionInitialized = false;
        bool _sessionFullyEstablished = false;
        bool _sessionFullyEstablishedReported = false;
        bool _reportAppStatusToMainWindow = true;
        DateTime _sessionFullyEstablishedTime = DateTime.MinValue;
        DateTime _refreshRequestedTime = DateTime.MinValue;
        /// <summary>
        /// Nullable; its having a value is what PerformingPeriodicGetApplications reports.
        /// </summary>
        AMService.TRequest? _firstApplicationRequest = null;
        bool _lostConnectionMessageShown = false;
        AMProtocol? _requestor = null;
        private readonly ControlInfoWindow _controlInfoWindow;
        /// <summary>
        /// These lists are readonly only as references; their contents still change.
        /// </summary>
        readonly List<AMService.TRequest> _inProcessChainedRequests = new List<AMService.TRequest>();
        readonly List<FileTransferInfo> _filesBeingTransferred = new List<FileTransferInfo>();
        readonly List<string> _wtocFilesToDelete = new List<string>();
        readonly Mutex _transferredFileMutex = new Mutex();
        readonly Mutex _deleteWtocFileMutex = new Mutex();
        readonly Dictionary<string, string> BrowseFolders = new Dictionary<string, string>();
        DateTime _lastRegisteredOrTimestampedFileStart = DateTime.MinValue;
        DateTime _lastDeletedWtocFileStart = DateTime.MinValue;
        ControlInterface.TransferFileState _transferFileState = ControlInterface.TransferFileState.Idle;
        ControlInterface.DeleteWtocFileState _deleteWtocFileState = ControlInterface.DeleteWtocFileState.Ready;

        /// <summary>
        /// Every space and underscore is removed from rawIP, so "a b_c" becomes "abc"; a null rawIP
        /// throws at the first Replace. The info window receives this before the remaining fields
        /// are assigned. The timer gets its handler and a 50 ms interval here, but no Start call.
        /// </summary>
        public ControlInterface(Avalonia.Controls.Window parentWindow, string rawIP, SecureShell.CS_CONNECT_TYPE connectType, int natPort, int natFilePort,
                                string account, string password, bool reportAppStatusToMainWindow = true, int chassisNumber = 0, RTN_CPU_POS rtnCpuPosition = RTN_CPU_POS.Undefined)
        {
            _parentWindow = parentWindow;
            _controlInfoWindow = new ControlInfoWindow(parentWindow, this);
            _ipAddress = rawIP.Replace(" ", "").Replace("_", "");            
            _connectType = connectType;
            _natPort = natPort;
            _natFilePort = natFilePort;
            _commKey = 0;
            _fileTransferKey = 0;
            _requestedAccount = account;
            _requestedPassword = password;
            _lastActivityTime = DateTime.Now;
            _backgroundUpdateTimer.Elapsed += new System.Timers.ElapsedEventHandler(PerformBackgroundUpdates);
            _backgroundUpdateTimer.Interval = BACKGROUND_UPDATE_INTERVAL;
            _keepAliveOnly = false;
            _cancelGetApplications = false;
            _sessionFullyEstablishedTime = DateTime.MinValue;
            _prevAppStateIdentifier = 0;
            _anyApplicationInitializing = false;
            _reportAppStatusToMainWindow = reportAppStatusToMainWindow;
            _chassisNumber = chassisNumber;
            _rtnCpuPosition = rtnCpuPosition;
            _lostConnectionMessageShown = false;
        }
        /// <summary>
        /// Intervals in milliseconds for the periodic checks. The disk space and account level
        /// checks run about ten times less often than the application state and status checks.
        /// </summary>
        const int CHECK_APPSTATE_MS = 3022;
        const int CHECK_APPSTATUS_MS = 3033;
        const int CHECK_DISKSPACE_MS = 30333;
        const int CHECK_ACCOUNT_LEVEL_MS = 30444;
        /// <summary>
        /// Interval of the background update timer, in milliseconds.
        /// </summary>
        const int BACKGROUND_UPDATE_INTERVAL = 50;

        static bool GuiView { get { return  MainWindow.GuiView;} }
        /// <summary>
        /// A NAT port of zero marks a local interface; any non-zero port marks a remote one.
        /// </summary>
        public bool IsLocalControlInterface { get { return _natPort == 0; } }
        public bool SessionFullyEstablished {  get { return _sessionFullyEstablished; } }
        /// <summary>
        /// Converts the tick difference to whole milliseconds by integer division, then requires it
        /// to be strictly greater. For a 15000 ms interval, 15000.9 ms truncates to 15000 and is
        /// not elapsed, while 15001 ms is. A prevTicks of zero is always elapsed.
        /// </summary>
        static bool Elapsed(long prevTicks, int msInterval)
        {
            return (DateTime.Now.Ticks - prevTicks)/TimeSpan.TicksPerMillisecond > msInterval;
        }
        /// <summary>
        /// Raised by System.Timers.Timer on a thread-pool thread, so DoBackgroundUpdates does not
        /// run on the UI thread.
        /// </summary>
        private void PerformBackgroundUpdates(object source, ElapsedEventArgs args)
        {
            DoBackgroundUpdates();
        }

        /// <summary>
        /// The status timer is left alone by default, so status checks keep their own schedule
        /// while the application list and state timers restart.
        /// </summary>
        private void ResetGetApplicationTimers(bool resetAppStatusCheck = false)
        {
            _prevGetApplicationsCall = DateTime.Now.Ticks; // reset the application timer
            _prevGetAppStateIdCall = DateTime.Now.Ticks; // reset the application state timer

            if (resetAppStatusCheck)
            {
                _prevGetAppStatusCall = DateTime.Now.Ticks; // reset the application status timer
            }
        }
        /// <summary>
        /// True while any of the four queues has entries: files being transferred, wtoc files to
        /// delete, accounts to add or accounts to remove.
        /// </summary>
        private bool BusyWithSequencedTasks
        {
            get { return _filesBeingTransferred.Count > 0 || _wtocFilesToDelete.Count > 0 || _accountsToAdd.Count > 0 || _accountsToRemove.Count > 0; }
        }

        /// <summary>
        /// Disk space is polled only when the control reports support for REQ_GetDiskSpace.
        /// </summary>
        private bool PeriodicallyCheckDiskSpace
        {
            get { return SupportedFunction(AMService.TRequest.REQ_GetDiskSpace); }
        }

        /// <summary>
        /// KeepAlive calls this with the long timeout after each ping.
        /// </summary>
        private void SetWatchDogTimeout(int newTimeout)
        {
            // Set the watchdog timeout to the new value. No other changes.
            _watchDogTimeout = newTimeout;
            // Make it appear as if we're NOT busy by setting the last not busy time to now.
            _lastNotBusyTime = DateTime.Now;
        }

        /// <summary>
        /// Uses the main window setting whenever the state identifier is supported or the setting
        /// is positive, and falls back to 5000 otherwise. For example, a setting of 0 gives 5000
        /// without support, but 0 with support.
        /// </summary>
        private int ApplicationListRefreshMilliseconds // Look for changes in the application list from other sources, e.g. SAM
        {
            get
            {
                return SupportsGetAppStateIdentifier || MainWindow.ApplistRefreshMilliseconds > 0 ?
                       MainWindow.ApplistRefreshMilliseconds : 5000;
            }
        }
        /// <summary>
        /// Pings at most once per 15000 ms, measured from _lastPingTime, which starts at MinValue
        /// so the first call always pings. Linux controls get a keep-alive ping and other controls
        /// a control info request. The watchdog is then widened to 60000 ms. Resetting the activity
        /// timer happens whether or not a ping was sent.
        /// </summary>
        public void KeepAlive(bool resetActivityTimer = false)
        {
            if (Elapsed(_lastPingTime.Ticks, MAX_COMMUNICATIONS_INTERVAL_MS))
            {                
                SecureShell.Utility.AddToApplicationLog($"Sent keep-alive ping to control \"{ControlName}\" at {DateTime.Now}{Environment.NewLine}");
                PerformScheduledRequest(IsLinuxControl ? AMService.TRequest.REQ_KeepAlivePing : AMService.TRequest.REQ_GetControlInfoString);

                _lastPingTime = DateTime.Now; // timestamp the action
                _lastNotBusyTime = DateTime.Now; // make it look like we're ready to respond just after we started the sequence off
                SetWatchDogTimeout(LONG_WATCHDOG_TIMEOUT_MS);
            }
            if (resetActivityTimer)
            {
                ResetLastSessionActiveTime(); // indicate our interface is being actively used by the user
            }
        }

        /// <summary>
        /// The flag is stored as a timestamp. Setting true again moves the time to now, and setting
        /// false clears it back to MinValue.
        /// </summary>
        private bool RefreshRequested
        {
            get { return _refreshRequestedTime != DateTime.MinValue; }
            set { _refreshRequestedTime = value ? DateTime.Now : DateTime.MinValue; }
        }
        #endregion // MEMBERS

        #region FILES

        #endregion

        private string _accountInfoString = "";
        private string _accountExpirationString = "";
        private bool _isFixedPasswordAccount = false;
        private string _accountBeingUpdated = "";
        private int _accountLevel = 0;
        private string _accountChangeErrors = "";
        /// <summary>
        /// Both disk byte counts stay UNAVAILABLE (-1) until real values are stored.
        /// </summary>
        private long _availableDiskBytes = UNAVAILABLE;
        private long _totalDiskBytes = UNAVAILABLE;
        /// <summary>
        /// Starts with a single empty entry rather than an empty array.
        /// </summary>
        private string[] _xtChassis = new string[] { "" };
        private Dictionary<int, int> _slotCounts = new Dictionary<int, int>();
        private Dictionary<int, string> _chassisModules = new Dictionary<int, string>();
        /// <summary>
        /// Keyed by a pair of integers; the value pairs an integer with a string.
        /// </summary>
        Dictionary<Tuple<int, int>, Tuple<int, string>> _moduleTypeDictionary = new Dictionary<Tuple<int, int>, Tuple<int, string>>();
        private Dictionary<Tuple<int, int>, int> _moduleUpdateDictionary = new Dictionary<Tuple<int, int>, int>();
        private Dictionary<string, AppStatusInfo> _inProgressApplicationInformation = new Dictionary<string, AppStatusInfo>();
        private Dictionary<string, AppStatusInfo> _currentApplicationInformation = new Dictionary<string, AppStatusInfo>();
        private int _browseFolderCount = 0;
        /// <summary>
        /// Queued account changes. Their counts feed BusyWithSequencedTasks.
        /// </summary>
        private List<AccountManager.AccountRow> _accountsToAdd = new List<AccountManager.AccountRow>();
        private List<string> _accountsToRemove = new List<string>();
        private readonly List<string> _removedAccounts = new List<string>();
        private readonly List<AccountManager.AccountRow> _addedAccounts = new List<AccountManager.AccountRow>();
        public const string NO_ACCOUNT = "<none>";
        public const string DEFAULT_FTP_ACCOUNTNAME = "ServiceUser";
        public const string DEFAULT_FTP_PASSWORD = "<FTP_PASSWORD>";
        private const int UNSET_POS = -1;
        private List<ADAPTER_MODE> _adapterModes = new List<ADAPTER_MODE>();
        private List<string> _ipAddresses = new List<string>();
        private List<string> _subnetMasks = new List<string>();
        private string _gatewayAddress = "";
        private bool _ntpEnabled = false;
        private bool _samEnabled = false;
        private int _ntpPollingSeconds = 300; // default polling interval = 5 minutes
        private string _ntpAddress = "";
        /// <summary>
        /// Readonly fields, assigned only in the constructor.
        /// </summary>
        private readonly int _natPort = 0;
        private readonly int _natFilePort = 0;
        private readonly int _chassisNumber = 0;
        private readonly RTN_CPU_POS _rtnCpuPosition = RTN_CPU_POS.Undefined;
        /// <summary>
        /// A public field starting at Unknown until a true or false value is stored.
        /// </summary>
        public BOOL_VALUE FirstAdapterIsDHCP = BOOL_VALUE.Unknown;
        /// <summary>
        /// Starts at 15000 ms. SetWatchDogTimeout can change it, and KeepAlive raises it to
        /// LONG_WATCHDOG_TIMEOUT_MS.
        /// </summary>
        private int _watchDogTimeout = MAX_COMMUNICATIONS_INTERVAL_MS;
        public const int MAX_COMMUNICATIONS_INTERVAL_MS = 15000;
        public const int DEFAULT_WATCHDOG_TIMEOUT_MS = MAX_COMMUNICATIONS_INTERVAL_MS;
        public const int LONG_WATCHDOG_TIMEOUT_MS = 60000;

        DateTime _lastNotBusyTime = DateTime.MinValue;
        DateTime _lastPingTime = DateTime.MinValue;
        const int CLEAR_REQUESTS_INTERVAL_MS = 2000;

        /// <summary>
        /// Lists 17 request types. Readonly fixes only the reference, so the list contents can
        /// still be changed.
        /// </summary>
        private readonly List<AMService.TRequest> _oneTimeBackgroundRequests = new List<AMService.TRequest>()
        {
            AMService.TRequest.UserREQ_GetGuiAppDir,
            AMService.TRequest.REQ_GetLicenseDir,
            AMService.TRequest.REQ_GetLogFilesDirectory,
            AMService.TRequest.REQ_GetApplicationLogFilesDir,
            AMService.TRequest.REQ_GetApplicationRAMLogFilesDir,
            AMService.TRequest.REQ_GetOSSystemDirectory,
            AMService.TRequest.REQ_GetServicePackDirectory,
            AMService.TRequest.REQ_GetAefFilePath,
            AMService.TRequest.REQ_GetOwnerCertDirectory,
            AMService.TRequest.REQ_GetOwnerPublicKeyDirectory,
            AMService.TRequest.REQ_GetOwnerPrivateKeyDirectory,
            AMService.TRequest.REQ_GetBrowseFolderCount,
            AMService.TRequest.REQ_ReceiveAutoDiscoverySetting,
            AMService.TRequest.REQ_SamEnabled,
            AMService.TRequest.REQ_GetPasswordStrength,
            AMService.TRequest.UserREQ_AreModulesUpToDate,
            AMService.TRequest.REQ_IsConnected,
        };
        AMService.BeaconCommand _beaconStatus = AMService.BeaconCommand.ASK_AM_BEACON_STATUS;
        RequestSequence _requestSequence;
        /// <summary>
        /// A plain object rather than a Mutex, usable with a lock statement.
        /// </summary>
        private readonly object _requestSequenceMutex = new object();
        private string _networkChangeErrors = "";
        List<RTNDefinition> _rtnDefinitions = new List<RTNDefinition>();
        private DIALOG_MODE _configurationDialogMode = DIALOG_MODE.Default;
        private string _configurationFilePath = ""; // used to break a function into multiple asynchronous parts 
        private Avalonia.Controls.Window _configurationDialogParent = null; // used to break a function into multiple asynchronous parts 

        /// <summary>
        /// Public flags with no logic in this class part; callers set them directly.
        /// </summary>
        public bool ExploreFilesAfterLoginRequested = false;
        public bool SendFilesAfterLoginRequested = false;
        public bool AdministerAccountsAfterLoginRequested = false;
        public bool CertificateOperationAfterLoginRequested = false;

        #region FUNCTIONALITY 

        #endregion // Functionality
        /// <summary>
        /// Lists 20 request types. REQ_ReceiveAppManagerVersion also appears in
        /// RequestsForIsFunctionSupportedQueries.
        /// </summary>
        readonly AMService.TRequest[] RequestsForAreFunctionsSupportedQuery = new AMService.TRequest[]
        {
            AMService.TRequest.REQ_GetDiskSpace,
            AMService.TRequest.REQ_ReceiveAppManagerVersion,
            AMService.TRequest.REQ_IsAppStopPermissiveSet,
            AMService.TRequest.REQ_GetIOModules,
            AMService.TRequest.REQ_GetRTNNetworkConnectionInfo,
            AMService.TRequest.REQ_SamEnabled,
            AMService.TRequest.REQ_ReceiveAutoDiscoverySetting,
            AMService.TRequest.REQ_IsInterfaceEnabled,
            AMService.TRequest.REQ_DisableInterface,
            AMService.TRequest.REQ_SetInterfaceParameters,
            AMService.TRequest.REQ_SetInterfaceGateway,
            AMService.TRequest.REQ_GetAefFilePath,
            AMService.TRequest.REQ_ClearAutoStart,
            AMService.TRequest.REQ_GetBrowseFolderCount,
            AMService.TRequest.UserREQ_GetFirstGuiApplication,
            AMService.TRequest.UserREQ_GetAppStateIdentifier,
            AMService.TRequest.UserREQ_GetChassis,
            AMService.TRequest.UserREQ_GetModules,
            AMService.TRequest.REQ_GetPasswordStrength,
            AMService.TRequest.REQ_SetFileAttributeNormal
        };

        readonly AMService.TRequest[] RequestsForIsFunctionSupportedQueries = new AMService.TRequest[]
        {
            AMService.TRequest.REQ_ReceiveAppManagerVersion
        };

        /// <summary>
        /// Maps each request type to whether the control supports it.
        /// </summary>
        Dictionary<AMService.TRequest, bool> _supportedFunctions = new Dictionary<AMService.TRequest, bool>();
        /// <summary>
        /// Used as the starting value of _dividerLength.
        /// </summary>
        public const int DEFAULT_HEADER_DIVIDER_LENGTH = 64;
        private string _activeApplication;

        /// <summary>
        /// Each password policy value starts at -1, meaning no value has been set.
        /// </summary>
        int _setMinPasswordLength = -1;
        int _setMinDigits = -1;
        int _setMinLowerCase = -1;
        int _setMinUpperCase = -1;
        int _setMinSymbols = -1;
        int _setLockTime = -1;
        int _setFailInterval = -1;
        int _setFailCount = -1;
        #region DATA
        public const string APPLICATION_BACKUP = "Application Backup";
        public const string OWNER_CERT_FILES = "Owner Certificates";
        public const string CERTIFICATES = "Certificate files";
        public const string PUBLIC_KEYS = "Public keys";
        public const string PRIVATE_KEYS = "Private keys";
        public const string SYSTEM_LOG_FILES = "System Log files";
        public const string CONFIGURATION_FILES = "Configuration files";
        public const string INFORMATION_FILES = "Information files";
        string _retrievedAccountValues = "";
        /// <summary>
        /// Starts at UNSET_POS (-1) until a file start position is known.
        /// </summary>
        int _fileStartPos = UNSET_POS;
        int _filePercent = 0;
        string _progressFilename = "";

        #endregion // DATA

        #region IO

        #endregion // IO
        /// <summary>
        /// Starts false when the object is created.
        /// </summary>
        bool _isDisposed;
    }
}
