/*
 * Sends module requests to a connected control and parses the replies, for two control families:
 * Vx, where a module is addressed by slot, and XT, where it is addressed by chassis and slot. Each
 * Get or Update method builds a request with AMProtocol.PrepareRequest and passes it to
 * PerformDirectRequest along with a Parse callback, which later receives the request kind, result
 * code and reply strings plus the chassis and slot it was given. Most parsers first check the
 * request kind, call RegisterSupport, then store data in shared state (_moduleTypeDictionary,
 * _moduleUpdateDictionary, _chassisModules, _slotCounts, _xtChassis, the file progress fields) or
 * forward it to ModuleExplorer. The multi-module walks are chained: each parser issues the request
 * for the next slot or chassis, and FinishChainedRequest is called once nothing is left. The XT
 * name walk depends on _xtChassis, set by GetXtChassis or ParseGetChassis, and on _chassisModules,
 * filled by ParseGetXtModules, so those must run first.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Net.Sockets;
using System.Security.Cryptography;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

using SecureShell;

using ZalvaniaManager.Models;
using BelroVia.Views;

namespace ZalvaniaManager {
    public partial class ControlInterface: IDisposable {

/* * * * * * * * * * * * * * * *
 *     Version 6 XVM Control   *
 * * * * * * * * * * * * * * * */

        private void ParseGetVxModuleName(AMService.TRequest request, AMService.RequestResult result, List<string> returnValues, int requestedChassis, int requestedSlot)
        {
            // A reply for a different request kind is only logged as a collision, so a stray reply
            // can never be stored as a module name or advance the slot walk.
            if (request != AMService.TRequest.REQ_GetIOModuleName) {
                LogRequestCollision(AMService.TRequest.REQ_GetIOModuleName, request);
                return;
            }

            // Support is registered before the result is inspected, so failed replies are recorded
            // as well as successful ones.
            RegisterSupport(request, result);
            try {
                string getVxModuleResult = "";
                // Three outcomes are stored: the reported name on success, a fixed placeholder on
                // CMD_FAILED, and "<error>" for any other result code.
                if (result == AMService.RequestResult.REQ_SUCCESS) {
                    // The module name is the first reply string; an empty reply makes First throw,
                    // which the catch below reports.
                    getVxModuleResult = returnValues.First();
                    if (MainWindow.VerboseMessages)
                        MainWindow.AddTabWindowMessage($"{INDENT(request)}Got module name for \"{VxSlotName(requestedSlot)}\": \"{returnValues.First()}\".{Environment.NewLine}",
                            MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Default);
                }
                else if (result == AMService.RequestResult.CMD_FAILED) {
                    //This is not considered an error, and is normal behavior when the slot is empty.
                    getVxModuleResult = "<Unidentified VME module>";
                } else {
                    // Every other result code still gets an entry, so each slot the walk passes
                    // ends up with a value in the dictionary.
                    getVxModuleResult = "<error>";
                }

                //Save the result and move on to the next module.
                var locationKey = new Tuple<int, int>(requestedChassis, VxSlotNumber(requestedSlot));
                // The key uses VxSlotNumber(requestedSlot), while ModuleClass reads the class
                // number from _chassisModules at the raw requestedSlot index; an existing entry
                // for the same location is overwritten.
                _moduleTypeDictionary[locationKey] = new Tuple<int, string>(ModuleClass(requestedChassis, requestedSlot), TrimModuleTypeName(getVxModuleResult));
                // The pre-increment moves to the next slot, and the walk goes on while that slot
                // is at most LastPopulatedVxSlot. Example: if the last populated slot is 5,
                // storing slot 5 makes requestedSlot 6 and the else branch ends the chain.
                if (++requestedSlot <= LastPopulatedVxSlot(requestedChassis)) {
                    // Blocks the calling thread for 10 ms before the next name request is sent.
                    Thread.Sleep(10);
                    GetNextVxModuleNames(requestedChassis, requestedSlot);
                } else {    //All modules names have been retreived.
                    // Once the chain is finished, the update-status table is rebuilt from every
                    // stored module type.
                    FinishChainedRequest(request);
                    // Clearing first makes the update table hold exactly the locations in
                    // _moduleTypeDictionary, with nothing left from an earlier scan.
                    _moduleUpdateDictionary.Clear();
                    foreach (var key in _moduleTypeDictionary.Keys) {
                        // Only on SSH_SFTP connections are IO and CP modules marked
                        // NeedToBeUpdated; all other classes, and every module on other connection
                        // types, are marked IrrelevantModule.
                        if (ConnectType == CS_CONNECT_TYPE.SSH_SFTP) {
                            // Interface_.ModuleClass is given the stored (class, name) tuple, not
                            // the chassis and slot.
                            switch (Interface_.ModuleClass(_moduleTypeDictionary[key])) {
                                case (int)ModuleClasses.IO: _moduleUpdateDictionary.Add(key, (int)MainWindow.ModuleUpdateStatus.NeedToBeUpdated); break;
                                case (int)ModuleClasses.CP: _moduleUpdateDictionary.Add(key, (int)MainWindow.ModuleUpdateStatus.NeedToBeUpdated); break;
                                default: _moduleUpdateDictionary.Add(key, (int)MainWindow.ModuleUpdateStatus.IrrelevantModule); break;
                            }
                        } else
                            _moduleUpdateDictionary.Add(key, (int)MainWindow.ModuleUpdateStatus.IrrelevantModule);
                    }
                }
            } catch (Exception e) {
                        // The slot shown is requestedSlot, which may already have been incremented
                        // by the time the exception is thrown.
                        MainWindow.AddTabWindowMessage($"Failed reading module[{requestedSlot}] name: {e.Message}",
                            MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error);
            }
        }

        /// <summary>
        /// The request carries only the slot and file list; chassis is passed only so the parser
        /// can report the outcome to ModuleExplorer for the right location.
        /// </summary>
        public void UpdateVxModule(int chassis, int slot, string fileList)
        {
            AMService.TRequest request = AMService.TRequest.REQ_UpdateIOModule;
            byte[] requestContents = AMProtocol.PrepareRequest(request, slot, fileList);
            PerformDirectRequest(request, requestContents, ParseUpdateVxModule, chassis, slot);
        }

        /// <summary>
        /// Success only tells ModuleExplorer that the update has begun; its progress is read later
        /// by polling with GetUpdateVxModuleStatus.
        /// </summary>
        private void ParseUpdateVxModule(AMService.TRequest request, AMService.RequestResult result, List<string> returnValues, int requestedChassis, int requestedSlot)
        {
            string message;
            if (request != AMService.TRequest.REQ_UpdateIOModule) {
                LogRequestCollision(AMService.TRequest.REQ_UpdateIOModule, request);
                return;
            }

            RegisterSupport(request, result);
            if (result == AMService.RequestResult.REQ_SUCCESS) {
                ModuleExplorer.ModuleUpdateCommenced(requestedChassis, requestedSlot);
            }
            else {
                // One message text is reused for the log, the dialog and ModuleExplorer, so all
                // three show the same failure.
                message = $"{request}({VxSlotName(requestedSlot)}) failed: {result}{ErrorMessage(returnValues)}{Environment.NewLine}";
                MainWindow.AddTabWindowMessage(message,
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error);
                // The dialog needs a parent window; the log entry and ModuleExplorer are told
                // about the failure even when there is none.
                if (_parentWindow != null) {
                    MessageBox.Show(_parentWindow, message, "Module explorer",
                        MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Forbidden);
                }
                ModuleExplorer.ModuleUpdateFailed(requestedChassis, requestedSlot, message);
            }
        }

        /// <summary>
        /// Polls a Vx update once; each call sends one status request, and repeated polling is left
        /// to the caller.
        /// </summary>
        public void GetUpdateVxModuleStatus(int chassis, int slot)
        {
            AMService.TRequest request = AMService.TRequest.REQ_GetUpdateIOModuleStatus;
            byte[] requestContents = AMProtocol.PrepareRequest(request, slot);
            PerformDirectRequest(request, requestContents, ParseGetUpdateVxModuleStatus, chassis, slot);
        }

        /// <summary>
        /// The reply is colon-separated: phase number, position, length, and an optional file name
        /// in the fourth field. Progress percent is kept in the shared _fileStartPos, _filePercent
        /// and _progressFilename fields across polls.
        /// </summary>
        private void ParseGetUpdateVxModuleStatus(AMService.TRequest request, AMService.RequestResult result, List<string> returnValues, int requestedChassis, int requestedSlot)
        {
            string message;
            if (request != AMService.TRequest.REQ_GetUpdateIOModuleStatus) {
                LogRequestCollision(AMService.TRequest.REQ_GetUpdateIOModuleStatus, request);
                return;
            }

            RegisterSupport(request, result);
            if (result == AMService.RequestResult.REQ_SUCCESS) {
                string updateState = "Unknown";
                // Split without RemoveEmptyEntries keeps empty fields, so field positions stay
                // fixed even when a value is blank.
                string[] states = returnValues[0].Split(':');

                // At least two fields are required; a shorter reply goes to the "Unexpected
                // response" branch.
                if (states.Length >= 2) {
                    // The file name is the fourth field; when absent it is empty and no name is
                    // added to the label.
                    string filename = (states.Length > 3) ? states[3] : "";
                    int intState;
                    // If the phase field is not an integer, updateState stays "Unknown" and the
                    // progress fields are untouched, but the status is still forwarded below.
                    if (int.TryParse(states[0], out intState)) {
                        // The label comes from the ModuleExplorer.UpdatePhases enum, while the
                        // switch compares against AMService.UpdatePhase values.
                        updateState = ((ModuleExplorer.UpdatePhases)intState).ToString();
                        switch (intState) {
                            case (int)AMService.UpdatePhase.Unknown:
                            case (int)AMService.UpdatePhase.Failed:
                            case (int)AMService.UpdatePhase.Completed:
                            case (int)AMService.UpdatePhase.Reset:
                                // Any terminal or unknown phase clears the baseline. UNSET_POS marks
                                // that no file is being tracked, so the next transfer starts fresh.
                                _fileStartPos = UNSET_POS;
                                _filePercent = 0;
                                break;
                            // During transfer the percent is measured from the position at which
                            // the current file was first seen, not from zero.
                            case (int)AMService.UpdatePhase.TransferingFiles:
                                { int position;
                                    int length;
                                    // Position is the second field and total length the third;
                                    // either failing to parse throws below.
                                    if ((int.TryParse(states[1], out position)) && (int.TryParse(states[2], out length))) {
                                        // A new file name resets the baseline to the current
                                        // position, so the first poll for each file reports 0
                                        // percent.
                                        if (_progressFilename != filename) {
                                            _fileStartPos = position;
                                            _filePercent = 0;
                                            _progressFilename = filename;
                                        }
                                        else
                                            _filePercent = (int) (((double)position - _fileStartPos) / (length - _fileStartPos) * 100);
                                    } else {
                                        // Nothing in this method catches this exception, so it
                                        // leaves through the caller of the parser.
                                        throw new Exception("Improper " + updateState + " state response: " + returnValues[0]);
                                    }
                                }
                                break;
                            // Phase numbers outside the listed cases also throw, so no status is
                            // forwarded for them.
                            default: throw new Exception($"Unrecognized update state: {intState}");
                        }
                    }

                    if (MainWindow.VerboseMessages) {
                        MainWindow.AddTabWindowMessage($"{request}({requestedChassis}{requestedSlot}) returned \"{returnValues[0]}\"{Environment.NewLine}",
                            MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Default);
                    }
                    // The name is quoted and given a leading space so it can be appended to the
                    // phase label, e.g. TransferingFiles followed by the quoted file name.
                    if (!string.IsNullOrEmpty(filename))
                        filename = " \"" + filename + "\"";
                    // The raw phase field is passed through with the shared _filePercent; for
                    // phases other than transfer this is whatever the reset or last poll left in
                    // it.
                    ModuleExplorer.ReceiveUpdateStatus(requestedChassis, requestedSlot, states[0], _filePercent.ToString(), updateState + filename);
                } else {
                    // ToQuotedString joins the reply strings with ':' so the whole unexpected
                    // reply appears in the message.
                    message = $"Unexpected response to {request}: {ToQuotedString(returnValues, ':')}.{Environment.NewLine}";
                    MainWindow.AddTabWindowMessage(message, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
                }
            } else {
                // A failed request is only logged; ModuleExplorer is not told, unlike a failed
                // update start.
                message = $"{request}({requestedChassis},{requestedSlot}) failed: {result}{ErrorMessage(returnValues)}{Environment.NewLine}";
                MainWindow.AddTabWindowMessage(message,
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error);
            }
        }

/* * * * * * * * * * * * * * * *
 *     Version 5 XT Control    *
 * * * * * * * * * * * * * * * */
        private bool ContriveBetterModuleResponsesForWeltatro  { get => (false); }

        /// <summary>
        /// Stores one chassis's colon-separated list of module type numbers, then moves to the next
        /// chassis whose _xtChassis entry is "1". The trailing int parameter is not read.
        /// </summary>
        private void ParseGetXtModules(AMService.TRequest request, AMService.RequestResult result, List<string> returnValues, int chassis, int a)
        {

            if (request != AMService.TRequest.UserREQ_GetModules) {
                LogRequestCollision(AMService.TRequest.UserREQ_GetModules, request);
                return;
            }

            RegisterSupport(request, result);
            if (result == AMService.RequestResult.REQ_SUCCESS) {
                if (MainWindow.VerboseMessages) {
                    MainWindow.AddTabWindowMessage($"{INDENT(request)}{request}({chassis}) returned {ToQuotedString(returnValues, ':')}{Environment.NewLine}",
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Default);
                }

                // The raw string is kept because GetNextXTModuleNames and ModuleClass split it
                // again later by slot index.
                _chassisModules[chassis] = returnValues.First();
                // RemoveEmptyEntries drops blank fields, so the slot count is the number of
                // non-empty entries.
                string[] thisChassisModules = _chassisModules[chassis].Split(":", StringSplitOptions.RemoveEmptyEntries);
                _slotCounts[chassis] = thisChassisModules.Length;

                // With exactly 16 fields and a raw string ending in ":0:", the last entry is not
                // counted. Example: "...:3:0:" splits into 16 fields but _slotCounts becomes 15.
                if (_slotCounts[chassis] == 16) {
                    if (_chassisModules[chassis].EndsWith(":0:")) {
                        _slotCounts[chassis] = 15;
                    }
                }

                //Go look for modules in the next XT chassis. 
                for (int i = chassis + 1; i < _xtChassis.Length; i++) {
                    // Only chassis marked "1" are queried. Returning here hands the chain to
                    // GetXtModules, so FinishChainedRequest below runs only after the last such
                    // chassis or after a failure.
                    if (!string.IsNullOrEmpty(_xtChassis[i]) && (_xtChassis[i] == 1.ToString())) {
                        GetXtModules(i);
                        return;
                    }
                }
            }
            else {
                // A failure stops the walk: no later chassis is queried and the chain is finished
                // below.
                var message = $"{request}({chassis}) failed: {result}{ErrorMessage(returnValues)}{Environment.NewLine}";
                MainWindow.AddTabWindowMessage(message,
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error);

                // The dialog is shown only when a parent window is set.
                if (_parentWindow != null) {
                    MessageBox.Show(_parentWindow, message, "Module explorer",
                        MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Forbidden);
                }
            }
            // Reached after a failure or when no later chassis is marked "1".
            FinishChainedRequest(request);

        }
        /// <summary>
        /// Asks one chassis at a time; 0 is passed as the slot because the reply covers the whole
        /// chassis.
        /// </summary>
        private void GetAreXtModulesUpToDate(int chassis)
        {
            AMService.TRequest request = AMService.TRequest.UserREQ_AreModulesUpToDate;
            byte[] requestContents = AMProtocol.PrepareRequest(request, chassis);
            PerformDirectRequest(request, requestContents, ParseAreXTModulesUpToDate, chassis, 0);
        }

        /// <summary>
        /// Fills _moduleUpdateDictionary for one chassis, then chains to the next chassis index.
        /// The last parameter is not read.
        /// </summary>
        private void ParseAreXTModulesUpToDate(AMService.TRequest request, AMService.RequestResult result, List<string> returnValues, int chassis, int _1)
        {
            if (request != AMService.TRequest.UserREQ_AreModulesUpToDate) {
                LogRequestCollision(AMService.TRequest.UserREQ_AreModulesUpToDate, request);
                return;
            }

            RegisterSupport(request, result);
            if (result == AMService.RequestResult.REQ_SUCCESS) {
                if (MainWindow.VerboseMessages) {
                    MainWindow.AddTabWindowMessage($"{INDENT(request)}{request} returned \"{returnValues.First()}\"{Environment.NewLine}",
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Default);
                }
                // Each non-empty field is one slot's status number, and its position in the list
                // is used as the slot index.
                string[] thisModuleUpdateStatus = returnValues.First().Split(":", StringSplitOptions.RemoveEmptyEntries);
                for (int slot = 0; slot < thisModuleUpdateStatus.Length; slot++) {
                    Tuple<int, int> locationKey = new Tuple<int, int>(chassis, slot);
                    // A field that is not a number is stored as 0, the TryParse default.
                    int.TryParse(thisModuleUpdateStatus[slot], out int statusKey);
                    _moduleUpdateDictionary[locationKey] = statusKey;
                    // ShowModuleUpdatesAvailable is called once for every slot needing an update,
                    // so it may run several times per chassis.
                    if (statusKey == (int)MainWindow.ModuleUpdateStatus.NeedToBeUpdated)
                        MainWindow.ShowModuleUpdatesAvailable();
                }
            }

            // The body returns on its first pass, so this acts as a single step to the next
            // chassis index. It runs after failures too and does not check whether that chassis is
            // marked "1".
            while (++chassis < _xtChassis.Length) {
                GetAreXtModulesUpToDate(chassis);
                return;
            }
            // Finishes the chain only after the last chassis index has been answered.
            FinishChainedRequest(request);
        }

        /// <summary>
        /// Walks the XT slots of each chassis marked "1". Control entries are skipped without a
        /// request; known module classes get a name request whose parser continues the walk.
        /// </summary>
        private void GetNextXTModuleNames(int requestedChassis, int requestedSlot)
        {
            AMService.TRequest request = AMService.TRequest.UserREQ_GetModuleName;

            // _chassisModules for this chassis must already be set by ParseGetXtModules, otherwise
            // the split has nothing to read.
            string[] thisControlsModules = _chassisModules[requestedChassis].Split(":", StringSplitOptions.RemoveEmptyEntries);
            // Past the last entry, or on an empty field, the walk moves to the next chassis marked
            // "1" at slot 0; if there is none, the chain is finished.
            if ((requestedSlot >= thisControlsModules.Length) || string.IsNullOrEmpty((thisControlsModules[requestedSlot]))) {
                while (++requestedChassis < _xtChassis.Length) {
                    if (_xtChassis[requestedChassis] == (1.ToString())) {
                        GetNextXTModuleNames(requestedChassis, 0);
                        return;
                    }
                }
                FinishChainedRequest(request);
            }
            else if (int.TryParse(thisControlsModules[requestedSlot], out int moduleType)) {
                try {
                    switch ((ModuleClasses)moduleType) {
                        case ModuleClasses.Control:
                            // Control slots are skipped by recursing straight to the next slot, so
                            // consecutive Control entries cost no round trip.
                            if (++requestedSlot <= thisControlsModules.Length) {
                                GetNextXTModuleNames(requestedChassis, requestedSlot);
                            }
                            else if (++requestedChassis < _xtChassis.Length) {
                                GetNextXTModuleNames(requestedChassis, 0);
                            }
                            break;
                        case ModuleClasses.IO:
                        case ModuleClasses.CG:
                        case ModuleClasses.CPT:
                        case ModuleClasses.IA:
                        case ModuleClasses.CP:
                            // The XT name request carries chassis and slot as a two-element list.
                            byte[] requestContents = AMProtocol.PrepareRequest(request, new List<int> { requestedChassis , requestedSlot });
                            PerformDirectRequest(request, requestContents, ParseGetNextXTModuleName, requestedChassis, requestedSlot);
                            break;
                        default:
                            // An unknown type number throws and is caught below, which ends the
                            // chain and clears the wait cursor.
                            throw new Exception($"Unexpected module type number ({moduleType})!");
                    }
                }
                catch (Exception e) {
                        MainWindow.AddTabWindowMessage($"Unexpected module type ({thisControlsModules[requestedSlot]}): {e.Message}{Environment.NewLine}",
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error);
                    // Finishing here and clearing the wait cursor keep the UI from waiting on a
                    // walk that will not continue.
                    FinishChainedRequest(request);
                    SetWaitCursor(false);
                }
            }
        }

        /// <summary>
        /// Only CR, LF and space are trimmed, from both ends; tabs and other whitespace stay.
        /// </summary>
        private static string TrimModuleTypeName(string value) { return (value.Trim(new char[] { '\r', '\n', ' ' })); }

        /// <summary>
        /// Returns the module type number stored for that slot index in _chassisModules; a
        /// non-numeric entry yields 0, and an index past the end throws.
        /// </summary>
        private int ModuleClass(int chassis, int slot) {
            string[] thisChassisModules = _chassisModules[chassis].Split(":", StringSplitOptions.RemoveEmptyEntries);
            int.TryParse(thisChassisModules[slot], out int moduleType);
            return (moduleType);
        }

        /// <summary>
        /// Unlike the other parsers, there is no request-kind check here before the name is stored.
        /// </summary>
        private void ParseGetNextXTModuleName(AMService.TRequest request, AMService.RequestResult result, List<string> returnValues, int requestedChassis, int requestedSlot)
        {
            var locationKey = new Tuple<int, int>(requestedChassis, requestedSlot);

            RegisterSupport(request, result);
            if (result == AMService.RequestResult.REQ_SUCCESS) {
                if (MainWindow.VerboseMessages) {
                    MainWindow.AddTabWindowMessage($"{INDENT(request)}{request}({requestedChassis},{requestedSlot}) returned {ToQuotedString(returnValues, ':')}{Environment.NewLine}",
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Default);
                }
                // The stored tuple pairs the class number read back from _chassisModules with the
                // trimmed name.
                _moduleTypeDictionary[locationKey] = new Tuple<int, string>(ModuleClass(requestedChassis, requestedSlot), TrimModuleTypeName(returnValues.First()));
                // The next slot is requested here after a successful reply. After a failure the
                // walk carries on with the next slot in the branch below.
                if (requestedSlot + 1 < _chassisModules[requestedChassis].Length) {
                    GetNextXTModuleNames(requestedChassis, ++requestedSlot);
                }
            }
            else {
                var message = $"{request}({requestedChassis},{requestedSlot}) failed: {result}{ErrorMessage(returnValues)}{Environment.NewLine}";
                MainWindow.AddTabWindowMessage(message,
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error);
                // After a failure the slot is skipped and the walk goes on, so one bad module does
                // not stop the scan.
                GetNextXTModuleNames(requestedChassis, requestedSlot + 1);
            }
        }

        /// <summary>
        /// Asks for a single module's name; the answer goes to ModuleExplorer and is not stored in
        /// _moduleTypeDictionary.
        /// </summary>
        public void GetXTModuleName(int chassis, int slot)
        {
            AMService.TRequest request = AMService.TRequest.UserREQ_GetModuleName;
            byte[] requestContents = AMProtocol.PrepareRequest(request, new List<int> { chassis, slot });
            PerformDirectRequest(request, requestContents, ParseGetXTModuleName, chassis, slot);
        }

        /// <summary>
        /// Forwards the trimmed name to ModuleExplorer; failures are only logged, so ModuleExplorer
        /// receives nothing for that slot.
        /// </summary>
        private void ParseGetXTModuleName(AMService.TRequest request, AMService.RequestResult result, List<string> returnValues, int requestedChassis, int requestedSlot)
        {
            if (request != AMService.TRequest.UserREQ_GetModuleName) {
                LogRequestCollision(AMService.TRequest.UserREQ_GetModuleName, request);
                return;
            }

            RegisterSupport(request, result);
            if (result == AMService.RequestResult.REQ_SUCCESS) {
                if (MainWindow.VerboseMessages) {
                    MainWindow.AddTabWindowMessage($"{request}({requestedChassis},{requestedSlot}) returned {ToQuotedString(returnValues, ':')}{Environment.NewLine}",
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Default);
                }
                ModuleExplorer.ReceiveModuleTypeName(requestedChassis, requestedSlot, TrimModuleTypeName(returnValues.First()));
            }
            else {
                var errorMessage = $"{request}({requestedChassis},{requestedSlot}) failed: {result}{ErrorMessage(returnValues)}{Environment.NewLine}";
                MainWindow.AddTabWindowMessage(errorMessage,
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error);
            }
        }

        /// <summary>
        /// Starts an XT module update; the request carries chassis and slot as a list.
        /// </summary>
        public void UpdateXTModule(int chassis, int slot)
        {
            AMService.TRequest request = AMService.TRequest.UserREQ_UpdateModule;
            byte[] requestContents = AMProtocol.PrepareRequest(request, new List<int>() {chassis , slot });
            PerformDirectRequest(request, requestContents, ParseUpdateXTModule, chassis, slot);
        }

        private void ParseUpdateXTModule(AMService.TRequest request, AMService.RequestResult result, List<string> returnValues, int requestedChassis, int requestedSlot)
        {
            string message;
            if (request != AMService.TRequest.UserREQ_UpdateModule) {
                LogRequestCollision(AMService.TRequest.UserREQ_UpdateModule, request);
                return;
            }

            RegisterSupport(request, result);
            if (result == AMService.RequestResult.REQ_SUCCESS) {
                // FirstOrDefault yields null for an empty reply, which IsNullOrEmpty treats as
                // empty, so an empty reply gives the "succeeded" message.
                if (!string.IsNullOrEmpty(returnValues.FirstOrDefault()))
                    message = $"{request}({requestedChassis},{requestedSlot}) returned {ToQuotedString(returnValues, ':')}\".{Environment.NewLine}";
                else
                    message = $"{request}({requestedChassis},{requestedSlot}) succeeded.{Environment.NewLine}";

                // Without verbose output the message goes to the application log instead of the
                // window.
                if (MainWindow.VerboseMessages) {
                    MainWindow.AddTabWindowMessage(message, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Default);
                }
                else {
                    Utility.AddToApplicationLog(message);
                }
                BelroVia.Views.ModuleExplorer.ModuleUpdateCommenced(requestedChassis, requestedSlot);
            }
            else {
                message = $"{request}({requestedChassis},{requestedSlot}) failed: {result}{ErrorMessage(returnValues)}{Environment.NewLine}";
                MainWindow.AddTabWindowMessage(message,
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error);
                ModuleExplorer.ModuleUpdateFailed(requestedChassis, requestedSlot, message);
            }
        }


        /// <summary>
        /// Polls one XT update's status; the request is sent only when PrepareRequest returns
        /// non-null.
        /// </summary>
        public void GetUpdateXTModuleStatus(int chassis, int slot) 
        {
            AMService.TRequest request = AMService.TRequest.UserREQ_GetUpdateModuleStatus;
            byte[] requestContents = AMProtocol.PrepareRequest(request, new List<int> {chassis, slot });
            if (requestContents != null)
                PerformDirectRequest(request, requestContents, ParseGetUpdateXTModuleStatus, chassis, slot);
        }

        private void ParseGetUpdateXTModuleStatus(AMService.TRequest request, AMService.RequestResult result, List<string> returnValues, int requestedChassis, int requestedSlot)
        {
            string message;
            if (request != AMService.TRequest.UserREQ_GetUpdateModuleStatus) {
                LogRequestCollision(AMService.TRequest.UserREQ_GetUpdateModuleStatus, request);
                return;
            }

            RegisterSupport(request, result);
            if (result == AMService.RequestResult.REQ_SUCCESS) {
                // The XT reply is passed straight through without parsing. Its first three fields
                // fill the same ReceiveUpdateStatus positions the Vx parser fills with phase,
                // percent and label.
                string[] states = returnValues[0].Split(':');
                if (states.Length >= 3) {
                    BelroVia.Views.ModuleExplorer.ReceiveUpdateStatus(requestedChassis, requestedSlot, states[0], states[1], states[2]);
                }
                else {
                    message = "Unexpected response to GetUpdateXTModuleStatus: " + ToQuotedString(returnValues, ':') + "." + Environment.NewLine;
                    MainWindow.AddTabWindowMessage(message, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
                }
            }
            else {
                message = $"{request}({requestedChassis},{requestedSlot}) failed: {result}{ErrorMessage(returnValues)}{Environment.NewLine}";
                MainWindow.AddTabWindowMessage(message,
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error);
                // ModuleExplorer receives the raw result code for the failed status request.
                ModuleExplorer.ModuleStatusUpdateFailed(requestedChassis, requestedSlot, result);
            }
        }

/* * * * * * * * * * * * * * * * * * * * * * * * * *
 * Retrieving general control information -- XTv5 *
 * * * * * * * * * * * * * * * * * * * * * * * * * */

        private void GetXtChassis()
        {
            // Chassis discovery is used only when the control reports support for it.
            AMService.TRequest request = AMService.TRequest.UserREQ_GetChassis;
            if (SupportedFunction(request)) {
                byte[] requestContents = AMProtocol.PrepareRequest(request);
                PerformDirectRequest(request, requestContents, ParseGetChassis, 0, 0);
            }
            else {  //Older V5 control. Assume there's only one chassis.
                // Without chassis support, a single entry "1" makes the walkers treat chassis 0 as
                // the only XT chassis.
                _xtChassis = new string[] { 1.ToString() };
            }
        }

        /// <summary>
        /// Replaces _xtChassis with the control's list, one string per chassis; the walkers visit
        /// only entries equal to "1".
        /// </summary>
        public void ParseGetChassis(AMService.TRequest request, AMService.RequestResult result, List<string> returnValues, int chassis, int a)
        {
            if (request != AMService.TRequest.UserREQ_GetChassis) {
                LogRequestCollision(AMService.TRequest.UserREQ_GetChassis, request);
                return;
            }

            RegisterSupport(request, result);
            if (result == AMService.RequestResult.REQ_SUCCESS) {
                if (MainWindow.VerboseMessages) {
                    MainWindow.AddTabWindowMessage($"{request} successfully returned {ToQuotedString(returnValues, ':')}{Environment.NewLine}",
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Default);
                }
                // RemoveEmptyEntries drops blank fields, so the array length is the number of
                // non-empty chassis entries.
                _xtChassis = returnValues.First().Split(":", StringSplitOptions.RemoveEmptyEntries);
                // When the first entry is not "1", only a warning is logged; _xtChassis is kept
                // exactly as returned.
                if (_xtChassis[0] != 1.ToString()) {
                    MainWindow.AddTabWindowMessage(
                        $"AppManager currently assumes that were will always be an XT chassis in the first position (\"chassis[0]]\")." + Environment.NewLine +
                        $".Treating the first chassis as an XT." + Environment.NewLine,
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Attention);
                }
            }
            else {
            // On failure _xtChassis keeps its previous value.
            MainWindow.AddTabWindowMessage($"{request}({chassis}) failed: {result}{ErrorMessage(returnValues)}{Environment.NewLine}",
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Error);
            }
        }

        /// <summary>
        /// IsLinuxControl selects the chassis-and-slot request or the slot-only Vx request;
        /// fullDetails selects the Full variant of either.
        /// </summary>
        public void RequestModuleDescription(int chassisIndex, int slotIndex, bool fullDetails = false)
        {
            if (IsLinuxControl) {
                AMService.TRequest request = (fullDetails ?
                    AMService.TRequest.UserREQ_GetModuleDescriptionFull : AMService.TRequest.UserREQ_GetModuleDescription);
                byte[] requestContents = AMProtocol.PrepareRequest(request, new List<int> { chassisIndex, slotIndex });
                PerformDirectRequest(request, requestContents, ParseGetXTModuleDescription, chassisIndex, slotIndex);
            }
            else {
                AMService.TRequest request = (fullDetails ?
                    AMService.TRequest.REQ_GetVMEModuleDescriptionFull : AMService.TRequest.REQ_GetVMEModuleDescription);
                byte[] requestContents = AMProtocol.PrepareRequest(request, slotIndex);
                PerformDirectRequest(request, requestContents, ParseGetVxModuleDescription, chassisIndex, slotIndex);
            }
        }

        /// <summary>
        /// Routes the description to the local control-info window when
        /// _controlInfoRequestedLocally is set, otherwise straight to ModuleExplorer.
        /// </summary>
        public void ParseGetXTModuleDescription(AMService.TRequest request, AMService.RequestResult result, List<string> returnValues, int requestedChassis, int requestedSlot)
        {

            RegisterSupport(request, result);
            if (result == AMService.RequestResult.REQ_SUCCESS) {
                if (_controlInfoRequestedLocally) {
                    try {
                        // The description is shown in the control-info window's StackPanel; an
                        // empty reply is passed as "".
                        ReportIOModuleDescription(requestedChassis,
                            returnValues.Count > 0 ? returnValues.First() : "", _controlInfoWindow.StackPanel);
                        _controlInfoBuffer = returnValues.First();
                        // The control-info file is finished only for a non-empty reply, and the
                        // window opens only in interactive mode while ModuleExplorer is not
                        // active.
                        if (!string.IsNullOrEmpty(_controlInfoBuffer)) {
                            FinishControlInfoFile();
                            if (_interactiveControlInfo && !ModuleExplorer.Active) {
                                _controlInfoWindow.Show();
                            }
                        }
                    } catch (Exception e) {
                        // Replace is used rather than Append for this parsing error.
                        MainWindow.AddTabWindowMessage($"Exception parsing module description: \"{e.Message}\"{Environment.NewLine}",
                            MainWindow.DisplayMessageType.Replace, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
                    }
                } else {
                    ReportIOModuleDescription(requestedChassis, returnValues.First(), null);
                }
            }
            else {
                if (_controlInfoRequestedLocally) {
                    MainWindow.AddTabWindowMessage($"{request}({requestedChassis},{requestedSlot}) failed: {result}{ErrorMessage(returnValues)} ...converting to legacy GetControlInfo requests.{Environment.NewLine}",
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ApplicationsTabOnly, MainWindow.TextColorType.Attention);
                    // For a locally requested description, a failure falls back to GetControlInfo
                    // instead of showing an error description.
                    GetControlInfo(true, false, "");
                }
                else {
                    // Otherwise the failure text itself is shown in the description's place.
                    ReportIOModuleDescription(requestedChassis,
                        $"{request}({requestedChassis},{requestedSlot}) failed: {result}{ErrorMessage(returnValues)}", null);
                }
            }
        }

        /// <summary>
        /// Passes the Vx description to ModuleExplorer, editing two known wordings first; a missing
        /// reply gives an empty description.
        /// </summary>
        public void ParseGetVxModuleDescription(AMService.TRequest request, AMService.RequestResult result, List<string> returnValues, int chassisIndex, int slotIndex)
        {

            RegisterSupport(request, result);
            if (result == AMService.RequestResult.REQ_SUCCESS) {
                string msg = "";
                if (returnValues.Count > 0) {
                    msg = returnValues.First();
                    // A reply with "unrecognized" has "This is an " replaced by a phrase naming
                    // the slot, and a period is appended.
                    if (msg.Contains("unrecognized")) {
                        msg = msg.Replace("This is an ", "The module in slot " + VxSlotName(slotIndex) + " is an ") + ".";
                    }
                    else if (msg.EndsWith("not be available")) {
                        // A reply ending in "not be available" only gets a closing period.
                        msg += ".";
                    }
                }
                ReportIOModuleDescription(chassisIndex, msg, null);
            }
            else {
                ReportIOModuleDescription(chassisIndex,
                    $"{request}({VxSlotName(slotIndex)}) failed: {result}{ErrorMessage(returnValues)}", null);
            }
        }

        /// <summary>
        /// Only leading CR and LF are stripped; a null panel lets ModuleExplorer choose where to
        /// show the text.
        /// </summary>
        private static void ReportIOModuleDescription(int chassisIndex, string descriptionString, Avalonia.Controls.StackPanel? targetPanel = null)
        {
            ModuleExplorer.ReceiveModuleDescription(chassisIndex, descriptionString.TrimStart(new char[] { '\r', '\n' }), targetPanel);
        }
    }

}
