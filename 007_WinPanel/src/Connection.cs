using Chilkat;
using PkiCache.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using WinPanel.ViewModels;

namespace WinPanel
{
  /// <summary>
  /// Manages TCP and/or SSH connections to a Tcp\Server 
  /// </summary>
  public class Connection
  {
    private class TcpConnectFailException : Exception { public TcpConnectFailException() { } }
    private class SshUnavailableException : Exception { public SshUnavailableException() { } }
    private class AbortConnectException : Exception { public AbortConnectException( string message ) : base( message ) { } }

    /// <summary>
    /// The device listens on this port directly, and it is also the target port of the tunnel
    /// opened inside SSH.
    /// </summary>
    private const int SSH_PORT = 22;
    private const int TCP_PORT = 666;

    private const int SSH_CONNECT_TIMEOUT_MS = 1000;
    private const int TCP_CONNECT_TIMEOUT_MS = 1000;

    private const int MAXIMUM_REPLY_BYTES = 4096;
    private const int MAXIMUM_REQUEST_BYTES = 4096;

    private const byte CONNECT_CHANNEL_ID = 0;
    public const byte REQUEST_CHANNEL_ID = 1;

    private const int SEND_TIMEOUT_MS = 1000;
    private const uint CONNECT_TIMEOUT1 = 5000;
    private const uint CONNECT_TIMEOUT2 = 20000;
    private const uint KEEP_ALIVE_TIMEOUT = 10000;
    public const uint REQUEST_TIMEOUT = 5000;

    private readonly string _IPAddress;
    private readonly Session.Credentials _credentials;
    private readonly string _fingerprint;
    private TcpClient _tcpClient;
    private Chilkat.Ssh _ssh;
    private int _sshChannel = -1;
    private System.IO.Stream _stream;
    private System.IO.Stream _outputStream;
    private readonly OneShotTimer _connectTimer;
    /// <summary>
    /// Also cleared by Reset. While false, Connect keeps the connect timer armed as a retry
    /// deadline.
    /// </summary>
    private bool _connected = false; // TRUE after Connect reply for SSH tunnel is received and _connectTimer cancelled
    private readonly OneShotTimer _keepAliveTimer;
    private readonly OneShotTimer _checkExpiredRequestsTimer;
    private readonly Queue<Request> _sentRequests = new Queue<Request>();
    private readonly Action _connectionEstablished;
    private readonly Action _reconnect;
    private readonly Action _connectionAborted;
    private volatile Thread _parserThread;

    private const string CHILKAT_AUTHORIZATION = "YOUR_CHILKAT_UNLOCK_CODE";


    /// <summary>
    /// Creates a Connection object which manages TCP and/or SSH connections to a Tcp\Server 
    /// </summary>
    /// <param name="host">IP Address of the device</param>
    /// <param name="credentials">username and password needed for SSH tunnel. Pass null to attempt an unencrypted TCP connection instead</param>
    /// <param name="fingerprint"></param>
    /// <param name="connectionEstablished">Called after parsing Connect reply so requests may be sent</param>
    /// <param name="reconnect">Called on any request timeout / connection error other than "Out-of-sockets"</param>
    public Connection( string host, Session.Credentials credentials, string fingerprint, Action connectionEstablished, Action reconnect, Action connectionAborted)
    {
      _IPAddress = host;
      _credentials = credentials;
      _fingerprint = fingerprint;
      _connectionEstablished = connectionEstablished;
      _reconnect = reconnect;
      _connectionAborted = connectionAborted;
      _connectTimer = new OneShotTimer( ConnectTimerElapsed );
      _keepAliveTimer = new OneShotTimer( KeepAliveTimerElapsed );
      // This constructor overload starts the timer at once, so expired-request checks run every
      // REQUEST_TIMEOUT / 5 = 1000 ms from construction.
      _checkExpiredRequestsTimer = new OneShotTimer(CheckExpiredRequestsTimerElapsed, REQUEST_TIMEOUT / 5 );
    }


    /// <summary>
    /// Opens an unencrypted TCP connection to the Tcp\Server device and returns its stream.
    /// </summary>
    private System.IO.Stream ConnectTcp()
    {
      Trace.WriteLine( "Connecting TCP...", $"{this}" );

      _tcpClient = new TcpClient {
        NoDelay = true,
        ReceiveBufferSize = MAXIMUM_REPLY_BYTES,
        ReceiveTimeout = Int32.MaxValue,
        SendBufferSize = MAXIMUM_REQUEST_BYTES,
        SendTimeout = SEND_TIMEOUT_MS
      };

      Stopwatch stopWatch = new Stopwatch();
      stopWatch.Start();
      // The connect attempt is bounded by TCP_CONNECT_TIMEOUT_MS. Success is judged by Connected,
      // not by the task, so a slow connect that completes after the wait counts as a failure.
      _tcpClient.ConnectAsync( _IPAddress, TCP_PORT ).Wait( TCP_CONNECT_TIMEOUT_MS );
      if(!_tcpClient.Connected) {
        throw new TcpConnectFailException();
      }

      return _tcpClient.GetStream();
    }

    /// <summary>
    /// Establish trust of the device's SSH host key if it has not been done before.
    /// </summary>
    /// <param name="IPAddress">IP Address of the device</param>
    /// <param name="programName"></param>
    /// <param name="message">Message to show the user when the fingerprint is not yet approved</param>
    /// <param name="processFingerprint">Callback to process this fingerprint after the user responds to message</param>
    /// <returns>The host key fingerprint, or null if no SSH connection could be made.</returns>
    public static string CheckFingerprint( string IPAddress, string programName, out string message, out Action<bool, bool> processFingerprint )
    {
      message = null;
      // The default callback does nothing, so callers may invoke it even when no approval was
      // needed.
      processFingerprint = ( bool b1, bool b2 ) => {
      };

      var ssh = new Ssh();
      if(!ssh.UnlockComponent( CHILKAT_AUTHORIZATION )) {
        return null;
      }
      ssh.ConnectTimeoutMs = SSH_CONNECT_TIMEOUT_MS;
      bool success = ssh.Connect( IPAddress, SSH_PORT );
      if(!success) {
        // do not check fingerprint - maybe only a tcp connection is needed
        // the connection's thread will report failure more definitively
        return null;
      }

      var pkiService = new PkiService( Platform.IsLinux ? Platform.ObtanixProgramDataDirectory : string.Empty );
      var fingerprint = ssh.HostKeyFingerprint;
      // An approved fingerprint returns with message still null. A non-null message tells the
      // caller the user must decide before ProcessFingerprint is called.
      bool b = pkiService.IsApprovedFingerprint( fingerprint, IPAddress );
      if(b) {
        return fingerprint;
      }

      message = pkiService.GetFingerprintMessage( fingerprint, IPAddress, programName );
      processFingerprint = ( bool accept, bool cache ) => pkiService.ProcessFingerprint( fingerprint, IPAddress, accept, cache, new PkiCache.Core.PkiParentProcessDetails( programName, string.Empty ) );
      return fingerprint;
    }

    /// <summary>
    /// Opens an SSH tunnel to the Tcp\Server device and returns a stream over its channel.
    /// </summary>
    private System.IO.Stream ConnectSsh()
    {
      Trace.WriteLine( "Connecting SSH...", $"{this}" );

      Stopwatch stopWatch = new Stopwatch();
      stopWatch.Start();

      if(_credentials == null) {
        throw new AbortConnectException( "No credentials provided" );
      }
      var ssh = new Chilkat.Ssh();
      if(!ssh.UnlockComponent( CHILKAT_AUTHORIZATION )) {
        throw new AbortConnectException( "Chilkat authorization failed" );
      }

      ssh.ConnectTimeoutMs = SSH_CONNECT_TIMEOUT_MS;
      bool success = ssh.Connect( _IPAddress, SSH_PORT );
      if(!success) {
        // do not check fingerprint - maybe only a tcp connection is needed
        // the connection's thread will report failure more definitively
        throw new SshUnavailableException();
      }

      // Checked before AuthenticatePw, so the password is only sent to a host whose key matches
      // the one approved through CheckFingerprint.
      if(_fingerprint != ssh.HostKeyFingerprint) {
        throw new AbortConnectException( "Invalid SSH key fingerprint" );
      }

      if(!ssh.AuthenticatePw( _credentials.Username, _credentials.Password )) {
        throw new AbortConnectException( "Invalid credentials" );
      }

      // The channel is opened to the device's own TCP server port, so the same framing runs over
      // SSH or plain TCP.
      _sshChannel = ssh.OpenDirectTcpIpChannel( "localhost", TCP_PORT );
      if(_sshChannel < 0) {
        ssh.Disconnect();
        Trace.WriteLine( "Failed to open tunneled tcp channel", $"{this}" );
        throw new Exception();
      }

      try {
        _ssh = ssh;
        return new SSHStream( ssh, _sshChannel );
      }
      catch(Exception exc) {
        Trace.WriteLine( "Exception creating SSHStream:\n" + exc.Message, $"{this}" );
        ssh.Disconnect();
        throw;
      }
    }

    /// <summary>
    /// A reset connection is treated as local socket exhaustion, which gets the longer
    /// CONNECT_TIMEOUT2 retry.
    /// </summary>
    private static bool IsOutOfSockets( Exception ex ) => ex is System.IO.IOException && ex.InnerException is SocketException se && se.SocketErrorCode == SocketError.ConnectionReset;

    /// <summary>
    /// Connects to the Tcp\Server device. Creates, configures, and starts an instance of the Parse thread.
    /// </summary>
    public void Connect()
    {
      // The finally block reads this value, and it also runs after every return below. Setting it
      // before a return chooses the retry delay.
      uint retryInterval = CONNECT_TIMEOUT1;
      try {
        try {
          _stream = ConnectSsh();
        }
        catch(SshUnavailableException) {
          _stream = ConnectTcp();
        }
        catch(AbortConnectException exc) {
          MainWindowViewModel.ReportMessage( "Connection aborted:\n" + exc.Message, Message.Category.Error, $"{this}" );
          _connectionAborted();
          return;
        }

        // Started before the Connect request is written, so the reply is read as soon as it
        // arrives.
        _parserThread = new Thread( Parse ) { Name = "Connection parser", IsBackground = true, Priority = ThreadPriority.AboveNormal };
        _parserThread.Start();

        // Connect frame: channel id, a 16-bit payload length of 4, then our two buffer sizes.
        _stream.WriteByte( CONNECT_CHANNEL_ID );
        new SlUInt16( 4 ).WriteTo( _stream );
        new SlUInt16( MAXIMUM_REQUEST_BYTES ).WriteTo( _stream );
        new SlUInt16( MAXIMUM_REPLY_BYTES ).WriteTo( _stream );
        _stream.Flush();
      }
      catch(Exception exc) {
        if(IsOutOfSockets( exc )) {
          // use the long retryInterval because this is likely caused by Windows recycling our local socket number
          Trace.WriteLine( "Out of sockets Exception", $"{this}" );
          retryInterval = CONNECT_TIMEOUT2;
          return;
        }

        if(exc is TcpConnectFailException) {
          Trace.WriteLine( "Unable to establish connection", $"{this}" );
          return;
        }

        Trace.WriteLine( "Unable to establish connection:\n" + exc.Message, $"{this}" );
        if(exc.InnerException != null) {
          Trace.WriteLine( "  " + exc.InnerException.Message );
        }
      }
      finally {
        // On success _connected is still false until the Connect reply is parsed. The timer then
        // acts as a deadline, and ParseResponseByte stops it.
        if(!_connected) {
          _connectTimer.Fire( retryInterval );
        }
      }
    }

    /// <summary>
    /// This will cause the Parse thread to exit itself and cleanup the tcp connection, if any.
    /// This should only be called by the UI thread. 
    /// Sets _parserThread = null
    /// </summary>
    private void Reset()
    {
      _connected = false;
      // The Parse loop runs only while _parserThread is its own thread, so the old parser exits
      // after its current read returns or throws.
      _parserThread = null;

      _tcpClient?.Close();
      _tcpClient = null;

      _ssh?.Disconnect();
      _ssh?.Dispose();
      _ssh = null;
      _sshChannel = -1;
    }

    /// <summary>
    /// Disconnects, disposes of timers. Typically called only from the UI thread. 
    /// Should only be called by the owning Session object.
    /// </summary>
    public void Disconnect()
    {
      Reset();
      _keepAliveTimer?.Dispose();
      _connectTimer?.Dispose();
      _checkExpiredRequestsTimer?.Dispose();

      Trace.WriteLine( "Disconnected", $"{this}" );
    }

    /// <summary>
    /// Resets and tries to connect again
    /// </summary>
    private void ConnectTimerElapsed()
    {
      // A retry can already be queued when the Connect reply arrives, so it is ignored here.
      if(_connected) {
        // already connected; do not try again
        return;
      }

      Trace.WriteLine( "Retry", $"{this}" );
      Reset();
      Connect();
    }

    /// <summary>
    /// Sends a ping to keep the socket connection alive when no other traffic is desired.
    /// </summary>
    private void KeepAliveTimerElapsed() => Send( new Request.Ping( KeepAliveReceived ) );
    /// <summary>
    /// Re-arming only after the ping is answered means at most one keep-alive ping is outstanding.
    /// </summary>
    private void KeepAliveReceived( Request request ) => _keepAliveTimer.Fire( KEEP_ALIVE_TIMEOUT );

    /// <summary>
    /// Check again for request timeouts
    /// </summary>
    private void CheckExpiredRequestsTimerElapsed()
    {
      bool expired = false;
      lock(_sentRequests) {
        // Requests are queued in send order, so only the oldest needs checking. When it expires,
        // every outstanding request is expired and the timer is not re-armed here.
        if((_sentRequests.Count > 0) && _sentRequests.Peek().CheckIfExpired( REQUEST_TIMEOUT )) {
          Trace.WriteLine( "Request timeout" );
          expired = true;
          while(_sentRequests.Count > 0) {
            _sentRequests.Dequeue().SetExpired();
          }
        }
      }
      if(expired) {
        _reconnect();
      }
      else {
        _checkExpiredRequestsTimer.Fire( REQUEST_TIMEOUT / 5 );
      }
    }

    private Action<byte> _handleNextByte;
    private byte _channelId;
    private int _dataSize;
    private System.IO.MemoryStream _replyStream;
    public int DeviceOutputBufferSize { get; private set; }
    public int DeviceInputBufferSize { get; private set; }

    /// <summary>
    /// Reads bytes from the stream and dispatches them to the current parse step until reset.
    /// </summary>
    private void Parse()
    {
      try {
        while(_parserThread == Thread.CurrentThread) {
          try {
            if(_stream == null) {
              throw new Exception( "Connection Parser: stream is null" );
            }

            int b = _stream.ReadByte();

            // A NetworkStream returns -1 only when the peer closed the connection. SSHStream
            // returns -1 whenever no data has arrived yet, so for SSH only a channel EOF ends the
            // connection.
            if(b < 0) {
              // negative value return indicates reset of stream - out of sockets?
              if(_ssh != null && _ssh.ChannelReceivedEof( _sshChannel )) {
                Trace.WriteLine( "SSH Out of sockets suspected", $"{this} Parser" );
                Trace.WriteLine( $"Fire _connectTimer ({ CONNECT_TIMEOUT2})", $"{this} Parser" );
                _connectTimer.Fire( CONNECT_TIMEOUT2 );
                return;
              }
              if(_stream is NetworkStream) {
                throw new System.IO.EndOfStreamException( "Connection closed by device" );
              }
              continue;
            }
            // A null step means a new frame, which starts with its channel id.
            _handleNextByte ??= ParseChannelId;
            _handleNextByte( (byte)b );
          }
          catch(System.IO.IOException exc) {
            // A receive timeout is not an error; keep waiting for the device.
            if(exc.InnerException is SocketException se && se.SocketErrorCode == SocketError.TimedOut) {
              continue;
            }
            throw;
          }
        }
      }
      catch(Exception exc) {
        // Once connected, the owner handles recovery through _reconnect instead of the connect
        // timer.
        if(_connected) {
          Trace.WriteLine( "Exception while connected:\n" + exc.Message, $"{this} Parser" );
          _reconnect();
          return;
        }

        if(IsOutOfSockets( exc )) {
          Trace.WriteLine( "Out of sockets Exception", $"{this} Parser" );
          Trace.WriteLine( $"Retry in {CONNECT_TIMEOUT2 / 1000}seconds...", $"{this} Parser" );
          _connectTimer.Fire( CONNECT_TIMEOUT2 );
          return;
        }

        _connectTimer.Fire( CONNECT_TIMEOUT1 );
      }
    }

    private void ParseChannelId( byte channelId )
    {
      switch(channelId) {
        case CONNECT_CHANNEL_ID:
        case REQUEST_CHANNEL_ID:
          _channelId = channelId;
          _handleNextByte = ParseDataSizeHighByte;
          break;

        default:
          // The step stays at ParseChannelId, so unknown bytes are dropped one at a time until a
          // valid channel id appears.
          Trace.WriteLine( $"Unexpected channelId or channel error: {channelId}", $"{this} Parser" );
          break;
      }
    }

    private void ParseDataSizeHighByte( byte highByte )
    {
      // The length is big-endian, range 0..65535. For example, bytes 0x01, 0x2C give 300.
      _dataSize = highByte << 8;
      _handleNextByte = ParseDataSizeLowByte;
    }

    private void ParseDataSizeLowByte( byte lowByte )
    {
      _dataSize |= lowByte;
      _replyStream = new System.IO.MemoryStream( _dataSize );
      _handleNextByte = ParseResponseByte;
      // Calling with a dummy byte writes nothing, because Length 0 is not below 0. This completes
      // the frame without waiting for a byte that belongs to the next frame.
      if(_dataSize == 0) {
        // empty reply is complete; the next byte is a channel id
        ParseResponseByte( 0 );
      }
    }

    private void ParseResponseByte( byte responseByte )
    {
      if(_replyStream == null) {
        // sanity check to avoid null reference exception
        return;
      }

      // Guarding the write keeps a completed reply from growing if this is called for an empty
      // frame.
      if(_replyStream.Length < _dataSize) {
        _replyStream.WriteByte( responseByte );
      }

      if(_replyStream.Length < _dataSize) {
        return;
      }

      _replyStream.Position = 0;
      // Reset before dispatch, so a failed or skipped dispatch still leaves the parser at a frame
      // boundary.
      _handleNextByte = ParseChannelId;

      switch(_channelId) {
        case CONNECT_CHANNEL_ID:
          // this is the Connect reply channel id, execute Connect callback
          {
            // reply is two SlUInt16's
            if(_dataSize != sizeof( UInt16 ) + sizeof( UInt16 )) {
              Trace.WriteLine( $"Connect reply has improper length ({_dataSize}; expected { sizeof( UInt16 ) + sizeof( UInt16 )}", $"{this} Parser" );
              break;
            }

            // Order matches the reply layout: device input size, then device output size.
            DeviceInputBufferSize = new SlUInt16( _replyStream ).IntValue;
            DeviceOutputBufferSize = new SlUInt16( _replyStream ).IntValue;

            if(_stream != null) {
              _connected = true;
              _connectTimer.Stop();

              // _outputStream is only set here, so Send refuses to write before the handshake
              // completes.
              _outputStream = _stream;
              _connectionEstablished();
            }
          }
          break;

        case REQUEST_CHANNEL_ID:
          // an outstanding request is being replied to
          {
            // get request that this is a reply to
            Request request;
            lock(_sentRequests) {
              // Replies are matched to requests strictly in FIFO order. A reply with nothing
              // outstanding makes Dequeue throw, which ends the parse loop.
              request = _sentRequests.Dequeue();
            }

            request.ParseReply( _replyStream );
          }
          break;

        default:
          Trace.WriteLine( $"Unexpected channelId or channel error: {_channelId}", $"{this} Parser" );
          break;
      }
    }

    public class SSHStream : System.IO.Stream
    {
      private readonly Ssh _ssh;
      private readonly int _channel;

      public SSHStream( Ssh ssh, int channel )
      {
        _ssh = ssh;
        _channel = channel;
      }

      public override void SetLength( long value ) => throw new NotSupportedException();
      public override long Seek( long offset, System.IO.SeekOrigin origin ) => throw new NotSupportedException();
      /// <summary>
      /// Only ReadByte, Read, WriteByte and Write are usable. Every property and seek member
      /// throws.
      /// </summary>
      public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
      public override long Length => throw new NotSupportedException();
      public override bool CanWrite => throw new NotSupportedException();
      public override bool CanSeek => throw new NotSupportedException();
      public override bool CanRead => throw new NotSupportedException();
      public override void Flush() {
      }

      public override int ReadByte()
      {
        // Zero-timeout poll: this read never blocks and returns -1 when nothing is buffered.
        _ssh.ChannelPoll( _channel, 0 );
        var bytes = _ssh.GetReceivedDataN( _channel, 1 );
        return (bytes == null || bytes.Length == 0 ? -1 : bytes[0]);
      }

      public override void WriteByte( byte value )
      {
        _ssh.ChannelSendData( _channel, (new byte[] { value }) );
      }

      public override int Read( byte[] buffer, int offset, int count )
      {
        _ssh.ChannelPoll( _channel, 0 );
        var bytes = _ssh.GetReceivedDataN( _channel, count );
        if((bytes?.Length ?? 0) == 0) {
          return 0;
        }
        bytes.CopyTo( buffer, offset );
        return bytes.Length;
      }

      public override void Write( byte[] buffer, int offset, int count )
      {
        // The slice is copied because ChannelSendData sends a whole array.
        var bytes = new byte[count];
        Array.Copy( buffer, offset, bytes, 0, count );
        if(!_ssh.ChannelSendData( _channel, bytes )) {
          throw new System.IO.IOException( "Send data on ssh channel failed" );
        }
      }
    }

    /// <summary>
    /// Sends the given request to the device.
    /// </summary>
    /// <param name="request">Request to send</param>
    public void Send( Request request )
    {
      if(_outputStream == null) {
        // connection may have been lost - initializing?
        _reconnect();
        return;
      }

      try {
        // Writing and enqueueing under one lock keeps queue order equal to wire order. It also
        // stops the parser from dequeuing a reply's request before it is queued.
        lock(_sentRequests) {
          request.Send( _outputStream );
          _sentRequests.Enqueue( request );
        }
      }
      catch(Exception exc) {
        Trace.WriteLine( "Send exception:\n" + exc.Message, $"{this}" );
        _reconnect();
        return;
      }

      // Any successful send pushes the keep-alive ping back by KEEP_ALIVE_TIMEOUT.
      _keepAliveTimer.Fire( KEEP_ALIVE_TIMEOUT );
    }

    public override string ToString() => "Connection " + _IPAddress;
  }
}
