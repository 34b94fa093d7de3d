/*
 * Runs one connection to a remote device at a time and keeps the parameter namespace built from
 * it. Connect creates a provisional Connection. Once that connection reports it has started,
 * Session promotes it, asks for the application identifier, and logs in or falls back to setting a
 * security level. It then resumes the namespace it already has, or builds a new one through Sid
 * and CreateParameters. Suspending closes both connections and pauses the ID parameters and both
 * polling groups, while ClearNamespace throws the namespace away. Subscribed parameters are sent
 * to the scalar or the array polling group, and string values can be served from a cache keyed by
 * hash.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

using Utility.Extensions;
using Utility.Synchronization;

using Obtanix.Sid;
using Obtanix.Sid.Descriptors;


namespace WinPanel
{
  public class Session
  {
    /// <summary>
    /// Period passed to the scalar polling group, both here and when ClearNamespace recreates the
    /// group.
    /// </summary>
    private const uint INTERVAL = 320;
    /// <summary>
    /// Period for the array polling group, eight times INTERVAL (8 × 320 = 2560).
    /// </summary>
    private const uint ARRAY_INTERVAL = 2560;


    /// <summary>
    /// Holds a username and password only as ciphertext made with SA, and decrypts them again on
    /// every property read. Subclasses decide when the password lapses.
    /// </summary>
    public abstract class Credentials
    {
      /// <summary>
      /// One AES instance is shared by every Credentials object in the process, with the key and IV
      /// that Aes.Create generated. Unless a subclass overrides SA, the ciphertext can be decrypted
      /// only within this process run.
      /// </summary>
      private static readonly SymmetricAlgorithm _saRandom = Aes.Create();

      private readonly byte[] _uBytes;
      /// <summary>
      /// Not readonly because the Password getter discards it once Expired is true.
      /// </summary>
      private          byte[] _pBytes;

      /// <summary>
      /// Encrypt goes through the virtual SA, so a subclass override of SA runs before that
      /// subclass's constructor body. Such an override must not depend on fields the subclass sets
      /// in its constructor.
      /// </summary>
      protected Credentials(string u, string p)
      {
        _uBytes = Encrypt(u);
        _pBytes = Encrypt(p);
      }
      protected virtual SymmetricAlgorithm SA
      {
        get { return _saRandom; }
      }
      /// <summary>
      /// Encodes the string as UTF-16 and creates a new encryptor for each call.
      /// TransformFinalBlock pads the final block, so the ciphertext is longer than the input.
      /// </summary>
      private byte[] Encrypt(string s)
      {
        byte[] bytes = Encoding.Unicode.GetBytes(s);
        return SA.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length);
      }
      private string Decrypt(byte[] bytes)
      {
        return Encoding.Unicode.GetString(this.SA.CreateDecryptor().TransformFinalBlock(bytes, 0, bytes.Length));
      }
      public string Username
      {
        // Returns an empty string instead of decrypting when no ciphertext is held.
        get { return _uBytes == null ? string.Empty : Decrypt(_uBytes); }
      }
      public string Password
      {
        get
        {
          // Discarding the ciphertext is permanent: later reads return an empty string even if
          // Expired were to turn false again.
          if (this.Expired)
          {
            _pBytes = null;
          }
          return _pBytes == null ? string.Empty : Decrypt(_pBytes);
        }
      }
      protected abstract bool Expired { get; }

      /// <summary>
      /// A password that never expires. Cache tells CredentialsCache.Set whether to keep an
      /// expiring copy for this IP.
      /// </summary>
      public class NonExpiring : Credentials
      {
        private readonly bool _cache;

        public NonExpiring(string u, string p, bool cache) : base(u, p) { _cache = cache; }

        protected override bool Expired => false;

        public bool Cache
        {
          get { return _cache; }
        }
      }
      public class Expiring : Credentials
      {
        private readonly System.DateTime _created;

        /// <summary>
        /// Copies by reading the source's decrypted Username and Password and encrypting them
        /// again. A source whose password has already expired gives an empty password.
        /// </summary>
        public Expiring(Credentials credentials) : base(credentials.Username, credentials.Password)
        {
          _created = System.DateTime.Now;
        }
        /// <summary>
        /// Compares local calendar dates, not elapsed time. Credentials created at 23:50 expire at
        /// the first read after midnight, ten minutes later.
        /// </summary>
        protected override bool Expired => System.DateTime.Now.Date != _created.Date;
      }
    }

    /// <summary>
    /// Static, so every Session shares it. The dictionary is used without any locking.
    /// </summary>
    public static class CredentialsCache
    {
      private static readonly Dictionary<string/*IPAddress*/, Credentials.Expiring> _cache = new();

      /// <summary>
      /// Returns null when no entry exists for the address. Keys are matched exactly, as plain
      /// strings.
      /// </summary>
      public static Credentials.Expiring Get(string IPAddress)
      {
        return _cache.TryGetValue(IPAddress, out var credentials) ? credentials : null;
      }
      public static void Set(string IPAddress, Credentials.NonExpiring credentials)
      {
        // Null credentials or Cache == false remove any earlier entry, so turning caching off
        // forgets that address. Each cached Set creates a new Expiring copy, which restarts its
        // day.
        if (credentials?.Cache == true)
        {
          _cache[IPAddress] = new Credentials.Expiring(credentials);
        }
        else
        {
          _cache.Remove(IPAddress);
        }
      }
    }

    /// <summary>
    /// Reported to the view model by UpdateConnectState. Of these states, only Connected sets
    /// IsConnected.
    /// </summary>
    public enum ConnectState
    {
      Disconnected,
      Connecting,
      Initializing,
      Reconnecting,
      Connected,
      Failed,
    }


    /// <summary>
    /// The polling groups exist before any connection, because later code uses them without null
    /// checks. ClearNamespace replaces them.
    /// </summary>
    public Session(ViewModels.MainWindowViewModel viewModel)
    {
      _viewModel = viewModel;

      _systemIDParameters = new List<PanelParameter.SystemID>();
      _pollingGroup       = new PollingGroup(this, INTERVAL);
      _arrayPollingGroup  = new ArrayPollingGroup(this, ARRAY_INTERVAL);
    }
    /// <summary>
    /// Records the target and starts a connection attempt, without closing any existing connection
    /// here. The Connection is given three callbacks: ConnectionInitiated on success, Reconnect,
    /// and Failed.
    /// </summary>
    public void Connect(string ipAddress, Credentials.NonExpiring credentials, string fingerprint)
    {
      // On the first call this is true for any non-empty address, since _IPAddress starts empty.
      _IPChanged = _IPAddress != ipAddress;
      _IPAddress = ipAddress;
      _credentials = credentials;
      _fingerprint = fingerprint;

      CredentialsCache.Set(_IPAddress, _credentials);

      UpdateConnectState(ConnectState.Connecting);
      Trace.WriteLine("Connecting...", $"{this}");

      // Stays provisional until ConnectionInitiated promotes it. Until then Send ignores it,
      // because Send uses only _connection.
      _provisionalConnection = new Connection(_IPAddress, _credentials, fingerprint, ConnectionInitiated, Reconnect, Failed);
      _provisionalConnection.Connect();
    }

    public bool IsSuspended { get; private set; }
    /// <summary>
    /// Holds the lock while closing connections, so Send and ConnectionInitiated never see
    /// half-cleared fields. The parameters and groups are paused, not discarded, so the namespace
    /// survives a reconnect. The state change is reported after the lock is released.
    /// </summary>
    private void SuspendConnection(ConnectState connectState)
    {
      lock (this)
      {
        _provisionalConnection?.Disconnect();
        _provisionalConnection = null;

        _connection?.Disconnect();
        _connection = null;

        this.IsSuspended = true;
        _viewModel.SuspensionUpdated();

        _IOLockParameter?.   Suspend();
        _configIDParameter?. Suspend();
        _controlIDParameter?.Suspend();
        _pollingGroup.       Suspend();
        _arrayPollingGroup.  Suspend();
      }
      UpdateConnectState(connectState);
    }
    /// <summary>
    /// Runs without the lock. It is reached either from ConnectionEstablished when a Sid already
    /// exists, or through the continuation passed to ResubscribeParameters.
    /// </summary>
    private void ResumeConnection()
    {
      this.IsSuspended = false;
      _viewModel.SuspensionUpdated();

      _IOLockParameter?.   Resume();
      _configIDParameter?. Resume();
      _controlIDParameter?.Resume();
      _pollingGroup.       Resume();
      _arrayPollingGroup.  Resume();
    }
    public void Disconnect()
    {
      // Clears the progress bar before the Disconnected state is reported.
      SetProgress(0);
      SuspendConnection(ConnectState.Disconnected);
    }
    /// <summary>
    /// Order matters here. Disconnect reports Disconnected, then ClearNamespace drops _sid so the
    /// next connection builds a new namespace, and finally Failed is reported last, overwriting the
    /// earlier state.
    /// </summary>
    public void Failed()
    {
      Disconnect();
      ClearNamespace();
      UpdateConnectState(ConnectState.Failed);
      Trace.WriteLine("Failed", $"{this}");
    }
    /// <summary>
    /// Reuses the stored address, credentials and fingerprint. The namespace is kept, so a
    /// successful reconnect resumes polling instead of retrieving the Sid again, unless the
    /// application ID has changed.
    /// </summary>
    private void Reconnect()
    {
      SuspendConnection(ConnectState.Reconnecting);

      _provisionalConnection = new Connection(_IPAddress, _credentials, _fingerprint, ConnectionInitiated, Reconnect, Failed);
      _provisionalConnection.Connect();
    }
    /// <summary>
    /// Disposes the polling groups and then recreates them instead of setting them to null, because
    /// SubscribeParameters and SuspendConnection use them without null checks. The access-level
    /// parameter is only dropped, not disposed.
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

    public string ControlID
    {
      // Empty while no ControlID parameter exists, for example before the first namespace is
      // built.
      get { return _controlIDParameter?.Value?.ToString() ?? string.Empty; }
    }
    public string ApplicationName
    {
      get
      {
        if (_applicationID == null)
        {
          return "<Unknown_AppID>";
        }
        // Text before the first space. "Abc x1" gives "Abc", and an ID with no space is returned
        // whole.
        int idx = _applicationID.IndexOf(' ');
        return idx < 0 ? _applicationID : _applicationID[..idx];
      }
    }
    public string ApplicationDate
    {
      get
      {
        if (_applicationID == null)
        {
          return "<Unknown_AppDate>";
        }
        // Text after the first space. "Abc x1" gives "x1", while both "Abc" and "Abc " give the
        // unknown placeholder.
        int idx = _applicationID.IndexOf(' ');
        string date;
        if (idx >= 0)
        {
          ++idx;
          date = _applicationID[idx..];
        }
        else date = string.Empty;
        return string.IsNullOrEmpty(date) ? "<Unknown_AppDate>" : date;
      }
    }
    public int MaxRequestSize
    {
      // 0 while no connection has been promoted. A provisional connection is not consulted.
      get { return _connection?.DeviceInputBufferSize ?? 0; }
    }
    public int MaxReplySize
    {
      get { return _connection?.DeviceOutputBufferSize ?? 0; }
    }
    public void ResetProgress()
    {
      _viewModel.ResetProgress();
    }
    public void StartProgressPhase(long totalProgress, double endPercent)
    {
      _viewModel.StartProgressPhase(totalProgress, endPercent);
    }
    public void SetProgress(long progress)
    {
      _viewModel.SetProgress(progress);
    }
    private void UpdateConnectState(ConnectState connectState)
    {
      // Passes ControlID along as well, which is empty until the namespace exists.
      _isConnected = connectState == ConnectState.Connected;
      _viewModel.UpdateConnectState(connectState, IPAddress, ControlID);
    }
    private void UpdateIPAddress()
    {
      // _IPChanged is reset only by Connect, so every establishment after that Connect repeats the
      // update.
      if (_IPChanged)
      {
        _viewModel.UpdateIPAddress(IPAddress);
      }
    }
    public void UpdateControlID()
    {
      _viewModel.UpdateControlID(ControlID);
    }
    public void UpdateIOLock(bool locked)
    {
      _viewModel.UpdateIOLock(locked);
    }
    public void Send(Request request)
    {
      // Serialised with promotion and teardown. Without a promoted connection, the call does
      // nothing.
      lock (this)
      {
        _connection?.Send(request);
      }
    }
    private void ConnectionInitiated()
    {
      // Swaps the connections under the lock, so a concurrent Send sees either the old state or
      // the new one, never a mix.
      lock (this)
      {
        _connection = _provisionalConnection;
        _provisionalConnection = null;
      }
      Send(new Request.GetApplicationIdentifier(ApplicationIdentifierReceived));
    }
    /// <summary>
    /// First step after promotion. A failure here goes to Failed, which clears the namespace.
    /// </summary>
    private void ApplicationIdentifierReceived(Request request)
    {
      if (request.HasFailed)
      {
        ViewModels.MainWindowViewModel.ReportMessage("Get ApplicationIdentifier failed (" + request.Result + ")", Message.Category.Error, $"{this}");
        Failed();
        return;
      }
      try
      {
        string applicationID = SlString.Create1252(request.ReplyStream).ToString();
        Trace.WriteLine("Control ApplicationId: '" + applicationID + "'", $"{this}");
        // A different ID on reconnect means the namespace is stale. ClearNamespace sets _sid to
        // null, so ConnectionEstablished will call GetSid.
        if (_applicationID != null && _applicationID != applicationID)
        {
          Trace.WriteLine($"ApplicationId changed! '{_applicationID}'->'{applicationID}'");
          ClearNamespace();
        }
        _applicationID = applicationID;

        // When null credentials were passed to Connect, the login step is skipped entirely.
        if (_credentials != null)
        {
          Send(new Request.Login(_credentials.Username, _credentials.Password, LoginFinished));
        }
        else
        {
          ConnectionEstablished();
        }
      }
      catch (System.Exception e)
      {
        ViewModels.MainWindowViewModel.ReportMessage("Get ApplicationIdentifier exception:\n" + e.Message, Message.Category.Error, $"{this}");
        Failed();
      }
    }
    private void LoginFinished(Request request)
    {
      // Created once and reused across reconnects, until ClearNamespace drops it.
      _accessLevelParameter ??= new PanelParameter.AccessLevel(this);

      // Fallback used when the device does not support login and the username is a number below
      // 16. For example, "3" sends SetSecurityLevel(3, password), while "16" or "admin" fall
      // through to the failure handling below.
      if (request   .IsUnsupported &&
          _credentials                    != null                          &&
          byte.TryParse(_credentials.Username, out byte level) && level < 16)
      {
        Send(new Request.SetSecurityLevel(level, _credentials.Password, SetLevelFinished));
        return;
      }

      if (request.HasFailed)
      {
        _accessLevelParameter.Reset();
        ViewModels.MainWindowViewModel.ReportMessage("Login failed (" + request.Result + ")\nAccess level set to 0", Message.Category.Warning, $"{this}");
      }
      else
      {
        _accessLevelParameter.ParseValue(request.ReplyStream);
      }
      Trace.WriteLine($"AccessLevel: {_accessLevelParameter.Level}", $"{this}");

      ConnectionEstablished();
    }
    private void SetLevelFinished(Request request)
    {
      // Consumes an optional trailing UInt32 from the reply and discards it. The new level is
      // taken from the request, not from the reply.
      if (request.ReplyStream.Position < request.ReplyStream.Length)
      {
        _ = new SlUInt32(request.ReplyStream);
      }
      if (request.HasFailed)
      {
        _accessLevelParameter?.Reset();
        ViewModels.MainWindowViewModel.ReportMessage("Set Security Level failed (" + request.Result + ")\nAccess level set to 0", Message.Category.Warning, $"{this}");
      }
      else
      {
        // The (byte)0 branch applies only if the completed request is not a SetSecurityLevel.
        _accessLevelParameter?.Set(request is Request.SetSecurityLevel setLevel ? setLevel.Level : (byte)0);
      }
      Trace.WriteLine($"AccessLevel: {_accessLevelParameter?.Level}", $"{this}");

      ConnectionEstablished();
    }
    public string SidFileName => _sid?.FileName;

    /// <summary>
    /// An existing Sid means the namespace is still valid, so polling just resumes. Otherwise the
    /// namespace is built from scratch.
    /// </summary>
    private void ConnectionEstablished()
    {
      if (_sid != null)
      {
        UpdateConnectState(ConnectState.Connected);
        UpdateIPAddress();
        ResumeConnection();
      }
      else GetSid();
    }
    private void GetSid()
    {
      ResetProgress();
      UpdateConnectState(ConnectState.Initializing);

      // Sid is given this Session and the application ID. Its Retrieve call drives what happens
      // next.
      _sid = new Sid(this, _applicationID);
      _sid.Retrieve();
    }
    /// <summary>
    /// Counts the progress steps that CreateParameters will take. For example: 8 fixed parameters +
    /// 100 parameters + 10 constants + 2 logic managers + 3 structures + tables holding 4 and 5
    /// arrays = 132.
    /// </summary>
    private static long TotalNumParameters(SidDocument sid, int nonSidCount)
    {
      long total =
        nonSidCount                          +
        sid.ParameterDescriptors  .Count     +
        sid.ConstantDescriptors   .Count     +
        sid.LogicManagerDescriptors.Count    +
        sid.StructureParameterDescriptors.Values.Count;
      // Entries that are not LookupTableDescriptor add nothing, matching the loop in
      // CreateParameters.
      foreach (System.Collections.DictionaryEntry li in sid.LookupTableDescriptors)
      {
        if (li.Value is LookupTableDescriptor lookupTable)
        {
          total += lookupTable.LookupTableArrayDescriptors.Length;
        }
      }
      return total;
    }
    /// <summary>
    /// Adds the fixed parameters first, then one parameter per descriptor, advancing progress at
    /// each descriptor. It then builds the browse tree, requests initial values, reports Connected
    /// and resubscribes.
    /// </summary>
    public void CreateParameters(SidDocument sid)
    {
      // A schema version of 21 or more turns on string hashing, and 20 or below turns it off. The
      // flag is set again on every build.
      _stringHashing = sid.SchemaVersion > 20;
      var parameterNames = new List<ParameterName>();

      // Present only if a login or set-level reply has already arrived. Without credentials there
      // is no access-level parameter.
      if (_accessLevelParameter != null)
      {
        Add(_accessLevelParameter);
      }

      Add(_IOLockParameter = new PanelParameter.IOLock(this));
      AddSystemID(new PanelParameter.ApplicationID(this, GetApplicationID));

      AddSystemID(_configIDParameter  = new PanelParameter.ConfigID  (this));
      AddSystemID(_controlIDParameter = new PanelParameter.ControlID (this));
      AddSystemID(new PanelParameter.SystemID(this, "Product",  87, false));
      AddSystemID(new PanelParameter.SystemID(this, "Protocol", 80, false));
      AddSystemID(new PanelParameter.SystemID(this, "System",   81, false));

      // The fixed entries already added count as done: 7, or 8 with access level. This means the
      // progress bar starts partly filled.
      long total = TotalNumParameters(sid, _parametersByName.Count);
      StartProgressPhase(total, 75);

      int cIgnored = 0;
      long cDone = _parametersByName.Count;

      // Every descriptor advances progress, even if it is skipped or fails, so cDone reaches
      // total.
      foreach (System.Collections.DictionaryEntry di in sid.ParameterDescriptors)
      {
        SetProgress(++cDone);
        if (di.Value is ParameterDescriptor par)
        {
          // Structure fields and bit fields become no parameter and are counted only as ignored.
          if (par is StructureFieldParameterDescriptor)
          {
            ++cIgnored;
            continue;
          }
          if (par.IsBitField)
          {
            ++cIgnored;
            continue;
          }
          try
          {
            // A creation failure, or a duplicate key thrown by Dictionary.Add, is logged and then
            // skipped. Such a descriptor is counted neither as a parameter nor as ignored.
            AddNamed(PanelParameter.Create(this, par), par.Name);
          }
          catch (System.Exception e)
          {
            Trace.WriteLine($"Failed to create parameter '{par.Name}':\n{e.Message}", $"{this}");
          }
        }
      }
      foreach (System.Collections.DictionaryEntry di in sid.ConstantDescriptors)
      {
        SetProgress(++cDone);
        if (di.Value is ConstantDescriptor cnst)
        {
          try
          {
            AddNamed(PanelParameter.Create(this, cnst), cnst.Name);
          }
          catch (System.Exception e)
          {
            Trace.WriteLine($"Failed to create constant parameter '{cnst.Name}':\n{e.Message}", $"{this}");
          }
        }
      }
      foreach (System.Collections.DictionaryEntry di in sid.LogicManagerDescriptors)
      {
        SetProgress(++cDone);
        if (di.Value is LogicManagerDescriptor lgc)
        {
          try
          {
            AddNamed(PanelParameter.Create(this, lgc), lgc.Name);
          }
          catch (System.Exception e)
          {
            Trace.WriteLine($"Failed to create logic manager parameter '{lgc.Name}':\n{e.Message}", $"{this}");
          }
        }
      }
      foreach (StructureParameterDescriptor lgc in sid.StructureParameterDescriptors.Values)
      {
        SetProgress(++cDone);
        try
        {
          AddNamed(PanelParameter.Create(this, lgc), lgc.Name);
        }
        catch (System.Exception e)
        {
          Trace.WriteLine($"Failed to create analog manager parameter '{lgc.Name}':\n{e.Message}", $"{this}");
        }
      }
      foreach (System.Collections.DictionaryEntry li in sid.LookupTableDescriptors)
      {
        if (li.Value is LookupTableDescriptor table)
        {
          foreach (ParameterDescriptor par in table.LookupTableArrayDescriptors)
          {
            SetProgress(++cDone);
            try
            {
              AddNamed(PanelParameter.Create(this, par), par.Name);
            }
            catch (System.Exception e)
            {
              Trace.WriteLine($"Failed to create table parameter '{par.Name}':\n{e.Message}", $"{this}");
            }
          }
        }
      }
      Trace.WriteLine($"#parameters:{_parametersByName.Count} #ignored:{cIgnored} #total:{total}", $"{this}");
      // Created plus ignored equals total only when no creation failed. Each failure lowers count
      // by one.
      int count = _parametersByName.Count + cIgnored;
      if (count != total)
      {
        Trace.WriteLine($"#total expected:{total} #actual:{count}", $"{this}");
      }
      // The browse tree is built before any initial value has been requested.
      _viewModel.CreateBrowseTree(parameterNames);
      ResetProgress();
      Trace.WriteLine("Connected to " + _IPAddress, $"{this}");

      #region Local functions
      void Add(PanelParameter par)
      {
        // Fixed parameters are keyed by FullName. FindParameter and SubscribeParameters look them
        // up in the same dictionary.
        _parametersByName.Add(par.FullName, par);
        parameterNames.Add(new ParameterName(par.FullName));
      }
      void AddSystemID(PanelParameter.SystemID par)
      {
        _systemIDParameters.Add(par);
        Add(par);
      }
      // Reads the field on each call rather than taking a snapshot.
      string GetApplicationID() => _applicationID;
      void AddNamed(PanelParameter par, ParameterName name)
      {
        // Descriptor-based parameters are keyed by EscapedName. Dictionary.Add throws if the same
        // key appears twice.
        _parametersByName.Add(name.EscapedName, par);
        parameterNames.Add(name);
      }
      #endregion
      
      // Runs after the descriptor loops. The local functions above do not interrupt the method's
      // flow.
      _IOLockParameter.RequestValue();
      _systemIDParameters.ForEach(p => p.RequestValue());
      UpdateConnectState(ConnectState.Connected);
      // Passing ResumeConnection as the continuation means the polling groups resume only after
      // the view model has resubscribed.
      _viewModel.ResubscribeParameters(ResumeConnection);
    }
    public List<PanelParameter> TunableListParameters
    {
      get
      {
        // Builds a new list on each read, in dictionary enumeration order.
        var list = new List<PanelParameter>();
        foreach (var p in _parametersByName.Values)
        {
          if (p.IsTunableListParameter)
          {
            list.Add(p);
          }
        }
        return list;
      }
    }
    public PanelParameter FindParameter(string escapedName)
    {
      // Returns null for unknown names. The key is the escaped name or FullName used when the
      // parameter was added.
      return _parametersByName.TryGetValue(escapedName, out PanelParameter par) ? par : null;
    }
    public void LockIO()
    {
      Send(new Request.ShutDown(ShutDownFinished));
    }
    private void ShutDownFinished(Request request)
    {
      // On success, the device's own result text is shown as the message.
      string text = request.HasFailed ? "Lock IO failed (" + request.Result + ")" : request.Result;
      Message.Category type = request.HasFailed ? Message.Category.Error : Message.Category.Info;
      ViewModels.MainWindowViewModel.ReportMessage(text, type, $"{this}");
    }
    public void ResetControl()
    {
      Send(new Request.Reset(ResetFinished));
    }
    private void ResetFinished(Request request)
    {
      string text = request.HasFailed ? "Reset control failed (" + request.Result + ")" : request.Result;
      Message.Category type = request.HasFailed ? Message.Category.Error : Message.Category.Info;
      ViewModels.MainWindowViewModel.ReportMessage(text, type, $"{this}");
      // Reconnects whether or not the reset succeeded, using the same address and credentials.
      Reconnect();
    }
    public void SaveValues()
    {
      Send(new Request.SaveValues(SaveValuesFinished));
    }
    private void SaveValuesFinished(Request request)
    {
      string text = request.HasFailed ? "SaveValues failed (" + request.Result + ")" : request.Result;
      Message.Category type = request.HasFailed ? Message.Category.Error: Message.Category.Info;
      ViewModels.MainWindowViewModel.ReportMessage(text, type, $"{this}");
    }
    public void SetControlID(string controlID)
    {
      if (string.IsNullOrEmpty(controlID))
      {
        ViewModels.MainWindowViewModel.ReportMessage("ControlID not changed; cannot be empty", Message.Category.Error, $"{this}");
        return;
      }
      // Compared as strings. Resending the current value is only reported, not sent.
      if (controlID == _controlIDParameter?.Value?.ToString())
      {
        ViewModels.MainWindowViewModel.ReportMessage("ControlID not changed; already set to value specified", Message.Category.Info, $"{this}");
        return;
      }
      Send(new Request.SetControlID(controlID, SetControlIDFinished));
    }
    private void SetControlIDFinished(Request request)
    {
      string text = request.HasFailed ?
        "The control rejected the request to change the ControlID (" + request.Result + ")" :
        request.Result + $"\n\nNOTE: Refer to the control specific procedure for\nmaking the new ControlID permanent";
      Message.Category type = request.HasFailed ? Message.Category.Error : Message.Category.Info;
      ViewModels.MainWindowViewModel.ReportMessage(text, type, $"{this}");
      // Reading the value again makes ControlID reflect whatever the device actually holds.
      _controlIDParameter?.RequestValue();// force re-read to ensure value is in synch with actual control ID
    }
    public void SubscribeParameters(List<string> parameterNames, System.Action<PanelParameter> addParameterViewModel)
    {
      parameterNames.ForEach
      (
        parameterName =>
        {
          // Unknown names get a placeholder that is never polled: TagNotFound while connected,
          // Suspended otherwise.
          if (!_parametersByName.TryGetValue(parameterName, out var par))
          {
            par = _isConnected ? new PanelParameter.TagNotFound(this, parameterName) : new PanelParameter.Suspended(this, parameterName);
            addParameterViewModel.Invoke(par);
            return;
          }
          Trace.WriteLine("addParameterViewModel  " + par.FullName);
          // The view model receives the parameter before it is sent to a polling group.
          addParameterViewModel.Invoke(par);
          switch (par)
          {
            case PanelParameter.AccessLevel _:
              break;
            case PanelParameter.IOLock _:
              break;
            // Cases are tried in order, so every SystemID is caught here. Only ConfigID subscribes
            // itself, and the other IDs are not polled.
            case PanelParameter.SystemID id: if (id is PanelParameter.ConfigID cfg) cfg.Subscribe(); break;
            // Constants are never polled, and because this case comes first that includes string
            // constants.
            case var _ when par.IsSidConstant:
              break;
            case PanelParameter.String str:
              if (_stringHashing)
              {
                // With hashing on, only the hash is polled. GetStringValue fetches the full string
                // when the cache misses.
                _pollingGroup.AddParameter(str.HashParameter);
              }
              else
              {
                _pollingGroup.AddParameter(par);
              }
              break;
            case var _ when par.IsFloatArray:
              _arrayPollingGroup.AddParameter(par);
              break;
            default:
              _pollingGroup.AddParameter(par);
              break;
          }
        }
      );
    }
    /// <summary>
    /// The case order differs from SubscribeParameters: float arrays are checked before strings.
    /// </summary>
    public void UnsubscribeParameters(List<PanelParameter> parameters)
    {
      parameters.ForEach
      (
        par =>
        {
          switch (par)
          {
            case PanelParameter.AccessLevel _:
              break;
            case PanelParameter.IOLock _:
              break;
            case PanelParameter.SystemID id: if (id is PanelParameter.ConfigID cfg) cfg.Unsubscribe(); break;
            case var _ when par.IsSidConstant:
              break;
            case var _ when par.IsFloatArray:
              _arrayPollingGroup.RemoveParameter(par);
              break;
            case PanelParameter.String str:
              // Removes both the string and its hash, since GetStringValue may have added the
              // string itself to the polling group.
              _pollingGroup.RemoveParameter(str);
              if (_stringHashing)
              {
                _pollingGroup.RemoveParameter(str.HashParameter);
              }
              break;
            default:
              _pollingGroup.RemoveParameter(par);
              break;
          }
        }
      );
    }
    /// <summary>
    /// Returns true with a cached value when the hash is known. On a miss, or when the hash is
    /// null, it adds the string parameter to polling so that its full text gets read. Only the
    /// dictionary access is locked.
    /// </summary>
    public bool GetStringValue(PanelParameter.String parameter, uint? hash, out string value)
    {
      lock (_stringsByHash)
      {
        if (hash.HasValue)
        {
          if (_stringsByHash.TryGetValue(hash.Value, out value))
          {
            return true;
          }
        }
      }
      _pollingGroup.AddParameter(parameter);
      value = null;
      return false;
    }
    public void CacheStringValue(PanelParameter.String parameter)
    {
      // Without hashing, returns without touching the cache or the polling group.
      if (!_stringHashing)
      {
        return;
      }
      lock (_stringsByHash)
      {
        parameter.CacheString(_stringsByHash);
      }
      // Once the string is cached, it is removed from polling and future reads are served by hash.
      _pollingGroup.RemoveParameter(parameter);
    }
    public override string ToString() => $"Session {_IPAddress}";

    // ReSharper disable InconsistentNaming
    private string _IPAddress = string.Empty;
    /// <summary>
    /// Set by Connect and read by UpdateIPAddress.
    /// </summary>
    private bool _IPChanged = false;
    // ReSharper restore InconsistentNaming

    private readonly ViewModels.MainWindowViewModel _viewModel;

    private Credentials.NonExpiring _credentials;
    private string _fingerprint;

    /// <summary>
    /// Holds an attempt that has not yet been promoted. SuspendConnection closes it as well.
    /// </summary>
    private Connection _provisionalConnection;
    /// <summary>
    /// The only connection that Send uses.
    /// </summary>
    private Connection _connection;

    /// <summary>
    /// Decides whether strings are polled by hash. CreateParameters sets it.
    /// </summary>
    private bool _stringHashing = false;
    private bool _isConnected = false;
    private const bool STRING_HASHING = true;

    private string _applicationID;
    private PanelParameter.AccessLevel   _accessLevelParameter;
    private PanelParameter.IOLock        _IOLockParameter;
    private PanelParameter.ConfigID      _configIDParameter;
    private PanelParameter.ControlID     _controlIDParameter;
    private readonly List<PanelParameter.SystemID> _systemIDParameters;
    /// <summary>
    /// Keyed by escaped path or FullName. Cleared only in ClearNamespace.
    /// </summary>
    private readonly Dictionary<string/*EscapedPath*/, PanelParameter> _parametersByName = new();

    private PollingGroup      _pollingGroup;
    private ArrayPollingGroup _arrayPollingGroup;

    /// <summary>
    /// Used as its own lock object. ClearNamespace does not clear it.
    /// </summary>
    private readonly Dictionary<uint/*hash*/, string/*value*/> _stringsByHash = new();

    /// <summary>
    /// Non-null means a namespace exists, and ConnectionEstablished relies on that to choose
    /// between resuming and rebuilding.
    /// </summary>
    private Sid _sid;
  }
}
