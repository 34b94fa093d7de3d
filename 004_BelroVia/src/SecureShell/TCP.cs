/*
 * Runs a plain socket connection with the Chilkat Socket class, which EthernetType uses for the
 * TCP_FTP connect type. It connects straight to the service port without SSL and waits up to 10
 * seconds. Credentials and the NAT port are ignored, and authentication always succeeds. Send and
 * receive first check that the socket is connected and report any failure through message.
 */
using System;
using Avalonia.Controls;
using Chilkat;

namespace SecureShell
{
	public class TCP : EthernetType
	{
		private Socket? _socket = null;
		private const bool isSSL = false;
		private const int MAXWAIT_MS = 10000;
		private const String NOT_COMMUNICATING = "Socket not connected";

		/// <summary>
		/// No message is set when Connect fails, so callers only get false.
		/// </summary>
		protected override bool DoConnect(string? IPAddress, int NATPort, string? Account, string? Password, int iVxServicePort, 
		            ref string message, CS_CONNECT_TYPE connectType, Window? parentWindow)
		{
			_socket = new Socket();
			// Reads give up after 10 seconds with no incoming data.
			_socket.MaxReadIdleMs = MAXWAIT_MS;

			return _socket.Connect( IPAddress, iVxServicePort, isSSL, MAXWAIT_MS );
		}

		protected override bool DoAuthenticateCredentials(string? account, string? password, ref string message) => true;

		protected override void DoDisconnect()
		{
			if (_socket != null)
			{
				_socket.Close(MAXWAIT_MS);
				_socket.Dispose();
				_socket = null;
			}
		}

		protected override bool IsCommunicating() => _socket != null && _socket.IsConnected;

		/// <summary>
		/// Gives false when the socket is not connected, without checking its byte count.
		/// </summary>
		protected override bool IsDataAvailable() => IsCommunicating() ? _socket?.NumBytesAvailable > 0 : false;

		protected override bool DoSend(byte[] data, ref string message)
		{
			try
			{
				if (IsCommunicating() && _socket != null)
					return _socket.SendBytes( data );

				message = $"SendBytes failed: {NOT_COMMUNICATING}";
			}
			catch (Exception ex)
			{
				message = $"SendBytes failed: {ex.Message}";
			}

			return false;
		}

		protected override int DoReceive(out byte[] bytes, ref string message)
		{
			try
			{
				if (IsCommunicating() && _socket != null)
				{
					bytes = _socket.ReceiveBytes();
					return bytes.Length;
				}

				message = $"ReceiveBytes failed: {NOT_COMMUNICATING}";
			}
			catch (Exception ex)
			{
				message = $"ReceiveBytes failed: {ex.Message}";
			}

			bytes = null;
			return 0;
		}
	}
}
