/*
 * Manages one session with a control at an IP address. Connect opens a provisional Connection, and
 * its callbacks drive the rest: ConnectionInitiated makes it the active connection and asks for
 * the application identifier, then login (or a security-level fallback) runs, then
 * ConnectionEstablished either resumes an existing parameter namespace or starts building one,
 * with CreateParameters filling the name map from a SID document. Reconnect and Disconnect suspend
 * the connection and polling but keep the namespace, while Failed also clears it. Subscribed
 * parameters are routed by type to a fast polling group, a slower array group or neither.
 * Connection fields are guarded by lock(this), and the string-hash cache is guarded by its own
 * lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using WinPanel.ViewModels;
using Obtanix.Sid.Descriptors;

namespace WinPanel
{
    public class Session
    {
        /// <summary>
        /// States reported to the view model; IsConnected is true only while the last reported
        /// state is Connected.
        /// </summary>
        public enum ConnectState
        {
            Disconnected,
            Connecting,
            Initializing,
            Reconnecting,
            Connected,
            Failed
        }

        /// <summary>
        /// Holds a username and password only as ciphertext and decrypts them on every property
        /// read; subclasses decide when the password expires.
        /// </summary>
        public abstract class Credentials
        {
            private readonly byte[] _uBytes;
            /// <summary>
            /// Not readonly because the Password getter nulls it once Expired, after which the
            /// password is gone for good.
            /// </summary>
            private byte[] _pBytes;

            protected Credentials(string u, string p)
            {
                _uBytes = Encrypt(u);
                _pBytes = Encrypt(p);
            }

            /// <summary>
            /// One static AES instance for every Credentials object; Aes.Create gives it a random
            /// key and IV, so ciphertext from one process run cannot be decrypted in another.
            /// </summary>
            private static readonly SymmetricAlgorithm _saRandom = Aes.Create();
            /// <summary>
            /// Encrypt calls this from the base constructor, so an override runs before the derived
            /// constructor body and must not rely on derived fields.
            /// </summary>
            protected virtual SymmetricAlgorithm SA => _saRandom;
            private byte[] Encrypt(string s)
            {
                // UTF-16 bytes with the algorithm's default PKCS7 padding, so "abc" (6 bytes)
                // becomes 16 bytes of ciphertext; a null string throws here, making null u or p
                // fail construction.
                var bytes = Encoding.Unicode.GetBytes(s);
                return SA.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length);
            }
            private string Decrypt(byte[] bytes) => Encoding.Unicode.GetString(SA.CreateDecryptor().TransformFinalBlock(bytes, 0, bytes.Length));
            public string Username => _uBytes == null ? string.Empty : Decrypt(_uBytes);
            public string Password {
                get {
                    // Discarding is permanent: later reads return an empty string even if Expired
                    // would now be false.
                    if (Expired)
                        _pBytes = null;
                    return _pBytes == null ? string.Empty : Decrypt(_pBytes);
                }
            }
            protected abstract bool Expired { get; }

            /// <summary>
            /// Credentials entered for a connection; Cache tells CredentialsCache.Set whether to
            /// keep an expiring copy.
            /// </summary>
            public class NonExpiring : Credentials
            {
                private readonly bool _cache;
                public NonExpiring(string u, string p, bool cache) : base(u, p) => _cache = cache;
                protected override bool Expired => false;
                public bool Cache => _cache;
            }

            public class Expiring : Credentials
            {
                private readonly DateTime _created;
                /// <summary>
                /// Copies by decrypting the source and re-encrypting the values, so the copy does
                /// not share byte arrays with the source.
                /// </summary>
                public Expiring(Credentials credentials) : base(credentials.Username, credentials.Password)
                {
                    _created = DateTime.Now;
                }
                /// <summary>
                /// Expires when the local calendar date changes, not after a fixed time: a copy
                /// made at 23:59 expires one minute later.
                /// </summary>
                protected override bool Expired => DateTime.Now.Date != _created.Date;
            }
        }

        /// <summary>
        /// Per-process map from IP address to an expiring copy of the last cacheable credentials;
        /// the dictionary itself takes no lock.
        /// </summary>
        public static class CredentialsCache
        {
            private static readonly Dictionary<string, Credentials.Expiring> _cache = new();

            /// <summary>
            /// Returns null for an unknown address; a hit may still hold an empty password if its
            /// creation day has passed.
            /// </summary>
            public static Credentials.Expiring Get(string IPAddress) => _cache.TryGetValue(IPAddress, out var credentials) ? credentials : null;
            public static void Set(string IPAddress, Credentials.NonExpiring credentials)
            {
                // credentials must not be null here. With Cache false, any earlier entry is
                // removed so the address is no longer remembered.
                if (credentials.Cache)
                    _cache[IPAddress] = new(credentials);
                else
                    _cache.Remove(IPAddress);
            }
        }

        /// <summary>
        /// Polling interval passed to the normal polling group; the array group uses a value eight
        /// times larger (2560 / 320).
        /// </summary>
        private const uint INTERVAL = 320;
        private const uint ARRAY_INTERVAL = 2560;

        private readonly MainWindowViewModel _viewModel;

        private Credentials.NonExpiring _credentials;
        private string _fingerprint;
        /// <summary>
        /// Starts empty, so the first Connect with any non-empty address sets _IPChanged.
        /// </summary>
        private string _IPAddress = string.Empty;
        private bool _IPChanged = false;

        /// <summary>
        /// Holds a connection until it reports initiation; Send uses only _connection, and both
        /// fields are swapped under lock(this).
        /// </summary>
        private Connection _provisionalConnection;
        private Connection _connection;

        private const bool STRING_HASHING = true;
        /// <summary>
        /// Set from the SID schema version in CreateParameters; when true, strings are polled
        /// through their hash parameter and decoded values are cached in _stringsByHash.
        /// </summary>
        private bool _stringHashing = false;

        private bool _isConnected = false;
        private string _applicationID;
        private PanelParameter.AccessLevel _accessLevelParameter;
        private PanelParameter.IOLock _IOLockParameter;
        private PanelParameter.ConfigID _configIDParameter;
        private PanelParameter.ControlID _controlIDParameter;
        private readonly List<PanelParameter.SystemID> _systemIDParameters;
        private readonly Dictionary<string, PanelParameter> _parametersByName = new();
        /// <summary>
        /// Decoded string values keyed by hash; every access locks this dictionary.
        /// </summary>
        private readonly Dictionary<uint, string> _stringsByHash = new();
        private PollingGroup _pollingGroup;
        private ArrayPollingGroup _arrayPollingGroup;
        private Sid _sid;

        /// <summary>
        /// Both polling groups exist from construction on, and ClearNamespace replaces rather than
        /// nulls them, so Suspend, Resume and AddParameter can be called without null checks.
        /// </summary>
        public Session(MainWindowViewModel viewModel)
        {
            _viewModel = viewModel;
            _systemIDParameters = new();
            _pollingGroup = new(this, INTERVAL);
            _arrayPollingGroup = new(this, ARRAY_INTERVAL);
        }

        /// <summary>
        /// _IPChanged is computed before _IPAddress is overwritten so UpdateIPAddress can tell
        /// whether the address changed. The provisional connection gets three callbacks:
        /// ConnectionInitiated on success, Reconnect and Failed otherwise.
        /// </summary>
        public void Connect(string ipAddress, Credentials.NonExpiring credentials, string fingerprint)
        {
            _IPChanged = _IPAddress != ipAddress;
            _IPAddress = ipAddress;
            _credentials = credentials;
            _fingerprint = fingerprint;
            CredentialsCache.Set(_IPAddress, _credentials);
            UpdateConnectState(ConnectState.Connecting);
            Trace.WriteLine("Connecting...", $"{this}");
            _provisionalConnection = new(_IPAddress, _credentials, fingerprint, ConnectionInitiated, Reconnect, Failed);
            _provisionalConnection.Connect();
        }

        public bool IsSuspended { get; private set; }
        /// <summary>
        /// Drops both connections under the lock so Send becomes a no-op, then suspends the
        /// parameters that keep their own updates and both polling groups; the state is reported
        /// after the lock is released.
        /// </summary>
        private void SuspendConnection(ConnectState connectState)
        {
            lock (this)
            {
                _provisionalConnection?.Disconnect();
                _provisionalConnection = null;
                _connection?.Disconnect();
                _connection = null;
                IsSuspended = true;
                _viewModel.SuspensionUpdated();
                _IOLockParameter?.Suspend();
                _configIDParameter?.Suspend();
                _controlIDParameter?.Suspend();
                _pollingGroup.Suspend();
                _arrayPollingGroup.Suspend();
            }
            UpdateConnectState(connectState);
        }

        /// <summary>
        /// Reverse of SuspendConnection, run either directly from ConnectionEstablished or as the
        /// callback handed to ResubscribeParameters after a new namespace is built.
        /// </summary>
        private void ResumeConnection()
        {
            IsSuspended = false;
            _viewModel.SuspensionUpdated();
            _IOLockParameter?.Resume();
            _configIDParameter?.Resume();
            _controlIDParameter?.Resume();
            _pollingGroup.Resume();
            _arrayPollingGroup.Resume();
        }

        /// <summary>
        /// Keeps the parameter namespace, so a later connection to the same application skips SID
        /// retrieval in ConnectionEstablished.
        /// </summary>
        public void Disconnect()
        {
            SetProgress(0);
            SuspendConnection(ConnectState.Disconnected);
        }

        /// <summary>
        /// The view model sees Disconnected and then Failed; clearing the namespace nulls _sid, so
        /// the next connection fetches a SID again.
        /// </summary>
        public void Failed()
        {
            Disconnect();
            ClearNamespace();
            UpdateConnectState(ConnectState.Failed);
            Trace.WriteLine("Failed", $"{this}");
        }

        /// <summary>
        /// Reuses the stored address, credentials and fingerprint and keeps the namespace, so a
        /// successful reconnect goes straight to Connected.
        /// </summary>
        private void Reconnect()
        {
            SuspendConnection(ConnectState.Reconnecting);
            _provisionalConnection = new(_IPAddress, _credentials, _fingerprint, ConnectionInitiated, Reconnect, Failed);
            _provisionalConnection.Connect();
        }

        /// <summary>
        /// Disposes and recreates the polling groups instead of nulling them, keeping them
        /// non-null; the access level parameter is only released, not disposed.
        /// </summary>
        private void ClearNamespace()
        {
            _sid?.Dispose();
            _sid = null;
            _applicationID = null;
            _accessLevelParameter = null;
            _IOLockParameter?.Dispose();
            _IOLockParameter = null;
            _configIDParameter?.Dispose();
            _configIDParameter = null;
            _controlIDParameter?.Dispose();
            _controlIDParameter = null;
            _systemIDParameters.Clear();
            _pollingGroup.Dispose();
            _pollingGroup = new PollingGroup(this, INTERVAL);
            _arrayPollingGroup.Dispose();
            _arrayPollingGroup = new ArrayPollingGroup(this, ARRAY_INTERVAL);
            _parametersByName.Clear();
            _viewModel.InitBrowseTree();
            _viewModel.DispatchCacheSubscribedParameters();
        }

        public string IPAddress => _IPAddress;
        public bool IsConnected => _isConnected;
        /// <summary>
        /// Empty until the ControlID parameter exists and holds a value.
        /// </summary>
        public string ControlID => _controlIDParameter?.Value?.ToString() ?? string.Empty;
        public string ApplicationName
        {
            get
            {
                if (_applicationID == null)
                    return "<Unknown_AppID>";
                // Text before the first space: an identifier "Pump 12" gives "Pump", and one with
                // no space is returned whole.
                int idx = _applicationID.IndexOf(' ');
                return idx < 0 ? _applicationID : _applicationID.Substring(0, idx);
            }
        }
        public string ApplicationDate
        {
            get
            {
                if (_applicationID == null)
                    return "<Unknown_AppDate>";
                int idx = _applicationID.IndexOf(' ');
                // ++idx skips the space, so "Pump 12" gives "12"; no space, or a trailing space
                // that leaves nothing after it, yields the placeholder.
                string date = idx < 0 ? string.Empty : _applicationID[++idx..];
                return string.IsNullOrEmpty(date) ? "<Unknown_AppDate>" : date;
            }
        }
        /// <summary>
        /// Both sizes are 0 while there is no active connection.
        /// </summary>
        public int MaxRequestSize => _connection?.DeviceInputBufferSize ?? 0;
        public int MaxReplySize => _connection?.DeviceOutputBufferSize ?? 0;
        public void ResetProgress() => _viewModel.ResetProgress();
        public void StartProgressPhase(long totalProgress, double endPercent) => _viewModel.StartProgressPhase(totalProgress, endPercent);
        public void SetProgress(long progress) => _viewModel.SetProgress(progress);

        /// <summary>
        /// Every state change goes through here, so _isConnected always matches the last reported
        /// state.
        /// </summary>
        private void UpdateConnectState(ConnectState connectState)
        {
            _isConnected = connectState == ConnectState.Connected;
            _viewModel.UpdateConnectState(connectState, IPAddress, ControlID);
        }
        /// <summary>
        /// Only called on the resume path in ConnectionEstablished, and reports only when Connect
        /// changed the address.
        /// </summary>
        private void UpdateIPAddress()
        {
            if (_IPChanged)
                _viewModel.UpdateIPAddress(IPAddress);
        }

        public void UpdateControlID() => _viewModel.UpdateControlID(ControlID);

        public void UpdateIOLock(bool locked) => _viewModel.UpdateIOLock(locked);

        /// <summary>
        /// Requests sent without an active connection are dropped silently; the lock keeps this
        /// from racing with suspension or promotion.
        /// </summary>
        public void Send(Request request)
        {
            lock (this)
            {
                _connection?.Send(request);
            }
        }

        /// <summary>
        /// The promotion must come before the Send below, or the identifier request would be
        /// dropped for lack of an active connection.
        /// </summary>
        private void ConnectionInitiated()
        {
            lock (this)
            {
                _connection = _provisionalConnection;
                _provisionalConnection = null;
            }
            Send(new Request.GetApplicationIdentifier(ApplicationIdentifierReceived));
        }

        private void ApplicationIdentifierReceived(Request request)
        {
            if (request.HasFailed)
            {
                MainWindowViewModel.ReportMessage($"Get ApplicationIdentifier failed ({request.Result})", Message.Category.Error, $"{this}");
                Failed();
                return;
            }
            try
            {
                string appID = SlString.Create1252(request.ReplyStream).ToString();
                Trace.WriteLine($"Control ApplicationId: '{appID}'", $"{this}");
                // A different identifier means the stored namespace belongs to another
                // application, so it is cleared and ConnectionEstablished will fetch a new SID. On
                // the first connection _applicationID is null and nothing is cleared.
                if ((_applicationID != null) && (_applicationID != appID))
                {
                    Trace.WriteLine($"ApplicationId changed! '{_applicationID}'->'{appID}'");
                    ClearNamespace();
                }
                _applicationID = appID;
                // Without credentials, login is skipped and the access level parameter is never
                // created.
                if (_credentials != null)
                    Send(new Request.Login(_credentials.Username, _credentials.Password, LoginFinished));
                else
                    ConnectionEstablished();
            }
            catch (Exception ex)
            {
                MainWindowViewModel.ReportMessage($"Get ApplicationIdentifier exception:\n{ex.Message}", Message.Category.Error, $"{this}");
                Failed();
            }
        }

        private void LoginFinished(Request request)
        {
            // Created once and kept across reconnects; ClearNamespace releases it.
            _accessLevelParameter ??= new(this);

            if (request.IsUnsupported)
            {
                // Fallback when login is unsupported: a username that parses as a byte below 16,
                // such as "3", is sent as a security level with the password; "16" or "admin" fall
                // through to the normal result handling.
                if (_credentials != null && byte.TryParse(_credentials.Username, out var level) && level < 16)
                {
                    Send(new Request.SetSecurityLevel(level, _credentials.Password, SetLevelFinished));
                    return;
                }
            }

            if (request.HasFailed)
            {
                _accessLevelParameter.Reset();
                MainWindowViewModel.ReportMessage($"Login failed ({request.Result})\nAccess level set to 0", Message.Category.Warning, $"{this}");
            }
            else
                _accessLevelParameter.ParseValue(request.ReplyStream);
            Trace.WriteLine($"AccessLevel: {_accessLevelParameter.Level}", $"{this}");
            ConnectionEstablished();
        }

        private void SetLevelFinished(Request request)
        {
            // Any remaining reply bytes are read as an unsigned 32-bit value before the result is
            // checked.
            SlUInt32 result = request.ReplyStream.Position < request.ReplyStream.Length ? new SlUInt32(request.ReplyStream) : null;
            if (request.HasFailed)
            {
                _accessLevelParameter?.Reset();
                MainWindowViewModel.ReportMessage($"Set Security Level failed ({request.Result})\nAccess level set to 0", Message.Category.Warning, $"{this}");
            }
            else
                _accessLevelParameter?.Set((request as Request.SetSecurityLevel)?.Level ?? 0);
            Trace.WriteLine($"AccessLevel: {_accessLevelParameter?.Level}", $"{this}");
            ConnectionEstablished();
        }

        public string SidFileName => _sid?.FileName;

        /// <summary>
        /// A non-null _sid means the namespace from an earlier connection is still valid, so
        /// polling resumes at once; otherwise a SID is retrieved first.
        /// </summary>
        private void ConnectionEstablished()
        {
            if (_sid != null)
            {
                UpdateConnectState(ConnectState.Connected);
                UpdateIPAddress();
                ResumeConnection();
            }
            else
                GetSid();
        }

        /// <summary>
        /// Reports Initializing and starts SID retrieval for the current application identifier;
        /// the progress bar is reset first for that phase.
        /// </summary>
        private void GetSid()
        {
            ResetProgress();
            UpdateConnectState(ConnectState.Initializing);
            _sid = new(this, _applicationID);
            _sid.Retrieve();
        }

        /// <summary>
        /// Expected number of parameters, used as the progress total. Example: 7 fixed parameters,
        /// 100 parameters, 10 constants, 2 logic managers, 3 structures and two tables with 4 and 5
        /// arrays give 7+100+10+2+3+9 = 131.
        /// </summary>
        private static long TotalNumParameters(Obtanix.Sid.SidDocument sid, int nonSidCount)
        {
            long total = nonSidCount +
                sid.ParameterDescriptors.Count +
                sid.ConstantDescriptors.Count +
                sid.LogicManagerDescriptors.Count +
                sid.StructureParameterDescriptors.Values.Count;
            foreach (DictionaryEntry entry in sid.LookupTableDescriptors)
                if (entry.Value is LookupTableDescriptor table)
                    total += table.LookupTableArrayDescriptors.Length;
            return total;
        }

        /// <summary>
        /// Fixed parameters are keyed by FullName and SID ones by the descriptor name's escaped
        /// form. Dictionary.Add throws on a duplicate: for SID entries this is caught and logged,
        /// but for the fixed ones the map must not already hold them.
        /// </summary>
        public void CreateParameters(Obtanix.Sid.SidDocument sid)
        {
            var parameterNames = new List<ParameterName>();
            void AddParameter(PanelParameter par)
            {
                _parametersByName.Add(par.FullName, par);
                parameterNames.Add(new(par.FullName));
            }
            void AddSystemIDParameter(PanelParameter.SystemID par)
            {
                _systemIDParameters.Add(par);
                AddParameter(par);
            }
            void AddNameParameter(PanelParameter parameter, ParameterName name)
            {
                _parametersByName.Add(name.EscapedName, parameter);
                parameterNames.Add(name);
            }

            // Schema versions 21 and up enable string hashing.
            _stringHashing = sid.SchemaVersion > 20;

            // Present only if login ran, so the fixed set is 7 or 8 parameters.
            if (_accessLevelParameter != null)
                AddParameter(_accessLevelParameter);
            AddParameter(_IOLockParameter = new(this));
            AddSystemIDParameter(new PanelParameter.ApplicationID(this, () => _applicationID));
            AddSystemIDParameter(_configIDParameter = new(this));
            AddSystemIDParameter(_controlIDParameter = new(this));
            AddSystemIDParameter(new(this, "Product", 87, false));
            AddSystemIDParameter(new(this, "Protocol", 80, false));
            AddSystemIDParameter(new(this, "System", 81, false));
            // The fixed parameters already added are included in the total.
            var totalProgress = TotalNumParameters(sid, _parametersByName.Count);
            StartProgressPhase(totalProgress, 75);

            int numIgnored = 0;
            // Progress starts at the fixed count so the bar continues from the parameters already
            // created.
            long progress = _parametersByName.Count;

            foreach (DictionaryEntry entry in sid.ParameterDescriptors)
            {
                SetProgress(++progress);
                if (entry.Value is ParameterDescriptor parameter)
                {
                    // Structure fields and bit fields are skipped but counted as ignored, and
                    // still advance progress, so the totals can match.
                    if (parameter is StructureFieldParameterDescriptor)
                    {
                        numIgnored++;
                        continue;
                    }
                    if (parameter.IsBitField)
                    {
                        numIgnored++;
                        continue;
                    }
                    try
                    {
                        // A parameter whose creation throws is logged and neither added nor
                        // counted as ignored, so it shows up in the mismatch check below.
                        AddNameParameter(PanelParameter.Create(this, parameter), parameter.Name);
                    }
                    catch(Exception ex)
                    {
                        Trace.WriteLine($"Failed to create parameter '{parameter.Name}':\n{ex.Message}", $"{this}");
                    }
                }
            }
            foreach (DictionaryEntry entry in sid.ConstantDescriptors)
            {
                SetProgress(++progress);
                if (entry.Value is ConstantDescriptor constant)
                {
                    try
                    {
                        AddNameParameter(PanelParameter.Create(this, constant), constant.Name);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"Failed to create constant parameter '{constant.Name}':\n{ex.Message}", $"{this}");
                    }
                }
            }
            foreach (DictionaryEntry entry in sid.LogicManagerDescriptors)
            {
                SetProgress(++progress);
                if (entry.Value is Obtanix.Sid.LogicManagerDescriptor manager)
                {
                    try
                    {
                        AddNameParameter(PanelParameter.Create(this, manager), manager.Name);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"Failed to create logic manager parameter '{manager.Name}':\n{ex.Message}", $"{this}");
                    }
                }
            }
            foreach (var manager in sid.StructureParameterDescriptors.Values)
            {
                SetProgress(++progress);
                try
                {
                    AddNameParameter(PanelParameter.Create(this, manager), manager.Name);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"Failed to create analog manager parameter '{manager.Name}':\n{ex.Message}", $"{this}");
                }
            }
            foreach (DictionaryEntry entry in sid.LookupTableDescriptors)
                if (entry.Value is LookupTableDescriptor table)
                    foreach (var parameter in table.LookupTableArrayDescriptors)
                    {
                        SetProgress(++progress);
                        try
                        {
                            AddNameParameter(PanelParameter.Create(this, parameter), parameter.Name);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"Failed to create table parameter '{parameter.Name}':\n{ex.Message}", $"{this}");
                        }
                    }

            Trace.WriteLine($"#parameters:{_parametersByName.Count} #ignored:{numIgnored} #total:{totalProgress}", $"{this}");
            var totalCount = _parametersByName.Count + numIgnored;
            // Example: 131 expected with two creation failures logs an actual count of 129.
            if (totalCount != totalProgress)
                Trace.WriteLine($"#total expected:{totalProgress} #actual:{totalCount}", $"{this}");

            _viewModel.CreateBrowseTree(parameterNames);
            ResetProgress();

            Trace.WriteLine($"Connected to {_IPAddress}", $"{this}");
            // Requests initial values of the fixed parameters that are not polled.
            _IOLockParameter.RequestValue();
            _systemIDParameters.ForEach(p => p.RequestValue());

            UpdateConnectState(ConnectState.Connected);
            // State is Connected before polling resumes; ResumeConnection runs as the view model's
            // callback after resubscription.
            _viewModel.ResubscribeParameters(ResumeConnection);
        }

        public List<PanelParameter> TunableListParameters {
            get {
                // Builds a new list on every read.
                List<PanelParameter> tunableLists = new();
                foreach (var parameter in _parametersByName.Values)
                    if (parameter.IsTunableListParameter)
                        tunableLists.Add(parameter);
                return tunableLists;
            }
        }
        /// <summary>
        /// Returns null for unknown names; keys are escaped names for SID parameters and FullName
        /// for fixed ones.
        /// </summary>
        public PanelParameter FindParameter(string escapedName) => _parametersByName.TryGetValue(escapedName, out var parameter) ? parameter : null;
        public void LockIO() => Send(new Request.ShutDown(ShutDownFinished));
        private void ShutDownFinished(Request request)
        {
            // On success the request's Result text is shown as an informational message.
            string message = request.HasFailed ? $"Lock IO failed ({request.Result})" : request.Result;
            var category = request.HasFailed ? Message.Category.Error : Message.Category.Info;
            MainWindowViewModel.ReportMessage(message, category, $"{this}");
        }

        public void ResetControl() => Send(new Request.Reset(ResetFinished));
        private void ResetFinished(Request request)
        {
            string message = request.HasFailed ? $"Reset control failed ({request.Result})" : request.Result;
            var category = request.HasFailed ? Message.Category.Error : Message.Category.Info;
            MainWindowViewModel.ReportMessage(message, category, $"{this}");
            // Reconnects whether or not the reset succeeded.
            Reconnect();
        }

        public void SaveValues() => Send(new Request.SaveValues(SaveValuesFinished));
        private void SaveValuesFinished(Request request)
        {
            string message = request.HasFailed ? $"SaveValues failed ({request.Result})" : request.Result;
            var category = request.HasFailed ? Message.Category.Error : Message.Category.Info;
            MainWindowViewModel.ReportMessage(message, category, $"{this}");
        }

        public void SetControlID(string controlID)
        {
            // Empty or unchanged values are rejected locally and never sent.
            if (String.IsNullOrEmpty(controlID))
            {
                MainWindowViewModel.ReportMessage("ControlID not changed; cannot be empty", Message.Category.Error, $"{this}");
                return;
            }
            if (controlID == _controlIDParameter?.Value?.ToString())
            {
                MainWindowViewModel.ReportMessage("ControlID not changed; already set to value specified", Message.Category.Info, $"{this}");
                return;
            }
            Send(new Request.SetControlID(controlID, SetControlIDFinished));
        }
        private void SetControlIDFinished(Request request)
        {
            string message = request.HasFailed ? $"The control rejected the request to change the ControlID ({request.Result})" : $"{request.Result}\n\nNOTE: Refer to the control specific procedure for\nmaking the new ControlID permanent";
            var category = request.HasFailed ? Message.Category.Error : Message.Category.Info;
            MainWindowViewModel.ReportMessage(message, category, $"{this}");
            // Rereads the ControlID after either outcome so the shown value follows the control.
            _controlIDParameter?.RequestValue();
        }

        public void SubscribeParameters(List<string> parameterNames, Action<PanelParameter> addParameterViewModel)
        {
            parameterNames.ForEach(parameterName =>
            {
                if (!_parametersByName.TryGetValue(parameterName, out var parameter))
                {
                    // Unknown names get a placeholder: TagNotFound once connected, Suspended while
                    // no namespace is loaded.
                    parameter = _isConnected ? new PanelParameter.TagNotFound(this, parameterName) : new PanelParameter.Suspended(this, parameterName);
                    addParameterViewModel(parameter);
                }
                else
                {
                    Trace.WriteLine("addParameterViewModel  " + parameter.FullName);
                    addParameterViewModel(parameter);
                    // Case order matters: a SID constant that is also a string matches the
                    // constant case first and is never polled.
                    switch (parameter)
                    {
                        case PanelParameter.AccessLevel:
                        case PanelParameter.IOLock:
                            break;
                        case PanelParameter.SystemID par:
                            if (par is PanelParameter.ConfigID configID)
                                configID.Subscribe();
                            break;
                        case PanelParameter par when par.IsSidConstant:
                            break;
                        case PanelParameter.String par:
                            // With hashing only the hash is polled; the full string is added on
                            // demand by GetStringValue.
                            if (_stringHashing)
                                _pollingGroup.AddParameter(par.HashParameter);
                            else
                                _pollingGroup.AddParameter(parameter);
                            break;
                        case PanelParameter par when par.IsFloatArray:
                            _arrayPollingGroup.AddParameter(par);
                            break;
                        default:
                            _pollingGroup.AddParameter(parameter);
                            break;
                    }
                }
            });
        }

        /// <summary>
        /// Mirrors SubscribeParameters so each parameter is removed from the group it was added to.
        /// </summary>
        public void UnsubscribeParameters(List<PanelParameter> parameters)
        {
            parameters.ForEach(par =>
            {
                switch (par)
                {
                    case PanelParameter.AccessLevel:
                    case PanelParameter.IOLock:
                        break;
                    case PanelParameter.SystemID systemID:
                        if (systemID is PanelParameter.ConfigID configID)
                            configID.Unsubscribe();
                        break;
                    case PanelParameter constant when constant.IsSidConstant:
                        break;
                    case PanelParameter array when array.IsFloatArray:
                        _arrayPollingGroup.RemoveParameter(array);
                        break;
                    case PanelParameter.String str:
                        _pollingGroup.RemoveParameter(str);
                        // The string itself may have been added by GetStringValue, so both the
                        // string and its hash are removed.
                        if (_stringHashing)
                            _pollingGroup.RemoveParameter(str.HashParameter);
                        break;
                    default:
                        _pollingGroup.RemoveParameter(par);
                        break;
                }
            });
        }

        /// <summary>
        /// Returns true with the cached text on a hit. On a miss or a null hash, the string is
        /// added to polling so its full value gets read, and false is returned with value null.
        /// </summary>
        public bool GetStringValue(PanelParameter.String parameter, uint? hash, out string value)
        {
            lock (_stringsByHash)
            {
                if (hash.HasValue && (_stringsByHash.TryGetValue(hash.Value, out value)))
                    return true;
            }
            _pollingGroup.AddParameter(parameter);
            value = null;
            return false;
        }

        /// <summary>
        /// Pairs with GetStringValue: once the parameter has stored its value under its hash, the
        /// string is dropped from polling and only its hash keeps being polled. Does nothing
        /// without hashing.
        /// </summary>
        public void CacheStringValue(PanelParameter.String parameter)
        {
            if (!_stringHashing)
                return;
            lock (_stringsByHash)
                parameter.CacheString(_stringsByHash);
            _pollingGroup.RemoveParameter(parameter);
        }

        /// <summary>
        /// Used as the trace category in every message this class writes.
        /// </summary>
        public override string ToString() => $"Session {_IPAddress}";
    }
}
