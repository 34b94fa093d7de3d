/*
 * Runs one command-line tunable retrieval synchronously inside the constructor. The steps are:
 * check the control's fingerprint, connect, retrieve, save a .tc file and disconnect. Session and
 * RetrieveTunables report back through UpdateConnectState and two callbacks, which set the _failed
 * and _partial flags and signal the two AutoResetEvents the constructor waits on. Results are
 * printed as Success:, Partial Failure: or Failure: lines through ConsoleTrace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Linq;
using Obtanix.Sid.Descriptors;
using Obtanix.Sid;
using Obtanix.Utility;

namespace WinPanel.ViewModels
{
    public class MainWindowViewModel
    {
        /// <summary>
        /// The password is the Base64 text produced by CommandLineCredentialEncryption.Encrypt and
        /// is decrypted just before connecting.
        /// </summary>
        public MainWindowViewModel(string ipAddress, string userName, string password, string outputFileName)
        {
            Trace.WriteLine(null);
            TraceLogWriter.Instance.WriteLine(Program.Version);
            ConsoleTrace("Start Tunable Retrieval for control " + ipAddress);
            _outputFileName = outputFileName;
            string controlID = Connection.CheckFingerprint(ipAddress, "WinPanel_cmd", out var context, out var report);
            // A non-null context means the fingerprint was not recognized, so retrieval stops
            // before any session is created.
            if (context != null)
            {
                report(false, false);
                ConsoleTrace(null);
                ConsoleTrace($"Failure: Control {ipAddress} has unrecognized fingerprint; aborting tunable retrieval\nIf fingerprint can be trusted, establish interactive connection and cache it");
                return;
            }
            var session = new Session(this);
            session.Connect(ipAddress, new Session.Credentials.NonExpiring(userName, CommandLineCredentialEncryption.Decrypt(password), false), controlID);
            // UpdateConnectState sets _connected for both Connected and Failed, so waking up does
            // not mean success, and _failed decides. With no signal within 30 seconds, the run
            // ends.
            if (!_connected.WaitOne(30000))
            {
                ConsoleTrace(null);
                ConsoleTrace($"Failure: Timed out connecting to {ipAddress}; aborting tunable retrieval\nPlease verify the IP address and make sure an application is running on the control");
                return;
            }
            if (_failed)
            {
                session.Disconnect();
                ConsoleTrace(null);
                ConsoleTrace($"Failure: Connection to control {ipAddress} failed; aborting tunable retrieval");
                return;
            }
            // The outcome arrives through TunableRetrievalFinished, SaveTunableList or a
            // Reconnecting state, and each of these can set _tunableRetrievalFinished.
            new RetrieveTunables(session, TunableRetrievalFinished, SaveTunableList);
            if (!_tunableRetrievalFinished.WaitOne(ONE_HOUR)) 
            {
                session.Disconnect();
                ConsoleTrace(null);
                ConsoleTrace($"Failure: Timed out retrieving tunablesfrom control {ipAddress}; no file written");
                return;
            }
            if (_failed)
            {
                session.Disconnect();
                ConsoleTrace(null);
                ConsoleTrace($"Failure: Tunable retrieval from control {ipAddress} failed; no file written");
                return;
            }
            session.Disconnect();
            if (_partial) ConsoleTrace($"Partial Failure: Incomplete set of tunables retrieved from control {ipAddress}");
            else ConsoleTrace($"Success: All tunables retrieved from control {ipAddress}");
        }
        /// <summary>
        /// Wait limit in milliseconds: 60 * 60 * 1000 = 3,600,000.
        /// </summary>
        const int ONE_HOUR = 60 * 60 * 1000;

        /// <summary>
        /// These members have empty bodies, so calls to them here change nothing.
        /// </summary>
        public void ResetProgress() { }

        public void StartProgressPhase(long totalProgress, double endPercent) { }

        public void SetProgress(long progress) { }

        public void InitBrowseTree() { }

        public void CreateBrowseTree(List<ParameterName> parameterNames) { }

        public void UpdateIPAddress(string ipAddress) { }

        public void UpdateControlID(string controlID) { }

        public void UpdateIOLock(bool locked) { }

        public void DispatchCacheSubscribedParameters() { }

        public void ResubscribeParameters(Action resume) { }

        public void SuspensionUpdated() { }

        /// <summary>
        /// Traces '&lt;category&gt;: &lt;message&gt;' under source as the trace category, indenting
        /// continuation lines by three spaces.
        /// </summary>
        public static void ReportMessage(string message, Message.Category messageCategory, string source)
        {
            Trace.WriteLine($"{messageCategory}: {Message.Indent(message)}", source);
        }

        /// <summary>
        /// extendedMessage is not used; only the short message is traced.
        /// </summary>
        public static void ReportMessage(string message, string extendedMessage, Message.Category messageCategory, string source)
        {
            ReportMessage(message, messageCategory, source); 
        }

        public const string FAILURE = "Failure:";
        /// <summary>
        /// Always writes to the trace, and echoes to the console only when Program.Verbose is
        /// false.
        /// </summary>
        public static void ConsoleTrace(string msg)
        {
            Trace.WriteLine(msg);
            if (!Program.Verbose)
                Console.WriteLine(msg);
        }
        public void UpdateConnectState(Session.ConnectState connectState, string ipAddress, string controlID)
        {
            switch (connectState)
            {
                case Session.ConnectState.Connecting:
                    break;
                case Session.ConnectState.Initializing:
                    break;
                case Session.ConnectState.Connected:
                    _connected.Set();
                    break;
                // A reset during retrieval counts as failure and releases the constructor's
                // retrieval wait at once, instead of after an hour.
                case Session.ConnectState.Reconnecting:
                    Trace.WriteLine("Tunable retrieval failed (connecton was reset)");
                    _failed = true;
                    _tunableRetrievalFinished.Set();
                    break;
                case Session.ConnectState.Disconnected:
                    break;
                case Session.ConnectState.Failed:
                    // Failure also sets _connected, so the connect wait returns early and the
                    // constructor sees _failed.
                    _failed = true;
                    _connected.Set();
                    break;
            }
        }

        /// <summary>
        /// A null createList means nothing can be saved, so the run fails. Otherwise createList
        /// runs, and the retrieval wait stays pending until another caller, such as
        /// SaveTunableList, sets it.
        /// </summary>
        void TunableRetrievalFinished(string controlID, string ipAddress, string report, bool partial, Action createList)
        {
            ConsoleTrace(report);
            _partial = partial;
            if (createList == null)
            {
                _failed = true;
                _tunableRetrievalFinished.Set();
                return;
            }
            createList();
        }

        void SaveTunableList(TunableList list, string name)
        {
            string fileName = string.Empty; 
            try
            {
                // Without an output name, the list goes to the cache directory under its own name.
                // EnsureExtension then appends .tc unless the name already ends with it in any
                // letter case; for example, out becomes out.tc.
                fileName = _outputFileName ?? Path.Combine(TC2_0_File.CacheDirectory, name);
                fileName = FilePath.EnsureExtension(fileName, ".tc");
                TC2_0_File.Write(fileName, list);
                ConsoleTrace("Tunable list was written to file '" + fileName + "'");
            }
            catch (Exception err)
            {
                ConsoleTrace("An exception ocurred writing tunable list '" + fileName + "':\n" + err.Message);
                _failed = true;
            }
            finally
            {
                // The event is signalled even after an exception, so the constructor is not left
                // waiting out the hour on a failed write.
                _tunableRetrievalFinished.Set();
            }
        }

        /// <summary>
        /// Auto-reset: each Set releases one WaitOne and then resets the event.
        /// </summary>
        readonly AutoResetEvent _connected = new AutoResetEvent(false);
        readonly AutoResetEvent _tunableRetrievalFinished = new AutoResetEvent(false);
        bool _failed = false;
        bool _partial = false;
        readonly string _outputFileName;
    }
}
