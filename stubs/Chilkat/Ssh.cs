// Stand-in for Chilkat.Ssh (the Chilkat library cannot be had here), with only the members this
// repository calls. It hands the work on to SSH.NET: a direct-tcpip channel to host:port on the
// server is a local port forward (ForwardedPortLocal) plus a TcpClient on its bound port.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Chilkat
{
	public class Ssh : IDisposable
	{
		private readonly SshLink _link = new SshLink();
		private SshClient _client;
		private readonly Dictionary<int, Channel> _channels = new Dictionary<int, Channel>();
		private int _nextChannel = 100;

		private sealed class Channel
		{
			public ForwardedPortLocal Forward;
			public TcpClient Tcp;
			public readonly List<byte> Received = new List<byte>();
			public bool Eof;
			public string Failure;
		}

		public string LastErrorText { get => _link.LastErrorText; private set => _link.LastErrorText = value; }

		/// <summary>Milliseconds to wait for the connection; 0 waits without limit.</summary>
		public int ConnectTimeoutMs { get => _link.ConnectTimeoutMs; set => _link.ConnectTimeoutMs = value; }

		/// <summary>Milliseconds a blocking channel read or write may stay idle; 0 means no limit.</summary>
		public int IdleTimeoutMs { get; set; }

		/// <summary>Key type, bit length and MD5 fingerprint of the server's host key, e.g. "ssh-ed25519 256 8f:...".</summary>
		public string HostKeyFingerprint => _link.HostKeyFingerprint;

		public bool IsConnected => _client != null ? _client.IsConnected : _link.Reached;

		/// <summary>The code's placeholder unlock strings are taken as they are: this stand-in has no key.</summary>
		public bool UnlockComponent(string unlockCode) => true;

		public bool Connect(string hostname, int port)
		{
			Disconnect();
			return _link.Connect(hostname, port);
		}

		public bool AuthenticatePw(string login, string password)
		{
			CloseClient();
			var client = new SshClient(_link.PasswordInfo(login, password));
			if (!_link.Login(client, login))
			{
				client.Dispose();
				return false;
			}
			_client = client;
			return true;
		}

		/// <summary>Password plus public-key login; the callers' SshKey never holds a key, so this fails with the reason.</summary>
		public bool AuthenticatePwPk(string username, string password, SshKey privateKey)
		{
			CloseClient();
			LastErrorText = SshKey.NoKey;
			return false;
		}

		/// <summary>Sends a keep-alive and tells whether the server still answers.</summary>
		public bool CheckConnection()
		{
			if (_client == null || !_client.IsConnected)
			{
				LastErrorText = "Not connected.";
				return false;
			}
			try
			{
				_client.SendKeepAlive();
				return _client.IsConnected;
			}
			catch (Exception ex)
			{
				LastErrorText = ex.Message;
				return false;
			}
		}

		/// <summary>Opens a channel to hostname:port as seen from the server; returns its number, or -1.</summary>
		public int OpenDirectTcpIpChannel(string hostname, int port)
		{
			if (_client == null || !_client.IsConnected)
			{
				LastErrorText = "Not authenticated on an SSH server.";
				return -1;
			}
			var channel = new Channel();
			try
			{
				channel.Forward = new ForwardedPortLocal("127.0.0.1", 0, hostname, (uint)port);
				channel.Forward.Exception += (s, e) => channel.Failure = e.Exception.Message;
				_client.AddForwardedPort(channel.Forward);
				channel.Forward.Start();
				channel.Tcp = new TcpClient { NoDelay = true, ReceiveTimeout = IdleTimeoutMs, SendTimeout = IdleTimeoutMs };
				channel.Tcp.Connect("127.0.0.1", (int)channel.Forward.BoundPort);
				// The server opens the channel when the forward takes the connection; a refusal
				// closes the local socket and raises the forward's Exception event.
				var socket = channel.Tcp.Client;
				var deadline = DateTime.UtcNow.AddMilliseconds(500);
				while (channel.Failure == null && DateTime.UtcNow < deadline)
				{
					if (socket.Poll(20000, SelectMode.SelectRead) && socket.Available == 0)
					{
						channel.Failure ??= $"The server closed the channel to {hostname}:{port}.";
						break;
					}
					if (socket.Available > 0)
						break;
				}
				if (channel.Failure != null)
					throw new SshException(channel.Failure);
			}
			catch (Exception ex)
			{
				LastErrorText = $"Failed to open a direct-tcpip channel to {hostname}:{port}: {ex.Message}";
				Close(channel);
				return -1;
			}
			lock (_channels)
			{
				int id = _nextChannel++;
				_channels[id] = channel;
				return id;
			}
		}

		public bool ChannelIsOpen(int channelNum)
		{
			var channel = Find(channelNum);
			return channel != null && !channel.Eof && channel.Tcp.Connected;
		}

		/// <summary>Waits up to pollTimeoutMs for data: bytes held (&gt;0), -2 when none came, -1 on error or a closed channel.</summary>
		public int ChannelPoll(int channelNum, int pollTimeoutMs)
		{
			var channel = Find(channelNum);
			if (channel == null)
				return -1;
			lock (channel)
			{
				try
				{
					if (!channel.Eof && channel.Tcp.Client.Poll(Math.Max(0, pollTimeoutMs) * 1000, SelectMode.SelectRead))
						ReadAvailable(channel);
				}
				catch (Exception ex)
				{
					LastErrorText = ex.Message;
					return -1;
				}
				if (channel.Received.Count > 0)
					return channel.Received.Count;
				if (channel.Eof)
				{
					LastErrorText = "The channel was closed by the server.";
					return -1;
				}
				return -2;
			}
		}

		public bool ChannelReceivedEof(int channelNum)
		{
			var channel = Find(channelNum);
			return channel == null || channel.Eof;
		}

		public bool ChannelSendData(int channelNum, byte[] byteData)
		{
			var channel = Find(channelNum);
			if (channel == null)
				return false;
			try
			{
				channel.Tcp.GetStream().Write(byteData, 0, byteData.Length);
				return true;
			}
			catch (Exception ex)
			{
				LastErrorText = $"Failed to send on channel {channelNum}: {ex.Message}";
				return false;
			}
		}

		/// <summary>Returns the data received so far on the channel (possibly none), or null on error.</summary>
		public byte[] GetReceivedData(int channelNum) => GetReceivedDataN(channelNum, int.MaxValue);

		/// <summary>Returns at most maxNumBytes of the data received so far, or null on error.</summary>
		public byte[] GetReceivedDataN(int channelNum, int maxNumBytes)
		{
			var channel = Find(channelNum);
			if (channel == null)
				return null;
			lock (channel)
			{
				try
				{
					if (!channel.Eof && channel.Tcp.Available > 0)
						ReadAvailable(channel);
				}
				catch (Exception ex)
				{
					LastErrorText = ex.Message;
					return null;
				}
				int n = Math.Min(maxNumBytes, channel.Received.Count);
				var bytes = channel.Received.GetRange(0, n).ToArray();
				channel.Received.RemoveRange(0, n);
				return bytes;
			}
		}

		public void Disconnect()
		{
			List<Channel> channels;
			lock (_channels)
			{
				channels = new List<Channel>(_channels.Values);
				_channels.Clear();
			}
			channels.ForEach(Close);
			CloseClient();
			_link.Drop();
		}

		public void Dispose() => Disconnect();

		private Channel Find(int channelNum)
		{
			lock (_channels)
			{
				if (_channels.TryGetValue(channelNum, out var channel))
					return channel;
			}
			LastErrorText = $"No open channel {channelNum}.";
			return null;
		}

		private static void ReadAvailable(Channel channel)
		{
			var buffer = new byte[Math.Max(1, channel.Tcp.Available)];
			int n = channel.Tcp.GetStream().Read(buffer, 0, buffer.Length);
			if (n == 0)
				channel.Eof = true;
			else
				channel.Received.AddRange(new ArraySegment<byte>(buffer, 0, n));
		}

		private void Close(Channel channel)
		{
			try { channel.Tcp?.Close(); } catch (Exception) { }
			try
			{
				if (channel.Forward != null)
				{
					if (channel.Forward.IsStarted)
						channel.Forward.Stop();
					_client?.RemoveForwardedPort(channel.Forward);
					channel.Forward.Dispose();
				}
			}
			catch (Exception) { }
		}

		private void CloseClient()
		{
			if (_client == null)
				return;
			try
			{
				if (_client.IsConnected)
					_client.Disconnect();
			}
			catch (Exception) { }
			_client.Dispose();
			_client = null;
		}
	}
}
