/*
 * Queries which protocol requests the connected control supports, reboots the control, builds a
 * control-information text and walks the control's application list, all through
 * PerformDirectRequest calls whose callbacks send the next request. Support discovery tries one
 * batched query first and falls back to a chain of single queries driven by an index passed
 * through each request. Control information is a chain of REQ_GetControlInfo requests, each
 * appending to the shared _controlInfoBuffer and ending in FinishControlInfo or AbortControlInfo,
 * which both empty the buffer and close the chained request. The application list is fetched one
 * first/next request at a time into an in-progress table that replaces the current table only when
 * the walk finishes, and a cancel flag lets a periodic walk stop between steps.
 */
using ZalvaniaManager.Models;
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Timers;
using BelroVia.Views;
using AMService;
using SecureShell;
using static SecureShell.Utility;

namespace ZalvaniaManager
{
     public partial class ControlInterface : IDisposable {

        /// <summary>
        /// Asks the control about every entry of RequestsForAreFunctionsSupportedQuery in one
        /// request, and ParseAreFunctionsSupportedResponse maps the answers back by position. When
        /// the batched query is already known to be unsupported, it goes straight to the
        /// one-at-a-time chain starting at index 0.
        /// </summary>
        public void GetAreFunctionsSupported()
        {
            const TRequest areFunctionsSupportedQueryRequest = TRequest.REQ_AreFunctionsSupported;
            if (UnsupportedFunction(areFunctionsSupportedQueryRequest))
            {
                PerformIndexedFunctionSupportRequests(0);
                return;
            }
            // The enum values are sent as integers in array order, and that order is the only link
            // between each reply slot and its request, so the array must stay in the same order
            // between sending and parsing.
            var request = AMProtocol.PrepareDynamicIntegerListRequest(areFunctionsSupportedQueryRequest, Array.ConvertAll(RequestsForAreFunctionsSupportedQuery, value => (int) value).ToList());
            PerformDirectRequest(areFunctionsSupportedQueryRequest, request, ParseAreFunctionsSupportedResponse);
        }

        /// <summary>
        /// Records the batched answers on success, or reports the failure and starts the
        /// single-query fallback chain.
        /// </summary>
        private void ParseAreFunctionsSupportedResponse(TRequest request, RequestResult result, List<string> returnValues, int index, int _)
        {
            // A reply for a different request means the callbacks got out of step; it is only
            // logged and nothing is registered.
            if (request != TRequest.REQ_AreFunctionsSupported)
            {
                LogRequestCollision(TRequest.REQ_AreFunctionsSupported, request);
                return;
            }
            // The batched query's own support is recorded from the result before its payload is
            // read.
            RegisterSupport(request, result);
            if (result == RequestResult.REQ_SUCCESS)
            {
                // Slot i answers RequestsForAreFunctionsSupportedQuery[i]. A value of "1"
                // registers support, any other non-empty value registers no support, and an empty
                // slot leaves that request unregistered; for example replies "1", "", "0" mark the
                // first entry supported, skip the second and mark the third unsupported.
                for (var i = 0; i < returnValues.Count; i++)
                    if (!string.IsNullOrEmpty(returnValues[i]))
                    {
                        var errorCode = RequestsForAreFunctionsSupportedQuery[i];
                        RegisterSupport(errorCode, returnValues[i] == "1");
                    }
            }
            else
            {
                // Verbose mode and Linux controls show the failure in the Applications tab;
                // otherwise it only reaches the application log.
                string message = $"{request} failed: {result}{ErrorMessage(returnValues)}" + Environment.NewLine;
                if (MainWindow.VerboseMessages || IsLinuxControl)
                    MainWindow.AddTabWindowMessage(message, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error);
                else
                    Utility.AddToApplicationLog(message);
                // On CMD_NOT_SUPPORTED the listed requests are registered as unsupported before
                // the fallback chain starts.
                if (result == RequestResult.CMD_NOT_SUPPORTED)
                {
                    //assumption here: none of these are supported if FCQ request is not supported
                    RegisterSupport(TRequest.REQ_AreFunctionsSupported, false);
                    RegisterSupport(TRequest.REQ_IsConnected, false);
                    RegisterSupport(TRequest.UserREQ_GetAppStateIdentifier, false);
                    RegisterSupport(TRequest.UserREQ_GetChildFirstApplication, false);
                    RegisterSupport(TRequest.UserREQ_GetChildNextApplication, false);
                    RegisterSupport(TRequest.UserREQ_InstallSystemUpdate, false);
                    RegisterSupport(TRequest.UserREQ_GetSystemUpdateStatus, false);
                    RegisterSupport(TRequest.UserREQ_NewApplicationSetup, false);
                    RegisterSupport(TRequest.UserREQ_LoadMasterPROGFile, false);
                    RegisterSupport(TRequest.UserREQ_DeleteApplication, false);
                    RegisterSupport(TRequest.REQ_UnlockAccount, false);
                    RegisterSupport(TRequest.REQ_GetAccountLockoutSettings, false);
                    RegisterSupport(TRequest.REQ_SetAccountLockoutSettings, false);
                    RegisterSupport(TRequest.REQ_GetPasswordStrength, false);
                    RegisterSupport(TRequest.REQ_SetPasswordStrength, false);
                    RegisterSupport(TRequest.REQ_GetOwnerCertDirectory, false);
                    RegisterSupport(TRequest.REQ_GetOwnerPublicKeyDirectory, false);
                    RegisterSupport(TRequest.REQ_GetOwnerPrivateKeyDirectory, false);
                    RegisterSupport(TRequest.UserREQ_UserListenerThreadCreateResponse, false);
                    RegisterSupport(TRequest.REQ_GetPrivateSshKeyParameters, false);
                    RegisterSupport(TRequest.REQ_SetPrivateSshKey, false);
                }
                // Any failure result, not only CMD_NOT_SUPPORTED, falls back to querying functions
                // one at a time; on success no fallback runs.
                PerformIndexedFunctionSupportRequests(0);
            }
        }

        /// <summary>
        /// True when the probe in ParseGetApplication saw the first GUI application request
        /// succeed, or for the two control types treated as GUI-capable regardless.
        /// </summary>
        public bool SupportsGuiApplications => _hasGuiApplications || IsFlex500 || IsPeak200;
        public bool SupportsAccountManagement => !UnsupportedFunction(TRequest.REQ_GetAccountLevel);
        /// <summary>
        /// Linux controls get the module explorer even when REQ_GetIOModules is registered
        /// unsupported, and Flex500 controls never get it.
        /// </summary>
        public bool SupportsModuleExplorer => (!UnsupportedFunction(TRequest.REQ_GetIOModules) || IsLinuxControl) && !IsFlex500;
        /// <summary>
        /// Unlike the neighbouring properties, this one calls SupportedFunction instead of negating
        /// UnsupportedFunction.
        /// </summary>
        public bool SupportsGetAppStateIdentifier => SupportedFunction(TRequest.UserREQ_GetAppStateIdentifier);
        public bool SupportsRTNCommands => !UnsupportedFunction(TRequest.REQ_GetRTNNetworkConnectionInfo) && !IsFlex500 && !IsPeak200;
        public bool SupportsBrowseFolders => !UnsupportedFunction(TRequest.REQ_GetBrowseFolderInfo);

        /// <summary>
        /// Queries support for a single request. The request being asked about travels in
        /// _isFunctionSupportedRequestObject rather than in the callback arguments, so only one
        /// such query can be outstanding; a second call before the reply arrives overwrites the
        /// field, and the first answer is then recorded under the second request.
        /// </summary>
        private void PerformIsFunctionSupported(TRequest requestObject)
        {
            const TRequest requestType = TRequest.REQ_IsFunctionSupported;
            if (UnsupportedFunction(requestType))
            {
                ReportUnsupportedFunction(requestType, MainWindow.TextColorType.Attention);
                return;
            }
            // REQ_None is the field's idle value, so asking about it sends nothing.
            if (requestObject == TRequest.REQ_None) return;
            // For REQ_GetIOModules over SSH_SFTP on controls that are neither Linux nor Flex,
            // support is registered directly and no request is sent.
            if (requestObject == TRequest.REQ_GetIOModules && !IsLinuxControl && !IsFlexControl && _connectType == CS_CONNECT_TYPE.SSH_SFTP)
            {
                //these have been folded into the SSH library code
                RegisterSupport(requestObject, true);
                return;
            }
            _isFunctionSupportedRequestObject = requestObject;
            var request = AMProtocol.PrepareRequest(requestType, (int) requestObject);
            PerformDirectRequest(requestType, request, ParseIsFunctionSupported);
        }

        /// <summary>
        /// Any result other than REQ_SUCCESS counts as unsupported, and the field is reset to
        /// REQ_None afterwards.
        /// </summary>
        private void ParseIsFunctionSupported(TRequest isFunctionSupportedRequest, RequestResult result, List<string> returnValues, int _1, int _2)
        {
            RegisterSupport(_isFunctionSupportedRequestObject, result == RequestResult.REQ_SUCCESS);
            _isFunctionSupportedRequestObject = TRequest.REQ_None;
        }

        /// <summary>
        /// Sends the single-function query for RequestsForIsFunctionSupportedQueries[index] and
        /// passes index through PerformDirectRequest so the reply handler knows which entry it
        /// answers. Callers must pass an index inside the array.
        /// </summary>
        private void PerformIndexedFunctionSupportRequests(int index)
        {
            const TRequest isFunctionSupportedRequest = TRequest.REQ_IsFunctionSupported;
            // If the single-function query itself is unsupported, the chain stops here and the
            // remaining entries stay unregistered.
            if (UnsupportedFunction(isFunctionSupportedRequest))
            {
                ReportUnsupportedFunction(isFunctionSupportedRequest, MainWindow.TextColorType.Attention);
                return;
            }
            var request = AMProtocol.PrepareRequest(isFunctionSupportedRequest, (int) RequestsForIsFunctionSupportedQueries[index]);
            PerformDirectRequest(isFunctionSupportedRequest, request, ParseIndexedSupportedFunctionResponse, index);
        }

        /// <summary>
        /// Records one answer, adds the requests it implies, then moves to the next entry whose
        /// support is still unknown, so the whole array is walked one request at a time through
        /// this callback.
        /// </summary>
        private void ParseIndexedSupportedFunctionResponse(TRequest isFunctionSupportedRequest, RequestResult result, List<string> returnValues, int index, int _)
        {
            var errorCode = RequestsForIsFunctionSupportedQueries[index];
            var success = (result == RequestResult.REQ_SUCCESS);
            // The whole RequestResult is passed on here, whereas the implied registrations below
            // pass a bool.
            RegisterSupport(errorCode, result);

            if (!success)
            {
                string message = $"{isFunctionSupportedRequest} reports unsupported for {errorCode} !{Environment.NewLine}";
                // An unsupported REQ_GetIOModules on a Linux control is not logged, matching
                // SupportsModuleExplorer, which enables the module explorer for Linux controls
                // anyway.
                if (errorCode != TRequest.REQ_GetIOModules || !IsLinuxControl)
                    Utility.AddToApplicationLog(message);
            }
            // A supported REQ_GetAccountLevel implies the rest of account management, so those
            // requests are registered without queries of their own.
            if (success && errorCode == TRequest.REQ_GetAccountLevel)
            {
                RegisterSupport(TRequest.REQ_GetAccountInfo, true);
                RegisterSupport(TRequest.REQ_GetAccounts, true);
                RegisterSupport(TRequest.REQ_AddAccount, true);
                RegisterSupport(TRequest.REQ_ChangePassword, true);
                RegisterSupport(TRequest.REQ_IsAccountManagementEnabled, true);
                RegisterSupport(TRequest.REQ_RemoveAccount, true);
            }
            if (success && errorCode == TRequest.REQ_GetPasswordStrength)
            {
                RegisterSupport(TRequest.REQ_SetPasswordStrength, true);
                RegisterSupport(TRequest.REQ_GetAccountLockoutSettings, true); //if setting password strength is supported, so is account lockout
                RegisterSupport(TRequest.REQ_SetAccountLockoutSettings, true);
            }

            // Example: with three entries where the second is already in _supportedFunctions
            // through an implication above, the reply to index 0 moves to 1, finds it known, moves
            // to 2 and sends that query; the reply to 2 reaches 3, equal to the length, and the
            // chain ends.
            index++;
            while (index < RequestsForIsFunctionSupportedQueries.Length && _supportedFunctions.ContainsKey(RequestsForIsFunctionSupportedQueries[index])) index++; // skip ones for which we already know the answer
            if (index < RequestsForIsFunctionSupportedQueries.Length)
                PerformIndexedFunctionSupportRequests(index);
        }

        /// <summary>
        /// Sends the reboot request unless it is already registered unsupported;
        /// ParseRebootResponse handles the connection afterwards.
        /// </summary>
        public void RebootControl()
        {
            const TRequest requestType = TRequest.REQ_RebootControl;
            if (UnsupportedFunction(requestType))
            {
                ReportUnsupportedFunction(requestType, MainWindow.TextColorType.Attention);
                return;
            }
            var request = AMProtocol.PrepareRequest(requestType);
            PerformDirectRequest(requestType, request, ParseRebootResponse);
        }

        /// <summary>
        /// On success the reboot notice replaces the tab text and the connection is closed; on
        /// failure the result is appended instead.
        /// </summary>
        private void ParseRebootResponse(TRequest request, RequestResult result, List<string> returnValues, int _1, int _2)
        {
            if (request != TRequest.REQ_RebootControl)
            {
                LogRequestCollision(TRequest.REQ_RebootControl, request);
                return;
            }
            RegisterSupport(request, result);
            if (result == RequestResult.REQ_SUCCESS)
            {
                // Remote RTN interfaces must be reopened through the menu, so the prompt differs
                // from the local case.
                var type = IsLocalControlInterface ? "reconnect" : "reconnect (close and re-open RTN interface through menu item)";
                var message = $"The control \"{ControlName}\" is honoring the reboot request. You may {type} when the control has completed initialization." + Environment.NewLine;
                MainWindow.AddTabWindowMessage(message, MainWindow.DisplayMessageType.Replace, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Attention);
                // A remote interface is disabled in the main window and disconnected; a local one
                // is handed to MainWindow.DoDisconnect and only disconnected here when that
                // returns false.
                if (!IsLocalControlInterface)
                {
                    MainWindow.DisableRtnInterface(this);
                    Disconnect(false);
                }
                else if (!MainWindow.DoDisconnect(this, true, false))
                    Disconnect(false);
            }
            else
            {
                MainWindow.AddTabWindowMessage($"Control reboot request failed: {result}{ErrorMessage(returnValues)}" + Environment.NewLine, 
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Attention);
            }
        }

        /// <summary>
        /// Accumulates the control-information text across the chained replies; FinishControlInfo
        /// and AbortControlInfo empty it.
        /// </summary>
        private void WriteControlInfo(string value)
        {
            _controlInfoBuffer += value;
        }
        /// <summary>
        /// Writes the buffered text, wrapped by DescriptionTable.WriteForFile under a
        /// CPU-information heading, to ControlInfoFile. Returns true only when a write happened; an
        /// empty buffer or empty path writes nothing, and an I/O error is shown in both tabs and
        /// returns false.
        /// </summary>
        private bool FinishControlInfoFile()
        {
            try
            {
                if (!string.IsNullOrEmpty(_controlInfoBuffer) && !string.IsNullOrEmpty(ControlInfoFile))
                {
                    // The file is first truncated so the append replaces any earlier contents
                    // instead of adding to them.
                    File.WriteAllText(ControlInfoFile, string.Empty);
                    File.AppendAllText(ControlInfoFile, BelroVia.Views.ModuleExplorer.DescriptionTable.WriteForFile(_controlInfoBuffer, $"Control CPU Information:" + Environment.NewLine));
                    return true;
                }
            }
            catch (Exception ex)
            {
                MainWindow.AddTabWindowMessage($"Error writing \"{ControlInfoFile}\": {ex.Message}" + Environment.NewLine, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
            }
            return false;
        }
        
        /// <summary>
        /// For example DividerString(4, '=') gives "====" followed by a line break.
        /// </summary>
        public static string DividerString(int length, char dividerChar) => new string(dividerChar, length) + Environment.NewLine;
        public static string ControlInfoDividerString => DividerString(DEFAULT_HEADER_DIVIDER_LENGTH, '=');
        /// <summary>
        /// Uses the per-instance length, which FinishControlInfo resets to
        /// DEFAULT_HEADER_DIVIDER_LENGTH after each completed run.
        /// </summary>
        private string InfoDividerString => DividerString(_dividerLength, '=');

        /// <summary>
        /// Only interactive runs point the information window at the output file.
        /// </summary>
        private void StartRecordingControlInfo(bool interactive)
        {
            _interactiveControlInfo = interactive;
            if (interactive)
            {
                _controlInfoWindow.TextFilePath = ControlInfoFile;
            }
        }

        public string ControlInfoFile
        {
            get
            {
                // An empty _destinationFolderForControlInfo, the default that GetControlInfo
                // stores, selects the control's system logs folder.
                var logFolder = !string.IsNullOrEmpty(_destinationFolderForControlInfo) ? _destinationFolderForControlInfo : SystemLogsFolderForControl;
                return CombinePath(logFolder, MainWindow.ControlInfoFileName(this));
            }
        } 
        
        public void RequestControlInfoForModuleExplorer()
        {
            GetControlInfo(false);
        }
        /// <summary>
        /// Failure path of the control-information chain: discards the partial text without writing
        /// the file, closes the chained request opened in GetControlInfo, and clears the wait
        /// cursor if the main window is waiting.
        /// </summary>
        private void AbortControlInfo()
        {
            _controlInfoBuffer = string.Empty;
            FinishChainedRequest(TRequest.REQ_GetControlInfo);
            if (MainWindow.WaitingForControlInfo)
                SetWaitCursor(false);
        }
        /// <summary>
        /// Success path of the chain: writes the file, then shows the text in the information
        /// window for interactive runs, or otherwise sends it to an active module explorer.
        /// </summary>
        private void FinishControlInfo(int chassis)
        {
            try
            {
                FinishControlInfoFile();
                // The buffer is copied before the finally block empties it.
                var info = _controlInfoBuffer;
                if (_interactiveControlInfo)
                {
                    if (IsLinuxControl && info.Contains("||"))
                    {
                        ReportIOModuleDescription(0, info, _controlInfoWindow.StackPanel);
                        if (_interactiveControlInfo)
                            _controlInfoWindow.Show(true);
                    }
                    else
                    {
                        ReportIOModuleDescription(0, info, _controlInfoWindow.StackPanel);
                        if (_interactiveControlInfo)
                            _controlInfoWindow.Show(true);
                    }
                }
                else if (ModuleExplorer.Active)
                    ModuleExplorer.ReceiveModuleDescription(chassis, info.TrimStart('\r', '\n'));
                _dividerLength = DEFAULT_HEADER_DIVIDER_LENGTH;
            }
            finally
            {
                // The cleanup sits in finally so a throw from the display code still empties the
                // buffer, ends the chained request and releases the wait cursor; the exception
                // itself still propagates.
                _controlInfoBuffer = string.Empty;
                FinishChainedRequest(TRequest.REQ_GetControlInfo);
                if (MainWindow.WaitingForControlInfo)
                    SetWaitCursor(false);
            }
        }

        /// <summary>
        /// Starts the control-information chain. Non-Linux controls run four steps with item
        /// arguments 1, 2, 0 and 3, handled by the _FPN, _FREV, _SVER and _FDESC parsers; Linux
        /// controls start at item 0 and run only the last two. Being async void, callers cannot
        /// await it, and the await inside only covers the message box.
        /// </summary>
        public async void GetControlInfo(bool interactive, bool useCpuModuleDescription = false, string destinationFolder = "")
        {
            _interactiveControlInfo = interactive;
            _destinationFolderForControlInfo = destinationFolder;
            // With useCpuModuleDescription, a Linux control is instead asked for the module
            // description of chassis 0, slot 1, and the method returns without starting the chain.
            if (useCpuModuleDescription)
            {
                if (IsLinuxControl)
                {
                    int chassis = 0;
                    int slot = 1;
                    _controlInfoRequestedLocally = interactive;
                    StartRecordingControlInfo(interactive);
                    RequestModuleDescription(chassis, slot, true);
                    return;
                }
                // On other controls the refusal is shown when a parent window exists, and
                // execution then continues into the regular chain below.
                if (_parentWindow != null)
                    await MessageBox.Show(_parentWindow, "This command is only supported on Linux controls", "CPU Details", MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Forbidden);
            }
            if (interactive)
                _controlInfoWindow.Clear();
            const TRequest request = TRequest.REQ_GetControlInfo;
            // StartChainedRequest here is balanced by FinishChainedRequest in FinishControlInfo or
            // AbortControlInfo, one of which each step's result branch reaches.
            if (!UnsupportedFunction(request))
            {
                StartRecordingControlInfo(interactive);
                if (interactive)
                    SetWaitCursor(true, "Retrieving control information. Please wait...");
                StartChainedRequest(request);
                if (IsLinuxControl)
                    PerformDirectRequest(request, AMProtocol.PrepareRequest(request, 0), ParseGetControlInfo_SVER);
                else
                    PerformDirectRequest(request, AMProtocol.PrepareRequest(request, 1), ParseGetControlInfo_FPN);
            }
            else
                ReportUnsupportedFunction(request, MainWindow.TextColorType.Attention);
        }

        /// <summary>
        /// First non-Linux step: keeps the first reply value in a field, because it is written only
        /// once the next step's reply arrives, then requests item 2.
        /// </summary>
        private void ParseGetControlInfo_FPN(TRequest request, RequestResult result, List<string> returnValues, int chassis, int _)
        {
            if (request != TRequest.REQ_GetControlInfo)
            {
                LogRequestCollision(TRequest.REQ_GetControlInfo, request);
                return;
            }
            if (result == RequestResult.REQ_SUCCESS)
            {
                _footprintPartNumber = returnValues.First();
                var request1 = AMProtocol.PrepareRequest(request, 2);
                PerformDirectRequest(request, request1, ParseGetControlInfo_FREV);
            }
            else
            {
                MainWindow.AddTabWindowMessage($"{request} failed: {result}{ErrorMessage(returnValues)}" + Environment.NewLine,
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error);
                AbortControlInfo();
            }
        }

        /// <summary>
        /// Second step: combines the stored part number with this reply into one line, then
        /// requests item 0.
        /// </summary>
        private void ParseGetControlInfo_FREV(TRequest request, RequestResult result, List<string> returnValues, int chassis, int _)
        {
            if (request != TRequest.REQ_GetControlInfo)
            {
                LogRequestCollision(TRequest.REQ_GetControlInfo, request);
                return;
            }
            if (result == RequestResult.REQ_SUCCESS)
            {
                // The line is written only when a part number was stored; a missing reply value
                // prints "<unknown>", giving for example "Footprint P/N: PN <unknown>".
                if (!string.IsNullOrEmpty(_footprintPartNumber)) WriteControlInfo($"Footprint P/N: {_footprintPartNumber} {returnValues.FirstOrDefault() ?? "<unknown>"}"  + Environment.NewLine);
                var request1 = AMProtocol.PrepareRequest(request, 0);
                PerformDirectRequest(request, request1, ParseGetControlInfo_SVER);
            }
            else
            {
                MainWindow.AddTabWindowMessage($"{request} failed: {result}{ErrorMessage(returnValues)}" + Environment.NewLine,
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Default);
                AbortControlInfo();
            }
        }

        /// <summary>
        /// Item 0 step, reached second to last on either path. Linux controls store and write the
        /// raw value as the footprint description; others write it as a labelled service-version
        /// line followed by a divider.
        /// </summary>
        private void ParseGetControlInfo_SVER(TRequest request, RequestResult result, List<string> returnValues, int chassis, int _)
        {
            if (request != TRequest.REQ_GetControlInfo)
            {
                LogRequestCollision(TRequest.REQ_GetControlInfo, request);
                return;
            }
            if (result == RequestResult.REQ_SUCCESS)
            {
                // An empty or missing value writes nothing, but the chain still continues to item
                // 3.
                if (!string.IsNullOrEmpty(returnValues.FirstOrDefault()))
                {
                    if (IsLinuxControl)
                    {
                        _footprintDescription = returnValues.First();
                        WriteControlInfo(_footprintDescription);
                    }
                    else
                        WriteControlInfo("Service Version: " + returnValues.FirstOrDefault() + Environment.NewLine + InfoDividerString);
                }
                // A failure at any step stops the chain without reaching FinishControlInfo; the
                // buffer, chained request and wait cursor are released without writing the file.
                var request1 = AMProtocol.PrepareRequest(request, 3);
                PerformDirectRequest(request, request1, ParseGetControlInfo_FDESC);
            }
            else
            {
                MainWindow.AddTabWindowMessage($"{request} failed: {result}{ErrorMessage(returnValues)}" + Environment.NewLine,
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error);
                AbortControlInfo();
            }
        }

        /// <summary>
        /// Set by the item 0 step on Linux controls and replaced by the item 3 step whenever that
        /// returns a value.
        /// </summary>
        public string FootprintDescription => _footprintDescription;

        /// <summary>
        /// Final step: writes the description, keeps it in _footprintDescription and derives
        /// _controlTypeString, then finishes the chain even when the value is empty.
        /// </summary>
        private void ParseGetControlInfo_FDESC(TRequest request, RequestResult result, List<string> returnValues, int chassis, int _)
        {
            if (request != TRequest.REQ_GetControlInfo)
            {
                LogRequestCollision(TRequest.REQ_GetControlInfo, request);
                return;
            }
            if (result == RequestResult.REQ_SUCCESS)
            {
                if (!string.IsNullOrEmpty(returnValues.FirstOrDefault()))
                {
                    WriteControlInfo(returnValues.FirstOrDefault() + Environment.NewLine);
                    _footprintDescription = returnValues.FirstOrDefault() ?? "<unknown>";
                    // The control type is the text before the first line break, or the whole
                    // description when it has no line break.
                    _controlTypeString = _footprintDescription.Split(new[] { Environment.NewLine }, StringSplitOptions.None)[0];
                    // Flex500 and Peak200 controls refresh their support items once the
                    // description is known.
                    if (IsFlex500 || IsPeak200)
                        UpdateFlexSupportItems();
                }
                FinishControlInfo(chassis);
            }
            else
            {
                MainWindow.AddTabWindowMessage($"{request} failed: {result}{ErrorMessage(returnValues)}" + Environment.NewLine,
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error);
                AbortControlInfo();
            }
        }

        /// <summary>
        /// Child listing is attempted unless the first child request is registered unsupported.
        /// </summary>
        private bool SupportsChildApplications => !UnsupportedFunction(TRequest.UserREQ_GetChildFirstApplication);

        /// <summary>
        /// Starts a walk of the application list on local interfaces only; remote interfaces return
        /// with nothing sent. The GUI view walks GUI applications, otherwise regular ones.
        /// </summary>
        public void GetApplications()
        {
            if (IsLocalControlInterface)
            {
                TRequest request = GuiView ? TRequest.UserREQ_GetFirstGuiApplication : TRequest.REQ_GetFirstApplication;
                if (UnsupportedFunction(request))
                {
                    // _unsupportedReported keeps repeated calls from reporting the same
                    // unsupported request more than once.
                    if (!_unsupportedReported)
                    {
                        ReportUnsupportedFunction(request, MainWindow.TextColorType.Attention);
                        _unsupportedReported = true;
                    }
                    return;
                }
                // Counters and the active application are reset because each reply in the walk
                // adds to them; _firstApplicationRequest marks a walk as in progress until
                // FinishedGetApplications or a cancel clears it.
                ResetGetApplicationTimers(false);
                _firstApplicationRequest = request;
                _activeApplication = string.Empty;
                _anyApplicationInitializing = false;
                _applicationCount = 0;
                _childApplicationCount = 0;
                PerformDirectRequest(request, AMProtocol.PrepareRequest(request), ParseGetApplication);
            }
        }

        /// <summary>
        /// Logs a reply that arrived for a different request than the handler expects; the string
        /// overload lets ParseGetApplication name a group of requests.
        /// </summary>
        private static void LogRequestCollision(string expected, TRequest received)
        {
            Utility.AddToApplicationLog($"Made a \"{expected} request\", but got a \"{received}\" response." + Environment.NewLine);
        }

        private static void LogRequestCollision(TRequest expected, TRequest received) => LogRequestCollision(expected.ToString(), received);

        private void SetActiveApplication(string application) => _activeApplication = application;

        /// <summary>
        /// For example "Demo.ext" becomes "Demo"; with no active application the result is an empty
        /// string.
        /// </summary>
        private string ActiveApplicationBaseName => string.IsNullOrEmpty(_activeApplication) ? "" : Path.GetFileNameWithoutExtension(_activeApplication);

        /// <summary>
        /// Returns a display string for a raw timestamp and sets dt from the parse. The
        /// "&lt;mismatch&gt;" marker passes through with dt set to DateTime.MinValue, and a parsed
        /// value is converted to local time and formatted in APPMANAGER_CULTURE only when
        /// LocalizeTimestamps is on; in every other case, including a thrown exception, the raw
        /// string is returned unchanged.
        /// </summary>
        public static string FormatDateTime(string rawDateTime, ref DateTime dt)
        {
            try
            {
                if (rawDateTime == "<mismatch>") 
                {
                    dt = DateTime.MinValue;
                    return rawDateTime;
                }
                if (ObtanixParseDateTime(rawDateTime, out dt))
                {
                    if (MainWindow.LocalizeTimestamps)
                    {
                        return dt.ToLocalTime().ToString(APPMANAGER_CULTURE);
                    }
                }
            }
            catch (Exception e)
            {
                MainWindow.AddTabWindowMessage($"Failed to localize \"{rawDateTime}\": {e.Message}.", MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);
            } 
            return rawDateTime;
        }

        /// <summary>
        /// Produces a display size and a sortable key from a raw byte count and returns the display
        /// size; the "&lt;mismatch&gt;" marker is copied into both outputs.
        /// </summary>
        public static string ObtanixFormatSize(string rawSize, out string sizeForDisplay, out string sizeForSorting)
        {
            try
            {
                if (rawSize == "<mismatch>")
                {
                    sizeForDisplay = sizeForSorting = rawSize;
                    return rawSize;
                }
                // Whitespace-only input gives empty outputs. A null rawSize throws on Trim and
                // lands in the catch below.
                if (string.IsNullOrEmpty(rawSize.Trim()))
                {
                    sizeForDisplay = "";
                    sizeForSorting = "";
                }
                else
                {
                    var size = int.Parse(rawSize.Trim());
                    // Zero-padding to 16 digits makes string order match numeric order, e.g. 2500
                    // becomes "0000000000002500", which sorts before "0000000000010000".
                    sizeForSorting = size.ToString("D16");
                    // Integer division truncates, so 2500 shows as "2 KB", while 1000 itself stays
                    // "1000 B" because the test is strictly greater.
                    sizeForDisplay = (size > 1000) ? $"{size/1000} KB" : $"{size} B";
                }

            }
            catch
            {
                // Any failure, such as non-numeric text or a value beyond int range, gives
                // "<invalid>"; its key "99999999" starts with 9, so it sorts after every padded
                // key of a non-negative size.
                sizeForDisplay = "<invalid>";
                sizeForSorting = "99999999";
            }
            return sizeForDisplay;
        }

        /// <summary>
        /// Reads the last completed list; a walk in progress fills
        /// _inProgressApplicationInformation instead, so these members never show a partly walked
        /// list.
        /// </summary>
        public List<string> Applications => _currentApplicationInformation.Keys.ToList();

        public string ApplicationSize(string application) => _currentApplicationInformation[application].Size;
        public string ApplicationDate(string application) => _currentApplicationInformation[application].Date;
        public ApplicationState ApplicationStatus(string application) => _currentApplicationInformation[application].Status;

        public DateTime LastApplicationsRefreshTime => _lastApplicationRefreshTime;

        /// <summary>
        /// Requests cancellation only when a periodic walk is running and returns whether it did;
        /// the walk stops at its next CheckCancelGetApplications call.
        /// </summary>
        private bool CancelAnyPeriodicGetApplicationsSequence()
        {
            _cancelGetApplications = PerformingPeriodicGetApplications;
            return _cancelGetApplications;
        }

        /// <summary>
        /// Consumes a pending cancel: clears the flag and the in-progress marker and returns true
        /// so the caller sends no further request. The in-progress entries are not promoted, so the
        /// current list keeps the last completed walk, and the notice is suppressed while closing.
        /// </summary>
        private bool CheckCancelGetApplications()
        {
            if (!_cancelGetApplications) return false;
            _cancelGetApplications = false;
            _firstApplicationRequest = null;
            if (!_closing)
            {
                string message = "Canceling a periodic application list update to expedite response to other pending requests" + Environment.NewLine;
                if (MainWindow.VerboseMessages)
                    MainWindow.AddTabWindowMessage(message, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Default);
                else
                    AddToApplicationLog(message);
            }

            return true;
        }

        /// <summary>
        /// Ends a walk by copying the in-progress entries into the current table, reporting counts
        /// to the main window when enabled, and clearing the walk marker and cancel flag.
        /// </summary>
        private void FinishedGetApplications(bool fromGui)
        {
            _lastApplicationRefreshTime = DateTime.Now;
            _currentApplicationInformation.Clear();
            foreach (var entry in _inProgressApplicationInformation)
                _currentApplicationInformation.Add(entry.Key, entry.Value);
            _inProgressApplicationInformation.Clear();
            if (_reportAppStatusToMainWindow)
            {
                // The child count is reduced by one and clamped at zero, e.g. 3 reports 2 and 0
                // reports 0.
                MainWindow.FinishedGetApplications(this, ActiveApplicationBaseName, _applicationCount, Math.Max(0, _childApplicationCount - 1), fromGui);
            }
            _firstApplicationRequest = null;
            _cancelGetApplications = false;
            _prevGetApplicationsCall = DateTime.Now.Ticks;
        }

        /// <summary>
        /// Entries are keyed by application name, so a repeated name in one walk keeps only the
        /// last reply.
        /// </summary>
        private void RecordApplicationInformation(string application, string rawSize, string rawDate, ApplicationState status, bool fromGui)
        {
            _inProgressApplicationInformation[application] = new AppStatusInfo(rawSize, rawDate, status, DateTime.Now, fromGui);
        }

        /// <summary>
        /// Handles each reply in the first/next walk. The switch maps the request to the next one
        /// to send: a first request is followed by its matching next request and a next request by
        /// itself, so regular and GUI walks never mix.
        /// </summary>
        public void ParseGetApplication(TRequest request, RequestResult result, List<string> returnValues, int _1, int _2)
        {
            TRequest nextRequest;
            bool fromGui;
            switch (request)
            {
                case TRequest.REQ_GetFirstApplication:
                    nextRequest = TRequest.REQ_GetNextApplication;
                    fromGui = false;
                    break;
                case TRequest.UserREQ_GetFirstGuiApplication:
                    nextRequest = TRequest.UserREQ_GetNextGuiApplication;
                    fromGui = true;
                    break;
                case TRequest.REQ_GetNextApplication:
                    nextRequest = TRequest.REQ_GetNextApplication;
                    fromGui = false;
                    break;
                case TRequest.UserREQ_GetNextGuiApplication:
                    nextRequest = TRequest.UserREQ_GetNextGuiApplication;
                    fromGui = true;
                    break;
                default:
                    LogRequestCollision("get first/next application", request);
                    return;
            }
            bool retry = false;
            string error = string.Empty;
            try
            {
                // Before the session is initialized, a first GUI application request is only a
                // probe whose success sets _hasGuiApplications; no list is built.
                if (!_sessionInitialized && request == TRequest.UserREQ_GetFirstGuiApplication)
                {
                    _hasGuiApplications = (result == RequestResult.REQ_SUCCESS);
                    return;
                }
                if (result == RequestResult.REQ_SUCCESS)
                {
                    int index = 0;
                    // Reply layout: a marker that is "0" at the end of the list, otherwise
                    // followed by name, size, date and numeric state.
                    string nextApplication = returnValues[index++];
                    if (nextApplication == "0") //done
                    {
                        // For a regular walk with an active application, the walk continues into
                        // child applications instead of finishing here.
                        if (!fromGui && !string.IsNullOrEmpty(_activeApplication) && SupportsChildApplications)
                        {
                            if (CheckCancelGetApplications()) return;
                            GetChildApplications();
                        }
                        else
                        {
                            // A "0" on the first request means an empty list, so a zero-count
                            // message is posted before finishing.
                            if (request == TRequest.REQ_GetFirstApplication || request == TRequest.UserREQ_GetFirstGuiApplication)
                                MainWindow.AddApplicationCollectionMessage(0, 0, fromGui);
                            FinishedGetApplications(fromGui);
                        }
                    }
                    else if (returnValues.Count > index + 3)
                    {
                        _applicationCount++;
                        string fileName = returnValues[index++];
                        string fileSize = returnValues[index++];
                        string fileDate = returnValues[index++];
                        var state = (ApplicationState) Convert.ToInt32(returnValues[index++]);
                        // Each non-stopped application overwrites the active one, so the last
                        // non-stopped entry in the list wins.
                        if (state != ApplicationState.STOPPED)
                            SetActiveApplication(fileName);
                        if (state == ApplicationState.INITIALIZING)
                            _anyApplicationInitializing = true;
                        RecordApplicationInformation(fileName, fileSize, fileDate, state, fromGui);
                        // A pending cancel is checked after recording each entry and before asking
                        // for the next.
                        if (CheckCancelGetApplications()) return;
                        PerformDirectRequest(nextRequest, AMProtocol.PrepareRequest(nextRequest), ParseGetApplication);
                    }
                }
                else
                {
                    // CMD_FAILED ends the walk and promotes whatever entries were collected so
                    // far.
                    if (result == RequestResult.CMD_FAILED)
                    {
                        FinishedGetApplications(fromGui);
                        return;
                    }
                    // CMD_NOT_SUPPORTED registers the request unsupported and returns without
                    // finishing the walk.
                    if (result == RequestResult.CMD_NOT_SUPPORTED)
                    {
                        RegisterSupport(request, false);
                        return;
                    }
                    retry = true;
                }
                if (retry && !_isDisposed)
                {
                    error = $"{request} failed: {result}{ErrorMessage(returnValues)} ...retrying." + Environment.NewLine;
                    // Access denied with a positive account level drops pending requests and logs
                    // in again; in all retry cases _forceApplicationCheck is set and no next
                    // request is sent from here.
                    if (result == RequestResult.ACCESS_DENIED && _accountLevel > 0)
                    {
                        ClearPendingRequests();
                        ReLogin();
                    }
                    _forceApplicationCheck = true;
                }
            }
            catch (Exception e)
            {
                // A malformed reply, such as a non-numeric state, stops the walk with this
                // message.
                error = $"Error parsing {request} response: {e.Message}" + Environment.NewLine;
            }
            // Errors are shown only during a periodic walk.
            if (PerformingPeriodicGetApplications && !string.IsNullOrEmpty(error))
            {
                MainWindow.AddTabWindowMessage(error, MainWindow.DisplayMessageType.Append,
                    MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error);
            }
        }

        /// <summary>
        /// Starts the child-application walk for the active application, resetting its counter
        /// first; with no active application nothing is sent.
        /// </summary>
        public void GetChildApplications()
        {
            const TRequest request = TRequest.UserREQ_GetChildFirstApplication;
            _childApplicationCount = 0;
            if (!UnsupportedFunction(request))
            {
                if (!string.IsNullOrEmpty(_activeApplication))
                    PerformDirectRequest(request, AMProtocol.PrepareRequest(request, _activeApplication), ParseGetChildApplication);
            }
            else
                ReportUnsupportedFunction(request, MainWindow.TextColorType.Attention);
        }
    }
}
