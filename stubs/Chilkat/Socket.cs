// Stand-in for Chilkat.Socket (the Chilkat library cannot be had here), with only the members this
// repository calls: a plain TCP connection through System.Net.Sockets.TcpClient.
using System;
using System.Net.Sockets;

namespace Chilkat
{
	public class Socket : IDisposable
	{
		private TcpClient _tcp;

		/// <summary>Milliseconds ReceiveBytes waits for data; 0 waits without limit.</summary>
		public int MaxReadIdleMs { get; set; }

		public string LastErrorText { get; private set; } = "";

		public bool IsConnected => _tcp != null && _tcp.Connected;

		public int NumBytesAvailable => IsConnected ? _tcp.Available : 0;

		public bool Connect(string hostname, int port, bool ssl, int maxWaitMs)
		{
			Close(0);
			if (ssl)
			{
				LastErrorText = "TLS connections are not part of this stand-in.";
				return false;
			}
			var tcp = new TcpClient { NoDelay = true };
			try
			{
				var task = tcp.ConnectAsync(hostname, port);
				if (maxWaitMs > 0 ? !task.Wait(maxWaitMs) : !task.Wait(System.Threading.Timeout.Infinite))
					throw new TimeoutException($"No connection within {maxWaitMs} ms.");
			}
			catch (Exception ex)
			{
				LastErrorText = $"Failed to connect to {hostname}:{port}: {(ex is AggregateException ae ? ae.InnerException.Message : ex.Message)}";
				tcp.Dispose();
				return false;
			}
			_tcp = tcp;
			LastErrorText = "";
			return true;
		}

		public bool SendBytes(byte[] data)
		{
			try
			{
				_tcp.GetStream().Write(data, 0, data.Length);
				return true;
			}
			catch (Exception ex)
			{
				LastErrorText = "SendBytes: " + ex.Message;
				return false;
			}
		}

		/// <summary>Waits up to MaxReadIdleMs for data and returns what arrived; empty on timeout, closure or error.</summary>
		public byte[] ReceiveBytes()
		{
			try
			{
				var socket = _tcp.Client;
				if (!socket.Poll(MaxReadIdleMs > 0 ? MaxReadIdleMs * 1000 : -1, SelectMode.SelectRead))
				{
					LastErrorText = $"ReceiveBytes: no data within {MaxReadIdleMs} ms.";
					return Array.Empty<byte>();
				}
				var buffer = new byte[Math.Max(1, socket.Available)];
				int n = _tcp.GetStream().Read(buffer, 0, buffer.Length);
				if (n == 0)
				{
					LastErrorText = "ReceiveBytes: the connection was closed by the peer.";
					_tcp.Close();
				}
				Array.Resize(ref buffer, n);
				return buffer;
			}
			catch (Exception ex)
			{
				LastErrorText = "ReceiveBytes: " + ex.Message;
				return Array.Empty<byte>();
			}
		}

		public bool Close(int maxWaitMs)
		{
			if (_tcp == null)
				return true;
			try
			{
				// Unsent data gets up to maxWaitMs to leave before the socket closes.
				_tcp.LingerState = new LingerOption(maxWaitMs > 0, Math.Max(0, maxWaitMs / 1000));
				if (_tcp.Connected)
					_tcp.Client.Shutdown(SocketShutdown.Both);
			}
			catch (Exception) { }
			_tcp.Close();
			_tcp = null;
			return true;
		}

		public void Dispose() => Close(0);
	}
}
