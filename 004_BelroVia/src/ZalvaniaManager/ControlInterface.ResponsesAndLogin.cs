/*
 * Handles the replies to control-interface requests and runs the login, logout and
 * configuration-dialog flows for this partial class. Each request helper builds a payload with
 * AMProtocol.PrepareRequest and passes it to PerformDirectRequest together with the parser that
 * will receive the reply. Most parsers first confirm the reply kind, record support with
 * RegisterSupport, then update shared fields (disk space, adapter modes, NTP settings, RTN port
 * bases, account state) and report to the main window or the application log. Per-adapter boolean
 * queries chain themselves: the parser advances the adapter index and issues the next query until
 * the adapter range ends, then calls FinishChainedRequest. Login keeps the typed credentials in
 * _requestedAccount and _requestedPassword and copies them into _account and _password only when
 * the server accepts them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Avalonia.Controls;
using SecureShell;
using System.Reflection;
using AMService;
using ZalvaniaManager.Models;
using Avalonia;
using BelroVia.Models;
using Avalonia.Platform;

namespace ZalvaniaManager
{
    public partial class ControlInterface : IDisposable
    {
        /// <summary>
        /// Expects a colon-separated reply: a count N, then N triples of cpu definition, cpu class
        /// and port index. For example, "2:1:3:0:2:3:1" splits into 7 pieces (1 + 2*3), giving
        /// definitions (1,3,0) and (2,3,1) on base+0 and base+1. Returns false for null, empty or
        /// "0:", for fewer than four pieces, for a count that doesn't match the piece count, and
        /// for any parse error.
        /// </summary>
        private bool PrepareRtnConnections(string response)
        {
            // "0:" is rejected here so that a reply reporting zero definitions doesn't reach the
            // format check and get logged as unexpected.
            if (string.IsNullOrEmpty(response) || response == "0:")
                return false;

            // RemoveEmptyEntries drops empty fields, so a doubled colon shifts the later values
            // left rather than yielding an empty piece that int.Parse would reject.
            var infoPieces = response.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            if (infoPieces.Length < 4)
            {
                Utility.AddToApplicationLog(@"Unexpected RTN connection information format: """ + response + @"""" + Environment.NewLine);
                return false;
            }

            try
            {
                var cpuDefinitionsItemCount = int.Parse(infoPieces[0]);
                // Checking the exact length guarantees every triple is complete before the loop
                // reads i+1 and i+2.
                if (infoPieces.Length != 1 + (cpuDefinitionsItemCount * 3))
                {
                    var reason = "Error parsing RTN connection information: Unexpected CPU definition count" + Environment.NewLine;
                    MainWindow.AddTabWindowMessage(reason, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Attention);
                    return false;
                }

                // The first piece is the cpu definition count, which we've already used, so start with the 2nd piece.
                for (var i = 1; i < infoPieces.Length; i += 3)
                {
                    var cpuDefinition = int.Parse(infoPieces[i]);
                    var cpuClass = int.Parse(infoPieces[i + 1]);
                    var portIndex = int.Parse(infoPieces[i + 2]);
                    // The shell and file-transfer ports are each base + port index. The bases come
                    // from the REQ_GetRTNSSHPortBase and REQ_GetRTNFTPPortBase replies in
                    // ParseSimpleResponse, which fall back to the default constants when parsing
                    // fails.
                    _rtnDefinitions.Add(new RTNDefinition(IPAddress, _connectType, cpuDefinition, cpuClass, _rtnShellBasePort + portIndex, _rtnFileTransferBasePort + portIndex));
                }
                // Connects every entry in _rtnDefinitions, including any left from earlier calls,
                // because this method adds to the list without clearing it. If a parse throws
                // partway through the loop, the entries already added stay in the list and no
                // connections are made.
                foreach (var rtn in _rtnDefinitions)
                {
                    MainWindow.ConnectRTN(rtn);
                }
                return true;
            }
            catch (Exception e)
            {
                var reason = @"Error parsing RTN connection information: " + e.Message + Environment.NewLine;
                MainWindow.AddTabWindowMessage(reason, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Attention);
                return false;
            }
        }

        // Linux controller doesn't use (and can't handle) the filename
        public void RegisterServicepack(string filename)
        {
            // Linux controls return here silently, before the support check, because they take no
            // file name.
            if (IsLinuxControl) return;

            const TRequest command = TRequest.REQ_ExecuteServicePack;
            if (UnsupportedFunction(command))
                return;

            // Cleared so the success or failure text in ParseSimpleResponse doesn't carry a
            // context suffix left by an earlier request such as ChangePassword.
            _requestContext = "";
            var postData = AMProtocol.PrepareRequest(command, filename);
            // On success ParseSimpleResponse falls through to its generic "Successfully performed"
            // message, which goes to the tabs in verbose mode and to the log otherwise.
            PerformDirectRequest(command, postData, ParseSimpleResponse);
        }
        
        /// <summary>
        /// Sends the disk-space query unless it has already been marked unsupported;
        /// ParseGetDiskSpace handles the reply.
        /// </summary>
        private void UpdateDiskSpaceValues()
        {
            const TRequest command = TRequest.REQ_GetDiskSpace;
            if (UnsupportedFunction(command)) return;
            var postData = AMProtocol.PrepareRequest(command);
            PerformDirectRequest(command, postData, ParseGetDiskSpace);
        }

        /// <summary>
        /// Expects available bytes first and total bytes second, and warns when less than 10% is
        /// free. Example: total 10,485,760,000 and available 524,288,000 give a ratio of 0.05; used
        /// is 9500 MB of 10000 MB, so the warning reads 95%. A reply with fewer than two values
        /// parses nothing and changes no warning. The two trailing ints are unused.
        /// </summary>
        public void ParseGetDiskSpace(TRequest request, RequestResult result, List<string> returnValues,
            int _1, int _2)
        {
            if (request != TRequest.REQ_GetDiskSpace)
            {
                LogRequestCollision(TRequest.REQ_GetDiskSpace, request);
                return;
            }

            var feedback = "";
            try
            {
                RegisterSupport(request, result);
                if (result == RequestResult.REQ_SUCCESS)
                {
                    // Reset on each successful reply, so only a parse failure in this reply can
                    // mark the command unsupported below.
                    _diskSpaceRequestFailed = false;
                    // Note that the Linux version returns only the available disk spac, not total, so we check the count first
                    if (returnValues.Count >= 2)
                    {
                        // A parse failure marks the request failed and, further down, registers it
                        // as unsupported.
                        if (!long.TryParse(returnValues[0], out _availableDiskBytes))
                        {
                            // TryParse writes 0 when it fails, so the sentinel UNAVAILABLE is
                            // stored explicitly in place of a misleading zero.
                            _availableDiskBytes = UNAVAILABLE;
                            feedback = $@"{request} failed: Unable to parse available disk space value{Environment.NewLine}";
                            _diskSpaceRequestFailed = true;
                        }
                        else if (returnValues[1] == null || !long.TryParse(returnValues[1], out _totalDiskBytes))
                        {
                            _totalDiskBytes = UNAVAILABLE;
                            feedback = $@"{request} failed: Unable to parse total disk space value{Environment.NewLine}";
                            _diskSpaceRequestFailed = true;
                        }
                        else if (_totalDiskBytes > 0 && _availableDiskBytes / (double)_totalDiskBytes < 0.1)
                        {
                            var usedMb = (_totalDiskBytes - _availableDiskBytes) / 1048576.0;
                            var totalMb = _totalDiskBytes / 1048576.0;
                            // The percentage is truncated, so 95.9% used is shown as 95.
                            var percentage = (int)(100.0 * usedMb / totalMb);
                            MainWindow.ReportApplicationWarning($@"Warning: Disk is {percentage}% full ({string.Format("{0:0.#}", usedMb)} of {string.Format("{0:0.#}", totalMb)} MB) !");
                            // Returning here skips the log call and the unsupported-marking below;
                            // feedback is still empty on this path.
                            return;
                        }
                        // Reached after either parse failure as well as when free space is
                        // adequate, so every two-value reply except the low-space case reports an
                        // empty warning.
                        MainWindow.ReportApplicationWarning(string.Empty);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception leaves _diskSpaceRequestFailed at whatever value it had, so only a
                // parse failure marks the command unsupported, not an exception.
                feedback = $@"Error parsing response to {request}: {e.Message}{Environment.NewLine}";
            }

            if (_diskSpaceRequestFailed)
                RegisterSupport(TRequest.REQ_GetDiskSpace, false);

            // Called on every path that doesn't return early, including when feedback is still
            // empty.
            Utility.AddToApplicationLog(feedback);
        }

        /// <summary>
        /// Error-coloured reports, and any report in verbose mode, appear on the Applications tab.
        /// The default Attention colour only writes to the log unless verbose mode is on.
        /// </summary>
        private static void ReportUnsupportedFunction(TRequest request,
            MainWindow.TextColorType textColor = MainWindow.TextColorType.Attention)
        {
            var defaultMsg = $"{request} is not supported !{Environment.NewLine}";
            var verboseOverride = false;

            if (textColor == MainWindow.TextColorType.Error || MainWindow.VerboseMessages || verboseOverride)
                MainWindow.AddTabWindowMessage($"{request} is not supported !{Environment.NewLine}",
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, textColor);
            else // Just log it
                Utility.AddToApplicationLog(defaultMsg);
        }

        /// <summary>
        /// This shared parser serves many commands and branches on the request kind. Unlike the
        /// other parsers here, it neither rejects a mismatched request nor calls RegisterSupport.
        /// Success handling goes in order: store values, report, adjust the application list, then
        /// read the account level. Failures produce command-specific messages.
        /// </summary>
        public void ParseSimpleResponse(TRequest request, RequestResult result, List<string> returnValues,
            int _1, int _2)
        {
            if (result == RequestResult.REQ_SUCCESS)
            {
                if (request == TRequest.REQ_ChangePassword)
                {
                    // ChangePassword stored the candidate in _requestedPassword, and it becomes
                    // the live password only now. The cached credentials for this address are
                    // cleared so the old password isn't reused.
                    _password = _requestedPassword; // This must have succeeded
                    MainWindow.ClearCredentialsCache(_ipAddress);
                    var feedback = $@"Successfully changed password for account ""{AccountName}"".{Environment.NewLine}";
                    MainWindow.AddTabWindowMessage(feedback, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);
                }
                else
                {
                    var feedback = "";
                    if (request == TRequest.REQ_AddAccount || request == TRequest.REQ_RemoveAccount)
                    {
                        // Add and remove both use REQ_AddAccount's indentation, so both messages
                        // line up.
                        feedback =
                            $"{INDENT(TRequest.REQ_AddAccount)}Successfully performed {request}{_requestContext} on {ControlName}{Environment.NewLine}";
                    }
                    else if (request == TRequest.REQ_EnableNAT || request == TRequest.REQ_DisableNAT)
                    {
                        // True only for REQ_EnableNAT; a successful REQ_DisableNAT sets it false.
                        _natEnabled = request == TRequest.REQ_EnableNAT;
                        feedback = INDENT(request) + $"{request} succeeded on {ControlName}{Environment.NewLine}";
                    }
                    else if (request == TRequest.REQ_GetRTNSSHPortBase)
                    {
                        // An empty reply makes FirstOrDefault return null, so TryParse fails and
                        // the default base is used. PrepareRtnConnections adds its port indexes to
                        // this base.
                        if (!int.TryParse(returnValues.FirstOrDefault(), out _rtnShellBasePort))
                        {
                            MainWindow.AddTabWindowMessage(
                                @"Failed to parse RTN shell base port value: " + returnValues.FirstOrDefault() + Environment.NewLine,
                                MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly,
                                MainWindow.TextColorType.Attention);
                            _rtnShellBasePort = DEFAULT_RTN_SHELL_BASE_PORT;
                        }
                    }
                    else if (request == TRequest.REQ_GetRTNFTPPortBase)
                    {
                        if (!int.TryParse(returnValues.FirstOrDefault(), out _rtnFileTransferBasePort))
                        {
                            MainWindow.AddTabWindowMessage(
                                @"Failed to parse RTN file transfer base port value: " + returnValues.FirstOrDefault() + Environment.NewLine,
                                MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly,
                                MainWindow.TextColorType.Attention);
                            _rtnFileTransferBasePort = DEFAULT_RTN_FILE_TRANSFER_BASE_PORT;
                        }
                    }
                    else if (request == TRequest.REQ_GetOwnerCertDirectory)
                    {
                        // First() throws on an empty reply, and this method has no catch, so the
                        // exception reaches the caller of the parser.
                        _ownerCertificatesFolder = returnValues.First();
                    }
                    else if (request == TRequest.REQ_GetOwnerPublicKeyDirectory)
                    {
                        _ownerPublicKeyFolder = returnValues.First();
                    }
                    else if (request == TRequest.REQ_GetOwnerPrivateKeyDirectory)
                    {
                        _ownerPrivateKeyFolder = returnValues.First();
                    }
                    else if (request != TRequest.REQ_IsConnected && request != TRequest.REQ_GetAccountLevel)
                    {
                        feedback = $"Successfully performed {request}{_requestContext} on {ControlName}{Environment.NewLine}";
                    }

                    if (!string.IsNullOrEmpty(feedback))
                    {
                        if (MainWindow.VerboseMessages)
                            MainWindow.AddTabWindowMessage(feedback, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);
                        else
                            Utility.AddToApplicationLog(feedback);
                    }

                    // Runs after the feedback step. For stop requests, the name saved in
                    // _stoppingApplication is passed with the STOPPING state and then cleared.
                    // Start and reset pass an empty name.
                    switch (request)
                    {
                        case TRequest.REQ_StopApp:
                        case TRequest.UserREQ_StopGuiApp:
                            ApplicationListChangeTriggered(request, _stoppingApplication,
                                ApplicationState.STOPPING);
                            _stoppingApplication = "";
                            break;
                        case TRequest.REQ_StartApp:
                        case TRequest.REQ_ResetApp:
                        case TRequest.UserREQ_StartGuiApp:
                            ApplicationListChangeTriggered(request, "");
                            break;
                    }

                    if (request == TRequest.REQ_GetAccountLevel)
                    {
                        // If the value doesn't parse, an error is shown and _accountLevel keeps
                        // its previous value.
                        if (!int.TryParse(returnValues.FirstOrDefault(), out var value))
                        {
                            MainWindow.AddTabWindowMessage(
                                $"{request}{_requestContext} failed to return an integer for {ControlName}: {result}{ErrorMessage(returnValues)}{Environment.NewLine}",
                                MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly,
                                MainWindow.TextColorType.Error);
                        }
                        else
                            _accountLevel = value;
                    }
                }
            }
            else
            {
                switch (request)
                {
                    case TRequest.REQ_StartApp:
                    case TRequest.REQ_StopApp:
                    case TRequest.REQ_ResetApp:
                    case TRequest.UserREQ_StartGuiApp:
                    case TRequest.UserREQ_StopGuiApp:
                        MainWindow.AddTabWindowMessage(
                            $"{request}{_requestContext} failed on {ControlName}: {result}{ErrorMessage(returnValues)}.{Environment.NewLine}",
                            MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly,
                            MainWindow.TextColorType.Error);
                        break;
                    case TRequest.REQ_EnableNAT:
                        // Turns off the wait cursor, since after this failure no reply is coming
                        // to do it.
                        SetWaitCursor(false);
                        MainWindow.AddTabWindowMessage($"{request}{_requestContext} failed on {ControlName}: {result}{ErrorMessage(returnValues)}.{Environment.NewLine}",
                            MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error);
                        break;
                    case TRequest.REQ_GetAccountInfo:
                        // No point going further if we can't successfully make this call
                        if (_accountLevel <= 0)
                        {
                            MainWindow.AddTabWindowMessage(
                                $"{request}{_requestContext} failed on {ControlName}: {result}{ErrorMessage(returnValues)}.{Environment.NewLine}",
                                MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly,
                                MainWindow.TextColorType.Error);
                            _necessaryStartupResponseFailed = true;
                        }
                        break;
                    case TRequest.REQ_SetRootWritable:
                    case TRequest.REQ_SetRootReadOnly:
                        // The wording is chosen from the request. The message isn't error-coloured
                        // and goes to the log unless verbose mode is on.
                        var feedback = $"Unable to make directory root {(request == TRequest.REQ_SetRootWritable ? "writable" : "read-only")} on {ControlName}: {result}{ErrorMessage(returnValues)}.{Environment.NewLine}";
                        if (MainWindow.VerboseMessages)
                            MainWindow.AddTabWindowMessage(feedback, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly);
                        else
                            Utility.AddToApplicationLog(feedback);
                        break;
                    default:
                        MainWindow.AddTabWindowMessage(
                            $"{request}{_requestContext} failed on {ControlName}: {result}{ErrorMessage(returnValues)}.{Environment.NewLine}",
                            MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error);
                        break;
                }
            }
        }

        /// <summary>
        /// An index of -1 means a request with no adapter argument. The parser still receives
        /// Math.Max(index, 0), so a plain call such as REQ_GetSNTPState arrives with index 0.
        /// </summary>
        private void GetBooleanResponse(TRequest request, int index = -1)
        {
            if (UnsupportedFunction(request))
                return;
            var toSend = index != -1 ? AMProtocol.PrepareRequest(request, index) : AMProtocol.PrepareRequest(request);
            PerformDirectRequest(request, toSend, ParseBooleanResponse, Math.Max(index, 0));
        }

        /// <summary>
        /// Accepts only the integer 0 or 1. Any other value, a missing value or an unexpected
        /// request kind throws into the catch and becomes feedback. FinishChainedRequest is reached
        /// only on the successful chain paths, not from the failure branch or the catch.
        /// </summary>
        public void ParseBooleanResponse(TRequest request, RequestResult result,
            List<string> returnValues, int index, int a)
        {
            string feedback = "";
            try
            {
                RegisterSupport(request, result);
                if (result == RequestResult.REQ_SUCCESS)
                {
                    if (returnValues.Count < 1 ||
                        !int.TryParse(returnValues.FirstOrDefault(), out var value) ||
                        value is < 0 or > 1)
                    {
                        throw new Exception("Bad boolean return value");
                    }

                    switch (request)
                    {
                        case TRequest.REQ_GetDHCP:
                            {
                                if (MainWindow.VerboseMessages)
                                    MainWindow.AddTabWindowMessage($"{INDENT(request)}{request}(Adapter#{index + 1}) returned \"{ToBooleanString(value)}\"{Environment.NewLine}",
                                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);

                                // A reply of 1 sets DHCP mode. A reply of 0 reapplies the mode
                                // only if the adapter is already Configurable; any other mode
                                // stays as it is.
                                if (value == 1)
                                {
                                    SetAdapterMode(index, ADAPTER_MODE.DHCP);
                                }
                                else if (_adapterModes[index] == ADAPTER_MODE.Configurable)
                                {
                                    SetAdapterMode(index, ADAPTER_MODE.Configurable);
                                }

                                // Advancing the index drives the chain. Because
                                // AdapterSupportsDHCP accepts only index 0, the query for adapter
                                // 0 is followed straight away by FinishChainedRequest.
                                index++;
                                if (AdapterSupportsDHCP(index))
                                {
                                    GetBooleanResponse(request, index);
                                }
                                else
                                    FinishChainedRequest(request);

                                break;
                            }
                        case TRequest.REQ_IsInterfaceEnabled:
                            {
                                if (MainWindow.VerboseMessages)
                                    MainWindow.AddTabWindowMessage($"{INDENT(request)}{request}(Adapter#{index + 1}) returned \"{ToBooleanString(value)}\"{Environment.NewLine}",
                                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);

                                // Only a disabled result changes the mode. A reply of 1 keeps
                                // whatever mode earlier steps assigned.
                                if (value == 0)
                                {
                                    SetAdapterMode(index, ADAPTER_MODE.Disabled);
                                }

                                index++;
                                // With _adapterCount = 3 and REQ_DisableInterface supported,
                                // adapters 0, 1 and 2 are queried in turn, and the reply for
                                // adapter 2 ends the chain.
                                if (AdapterSupportsDisablement(index))
                                {
                                    GetBooleanResponse(request, index);
                                }
                                else
                                    FinishChainedRequest(request);

                                break;
                            }
                        case TRequest.REQ_GetSNTPState:
                            if (MainWindow.VerboseMessages)
                                MainWindow.AddTabWindowMessage($"{request} returned \"{ToBooleanString(value)}\"{Environment.NewLine}",
                                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);
                            _ntpEnabled = value == 1;
                            break;
                        case TRequest.REQ_SamEnabled:
                            _samEnabled = value == 1;
                            // The main window is told on every successful reply, whatever the
                            // verbose setting.
                            MainWindow.ReportSamEnablement(_samEnabled);
                            if (MainWindow.VerboseMessages)
                                MainWindow.AddTabWindowMessage($"{request} returned \"{_samEnabled}\"{Environment.NewLine}",
                                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);
                            break;
                        default:
                            throw new Exception($"Unexpected request ({request}) in ParseBooleanResponse");
                    }
                }
                else
                {
                    feedback = $@"{request} failed: {result}{ErrorMessage(returnValues)}{Environment.NewLine}";
                }
            }
            catch (Exception e)
            {
                feedback = $@"Error parsing response to {request}: {e.Message}{Environment.NewLine}";
            }

            if (!string.IsNullOrEmpty(feedback))
            {
                // Hack because the Linux and Windows implementations differ, one sends an empty failure indication, and the other a "-1"
                if (!MainWindow.VerboseMessages && (request == TRequest.REQ_SamEnabled || request == TRequest.REQ_GetAefFilePath))
                    Utility.AddToApplicationLog(feedback);
                else
                    MainWindow.AddTabWindowMessage(feedback, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly);
            }
        }

        /// <summary>
        /// True only for adapter 0, and only while REQ_SetDHCP has not been marked unsupported.
        /// </summary>
        public bool AdapterSupportsDHCP(int index) => index < 1 && !UnsupportedFunction(TRequest.REQ_SetDHCP);

        /// <summary>
        /// True for each adapter index below _adapterCount while REQ_DisableInterface is supported.
        /// </summary>
        public bool AdapterSupportsDisablement(int index) => index < _adapterCount &&
                                                             SupportedFunction(TRequest.REQ_DisableInterface);

        private void GetNtpParameters()
        {
            const TRequest command = TRequest.REQ_GetSNTP_UpdateRate_Address;
            if (UnsupportedFunction(command))
                return;

            var postData = AMProtocol.PrepareRequest(command);
            PerformDirectRequest(command, postData, ParseGetNtpParametersResponse);
        }

        /// <summary>
        /// Expects the polling interval in seconds, then the server address; for example, "64" and
        /// an IPv4 string. The interval is stored before the address is checked, so a one-value
        /// reply updates _ntpPollingSeconds and then throws.
        /// </summary>
        public void ParseGetNtpParametersResponse(TRequest request, RequestResult result,
            List<string> returnValues, int _1, int _2)
        {
            if (request != TRequest.REQ_GetSNTP_UpdateRate_Address)
            {
                LogRequestCollision(TRequest.REQ_GetSNTP_UpdateRate_Address, request);
                return;
            }

            var feedback = "";
            try
            {
                RegisterSupport(request, result);
                if (result == RequestResult.REQ_SUCCESS)
                {
                    if (returnValues.Count < 1 || !int.TryParse(returnValues.FirstOrDefault(), out var value))
                        throw new Exception("Bad integer return value");
                    _ntpPollingSeconds = value;

                    if (returnValues.Count < 2)
                        throw new Exception("Missing NTP address return value");
                    _ntpAddress = returnValues[1];
                    VerifyIPv4Address(_ntpAddress);

                    if (MainWindow.VerboseMessages)
                    {
                        MainWindow.AddTabWindowMessage($"{request} returned ({_ntpPollingSeconds}, \"{_ntpAddress}\"){Environment.NewLine}",
                            MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);

                        // The readiness check runs only in verbose mode, so the error about
                        // incomplete network information appears only there.
                        if (!NetworkInformationReady)
                            MainWindow.AddTabWindowMessage(
                                @"Error retrieving network configuration information..." + Environment.NewLine,
                                MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly,
                                MainWindow.TextColorType.Error);
                    }
                }
                else
                    feedback = $@"{request} failed: {result}{ErrorMessage(returnValues)}{Environment.NewLine}";
            }
            catch (Exception e)
            {
                feedback = $@"Error parsing response to {request}: {e.Message}{Environment.NewLine}";
            }

            // Successful replies leave feedback empty. Only failures and parse errors are shown,
            // in the Error colour.
            if (string.IsNullOrEmpty(feedback)) return;

            MainWindow.AddTabWindowMessage(feedback, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error);
        }

        /// <summary>
        /// True only when at least one adapter is known and the mode, address and mask lists each
        /// hold exactly _adapterCount entries. Gateways and DHCP state are not checked.
        /// </summary>
        public bool NetworkInformationReady
        {
            get
            {
                return _adapterCount > 0 &&
                       _adapterModes.Count == _adapterCount &&
                       _ipAddresses.Count == _adapterCount &&
                       _subnetMasks.Count == _adapterCount;
            }
        }

        #region Network Configuration Sequence

        /// <summary>
        /// Stores the dialog mode, file path and parent for PresentNetworkConfiguration to read
        /// later. The parent falls back to _parentWindow when null. The listed requests are then
        /// queued as a sequence, ending with REQ_None, while a wait cursor is shown.
        /// </summary>
        public void GetNetworkConfiguration(DIALOG_MODE mode, string filePath = "", Window dialogParent = null)
        {
            _configurationDialogMode = mode;
            _configurationFilePath = filePath;
            _configurationDialogParent = dialogParent ?? _parentWindow;

            SetWaitCursor(true, "Retrieving network configuration information. Please wait...");
            // Prepare a request sequence, all of which should pass, and then when done we can call the dialog
            _requestSequence = new RequestSequence(SequenceId.GetNetworkConfiguration,
                new List<TRequest>
                {
                    TRequest.REQ_GetAdapterCount,
                    TRequest.REQ_IsInterfaceEnabled,
                    TRequest.REQ_GetIP,
                    TRequest.REQ_GetSubnetMask,
                    TRequest.REQ_GetInterfaceGateway,
                    TRequest.REQ_GetDHCP,
                    TRequest.REQ_GetSNTPState,
                    TRequest.REQ_GetSNTP_UpdateRate_Address,
                    TRequest.REQ_None
                });
        }
        
        /// <summary>
        /// Turns off the wait cursor set by GetNetworkConfiguration, then builds the dialog through
        /// MainWindow.DoInvoke. DIALOG_MODE.None creates the dialog and does nothing more.
        /// SaveToFile writes the gathered settings without showing anything. LoadFromFile prepares
        /// the dialog from the file and then shows it.
        /// </summary>
        private void PresentNetworkConfiguration()
        {
            SetWaitCursor(false);
            MainWindow.DoInvoke(() =>
            {
                var networkSettings = new BelroVia.Views.NetworkSettings();
                switch (_configurationDialogMode)
                {
                    case DIALOG_MODE.None:
                        break;
                    case DIALOG_MODE.SaveToFile:
                        networkSettings.PrepareDialog(this, MainWindow.AnApplicationIsActive);
                        BelroVia.Views.NetworkSettings.SaveConfigurationFile(_configurationFilePath, this,
                            networkSettings);
                        break;
                    case DIALOG_MODE.LoadFromFile:
                        networkSettings.PrepareDialog(this, MainWindow.AnApplicationIsActive, _configurationFilePath);
                        BelroVia.Views.NetworkSettings.Show(_configurationDialogParent, networkSettings);
                        break;
                    case DIALOG_MODE.Default:
                    default:
                        networkSettings.PrepareDialog(this, MainWindow.AnApplicationIsActive);
                        BelroVia.Views.NetworkSettings.Show(_configurationDialogParent, networkSettings);
                        break;
                }
            });
        }

        #endregion

        #region Account Configuration Sequence

        /// <summary>
        /// Builds the account manager through MainWindow.DoInvoke, passing the values in
        /// _retrievedAccountValues and whether password-strength and unlock requests are supported.
        /// SaveToFile writes the file without showing a dialog. LoadFromFile loads the file and
        /// then shows the dialog.
        /// </summary>
        public async void PresentAccountConfiguration()
        {
            SetWaitCursor(false);
            MainWindow.DoInvoke(() =>
            {
                var accountManager = new BelroVia.Views.AccountManager(IsLinuxControl, 
                    SupportedFunction(TRequest.REQ_GetPasswordStrength),
                    SupportedFunction(TRequest.REQ_UnlockAccount));
                accountManager.Prepare(this, _retrievedAccountValues);
                switch(_configurationDialogMode)
                {
                    case DIALOG_MODE.SaveToFile:
                        accountManager.SaveConfigurationFile(_configurationFilePath);
                        break;
                    case DIALOG_MODE.LoadFromFile:
                        accountManager.LoadConfigurationFile(_configurationFilePath, true);
                        accountManager.ShowDialog(_configurationDialogParent);
                        break;
                    case DIALOG_MODE.Default:
                    default:
                        accountManager.ShowDialog(_configurationDialogParent);
                        break;
                }
            });
        }
        #endregion

        #region Login support

        /// <summary>
        /// If login is unsupported, reports it, marks login unavailable and sends nothing.
        /// Otherwise the periodic applications sequence is cancelled first, so no other polling
        /// request is in progress while the login request runs.
        /// </summary>
        private void AMServiceLogin()
        {
            const TRequest command = TRequest.REQ_Login;
            if (UnsupportedFunction(command))
            {
                ReportUnsupportedFunction(command);
                SetNoLoginAvailable();
                return;
            }

            CancelAnyPeriodicGetApplicationsSequence();

            // Reset here because the new login no longer has a file-transfer connection.
            _fileTransferKey = 0; // We no longer have a file transfer connection
            // Sends the requested credentials rather than _account and _password, which change
            // only when ParseLogin sees success.
            var postData = AMProtocol.PrepareRequest(command,
                new List<string>(){_requestedAccount, _requestedPassword});
            PerformDirectRequest(command, postData, ParseLogin);
        }

        /// <summary>
        /// Resends the credentials from the last attempt, which ParseLogout leaves set to
        /// NO_ACCOUNT.
        /// </summary>
        public void ReLogin() => AMServiceLogin();

        public void AMServiceLogin(string account, string password)
        {
            // A request sequence still in progress blocks the login. The user is told in a message
            // box when there is a parent window, and in the tabs otherwise.
            if (_requestSequence != null)
            {
                var message = @"The control interface is currently busy.  Please try again later...";
                if (_parentWindow != null)
                    MessageBox.Show(_parentWindow, message, @"Login again", MessageBox.MessageBoxButtons.Ok,
                        MessageBox.MessageBoxIcons.Forbidden);
                else
                    MainWindow.AddTabWindowMessage(message + Environment.NewLine,
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
                return;
            }

            // We allow storing whitespace in the account and password fields, so no preliminary check to see if any
            // characters are in them.
            _requestedAccount = account;
            _requestedPassword = password;
            AMServiceLogin();
        }

        /// <summary>
        /// On success, commits the credentials, updates the login cache and asks for account
        /// information. On CMD_NOT_SUPPORTED, only logs and marks login unavailable. Other failures
        /// replace the tab text with the reason, and when no account was ever established, the
        /// control is disconnected.
        /// </summary>
        public void ParseLogin(TRequest request, RequestResult result,
            List<string> returnValues, int _1, int _2)
        {
            if (request != TRequest.REQ_Login)
            {
                LogRequestCollision(TRequest.REQ_Login, request);
                return;
            }

            RegisterSupport(request, result);
            if (result == RequestResult.REQ_SUCCESS)
            {
                _account = _requestedAccount; // Don't know if this succeeded until now
                _password = _requestedPassword;

                if (IsLocalControlInterface)
                    MainWindow.AddTabWindowMessage($"Successfully logged in \"{AccountName}\" on \"{ControlName}\"{Environment.NewLine}",
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);

                // Update the credentials cache
                MainWindow.UpdateLoginCache(_ipAddress, _account, _password);

                // Request other information now (may depend on trust level)
                GetAccountInfo();
                // A login on a running session (a logout cleared the application windows) lists again.
                if (_sessionInitialized) RefreshApplications();
            }
            else
            {
                var reason = $"Login failed: {result}{ErrorMessage(returnValues)}.{Environment.NewLine}";
                if (result == RequestResult.CMD_NOT_SUPPORTED)
                {
                    Utility.AddToApplicationLog(reason);
                    SetNoLoginAvailable();
                }
                else
                {
                    MainWindow.AddTabWindowMessage(reason, MainWindow.DisplayMessageType.Replace, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
                    if (string.IsNullOrEmpty(_account))
                    {
                        // Avoids orphan thread sockets associated with this control.
                        Disconnect(true);

                        // For the local control, startup is also reported as having finished
                        // unsuccessfully.
                        if (IsLocalControlInterface)
                            MainWindow.FinishedInitializingControlInterface(this, false);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns silently when there is no requestor or the new password is empty. The account
        /// name is set as _requestContext, so a failure message from ParseSimpleResponse's default
        /// branch reads "REQ_ChangePassword(account) failed on ...".
        /// </summary>
        public void ChangePassword(string newPassword)
        {
            const TRequest command = TRequest.REQ_ChangePassword;
            if (_requestor == null || string.IsNullOrEmpty(newPassword)) return;

            var preparedRequest = AMProtocol.PrepareRequest(command, newPassword);

            _requestContext = $"({_account})";
            _requestedPassword = newPassword;
            PerformDirectRequest(command, preparedRequest, ParseSimpleResponse);
        }

        #region Logout support
        /// <summary>
        /// Does nothing without a requestor, and sends only when PrepareRequest returns a payload.
        /// </summary>
        public void AMServiceLogout()
        {
            var command = TRequest.REQ_Logout;
            if (_requestor == null) return;

            var postData = AMProtocol.PrepareRequest(command);
            if(postData!=null)
                PerformDirectRequest(command, postData, ParseLogout);
        }

        /// <summary>
        /// On success, resets the account to NO_ACCOUNT with level 0, clears the cached credentials
        /// and the application windows, and notifies the main window. A failure only shows an error
        /// and leaves the account state unchanged.
        /// </summary>
        public void ParseLogout(TRequest request, RequestResult result,
            List<string> returnValues, int _1, int _2)
        {
            if (request != TRequest.REQ_Logout)
            {
                LogRequestCollision(TRequest.REQ_Logout, request);
                return;
            }

            RegisterSupport(request, result);
            if (result == RequestResult.REQ_SUCCESS)
            {
                if(IsLocalControlInterface)
                    MainWindow.AddTabWindowMessage($"Successfully logged out \"{AccountName}\" from \"{ControlName}\"{Environment.NewLine}",
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);
                _account = NO_ACCOUNT;
                _requestedAccount = _account;
                _accountLevel = 0;
                MainWindow.ClearCredentialsCache(_ipAddress);
                MainWindow.ClearApplicationWindows();
                MainWindow.ControlInterfaceUpdated(this);
            }
            else
            {
                MainWindow.AddTabWindowMessage(
                    $"Logout failed: {result}{ErrorMessage(returnValues)}.{Environment.NewLine}",
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly,
                    MainWindow.TextColorType.Error);
            }
        }

        /// <summary>
        /// When unsupported, the report uses the default Attention colour, so unless verbose mode
        /// is on it only reaches the log.
        /// </summary>
        public void GetConnectionResponse()
        {
            const TRequest command = TRequest.REQ_GetConnectionResponse;
            if (!UnsupportedFunction(command))
                PerformDirectRequest(command, AMProtocol.PrepareRequest(command), ParseConnectionResponse);
            else
                ReportUnsupportedFunction(command);
        }

        #endregion
    }
}
