/*
 * Keeps a process-wide table of SSH sessions keyed by long values, each tunnelling to a service
 * port on the remote host through a direct TCP/IP channel opened with the Chilkat Ssh class.
 * Public static methods look up the Shell for a key under the lock and hand the work to a private
 * Do method on that instance. A session is made either in one step by Connect or in two by
 * StartConnection then AuthenticateSshCredentials, and a returned key of 0 means failure.
 * Connection details stay on the instance so Send and EnsureConnected can rebuild a dropped
 * session through DoReconnect.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Avalonia.Controls;
using Chilkat;

namespace SecureShell;

#pragma warning disable CS1591
public class Shell
{
    public const int DirectSecureShellPort = 22;
    /// <summary>
    /// Remote service port reached through the forwarded channel, used by Connect and by
    /// AuthenticateSshCredentials.
    /// </summary>
    const int VxServicePort = 667;
    public const string IPAddressForPortForwarding = "localhost";   // NEVER TOUCH THIS!
    /// <summary>
    /// Message that Receive reports when the key has no registered session.
    /// </summary>
    public const string MissingKey = "Conversation not found";

    /// <summary>
    /// A NAT port of 0 means a direct connection, so _NATPort 0 connects to 22 and _NATPort 2222
    /// connects to 2222.
    /// </summary>
    private int SecureShellPort => _NATPort == 0 ? DirectSecureShellPort : _NATPort;

    /// <summary>
    /// These fields keep the last connection arguments so DoReconnect can replay DoConnect without
    /// the caller supplying them again.
    /// </summary>
    private string _IPAddress;
    private string _Account;
    private string _Password;
    private int _iVxServicePort;
    private CS_CONNECT_TYPE _connectType;
    private Window _parentWindow;

    private bool DoConnect(string IPAddress,
                           int NATPort,
                           string Account,
                           string Password,
                           int iVxServicePort,
                           ref string message,
                           CS_CONNECT_TYPE connectType,
                           Window parentWindow)
    {
        try
        {
            SshKey privateKey = null;

            // Instantiate interface...
            _shell = new Ssh();

            _NATPort = NATPort;
            _IPAddress = IPAddress;
            _NATPort = NATPort;
            _Account = Account;
            _Password = Password;
            _iVxServicePort = iVxServicePort;
            _connectType = connectType;
            _parentWindow = parentWindow;

            // Settings for this connect type decide whether key authentication is used and what
            // case the account name must have.
            Utility.EstablishSettings(connectType,
                                      out bool fUsingSecureKey,
                                      out REQUIRED_CASE requiredCase);

            // Only the local Account is lowered; _Account keeps the caller's casing, so every
            // reconnect repeats this step.
            if (requiredCase == REQUIRED_CASE.LOWER)
                Account = Account.ToLower();

            // Each new Ssh object must be unlocked with the authorization string before Connect
            // will work.
            if (!_shell.UnlockComponent(Utility.CHILKAT_AUTHORIZATION))
            {
                message = _shell.LastErrorText;
                return false;
            }

            if (!_shell.Connect(IPAddress, SecureShellPort))
            {
                message = "Unable to establish connection.\n" +
                          _shell.LastErrorText;
                return false;
            }

            if (fUsingSecureKey)
            {
                if (!_shell.AuthenticatePwPk("shelluser", privateKey.Password, privateKey))
                {
                    message = _shell.LastErrorText;
                    _shell.Disconnect();
                    return false;
                }
            }
            else if (!_shell.AuthenticatePw(Account, Password))
            {
                // When the required case is unknown, one retry with the lowercased account is made
                // before giving up.
                if (requiredCase == REQUIRED_CASE.UNKNOWN &&
                    _shell.AuthenticatePw(Account.ToLower(), Password))
                    requiredCase = REQUIRED_CASE.LOWER;
                else
                {
                    message = "Failed to authenticate credentials.\n";
                    _shell.Disconnect();
                    return false;
                }
            }

            _shell.IdleTimeoutMs = 0;

            // Now open the port forwarding...
            _channel = _shell.OpenDirectTcpIpChannel(IPAddressForPortForwarding, iVxServicePort);
            // A negative channel number signals failure; the SSH session is dropped so no
            // authenticated session is left without a tunnel.
            if (_channel < 0)
            {
                message = "Unable to open forwarded port";
                _shell.Disconnect();
                return false;
            }

            // IsCommunicating depends on this flag, so it is set only after the channel opened.
            _connected = true;
            return true;
        }
        finally
        {
        }
    }

    /// <summary>
    /// Tick-based key that differs from the previous one; two calls in the same tick T give T then
    /// T+1. All shown callers read it inside the lock, which guards PREVIOUS_KEY. Ticks are
    /// positive, so a key is never 0.
    /// </summary>
    private static long NewKey
    {
        get
        {
            long key = DateTime.Now.Ticks;
            if (key == PREVIOUS_KEY)
                ++key;
            PREVIOUS_KEY = key;

            return key;
        }
    }


    private Ssh? _shell = null;
    private bool _connected = false;
    private int _channel = 0;
    private int _NATPort = 0;

    /// <summary>
    /// First half of the two-step path: connects without authenticating and registers the session,
    /// returning its key, or 0 with message set when unlocking or connecting fails.
    /// </summary>
    public static long StartConnection(string IPAddress,
                                       ref string message,
                                       CS_CONNECT_TYPE connectType,
                                       Window parentWindow)
    {
        Shell shell = new();
        if (shell.DoStartConnection(IPAddress, ref message, connectType, parentWindow))
        {
            lock (_conversationsMutex)
            {
                long key = NewKey;
                _conversations.Add(key, shell);

                return key;
            }
        }

        return 0L;
    }

    /// <summary>
    /// _NATPort stays 0 here, so the connection always goes to port 22.
    /// </summary>
    private bool DoStartConnection(string IPAddress,
                                   ref string message,
                                   CS_CONNECT_TYPE connectType,
                                   Window parentWindow)
    {
        try
        {
            // Instantiate interface...
            _shell = new();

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
        finally
        {
        }
    }

    /// <summary>
    /// Second half of the two-step path; an unknown key makes the dictionary indexer throw
    /// KeyNotFoundException, and any failure message is dropped, leaving only the boolean.
    /// </summary>
    public static bool AuthenticateSshCredentials(long key,
                                                  string Account,
                                                  string Password)
    {
        Shell conversation;
        lock (_conversationsMutex)
            conversation = _conversations[key];
        string message = string.Empty;

        return conversation.DoAuthenticateSshCredentials(Account, Password, ref message);
    }

    private bool DoAuthenticateSshCredentials(string account,
                                              string password,
                                              ref string message)
    {
        if (_shell == null)
            return false;
        if (!_shell.IsConnected)
        {
            message = "The SSH connection is no longer valid.";
            return false;
}

        _Account = account;
        _Password = password;
        // Recording the port here lets a later DoReconnect reopen the same forwarded service.
        _iVxServicePort = VxServicePort;

        // On failed authentication the session is disconnected, so the key stays registered but
        // cannot communicate until reconnected.
        if (!_shell.AuthenticatePw(account, password))
        {
            message = "Failed to authenticate credentials.";
            _shell.Disconnect();
            return false;
        }

        _shell.IdleTimeoutMs = 0;

        // Now open the port forwarding...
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

    /// <summary>
    /// One-step path: connects, authenticates and opens the tunnel, registering the session only on
    /// success; on failure it returns 0 and the Shell is discarded.
    /// </summary>
    public static long Connect(string IPAddress,
                               int NATPort,
                               string Account,
                               string Password,
                               ref string message,
                               CS_CONNECT_TYPE connectType,
                               Window parentWindow)
    {
        Shell conversation = new();
        if (conversation.DoConnect(IPAddress, NATPort, Account, Password, VxServicePort, ref message, connectType, parentWindow))
        {
            lock (_conversationsMutex)
            {
                long key = NewKey;
                _conversations.Add(key, conversation);

                return key;
            }
        }

        return 0L;
    }


    /// <summary>
    /// Registers a session holding only the NAT port, with no Ssh object, so IsCommunicating is
    /// false and the first Send or EnsureConnected goes through DoReconnect with the fields stored
    /// so far.
    /// </summary>
    public static long StaticConnection(int NATPort)
    {
        Shell conversation = new()
                             {
                                 _NATPort = NATPort
                             };

        lock (_conversationsMutex)
        {
            long key = NewKey;
            _conversations.Add(key, conversation);

            return key;
        }
    }

    /// <summary>
    /// Clears _shell and the flag even when not connected, leaving the instance ready for a fresh
    /// DoConnect.
    /// </summary>
    private void DoDisconnect()
    {
        try
        {
            if (_connected)
                _shell?.Disconnect();
            _shell = null;
            _connected = false;
        }
        finally
        {
        }
    }

    /// <summary>
    /// Disconnects and unregisters under the lock; an unknown key does nothing.
    /// </summary>
    public static void Disconnect(long key)
    {
        lock (_conversationsMutex)
        {
            if (_conversations.TryGetValue(key, out Shell shell))
            {
                shell.DoDisconnect();
                _conversations.Remove(key);
            }
        }
    }

    /// <summary>
    /// Returns null for an unknown key, which every public wrapper turns into false or 0.
    /// </summary>
    private static Shell? Find(long key)
    {
        lock (_conversationsMutex)
        {
            return _conversations.TryGetValue(key, out Shell? shell) ? shell : null;
        }
    }

    /// <summary>
    /// All three must hold: the flag set by a successful connect, a live SSH connection, and the
    /// forwarded channel still open.
    /// </summary>
    private bool IsCommunicating()
    {
        return _connected &&
               _shell is { IsConnected: true } &&
               _shell.ChannelIsOpen(_channel);
    }

    public static bool Communicating(long key)
    {
        Shell? conversation = Find(key);
        if (conversation != null)
            return conversation.IsCommunicating();

        return false;
    }

    private bool DoCheckConnection()
    {
        return IsCommunicating() && _shell != null && _shell.CheckConnection();
    }

    public static bool CheckConnection(long key)
    {
        Shell? conversation = Find(key);
        if (conversation != null)
            return conversation.DoCheckConnection();
        
        return false;
    }

    /// <summary>
    /// ChannelPoll waits up to 10 ms; a positive count means bytes are waiting, while zero,
    /// negative results or a null _shell give false.
    /// </summary>
    private bool IsDataAvailable()
    {
        if (IsCommunicating())
        {
            // Check for incoming data on the channel.
            return _shell?.ChannelPoll(_channel, 10) > 0;
        }

        return false;
    }

    public static bool DataAvailable(long key)
    {
        Shell? conversation = Find(key);
        if (conversation != null)
            return conversation.IsDataAvailable();

        return false;
    }

    private bool DoSend(byte[] data, ref string message)
    {
        try
        {
            // A session that is not communicating is rebuilt first, so a send may first pay for a
            // full reconnect and then use the new channel.
            if ((IsCommunicating() || DoReconnect()) && _shell != null)
            {
                if (_shell.ChannelSendData(_channel, data))
                    return true;

                // A failed send records the library's error text and falls through to return
                // false.
                message = _shell.LastErrorText;
            }
            else
            {
                message = "Channel no longer communicating!";
                return false;
            }
        }
        catch (Exception ex)
        {
            message = ex.Message;
        }

        return false;
    }

    public static bool Send(long key, byte[] data, ref string message)
    {
        Shell? conversation = Find(key);
        if (conversation != null)
            return conversation.DoSend(data, ref message);
        
        return false;
    }

    /// <summary>
    /// Tears the session down, then reconnects with the stored fields; the reconnect message is
    /// discarded, so callers see only the boolean.
    /// </summary>
    private bool DoReconnect()
    {
        DoDisconnect();
        string message = string.Empty;

        return DoConnect(_IPAddress, _NATPort, _Account, _Password, _iVxServicePort, ref message, _connectType, _parentWindow);
    }


    /// <summary>
    /// Returns true at once when the session is communicating, otherwise tries one reconnect; an
    /// unknown key gives false.
    /// </summary>
    public static bool EnsureConnected(long key)
    {
        Shell? conversation = Find(key);
        if (conversation != null)
        {
            if (conversation.IsCommunicating())
            {
                return true;
            }
            else
            {
                return conversation.DoReconnect();
            }
        }
        
        return false;
    }

    /// <summary>
    /// Returns the number of bytes read into bytes; when the session is not communicating it
    /// returns 0 with bytes null and message unchanged.
    /// </summary>
    private int DoReceive(out byte[] bytes, ref string message)
    {
        try
        {
            if (IsCommunicating() && _shell != null)
            {
                bytes = _shell.GetReceivedData(_channel);
                // A null result from GetReceivedData marks a read failure, reported through
                // LastErrorText.
                if (bytes == null)
                {
                    message = _shell.LastErrorText;
                    return 0;
                }
                return bytes.Length;
            }
        }
        catch (Exception ex)
        {
            message = ex.Message;
        }
        finally
        {
        }

        bytes = null;
        return 0;
    }

    /// <summary>
    /// An unknown key sets MissingKey so callers can tell it from an empty read.
    /// </summary>
    public static int Receive(long key, out byte[] bytes, ref string message)
    {
        Shell? conversation = Find(key);
        if (conversation != null)
            return conversation.DoReceive(out bytes, ref message);

        message = MissingKey;
        bytes = null;
        return 0;
    }

    #region Conversation Managment
    /// <summary>
    /// Shared by all sessions; additions, removals and lookups by key all take the lock.
    /// </summary>
    static readonly Dictionary<long, Shell> _conversations = new();
    /// <summary>
    /// Used only as the object the lock statements lock on around the table and key generation.
    /// </summary>
    static readonly Mutex _conversationsMutex = new();
    /// <summary>
    /// Last key issued by NewKey, used to bump a repeated tick value.
    /// </summary>
    static long PREVIOUS_KEY = 0;
    #endregion
}
