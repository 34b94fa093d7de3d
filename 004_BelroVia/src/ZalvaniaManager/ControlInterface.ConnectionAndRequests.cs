using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using AMService;
using BelroVia.Views;
using SecureShell;
using ZalvaniaManager.Models;

namespace ZalvaniaManager
{
    /// <summary>
    /// The connection set-up, the request driver (direct and scheduled requests, the background
    /// timer with its session start, request sequences, periodic checks, keep-alive and watchdog)
    /// and the operations the windows ask of a connected control.
    /// </summary>
    public partial class ControlInterface
    {
        #region IDENTITY
        public string ControlName => _controlName;
        public string IPAddress => _ipAddress;
        public string AccountName => _account;
        public string Password => _password;
        public int AccountLevel => _accountLevel;
        public string AccountExpirationString => _accountExpirationString;
        public bool IsFixedPasswordAccount => _isFixedPasswordAccount;
        public string StatusString => _statusString;
        public CS_CONNECT_TYPE ConnectType => _connectType;
        public string Protocol => _protocol;
        public string Group => _groupName;
        public string GroupPosition => _groupPosition;
        public RTN_CPU_POS RTNCpuPosition => _rtnCpuPosition;
        public int ChassisNumber => _chassisNumber;
        public CPU.Type ControlType => _cpuType;
        public bool IsBackup => _cpuType == CPU.Type.Backup;
        public bool IsSyscon => _cpuType == CPU.Type.SystemController;
        public bool IsGateway => _cpuType == CPU.Type.Gateway;
        public bool BeaconEnabled => _beaconStatus == BeaconCommand.START_AM_BEACON;
        public string NetworkChangeErrors => _networkChangeErrors;
        /// <summary>
        /// Name, address and, for an RTN CPU, its chassis and position.
        /// </summary>
        public string FullControlIdentifier => IsLocalControlInterface
            ? $"{ControlName} ({IPAddress})"
            : $"{ControlName} ({IPAddress}, chassis {ChassisNumber}{RTNCpuPosition})";
        public bool Connected => _commKey != 0 && EthernetType.Communicating(_commKey);

        /// <summary>
        /// Local folder for this control's logs and information files; created when asked for.
        /// </summary>
        public string SystemLogsFolderForControl
        {
            get
            {
                var folder = Utility.CombinePath(Utility.AppManagerProgramDataFolder, string.IsNullOrEmpty(ControlName) ? IPAddress : ControlName, "System Logs");
                EnsureFolderExists(folder);
                return folder;
            }
        }

        /// <summary>
        /// Local folder that receives this control's backup and troubleshooting archives.
        /// </summary>
        public string RootApplicationsArchiveFolder
        {
            get
            {
                var folder = Utility.CombinePath(Utility.AppManagerProgramDataFolder, string.IsNullOrEmpty(ControlName) ? IPAddress : ControlName, "Archives");
                EnsureFolderExists(folder);
                return folder;
            }
        }

        private static void EnsureFolderExists(string folder)
        {
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
        }
        #endregion

        #region CONNECTION
        const int FILE_TRANSFER_RETRIES = 2;
        /// <summary>
        /// Steps sent once, in this order, after the connection response and the login, before
        /// the session counts as initialized.
        /// </summary>
        int _startupStep = 0;
        int _oneTimeRequestIndex = 0;
        bool _startupGuiProbeSent = false;
        bool _startupGuiProbeAnswered = false;
        int _backgroundUpdateActive = 0;
        int _idleWorkPosted = 0;
        bool _backgroundTasksSuspended = false;
        string _aefFilePath = "";
        DateTime _lastRequestTime = DateTime.Now;

        /// <summary>
        /// Opens the AMService channel (SSH direct-tcpip to port 667, or plain TCP for TCP_FTP),
        /// creates the request queue and starts the session: connection response, function
        /// support, login. The background timer then finishes the start and keeps the session.
        /// </summary>
        public bool Connect(ref string message)
        {
            _closing = false;
            _commKey = EthernetType.Connect(_ipAddress, _natPort, _requestedAccount, _requestedPassword, ref message, _connectType, _parentWindow);
            if (_commKey == 0)
            {
                if (string.IsNullOrEmpty(message)) message = $"Unable to connect to \"{_ipAddress}\"";
                return false;
            }

            _requestor = new AMProtocol(_commKey);
            _statusString = $"Connected to {_ipAddress}";
            _lastNotBusyTime = DateTime.Now;
            _lastPingTime = DateTime.Now;
            _startupStep = 0;
            _oneTimeRequestIndex = 0;
            _sessionInitialized = false;
            _sessionFullyEstablished = false;
            _sessionFullyEstablishedReported = false;

            GetConnectionResponse();
            GetAreFunctionsSupported();
            AMServiceLogin();

            _backgroundUpdateTimer.Start();
            return true;
        }

        /// <summary>
        /// Stops the timers, the request queue, the file transfer session and the channel.
        /// Interactive: the user asked for it, so it is reported.
        /// </summary>
        public void Disconnect(bool interactive)
        {
            if (_closing) return;
            _closing = true;
            _backgroundUpdateTimer.Stop();
            _inactivityTimer.Stop();
            _requestor?.Reset();
            _requestor?.Dispose();
            _requestor = null;
            _requestSequence = null;
            ClearChainedRequests();
            if (_fileTransferKey != 0)
            {
                ChilkatFileTransfer.Disconnect(_fileTransferKey);
                _fileTransferKey = 0;
            }
            if (_commKey != 0)
            {
                EthernetType.Disconnect(_commKey);
                _commKey = 0;
            }
            _sessionInitialized = _sessionFullyEstablished = false;
            _controlInfoWindow.EnableClose();
            var message = $"Disconnected from \"{(string.IsNullOrEmpty(ControlName) ? IPAddress : ControlName)}\"{Environment.NewLine}";
            if (interactive)
                MainWindow.AddTabWindowMessage(message, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);
            else
                Utility.AddToApplicationLog(message);
        }

        /// <summary>
        /// Queues a request for this control; the reply (or the timeout) is handed to action on the
        /// UI thread. Without a channel the action gets REQ_TIMEOUT at once.
        /// </summary>
        public void PerformDirectRequest(TRequest request, byte[] data, RequestAction action, int index1 = 0, int index2 = 0)
        {
            if (_requestor == null || _closing)
            {
                MainWindow.DoInvoke(() => action(request, RequestResult.REQ_TIMEOUT, new List<string> { "" }, index1, index2));
                return;
            }
            _lastRequestTime = DateTime.Now;
            _requestor.SendRequest(request, data, action, index1, index2);
        }

        /// <summary>
        /// Requests the background timer sends on its own (keep-alive, periodic checks).
        /// </summary>
        public void PerformScheduledRequest(TRequest request)
        {
            switch (request)
            {
                case TRequest.REQ_IsConnected:
                    PerformDirectRequest(request, AMProtocol.PrepareRequest(request), ParseSimpleResponse);
                    break;
                case TRequest.REQ_GetControlInfo:
                    PerformDirectRequest(request, AMProtocol.PrepareRequest(request, (int)ControlInfoType.SERVICE_VER), ParseKeepAliveResponse);
                    break;
                case TRequest.REQ_GetAppDir:
                    GetSystemFolder(request);
                    break;
                case TRequest.REQ_GetDiskSpace:
                    UpdateDiskSpaceValues();
                    break;
                case TRequest.REQ_GetAccountLevel:
                    CheckAccountLevel();
                    break;
                case TRequest.UserREQ_GetAppStateIdentifier:
                    PerformDirectRequest(request, AMProtocol.PrepareRequest(request), ParseAppStateIdentifier);
                    break;
                case TRequest.REQ_GetFirstApplication:
                case TRequest.UserREQ_GetFirstGuiApplication:
                    GetApplications();
                    break;
                default:
                    PerformDirectRequest(request, AMProtocol.PrepareRequest(request), ParseSimpleResponse);
                    break;
            }
        }

        private void ParseKeepAliveResponse(TRequest request, RequestResult result, List<string> returnValues, int _1, int _2)
        {
            if (result != RequestResult.REQ_SUCCESS)
            {
                MainWindow.AddTabWindowMessage($"KeepAlive request for \"{ControlName}\" failed: {result}{Environment.NewLine}",
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.All, MainWindow.TextColorType.Error);
            }
        }

        /// <summary>
        /// The identifier changes whenever the control's application list or states change; a
        /// change starts an application list update.
        /// </summary>
        private void ParseAppStateIdentifier(TRequest request, RequestResult result, List<string> returnValues, int _1, int _2)
        {
            RegisterSupport(request, result);
            if (result == RequestResult.REQ_SUCCESS && uint.TryParse(returnValues.FirstOrDefault(), out uint identifier))
            {
                if (identifier != _prevAppStateIdentifier)
                {
                    _prevAppStateIdentifier = identifier;
                    _forceApplicationCheck = true;
                }
            }
        }

        /// <summary>
        /// Drops every queued request and every chained or sequenced request in progress.
        /// </summary>
        public void ClearPendingRequests()
        {
            _requestor?.Reset();
            ClearChainedRequests();
            lock (_requestSequenceMutex)
            {
                _requestSequence = null;
            }
            _firstApplicationRequest = null;
            _cancelGetApplications = false;
            _lastNotBusyTime = DateTime.Now;
        }

        public void SuspendBackgroundTasks(bool suspend)
        {
            _backgroundTasksSuspended = suspend;
            if (!suspend) _lastNotBusyTime = DateTime.Now;
        }

        /// <summary>
        /// Restarts the periodic checks from now; with force the next tick checks at once.
        /// </summary>
        public void ResetCollectionTimers(bool force)
        {
            long ticks = force ? 0 : DateTime.Now.Ticks;
            _prevGetAppStateIdCall = _prevGetAppStatusCall = _prevGetApplicationsCall = ticks;
            _prevGetDiskSpaceCall = _prevGetAccountLevelCall = ticks;
            if (force) _forceApplicationCheck = true;
        }

        public void ResetLastSessionActiveTime()
        {
            _lastActivityTime = DateTime.Now;
            if (IsLocalControlInterface)
            {
                MainWindow.Instance?.ResetLastSessionActiveTime();
            }
        }

        /// <summary>
        /// Wait cursor on the parent window and the task status line of the main window.
        /// </summary>
        public void SetWaitCursor(bool wait, string message = "")
        {
            MainWindow.DoInvoke(() =>
            {
                if (_parentWindow != null)
                {
                    _parentWindow.Cursor = wait ? new Cursor(StandardCursorType.Wait) : Cursor.Default;
                }
                if (MainWindow.Instance?.TaskStatus is TextBox taskStatus) taskStatus.Text = wait ? message : "";
            });
        }

        /// <summary>
        /// Runs on the 50 ms background timer (a thread-pool thread): the watchdog, and, when no
        /// request is in flight, the idle work, which is posted to the UI thread so that it runs
        /// after the reply handlers already queued there.
        /// </summary>
        private void DoBackgroundUpdates()
        {
            if (Interlocked.Exchange(ref _backgroundUpdateActive, 1) == 1) return;
            try
            {
                if (_closing || _requestor == null || _isDisposed) return;

                if (RequestorBusy)
                {
                    if ((DateTime.Now - _lastNotBusyTime).TotalMilliseconds > _watchDogTimeout)
                    {
                        string message = $"Requests to \"{ControlName}\" are not being answered after {_watchDogTimeout / 1000} seconds: clearing pending requests.{Environment.NewLine}";
                        MainWindow.AddTabWindowMessage(message, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Attention);
                        ClearPendingRequests();
                        SetWaitCursor(false);
                        SetWatchDogTimeout(DEFAULT_WATCHDOG_TIMEOUT_MS);
                        if (!EthernetType.Communicating(_commKey) && !_lostConnectionMessageShown)
                        {
                            _lostConnectionMessageShown = true;
                            MainWindow.AddTabWindowMessage($"The connection to \"{ControlName}\" appears to be lost.{Environment.NewLine}",
                                MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
                        }
                    }
                    return;
                }
                if (Interlocked.Exchange(ref _idleWorkPosted, 1) == 0)
                {
                    MainWindow.DoInvoke(PerformIdleWork);
                }
            }
            catch (Exception e)
            {
                Utility.AddToApplicationLog($"Background update for \"{ControlName}\" failed: {e.Message}{Environment.NewLine}");
            }
            finally
            {
                Interlocked.Exchange(ref _backgroundUpdateActive, 0);
            }
        }

        /// <summary>
        /// Nothing is sent while a request is in flight or a chain is moving on; otherwise, in
        /// this order: the rest of the session start, a pending request sequence, the first
        /// application list, the periodic checks and the keep-alive.
        /// </summary>
        private void PerformIdleWork()
        {
            try
            {
                if (_closing || _requestor == null || _isDisposed || RequestorBusy) return;
                _lastNotBusyTime = DateTime.Now;
                if (_watchDogTimeout != DEFAULT_WATCHDOG_TIMEOUT_MS && !BusyWithChainedRequest && _requestSequence == null)
                {
                    _watchDogTimeout = DEFAULT_WATCHDOG_TIMEOUT_MS;
                }
                if ((BusyWithChainedRequest || PerformingPeriodicGetApplications) && (DateTime.Now - _lastRequestTime).TotalMilliseconds > _watchDogTimeout)
                {
                    // A chain whose next request never went out (its handler failed) no longer
                    // holds the session.
                    Utility.AddToApplicationLog($"Abandoning stalled request chain on \"{ControlName}\"{Environment.NewLine}");
                    ClearChainedRequests();
                    _firstApplicationRequest = null;
                }
                if (BusyWithChainedRequest || PerformingPeriodicGetApplications || _backgroundTasksSuspended) return;

                if (!_sessionInitialized)
                {
                    PerformNextStartupStep();
                    return;
                }

                lock (_requestSequenceMutex)
                {
                    if (_requestSequence != null)
                    {
                        PerformNextSequenceRequest();
                        return;
                    }
                }

                if (!_sessionFullyEstablished)
                {
                    if (_lastApplicationRefreshTime != DateTime.MinValue || !IsLocalControlInterface ||
                        UnsupportedFunction(GuiView ? TRequest.UserREQ_GetFirstGuiApplication : TRequest.REQ_GetFirstApplication))
                    {
                        _sessionFullyEstablished = true;
                        _sessionFullyEstablishedTime = DateTime.Now;
                    }
                    else
                    {
                        GetApplications();
                        return;
                    }
                }

                if (BusyWithSequencedTasks)
                {
                    return;
                }

                PerformPeriodicChecks();
            }
            catch (Exception e)
            {
                Utility.AddToApplicationLog($"Background update for \"{ControlName}\" failed: {e.Message}{Environment.NewLine}");
            }
            finally
            {
                Interlocked.Exchange(ref _idleWorkPosted, 0);
            }
        }

        /// <summary>
        /// The start waits for the login (or its absence) and then asks, one request per idle
        /// tick, for the application folder, the one-time background values and whether GUI
        /// applications exist.
        /// </summary>
        private void PerformNextStartupStep()
        {
            if (_necessaryStartupResponseFailed)
            {
                _backgroundUpdateTimer.Stop();
                if (!MainWindow.DoDisconnect(this, true, false)) Disconnect(true);
                if (IsLocalControlInterface) MainWindow.FinishedInitializingControlInterface(this, false);
                return;
            }
            if (string.IsNullOrEmpty(_account) || string.IsNullOrEmpty(_connectionResponse) && !UnsupportedFunction(TRequest.REQ_GetConnectionResponse))
            {
                return; // login or connection response not answered yet
            }

            if (_startupStep == 0)
            {
                _startupStep++;
                GetSystemFolder(TRequest.REQ_GetAppDir);
                return;
            }
            while (_oneTimeRequestIndex < _oneTimeBackgroundRequests.Count)
            {
                TRequest request = _oneTimeBackgroundRequests[_oneTimeRequestIndex++];
                if (UnsupportedFunction(request)) continue;
                if (PerformOneTimeRequest(request)) return;
            }
            if (!_startupGuiProbeSent && IsLocalControlInterface && !UnsupportedFunction(TRequest.UserREQ_GetFirstGuiApplication))
            {
                _startupGuiProbeSent = true;
                PerformDirectRequest(TRequest.UserREQ_GetFirstGuiApplication, AMProtocol.PrepareRequest(TRequest.UserREQ_GetFirstGuiApplication),
                    (r, res, v, i1, i2) => { ParseGetApplication(r, res, v, i1, i2); _startupGuiProbeAnswered = true; });
                return;
            }
            // The requestor is free before the probe's reply handler has run on the UI thread.
            if (_startupGuiProbeSent && !_startupGuiProbeAnswered) return;

            _sessionInitialized = true;
            ResetCollectionTimers(false);
            _statusString = $"Successfully connected to \"{_controlName}\" (address = {_ipAddress}, group = \"{_groupName}\")";
            if (IsLocalControlInterface)
            {
                MainWindow.FinishedInitializingControlInterface(this, true);
            }
            else
            {
                MainWindow.ReportRtnEstablished(this);
            }
        }

        /// <summary>
        /// Returns true when a request went out.
        /// </summary>
        private bool PerformOneTimeRequest(TRequest request)
        {
            switch (request)
            {
                case TRequest.UserREQ_GetGuiAppDir:
                case TRequest.REQ_GetLicenseDir:
                case TRequest.REQ_GetLogFilesDirectory:
                case TRequest.REQ_GetApplicationLogFilesDir:
                case TRequest.REQ_GetApplicationRAMLogFilesDir:
                case TRequest.REQ_GetOSSystemDirectory:
                case TRequest.REQ_GetServicePackDirectory:
                    GetSystemFolder(request);
                    return true;
                case TRequest.REQ_GetOwnerCertDirectory:
                case TRequest.REQ_GetOwnerPublicKeyDirectory:
                case TRequest.REQ_GetOwnerPrivateKeyDirectory:
                    if (!IsLinuxControl) return false;
                    _requestContext = "";
                    PerformDirectRequest(request, AMProtocol.PrepareRequest(request), ParseSimpleResponse);
                    return true;
                case TRequest.REQ_GetAefFilePath:
                    if (IsLinuxControl) return false;
                    PerformDirectRequest(request, AMProtocol.PrepareRequest(request), ParseAefFilePath);
                    return true;
                case TRequest.REQ_GetBrowseFolderCount:
                    PerformDirectRequest(request, AMProtocol.PrepareRequest(request), ParseBrowseFolderCount);
                    return true;
                case TRequest.REQ_ReceiveAutoDiscoverySetting:
                    SendBeaconCommand(BeaconCommand.ASK_AM_BEACON_STATUS);
                    return true;
                case TRequest.REQ_SamEnabled:
                    GetBooleanResponse(request);
                    return true;
                case TRequest.REQ_GetPasswordStrength:
                    if (!IsLinuxControl) return false;
                    GetPasswordStrength();
                    return true;
                case TRequest.UserREQ_AreModulesUpToDate:
                    if (!IsLinuxControl || !IsSyscon || !IsLocalControlInterface) return false;
                    StartChainedRequest(request);
                    GetAreXtModulesUpToDate(0);
                    return true;
                default:
                    PerformScheduledRequest(request);
                    return true;
            }
        }

        private void ParseAefFilePath(TRequest request, RequestResult result, List<string> returnValues, int _1, int _2)
        {
            RegisterSupport(request, result);
            if (result == RequestResult.REQ_SUCCESS)
            {
                _aefFilePath = returnValues.FirstOrDefault() ?? "";
            }
        }

        private void ParseBrowseFolderCount(TRequest request, RequestResult result, List<string> returnValues, int _1, int _2)
        {
            RegisterSupport(request, result);
            if (result == RequestResult.REQ_SUCCESS && int.TryParse(returnValues.FirstOrDefault(), out _browseFolderCount) && _browseFolderCount > 0)
            {
                BrowseFolders.Clear();
                StartChainedRequest(TRequest.REQ_GetBrowseFolderInfo);
                PerformDirectRequest(TRequest.REQ_GetBrowseFolderInfo, AMProtocol.PrepareRequest(TRequest.REQ_GetBrowseFolderInfo, 0), ParseBrowseFolderInfo, 0);
            }
        }

        /// <summary>
        /// Each browse folder is reported as "label:path".
        /// </summary>
        private void ParseBrowseFolderInfo(TRequest request, RequestResult result, List<string> returnValues, int index, int _2)
        {
            RegisterSupport(request, result);
            if (result == RequestResult.REQ_SUCCESS)
            {
                string info = returnValues.FirstOrDefault() ?? "";
                int separator = info.IndexOf(SEPARATOR);
                if (separator > 0)
                    BrowseFolders[info.Substring(0, separator)] = info.Substring(separator + 1);
                else if (!string.IsNullOrEmpty(info))
                    BrowseFolders[info] = info;
            }
            if (result == RequestResult.REQ_SUCCESS && ++index < _browseFolderCount)
            {
                PerformDirectRequest(TRequest.REQ_GetBrowseFolderInfo, AMProtocol.PrepareRequest(TRequest.REQ_GetBrowseFolderInfo, index), ParseBrowseFolderInfo, index);
            }
            else
            {
                FinishChainedRequest(TRequest.REQ_GetBrowseFolderInfo);
            }
        }

        /// <summary>
        /// Sends the next request of the running sequence; the sequence's last reply leads to the
        /// window it was started for.
        /// </summary>
        private void PerformNextSequenceRequest()
        {
            SequenceId id = _requestSequence.Id;
            TRequest request = _requestSequence.NextRequest;
            if (request == TRequest.REQ_None || _requestSequence.Complete)
            {
                _requestSequence = null;
                SetWatchDogTimeout(DEFAULT_WATCHDOG_TIMEOUT_MS);
                switch (id)
                {
                    case SequenceId.GetAccountConfiguration:
                        PresentAccountConfiguration();
                        break;
                    case SequenceId.GetNetworkConfiguration:
                        PresentNetworkConfiguration();
                        break;
                    case SequenceId.GetXtModules:
                    case SequenceId.GetVxModules:
                        LaunchModuleExplorer();
                        break;
                    default:
                        SetWaitCursor(false);
                        break;
                }
                return;
            }

            if (UnsupportedFunction(request)) return;
            // Requests that go on with further requests from their own reply handler hold the
            // sequence until that handler finishes the chain; the others end with their reply.
            if (SequenceChains.Contains(request)) StartChainedRequest(request);
            switch (request)
            {
                case TRequest.REQ_GetPasswordStrength: GetPasswordStrength(); break;
                case TRequest.REQ_GetAccountLockoutSettings: GetAccountLockSettings(); break;
                case TRequest.REQ_GetAccounts: GetAccounts(); break;
                case TRequest.REQ_GetAdapterCount:
                    PerformDirectRequest(request, AMProtocol.PrepareRequest(request), ParseNetworkValue);
                    break;
                case TRequest.REQ_IsInterfaceEnabled:
                    if (AdapterSupportsDisablement(0)) GetBooleanResponse(request, 0); else FinishChainedRequest(request);
                    break;
                case TRequest.REQ_GetIP:
                case TRequest.REQ_GetSubnetMask:
                    if (_adapterCount > 0) PerformDirectRequest(request, AMProtocol.PrepareRequest(request, 0), ParseNetworkValue, 0);
                    else FinishChainedRequest(request);
                    break;
                case TRequest.REQ_GetInterfaceGateway:
                    PerformDirectRequest(request, AMProtocol.PrepareRequest(request, 0), ParseNetworkValue, 0);
                    break;
                case TRequest.REQ_GetDHCP:
                    if (AdapterSupportsDHCP(0)) GetBooleanResponse(request, 0); else FinishChainedRequest(request);
                    break;
                case TRequest.REQ_GetSNTPState: GetBooleanResponse(request); break;
                case TRequest.REQ_GetSNTP_UpdateRate_Address: GetNtpParameters(); break;
                case TRequest.UserREQ_GetChassis: GetXtChassis(); break;
                case TRequest.UserREQ_GetModules:
                    _moduleTypeDictionary.Clear();
                    _slotCounts.Clear();
                    _chassisModules.Clear();
                    GetXtModules(0);
                    break;
                case TRequest.UserREQ_GetModuleName: GetNextXTModuleNames(0, 0); break;
                case TRequest.UserREQ_AreModulesUpToDate: GetAreXtModulesUpToDate(0); break;
                case TRequest.REQ_GetIOModules:
                    _moduleTypeDictionary.Clear();
                    _slotCounts.Clear();
                    _chassisModules.Clear();
                    PerformDirectRequest(request, AMProtocol.PrepareRequest(request), ParseGetVxModules);
                    break;
                case TRequest.REQ_GetIOModuleName: GetNextVxModuleNames(0, 0); break;
                default:
                    PerformDirectRequest(request, AMProtocol.PrepareRequest(request), ParseSimpleResponse);
                    break;
            }
        }

        static readonly TRequest[] SequenceChains =
        {
            TRequest.REQ_GetAdapterCount, TRequest.REQ_IsInterfaceEnabled, TRequest.REQ_GetIP, TRequest.REQ_GetSubnetMask,
            TRequest.REQ_GetInterfaceGateway, TRequest.REQ_GetDHCP, TRequest.UserREQ_GetModules, TRequest.UserREQ_GetModuleName,
            TRequest.UserREQ_AreModulesUpToDate, TRequest.REQ_GetIOModules, TRequest.REQ_GetIOModuleName
        };

        /// <summary>
        /// Adapter count, per-adapter IP address and subnet mask, and the gateway.
        /// </summary>
        private void ParseNetworkValue(TRequest request, RequestResult result, List<string> returnValues, int index, int _2)
        {
            RegisterSupport(request, result);
            string value = returnValues.FirstOrDefault() ?? "";
            if (result != RequestResult.REQ_SUCCESS)
            {
                MainWindow.AddTabWindowMessage($"{INDENT(request)}{request}({index}) failed: {result}{ErrorMessage(returnValues)}{Environment.NewLine}",
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error);
                FinishChainedRequest(request);
                return;
            }
            if (MainWindow.VerboseMessages)
                MainWindow.AddTabWindowMessage($"{INDENT(request)}{request}({index}) returned \"{value}\"{Environment.NewLine}",
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);
            switch (request)
            {
                case TRequest.REQ_GetAdapterCount:
                    int.TryParse(value, out _adapterCount);
                    _adapterModes = Enumerable.Repeat(ADAPTER_MODE.Configurable, _adapterCount).ToList();
                    _ipAddresses = Enumerable.Repeat("", _adapterCount).ToList();
                    _subnetMasks = Enumerable.Repeat("", _adapterCount).ToList();
                    break;
                case TRequest.REQ_GetIP:
                case TRequest.REQ_GetSubnetMask:
                    var list = request == TRequest.REQ_GetIP ? _ipAddresses : _subnetMasks;
                    if (index < list.Count) list[index] = value;
                    if (++index < _adapterCount)
                    {
                        PerformDirectRequest(request, AMProtocol.PrepareRequest(request, index), ParseNetworkValue, index);
                        return;
                    }
                    break;
                case TRequest.REQ_GetInterfaceGateway:
                    _gatewayAddress = value;
                    break;
            }
            FinishChainedRequest(request);
        }

        /// <summary>
        /// Periodic work of an established session: application list (or its state identifier),
        /// disk space, account level, and the keep-alive when nothing else was sent.
        /// </summary>
        private void PerformPeriodicChecks()
        {
            if (IsLocalControlInterface)
            {
                if (_forceApplicationCheck || RefreshRequested)
                {
                    _forceApplicationCheck = false;
                    RefreshRequested = false;
                    GetApplications();
                    return;
                }
                if (SupportsGetAppStateIdentifier)
                {
                    if (Elapsed(_prevGetAppStateIdCall, CHECK_APPSTATE_MS))
                    {
                        _prevGetAppStateIdCall = DateTime.Now.Ticks;
                        PerformScheduledRequest(TRequest.UserREQ_GetAppStateIdentifier);
                        _lastPingTime = DateTime.Now;
                        return;
                    }
                }
                else if (ApplicationListRefreshMilliseconds > 0 && Elapsed(_prevGetApplicationsCall, ApplicationListRefreshMilliseconds))
                {
                    GetApplications();
                    _lastPingTime = DateTime.Now;
                    return;
                }
                if (_anyApplicationInitializing && Elapsed(_prevGetAppStatusCall, CHECK_APPSTATUS_MS))
                {
                    _prevGetAppStatusCall = DateTime.Now.Ticks;
                    GetApplications();
                    return;
                }
                if (PeriodicallyCheckDiskSpace && Elapsed(_prevGetDiskSpaceCall, CHECK_DISKSPACE_MS))
                {
                    _prevGetDiskSpaceCall = DateTime.Now.Ticks;
                    PerformScheduledRequest(TRequest.REQ_GetDiskSpace);
                    return;
                }
            }
            if (SupportsAccountManagement && _accountLevel > 0 && Elapsed(_prevGetAccountLevelCall, CHECK_ACCOUNT_LEVEL_MS))
            {
                _prevGetAccountLevelCall = DateTime.Now.Ticks;
                PerformScheduledRequest(TRequest.REQ_GetAccountLevel);
                return;
            }
            KeepAlive();
        }

        /// <summary>
        /// Opens (or checks) the file transfer session: SFTP for SSH controls, FTP for TCP_FTP,
        /// with the login account, through the NAT file port for RTN CPUs.
        /// </summary>
        private bool EnsureFileTransferConnection(ref string message)
        {
            if (_fileTransferKey != 0 && ChilkatFileTransfer.EnsureConnection(_fileTransferKey))
            {
                return true;
            }
            if (_fileTransferKey != 0)
            {
                ChilkatFileTransfer.Disconnect(_fileTransferKey);
            }
            string account = _account == NO_ACCOUNT || string.IsNullOrEmpty(_account) ? _requestedAccount : _account;
            string password = _account == NO_ACCOUNT || string.IsNullOrEmpty(_account) ? _requestedPassword : _password;
            if (_connectType == CS_CONNECT_TYPE.TCP_FTP && string.IsNullOrEmpty(account))
            {
                account = DEFAULT_FTP_ACCOUNTNAME;
                password = DEFAULT_FTP_PASSWORD;
            }
            _fileTransferKey = ChilkatFileTransfer.Connect(_connectType, _ipAddress, ControlName, _natFilePort, account, password,
                FILE_TRANSFER_RETRIES, ref message, true, ControlTimeIsUTC, _parentWindow);
            return _fileTransferKey != 0;
        }
        #endregion

        #region APPLICATIONS
        private TRequest AppRequest(TRequest plain, TRequest gui) => GuiView ? gui : plain;

        public void StartApplication(string application)
        {
            TRequest request = AppRequest(TRequest.REQ_StartApp, TRequest.UserREQ_StartGuiApp);
            SendApplicationRequest(request, application);
        }

        public void StopApplication(string application)
        {
            TRequest request = AppRequest(TRequest.REQ_StopApp, TRequest.UserREQ_StopGuiApp);
            _stoppingApplication = application;
            SendApplicationRequest(request, application);
        }

        public void RestartApplication(string application) => SendApplicationRequest(TRequest.REQ_ResetApp, application);

        private void SendApplicationRequest(TRequest request, string application)
        {
            if (UnsupportedFunction(request))
            {
                ReportUnsupportedFunction(request, MainWindow.TextColorType.Error);
                return;
            }
            CancelAnyPeriodicGetApplicationsSequence();
            _requestContext = $"(\"{application}\")";
            PerformDirectRequest(request, AMProtocol.PrepareRequest(request, application), ParseSimpleResponse);
        }

        public void ClearAutostart()
        {
            TRequest request = AppRequest(TRequest.REQ_ClearAutoStart, TRequest.UserREQ_ClearGuiAutoStart);
            if (UnsupportedFunction(request))
            {
                ReportUnsupportedFunction(request, MainWindow.TextColorType.Error);
                return;
            }
            _requestContext = "";
            PerformDirectRequest(request, AMProtocol.PrepareRequest(request), ParseSimpleResponse);
        }

        /// <summary>
        /// Asks for a new application list on the next idle tick.
        /// </summary>
        public void RefreshApplications()
        {
            CancelAnyPeriodicGetApplicationsSequence();
            RefreshRequested = true;
            ResetLastSessionActiveTime();
        }

        /// <summary>
        /// A start, stop or restart changes the list: the states are read again at once and then
        /// while any application is still changing state.
        /// </summary>
        private void ApplicationListChangeTriggered(TRequest request, string application, ApplicationState newState = ApplicationState.UNAVAILABLE)
        {
            if (!string.IsNullOrEmpty(application) && _currentApplicationInformation.ContainsKey(application) && newState != ApplicationState.UNAVAILABLE)
            {
                var info = _currentApplicationInformation[application];
                _currentApplicationInformation[application] = new AppStatusInfo(info.Size, info.Date, newState, DateTime.Now, info.IsGuiApplication);
            }
            _anyApplicationInitializing = true;
            _forceApplicationCheck = true;
            ResetGetApplicationTimers(true);
        }

        /// <summary>
        /// Child applications of the active one: same fields as the application list, "0" ends it.
        /// </summary>
        private void ParseGetChildApplication(TRequest request, RequestResult result, List<string> returnValues, int _1, int _2)
        {
            if (request != TRequest.UserREQ_GetChildFirstApplication && request != TRequest.UserREQ_GetChildNextApplication)
            {
                LogRequestCollision("get first/next child application", request);
                return;
            }
            RegisterSupport(request, result);
            if (result == RequestResult.REQ_SUCCESS && returnValues.Count > 0 && returnValues[0] != "0" && returnValues.Count > 4)
            {
                _childApplicationCount++;
                string fileName = returnValues[1];
                var state = (ApplicationState)Convert.ToInt32(returnValues[4]);
                if (state == ApplicationState.INITIALIZING) _anyApplicationInitializing = true;
                RecordApplicationInformation(CHILD_INDENT + fileName, returnValues[2], returnValues[3], state, false);
                if (CheckCancelGetApplications()) return;
                TRequest next = TRequest.UserREQ_GetChildNextApplication;
                PerformDirectRequest(next, AMProtocol.PrepareRequest(next, _activeApplication), ParseGetChildApplication);
            }
            else
            {
                FinishedGetApplications(false);
            }
        }

        /// <summary>
        /// Deletes the named files (in the programs or GUI folder) through the file transfer
        /// session, or through UserREQ_DeleteApplication where the control offers it.
        /// </summary>
        public void RemoveApplicationFiles(List<string> files)
        {
            if (files == null || files.Count == 0) return;
            string folder = GuiView ? _guiApplicationsFolder : _applicationProgramsFolder;
            Task.Run(() =>
            {
                string message = "";
                if (!EnsureFileTransferConnection(ref message))
                {
                    MainWindow.AddTabWindowMessage($"Unable to delete files on \"{ControlName}\": {message}{Environment.NewLine}",
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
                    return;
                }
                foreach (string file in files)
                {
                    string error = "";
                    if (SupportedFunction(TRequest.UserREQ_DeleteApplication) && IsLinuxControl)
                    {
                        // One after the other, so each reply is reported with its own file name.
                        PerformAndWait(TRequest.UserREQ_DeleteApplication, AMProtocol.PrepareRequest(TRequest.UserREQ_DeleteApplication, file), $"(\"{file}\")");
                    }
                    else if (ChilkatFileTransfer.RemoveFile(_fileTransferKey, folder, file, ref error))
                    {
                        MainWindow.AddTabWindowMessage($"Deleted \"{file}\" from \"{ControlName}\"{Environment.NewLine}",
                            MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);
                    }
                    else
                    {
                        MainWindow.AddTabWindowMessage($"Failed to delete \"{file}\" from \"{ControlName}\": {error}{Environment.NewLine}",
                            MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
                    }
                }
                RefreshApplications();
            });
        }
        #endregion

        #region FILES
        /// <summary>
        /// Program files (.out, .prog, .wgui ...) go to the programs (or GUI) folder and are
        /// registered with the given request; other files (.logConfig, .aef ...) go to the data
        /// folder. A master image goes to the service pack folder.
        /// </summary>
        public void SendSelectedFilesCommand(List<FileInfo> progFiles, List<FileInfo> otherFiles, bool overwrite, TRequest registration)
        {
            string progFolder = registration == TRequest.UserREQ_LoadMasterPROGFile ? _servicepackFolder
                              : (GuiView ? _guiApplicationsFolder : _applicationProgramsFolder);
            var transfers = new List<FileTransferInfo>();
            foreach (var f in progFiles ?? new List<FileInfo>())
            {
                bool register = IsLinuxControl && (f.Name.EndsWith(LINUX_APP_EXT, StringComparison.OrdinalIgnoreCase) || f.Name.EndsWith(GUI_APP_EXT, StringComparison.OrdinalIgnoreCase)) && SupportedFunctionOrUnknown(registration);
                transfers.Add(new FileTransferInfo(f.FullName, f.Name, progFolder, register, !IsLinuxControl && SupportedFunction(TRequest.REQ_SetFileAttributeNormal)));
            }
            foreach (var f in otherFiles ?? new List<FileInfo>())
            {
                string folder = f.Name.EndsWith(LOG_CONFIG_EXT, StringComparison.OrdinalIgnoreCase) || f.Name.EndsWith(AEF_EXT, StringComparison.OrdinalIgnoreCase)
                    ? (string.IsNullOrEmpty(_applicationDataFolder) ? _applicationProgramsFolder : _applicationDataFolder) : progFolder;
                transfers.Add(new FileTransferInfo(f.FullName, f.Name, folder, false, !IsLinuxControl && SupportedFunction(TRequest.REQ_SetFileAttributeNormal)));
            }
            if (transfers.Count > 0)
            {
                Task.Run(() => TransferFiles(transfers, registration));
            }
        }

        private bool SupportedFunctionOrUnknown(TRequest request) => !UnsupportedFunction(request);

        /// <summary>
        /// Sends files to a control folder as they are (restore of an archive).
        /// </summary>
        public void SendFiles(IEnumerable<FileInfo> files, string destinationFolder, bool overwrite)
        {
            var transfers = files.Select(f => new FileTransferInfo(f.FullName, f.Name, destinationFolder,
                IsLinuxControl && f.Name.EndsWith(LINUX_APP_EXT, StringComparison.OrdinalIgnoreCase) && !UnsupportedFunction(TRequest.UserREQ_NewApplicationSetup), false)).ToList();
            TransferFiles(transfers, TRequest.UserREQ_NewApplicationSetup);
        }

        const int TRANSFER_POLL_MS = 200;
        const int MIN_TRANSFER_WAIT_MS = 60000;

        /// <summary>
        /// Uploads one file after the other under its transfer name (".tmp" on Linux controls),
        /// waits until the whole file is on the control, restores its name, then registers and
        /// time-stamps it as FileTransferInfo asks.
        /// </summary>
        private void TransferFiles(List<FileTransferInfo> transfers, TRequest registration)
        {
            string message = "";
            if (!EnsureFileTransferConnection(ref message))
            {
                MainWindow.AddTabWindowMessage($"Unable to open a file transfer session with \"{ControlName}\": {message}{Environment.NewLine}",
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
                RestoreDialog.FileUploadOperationsFinished(false);
                return;
            }
            using var scope = new SendingFileScope(this);
            MainWindow.FileXferAborted = false; // an abort asked for from here on stops every later step of this send
            foreach (var transfer in transfers)
            {
                _transferredFileMutex.WaitOne();
                _filesBeingTransferred.Add(transfer);
                _transferredFileMutex.ReleaseMutex();
                try
                {
                    _transferFileState = TransferFileState.PendingTransfer;
                    string remoteFolder = Utility.GetDirectoryName(transfer.TransferFilePath);
                    string remoteName = Path.GetFileName(transfer.TransferFilePath);
                    long size = new FileInfo(transfer.SourceFilePath).Length;
                    string error = "";
                    MainWindow.StartFileTransferProgress(remoteName, remoteFolder, MainWindow.PROGRESSBAR_OPERATION.Transfer, ControlName);
                    if (!ChilkatFileTransfer.TransferFile(_fileTransferKey, remoteFolder, Path.GetDirectoryName(transfer.SourceFilePath), Path.GetFileName(transfer.SourceFilePath), remoteName, ref error)
                        || !WaitForRemoteFile(remoteFolder, remoteName, size))
                    {
                        MainWindow.AddTabWindowMessage($"Transfer of \"{transfer.DestFile}\" to \"{ControlName}\" failed {error}{Environment.NewLine}",
                            MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
                        continue;
                    }
                    _transferFileState = TransferFileState.PendingRename;
                    if (transfer.RequiresRenaming && !transfer.RestoreName(_fileTransferKey))
                    {
                        continue;
                    }
                    _transferFileState = TransferFileState.PendingOperation;
                    if (transfer.ReadyForRegistration)
                    {
                        _lastRegisteredOrTimestampedFileStart = DateTime.Now;
                        PerformAndWait(registration, AMProtocol.PrepareRequest(registration, transfer.DestFilePath), $"(\"{transfer.DestFile}\")");
                        transfer.RegistrationDone();
                    }
                    if (transfer.ReadyForSetAttributeNormal)
                    {
                        PerformAndWait(TRequest.REQ_SetFileAttributeNormal, AMProtocol.PrepareRequest(TRequest.REQ_SetFileAttributeNormal, transfer.DestFilePath), $"(\"{transfer.DestFile}\")");
                        transfer.AttributeNormalDone();
                    }
                    if (transfer.ReadyForTimeStamping)
                    {
                        var stamp = File.GetLastWriteTimeUtc(transfer.SourceFilePath).ToString("yyyy-MM-dd HH:mm:ss");
                        PerformAndWait(TRequest.REQ_SetFileTime, AMProtocol.PrepareRequest(TRequest.REQ_SetFileTime, new List<string> { transfer.DestFilePath, stamp }), $"(\"{transfer.DestFile}\")");
                        transfer.TimeStampDone();
                    }
                    MainWindow.AddTabWindowMessage($"Sent \"{transfer.DestFile}\" to \"{ControlName}\" ({transfer.DestFilePath}){Environment.NewLine}",
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);
                }
                catch (Exception e)
                {
                    MainWindow.AddTabWindowMessage($"Error sending \"{transfer.DestFile}\" to \"{ControlName}\": {e.Message}{Environment.NewLine}",
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
                }
                finally
                {
                    _transferredFileMutex.WaitOne();
                    _filesBeingTransferred.Remove(transfer);
                    _transferredFileMutex.ReleaseMutex();
                }
            }
            _transferFileState = TransferFileState.Complete;
            // A restore step that sent these files ends here (its errors were reported above).
            RestoreDialog.FileUploadOperationsFinished(true);
            RefreshApplications();
        }

        /// <summary>
        /// The upload runs on its own task; it is complete once the remote file has the local
        /// file's size.
        /// </summary>
        private bool WaitForRemoteFile(string remoteFolder, string remoteName, long size)
        {
            DateTime limit = DateTime.Now.AddMilliseconds(MIN_TRANSFER_WAIT_MS + size / 10);
            while (DateTime.Now < limit && !MainWindow.FileXferAborted)
            {
                Thread.Sleep(TRANSFER_POLL_MS);
                string message = "";
                if (!ChilkatFileTransfer.GetFolderContents(_fileTransferKey, remoteFolder, ref message)) continue;
                string name = "", fileSize = "", fileDate = "";
                bool isDirectory = false;
                while (ChilkatFileTransfer.GetNextFileAttributes(_fileTransferKey, ref name, ref fileSize, ref fileDate, ref isDirectory))
                {
                    if (!isDirectory && name == remoteName && long.TryParse(fileSize, out long remoteSize) && remoteSize >= size)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sends a request about one file (a post-upload step, a delete) and waits (off the UI thread) for its reply.
        /// </summary>
        private RequestResult PerformAndWait(TRequest request, byte[] data, string context)
        {
            var done = new ManualResetEventSlim(false);
            RequestResult outcome = RequestResult.REQ_TIMEOUT;
            _requestContext = context;
            PerformDirectRequest(request, data, (r, result, values, i1, i2) =>
            {
                outcome = result;
                ParseSimpleResponse(r, result, values, i1, i2);
                done.Set();
            });
            done.Wait(TimeSpan.FromMilliseconds(AMProtocol.FREAKISHLY_SLOW_REQUEST_TIMEOUT_MS + 2000));
            RegisterSupport(request, outcome);
            return outcome;
        }

        /// <summary>
        /// An XT (Linux) application is a .prog or .wgui file or its manifest.
        /// </summary>
        public bool IsXtApplicationFile(string fileName) =>
            fileName.EndsWith(LINUX_APP_EXT, StringComparison.OrdinalIgnoreCase) ||
            fileName.EndsWith(GUI_APP_EXT, StringComparison.OrdinalIgnoreCase) ||
            fileName.EndsWith(LINUX_MANIFEST_EXT, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Copies a control folder into a local one; done gets the local folder and file count.
        /// </summary>
        public void RetrieveApplicationFolderFiles(string remoteFolder, string localFolder, string message, ChilkatFileTransfer.FileTransferComplete done)
        {
            Task.Run(() =>
            {
                string error = "";
                EnsureFolderExists(localFolder);
                if (string.IsNullOrEmpty(remoteFolder) || !EnsureFileTransferConnection(ref error) ||
                    !ChilkatFileTransfer.CopyRemoteFolderFiles(_fileTransferKey, remoteFolder, localFolder, true, done, message))
                {
                    MainWindow.AddTabWindowMessage($"Unable to retrieve \"{remoteFolder}\" from \"{ControlName}\": {error}{Environment.NewLine}",
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
                    MainWindow.DoInvoke(() => done(localFolder, 0));
                }
            });
        }

        /// <summary>
        /// Copies the control's system log folder into SystemLogsFolderForControl and, when
        /// interactive, shows where the files went.
        /// </summary>
        public void RetrieveSystemLogfiles(bool interactive)
        {
            _retrieveSystemLogfilesInteractive = interactive;
            string folder = string.IsNullOrEmpty(_systemLogsFolder) ? (IsLinuxControl ? DEFAULT_XT_SYSTEMLOGS_FOLDER : DEFAULT_SYSTEMLOGS_FOLDER) : _systemLogsFolder;
            string local = SystemLogsFolderForControl;
            SetWaitCursor(true, "Retrieving system log files. Please wait...");
            RetrieveApplicationFolderFiles(folder, local, $"Retrieving system log files from \"{ControlName}\"{Environment.NewLine}", (destination, count) =>
            {
                SetWaitCursor(false);
                MainWindow.AddTabWindowMessage($"Retrieved {count} system log file(s) from \"{ControlName}\" into \"{destination}\"{Environment.NewLine}",
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);
                if (_retrieveSystemLogfilesInteractive && _parentWindow != null)
                {
                    MainWindow.DoInvoke(() =>
                    {
                        var dialog = new DisplayFilesRetrievedDialog();
                        dialog.Prepare("Retrieve system log files", $"Retrieved {count} system log file(s) from \"{ControlName}\"", destination, DisplayFilesRetrievedDialog.DisplayImage.Files);
                        dialog.Show(_parentWindow);
                    });
                }
            });
        }

        /// <summary>
        /// Copies the control's AEF file (path from [70]) into SystemLogsFolderForControl.
        /// </summary>
        public void RetrieveAefFile(bool interactive)
        {
            _retrieveAefFile = interactive;
            if (string.IsNullOrEmpty(_aefFilePath))
            {
                MainWindow.AddTabWindowMessage($"\"{ControlName}\" reported no AEF file path.{Environment.NewLine}",
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Attention);
                return;
            }
            Task.Run(() =>
            {
                string error = "";
                string local = SystemLogsFolderForControl;
                string remoteFolder = Utility.GetDirectoryName(_aefFilePath);
                string name = Path.GetFileName(_aefFilePath);
                if (EnsureFileTransferConnection(ref error) && ChilkatFileTransfer.RetrieveFile(_fileTransferKey, remoteFolder, local, name, name))
                    MainWindow.AddTabWindowMessage($"Retrieving \"{name}\" from \"{ControlName}\" into \"{local}\"{Environment.NewLine}",
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);
                else
                    MainWindow.AddTabWindowMessage($"Unable to retrieve \"{_aefFilePath}\" from \"{ControlName}\": {error}{Environment.NewLine}",
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
            });
        }

        /// <summary>
        /// Opens the file explorer on the application (or GUI) folder over the file transfer
        /// session.
        /// </summary>
        public async void ExploreApplicationFolderCommand(Window parent)
        {
            string message = "";
            bool connected = await Task.Run(() => EnsureFileTransferConnection(ref message));
            if (!connected)
            {
                await MessageBox.Show(parent, $"Unable to open a file transfer session with \"{ControlName}\": {message}", "Explore files",
                    MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Error);
                return;
            }
            var folders = new Dictionary<string, string>(BrowseFolders);
            if (!string.IsNullOrEmpty(_applicationProgramsFolder)) folders[FolderLabels.ApplicationPrograms] = _applicationProgramsFolder;
            if (!string.IsNullOrEmpty(_applicationDataFolder)) folders[FolderLabels.ApplicationData] = _applicationDataFolder;
            if (!string.IsNullOrEmpty(_ramlogFolder)) folders[FolderLabels.RamLogfiles] = _ramlogFolder;
            if (!string.IsNullOrEmpty(_systemLogsFolder)) folders[FolderLabels.SystemLogfiles] = _systemLogsFolder;
            if (!string.IsNullOrEmpty(_guiApplicationsFolder)) folders[FolderLabels.GuiApplications] = _guiApplicationsFolder;
            string start = GuiView && !string.IsNullOrEmpty(_guiApplicationsFolder) ? _guiApplicationsFolder : _applicationProgramsFolder;
            var dialog = new FileExplorerDialog(this, _fileTransferKey, folders, start);
            dialog.Show(parent);
        }

        /// <summary>
        /// Fills the certificates dialog: the owner certificates and public keys of a Linux
        /// control are copied into this control's PC folders and read there; private keys are
        /// listed by name only; the PC's own SAT certificates are added as local files.
        /// </summary>
        public void RetrieveCertificateFiles(CertificatesDialog dialog)
        {
            Task.Run(() =>
            {
                string error = "";
                if (IsLinuxControl && EnsureFileTransferConnection(ref error))
                {
                    foreach (var (folder, leaf) in new[] { (_ownerCertificatesFolder, CERTIFICATES), (_ownerPublicKeyFolder, PUBLIC_KEYS) })
                    {
                        if (string.IsNullOrEmpty(folder)) continue;
                        string local = PcOwnerCertFolder(leaf);
                        foreach (var file in Directory.GetFiles(local)) File.Delete(file);
                        var finished = new ManualResetEventSlim(false);
                        if (ChilkatFileTransfer.CopyRemoteFolderFiles(_fileTransferKey, folder, local, false, (d, n) => finished.Set(), ""))
                            finished.Wait(TimeSpan.FromSeconds(60));
                        foreach (var file in Directory.GetFiles(local)) dialog.AddControlCertificateFile(file, folder);
                    }
                    if (!string.IsNullOrEmpty(_ownerPrivateKeyFolder) && ChilkatFileTransfer.GetFolderContents(_fileTransferKey, _ownerPrivateKeyFolder, ref error))
                    {
                        string name = "", size = "", date = "";
                        bool isDirectory = false;
                        var keys = new List<(string, string)>();
                        while (ChilkatFileTransfer.GetNextFileAttributes(_fileTransferKey, ref name, ref size, ref date, ref isDirectory))
                            if (!isDirectory) keys.Add((name, date));
                        MainWindow.DoInvoke(() => keys.ForEach(k => dialog.AddPrivateControlCertificateFile(k.Item1, k.Item2)));
                    }
                }
                else if (IsLinuxControl)
                {
                    MainWindow.AddTabWindowMessage($"Unable to retrieve certificate files from \"{ControlName}\": {error}{Environment.NewLine}",
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
                }
                foreach (var pcFolder in new[] { PC_OBTANIX_SAT_CERT_FOLDER, PC_DEVICE_SAT_CERT_FOLDER })
                {
                    if (!Directory.Exists(pcFolder)) continue;
                    var files = new DirectoryInfo(pcFolder).GetFiles().ToList();
                    MainWindow.DoInvoke(() => dialog.AddLocalCertificateFiles(files, ""));
                }
                SetWaitCursor(false);
            });
        }

        /// <summary>
        /// Starts the upload of one certificate or key file into a control folder; true means it
        /// started, and the outcome reaches the dialog through NotifyFinishedFileUpload.
        /// </summary>
        public bool UploadCertificate(string filePath, string destinationFolder, ref string errorMessage)
        {
            if (!File.Exists(filePath))
            {
                errorMessage = $"\"{filePath}\" does not exist";
                return false;
            }
            Task.Run(() =>
            {
                string error = "";
                string name = Path.GetFileName(filePath);
                MainWindow.FileXferAborted = false;
                MainWindow.StartFileTransferProgress(name, destinationFolder, MainWindow.PROGRESSBAR_OPERATION.Transfer, ControlName);
                bool success = EnsureFileTransferConnection(ref error)
                    && ChilkatFileTransfer.TransferFile(_fileTransferKey, destinationFolder, Path.GetDirectoryName(filePath), name, name, ref error)
                    && WaitForRemoteFile(destinationFolder, name, new FileInfo(filePath).Length);
                if (!success && string.IsNullOrEmpty(error)) error = $"\"{name}\" did not arrive in \"{destinationFolder}\"";
                MainWindow.DoInvoke(() => CertificatesDialog.NotifyFinishedFileUpload(success, filePath, destinationFolder, error));
            });
            return true;
        }

        public void RemoveCertificate(string folder, string file)
        {
            string error = "";
            if (EnsureFileTransferConnection(ref error) && ChilkatFileTransfer.RemoveFile(_fileTransferKey, folder, file, ref error))
                MainWindow.AddTabWindowMessage($"Removed \"{file}\" from \"{folder}\" on \"{ControlName}\"{Environment.NewLine}",
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);
            else
                MainWindow.AddTabWindowMessage($"Failed to remove \"{file}\" from \"{folder}\" on \"{ControlName}\": {error}{Environment.NewLine}",
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
        }
        #endregion

        #region NETWORK
        public void StartRequestingNetworkChanges()
        {
            _networkChangeErrors = "";
        }

        private void RequestNetworkChange(TRequest request, byte[] data, string context)
        {
            if (UnsupportedFunction(request))
            {
                _networkChangeErrors += $"{request}{context} is not supported by {ControlName}{Environment.NewLine}";
                return;
            }
            var answered = new Avalonia.Threading.DispatcherFrame();
            PerformDirectRequest(request, data, (r, result, values, i1, i2) =>
            {
                RegisterSupport(r, result);
                if (result != RequestResult.REQ_SUCCESS)
                {
                    string error = $"{r}{context} failed on {ControlName}: {result}{ErrorMessage(values)}{Environment.NewLine}";
                    _networkChangeErrors += error;
                    MainWindow.AddTabWindowMessage(error, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
                }
                else
                {
                    MainWindow.AddTabWindowMessage($"{r}{context} succeeded on {ControlName}{Environment.NewLine}",
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);
                }
                answered.Continue = false;
            });
            WaitForReply(answered);
        }

        /// <summary>
        /// The network settings window reads NetworkChangeErrors right after asking for its changes,
        /// so on the UI thread each change waits (events still handled) for its reply or timeout.
        /// </summary>
        private static void WaitForReply(Avalonia.Threading.DispatcherFrame answered)
        {
            if (!answered.Continue || !Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) return;
            Avalonia.Threading.DispatcherTimer.RunOnce(() => answered.Continue = false, TimeSpan.FromMilliseconds(AMProtocol.FREAKISHLY_SLOW_REQUEST_TIMEOUT_MS + 2000));
            Avalonia.Threading.Dispatcher.UIThread.PushFrame(answered);
        }

        /// <summary>
        /// A poll time of 0 turns SNTP off.
        /// </summary>
        public void DisableNTP() => RequestNetworkChange(TRequest.REQ_SetSNTP_UpdateRate_Address,
            AMProtocol.PrepareRequest(TRequest.REQ_SetSNTP_UpdateRate_Address, 0, ""), "(disable)");

        public void SetNTP_UpdateAndAddress(int seconds, string ip) => RequestNetworkChange(TRequest.REQ_SetSNTP_UpdateRate_Address,
            AMProtocol.PrepareRequest(TRequest.REQ_SetSNTP_UpdateRate_Address, seconds, ip), $"({seconds}, {ip})");

        public void SetInterfaceParameters(int adapter, string ip, string? mask, string gateway) => RequestNetworkChange(TRequest.REQ_SetInterfaceParameters,
            AMProtocol.PrepareRequest(TRequest.REQ_SetInterfaceParameters, new List<int> { adapter }, new List<string> { ip, mask ?? "", gateway }), $"(Adapter#{adapter + 1}, {ip}, {mask}, {gateway})");

        public void DisableAdapter(int adapter) => RequestNetworkChange(TRequest.REQ_DisableInterface,
            AMProtocol.PrepareRequest(TRequest.REQ_DisableInterface, adapter), $"(Adapter#{adapter + 1})");

        public void SetIsDHCP(int adapter) => RequestNetworkChange(TRequest.REQ_SetDHCP,
            AMProtocol.PrepareRequest(TRequest.REQ_SetDHCP, adapter), $"(Adapter#{adapter + 1})");

        public void SetIPAddress(int adapter, string ip) => RequestNetworkChange(TRequest.REQ_SetIP,
            AMProtocol.PrepareRequest(TRequest.REQ_SetIP, adapter, ip), $"(Adapter#{adapter + 1}, {ip})");

        public void SetSubnetMask(int adapter, string mask) => RequestNetworkChange(TRequest.REQ_SetSubnetMask,
            AMProtocol.PrepareRequest(TRequest.REQ_SetSubnetMask, adapter, mask), $"(Adapter#{adapter + 1}, {mask})");

        public void SetGatewayAddress(string gateway) => RequestNetworkChange(TRequest.REQ_SetInterfaceGateway,
            AMProtocol.PrepareRequest(TRequest.REQ_SetInterfaceGateway, gateway), $"({gateway})");

        public void SetBeaconCommand(BeaconCommand command) => SendBeaconCommand(command);

        /// <summary>
        /// [76] takes a BeaconCommand and answers with the beacon state ("1" on, "0" off).
        /// </summary>
        private void SendBeaconCommand(BeaconCommand command)
        {
            const TRequest request = TRequest.REQ_ReceiveAutoDiscoverySetting;
            if (UnsupportedFunction(request)) return;
            var answered = new Avalonia.Threading.DispatcherFrame();
            PerformDirectRequest(request, AMProtocol.PrepareRequest(request, (int)command), (r, result, values, c, i2) =>
            {
                ParseBeaconResponse(r, result, values, c, i2);
                answered.Continue = false;
            }, (int)command);
            if (command != BeaconCommand.ASK_AM_BEACON_STATUS) WaitForReply(answered);
        }

        private void ParseBeaconResponse(TRequest request, RequestResult result, List<string> returnValues, int command, int _2)
        {
            RegisterSupport(request, result);
            if (result == RequestResult.REQ_SUCCESS)
            {
                _beaconStatus = returnValues.FirstOrDefault() == "1" ? BeaconCommand.START_AM_BEACON : BeaconCommand.STOP_AM_BEACON;
                MainWindow.ControlInterfaceUpdated(this);
                if (command != (int)BeaconCommand.ASK_AM_BEACON_STATUS || MainWindow.VerboseMessages)
                    MainWindow.AddTabWindowMessage($"Beacon of \"{ControlName}\" is {(BeaconEnabled ? "on" : "off")}{Environment.NewLine}",
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);
            }
            else if (command != (int)BeaconCommand.ASK_AM_BEACON_STATUS)
            {
                string error = $"{request}({(BeaconCommand)command}) failed on {ControlName}: {result}{ErrorMessage(returnValues)}{Environment.NewLine}";
                _networkChangeErrors += error;
                MainWindow.AddTabWindowMessage(error, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
            }
        }

        private void SetAdapterMode(int index, ADAPTER_MODE mode)
        {
            while (_adapterModes.Count <= index) _adapterModes.Add(ADAPTER_MODE.Configurable);
            _adapterModes[index] = mode;
            if (index == 0) FirstAdapterIsDHCP = mode == ADAPTER_MODE.DHCP ? BOOL_VALUE.True : BOOL_VALUE.False;
        }

        private static void VerifyIPv4Address(string address)
        {
            if (!System.Net.IPAddress.TryParse(address, out var parsed) || parsed.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                throw new Exception($"\"{address}\" is not an IPv4 address");
        }

        /// <summary>
        /// Asks whether the first adapter uses DHCP; the answer lands in FirstAdapterIsDHCP.
        /// </summary>
        private void GetFirstAdapterIsDHCP()
        {
            if (!AdapterSupportsDHCP(0)) return;
            if (_adapterModes.Count == 0) _adapterModes.Add(ADAPTER_MODE.Configurable);
            PerformDirectRequest(TRequest.REQ_GetDHCP, AMProtocol.PrepareRequest(TRequest.REQ_GetDHCP, 0), (r, result, values, i1, i2) =>
            {
                RegisterSupport(r, result);
                FirstAdapterIsDHCP = result != RequestResult.REQ_SUCCESS ? BOOL_VALUE.Bad : values.FirstOrDefault() == "1" ? BOOL_VALUE.True : BOOL_VALUE.False;
            });
        }

        /// <summary>
        /// Flex controls have no RTN network and no module explorer.
        /// </summary>
        private void UpdateFlexSupportItems()
        {
            RegisterSupport(TRequest.REQ_GetRTNNetworkConnectionInfo, false);
            if (IsFlex500) RegisterSupport(TRequest.REQ_GetIOModules, false);
            MainWindow.ControlInterfaceUpdated(this);
        }
        #endregion

        #region RTN
        /// <summary>
        /// Port bases, NAT on, then the CPU list [50]; PrepareRtnConnections opens each CPU.
        /// </summary>
        public void RetrieveRtnInformation()
        {
            if (!SupportsRTNCommands)
            {
                ReportUnsupportedFunction(TRequest.REQ_GetRTNNetworkConnectionInfo, MainWindow.TextColorType.Error);
                return;
            }
            ClearRTNData();
            SetWaitCursor(true, "Retrieving RTN information. Please wait...");
            _requestContext = "";
            PerformDirectRequest(TRequest.REQ_GetRTNSSHPortBase, AMProtocol.PrepareRequest(TRequest.REQ_GetRTNSSHPortBase), ParseSimpleResponse);
            PerformDirectRequest(TRequest.REQ_GetRTNFTPPortBase, AMProtocol.PrepareRequest(TRequest.REQ_GetRTNFTPPortBase), ParseSimpleResponse);
            EnableNAT(true);
            PerformDirectRequest(TRequest.REQ_GetRTNNetworkConnectionInfo, AMProtocol.PrepareRequest(TRequest.REQ_GetRTNNetworkConnectionInfo), (r, result, values, i1, i2) =>
            {
                RegisterSupport(r, result);
                SetWaitCursor(false);
                if (result != RequestResult.REQ_SUCCESS || !PrepareRtnConnections(values.FirstOrDefault()))
                {
                    MainWindow.AddTabWindowMessage($"No RTN CPUs reported by \"{ControlName}\"{(result != RequestResult.REQ_SUCCESS ? $": {result}" : "")}{Environment.NewLine}",
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Attention);
                }
            });
        }

        public void EnableNAT(bool enable)
        {
            TRequest request = enable ? TRequest.REQ_EnableNAT : TRequest.REQ_DisableNAT;
            if (_requestor == null || UnsupportedFunction(request) || (!enable && !_natEnabled)) return;
            _requestContext = "";
            PerformDirectRequest(request, AMProtocol.PrepareRequest(request), ParseSimpleResponse);
        }

        public void ClearRTNData()
        {
            _rtnDefinitions.Clear();
        }
        #endregion

        #region HELPERS
        /// <summary>
        /// Messages of chained requests are indented below the one that started them.
        /// </summary>
        private string INDENT(TRequest request) => _inProcessChainedRequests.Contains(request) || IsChainedRequest(request) ? "  " : NO_INDENT;

        public static string ToQuotedString(List<string> values, char separator) =>
            string.Join(separator, values.Where(v => !string.IsNullOrEmpty(v)).Select(v => $"\"{v}\""));

        /// <summary>
        /// I/O modules of a VxWorks chassis are counted from 0 on the wire ([42], [49], [45]);
        /// in the module explorer they follow the power supply and CPU slots, so I/O module n is
        /// slot n + 2 there (ModulePanel.VxIOModuleIndex).
        /// </summary>
        private const int VX_FIRST_IO_SLOT = 2;
        private static string VxSlotName(int ioModule) => $"I/O module {ioModule + 1}";
        private static int VxSlotNumber(int ioModule) => ioModule + VX_FIRST_IO_SLOT;

        private int LastPopulatedVxSlot(int chassis) => _chassisModules.TryGetValue(chassis, out string modules)
            ? modules.Split(SEPARATOR, StringSplitOptions.RemoveEmptyEntries).Length - 1 : -1;

        /// <summary>
        /// [42] returns the ':'-separated module type numbers of the VME slots.
        /// </summary>
        private void ParseGetVxModules(TRequest request, RequestResult result, List<string> returnValues, int chassis, int _2)
        {
            RegisterSupport(request, result);
            if (result == RequestResult.REQ_SUCCESS)
            {
                _chassisModules[chassis] = returnValues.First();
                _slotCounts[chassis] = _chassisModules[chassis].Split(SEPARATOR, StringSplitOptions.RemoveEmptyEntries).Length + VX_FIRST_IO_SLOT;
            }
            else
            {
                MainWindow.AddTabWindowMessage($"{request} failed: {result}{ErrorMessage(returnValues)}{Environment.NewLine}",
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error);
                lock (_requestSequenceMutex) _requestSequence = null;
                SetWaitCursor(false);
            }
            FinishChainedRequest(request);
        }

        private void GetNextVxModuleNames(int chassis, int slot)
        {
            const TRequest request = TRequest.REQ_GetIOModuleName;
            if (slot > LastPopulatedVxSlot(chassis))
            {
                FinishChainedRequest(request);
                return;
            }
            PerformDirectRequest(request, AMProtocol.PrepareRequest(request, slot), ParseGetVxModuleName, chassis, slot);
        }

        private void GetXtModules(int chassis)
        {
            const TRequest request = TRequest.UserREQ_GetModules;
            PerformDirectRequest(request, AMProtocol.PrepareRequest(request, chassis), ParseGetXtModules, chassis, 0);
        }
        #endregion
    }

    public static class ControlInterfaceExtensions
    {
        public static string ToQuotedString(this List<string> values, char separator) => ControlInterface.ToQuotedString(values, separator);
    }
}
