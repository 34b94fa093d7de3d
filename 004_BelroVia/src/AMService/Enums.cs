namespace AMService
{
    /// <summary>
    /// Numeric codes for an application's state, each set explicitly from 0 to 20 with no gaps, so
    /// each name and its number must stay paired as written. A number outside that range still
    /// casts to a legal ApplicationState, but it matches none of these names.
    /// </summary>
    public enum ApplicationState
    {
        UNAVAILABLE = 0,
        AVAILABLE = 1,
        NONE = 2,
        STATUS = 3,
        RESET_REQUEST = 4,
        RUNTIME_ERROR = 5,
        SYSTEM_ERROR = 6,
        NO_STATE = 7,
        INITIALIZING = 8,
        RUNNING = 9,
        STOPPED = 10,
        SET_REDUNDANTCONTROLNAME = 11,
        CLEAR_REDUNDANTCONTROLNAME = 12,
        RTN_START = 13,
        RTN_STOP = 14,
        RTN_TMR_START = 15,
        RTN_TMR_STOP = 16,
        STOPPING = 17,
        INACTIVE = 18,
        DECRYPTING = 19,
        /// <summary>
        /// COUNT is 20, one past DECRYPTING at 19, so it equals the number of members above it. A
        /// member added before it must take the next number, and COUNT must move up with it.
        /// </summary>
        COUNT = 20,
    }
}

namespace ZalvaniaManager
{
    /// <summary>
    /// No member sets a value, so they are numbered in order from UnUsed = 0 through
    /// GetSystemLogFiles = 9. Inserting or reordering a member renumbers every member after it, and
    /// UnUsed is the value a default SequenceId holds.
    /// </summary>
    public enum SequenceId
    {
        UnUsed,
        Start,
        GetNetworkConfiguration,
        GetXtModules,
        GetVxModules,
        VxFileTransferred,
        RetrieveRTNInfo,
        GetCertFolders,
        GetAccountConfiguration,
        GetSystemLogFiles,
    }
}

namespace AMService
{
    /// <summary>
    /// Result codes given in hex. Only REQ_SUCCESS is zero; the failure codes sit at 0x4F, 0x6F and
    /// the run 0x7A to 0x7F. A success test is therefore a comparison with zero, and any other
    /// number, named here or not, is not success.
    /// </summary>
    public enum RequestResult
    {
        REQ_SUCCESS = 0x00,
        REQ_TIMEOUT = 0x4F,
        REQ_UNLOAD_FAILED = 0x6F,
        ACCESS_DENIED = 0x7A,
        INPUT_OVERFLOW = 0x7B,
        OUTPUT_OVERFLOW = 0x7C,
        INPUT_UNDERFLOW = 0x7D,
        CMD_NOT_SUPPORTED = 0x7E,
        CMD_FAILED = 0x7F
    };

    /// <summary>
    /// Request codes with explicit numbers. Several names below share a value, and for such a value
    /// Enum.ToString or Enum.GetName may return either name, so code that maps requests by name
    /// should not rely on which one comes back.
    /// </summary>
    public enum TRequest
    {
        /// <summary>
        /// REQ_None is zero, which is also the value a TRequest field holds before anything is
        /// assigned to it.
        /// </summary>
        REQ_None = 0,
        /* REQ_ values should be used to determine AppManager requests! */

        REQ_Connect = 1,
        REQ_IsConnected = 2,

        REQ_GetAppDir = 3,
        REQ_StartApp = 4,
        REQ_StopApp = 5,
        REQ_ResetApp = 6,
        REQ_GetFirstApplication = 7,
        REQ_GetNextApplication = 8,
        REQ_GetAppStatus = 9,
        REQ_GetControlInfo = 10,
        REQ_RebootControl = 11,
        REQ_ExecuteServicePack = 12,
        REQ_GetServicePackDirectory = 13,
        REQ_GetServicePackInfo = 14,
        REQ_GetServicePackMessages = 15,
        REQ_GetServicePackState = 16,
        REQ_IsServicePackSupport = 17,
        REQ_Terminate = 18,
        REQ_GetAdapterCount = 19,
        REQ_GetIP = 20,
        REQ_SetIP = 21,
        REQ_GetSubnetMask = 22,
        REQ_SetSubnetMask = 23,
        REQ_GetDefaultGateway = 24,
        REQ_SetDefaultGateway = 25,
        REQ_GetDHCP = 26,
        REQ_SetDHCP = 27,
        REQ_GetDiskSpace = 28,
        REQ_GetLicenseDir = 29,
        REQ_GetSNTPState = 30,
        REQ_GetSNTP_UpdateRate_Address = 31,
        REQ_SetSNTP_UpdateRate_Address = 32,
        REQ_SetRootWritable = 33,
        REQ_SetRootReadOnly = 34,
        REQ_GetConnectionResponse = 35,
        REQ_SetFileAttributeNormal = 36,
        REQ_SetFileTime = 37,
        REQ_GetInterfaceGateway = 38,
        REQ_SetInterfaceGateway = 39,
        REQ_ClearAutoStart = 40,
        REQ_IsFunctionSupported = 41,
        REQ_GetIOModules = 42,
        REQ_GetIOModuleInfo = 43,
        REQ_GetIOModuleFullDetails = 44,
        REQ_UpdateIOModule = 45,
        REQ_GetIOModuleStatus = 46,
        REQ_GetUpdateIOModuleStatus = 47,
        REQ_GetIOModuleID = 48,
        REQ_GetIOModuleName = 49,
        REQ_GetRTNNetworkConnectionInfo = 50,
        REQ_GetRTNSSHPortBase = 51,
        REQ_EnableNAT = 52,
        REQ_DisableNAT = 53,
        REQ_Login = 54,
        REQ_Logout = 55,
        REQ_AddAccount = 56,
        REQ_ChangePassword = 57,
        REQ_RemoveAccount = 58,
        REQ_GetAccountLevel = 59,
        REQ_GetAccounts = 60,
        REQ_GetAccountInfo = 61,
        REQ_ClearAppDirectory = 62,
        REQ_GetLogFilesDirectory = 63,
        REQ_GetEnetAddress = 64,
        REQ_EnableAccountManagement = 65,
        REQ_IsAccountManagementEnabled = 66,
        REQ_GetCyberSiteCode = 67,
        REQ_GetRTNFTPPortBase = 68,
        REQ_SamEnabled = 69,
        REQ_GetAefFilePath = 70,
        REQ_GetApplicationLogFilesDir = 71,
        REQ_GetApplicationRAMLogFilesDir = 72,
        REQ_GetOSSystemDirectory = 73,
        REQ_74 = 74,
        REQ_ReceiveAppManagerVersion = 75,
        REQ_ReceiveAutoDiscoverySetting = 76,

        /// <summary>
        /// The numbering jumps from 76 to 85, so numbers 77 to 84 have no name here and cast to an
        /// unnamed TRequest.
        /// </summary>
        REQ_IsAppStopPermissiveSet = 85,
        REQ_DisableInterface = 86,
        REQ_EnableInterface = 87,
        REQ_IsInterfaceEnabled = 88,
        REQ_AreFunctionsSupported = 89,
        REQ_SetInterfaceParameters = 90,
        REQ_GetOwnerCertDirectory = 91,
        REQ_GetOwnerPublicKeyDirectory = 92,
        REQ_GetOwnerPrivateKeyDirectory = 93,
        REQ_UnlockAccount = 94,
        REQ_SetAccountLockoutSettings = 95,
        REQ_SetPasswordStrength = 96,
        REQ_GetAccountLockoutSettings = 97,
        REQ_GetPasswordStrength = 98,

        /// <summary>
        /// Names the callers use for requests listed above under their wire names: the session
        /// keep-alive (a Linux control is asked whether it is connected, another control for its
        /// control information) and a module's description (info) or full details.
        /// </summary>
        REQ_KeepAlivePing = REQ_IsConnected,
        REQ_GetControlInfoString = REQ_GetControlInfo,
        REQ_GetVMEModuleDescription = REQ_GetIOModuleInfo,
        REQ_GetVMEModuleDescriptionFull = REQ_GetIOModuleFullDetails,

        /* --------------------------------------------------------------------
           Allocate specific range of codes that can be user defined.
           ------------------------------------------------------------------ */
        UserREQ_GetGuiAppDir = 1000,
        UserREQ_GetFirstGuiApplication = 1001,
        UserREQ_GetNextGuiApplication = 1002,
        UserREQ_GetGuiAppStatus = 1003,
        UserREQ_StartGuiApp = 1004,
        UserREQ_StopGuiApp = 1005,
        UserREQ_ClearGuiAutoStart = 1006,

        /// <summary>
        /// A second user-defined block starts at 1100, after the first block's 1000 to 1006,
        /// leaving 1007 to 1099 unnamed.
        /// </summary>
        UserREQ_GetChildFirstApplication = 1100,
        UserREQ_GetChildNextApplication = 1101,
        UserREQ_GetAppStateIdentifier = 1102,
        UserREQ_InstallSystemUpdate = 1103,
        UserREQ_GetSystemUpdateStatus = 1104,
        UserREQ_GetChildAppStatus = 1105,
        UserREQ_NewApplicationSetup = 1106,
        UserREQ_DeleteApplication = 1107,
        UserREQ_UserListenerThreadCreateResponse = 1108,

        UserREQ_1109 = 1109,
        UserREQ_GetChassis = 1110,
        UserREQ_GetModules = 1111,
        UserREQ_AreModulesUpToDate = 1112,
        UserREQ_GetModuleInfo = 1113,
        UserREQ_GetModuleFullDetails = 1114,
        UserREQ_GetModuleStatus = 1115,
        UserREQ_UpdateModule = 1116,
        UserREQ_GetUpdateModuleStatus = 1117,
        UserREQ_GetModuleID = 1118,
        UserREQ_GetModuleName = 1119,
        UserREQ_LoadMasterPROGFile = 1120,
        /// <summary>
        /// UserREQ_GetModuleDescription is 1113 and UserREQ_GetModuleDescriptionFull is 1114, the
        /// same numbers as UserREQ_GetModuleInfo and UserREQ_GetModuleFullDetails, in the same way
        /// as the aliases in the REQ_ block.
        /// </summary>
        UserREQ_GetModuleDescription = UserREQ_GetModuleInfo,
        UserREQ_GetModuleDescriptionFull = UserREQ_GetModuleFullDetails,

        /* --------------------------------------------------------------------
           Allocate specific range of codes for Sam private requests.
           ------------------------------------------------------------------ */
        REQ_GetBrowseFolderCount = 6000,
        /// <summary>
        /// This block runs without gaps from REQ_GetBrowseFolderCount at 6000 to REQ_NotUsed at
        /// 6004.
        /// </summary>
        REQ_GetBrowseFolderInfo = 6001,
        REQ_GetPrivateSshKeyParameters = 6002,
        REQ_SetPrivateSshKey = 6003,
        REQ_NotUsed = 6004
    };

    /// <summary>
    /// SERVICE_VER and XT_ALL_INFO both have the value 0, so a stored value cannot tell them apart.
    /// A switch over ControlInfoType can have a case for only one of them, and that case then
    /// covers both.
    /// </summary>
    internal enum ControlInfoType
    {
        SERVICE_VER = 0,
        XT_ALL_INFO = 0,
        FOOTPRINT_PN = 1,
        FOOTPRINT_REV = 2,
        FOOTPRINT_DESC = 3,
        HEALTH_MONITOR_INFO = 4
    }

    /// <summary>
    /// Values are implicit, 0 to 4 in order, so STATUS_None is the default. Being internal, it is
    /// visible only within this assembly.
    /// </summary>
    internal enum IOModuleStatus
    {
        STATUS_None,
        STATUS_InProcess,
        STATUS_Programming,
        STATUS_Complete,
        STATUS_Error
    }
    /// <summary>
    /// TOGGLE is 0, so an unassigned BeaconCommand holds TOGGLE rather than a neutral value, and
    /// reordering these explicit numbers would change what a default means.
    /// </summary>
    public enum BeaconCommand
    {
        TOGGLE = 0,
        START_AM_BEACON = 1,
        STOP_AM_BEACON = 2,
        ASK_AM_BEACON_STATUS = 3
    }

    /// <summary>
    /// Phase field of a module update status reply ([46] GetUpdateIOModuleStatus): the state
    /// number that ModuleExplorer.UpdatePhases names for display.
    /// </summary>
    public enum UpdatePhase
    {
        /// <summary>
        /// Unknown is 0, so a default UpdatePhase reads as Unknown. A number outside 0 to 4 casts
        /// to an unnamed value.
        /// </summary>
        Unknown = 0,
        Reset = 1,
        TransferingFiles = 2,
        Completed = 3,
        Failed = 4
    }
}
