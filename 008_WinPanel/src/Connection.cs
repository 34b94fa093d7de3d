/*
 * Keeps one link to a device. It first tries SSH with a direct-tcpip channel to the device's own
 * TCP port, and falls back to a plain TCP connection on that port when the SSH port cannot be
 * reached. After connecting it starts a background parser thread and writes a connect frame. The
 * parser decodes frames made of a channel byte, a high-then-low 16-bit length and a payload. A
 * connect-channel reply marks the link established, and each request-channel reply goes to the
 * oldest queued Request. Three one-shot timers retry the connect, send keep-alive pings and fail
 * overdue requests, and the owner is notified through the established, reconnect and aborted
 * callbacks.
 */
using Chilkat;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using PkiCache.Core;
using WinPanel.ViewModels;

namespace WinPanel
{
    public class Connection
    {
        private const int SSH_PORT = 22;
        /// <summary>
        /// Used both as the plain TCP port and as the tunnel target inside the SSH session.
        /// </summary>
        private const int TCP_PORT = 666;
        private const int SSH_CONNECT_TIMEOUT_MS = 1000;
        private const int TCP_CONNECT_TIMEOUT_MS = 1000;
        /// <summary>
        /// Both sizes are advertised to the device in the connect frame and are also used for the
        /// TcpClient buffer sizes.
        /// </summary>
        private const int MAXIMUM_REPLY_BYTES = 4096;
        private const int MAXIMUM_REQUEST_BYTES = 4096;
        /// <summary>
        /// Frames on channel 0 carry the connect handshake and frames on channel 1 carry requests
        /// and their replies; the parser ignores any other channel byte.
        /// </summary>
        private const byte CONNECT_CHANNEL_ID = 0;
        public const byte REQUEST_CHANNEL_ID = 1;
        private const int SEND_TIMEOUT_MS = 1000;
        private const uint CONNECT_TIMEOUT1 = 5000;             // retry connect timeout (milliseconds)
        private const uint CONNECT_TIMEOUT2 = 20000;            // timeout when "out of sockets" suspected (more aggressive to wait for socket to become available again)
        private const uint KEEP_ALIVE_TIMEOUT = 10000;          // send a keep-alive when no data was sent within this timeout
        /// <summary>
        /// The expiry check runs every REQUEST_TIMEOUT / 5, which is every 1000 ms.
        /// </summary>
        public const uint REQUEST_TIMEOUT = 5000;               // timeout when request is not reacted on (milliseconds)

        private readonly string _IPAddress;
        private readonly Session.Credentials? _credentials;
        /// <summary>
        /// Compared by exact string equality with the server's host key fingerprint in ConnectSsh;
        /// a mismatch ends the attempt with AbortConnectException.
        /// </summary>
        private readonly string? _fingerprint;

        /// <summary>
        /// Wraps one Chilkat SSH channel as a Stream, so the parser and Request.Send can use SSH
        /// and TCP the same way. Only the byte and block read/write members work; Position, Length,
        /// the Can* properties, Seek and SetLength throw.
        /// </summary>
        public class SSHStream : Stream
        {
            private readonly Ssh _ssh;
            private readonly int _channel;

            public SSHStream(Ssh ssh, int channel)
            {
                _ssh = ssh;
                _channel = channel;
            }

            /// <summary>
            /// Every write goes straight to ChannelSendData, so this stream holds no buffered data
            /// to flush.
            /// </summary>
            public override void Flush() {}

            public override long Seek(long offset, SeekOrigin origin) => throw new NotImplementedException();

            public override void SetLength(long value) => throw new NotImplementedException();

            /// <summary>
            /// Polls with a zero wait, so it returns at once. A result of -1 means no data has
            /// arrived yet, not necessarily end of stream; Parse tells the two apart with
            /// ChannelReceivedEof.
            /// </summary>
            public override int ReadByte() // porting legacy code was easier this way
            {
                _ssh.ChannelPoll(_channel, 0);
                byte[] packet = _ssh.GetReceivedDataN(_channel, 1);
                return packet == null || packet.Length == 0 ? -1 : packet[0];
            }

            public override void WriteByte(byte value)
            {
                _ssh.ChannelSendData(_channel, new[] {value});
            }

            /// <summary>
            /// Returns only bytes that have already been received, which may be fewer than count,
            /// and returns 0 when none are pending.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                _ssh.ChannelPoll(_channel, 0);
                byte[] packet = _ssh.GetReceivedDataN(_channel, count);
                if (packet == null || packet.Length == 0) return 0;
                packet.CopyTo(buffer, offset); // documentation says buffer will not be changed if less than count bytes are returned, so this work like expected
                return packet.Length;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                // ChannelSendData takes a whole array, so the requested slice is copied out first.
                byte[] b = new byte[count];
                Array.Copy(buffer, offset, b, 0, count);
                // Throwing IOException here lets Send catch the failure and ask the owner to
                // reconnect.
                if (!_ssh.ChannelSendData(_channel, b))
                    throw new IOException("Send data on ssh channel failed");
            }

            public override long Position { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public override long Length => throw new NotImplementedException();
            public override bool CanWrite => throw new NotImplementedException();
            public override bool CanSeek => throw new NotImplementedException();
            public override bool CanRead => throw new NotImplementedException();
        }

        /// <summary>
        /// Only one of _tcpClient and _ssh is set at a time, depending on which transport
        /// succeeded; Reset clears both.
        /// </summary>
        private TcpClient? _tcpClient;
        private Ssh? _ssh;
        private int _sshChannel = -1;
        private Stream? _stream;
        /// <summary>
        /// Set only when the connect reply arrives, so Send writes nothing before the handshake has
        /// completed.
        /// </summary>
        private Stream? _outputStream;
        private bool _connected = false;
        /// <summary>
        /// FIFO of requests that have been sent and are awaiting replies. The parser matches each
        /// request-channel frame to the head, so the order of this queue must match wire order.
        /// Access is guarded by locking the queue itself.
        /// </summary>
        private readonly Queue<Request> _sentRequests = new();
        private readonly OneShotTimer _connectTimer;
        private readonly OneShotTimer _keepAliveTimer;
        private readonly OneShotTimer _checkExpiredRequestsTimer;
        private readonly Action _connectionEstablished;
        private readonly Action _reconnect;
        private readonly Action _connectionAborted;

        /// <summary>
        /// The parser loop runs only while this field refers to its own thread. Reset nulls it and
        /// Connect replaces it, so a previous parser exits after its current read.
        /// </summary>
        private volatile Thread? _parserThread;
        private const string CHILKAT_AUTHORIZATION = "CHILKAT_UNLOCK_CODE_PLACEHOLDER";

        public Connection(string host, Session.Credentials? credentials, string? fingerprint,
            Action connectionEstablished, Action reconnect, Action connectionAborted)
        {
            _IPAddress = host;
            _credentials = credentials;
            _fingerprint = fingerprint;

            _connectionEstablished = connectionEstablished;
            _reconnect = reconnect;
            _connectionAborted = connectionAborted;

            _connectTimer = new OneShotTimer(ConnectTimerElapsed);
            _keepAliveTimer = new OneShotTimer(KeepAliveTimerElapsed);
            // The expiry timer is built with its 1000 ms interval; the connect and keep-alive
            // timers are given their intervals each time they are fired.
            _checkExpiredRequestsTimer = new OneShotTimer(CheckExpiredRequestsTimerElapsed, REQUEST_TIMEOUT / 5);
        }

        /// <summary>
        /// The connect is awaited for at most 1000 ms. If it is still pending, Connected is false
        /// and TcpConnectFailException is thrown, which Connect logs briefly before the retry timer
        /// runs.
        /// </summary>
        private Stream ConnectTcp()
        {
            Trace.WriteLine("Connecting TCP...", $"{this}");

            // A receive timeout of int.MaxValue milliseconds makes reads block for practically
            // unlimited time, so the parser waits for data rather than timing out.
            _tcpClient = new TcpClient {
                NoDelay = true, ReceiveBufferSize = MAXIMUM_REPLY_BYTES, 
                ReceiveTimeout = int.MaxValue, SendBufferSize = MAXIMUM_REQUEST_BYTES, 
                SendTimeout = TCP_CONNECT_TIMEOUT_MS
            };

            Stopwatch stopwatch = new Stopwatch(); // for diagnostics
            stopwatch.Start();
            _tcpClient.ConnectAsync(_IPAddress, TCP_PORT).Wait(TCP_CONNECT_TIMEOUT_MS);
            if (!_tcpClient.Connected) throw new TcpConnectFailException();

            return _tcpClient.GetStream();
        }

        /// <summary>
        /// These three exceptions steer Connect: a TCP failure is logged briefly, an unreachable
        /// SSH port switches to TCP, and an abort is reported to the user and raises the aborted
        /// callback.
        /// </summary>
        private class TcpConnectFailException : Exception {}

        private class SshUnavailableException : Exception { }

        private class AbortConnectException : Exception {
            public AbortConnectException(string message): base(message) { }
        }

        /// <summary>
        /// Opens a separate SSH connection only to read the server's host key fingerprint. It
        /// returns null when the component cannot be unlocked or the connection fails. For a
        /// fingerprint that PkiService approves for this address, message stays null and
        /// processFingerprint stays a no-op. Otherwise the caller gets a message to show and a
        /// callback to pass the user's accept and cache choices to PkiService.
        /// </summary>
        public static string? CheckFingerprint(string IPAddress, string programName, out string? message, out Action<bool, bool> processFingerprint)
        {
            message = null;
            processFingerprint = (b1, b2) => { };

            var s = new Ssh();
            if (!s.UnlockComponent(CHILKAT_AUTHORIZATION))
            {
                return null;
            }
            s.ConnectTimeoutMs = SSH_CONNECT_TIMEOUT_MS;

            var connected = s.Connect(IPAddress, SSH_PORT);
            if (!connected) return null;

            // The directory argument is non-empty only on Linux.
            var pkiService = new PkiService(Platform.IsLinux ? Platform.ObtanixProgramDataDirectory : string.Empty);
            var fingerprint = s.HostKeyFingerprint;
            var approved = pkiService.IsApprovedFingerprint(fingerprint, IPAddress);
            if (approved)
                return fingerprint;
                
            message = pkiService.GetFingerprintMessage(fingerprint, IPAddress, programName);
            processFingerprint = (bool accept, bool cache) =>
                pkiService.ProcessFingerprint(fingerprint, IPAddress, accept, cache, new PkiParentProcessDetails(programName));
            return fingerprint;
        }

        /// <summary>
        /// The checks run in this order: credentials, component unlock, TCP connect to port 22,
        /// fingerprint, password authentication, then the tunnel channel. Only a failed connect
        /// throws SshUnavailableException and leads to the plain TCP fallback. Every later check
        /// throws AbortConnectException, except a failed channel open, which throws a plain
        /// Exception that Connect's general handler logs.
        /// </summary>
        private Stream ConnectSsh()
        {
            Trace.WriteLine("Connecting SSH...", $"{this}");

            Stopwatch stopwatch = new Stopwatch(); // for diagnostics
            stopwatch.Start();

            if (_credentials == null)
            {
                throw new AbortConnectException("No credentials provided");
            }

            var s = new Ssh();
            if (!s.UnlockComponent(CHILKAT_AUTHORIZATION))
            {
                throw new AbortConnectException("Chilkat authorization failed");
            }
            s.ConnectTimeoutMs = SSH_CONNECT_TIMEOUT_MS;

            var connected = s.Connect(_IPAddress, SSH_PORT);
            if (!connected) throw new SshUnavailableException();

            if (_fingerprint != s.HostKeyFingerprint)
            {
                throw new AbortConnectException("Invalid SSH key fingerprint");
            }

            if (!s.AuthenticatePw(_credentials.Username, _credentials.Password))
            {
                throw new AbortConnectException("Invalid credentials");
            }

            // In direct-tcpip the SSH server makes the connection, so "localhost" means the device
            // itself.
            _sshChannel = s.OpenDirectTcpIpChannel("localhost", TCP_PORT);
            if (_sshChannel < 0)
            {
                s.Disconnect();
                Trace.WriteLine("Failed to open tunneled tcp channel", $"{this}");
                throw new Exception();
            }

            try
            {
                _ssh = s;
                return new SSHStream(s, _sshChannel);
            } catch (Exception ex)
            {
                Trace.WriteLine("Exception creating SSHStream:\n" + ex.Message, $"{this}");
                s.Disconnect();
                throw;
            }
        }

        /// <summary>
        /// A connection reset wrapped in an IOException is taken as a sign that the device has run
        /// out of sockets, and it selects the longer 20-second retry.
        /// </summary>
        private static bool IsOutOfSockets(Exception ex) =>
            ex is IOException io && io.InnerException is SocketException se && se.SocketErrorCode == SocketError.ConnectionReset;

        /// <summary>
        /// The parser thread is started before the connect frame is written, so it is already
        /// reading when the reply comes back. The connect payload is 4 bytes: the reply limit
        /// followed by the request limit.
        /// </summary>
        public void Connect()
        {
            var reconnectTimeout = CONNECT_TIMEOUT1;

            try
            {
                try
                {
                    _stream = ConnectSsh();
                }
                catch (SshUnavailableException)
                {
                    _stream = ConnectTcp();
                }
                catch (AbortConnectException ex)
                {
                    MainWindowViewModel.ReportMessage($"Connection aborted:\n{ex.Message}", Message.Category.Error, $"{this}");
                    _connectionAborted();
                    return;
                }

                _parserThread = new Thread(Parse)
                {
                    Name = "Connection parser",
                    IsBackground = true,
                    Priority = ThreadPriority.AboveNormal
                };

                _parserThread.Start();

                // send connect request to device
                _stream.WriteByte(CONNECT_CHANNEL_ID);
                new SlUInt16(4).WriteTo(_stream);
                new SlUInt16(MAXIMUM_REPLY_BYTES).WriteTo(_stream);
                new SlUInt16(MAXIMUM_REQUEST_BYTES).WriteTo(_stream);
                _stream.Flush();
            }
            catch (Exception ex)
            {
                if (IsOutOfSockets(ex))
                {
                    Trace.WriteLine($"Out of sockets Exception", $"{this}");
                    reconnectTimeout = CONNECT_TIMEOUT2;
                }
                else if (ex is TcpConnectFailException)
                {
                    Trace.WriteLine("Unable to establish connection", $"{this}");
                }
                else
                {
                    Trace.WriteLine("Unable to establish connection:\n" + ex.Message, $"{this}");
                    if (ex.InnerException != null) Trace.WriteLine("  " + ex.InnerException.Message);
                }
            }
            finally
            {
                // This runs on every path, including normal completion and the abort return,
                // because _connected is set only later by the parser. The retry timer is therefore
                // armed each time, and it is stopped, or ignored by ConnectTimerElapsed, once the
                // connect reply has arrived.
                if (!_connected) _connectTimer.Fire(reconnectTimeout);
            }
        }

        private void Reset()
        {
            // Nulling _parserThread makes the running parser leave its loop after its current
            // read.
            _connected = false;
            _parserThread = null;
            _tcpClient?.Close();
            _tcpClient = null;
            _ssh?.Disconnect();
            _ssh?.Dispose();
            _ssh = null;
            _sshChannel = -1;
        }

        public void Disconnect()
        {
            Reset();
            _keepAliveTimer?.Dispose();
            _connectTimer?.Dispose();
            _checkExpiredRequestsTimer?.Dispose();
            Trace.WriteLine("Disconnected", $"{this}");
        }

        /// <summary>
        /// Reset runs first, so the old parser stops and any old SSH session is closed before a new
        /// attempt starts.
        /// </summary>
        private void ConnectTimerElapsed()
        {
            if (_connected) return;
            Trace.WriteLine("Retry", $"{this}");
            Reset();
            Connect();
        }

        /// <summary>
        /// The ping goes through Send, which rearms the keep-alive timer itself; the reply handler
        /// rearms it again.
        /// </summary>
        private void KeepAliveTimerElapsed() => Send(new Request.Ping(KeepAliveReceived));

        private void KeepAliveReceived(Request request)
        {
            _keepAliveTimer.Fire(KEEP_ALIVE_TIMEOUT);
        }

        private void CheckExpiredRequestsTimerElapsed()
        {
            bool anyExpired = false;
            lock (_sentRequests)
            {
                // Only the head is checked because it is the oldest outstanding request. Once it
                // has expired, every pending request is marked expired and the queue is emptied.
                if (_sentRequests.Count > 0 && _sentRequests.Peek().CheckIfExpired(REQUEST_TIMEOUT))
                {
                    Trace.WriteLine("Request timeout");
                    anyExpired = true;
                    while (_sentRequests.Count > 0)
                    {
                        _sentRequests.Dequeue().SetExpired();
                    }
                }
            }

            // On the expired path the timer is not rearmed; instead the owner is asked to
            // reconnect.
            if (anyExpired)
                _reconnect();
            else
                _checkExpiredRequestsTimer.Fire(REQUEST_TIMEOUT / 5);
        }

        private void Parse()
        {
            try
            {
                while (_parserThread == Thread.CurrentThread)
                {
                    try
                    {
                        if (_stream == null) throw new Exception("Connection Parser: stream is null");

                        var b = _stream.ReadByte();
                        if (b < 0)
                        {
                            // A dead SSH channel raises no exception, so -1 alone cannot tell a
                            // dead channel from a quiet one. The parser checks for EOF and, if
                            // found, schedules a retry with the longer timeout and stops.
                            if (_ssh != null && _ssh.ChannelReceivedEof(_sshChannel))
                            {
                                // read timeout happens when no new data available on ssh channel
                                // when this channel dies (e.g. by IP Tables restriction), no exception will be thrown, so we must check manually if the ssh channel is dead
                                Trace.WriteLine($"SSH Out of sockets suspected", $"{this} Parser");
                                Trace.WriteLine($"Fire _connectTimer ({CONNECT_TIMEOUT2})", $"{this} Parser");
                                _connectTimer.Fire(CONNECT_TIMEOUT2);
                                return;
                            }
                            // A NetworkStream returns -1 only when the peer has closed the
                            // connection; the exception sends control to the outer handler.
                            if (_stream is NetworkStream) throw new EndOfStreamException("Connection closed by device");

                            continue; // just read timeout
                        }
                            
                        // The byte handler starts out null, so the first byte is always parsed as
                        // a channel id.
                        _handleNextByte ??= ParseChannelId;
                        _handleNextByte((byte)b);
                    }
                    catch (IOException io)
                    {
                        if (io.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut }) continue; // just read timeout
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                // A failure after the handshake asks the owner to reconnect. Before the handshake,
                // the connect is retried, after 20 s if the device seems to be out of sockets and
                // after 5 s otherwise.
                if (_connected)
                {
                    Trace.WriteLine("Exception while connected:\n" + e.Message, $"{this} Parser");
                    _reconnect();
                }
                else if (IsOutOfSockets(e))
                {
                    Trace.WriteLine($"Out of sockets Exception", $"{this} Parser");
                    Trace.WriteLine($"Retry in {CONNECT_TIMEOUT2/1000}seconds...", $"{this} Parser");
                    _connectTimer.Fire(CONNECT_TIMEOUT2);
                }
                else _connectTimer.Fire(CONNECT_TIMEOUT1);
            }
        }

        /// <summary>
        /// These fields form the state of the frame parser and are changed only on the parser
        /// thread.
        /// </summary>
        private Action<byte>? _handleNextByte;
        private byte _channelId;
        private int _dataSize;
        private MemoryStream? _replyStream;

        /// <summary>
        /// An unknown channel byte is logged and skipped while the state keeps waiting for a
        /// channel id, so the parser resynchronises one byte at a time.
        /// </summary>
        private void ParseChannelId(byte channelId)
        {
            switch (channelId)
            {
                case CONNECT_CHANNEL_ID:
                case REQUEST_CHANNEL_ID:
                    _channelId = channelId;
                    _handleNextByte = ParseDataSizeHighByte;
                    break;
                default:
                    Trace.WriteLine($"Unexpected channelId or channel error: {channelId}", $"{this} Parser");
                    break;
            }
        }

        private void ParseDataSizeHighByte(byte highByte)
        {
            // For example, the length bytes 0x01 then 0x00 give 0x0100, which is 256 payload
            // bytes.
            _dataSize = highByte << 8;
            _handleNextByte = ParseDataSizeLowByte;
        }

        private void ParseDataSizeLowByte(byte lowByte)
        {
            _dataSize |= lowByte;
            _replyStream = new MemoryStream(_dataSize);
            _handleNextByte = ParseResponseByte;
            if (_dataSize == 0) ParseResponseByte(lowByte); // empty payload is complete; nothing is stored
        }

        /// <summary>
        /// Bytes are stored until the stream holds _dataSize bytes, and then the frame is
        /// dispatched. For example, the bytes 00 00 04 followed by four payload bytes form a
        /// complete connect reply.
        /// </summary>
        private void ParseResponseByte(byte responseByte)
        {
            if (_replyStream == null) return;

            if (_replyStream.Length < _dataSize) _replyStream.WriteByte(responseByte);

            if (_replyStream.Length < _dataSize) return;

            // data payload is complete
            _replyStream.Position = 0;
            _handleNextByte = ParseChannelId;

            switch (_channelId)
            {
                case CONNECT_CHANNEL_ID:
                    // A connect reply of the wrong length is dropped. The link stays
                    // unestablished, so the pending connect timer retries.
                    if (_dataSize != 4)
                    {
                        Trace.WriteLine($"Connect reply has improper length ({_dataSize}; expected 4", $"{this} Parser");
                        return;
                    }

                    // The two 16-bit values are read in payload order, the input buffer size first
                    // and then the output buffer size.
                    DeviceInputBufferSize = new SlUInt16(_replyStream).IntValue;
                    DeviceOutputBufferSize = new SlUInt16(_replyStream).IntValue;

                    if (_stream != null)
                    {
                        _connected = true;
                        _connectTimer.Stop();
                        // Publishing the output stream here is what enables Send.
                        _outputStream = _stream;
                       _connectionEstablished(); // call this only when _connected is set
                    }

                    break;

                case REQUEST_CHANNEL_ID:
                    Request request;
                    lock (_sentRequests)
                    {
                        // Replies are assumed to arrive in send order. If the queue is empty, for
                        // example after expired requests were cleared and a late reply comes in,
                        // Dequeue throws, and Parse's outer handler ends the parser.
                        request = _sentRequests.Dequeue();
                    }
                    request.ParseReply(_replyStream);
                    break;

                default:
                    Trace.WriteLine($"Unexpected channelId or channel error: {_channelId}", $"{this} Parser");
                    break;
            }
        }

        public void Send(Request request)
        {
            // Before the handshake has completed, the request is not sent or queued; the owner is
            // asked to reconnect instead.
            if (_outputStream == null)
            {
                _reconnect();
                return;
            }

            try
            {
                // The write and the enqueue share one lock, so the queue order matches the wire
                // order that the parser relies on. If the write throws, the request is never
                // queued.
                lock (_sentRequests)
                {
                    request.Send(_outputStream);
                    _sentRequests.Enqueue(request);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Send exception:\n" + e.Message, $"{this}");
                _reconnect();
                return;
            }

            // Each successful send pushes the keep-alive ping back by another 10 seconds.
            _keepAliveTimer.Fire(KEEP_ALIVE_TIMEOUT);
        }

        
        /// <summary>
        /// The size of the *input* buffer in bytes. This specifies the maximum size
        /// of any message sent *to* the device. This is reported by the device after 
        /// connection and is the same as ourMaximumRequestBytes.
        /// </summary>
        public int DeviceOutputBufferSize { get; private set; }

        /// <summary>
        /// The size of the *output* buffer in bytes. This specifies the maximum size
        /// of any message sent *from* the device. This is reported by the device after 
        /// connection and is the same as ourMaximumReplyBytes.
        /// </summary>
        public int DeviceInputBufferSize { get; private set; }

        /// <summary>
        /// Used as the category text in this class's trace output.
        /// </summary>
        public override string ToString() => "Connection " + _IPAddress;

    }
}
