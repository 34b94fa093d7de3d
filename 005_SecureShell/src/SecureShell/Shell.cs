using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Chilkat;

namespace SecureShell
{
    /// <summary>
    ///     Shell class.  A wrapper around the Chilkat SSH client.
    /// </summary>
    public class Shell
    {
        /// <summary>
        /// Port of the forwarded channel opened after authentication. Connect and
        /// _AuthenticateSshCredentials always pass this value.
        /// </summary>
        private const int VxServicePort = 667;
        private const int RE_KEY_INTERVAL = 1000 * 3600;    // 1 hour

        /// <summary>
        /// _channel is the id returned by OpenDirectTcpIpChannel, and a negative value means the
        /// open failed. _connected becomes true only after that channel opens.
        /// </summary>
        private Chilkat.Ssh _shell;
        private bool _connected;
        private int _channel;
        /// <summary>
        /// Zero means no NAT port was given; SecureShellPort then falls back to
        /// DirectSecureShellPort.
        /// </summary>
        private int _NATPort;

        /// <summary>
        /// These hold every argument _Connect needs, so _Reconnect can rebuild the session without
        /// the caller supplying them again.
        /// </summary>
        private string _IPAddress;
        private string _Account;
        private string _Password;
        private int _iVxServicePort;
        private CS_CONNECT_TYPE _connectType;
        private IntPtr _hwndParent;

        /// <summary>
        /// Example: NATPort 2222 connects to 2222. NATPort 0 connects to DirectSecureShellPort,
        /// which is 22 unless reassigned.
        /// </summary>
        private int SecureShellPort
        {
            get
            {
                if (_NATPort != 0)
                    return _NATPort;

                return DirectSecureShellPort;
            }
        }

        /// <summary>
        /// Was necessary prior to MGW-58.
        /// </summary>
        public static int DirectSecureShellPort = 22;

        /// <summary>
        /// Was necessary prior to MGW-58.  Any string that is a non-empty will do now.
        /// </summary>
        public static string IPAddressForPortForwarding = "localhost";

        // These are used to key into a Dictionary of Connection Objects, so each connection
        // may be stored in a collection for later retrieval.
        static Dictionary<Int64, Shell> _conversations = new Dictionary<long, Shell>();
        /// <summary>
        /// lock uses this object as a monitor; the Mutex's own wait handle is never acquired.
        /// </summary>
        private static Mutex _conversationsMutex = new Mutex();

        /// <summary>
        /// Message Receive reports when the key is not in _conversations.
        /// </summary>
        public static string MissingKey = "Conversation not found";


        // Get a unique key, use date time ticks; small chance to be nonreq.
        private static long PREVIOUS_KEY = 0;
        /// <summary>
        /// Ticks count 100 ns units, so two calls within one tick would collide; the second gets
        /// the value plus one. Ticks are positive for any real date, so a key never equals the 0
        /// that Connect and StartConnection return on failure. Callers read this inside the
        /// _conversationsMutex lock because it updates PREVIOUS_KEY.
        /// </summary>
        private static long NewKey
        {
            get
            {
                long key = System.DateTime.Now.Ticks;
                if (key == PREVIOUS_KEY) ++key;
                PREVIOUS_KEY = key;
                return (key);
            }
        }

        /// <summary>
        /// Verifies the connection's fingerprint.
        /// </summary>
        public static bool VerifyHostKeyFingerprint(
           string fingerprint,
           string address,
           ref string message,
           IntPtr hwndParent)
        {
            // Fingerprint verification is disabled.
            return (true);
        }

        private void ExtensiveTrace(
            ref string message,
            string eventName)
        {
        }

        /// <summary>
        /// This method will Connect and authenticate the Account's
        /// credentials to the server.
        /// </summary>
        /// <param name="IPAddress">The IP Address of the secure shell server to connect to.</param>
        /// <param name="NATPort">The NAT port of the secure shell to connect to, or zero for 22.</param>
        /// <param name="Account">The credentials of the account to use on the secure shell server.</param>
        /// <param name="Password">The credentials of the account to use on the secure shell server.</param>
        /// <param name="iVxServicePort">The port of VxServie to open to for communications.</param>
        /// <param name="message">Contains a message if Connect failed.</param>
        /// <returns>True if the connection was made, false otherwise.</returns>
        private bool _Connect(
            string IPAddress,
            int NATPort,
            string Account,
            string Password,
            int iVxServicePort,
            ref string message,
            CS_CONNECT_TYPE connectType,
            IntPtr hwndParent)
        {
            SshKey keyPair = null;

            // Begin the client-server interaction.
            _shell = new Chilkat.Ssh();
            // Stored before connecting so SecureShellPort sees the new NATPort and a later
            // _Reconnect reuses the same values.
            _NATPort = NATPort;
            _IPAddress = IPAddress;
            _NATPort = NATPort;
            _Account = Account;
            _Password = Password;
            _iVxServicePort = iVxServicePort;
            _connectType = connectType;
            _hwndParent = hwndParent;

            // When connecting to these ports, use our credentials.
            bool useHijackerModeSSH;
            REQUIRED_CASE credentialsCase;
            Utility.EstablishSettings(connectType, out useHijackerModeSSH, out credentialsCase);
            // Lower-casing happens after _Account was saved, so _Account keeps the caller's case.
            // Each _Reconnect passes it through here and lowers it again.
            if (credentialsCase == REQUIRED_CASE.LOWER)
                Account = Account.ToLower();

            // First unlock the component.
            if (!_shell.UnlockComponent(Utility.CHILKAT_AUTHORIZATION))
            {
                // Nothing is connected yet, so there is no session to disconnect.
                message = _shell.LastErrorText;
                return false;
            }

            // Connect to the raw DMC server.
            if (!_shell.Connect(IPAddress, SecureShellPort))
            {
                message = "Unable to establish connection." + "\n" + _shell.LastErrorText;
                return false;
            }

            // We connect with the service account on appropriate 21000 series instruments.
            if (useHijackerModeSSH)
            {
                // 21000 Series SSH interface is hosed.
                if (!_shell.AuthenticatePwPk("fieldsvc", keyPair.Password, keyPair))
                {
                    message = _shell.LastErrorText;
                    _shell.Disconnect();
                    return false;
                }
            }

            // Authenticate as an account holder.
            else if (!_shell.AuthenticatePw(Account, Password))
            {
                // Special case - the DataLog uses GUI parameter, which we need to respect
                // for the background express function to work where it needs to be case sensitive.
                if (credentialsCase == REQUIRED_CASE.EITHER &&
                    _shell.AuthenticatePw(Account.ToLower(), Password))
                {
                    // Retries the lower-cased name on the same session only when either case is
                    // allowed. credentialsCase is local, so the next reconnect tries the given
                    // case first again.
                    credentialsCase = REQUIRED_CASE.LOWER;
                }
                else
                {
                    // Unlike the connect failure, this message does not include LastErrorText.
                    message = "Failed to authenticate credentials." + "\n";
                    _shell.Disconnect();
                    return false;
                }
            }

            // Poll.  Often we hang in CheckCharnnel, because a wrong password, so poll!
            _shell.IdleTimeoutMs = 0;

            // Like Telnet, open a channel to a destination server or port.
            _channel = _shell.OpenDirectTcpIpChannel(IPAddressForPortForwarding, iVxServicePort);
            // Disconnect here so an authenticated session without a usable channel is not left
            // open.
            if (_channel < 0)
            {
                message = "Unable to open forwarded port";
                _shell.Disconnect();
                return false;
            }

            // Set last, so _Communicating stays false through every early return above.
            _connected = true;
            return true;
        }


        /// <summary>
        /// This method will negotiate keys with the Client.
        /// </summary>
        /// <param name="IPAddress">The IP Address of the secure shell server to connect to.</param>
        /// <param name="message">Contains a message if Connect failed.</param>
        /// <returns>True if the connection was made, false otherwise.</returns>
        private bool _StartConnection(
            string IPAddress,
            ref string message,
            CS_CONNECT_TYPE connectType,
            IntPtr hwndParent)
        {
            // Begin the client-server interaction.
            _shell = new Chilkat.Ssh();
            // Only address, type and window are recorded here. Account, password and service port
            // are stored later by _AuthenticateSshCredentials.
            _IPAddress = IPAddress;
            _connectType = connectType;
            _hwndParent = hwndParent;

            // First unlock the component providing this native object.
            if (!_shell.UnlockComponent(Utility.CHILKAT_AUTHORIZATION))
            {
                message = _shell.LastErrorText;
                return false;
            }

            // Start a connection to the raw unencrypted root session.
            if (!_shell.Connect(IPAddress, SecureShellPort))
            {
                message = "Unable to establish connection";
                return false;
            }

            // Connected but not authenticated and without a channel; _connected stays false until
            // _AuthenticateSshCredentials succeeds.
            return true;
        }


        /// <summary>
        /// Called to check if the fingerprint is modified while negotiating security in the
        /// MPVs which is not captured by the subsequent call to authenticate credentials.
        /// </summary>
        private bool _AuthenticateSshFingerprint()
        {
            // Returns false only when no Ssh instance exists yet. VerifyHostKeyFingerprint itself
            // returns true.
            string message = string.Empty;
            return _shell != null ? VerifyHostKeyFingerprint(_shell.HostKeyFingerprint, _IPAddress, ref message, _hwndParent) : false;
        }

        /// <summary>
        /// This method will authenticate Account credentials for a conversation previously established
        /// by _StartConnection.
        /// </summary>
        /// <param name="Account">The credentials of the account to use on the secure shell server.</param>
        /// <param name="Password">The credentials of the account to use on the secure shell server.</param>
        /// <param name="message">Contains a message if Connect failed.</param>
        /// <returns>True if the connection was made, false otherwise.</returns>
        private bool _AuthenticateSshCredentials(
            string account,
            string password,
            ref string message)
        {
            // Returns false without setting a message when _StartConnection never ran on this
            // instance.
            if (_shell == null)
                return false;

            // If not connected, fail.
            if (!_shell.IsConnected)
            {
                message = "The SSH connection is no longer valid.";
                return false;
            }

            // We remember these for future attempts to send/receive when we lose connection by
            // implementing the idle kick timeout.
            _Account = account;
            _Password = password;
            // _NATPort is still 0 for instances created by StartConnection, so a reconnect from
            // here goes to DirectSecureShellPort.
            _iVxServicePort = VxServicePort;

            // A failed attempt drops the session. A second call on the same key then fails with
            // "The SSH connection is no longer valid.", and a new StartConnection key is needed.
            if (!_shell.AuthenticatePw(account, password))
            {
                message = "Failed to authenticate credentials.";
                _shell.Disconnect();
                return false;
            }

            // Poll.  Often we hang in CheckChannel, when wrong password, so poll!
            _shell.IdleTimeoutMs = 0;

            // Like Telnet, open a channel to a destination server or port.
            _channel = _shell.OpenDirectTcpIpChannel(IPAddressForPortForwarding, VxServicePort);
            // Same rule as in _Connect: a session without a channel is closed, not kept.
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
        /// This method will Connect and authenticate the Account's
        /// credentials to the server.
        /// </summary>
        /// <param name="IPAddress">The IP Address of the secure shell server to connect to.</param>
        /// <param name="message">Contains a message if Connect failed.</param>
        /// <returns>A key for a successful connection, zero otherwise.</returns>
        public static long StartConnection(
            string IPAddress,
            ref string message,
            CS_CONNECT_TYPE connectType,
            IntPtr hwndParent)
        {
            // Get new instance.
            Shell shell = new Shell();

            // Attempt to connect.
            if (!shell._StartConnection(IPAddress, ref message, connectType, hwndParent))
                return 0;
            // else success, return hashed value to actual class.

            // Create a key for the dictionary, thread safe this section.
            lock (_conversationsMutex)
            {
                // Get a unique key, make sure not in use at this time, use date time ticks; small chance to be nonreq.
                var key = NewKey;

                // Keep track of the object for incoming requests using the key when received.
                _conversations.Add(key, shell);

                // Return the new key for the connection that was created.
                return (key);
            }
        }

        // Overload to convert string back in a native pointer for strings.
        public static long StartConnection(
            string IPAddress,
            IntPtr pMessage,
            int i_connectType,
            IntPtr hwndParent)
        {
            // Result in a string for C#
            string message = string.Empty;

            // Pass to the underlying call
            long result = StartConnection(IPAddress, ref message, (CS_CONNECT_TYPE)i_connectType, hwndParent);

            // Convert the output to a native pointer.
            Utility.CopyStringToUnmanagedAscii(pMessage, message);

            // Return the unchanged result.
            return (result);
        }

        /// <summary>
        /// Called to check if the fingerprint is modified while negotiating security in the
        /// MPVs which is not captured by the subsequent call to authenticate credentials.
        /// </summary>
        public static bool AuthenticateSshFingerprint(
            Int64 key,
            ref string message)
        {
            // The indexer throws KeyNotFoundException for an unknown key, unlike the
            // ContainsKey-guarded methods.
            if (_conversations[key]._AuthenticateSshFingerprint())
                return (true);

            message = "Fingerprint not verified.";
            return (false);
        }
        /// <summary>
        /// Overload for callers that only need the boolean result.
        /// </summary>
        public static bool AuthenticateSshFingerprint(
            Int64 key)
        {
            // A message may not be sent, if not, simply return boolean.
            string message = string.Empty;
            return (AuthenticateSshFingerprint(key, ref message));
        }

        /// <summary>
        /// This method will authenticate Account credentials for a conversation previously established
        /// by _StartConnection.
        /// </summary>
        public static bool AuthenticateSshCredentials(
            Int64 key,
            string Account,
            string Password)
        {
            // Lookup the instance.
            Shell shell = _conversations[key];

            // Authenticate the credentials.
            string message = string.Empty;
            // An unknown key throws here as well. The failure message is discarded, so the caller
            // sees only false.
            return shell._AuthenticateSshCredentials(Account, Password, ref message);
        }


        /// <summary>
        /// This method will Connect and authenticate the Account's
        /// credentials to the server.
        /// </summary>
        /// <param name="IPAddress">The IP Address of the secure shell server to connect to.</param>
        /// <param name="NATPort">The port of the secure shell server to connect to, or zero for 22.</param>
        /// <param name="Account">The credentials of the account to use on the secure shell server.</param>
        /// <param name="Password">The credentials of the account to use on the secure shell server.</param>
        /// <param name="message">Contains a message if Connect failed.</param>
        /// <returns>True if the connection was made, false otherwise.</returns>
        public static long Connect(
            string IPAddress,
            int NATPort,
            string Account,
            string Password,
            ref string message,
            CS_CONNECT_TYPE connectType,
            IntPtr hwndParent)
        {
            // Get new instance.
            Shell shell = new Shell();

            // Attempt to connect.
            if (!shell._Connect(IPAddress, NATPort, Account, Password, VxServicePort, ref message, connectType, hwndParent))
                return 0;
            // else success, return hashed value to actual class.

            // Create a key for the dictionary, thread safe this section.
            lock (_conversationsMutex)
            {
                // Get a unique key, make sure not in use at this time, use date time ticks; small chance to be nonreq.
                var key = NewKey;

                // Keep track of the object for incoming requests using the key when received.
                _conversations.Add(key, shell);

                // Return the new key for the connection that was created.
                return (key);
            }
        }

        // Overload to convert string back in a native pointer for strings.
        public static long Connect(
            string IPAddress,
            int NATPort,
            string Account,
            string Password,
            IntPtr pMessage,
            int i_connectType,
            IntPtr hwndParent)
        {
            // Result in a string for C#
            string message = string.Empty;

            // Pass to the underlying call
            long result = Connect(IPAddress, NATPort, Account, Password, ref message, (CS_CONNECT_TYPE)i_connectType, hwndParent);

            // Convert the output to a native pointer.
            Utility.CopyStringToUnmanagedAscii(pMessage, message);

            // Return the unchanged result.
            return (result);
        }

        // Overload to get a new conversation key that does not
        // allow connections, but allows connection to be restarted
        // without supplying the ip account or password.
        public static long StaticConnection(int NATPort)
        {
            // Get new instance.
            Shell shell = new Shell();
            // Only the port is recorded. Address, account and password stay null, _shell stays
            // null, and Communicating reports false for this key.
            shell._NATPort = NATPort;

            // Create a key for the dictionary, thread safe this section.
            lock (_conversationsMutex)
            {
                // Get a unique key, make sure not in use at this time, use date time ticks; small chance to be nonreq.
                var key = NewKey;

                // Keep track of the object for incoming requests using the key when received.
                _conversations.Add(key, shell);

                // Return the new key for the connection that was created.
                return (key);
            }
        }

        /// <summary>
        /// Close the connection if it is opened, and remove from the list of 
        /// connections which had been added when connect was executed.
        /// </summary>
        private void _Disconnect()
        {
            // If connected, disconnect.
            if (_connected)
            {
                _shell?.Disconnect();
            }

            // Clear.
            _shell = null;
            // Clearing both returns the instance to the state where _Communicating is false and
            // _Connect creates a fresh Ssh.
            _connected = false;
        }

        /// <summary>
        /// Close the connection if it is opened, and remove from the list of 
        /// connections which had been added when connect was executed.
        /// </summary>
        public static void Disconnect(Int64 key)
        {
            // If that key exists, perform this operation.
            if (_conversations.ContainsKey(key))
            {
                // Perform the disconnect.
                _conversations[key]._Disconnect();

                // Remove from the list of keys if found.
                lock (_conversationsMutex)
                {
                    // After removal, the keyed methods that check ContainsKey report false, or
                    // MissingKey in Receive, for this key.
                    _conversations.Remove(key);
                }
            }
        }

        /// <summary>
        /// Returns true if we can send and receive data.
        /// </summary>
        private bool _Communicating()
        {
            // The cheap flag and null checks come first, so IsConnected and ChannelIsOpen are
            // reached only on an existing session.
            return _connected && _shell != null && _shell.IsConnected && _shell.ChannelIsOpen(_channel);
        }

        /// <summary>
        /// Returns true if we can send and receive data.
        /// </summary>
        public static bool Communicating(Int64 key)
        {
            // Look up the aConversation.
            return _conversations.ContainsKey(key) ? _conversations[key]._Communicating() : false;
        }


        /// <summary>
        /// Returns true if there is a connection established with the networked device.  This
        /// can take more time, because it runs through a stack of the channels as well, but
        /// should return true shortly after channel 0 returns true for _Communicating.
        /// </summary>
        private bool _CheckConnection()
        {
            // The slower CheckConnection runs only after _Communicating has passed.
            return _Communicating() ? _shell != null && _shell.CheckConnection() : false;
        }

        /// <summary>
        /// Returns true if there is a connection established with the networked device.  This
        /// can take more time, because it runs through a stack of the channels as well, but
        /// should return true shortly after channel 0 returns true for _Communicating.
        /// </summary>
        public static bool CheckConnection(Int64 key)
        {
            // Look up the aConversation.
            return _conversations.ContainsKey(key) ? _conversations[key]._CheckConnection() : false;
        }



        /// <summary>
        /// This method can be called when the messaging system is about to send a request or is expection
        /// a response, to determine if any data is pending receipt.
        /// </summary>
        private bool _DataAvailable()
        {
            if (!_Communicating())
                return (false);

            // Waits up to 10 ms for data on the channel. Any non-positive result, whether timeout
            // or error, counts as no data.
            int count = (_shell != null) ? _shell.ChannelPoll(_channel, 10) : 0;

            return (count > 0);
        }
        /// <summary>
        /// Mechanism to determine if any data is available prior to accessing the _Receive API,
        /// which would be useful if event driven interfaces are being developed, prior
        /// to the point of an asynchronous event being triggered.
        /// </summary>
        public static bool DataAvailable(Int64 key)
        {
            // Look up the aConversation.
            return _conversations.ContainsKey(key) ? _conversations[key]._DataAvailable() : false;
        }

        /// <summary>
        ///     This method attaches to the host and then sends a data packet.
        /// </summary>
        /// <param name="data">data packet</param>
        /// <param name="message">If an error occurs, will contain a detailed error message.</param>
        /// <returns>true if connected, false otherwise (see message)</returns>
        private bool _Send(
            byte[] data,
            ref string message)
        {
            try
            {
                // Short-circuit: _Reconnect runs only when the channel is down. If it fails, the
                // message is the generic one below, not the connect error.
                if (_Communicating() || _Reconnect())
                {
                    if (_shell != null)
                    {
                        if (_shell.ChannelSendData(_channel, data))
                            return true;

                        // A failed send is not retried through a reconnect; the caller gets
                        // LastErrorText.
                        message = _shell.LastErrorText;
                    }
                }
                else
                {
                    message = "Channel no longer communicating!";
                }
            }
            catch (System.Exception e)
            {
                // Exceptions become false plus a message, so the native overloads never see a
                // managed exception.
                message = e.Message;
            }

            // Could not send.
            return false;
        }

        public static bool Send(
            Int64 key,
            byte[] data,
            ref string message)
        {
            // An unknown key returns false and leaves message unchanged, unlike Receive, which
            // sets MissingKey.
            return _conversations.ContainsKey(key) ? _conversations[key]._Send(data, ref message) : false;
        }

        // Overload a form that takes native pointers
        public static bool Send(
            Int64 key,
            IntPtr pData,
            Int32 length,
            IntPtr pMessage)
        {
            string message = string.Empty;
            {
                // Copy the unmanaged data to a managed buffer.
                var data = new byte[length];
                // pData must hold at least length bytes. A negative length throws when the array
                // is allocated, and zero sends an empty array.
                Marshal.Copy(pData, data, 0, length);

                // Send the request.
                bool result = Send(key, data, ref message);

                // Copy the native output string to unmanaged.
                Utility.CopyStringToUnmanagedAscii(pMessage, message);
                return result;
            }
        }

        // Transparently recreate a connection if needed.
        private bool _Reconnect()
        {
            // Disconnect so we can Connect.
            _Disconnect();

            // Connect.
            string message = string.Empty;
            // The error message is discarded, so callers of _Reconnect only learn success or
            // failure.
            return _Connect(_IPAddress, _NATPort, _Account, _Password, _iVxServicePort, ref message, _connectType, _hwndParent);
        }
        /// <summary>
        /// Returns true without touching the session when it is still communicating. An unknown key
        /// gives false.
        /// </summary>
        public static bool EnsureConnected(Int64 key)
        {
            // Only if this connection exists.
            if (_conversations.ContainsKey(key))
            {
                // Connected?
                if (_conversations[key]._Communicating()) return true;

                // Try again.
                return _conversations[key]._Reconnect();
            }
            return false;
        }

        /// <summary>
        ///     This method returns data from the client-host interaction.
        /// </summary>
        /// <param name="bytes">A reference to the data to be returned.</param>
        /// <param name="message">If an error occurs, will contain a detailed error message.</param>
        /// <returns>Number of bytes returned, 0 on error</returns>
        private int _Receive(
            out byte[] bytes,
            ref string message)
        {
            try
            {
                // Unlike _Send, receiving never attempts a reconnect.
                if (_Communicating() && _shell != null)
                {
                    // Actually receive.
                    bytes = _shell.GetReceivedData(_channel);

                    // Success?
                    if (bytes == null)
                    {
                        // A null result is treated as an error. An empty array also returns 0, so
                        // only message tells the two apart.
                        message = _shell.LastErrorText;
                        return 0;
                    }

                    // Return the number of bytes received.
                    return (bytes.Length);
                }
            }
            catch (System.Exception e)
            {
                message = e.Message;
            }

            // Could not receive.
            bytes = null;
            // When not communicating, this returns 0 and leaves message unchanged.
            return 0;
        }

        public static int Receive(
            Int64 key,
            out byte[] bytes,
            ref string message)
        {
            // Look up the aConversation.
            if (_conversations.ContainsKey(key))
                return _conversations[key]._Receive(out bytes, ref message);

            // Conversation Key invalid.
            message = MissingKey;

            // Return the error.
            bytes = null;
            // Reports the missing key through message because 0 alone also means no data.
            return 0;
        }


        // Receive overloaded for native pointer.
        public static int Receive(
            Int64 key,
            IntPtr pBytes,
            IntPtr pMessage)
        {
            // Overload C# version to get the return data.
            string message = string.Empty;
            byte[] bytes;
            // No buffer size is passed in, so pBytes must already hold as many bytes as can be
            // received. Nothing is copied when the length is 0.
            int length = Receive(key, out bytes, ref message);

            // Copy the return data to the native pointer.
            if (length > 0 && bytes != null)
                Marshal.Copy(bytes, 0, pBytes, bytes.Length);

            // Copy the returned error message to the unmanaged data.
            Utility.CopyStringToUnmanagedAscii(pMessage, message);

            // Return the native length.
            return length;
        }
    }
}
