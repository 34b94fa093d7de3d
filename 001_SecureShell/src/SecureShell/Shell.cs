/*
 * Keeps SSH sessions that tunnel to a service port, stored in a static dictionary under long keys
 * that act as handles. A session is opened either in one step by Connect, or in two steps by
 * StartConnection followed by AuthenticateSshCredentials. Both paths store the connection
 * arguments on the instance, so DoReconnect can rebuild a dropped session. The static wrappers
 * look the key up and pass the call to the instance; a key of 0 marks a failed open.
 */
using Microsoft.Extensions.Logging;

namespace SecureShell;

// ReSharper disable InconsistentNaming

public class Shell
{
    public const int DirectSecureShellPort = 22;
    /// <summary>
    /// Remote service port that both connect paths forward to.
    /// </summary>
    private const int VxServicePort = 667;
    /// <summary>
    /// Forwarding target sent to the SSH server, so the server connects to its own loopback at the
    /// service port.
    /// </summary>
    public const string IPAddressForPortForwarding = "localhost";

    /// <summary>
    /// Message that Receive returns for a key it does not find.
    /// </summary>
    public const string MissingKey = "Conversation not found";

    // This dictionary tracks multiple conversations. Each should be identified by a key.
    private static readonly Dictionary<long, Shell> _conversations = new();
    /// <summary>
    /// Shared by every Shell; adds and removes lock on this object.
    /// </summary>
    private static readonly Mutex _conversationsMutex = new();

    private Chilkat.Ssh _shell;
    private bool _connected;

    private int _channel;

    /// <summary>
    /// These fields keep the last connection arguments so DoReconnect can replay DoConnect with the
    /// same values.
    /// </summary>
    private int _NATPort;
    private string _IPAddress;
    private string _Account;
    private string _Password;
    private int _iVxServicePort;
    private CS_CONNECT_TYPE _connectType;

    private object _parentWindow;
    /// <summary>
    /// A NAT port of 0 means a direct connection: 0 gives 22, and 2222 gives 2222.
    /// </summary>
    private int SecureShellPort => _NATPort != 0 ? _NATPort : DirectSecureShellPort;

    // ReSharper disable once UnusedParameter.Local
    private bool DoConnect(string IPAddress, int NATPort, string Account, string Password, int iVxServicePort,
        ref string message, CS_CONNECT_TYPE connectType, object parentWindow)
    {
        Chilkat.SshKey PrivateKey = null;
        // A new SSH object is built, and every argument is recorded before any step can fail, so a
        // later reconnect reuses the same values.
        _shell = new Chilkat.Ssh();
        _NATPort = NATPort;
        _IPAddress = IPAddress;
        _NATPort = NATPort;
        _Account = Account;
        _Password = Password;
        _iVxServicePort = iVxServicePort;
        _connectType = connectType;
        _parentWindow = parentWindow;

        // The connect type decides whether key authentication is used and which account-name case
        // the server needs.
        Utility.EstablishSettings(connectType, out var bUsesKeys, out var bUsesLowerCase);
        // Only the local Account is lowercased, and _Account keeps the caller's case, so a
        // reconnect applies the rule again; for example, "Admin" is sent as "admin".
        if (bUsesLowerCase == REQUIRED_CASE.LOWER)
            Account = Account.ToLower();

        // The component must be unlocked before Connect; on failure the library's error text is
        // returned.
        if (!_shell.UnlockComponent(Utility.CHILKAT_AUTHORIZATION))
        {
            message = _shell.LastErrorText;
            return false;
        }

        if (!_shell.Connect(IPAddress, SecureShellPort))
        {
            message = "Unable to establish connection.\n" + _shell.LastErrorText;
            return false;
        }


        if (bUsesKeys)
        {
            if (!_shell.AuthenticatePwPk("tunneluser", PrivateKey.Password, PrivateKey))
            {
                message = _shell.LastErrorText;
                _shell.Disconnect();
                return false;
            }
        }
        else if (!_shell.AuthenticatePw(Account, Password))
        {
            // When the case is unknown, the call retries once in lowercase: "Admin" is rejected,
            // then "admin" is tried with the same password.
            if (bUsesLowerCase == REQUIRED_CASE.UNDETERMINED &&
                _shell.AuthenticatePw(Account.ToLower(), Password))
                bUsesLowerCase = REQUIRED_CASE.LOWER;
            else
            {
                message = "Failed to authenticate credentials.\n" ;
                _shell.Disconnect();
                return false;
            }
        }

        _shell.IdleTimeoutMs = 0;

        // Opens a direct-tcpip channel through the session; later poll, send and receive calls all
        // use this channel number, and a negative number means failure.
        _channel = _shell.OpenDirectTcpIpChannel(IPAddressForPortForwarding, iVxServicePort);
        if (_channel < 0)
        {
            message = "Unable to open forwarded port";
            _shell.Disconnect();
            return false;
        }

        // Only now does the instance count as connected; IsCommunicating and DoDisconnect both
        // read this flag.
        _connected = true;

        return true;
    }

    private bool DoStartConnection(string IPAddress, ref string message, CS_CONNECT_TYPE connectType,
        object parentWindow)
    {
        // First half of the two-step path, which connects without authenticating; _connected stays
        // false until DoAuthenticateSshCredentials succeeds.
        _shell = new Chilkat.Ssh();
        _IPAddress = IPAddress;
        _connectType = connectType;
        _parentWindow = parentWindow;

        if (!_shell.UnlockComponent(Utility.CHILKAT_AUTHORIZATION))
        {
            message = _shell.LastErrorText;
            return false;
        }

        if (!_shell.Connect(IPAddress, SecureShellPort))
        {
            message = "Unable to establish connection";
            return false;
        }

        return true;
    }

    private bool DoAuthenticateSshCredentials(string account, string password, ref string message)
    {
        // With no prior StartConnection, it returns false and leaves the message unchanged.
        if (_shell == null)
            return false;

        if(_shell.IsConnected == false)
        {
            message = "The SSH connection is no longer valid.";
            return false;
        }

        // The credentials are stored with the fixed service port so that a later reconnect can run
        // the one-step DoConnect.
        _Account = account;
        _Password = password;
        _iVxServicePort = VxServicePort;
       
        if (!_shell.AuthenticatePw(account, password))
        {
            message = "Failed to authenticate credentials.";
            _shell.Disconnect();
            return false;
        }

        _shell.IdleTimeoutMs = 0;

        _channel = _shell.OpenDirectTcpIpChannel(IPAddressForPortForwarding, VxServicePort);
        if (_channel < 0)
        {
            message = "Unable to open forwarded port";
            _shell.Disconnect();
            return false;
        }

        _connected = true;
        return _connected;
    }
    
    private static long NewKey
    {
        get
        {
            // The key is the current clock tick; if it equals the previous key, it is bumped by
            // one, so a previous 1000 and a current 1000 give 1001.
            var tick = DateTime.Now.Ticks;
            if (tick == PREVIOUS_KEY)
                tick++;
            PREVIOUS_KEY = tick;
            return tick;
        }
    }

    
    private static long PREVIOUS_KEY = 0;

    public static long
        StartConnection(string IPAddress, ref string message, CS_CONNECT_TYPE connectType, object parentWindow)
    {
        // The key is registered only after the connection succeeds; on failure the caller gets 0
        // and the message.
        var shell = new Shell();

        if (!shell.DoStartConnection(IPAddress, ref message, connectType, parentWindow)) return 0;

        long key;
        lock (_conversationsMutex)
        {
            key = NewKey;
            _conversations.Add(key, shell);
        }

        return key;
    }

    public static bool AuthenticateSshCredentials(long key, string Account, string Password)
    {
        // The indexer throws KeyNotFoundException for an unknown key; the failure message is
        // dropped, so the caller gets only true or false.
        var shell = _conversations[key];
        string message = string.Empty;
        return shell.DoAuthenticateSshCredentials(Account, Password, ref message);
    }

    public static long Connect(string IPAddress, int NATPort, string Account, string Password, ref string message,
        CS_CONNECT_TYPE connectType, object parentWindow)
    {
        var shell = new Shell();

        if (!shell.DoConnect(IPAddress, NATPort, Account, Password, VxServicePort, ref message, connectType,
                parentWindow))
            return 0;

        long key;
        lock (_conversationsMutex)
        {
            key = NewKey;
            _conversations.Add(key, shell);
        }

        return key;
    }

    public static long StaticConnection(int NATPort)
    {
        // Registers an entry with only the NAT port set and no SSH session, so Communicating
        // reports false for it.
        var cShell = new Shell();
        cShell._NATPort = NATPort;
        long key;
        lock (_conversationsMutex)
        {
            key = NewKey;
            _conversations.Add(key, cShell);
        }

        return key;
    }

    private void DoDisconnect()
    {
        // The remote disconnect is called only when the session is fully connected, but the SSH
        // object is dropped in every case.
        if (_connected) _shell?.Disconnect();

        _shell = null;
        _connected = false;
    }

    public static void Disconnect(long key)
    {
        if (_conversations.ContainsKey(key))
        {
            // The entry is disconnected first and then removed from the dictionary.
            var shell = _conversations[key];
            shell.DoDisconnect();
            lock (_conversationsMutex)
            {
                _conversations.Remove(key);
            }
        }
    }

    /// <summary>
    /// All three must hold: the connected flag, a live SSH session and an open forwarded channel.
    /// </summary>
    private bool IsCommunicating() => _connected && _shell is {IsConnected: true} && _shell.ChannelIsOpen(_channel);

    public static bool Communicating(long key)
    {
        return _conversations.ContainsKey(key) && _conversations[key].IsCommunicating();
    }

    /// <summary>
    /// Adds the library's live connection check on top of IsCommunicating.
    /// </summary>
    private bool DoCheckConnection() => IsCommunicating() && _shell != null && _shell.CheckConnection();

    public static bool CheckConnection(long key)
    {
        return _conversations.ContainsKey(key) && _conversations[key].DoCheckConnection();
    }

    /// <summary>
    /// Polls the channel for up to 10 ms; if _shell is null, the lifted comparison null &gt; 0
    /// gives false.
    /// </summary>
    private bool IsDataAvailable() => IsCommunicating() && _shell?.ChannelPoll(_channel, 10) > 0;

    public static bool DataAvailable(long key)
    {
        return _conversations.ContainsKey(key) && _conversations[key].IsDataAvailable();
    }


    private bool DoSend(byte[] data, ref string message)
    {
        try
        {
            // A dead channel triggers a full reconnect, and the send fails only if that reconnect
            // also fails.
            if ((!IsCommunicating() && !DoReconnect()) || _shell == null)
            {
                message = "Channel no longer communicating!";
                return false;
            }

            if (_shell.ChannelSendData(_channel, data))
                return true;
            message = _shell.LastErrorText;
        }
        catch (Exception e)
        {
            // Exceptions are turned into the message, and the method returns false.
            message = e.Message;
        }

        return false;
    }

    public static bool Send(long key, byte[] data, ref string message)
    {
        return _conversations.ContainsKey(key) && _conversations[key].DoSend(data, ref message);
    }

    private bool DoReconnect()
    {
        // The old session is dropped first, then DoConnect is replayed with the stored fields; the
        // reconnect message is discarded.
        DoDisconnect();
        string message = string.Empty;
        return DoConnect(_IPAddress, _NATPort, _Account, _Password, _iVxServicePort, ref message, _connectType,
            _parentWindow);
    }

    public static bool EnsureConnected(long key)
    {
        if (!_conversations.ContainsKey(key)) return false;
        // No reconnect is done while the channel still communicates.
        if (_conversations[key].IsCommunicating())
            return true;
        return _conversations[key].DoReconnect();
    }

    private int DoReceive(out byte[] bytes, ref string message)
    {
        try
        {
            // Returns the number of bytes read; when not communicating or after an exception, it
            // returns 0 with null bytes.
            if (IsCommunicating() && _shell != null)
            {
                bytes = _shell.GetReceivedData(_channel);
                // A null read reports the library's error text and returns 0.
                if (bytes == null)
                {
                    message = _shell.LastErrorText;
                    return 0;
                }

                return bytes.Length;
            }
        }
        catch (Exception e)
        {
            message = e.Message;
        }

        bytes = null;
        return 0;
    }

    public static int Receive(long key, out byte[] bytes, ref string message)
    {
        // An unknown key returns 0 with null bytes and the MissingKey message.
        if (!_conversations.ContainsKey(key))
        {
            message = MissingKey;
            bytes = null;
            return 0;
        }

        return _conversations[key].DoReceive(out bytes, ref message);
    }
}
